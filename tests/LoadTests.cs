/*
 * Job 1: the plugin loads as BepInEx loads it.
 */
using UnityEngine.Rendering;
using Xunit;

namespace GaldaTro.Tests;

public class LoadTests
{
    [Fact]
    public void AwakeSetsTheDeferredLightingShader()
    {
        using var game = new Game();
        Assert.Equal("Hidden/WireToonDeferredShading", GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading).name);
        Assert.Equal(BuiltinShaderMode.UseCustom, GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading));
    }
}
