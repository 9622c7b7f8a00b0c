/*
 * The plugin loads as BepInEx loads it, or leaves the game's lighting alone without its shaders;
 * values under old names and headings carry over; it unloads cleanly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GaldaTro.Tests;

public class LoadTests
{
    /// <summary>
    /// Harmony.GetPatchInfo gives null for a method with no patches, so this yields no owners then;
    /// the plugin's Guid among the owners shows its patches are in place.
    /// </summary>
    private static IEnumerable<string> DoorPatchOwners
        => Harmony.GetPatchInfo(AccessTools.Method(typeof(Door), nameof(Door.SetState)))?.Owners ?? Enumerable.Empty<string>();

    [Fact]
    public void AwakeBindsTheSettingsPatchesAndSetsTheDeferredLightingShader()
    {
        using var game = new Game();
        // Blank lines and '#' comment lines are dropped, and splitting on " = " keeps only the
        // key, while headings have no " = " and stay whole; the expected list is the file's
        // heading and key order.
        Assert.Equal(new[]
        {
            "[1 - General]", "Enabled", "Shadows",
            "[2 - Look]", "Enhanced shading", "Smooth shading", "Improved AO", "Weather catches light", "Contact shadows",
            "[3 - Performance]", "Weather lit in one pass", "Flicker culling", "Flicker distance", "Lights in one pass", "Skip hidden pieces",
            "[4 - Testing]", "Benchmark", "Quick benchmark", "Timing log", "Debug log",
        }, File.ReadAllLines(game.ConfigPath).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(" = ")[0]));
        Assert.Contains(Plugin.Guid, DoorPatchOwners);
        // The plugin's deferred shader is set and the mode is switched to custom; both are
        // checked, since a shader without the mode would not be used.
        Assert.Equal("Hidden/WireToonDeferredShading", GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading).name);
        Assert.Equal(BuiltinShaderMode.UseCustom, GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading));
    }

    /// <summary>
    /// A Harmony prefix: the ref parameter named binary takes the bytes passed to
    /// AssetBundle.LoadFromMemory and removes any line that, trimmed, names the deferred lighting
    /// shader, so the bundle loads without it.
    /// </summary>
    private static void WithoutTheLightingShader(ref byte[] binary)
        => binary = Encoding.UTF8.GetBytes(string.Join("\n", Encoding.UTF8.GetString(binary).Split('\n').Where(l => l.Trim() != "shader Hidden/WireToonDeferredShading")));

    [Fact]
    public void WithoutARequiredShaderTheGamesLightingStays()
    {
        // The prefix gets its own Harmony id so the finally block removes only it; it is patched
        // before the Game is made, so the plugin loads the altered bundle.
        var harmony = new Harmony("galdatro.tests.bundle");
        harmony.Patch(AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromMemory)), new HarmonyMethod(typeof(LoadTests), nameof(WithoutTheLightingShader)));
        try
        {
            using var game = new Game();
            Assert.Contains("Shaders not found or not supported. The game's own lighting stays.", game.Log);
            Assert.Null(GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading));
            // Only "not custom" is required here, whereas after quit the mode must be exactly
            // UseBuiltin.
            Assert.NotEqual(BuiltinShaderMode.UseCustom, GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading));
        }
        finally { harmony.UnpatchAll("galdatro.tests.bundle"); }
    }

    [Fact]
    public void OldNamesAndHeadingsCarryOver()
    {
        // An earlier config uses the old [General] heading and the old names "Ambient occlusion"
        // and "Diffuse lighting"; their values are expected to reach Improved AO and Enhanced
        // shading, and Timing log to keep true under its new heading.
        using var game = new Game("[General]\nTiming log = true\nAmbient occlusion = false\n\n[2 - Look]\nDiffuse lighting = false\n");
        var config = File.ReadAllText(game.ConfigPath);
        Assert.Contains("Enhanced shading = false", config);
        Assert.Contains("Improved AO = false", config);
        Assert.Contains("Timing log = true", config);
        Assert.DoesNotContain("Diffuse lighting", config);
        Assert.DoesNotContain("Ambient occlusion =", config);
        Assert.DoesNotContain("[General]", config);
    }

    [Fact]
    public void QuitRemovesThePatchesAndPutsTheGamesShaderBack()
    {
        using var game = new Game();
        // The quit line unloads the plugin, after which its Door patch and the custom deferred
        // shader are both expected to be gone.
        game.Run("quit");
        Assert.DoesNotContain(Plugin.Guid, DoorPatchOwners);
        Assert.Null(GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading));
        Assert.Equal(BuiltinShaderMode.UseBuiltin, GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading));
    }
}
