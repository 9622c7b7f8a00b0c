using UnityEngine;

namespace GaldaTro
{
    // Benchmark: runs each mode in turn, averages the frame time over a window after a
    // settle period, logs the comparison and restores the settings it changed.
    internal sealed class Bench : MonoBehaviour
    {
        private const float Window = 3.9f; // seconds to average over in each phase
        private const float Settle = 2.5f; // after a change of setup
        private const float ShortSettle = 0.5f;  // between modes that share the same setup
        private const int Modes = 5;
        private const int Rounds = 2;      // ABAB, so drift in the scene shows as a difference instead of a mode standing out

        // Mode 0 is every bit of our work,
                           // 1 the same but with the faint lights redrawn every frame,
                           // 2 cached shadows only, 3 cached + vanilla moving shadows,
                           // 4 vanilla
                           private static readonly int[] PhaseModes = { 0,1, 1,0, 2,3, 3,2, 4,4 };
        private static readonly string[] ModeNames = { "full mod", "faint lights every frame", "cached shadows only", "cached + vanilla moving shadows", "vanilla" };
        private readonly double[] _ms = new double[Modes];
        private float _start, _settle;
        private int _phase;
        private double _sum;
        private int _frames;
        private bool _wasShader, _wasCached;
        private string _result;
        private float _doneAt;
        private GUIStyle _style;
        private bool _restored;
        private bool _sampling;

        private void Start()
        {
            // Settings are saved before Begin(0) changes them, so Restore can put them back.
            Plugin.BenchRunning = true;
            _wasShader = Plugin.UseShader.Value;
            _wasCached = Plugin.CachedShadows;
            Begin(0);
        }

        // Each change gets a settle period, shorter when the mode stays the same or goes
        // from one of the first two modes to another of the first three.
        private static bool OnlyMoving(int a, int b) =>
            a == b || a <= 1 && b <= 2;

        private void Begin(int phase)
        {
            // Sampling is closed before the setup changes, so no counts span two modes.
            if (_sampling)
            {
                ShadowCache.EndBenchmarkSampling();
                _sampling = false;
            }
            // Phase 0 counts as following mode 0, so it gets the short settle.
            int prev = phase > 0 ? PhaseModes[phase - 1] : 0;
            _phase = phase;
            int mode = PhaseModes[phase];
            // Modes 2 and 3 drop the mod's moving shadow work, and mode 3 adds vanilla's instead.
            ShadowCache.BenchmarkSkipMovingGpu(mode == 2 || mode == 3);
            ShadowCache.BenchmarkVanillaShadows(mode == 3);
            Plugin.FaintCut = mode != 1;
            // Mode 4 turns off both the shader and the cached shadows.
            Plugin.UseShader.Value = mode != 4;
            Plugin.CachedShadows = mode != 4;
            _settle = OnlyMoving(prev, mode) ? ShortSettle : Settle;
            _start = Time.realtimeSinceStartup;
            _sum = 0;
            _frames = 0;
        }

        private void Update()
        {
            float t = Time.realtimeSinceStartup - _start;
            if (_result != null)
            {
                // The result stays on screen for 15 s. Destroying then calls Restore again, which
                // the guard makes a no-op.
                if (Time.realtimeSinceStartup - _doneAt > 15f) Destroy(this);
                return;
            }
            if (t < _settle) return;
            // Work counting starts only once the settle period is over.
            if (!_sampling)
            {
                ShadowCache.BeginBenchmarkSampling();
                _sampling = true;
            }
            // Frames of 0.25 s or longer, such as hitches, are left out of the average.
            if (Time.unscaledDeltaTime < 0.25f)
            {
                _sum += Time.unscaledDeltaTime;
                _frames++;
            }
            if (t < _settle + Window) return;
            int mode = PhaseModes[_phase];
            // Each mode runs in two phases, so halving each phase average sums to their mean: 10
            // ms and 12 ms give 5 + 6 = 11 ms. A phase with no kept frames adds 0.
            _ms[mode] += (_frames > 0 ? _sum / _frames * 1000 : 0) / Rounds;
            if (_sampling)
            {
                Plugin.Note("[benchmark-work] " + ModeNames[mode] + ", phase " +
                    (_phase + 1) + "/" + PhaseModes.Length + ": " + ShadowCache.EndBenchmarkSampling());
                _sampling = false;
            }
            if (_phase < PhaseModes.Length - 1) { Begin(_phase + 1); return; }
            // Each difference is the first setup minus the second, so a negative value means the
            // first was faster.
            double full = _ms[0], faint = _ms[1], baseShadows = _ms[2], bothShadows = _ms[3], none = _ms[4];
            _result = string.Format(
                "mod {0:0.00} ms ({1:0} fps), faint lights every frame {2:0.00} ms, cached shadows only {3:0.00} ms, " +
                "cached + vanilla moving {4:0.00} ms, vanilla {5:0.00} ms ({6:0} fps); " +
                "faint lights redrawn less often {7:+0.00;-0.00} ms, our moving shadows {8:+0.00;-0.00} ms, " +
                "vanilla's moving shadows {9:+0.00;-0.00} ms, mod vs vanilla {10:+0.00;-0.00} ms.",
                full,
                1000.0 / full,
                faint,
                baseShadows,
                bothShadows,
                none,
                1000.0 / none,
                full - faint,
                full - baseShadows,
                bothShadows - baseShadows,
                full - none);
            Plugin.Log.LogInfo("Benchmark: " + _result);
            _doneAt = Time.realtimeSinceStartup;
            Restore();
        }

        private void OnDestroy() => Restore();

        private void Restore()
        {
            // Restore is reached both at the end of the run and from OnDestroy; only the first
            // call acts.
            if (_restored) return;
            _restored = true;
            Plugin.BenchRunning = false;
            if (_sampling)
            {
                ShadowCache.EndBenchmarkSampling();
                _sampling = false;
            }
            ShadowCache.BenchmarkSkipMovingGpu(false);
            ShadowCache.BenchmarkVanillaShadows(false);
            Plugin.FaintCut = true;
            Plugin.UseShader.Value = _wasShader;
            Plugin.CachedShadows = _wasCached;
            Plugin.Benchmark.Value = false;
        }

        private void OnGUI()
        {
            if (_style == null)
                _style = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = true, padding = new RectOffset(12, 12, 8, 8) };
            string body;
            if (_result != null)
                body = "Wire's Shadows benchmark done\n" + _result.Replace(", ", "\n");
            else
            {
                float t = Time.realtimeSinceStartup - _start;
                string phase = t < _settle ? "settling" : "measuring " + Mathf.CeilToInt(_settle + Window - t) + " s";
                int left = PhaseModes.Length - _phase - 1;
                // 5.2 s is the average length of a phase, settle included
                float rest = Mathf.Max(0f, _settle + Window - t) + left * 5.2f;
                body = "Wire's Shadows benchmark: " + ModeNames[PhaseModes[_phase]] + " (phase " + (_phase + 1) + "/" + PhaseModes.Length + "), " + phase + "\nAbout " + Mathf.CeilToInt(rest) + " s left. Keep the same view and position.";
            }

            // The finished result, one figure per line, needs a taller box.
            GUI.Box(new Rect(20, 20, 700, _result != null ? 320 : 95), body, _style);
        }
    }
}
