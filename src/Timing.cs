/*
 * Adds up how long each kind of shadow work takes per frame and how often events happen, keyed by
 * Part, and writes one summary line to the plugin log about every five seconds of unscaled time.
 * Callers time work by passing the value from Start to Stop, or call Count for events that have no
 * duration. Whichever call comes first in a new frame runs NewFrame, which closes the previous
 * frame's totals and, once the window has passed, reports and clears everything. All state is
 * static and has no locking.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace GaldaTro
{
    internal static class Timing
    {
        /// <summary>
        /// Each value indexes the four arrays below and the Names table, and the final Count member
        /// is only the array length, so adding a part means adding its label at the same position
        /// in Names.
        /// </summary>
        internal enum Part { Late, Frame, Tiled, Reassign, Pools, RankWake,
            Changed, Face, Find, SizeChange, Redraw, NewMap, SingleFace,
            ByPiece, ByDoor, ByStand, ByFood,
            FaceSetup, FaceCubemap, FaceCopy, FaceConvert, FaceRestore,
            PieceLoaded, PieceUnloaded, MachineRegistered, ContainerToggled, DoorMovedEvent, DoorSettledEvent,
            DoorFacesQueued, DoorFaceDrawn, FullMapFaceDrawn, ResizeDeferred, ResizeCanceled,
            ResizeUpgrade, ResizeDowngrade, SearchDeferred, SlotTaken, SlotReleased, KeptMapReused,
            NearPromoted, NearPromotionDeferred, NearPromotionRepeat, ReusedUploadBatched, ResizeSearchReuse,
            Count }
        /// <summary>
        /// Report walks this table by position, so labels must stay in Part order; a part with no
        /// label at its index is never reported.
        /// </summary>
        private static readonly string[] Names =
        {
            "moving maps and scheduling (LateUpdate)",
            "before render (uploads, moving maps sent)",
            "tiled lights",
            "slot ranking",
            "of which map pools resized/moved",
            "of which first face drawn",
            "piece/item change",
            "cached faces drawn",
            "caster searches",
            "maps redrawn for a size change",
            "faces redrawn (map already there)",
            "faces of new maps",
            "single faces redrawn",
            "lights told: piece",
            "lights told: door",
            "lights told: item on a stand",
            "lights told: placed food",
            "cached face setup",
            "cached face cubemap render",
            "cached face texture copy",
            "cached face depth conversion",
            "cached face restore",
            "piece spawned/streamed",
            "piece destroyed/unloaded",
            "machine registered",
            "container visuals toggled",
            "door movement events",
            "door finished animation",
            "partial faces queued",
            "partial faces actually drawn",
            "full-map faces actually drawn",
            "downsizing windows started",
            "obsolete resize requests canceled",
            "resolution upgrades queued",
            "resolution downgrades queued",
            "worker search not yet ready (main-thread wait avoided)",
            "slot assignments",
            "slot releases",
            "cached map reused without rebuild",
            "near-resolution promotions started",
            "near promotions delayed for stable view",
            "same-light near promotions repeated within 15s",
            "redundant global uploads avoided on map reuse",
            "resizes reused existing caster lists"
        };
        /// <summary>
        /// Ticks summed per part over the current reporting window.
        /// </summary>
        private static readonly long[] Ticks = new long[(int)Part.Count];
        /// <summary>
        /// Largest single-frame total per part in the window, taken from FrameTicks as each frame
        /// closes, so it is the worst frame's sum and not the slowest single call.
        /// </summary>
        private static readonly long[] Worst = new long[(int)Part.Count];
        /// <summary>
        /// Ticks per part for the frame in progress only.
        /// </summary>
        private static readonly long[] FrameTicks = new long[(int)Part.Count];
        private static readonly int[] Calls = new int[(int)Part.Count];
        /// <summary>
        /// Starting at -1 makes the very first recorded call open a frame.
        /// </summary>
        private static int s_lastFrame = -1;
        /// <summary>
        /// Only frames in which something was recorded are counted, because NewFrame runs only from
        /// Count and Stop.
        /// </summary>
        private static int s_frames;
        /// <summary>
        /// Zero until the first frame, which starts the first window without printing an empty
        /// report.
        /// </summary>
        private static float s_next;

        /// <summary>
        /// A null config entry reads as off.
        /// </summary>
        internal static bool On { get { return Plugin.TimingLog != null && Plugin.TimingLog.Value; } }

        internal static long Start()
        {
            // Zero tells Stop that nothing was timed, so work started while logging is off records
            // nothing even if logging is switched on before Stop.
            return On ? Stopwatch.GetTimestamp() : 0L;
        }

        internal static void Count(Part p)
        {
            // Events add to the call count only and never to the tick arrays, so they have no time
            // figures.
            if (!On) return;
            int f = Time.frameCount;
            if (f != s_lastFrame) NewFrame(f);
            Calls[(int)p]++;
        }

        internal static void Stop(Part p, long t0)
        {
            // Stop does not check On, so a measurement started while on is still recorded if
            // logging is turned off before it ends.
            if (t0 == 0L) return;
            long dt = Stopwatch.GetTimestamp() - t0;
            int f = Time.frameCount;
            if (f != s_lastFrame) NewFrame(f);
            int i = (int)p;
            Ticks[i] += dt;
            FrameTicks[i] += dt;
            Calls[i]++;
        }

        /// <summary>
        /// Runs once per frame, before that frame's first value is added, so FrameTicks still holds
        /// the previous frame's totals here.
        /// </summary>
        private static void NewFrame(int f)
        {
            for (int i = 0; i < FrameTicks.Length; i++)
            {
                if (FrameTicks[i] > Worst[i]) Worst[i] = FrameTicks[i];
                FrameTicks[i] = 0L;
            }
            s_lastFrame = f;
            s_frames++;
            float now = Time.unscaledTime;
            if (now >= s_next)
            {
                // s_frames already includes the frame that has just begun, and that frame's ticks
                // land in the window that starts after this reset.
                if (s_next > 0f && s_frames > 0) Report();
                s_next = now + 5f;
                // All totals restart with each window, so every report covers only the last five
                // seconds or so.
                Array.Clear(Ticks, 0, Ticks.Length);
                Array.Clear(Worst, 0, Worst.Length);
                Array.Clear(Calls, 0, Calls.Length);
                s_frames = 0;
            }
        }

        private static void Report()
        {
            // Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 a tick is
            // 0.0001 ms, so 3,000,000 ticks over 300 frames gives 1.000 ms/frame.
            double f = 1000.0 / Stopwatch.Frequency;
            var s = new StringBuilder("[timing] " + s_frames + " frames:");
            for (int i = 0; i < Names.Length; i++)
            {
                if (Calls[i] == 0) continue;
                // Parts from SizeChange to ByFood and from PieceLoaded on are printed as plain
                // counts; the others get an average and a worst time.
                if ((i >= (int)Part.SizeChange && i <= (int)Part.ByFood) ||
                    i >= (int)Part.PieceLoaded)
                {
                    s.Append(' ').Append(Names[i]).Append(' ').Append(Calls[i]).Append(';');
                    continue;
                }
                s.Append(' ').Append(Names[i]).Append(' ')
                 .Append((Ticks[i] * f / s_frames).ToString("F3")).Append(" ms/frame, worst ")
                 .Append((Worst[i] * f).ToString("F2")).Append(" ms");
                // Timed parts from Changed on also show how many times they ran; the earlier ones
                // run about once per frame and show time only.
                if (i >= (int)Part.Changed) s.Append(", ").Append(Calls[i]).Append(" times");
                s.Append(';');
            }
            Plugin.Log.LogInfo(s.ToString());
        }
    }
}
