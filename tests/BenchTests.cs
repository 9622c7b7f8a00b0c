/*
 * The benchmark and the quick benchmark end with their result in the log and on screen,
 * and switch themselves off.
 */
using UnityEngine;
using Xunit;

namespace GaldaTro.Tests;

public class BenchTests
{
    [Fact]
    public void QuickBenchmarkShowsItsResultAndSwitchesItselfOff()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn torch torch 0 0 5", "set 4 - Testing/Quick benchmark true");
        RunUntilDone(game);
        Assert.Contains("Benchmark: quick run: mod ", game.Log);
        Assert.Contains("screen: Wire's Shadows benchmark done quick run: mod ", game.State());
        Assert.False(Plugin.QuickBenchmark.Value);
        Assert.False(Plugin.Benchmark.Value);
    }

    [Fact]
    public void FullBenchmarkShowsEveryModeAndPutsTheLightsBack()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn torch torch 0 0 5");
        var torch = game.Host.Named["torch"];
        torch.GetComponentInChildren<LightLod>().m_lightLod = false; // only the benchmark switches the light
        game.Run("set 4 - Testing/Benchmark true");
        RunUntilDone(game);
        Assert.Contains("Benchmark: mod ", game.Log);
        Assert.Contains("point and spot lights off: mod ", game.Log);
        Assert.Contains("screen: Wire's Shadows benchmark done mod ", game.State());
        Assert.True(torch.GetComponentInChildren<Light>().enabled);
        Assert.True(torch.GetComponentInChildren<LightLod>().enabled);
        Assert.False(Plugin.Benchmark.Value);
    }

    /// <summary>Half-second steps until the result is on screen, for at most 90 s.</summary>
    private static void RunUntilDone(Game game)
    {
        for (var i = 0; i < 180 && GUI.lastBoxText?.StartsWith("Wire's Shadows benchmark done") != true; i++)
            game.Run("frames 30");
    }
}
