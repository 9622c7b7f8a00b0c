/*
 * The Shadows setting hands slots to the lights and takes the game's own shadows from them. A
 * character moving near a light is drawn into that light's moving shadow map. And the
 * rule that ranks lights for the near, main and ultra slots.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GaldaTro.Tests;

public class ShadowTests
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    private static Light LightOf(Game game, string name) => game.Host.Named[name].GetComponentInChildren<Light>();

    /// <summary>The slot the cache gave the light, -1 for none.</summary>
    private static int Slot(Light light)
    {
        var byLight = (IDictionary)typeof(ShadowCache).GetField("ByLight", Any).GetValue(null);
        var tracked = byLight[light];
        return (int)tracked.GetType().GetField("Slot", Any).GetValue(tracked);
    }

    [Fact]
    public void ShadowsAllPerformanceOffHandOutAndFreeTheSlots()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn fire hearth 0 0 8", "spawn torch sconce -3 0 6", "frames 2");
        Light fire = LightOf(game, "hearth"), torch = LightOf(game, "sconce");
        Assert.True(Slot(fire) >= 0);
        Assert.True(Slot(torch) >= 0);
        Assert.Equal(LightShadows.None, fire.shadows);
        Assert.False(fire.GetComponent<LightLod>().m_shadowLod);

        game.Run("set 1 - General/Shadows Performance", "frames 1");
        Assert.True(Slot(fire) >= 0);
        Assert.Equal(-1, Slot(torch));

        game.Run("set 1 - General/Shadows Off", "frames 1");
        Assert.Equal(-1, Slot(fire));
        Assert.Equal(0f, Shader.GetGlobalFloat("_WireShadowCount"));
        // Off: no shadows from placed lights, so the game's own stay off as well.
        Assert.False(fire.GetComponent<LightLod>().m_shadowLod);
    }

    [Fact]
    public void ACharacterWalkingByAFireIsDrawnIntoItsMovingShadowMap()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn fire hearth 0 0 8", "spawn character wolf 2 0 7", "frames 5");
        // One buffer records the frame's moving shadow maps; it exists once something moved.
        var moving = (CommandBuffer)typeof(ShadowCache).GetField("_frameCb", Any).GetValue(ShadowCache.Instance);
        Assert.Contains("DrawRenderer body", moving?.commands ?? Array.Empty<string>());

        // With geometry shaders every face's casters go in one draw, each entry with its face's
        // projection converted for the GPU once: depth runs the way the engine's conversion gives.
        static float Depth(Matrix4x4 m, Vector3 p) { var c = m * new Vector4(p.x, p.y, p.z, 1f); return c.z / c.w; }
        var gpu = GL.GetGPUProjectionMatrix(Matrix4x4.Perspective(90f, 1f, 0.1f, 10f), true);
        var nearerIsDeeper = Depth(gpu, new Vector3(0f, 0f, -1f)) > Depth(gpu, new Vector3(0f, 0f, -2f));
        var wolf = game.Host.Named["wolf"].transform.position;
        var faces = 0;
        foreach (var entry in (Array)typeof(ShadowCache).GetField("s_sorted", Any).GetValue(null))
        {
            var vp = (Matrix4x4)entry.GetType().GetField("Vp").GetValue(entry);
            var light = (Vector3)(Vector4)entry.GetType().GetField("Center").GetValue(entry);
            if ((vp * new Vector4(wolf.x, wolf.y, wolf.z, 1f)).w <= 0f) continue;
            Assert.Equal(nearerIsDeeper, Depth(vp, (light + wolf) * 0.5f) > Depth(vp, wolf));
            faces++;
        }
        Assert.True(faces > 0);
    }

    [Fact]
    public void TheNearestLightsTakeTheNearSlotsFarOnesTheUltraSlotsAndBeyondNone()
    {
        using var game = new Game();
        var script = new[] { "player 0 0 0" }
            .Concat(Enumerable.Range(0, 24).Select(i => $"spawn torch near{i} {i % 2 * 2 - 1} 0 {4 + i}"))
            .Concat(new[] { "spawn torch main 0 0 38", "spawn torch ultra 0 0 100", "spawn torch none 0 0 170", "frames 2" });
        game.Run(script.ToArray());
        // Slots run near (24), main (40), then ultra (24).
        Assert.All(Enumerable.Range(0, 24), i => Assert.InRange(Slot(LightOf(game, $"near{i}")), 0, 23));
        Assert.InRange(Slot(LightOf(game, "main")), 24, 63);
        Assert.InRange(Slot(LightOf(game, "ultra")), 64, 87);
        Assert.Equal(-1, Slot(LightOf(game, "none")));
    }
}
