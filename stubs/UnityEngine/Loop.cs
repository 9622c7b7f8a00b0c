/*
 * Stand-in for the Unity engine: its player loop and clock. RunFrame is the one call that plays
 * a frame: the clock advances (paced like a 60 Hz display), then Start, Update, invokes and
 * coroutines, LateUpdate, each camera's culling and rendering callbacks with the command buffers
 * on it and on the lights (run, not drawn), end-of-frame coroutines, OnGUI, readbacks, and last
 * the objects destroyed during the frame go. Not the engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Loop
    {
        /// <summary>Seconds each frame takes at least, like a display's refresh; 0 runs frames as fast as they go.</summary>
        public static float pace = 1f / 60f;
        private static double s_last;
        private static readonly List<Object> s_doomed = new();
        private static readonly List<(float at, Action act)> s_later = new();

        /// <summary>Plays one frame.</summary>
        public static void RunFrame()
        {
            var now = Time.Clock.Elapsed.TotalSeconds;
            if (now - s_last < pace) { Thread.Sleep(TimeSpan.FromSeconds(pace - (now - s_last))); now = Time.Clock.Elapsed.TotalSeconds; }
            var dt = (float)(now - s_last);
            s_last = now;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = Math.Min(dt, 1f / 3f);
            Time.time += Time.deltaTime;

            foreach (var l in s_later.Where(l => l.at <= Time.time).ToList()) { s_later.Remove(l); l.act(); }
            var scripts = Scripts();
            foreach (var m in scripts.Where(m => !m.started && m.isActiveAndEnabled)) { m.started = true; Messages.Send(m, "Start"); }
            foreach (var m in scripts.Where(m => m.started && m.isActiveAndEnabled)) Messages.Send(m, "Update");
            foreach (var m in scripts.Where(m => !m.destroyed)) RunInvokes(m);
            foreach (var m in scripts) Resume(m, Wait.Frame);
            foreach (var m in scripts.Where(m => m.started && m.isActiveAndEnabled)) Messages.Send(m, "LateUpdate");
            Render();
            foreach (var m in Scripts()) Resume(m, Wait.EndOfFrame);
            foreach (var m in Scripts().Where(m => m.started && m.isActiveAndEnabled)) Messages.Send(m, "OnGUI");
            AsyncGPUReadback.EndFrame();
            Collect();
        }

        /// <summary>Each enabled camera in depth order: the culling and rendering callbacks, then its command buffers and the lights'.</summary>
        private static void Render()
        {
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.depth))
            {
                Camera.onPreCull?.Invoke(cam);
                foreach (var m in cam.GetComponents<MonoBehaviour>()) if (m.isActiveAndEnabled) Messages.Send(m, "OnPreCull");
                Camera.onPreRender?.Invoke(cam);
                foreach (var m in cam.GetComponents<MonoBehaviour>()) if (m.isActiveAndEnabled) Messages.Send(m, "OnPreRender");
                cam.RunBuffers();
                foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) if (light.enabled) light.RunBuffers();
            }
        }

        private static List<MonoBehaviour> Scripts() => GameObject.All.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).ToList();

        private static void Resume(MonoBehaviour m, Wait point)
        {
            if (m.destroyed || !m.gameObject.activeInHierarchy) return;
            foreach (var r in m.routines.ToList()) r.Step(point);
            m.routines.RemoveAll(r => r.done);
        }

        private static void RunInvokes(MonoBehaviour m)
        {
            for (var i = 0; i < m.invokes.Count; i++)
            {
                var (name, at, rate) = m.invokes[i];
                if (at > Time.time) continue;
                if (rate < 0f) m.invokes.RemoveAt(i--);
                else m.invokes[i] = (name, at + Math.Max(rate, Time.deltaTime), rate);
                Messages.Send(m, name);
                if (m.destroyed) return;
            }
        }

        internal static void Later(float seconds, Action act) => s_later.Add((Time.time + seconds, act));
        internal static void Destroy(Object obj) { if (!s_doomed.Contains(obj)) s_doomed.Add(obj); }

        /// <summary>Destroys what was marked for it: OnDisable and OnDestroy, then the object equals null.</summary>
        internal static void Collect()
        {
            while (s_doomed.Count > 0)
            {
                var obj = s_doomed[0];
                s_doomed.RemoveAt(0);
                if (obj.destroyed) continue;
                switch (obj)
                {
                    case GameObject g: DestroyTree(g); break;
                    case Transform t: DestroyTree(t.gameObject); break;
                    case Component c: Retire(c, c.gameObject.activeInHierarchy); c.gameObject.components.Remove(c); break;
                    default: obj.destroyed = true; break;
                }
            }
        }

        private static void DestroyTree(GameObject root)
        {
            var tree = root.Subtree().Select(g => (g, active: g.activeInHierarchy)).ToList();
            foreach (var (g, active) in tree)
                foreach (var m in g.components.OfType<MonoBehaviour>().ToList())
                    if (active && m.enabled && m.awake) Messages.Send(m, "OnDisable");
            foreach (var (g, _) in tree)
            {
                foreach (var c in g.components.ToList()) Retire(c, false);
                g.destroyed = true;
                GameObject.All.Remove(g);
            }
            root.transform.parent?.children.Remove(root.transform);
        }

        private static void Retire(Component c, bool sendDisable)
        {
            if (c is MonoBehaviour m)
            {
                if (sendDisable && m.enabled && m.awake) Messages.Send(m, "OnDisable");
                if (m.awake) Messages.Send(m, "OnDestroy");
                m.routines.Clear();
                m.invokes.Clear();
            }
            c.destroyed = true;
        }

        /// <summary>Unloads everything: every game object goes (with its messages), and the global GPU state is cleared; static callbacks stay, as across a scene load.</summary>
        public static void Reset()
        {
            s_last = Time.Clock.Elapsed.TotalSeconds;
            foreach (var g in GameObject.All.Where(g => g.transform.parent == null).ToList()) Destroy(g);
            Collect();
            s_later.Clear();
            Shader.ResetGlobals();
            GraphicsSettings.Reset();
            AsyncGPUReadback.Reset();
            GUI.ResetBox();
        }
    }
}
