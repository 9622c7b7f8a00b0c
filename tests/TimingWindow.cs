/*
 * The timing log keeps its window in static fields, which outlive a Game: a test that reads the
 * log's reports starts from the state a fresh load of the plugin would have.
 */
using System;
using System.Reflection;

namespace GaldaTro.Tests;

internal static class TimingWindow
{
    /// <summary>No window open and nothing counted, as before the plugin's first timed frame.</summary>
    public static void Reset()
    {
        void Set(string name, object value) => typeof(Timing).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        Set("s_next", 0f);
        Set("s_frames", 0);
        Set("s_lastFrame", -1);
        foreach (var name in new[] { "Ticks", "Worst", "FrameTicks", "Calls" })
            Array.Clear((Array)typeof(Timing).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }
}
