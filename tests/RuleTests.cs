/*
 * The rules behind the features: which part switches reach the shadow cache, the fire flicker
 * transpiler's check, the bounds of mined areas, and the timing log's window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GaldaTro.Tests;

public class RuleTests
{
    [Fact]
    public void SwappedOnPacksUpToFourPartsByActiveSelf()
    {
        using var game = new Game();
        // The parent is inactive, so every part is inactive in the hierarchy whatever its own
        // flag; On is expected to read each part's own active flag.
        var hidden = new GameObject("hidden");
        hidden.SetActive(false);
        GameObject Part(bool on) { var g = new GameObject("part"); g.transform.SetParent(hidden.transform, false); g.SetActive(on); return g; }
        // Bit i is set when part i is on: parts 0, 2 and 3 give 1 | 4 | 8 = 13, and a null part
        // counts as off, so (null, on) gives 2.
        Assert.Equal(1 | 4 | 8, Swapped.On(Part(true), Part(false), Part(true), Part(true)));
        Assert.Equal(2, Swapped.On(null, Part(true)));
    }

    [Fact]
    public void SwappedTellReportsOnlyASwitchedPartThatCastsShadows()
    {
        using var game = new Game();
        var root = new GameObject("swapper");
        var plain = Part(root, ShadowCastingMode.Off);
        var casting = Part(root, ShadowCastingMode.On);
        casting.SetActive(false);
        // The cache's change counter is read before and after, so the difference is the number of
        // reports.
        var before = Changes();
        // A mask of 0 reports nothing; the mask 1 | 4 then points only at plain parts, so still no
        // report.
        Swapped.Tell(root.transform, 0, casting);
        Swapped.Tell(root.transform, 1 | 4, plain, casting, plain);
        Assert.Equal(before, Changes());
        // Bit 8 is part 3, the casting one, so exactly one change is reported even though that
        // part is inactive.
        Swapped.Tell(root.transform, 8, plain, plain, plain, casting);
        Assert.Equal(before + 1, Changes());
    }

    [Fact]
    public void FeastHasTwoBitsALevelAndAnySwitchReachesTheCache()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn feast feast 0 0 3", "frames 1");
        var feast = game.Host.Named["feast"].GetComponent<Feast>();
        // Every renderer stops casting, yet a feast switch is still expected to reach the cache.
        foreach (var r in feast.GetComponentsInChildren<MeshRenderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
        // Look packs two bits per level: the starting look is 1 | 4.
        Assert.Equal(1 | 4, FeastLook(feast));
        var before = Changes();
        // Four eats leave the look unchanged and report nothing; the fifth moves it to 2 | 4 and
        // reports once.
        game.Run("do feast eat", "do feast eat", "do feast eat", "do feast eat");
        Assert.Equal(before, Changes());
        game.Run("do feast eat");
        Assert.Equal(2 | 4, FeastLook(feast));
        Assert.Equal(before + 1, Changes());
    }

    [Fact]
    public void FireFlickerTranspilerThrowsUnlessItFindsExactlyOneMovementLoad()
    {
        var movement = AccessTools.Field(typeof(LightFlicker), "m_movement");
        var transpiler = AccessTools.Method(typeof(StationaryFireFlicker), "RemovePositionalFlicker");
        // A fake method body with the given number of (ldarg.0, ldfld m_movement, pop) triples,
        // then ret.
        List<CodeInstruction> Code(int loads) => Enumerable.Repeat(0, loads)
            .SelectMany(_ => new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, movement), new CodeInstruction(OpCodes.Pop) })
            .Append(new CodeInstruction(OpCodes.Ret)).ToList();
        // Zero and two loads must both throw; ToList runs the whole result, so a check made during
        // enumeration is reached.
        foreach (var loads in new[] { 0, 2 })
            Assert.Throws<InvalidOperationException>(() => ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { Code(loads) })).ToList());
    }

    [Fact]
    public void DepositTellsTheCacheOnlyOfAnAreaMinedAway()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "frames 1");
        var deposit = Rock(2).AddComponent<MineRock5>();
        deposit.gameObject.SetActive(true);
        var before = Changes();
        // Area -1 and area 2 fall outside the two areas, and 50 health leaves area 0 standing, so
        // none of these reports.
        deposit.RPC_SetAreaHealth(0L, -1, 0f);
        deposit.RPC_SetAreaHealth(0L, 2, 0f);
        deposit.RPC_SetAreaHealth(0L, 0, 50f);
        Assert.Equal(before, Changes());
        // Area 1 at zero health is mined away and reports once.
        deposit.RPC_SetAreaHealth(0L, 1, 0f);
        Assert.Equal(before + 1, Changes());
    }

    [Fact]
    public void OreTellsTheCacheOnlyOfAnAreaThatIsThere()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "frames 1");
        var rock = Rock(1);
        rock.SetActive(true);
        var ore = rock.AddComponent<MineRock>();
        // The hit areas are the rock's colliders, one here, so only index 0 exists.
        ore.m_hitAreas = rock.GetComponentsInChildren<Collider>();
        var before = Changes();
        ore.RPC_Hide(0L, -1);
        ore.RPC_Hide(0L, 1);
        Assert.Equal(before, Changes());
        ore.RPC_Hide(0L, 0);
        Assert.Equal(before + 1, Changes());
    }

    [Fact]
    public void TimingReportsAfterFiveSecondsWithCountsForEventsAndTimesForWork()
    {
        using var game = new Game();
        TimingWindow.Reset();
        game.Run("set 4 - Testing/Timing log true");
        // Frames at start, +1, +4.9 and +5 s: no report at +4.9, and the frame at +5 writes one
        // covering the three frames before it, with two piece counts and one change; the count
        // made after that goes to the next window.
        var start = Time.unscaledTime;
        Frame(start);
        Timing.Count(Timing.Part.PieceLoaded);
        Frame(start + 1f);
        Timing.Stop(Timing.Part.Late, Timing.Start());
        Timing.Stop(Timing.Part.Changed, Timing.Start());
        Frame(start + 4.9f);
        Timing.Count(Timing.Part.PieceLoaded);
        Assert.DoesNotContain("[timing]", game.Log);
        Frame(start + 5f);
        Timing.Count(Timing.Part.PieceLoaded);
        // The trailing \s*$ requires the report to be the last thing in the log.
        Assert.Matches(@"\[timing\] 3 frames: moving maps and scheduling \(LateUpdate\) [\d.]+ ms/frame, worst [\d.]+ ms; " +
            @"piece/item change [\d.]+ ms/frame, worst [\d.]+ ms, 1 times; piece spawned/streamed 2;\s*$", game.Log);
    }

    /// <summary>How many changes the shadow cache has been told of.</summary>
    private static int Changes() => (int)typeof(ShadowCache).GetField("s_changeCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    private static int FeastLook(Feast feast) => (int)AccessTools.Method(typeof(FeastEaten), "Look").Invoke(null, new object[] { feast });

    private static GameObject Part(GameObject parent, ShadowCastingMode mode)
    {
        var part = new GameObject("part");
        part.transform.SetParent(parent.transform, false);
        part.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one);
        part.AddComponent<MeshRenderer>().shadowCastingMode = mode;
        return part;
    }

    /// <summary>An inactive rock in front of the player with that many areas, each a box with its collider.</summary>
    private static GameObject Rock(int areas)
    {
        var rock = new GameObject("rock");
        // The rock starts inactive; each caller activates it once its component is added.
        rock.SetActive(false);
        rock.transform.position = new Vector3(0f, 0f, 3f);
        for (var i = 0; i < areas; i++)
            Part(rock, ShadowCastingMode.On).AddComponent<BoxCollider>().size = Vector3.one;
        return rock;
    }

    /// <summary>A new frame at that unscaled time, as the engine's clock would give.</summary>
    private static void Frame(float unscaledTime)
    {
        // The frame count and unscaled time are set by reflection, as one engine frame would
        // advance them.
        typeof(Time).GetProperty(nameof(Time.frameCount)).SetValue(null, Time.frameCount + 1);
        typeof(Time).GetProperty(nameof(Time.unscaledTime)).SetValue(null, unscaledTime);
    }
}
