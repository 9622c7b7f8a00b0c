/*
 * Runs a timed sequence of phases, one per entry of PhaseModes. Each phase switches plugin
 * settings and point and spot lights into one mode, waits for the scene to settle, then records
 * frame times over a fixed window and adds their median to that mode's total. After the last
 * phase, the totals are averaged per mode, turned into derived differences, logged and shown on
 * screen for 15 s before the component destroys itself. Restore puts the captured settings and
 * lights back once only, whether it runs on completion or from OnDestroy.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace GaldaTro
{
    /// <summary>
    /// Measures median frame times for the mod and vanilla in several lighting states, then turns "Benchmark" off.
    /// </summary>
    internal sealed class Bench : MonoBehaviour
    {
        private const float ShortSettle = 0.5f;
        private float _drawingAt;
        private const float MaxWait = 30f;
        private float Window = 3.2f;
        private float Settle = 2f;
        /// <summary>
        /// Each mode used appears twice, in mirrored order (0,2,2,0 then 4,6,6,4 then 5,7,7,5), and
        /// its two medians are averaged through _runs.
        /// </summary>
        private int[] PhaseModes = new[] { 0, 2, 2, 0, 4, 6, 6, 4, 5, 7, 7, 5 };
        private readonly List<UnityEngine.Light> _off = new List<UnityEngine.Light>();
        private readonly List<LightLod> _lods = new List<LightLod>();
        private readonly List<float> _frameMs = new List<float>(512);
        /// <summary>
        /// These arrays are indexed by mode number, so their size must match Modes.
        /// </summary>
        private readonly double[] _ms = new double[Modes];
        private readonly double[] _cpu = new double[Modes];
        private readonly int[] _runs = new int[Modes];
        private const int Modes = 8;
        private bool _quick;
        private float _start;
        private float _settle;
        private int _phase;
        private bool _wasShader;
        private bool _wasCached;
        private string _result;
        private float _doneAt;
        private GUIStyle _style;
        private bool _restored;
        private bool _sampling;
        /// <summary>
        /// The quick run measures only the full mod (mode 0) and vanilla (mode 4), each twice.
        /// </summary>
        private static readonly int[] QuickPhases = new[] { 0, 4, 4, 0 };
        private static readonly string[] ModeNames = { "full mod", "", "moving shadows not sent to the GPU", "", "vanilla", "mod, point and spot lights off", "vanilla, point and spot lights off", "mod, point and spot lights off, game's lighting shader" };
        /// <summary>
        /// Modes 5, 6 and 7 switch point and spot lights off. Modes 4 and 6 turn off both the
        /// shader and the shadow cache.
        /// </summary>
        private static bool LightsOff(int mode) { return mode >= 5; }
        private static bool Vanilla(int mode) { return mode == 4 || mode == 6; }

        private void SetLights(bool off)
        {
            // Lights are collected only while the list is empty, so calling this again while
            // lights are already off changes nothing. Only lights that this code switched off are
            // recorded, so restoring enables no light that was off before.
            if (off && _off.Count == 0)
            {
                foreach (var light in Object.FindObjectsByType<UnityEngine.Light>(FindObjectsSortMode.None))
                    if ((light.type == LightType.Point || light.type == LightType.Spot) && light.enabled)
                    {
                        LightLod lod = light.GetComponent<LightLod>();
                        // An enabled LightLod on the same object is switched off as well and
                        // remembered, so it comes back together with its light.
                        if (lod != null && lod.enabled) { lod.enabled = false; _lods.Add(lod); }
                        light.enabled = false;
                        _off.Add(light);
                    }
            }
            else if (!off)
            {
                // Destroyed lights and LODs compare equal to null in Unity and are skipped.
                foreach (var light in _off)
                    if (light != null) light.enabled = true;
                foreach (var lod in _lods)
                    if (lod != null) lod.enabled = true;
                _lods.Clear();
                _off.Clear();
            }
        }

        private void Start()
        {
            Plugin.BenchRunning = true;
            // The current values are captured before Begin changes them, so Restore can write them
            // back.
            _wasShader = Plugin.UseShader.Value;
            _wasCached = Plugin.CachedShadows;
            if (Plugin.QuickBenchmark != null && Plugin.QuickBenchmark.Value)
            {
                _quick = true;
                PhaseModes = QuickPhases;
                // A quick run halves the measuring window and shortens the settle time from 2 s to
                // 0.8 s.
                Window = 1.6f; Settle = 0.8f;
            }
            Begin(0);
        }

        private void Begin(int phase)
        {
            // Any sampling still open from the previous phase is closed before the settings
            // change.
            if (_sampling)
            {
                ShadowCache.EndBenchmarkSampling();
                _sampling = false;
            }
            int prev = phase > 0 ? PhaseModes[phase - 1] : -1;
            _phase = phase;
            int mode = PhaseModes[phase];
            ShadowCache.BenchmarkSkipMovingGpu(mode == 2);
            Plugin.UseShader.Value = !Vanilla(mode);
            Plugin.CachedShadows = !Vanilla(mode);
            SetLights(LightsOff(mode));
            Plugin.BenchGameLighting = mode == 7;
            Plugin.ReApply();
            // The settle time drops to 0.5 s when the mode repeats, or when mode 2 directly
            // follows mode 0. In the full run, phase 2 (mode 2 after mode 0) and phase 3 (mode 2
            // after mode 2) get 0.5 s, and phase 4 (mode 0 after mode 2) waits the full 2 s.
            bool reuse = mode == prev || mode == 2 && prev == 0;
            _settle = reuse ? ShortSettle : Settle;
            _start = Time.realtimeSinceStartup;
            _frameMs.Clear();
        }

        private void Update()
        {
            var now = Time.realtimeSinceStartup - _start;
            if (_result != null)
            {
                // Once finished, the result stays on screen for 15 s, then the component removes
                // itself. OnDestroy then calls Restore, which returns early because it has already
                // run.
                if (Time.realtimeSinceStartup - _doneAt > 15f)
                    Destroy(this);
                return;
            }
            // Lights are switched off again every frame in case something else turns them back on
            // during the run.
            if (_off.Count > 0)
            {
                foreach (var light in _off)
                    if (light != null && light.enabled) light.enabled = false;
            }

            if (ShadowCache.Drawing) _drawingAt = Time.realtimeSinceStartup;
            if (now < _settle)
                return;
            // In modes other than vanilla, the end of settling is pushed to the current time while
            // ShadowCache has drawn within the last 1.25 s. Sampling therefore starts only after
            // 1.25 s without drawing, or once 30 s have passed since the phase began.
            if (!_sampling && !Vanilla(PhaseModes[_phase]) && Time.realtimeSinceStartup - _drawingAt < 1.25f && now < MaxWait)
            {
                _settle = now;
                return;
            }
            if (!_sampling)
            {
                ShadowCache.BeginBenchmarkSampling();
                _sampling = true;
            }
            _frameMs.Add(Time.unscaledDeltaTime * 1000f);
            if (now < _settle + Window)
                return;
            int mode = PhaseModes[_phase];
            // The median is the middle item after sorting, at index Count/2. With 5 frames that is
            // index 2. With 4 frames it is index 2, the upper of the two middle values. With no
            // frames it is 0.
            _frameMs.Sort();
            _ms[mode] += _frameMs.Count > 0 ? _frameMs[_frameMs.Count / 2] : 0f;
            _runs[mode]++;
            if (_sampling)
            {
                Plugin.Note("[benchmark-work] " + ModeNames[mode] + ", phase " + (_phase + 1) + "/" + PhaseModes.Length + ": " + ShadowCache.EndBenchmarkSampling());
                // LastCpuMs is read after EndBenchmarkSampling, so it holds this phase's figure.
                _cpu[mode] += ShadowCache.LastCpuMs;
                _sampling = false;
            }

            if (_phase < PhaseModes.Length - 1)
            {
                Begin(_phase + 1);
                return;
            }
            // Each total is divided by its run count. Modes with no runs keep 0.
            for (int j = 0; j < Modes; j++)
                if (_runs[j] > 0) { _ms[j] /= _runs[j]; _cpu[j] /= _runs[j]; }
            if (_quick)
            {
                // The frame rate is 1000 divided by milliseconds, so 16.67 ms shows as 60 fps.
                double m = _ms[0], v = _ms[4];
                _result = $"quick run: mod {m:0.00} ms ({1000 / m:0} fps), vanilla {v:0.00} ms ({1000 / v:0} fps), mod vs vanilla {m - v:+0.00;-0.00} ms.";
                Plugin.Log.LogInfo("Benchmark: " + _result);
                _doneAt = Time.realtimeSinceStartup;
                Restore();
                return;
            }

            double full = _ms[0], moving = _ms[2], van = _ms[4];
            double lo = _ms[5], lov = _ms[6], sh = _ms[7];
            // The CPU share of moving shadows is mode 0's CPU time minus mode 2's. Whatever is
            // left of the mode 0 to mode 2 gap is reported as GPU and the rest. For example, full
            // 10.0 ms, moving 9.0 ms and ourCpu 0.3 ms give +1.00, CPU +0.30 and rest +0.70. The
            // format +0.00;-0.00 always prints a sign.
            double ourCpu = _cpu[0] - _cpu[2];
            _result =
                $"mod {full:0.00} ms ({1000 / full:0} fps), vanilla {van:0.00} ms ({1000 / van:0} fps), mod vs vanilla {full - van:+0.00;-0.00} ms; " +
                $"our moving shadows {full - moving:+0.00;-0.00} ms: CPU {ourCpu:+0.00;-0.00} ms, GPU and the rest {full - moving - ourCpu:+0.00;-0.00} ms; " +
                $"point and spot lights off: mod {lo:0.00} ms, vanilla {lov:0.00} ms, mod vs vanilla {lo - lov:+0.00;-0.00} ms; " +
                $"point lights cost: mod {full - lo:+0.00;-0.00} ms, vanilla {van - lov:+0.00;-0.00} ms; " +
                $"with no point or spot lights: our lighting shader {lo - sh:+0.00;-0.00} ms, the rest of the mod {sh - lov:+0.00;-0.00} ms (median frames).";
            Plugin.Log.LogInfo("Benchmark: " + _result);
            _doneAt = Time.realtimeSinceStartup;
            Restore();
        }

        private void OnDestroy() { Restore(); }

        private void Restore()
        {
            // The flag makes Restore run once, even though both the finished run and OnDestroy
            // call it.
            if (_restored) return;
            _restored = true;
            Plugin.BenchRunning = false;
            if (_sampling)
            {
                ShadowCache.EndBenchmarkSampling();
                _sampling = false;
            }
            ShadowCache.BenchmarkSkipMovingGpu(false);
            SetLights(false);
            Plugin.BenchGameLighting = false;
            Plugin.ReApply();
            Plugin.UseShader.Value = _wasShader;
            Plugin.CachedShadows = _wasCached;
            // Both benchmark settings are switched off, so a finished run does not start again.
            Plugin.Benchmark.Value = false;
            if (Plugin.QuickBenchmark != null) Plugin.QuickBenchmark.Value = false;
        }

        private void OnGUI()
        {
            // The style is built inside OnGUI because GUI.skin can only be read there, and it is
            // built once and reused.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = true, padding = new RectOffset(12, 12, 8, 8) };
            string text;
            if (_result != null)
                text = "Wire's Shadows benchmark done\n" + _result.Replace(", ", "\n").Replace("; ", "\n");
            else
            {
                float now = Time.realtimeSinceStartup - _start;
                string phase = now < _settle ? "settling" : "measuring " + Mathf.CeilToInt(_settle + Window - now) + " s";
                int left = PhaseModes.Length - _phase - 1;
                // The estimate is the time left in this phase plus Window and 1.3 s for each
                // remaining phase. With Window 3.2 and 5 phases left, that adds 22.5 s.
                float remain = Mathf.Max(0f, _settle + Window - now) + left * (1.3f + Window);
                text = "Wire's Shadows benchmark: " + ModeNames[PhaseModes[_phase]] + " (phase " + (_phase + 1) + "/" + PhaseModes.Length + "), " + phase +
                    "\nAbout " + Mathf.CeilToInt(remain) + " s left. Keep the same view and position.";
            }
            // The box grows by 365 pixels once the result is shown, to fit the longer multi-line
            // text.
            GUI.Box(new Rect(20f, 20f, 700f, 95f + (_result != null ? 365f : 0f)), text, _style);
        }
    }
}
