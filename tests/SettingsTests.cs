/*
 * Each setting, changed as a player changes it, shows in the engine and game state.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GaldaTro.Tests;

/// <summary>The master switch and the "2 - Look" settings.</summary>
public class LookSettingsTests
{
    [Fact]
    public void EnabledOffGivesTheGamesLightingBackAndOnTheMods()
    {
        using var game = new Game();
        // Rain is spawned so the weather shader shows in the state, which is captured with the
        // plugin off and then again on.
        game.Run("player 0 0 0", "spawn weather rain 0 10 10", "set 1 - General/Enabled false", "frames 2");
        var off = game.State();
        game.Run("set 1 - General/Enabled true", "frames 2");
        var on = game.State();
        // Off: the built-in deferred mode, the effect's own apply shader, no contact-shadow
        // buffer, and the game's particle shader on rain.
        Assert.Contains("deferred lighting: built-in (UseBuiltin)", off);
        Assert.Contains("occlusion apply: Hidden/Amplify Occlusion/Apply", off);
        Assert.DoesNotContain("contact shadows", off);
        Assert.Contains("weather rain/rain: Custom/LitParticles", off);
        // On: each of these four is expected to be the mod's instead.
        Assert.Contains("deferred lighting: Hidden/WireToonDeferredShading (UseCustom)", on);
        Assert.Contains("occlusion apply: Hidden/WireAOApply", on);
        Assert.Contains("AfterScreenspaceMask: 'Wire's Shadows: contact shadows'", on);
        Assert.Contains("weather rain/rain: Wire/LitParticles", on);
    }

    [Fact]
    public void EnhancedShadingSetsTheBurleyGlobal()
    {
        using var game = new Game();
        // Enhanced shading is on by default, which shows as _WireBurley 1; switched off it becomes
        // 0.
        Assert.Equal(1f, Shader.GetGlobalFloat("_WireBurley"));
        game.Run("set 2 - Look/Enhanced shading false");
        Assert.Equal(0f, Shader.GetGlobalFloat("_WireBurley"));
    }

    [Fact]
    public void SmoothShadingSetsTheGlobalKeyword()
    {
        using var game = new Game();
        game.Run("set 2 - Look/Smooth shading true");
        Assert.Contains("WIRE_SMOOTH_ALL", Shader.globalKeywords);
        game.Run("set 2 - Look/Smooth shading false");
        Assert.DoesNotContain("WIRE_SMOOTH_ALL", Shader.globalKeywords);
    }

    [Fact]
    public void ImprovedAOSwapsTheApplyShaderAndZeroesTheTemporalValues()
    {
        using var game = new Game();
        var effect = game.Host.Camera.GetComponent<AmplifyOcclusionEffect>();
        // The effect's command buffer is private, so it is read by reflection to see the commands
        // it records.
        var buffer = (CommandBuffer)typeof(AmplifyOcclusionEffect).GetField("m_commandBuffer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(effect);
        game.Run("frames 1");
        Assert.Contains("occlusion apply: Hidden/WireAOApply", game.State());
        // The first two commands are the effect's own; the two after them set the temporal
        // directions and offsets to 0, and with the setting off only the first two remain.
        Assert.Equal(new[] { "SetGlobalFloat _AO_TemporalDirections 0", "SetGlobalFloat _AO_TemporalOffsets 0" }, buffer.commands.Skip(2));
        game.Run("set 2 - Look/Improved AO false", "frames 1");
        Assert.Contains("occlusion apply: Hidden/Amplify Occlusion/Apply", game.State());
        Assert.Equal(2, buffer.commands.Count);
    }

    [Fact]
    public void WeatherCatchesLightRaisesTheNormalFactor()
    {
        using var game = new Game();
        game.Run("spawn weather rain 0 10 10");
        Assert.Contains("weather rain/rain: Wire/LitParticles, _LightNormalFactor 0.5", game.State());
        game.Run("set 2 - Look/Weather catches light false");
        // The newline is appended so that "0" cannot match the start of "0.5".
        Assert.Contains("weather rain/rain: Wire/LitParticles, _LightNormalFactor 0" + System.Environment.NewLine, game.State());
    }

    [Fact]
    public void ContactShadowsPutTheirBufferOnTheSun()
    {
        using var game = new Game();
        var sun = EnvMan.instance.m_dirLight;
        game.Run("frames 1");
        // The contact-shadow buffer hangs on the sun at AfterScreenspaceMask; with the setting off
        // none remains there.
        Assert.Contains(sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask), b => b.name.Contains("contact shadows"));
        game.Run("set 2 - Look/Contact shadows false", "frames 1");
        Assert.Empty(sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask));
    }
}

/// <summary>The "3 - Performance" settings that change what is drawn.</summary>
public class PerformanceSettingsTests
{
    [Fact]
    public void WeatherLitInOnePassSwapsTheWeatherShader()
    {
        using var game = new Game();
        game.Run("spawn weather rain 0 10 10");
        // Snow, the second part of the rain weather, also switches between the mod's and the
        // game's shader.
        Assert.Contains("weather rain/snow: Wire/LitParticles", game.State());
        game.Run("set 3 - Performance/Weather lit in one pass false");
        Assert.Contains("weather rain/snow: Custom/LitParticles", game.State());
    }

    [Fact]
    public void LightsInOnePassDrawsTheNearLightsFromTheCamera()
    {
        using var game = new Game();
        // One torch within reach: a "tiled" buffer after lighting, and _WireTiledCount 1 for that
        // one light.
        game.Run("player 0 0 0", "spawn torch sconce 0 0 5", "frames 3");
        Assert.Contains(game.Host.Camera.GetCommandBuffers(CameraEvent.AfterLighting), b => b.name.Contains("tiled"));
        Assert.Equal(1f, Shader.GetGlobalFloat("_WireTiledCount"));
        game.Run("set 3 - Performance/Lights in one pass false", "frames 1");
        Assert.DoesNotContain(game.Host.Camera.GetCommandBuffers(CameraEvent.AfterLighting), b => b.name.Contains("tiled"));
        Assert.Equal(0f, Shader.GetGlobalFloat("_WireTiledCount"));
    }

    [Fact]
    public void SkipHiddenPiecesAttachesTheOcclusionPassAndShowsEveryPieceWhenOff()
    {
        using var game = new Game();
        game.Run("player 0 0 0", "spawn wall north 0 0 6", "frames 2");
        // The occlusion pass is a camera buffer at AfterEverything, removed again when the setting
        // is off.
        Assert.Contains(game.Host.Camera.GetCommandBuffers(CameraEvent.AfterEverything), b => b.name.Contains("occlusion"));
        // Nothing is drawn here, so no GPU answer ever says a piece is hidden: the piece is hidden as an answer would.
        typeof(Occlusion).GetMethod("Hide", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 0 });
        var wall = game.Host.Named["north"].GetComponentInChildren<MeshRenderer>();
        // A hidden piece keeps casting shadows but is not drawn; with the setting off it is drawn
        // normally again.
        Assert.Equal(ShadowCastingMode.ShadowsOnly, wall.shadowCastingMode);
        game.Run("set 3 - Performance/Skip hidden pieces false", "frames 1");
        Assert.Empty(game.Host.Camera.GetCommandBuffers(CameraEvent.AfterEverything));
        Assert.Equal(ShadowCastingMode.On, wall.shadowCastingMode);
    }
}
