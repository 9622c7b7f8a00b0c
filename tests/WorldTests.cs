/*
 * A change in the world near a light reaches the shadow cache, which redraws that light's
 * cached shadow map.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace GaldaTro.Tests;

public class WorldTests
{
    private static readonly int CenterId = Shader.PropertyToID("_WireLightCenter");
    private static readonly Vector4 Nobody = new(-1e6f, -1e6f, -1e6f, 0f);
    private static readonly Vector4 Fire = new(0f, 1f, 8f, 0f); // the light of a fire spawned at 0 0 8

    private static object Drawn => Shader.globals.GetValueOrDefault("_WireLightCenter");

    /// <summary>
    /// Each cached face the cache draws sets _WireLightCenter to its light's centre. Once no face has
    /// been drawn for 10 frames the line is played: true if a face of the fire's map is drawn within
    /// 40 frames.
    /// </summary>
    private static bool FireRedrawnAfter(Game game, string line)
    {
        for (var waits = 0; ; waits++)
        {
            Assert.True(waits < 20, "the fire's map never settles");
            Shader.SetGlobalVector(CenterId, Nobody);
            game.Run("frames 10");
            if (Nobody.Equals(Drawn)) break;
        }
        game.Run(line);
        for (var i = 0; i < 40 && Nobody.Equals(Drawn); i++) game.Run("frames 1");
        return Fire.Equals(Drawn);
    }

    [Fact]
    public void BuildingStandsDropsFuelMiningDiggingAndDoorsRedrawTheFiresShadows()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn ground land 0 0 10", "spawn fire hearth 0 0 8", "spawn door gate 2 0 10",
            "spawn stand rack -2 0 9", "spawn drop coins 1 0 7", "spawn rock stone 3 0 6", "frames 60"); // the drop comes to rest in the map
        // The door goes last: its swing ends a second later and redraws the map once more.
        Assert.True(FireRedrawnAfter(game, "place wall north 0 0 11"), "piece placed");
        Assert.True(FireRedrawnAfter(game, "do north destroy"), "piece destroyed");
        Assert.True(FireRedrawnAfter(game, "do rack item"), "item put on the stand");
        Assert.True(FireRedrawnAfter(game, "do coins pickup"), "drop picked up");
        Assert.True(FireRedrawnAfter(game, "do hearth fuel 0"), "fire burnt down");
        Assert.True(FireRedrawnAfter(game, "do stone mine 0"), "rock mined");
        Assert.True(FireRedrawnAfter(game, "do land dig 3"), "ground dug");
        Assert.True(FireRedrawnAfter(game, "do gate open"), "door opened");
    }
}
