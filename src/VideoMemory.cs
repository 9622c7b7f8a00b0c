/*
 * Finds the DXGI adapter that Unity renders with and keeps a handle to it, so that Query can read
 * the process's current video memory budget and usage. Query opens the adapter on its first call.
 * Open creates a DXGI factory, calls COM methods by vtable slot through delegates that Method
 * builds, picks one adapter, and keeps only its memory query function and interface pointer, which
 * stay held for the life of the process. Any failure leaves _query null, and from then on Query
 * returns false without trying again.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    /// <summary>
    /// The amount of video memory Windows is prepared to give this process, which is
    /// lower than what the card has when the monitor, the compositor and anything
    /// else running already took theirs. 0 where the platform or the graphics API offers no such number.
    /// </summary>
    internal static class VideoMemory
    {
        /// <summary>
        /// Set before Open runs, so a failed open is never retried.
        /// </summary>
        private static bool _tried;
        private static IntPtr _adapter;
        private static QueryVideoMemoryInfoFn _query;

        /// <summary>
        /// Interface ids passed to CreateDXGIFactory1 and QueryInterface.
        /// </summary>
        private static Guid FactoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        private static Guid Adapter3Id = new Guid("645967a4-1392-4310-a798-8053ce3e93fd");

        [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        /// <summary>
        /// Reads the object's vtable pointer from its first word, then the function pointer at the
        /// given slot, and wraps it as the delegate type T.
        /// </summary>
        private static T Method<T>(IntPtr com, int slot) where T : class
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), slot * IntPtr.Size), typeof(T));
        }

        /// <summary>False where the platform or the graphics API offers no such figure.</summary>
        internal static bool Query(out long budget, out long usage)
        {
            // Both outputs stay zero on every path that returns false.
            budget = usage = 0;
            if (!_tried) { _tried = true; Open(); }
            if (_query == null) return false;
            // An exception from the native call clears _query, so every later call returns false
            // at once.
            try
            {
                Info i;
                // A negative HRESULT or a zero budget both count as no figure; node and group are
                // always passed as 0.
                if (_query(_adapter, 0, 0, out i) < 0 || i.Budget == 0) return false;
                budget = (long)i.Budget;
                usage = (long)i.CurrentUsage;
                return true;
            }
            catch { _query = null; return false; }
        }

        /// <summary>
        /// Each delegate takes the interface pointer as its first argument, as COM methods do.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryInterfaceFn(IntPtr self, ref Guid riid, out IntPtr obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDesc1Fn(IntPtr self, IntPtr desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryVideoMemoryInfoFn(IntPtr self, uint node, int group, out Info info);

        /// <summary>
        /// The native call fills this struct through the out parameter, so the field order and
        /// 64-bit widths must stay as they are.
        /// </summary>
        private struct Info
        {
            public ulong Budget;
            public ulong CurrentUsage;
            public ulong AvailableForReservation;
            public ulong CurrentReservation;
        }

        private static void Open()
        {
            var api = SystemInfo.graphicsDeviceType;
            // Other graphics APIs leave _query null, so Query reports no figure.
            if (api != GraphicsDeviceType.Direct3D11 && api != GraphicsDeviceType.Direct3D12) return;
            IntPtr factory = IntPtr.Zero;
            IntPtr desc = IntPtr.Zero;
            try
            {
                if (CreateDXGIFactory1(ref FactoryId, out factory) < 0) return;
                var enumerate = Method<EnumAdapters1Fn>(factory, 12);
                // Buffer for the adapter description; the name is read as its first 128 UTF-16
                // characters, with the memory size and flags at the fixed offsets used below.
                desc = Marshal.AllocHGlobal(512);
                IntPtr bestAdapter = IntPtr.Zero;
                long bestMemory = -1;
                bool matched = false;
                // Enumeration ends at the first index that returns a failing HRESULT.
                for (uint i = 0; ; i++)
                {
                    IntPtr candidate;
                    if (enumerate(factory, i, out candidate) < 0) break;
                    Method<GetDesc1Fn>(candidate, 10)(candidate, desc);
                    string name = Marshal.PtrToStringUni(desc, 128).TrimEnd('\0').Trim();
                    long memory = Marshal.ReadInt64(desc, 272); // DedicatedVideoMemory
                    bool software = (Marshal.ReadInt32(desc, 304) & 2) != 0;
                    bool chosen = string.Equals(name, SystemInfo.graphicsDeviceName.Trim(), StringComparison.OrdinalIgnoreCase);
                    // Software adapters are skipped; an adapter whose name matches Unity's device
                    // wins and then stays chosen, otherwise the one with the most dedicated memory
                    // wins. For example, with 1 GB unnamed then 8 GB named, the 8 GB one replaces
                    // the first and locks in. Every adapter not kept is released.
                    if (!software && !matched && (chosen || memory > bestMemory))
                    {
                        if (bestAdapter != IntPtr.Zero) Method<ReleaseFn>(bestAdapter, 2)(bestAdapter);
                        bestAdapter = candidate;
                        bestMemory = memory;
                        matched = chosen;
                    }
                    else Method<ReleaseFn>(candidate, 2)(candidate);
                }
                if (bestAdapter == IntPtr.Zero) return;
                IntPtr adapter3;
                // QueryInterface adds its own reference, so the original adapter is released right
                // after, whether or not it succeeded.
                int hr = Method<QueryInterfaceFn>(bestAdapter, 0)(bestAdapter, ref Adapter3Id, out adapter3);
                Method<ReleaseFn>(bestAdapter, 2)(bestAdapter);
                if (hr < 0 || adapter3 == IntPtr.Zero) return;
                _adapter = adapter3;
                // Only the adapter3 pointer and its query function are kept; its reference is
                // never released.
                _query = Method<QueryVideoMemoryInfoFn>(adapter3, 14);
            }
            catch (Exception e)
            {
                // Any exception here is logged and leaves the budget unavailable for the rest of
                // the run.
                Plugin.Log.LogInfo("Windows' video memory budget isn't available (" + e.GetType().Name + "); shadow maps keep to a fifth of the card.");
                _query = null;
            }
            finally
            {
                // Runs on every exit path, including the early returns.
                if (desc != IntPtr.Zero) Marshal.FreeHGlobal(desc);
                if (factory != IntPtr.Zero) Method<ReleaseFn>(factory, 2)(factory);
            }
        }
    }
}
