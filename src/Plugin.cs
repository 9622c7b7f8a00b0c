/*
 * Sets up the plugin when the game loads it. It binds every setting, loads the embedded asset
 * bundle, hands each named shader and compute kernel to ShadowCache, AmbientOcclusion, Occlusion
 * or ContactShadows, applies every Harmony patch in the assembly, and swaps the deferred lighting
 * shader. The game's own deferred shader and mode are saved before anything changes, so that Apply
 * and OnDestroy can put them back. Apply picks between the two shaders from UseShader and
 * BenchGameLighting, and other code can rerun it through ReApply. If the main shader or the two
 * shadow shaders are missing, Awake stops before patching and nothing else is set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro;

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("valheim.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "wire.valheim.shadows";
    public const string Name = "Wire's Shadows";
    public const string Version = "0.7.3";

    private const string BundleResource = "galdatro.bundle";

    internal static ManualLogSource Log;

    internal const int Slots = 24;
    internal const int FarSlots = 40;
    internal const int UltraSlots = 24;
    internal const float UltraDistance = 150f;
    internal const int FarMovingLights = 8;

    internal const float Distance = 60f;

    internal static ConfigEntry<bool> Benchmark;
    internal static ConfigEntry<bool> QuickBenchmark;
    internal static ConfigEntry<bool> DebugLog;
    internal static ConfigEntry<bool> TiledLights; // every point light in one pass; off: Valheim's
    internal static ConfigEntry<bool> LitParticles; // weather lit by the lights in one draw
    internal static ConfigEntry<bool> ModAO; // better ambient occlusion; off: Valheim's
    internal static ConfigEntry<bool> OcclusionCulling; // hidden build pieces: no draw
    internal static ConfigEntry<bool> BurleyDiffuse; // enhanced lighting
    internal static ConfigEntry<bool> SmoothShading; // smooth light instead of the game's toon steps
    internal static ConfigEntry<bool> WeatherFacing; // weather catches the light
    internal static ConfigEntry<bool> ContactShadowsOn; // short sun/moon shadows the shadow map misses; off: Valheim's sun and moon
    internal enum ShadowMode { All, Performance, Off }
    internal static ConfigEntry<ShadowMode> Shadows;
    internal static ConfigEntry<bool> FlickerCulling;
    internal static ConfigEntry<float> FlickerDistance;
    internal static ConfigEntry<bool> TimingLog;
    /// <summary>
    /// Set while a benchmark runs, and makes Debug true so that Note writes to the log.
    /// </summary>
    internal static bool BenchRunning;

    /// <summary>
    /// The null check covers a call made before Awake has bound the Debug log setting.
    /// </summary>
    internal static bool Debug => BenchRunning || (DebugLog != null && DebugLog.Value);
    internal static void Note(string text) { if (Debug) Log.LogInfo(text); }

    internal static ConfigEntry<bool> UseShader;

    /// <summary>
    /// The game's deferred shader and mode, read in Awake before Apply first changes them and
    /// written back when the mod's shader is turned off or the plugin is destroyed.
    /// </summary>
    private Shader _original;
    private BuiltinShaderMode _originalMode;
    /// <summary>
    /// The mod's lighting shader from the bundle; it stays null when the bundle lacks it, and
    /// OnDestroy then leaves the graphics settings alone.
    /// </summary>
    private Shader _shader;
    private Harmony _harmony;

    private static readonly int BurleyId = Shader.PropertyToID("_WireBurley");

    // order field is just so things show up in the order I set them up in, rather than alphabetical
    public sealed class ConfigurationManagerAttributes
    {
        public int? Order { get; set; }
    }
    /// <summary>
    /// The first bound setting gets Order 1000, the next 999 and so on, so the numbers fall in the
    /// order Awake binds them.
    /// </summary>
    private int _order = 1000; // count down to preserve original order

    private const string General = "1 - General", Look = "2 - Look", Speed = "3 - Performance", Testing = "4 - Testing";
    /// <summary>
    /// Wraps plain help text in a ConfigDescription with no value range.
    /// </summary>
    private ConfigEntry<T> Setting<T>(string section, string name, T value, string help)
        => Setting(section, name, value, new ConfigDescription(help));
    /// <summary>
    /// Binds the setting, then pulls in any orphaned value stored under its name in General, and,
    /// when was is given, under the old name in General and then in the new section. Each match
    /// overwrites the one before it, so for a renamed setting a value found under the old name in
    /// the new section wins.
    /// </summary>
    private ConfigEntry<T> Setting<T>(string section, string name, T value, ConfigDescription description, string was = null)
    {
        var a = new ConfigurationManagerAttributes();
        a.Order = _order--;
        var entry = Config.Bind(section, name, value,
            new ConfigDescription(description.Description, description.AcceptableValues, a));
        KeepOldValue(entry, "General", name);
        if (was != null) { KeepOldValue(entry, "General", was); KeepOldValue(entry, section, was); } // a renamed setting, old heading and new
        return entry;
    }

    // values left in the config file under an old heading or name carry over to the setting
    private static readonly PropertyInfo Orphans =
        AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");

    /// <summary>
    /// Reads the config file's orphaned entries by reflection, because the property is not public.
    /// If the property is missing or the key is absent, nothing happens.
    /// </summary>
    private void KeepOldValue(ConfigEntryBase entry, string section, string name)
    {
        var left = Orphans?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
        if (left == null) return;
        var key = new ConfigDefinition(section, name);
        if (!left.TryGetValue(key, out var value)) return;
        // Parses the stored raw text into the new entry. Removing the key keeps the old line from
        // being written back, and saving at once puts the value under its new place in the file.
        entry.SetSerializedValue(value);
        left.Remove(key);
        Config.Save();
    }

    /// <summary>
    /// A global shader keyword, so it affects every material at once.
    /// </summary>
    private static void ApplySmooth(bool smooth)
    {
        if (smooth) Shader.EnableKeyword("WIRE_SMOOTH_ALL");
        else Shader.DisableKeyword("WIRE_SMOOTH_ALL");
    }

    /// <summary>
    /// Runs once when the plugin loads. Each setting that needs it is applied once here, because
    /// SettingChanged fires only on later changes.
    /// </summary>
    private void Awake()
    {
        // Assigned first so that Note and the patches below can log.
        Log = Logger;
        UseShader = Setting(General, "Enabled", true,
            "Master switch for Wire's Shadows. Off restores Valheim's lighting and shadows.");
        Shadows = Setting(General, "Shadows", ShadowMode.All,
            "Which placed lights cast shadows. All: every light. Performance: only the lights the game itself gives shadows (fires, braziers, hearths, lanterns); sconces, standing torches and the like get none. Off: no shadows from placed lights. Passing effects (spells, a boss's fire) get none from the mod in any mode. Valheim's Point light shadows setting isn't used for placed lights.");
        Shadows.SettingChanged += (_, _) => ShadowCache.ShadowsSettingChanged();
        BurleyDiffuse = Setting(Look, "Enhanced shading", true,
            new ConfigDescription(
                "More natural shading from every light (Burley's diffuse, the one in Unity's Standard shader): rough surfaces such as ground, rock, wood and foliage brighten a little when the light is behind you, smooth ones darken a little at their edges. Looks softer and more believable. Off: the game's look. Needs Enabled on."),
            "Diffuse lighting");
        // 1 turns the enhanced shading on in the shader and 0 turns it off.
        Shader.SetGlobalFloat(BurleyId, BurleyDiffuse.Value ? 1f : 0f);
        BurleyDiffuse.SettingChanged += (_, _) => Shader.SetGlobalFloat(BurleyId, BurleyDiffuse.Value ? 1f : 0f);
        SmoothShading = Setting(Look, "Smooth shading", false,
            "Light fades smoothly from lit to unlit instead of in the game's toon steps, for the sun, moon and every light. Just as bright overall. Off: the game's steps. Needs Enabled on.");
        ApplySmooth(SmoothShading.Value);
        SmoothShading.SettingChanged += (_, _) => ApplySmooth(SmoothShading.Value);
        ModAO = Setting(Look, "Improved AO", true,
            new ConfigDescription(
                "Improves the game's ambient occlusion (the shade in corners and creases): light bouncing between surfaces is taken into account, so bright surfaces darken less and coloured ones keep their colour instead of going grey. Looks warmer and less dirty. Steady from frame to frame. Off: Valheim's. Needs Enabled on."),
            "Ambient occlusion");
        ModAO.SettingChanged += (_, _) => AmbientOcclusion.Apply();
        WeatherFacing = Setting(Look, "Weather catches light", true,
            "Rain and snow are lit by which way each flake faces the light, so flakes turned toward a fire or the moon catch it and those turned away stay dark, instead of flat white specks. Off: the game's look. Needs Enabled on.");
        WeatherFacing.SettingChanged += (_, _) => ShadowCache.FacingSettingChanged();
        ContactShadowsOn = Setting(Look, "Contact shadows", true,
            "Short sun and moon shadows the game's shadow map is too coarse for: stones on the ground, plank edges, the foot of a post, traced on screen toward the sun (Bend Studio's screen-space shadows). Only direct sunlight and moonlight is darkened. Off: the game's sun and moon shadows alone. Needs Enabled on.");
        ContactShadowsOn.SettingChanged += (_, _) => ContactShadows.Apply();
        LitParticles = Setting(Speed, "Weather lit in one pass", true,
            "Rain, snow, mist and wind dust lit by every nearby point light in one draw, instead of the game drawing them again for each light (one more draw call per light per weather effect). Same look. Off: the game's way.");
        LitParticles.SettingChanged += (_, _) => ShadowCache.LitSettingChanged();
        FlickerCulling = Setting(Speed, "Flicker culling", true,
            "Lights far away or fully off screen stop flickering, where nobody sees it. Lights that fade out still do.");
        FlickerDistance = Setting(Speed, "Flicker distance", 15f,
            new ConfigDescription("How far away (metres) a light still flickers. It also has to light something on screen.",
                new AcceptableValueRange<float>(0f, 250f)));
        TiledLights = Setting(Speed, "Lights in one pass", true,
            "Every point light in one pass instead of one pass each. Off: the game's way, one at a time.");
        OcclusionCulling = Setting(Speed, "Skip hidden pieces", true,
            "Build pieces fully hidden behind others (the rooms upstairs from the basement, the inside of a house from outside) aren't drawn; their shadows stay. Off: the game's way.");
        // Only switching this off acts here, through Occlusion.Disable. Switching it on has no
        // handler in this method.
        OcclusionCulling.SettingChanged += (_, _) => { if (!OcclusionCulling.Value) Occlusion.Disable(); };
        Benchmark = Setting(Testing, "Benchmark", false,
            "Measures the mod against vanilla where you stand (about a minute) and shows the frame times. Resets itself.");
        QuickBenchmark = Setting(Testing, "Quick benchmark", false,
            "The same against vanilla in about 10 seconds, the mod and vanilla only. For small changes. Resets itself.");
        TimingLog = Setting(Testing, "Timing log", false,
            "Every 5 seconds, what the mod's work costs per frame (average and worst), in the log (BepInEx/LogOutput.log).");
        DebugLog = Setting(Testing, "Debug log", false,
            "Writes what the mod is doing to the log (BepInEx/LogOutput.log). On by itself while a benchmark runs.");
        // Adds a Bench component only when the setting turns on and none is attached, so toggling
        // during a run doesn't start a second one.
        Benchmark.SettingChanged += (_, _) => { if (Benchmark.Value && GetComponent<Bench>() == null) gameObject.AddComponent<Bench>(); };
        QuickBenchmark.SettingChanged += (_, _) => { if (QuickBenchmark.Value && GetComponent<Bench>() == null) gameObject.AddComponent<Bench>(); };

        // the lighting shader and, beside it, the few passes and compute kernels the
        // mod's screen-space tricks are written in; all from the one embedded bundle
        AssetBundle bundle = null;
        // A null stream means the resource isn't in the assembly; bundle then stays null and the
        // check below stops setup.
        using (var s = typeof(Plugin).Assembly.GetManifestResourceStream(BundleResource))
        {
            if (s != null)
            {
                // The resource is copied into memory because LoadFromMemory takes a byte array.
                var ms = new MemoryStream();
                s.CopyTo(ms);
                bundle = AssetBundle.LoadFromMemory(ms.ToArray());
            }
        }
        if (bundle != null)
        {
            // Shaders are matched by their exact name. Names not listed are ignored, and a listed
            // shader that is absent leaves its field null.
            foreach (var shader in bundle.LoadAllAssets<Shader>())
                if (shader.name == "Hidden/WireToonDeferredShading") _shader = shader;
                else if (shader.name == "Hidden/WireShadowDistance") ShadowCache.DistanceShader = shader;
                else if (shader.name == "Hidden/WireShadowFrontBack") ShadowCache.FrontBackShader = shader;
                else if (shader.name == "Hidden/WireShadowCombine") ShadowCache.CombineShader = shader;
                else if (shader.name == "Hidden/WireShadowNativeDepthCopy") ShadowCache.NativeCopyShader = shader;
                else if (shader.name == "Hidden/WireAOApply") AmbientOcclusion.BounceShader = shader;
                else if (shader.name == "Hidden/WireTiledLights") ShadowCache.TiledShader = shader;
                else if (shader.name == "Wire/LitParticles") ShadowCache.LitParticlesShader = shader;
                else if (shader.name == "Hidden/WireOcclusionMask") Occlusion.MaskShader = shader;
                else if (shader.name == "Hidden/WireContactApply") ContactShadows.ApplyShader = shader;
            foreach (var compute in bundle.LoadAllAssets<ComputeShader>())
                if (compute.name == "WireTiledLights") ShadowCache.TiledCompute = compute;
                else if (compute.name == "WireOcclusion") Occlusion.Compute = compute;
                else if (compute.name == "WireContactShadows") ContactShadows.Compute = compute;
        }
        // Only the lighting shader, which must also be supported, and the distance and combine
        // shaders are required. Returning here skips patching, ShadowCache and Apply, so the
        // game's lighting is untouched.
        if (_shader == null || !_shader.isSupported ||
            ShadowCache.DistanceShader == null || ShadowCache.CombineShader == null)
        {
            Logger.LogError("Shaders not found or not supported. The game's own lighting stays.");
            return;
        }
        ShadowCache.LightingShader = _shader;
        // Saved before the first Apply replaces them.
        _original = GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading);
        _originalMode = GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading);

        // Using Guid as the Harmony id lets the check below find this plugin's own transpiler by
        // its owner.
        _harmony = new Harmony(Guid);
        // Each type is patched on its own, so one failed patch is logged and the others still
        // apply.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Logger.LogError($"Couldn't patch {type.Name}: {e.Message}"); }

        // GetPatchInfo is null when the method has no patches. The transpiler in
        // StationaryFireFlicker throws if the IL isn't as expected, which makes its patch fail in
        // the loop above; no owner match then logs the error.
        var fire = Harmony.GetPatchInfo(AccessTools.Method(typeof(LightFlicker), "CustomUpdate"));
        var fireJitterPatched = false;
        if (fire != null)
            foreach (var t in fire.Transpilers)
                if (t.owner == Guid) fireJitterPatched = true;
        if (fireJitterPatched)
            Note("[firelight] Position jitter OFF for ALL LightFlicker sources; vanilla brightness flicker unmodified.");
        else
            Logger.LogError("[firelight] Could not verify LightFlicker positional-jitter patch; some fire shadows may still wobble.");

        // Added only after the shaders are assigned and the patches are in place.
        gameObject.AddComponent<ShadowCache>();
        // The master switch reapplies the shader, AO, contact shadows and both weather modes.
        // Occlusion is only disabled here, never enabled.
        UseShader.SettingChanged += (_, _) =>
        {
            Apply();
            AmbientOcclusion.Apply();
            ContactShadows.Apply();
            if (!UseShader.Value) Occlusion.Disable();
            ShadowCache.LitSettingChanged();
            ShadowCache.FacingSettingChanged();
        };
        // Initial state, because SettingChanged covers only later changes.
        Apply();
        ContactShadows.Apply();
    }

    /// <summary>
    /// Does nothing until Apply has run once, since s_instance is set only inside Apply.
    /// </summary>
    internal static void ReApply() => s_instance?.Apply();
    // while set, the game's own lighting shader is used even with the mod enabled
    internal static bool BenchGameLighting = false;
    internal static bool CachedShadows = true;

    private static Plugin s_instance;
    /// <summary>
    /// Uses the mod's shader only when the mod is enabled and the benchmark isn't asking for the
    /// game's lighting. In every other case it restores the saved shader and mode.
    /// </summary>
    private void Apply()
    {
        s_instance = this;
        if (UseShader.Value && !BenchGameLighting)
        {
            GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredShading, BuiltinShaderMode.UseCustom);
            GraphicsSettings.SetCustomShader(BuiltinShaderType.DeferredShading, _shader);
        }
        else
        {
            GraphicsSettings.SetCustomShader(BuiltinShaderType.DeferredShading, _original);
            GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredShading, _originalMode);
        }
        Note("Lighting shader: " + (UseShader.Value ? "rebuilt" : "game's own"));
    }

    /// <summary>
    /// Removes every patch this Harmony id made.
    /// </summary>
    private void OnDestroy()
    {
        _harmony?.UnpatchAll(Guid);
        // No Harmony means Awake stopped before saving the deferred settings and changed none.
        if (_harmony == null) return;
        GraphicsSettings.SetCustomShader(BuiltinShaderType.DeferredShading, _original);
        GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredShading, _originalMode);
    }
}
