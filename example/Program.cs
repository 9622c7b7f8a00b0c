/*
 * The example host's start: dotnet run --project example -- <game folder> <script>. The plugin's
 * config file and log are written in BepInEx/ under the game folder.
 */
using System;
using System.IO;

namespace GaldaTro.Example;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <game folder> <script>");
            return 2;
        }
        var script = File.ReadAllLines(Path.GetFullPath(args[1]));
        Directory.CreateDirectory(args[0]);
        Environment.CurrentDirectory = Path.GetFullPath(args[0]);
        var host = new Host(Console.Out);
        host.Start();
        host.RunScript(script);
        return 0;
    }
}
