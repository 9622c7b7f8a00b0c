/*
 * A game folder for one test: the plugin loaded through the loader by the example host, a script
 * played, and everything unloaded again at the end.
 */
using System;
using System.IO;
using GaldaTro.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaTro.Tests;

public sealed class Game : IDisposable
{
    private readonly string _home = Environment.CurrentDirectory;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "galdatro-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Screen = new();
    public readonly Host Host;

    /// <summary>A config file left by an earlier run can be given; it is written before the plugin loads.</summary>
    public Game(string config = null)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        Environment.CurrentDirectory = Folder;
        if (config != null) File.WriteAllText(ConfigPath, config);
        Loop.pace = 1f / 60f;
        Host = new Host(Screen);
        Host.Start();
    }

    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");
    public string Log => File.Exists(Path.Combine(Folder, "BepInEx", "LogOutput.log")) ? File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log")) : "";

    public Game Run(params string[] lines)
    {
        Host.RunScript(lines);
        return this;
    }

    /// <summary>What `state` prints now.</summary>
    public string State()
    {
        var before = Screen.ToString().Length;
        Host.State();
        return Screen.ToString().Substring(before);
    }

    public void Dispose()
    {
        Loop.Reset();
        Environment.CurrentDirectory = _home;
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
