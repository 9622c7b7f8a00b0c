/*
 * Flicker culling and distance, and fire jitter removed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GaldaTro.Tests;

public class FlickerTests
{
    [Fact]
    public void OnlyNearLightsInViewFlickerUnlessTheyFade()
    {
        using var game = new Game();
        // With the player at the origin and the flicker distance at 10, near (z 5) is close and in
        // front, far and dying (z 14) are past that distance, and behind and waking (z -8) are
        // behind the player.
        game.Run("player 0 0 0", "set 3 - Performance/Flicker distance 10",
            "spawn torch near 0 0 5", "spawn torch far 0 0 14", "spawn torch behind 0 0 -8",
            "spawn torch dying 0 0 14", "spawn torch waking 0 0 -8");
        // A long time to live makes this far light one that fades, and the long fade-in does the
        // same for waking behind the player, so both are expected to keep changing where their
        // neighbours hold still.
        Flicker(game, "dying").m_ttl = 100f;
        Flicker(game, "waking").m_fadeInDuration = 100f;
        var seen = Intensities(game, "near", "far", "behind", "dying", "waking");
        // Distinct over the eight samples: a single value of 1 means the light stayed at full
        // intensity on every frame.
        Assert.Equal(new[] { 1f }, seen["far"].Distinct());
        Assert.Equal(new[] { 1f }, seen["behind"].Distinct());
        Assert.All(new[] { "near", "dying", "waking" }, name => Assert.True(seen[name].Distinct().Count() > 1, name + " held steady"));
    }

    [Fact]
    public void FireLightKeepsStillWhileItsBrightnessFlickers()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn fire fire 0 0 4");
        var light = game.Host.Named["fire"].GetComponentInChildren<Light>();
        var seen = new List<(Vector3 at, float intensity)>();
        // One sample per frame, so each entry pairs the position and intensity of the same frame.
        for (var i = 0; i < 8; i++)
        {
            game.Run("frames 1");
            seen.Add((light.transform.localPosition, light.intensity));
        }
        // Every frame the light sits at local (0, 1, 0) while the intensity still varies between
        // frames.
        Assert.All(seen, s => Assert.Equal(new Vector3(0f, 1f, 0f), s.at));
        Assert.True(seen.Select(s => s.intensity).Distinct().Count() > 1);
    }

    private static LightFlicker Flicker(Game game, string name) => game.Host.Named[name].GetComponentInChildren<LightFlicker>();

    /// <summary>Each light's intensity after each of 8 frames.</summary>
    private static Dictionary<string, List<float>> Intensities(Game game, params string[] names)
    {
        // One list per name, each filled on the same frame, so index i in every list is frame i.
        var seen = names.ToDictionary(n => n, _ => new List<float>());
        for (var i = 0; i < 8; i++)
        {
            game.Run("frames 1");
            foreach (var n in names) seen[n].Add(game.Host.Named[n].GetComponentInChildren<Light>().intensity);
        }
        return seen;
    }
}
