/*
 * Caches point-light shadow maps on the GPU and decides which lights take part. EnsureResources
 * checks GPU support, sizes the near, far and ultra slot pools and the moving-shadow caps to video
 * memory through FitToMemory, Need and MapBudget, and then builds the tiers and moving-shadow
 * textures. EnsureNativeMovingTier and QueueNativeMovingFace keep comparison depth cube arrays and
 * record face conversions into them on _frameCb. Overlap searches run in four steps: SearchReady
 * queues a light, SearchSchedule starts one batch job, SearchRead collects it on a later frame,
 * and TakeSearch hands the colliders out. Register sorts scene point lights into wisp, moving,
 * ignored or tracked, and OnDestroy tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Returns true once the near or far comparison array exists at _movRes with capacity × 6
        /// slices. Allocation failure or missing shadowmap support sets _nativeMovingFailed, and
        /// that makes every later call return false at the first check.
        /// </summary>
        private bool EnsureNativeMovingTier(bool near)
        {
            if (_nativeMovingFailed || NativeCopyShader == null) return false;
            if (!SupportsShadowmap())
            {
                _nativeMovingFailed = true;
                Plugin.Log.LogWarning("[native-moving] Shadowmap unsupported; point lights keep Valheim's own shadows.");
                return false;
            }
            // A missing live tier returns false without setting the failure flag, so a later call
            // can still succeed.
            var live = near ? _dynMaps : _farDynMaps;
            if (live == null || !live.IsCreated()) return false;
            var size = _movRes;
            var capacity = near ? _dynNearCapacity : _dynFarCapacity;
            var array = near ? _nativeMovingNear : _nativeMovingFar;
            if (array != null && array.IsCreated() && array.width == size
                && array.volumeDepth == capacity * 6)
                return true;
            var previous = array;
            // Cube count comes from the old slice count; 24 slices give 4 cubes.
            var oldCubes = previous != null && previous.IsCreated() ? previous.volumeDepth / 6 : 0;
            // The Shadowmap format with a 16-bit depth buffer and bilinear filtering gives a depth
            // array that shaders can sample with comparison.
            var tex = new RenderTexture(size, size, 16, RenderTextureFormat.Shadowmap);
            tex.dimension = TextureDimension.CubeArray;
            tex.volumeDepth = capacity * 6;
            tex.useMipMap = false;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = near ? "WireNativeMovingNearDepth" : "WireNativeMovingFarDepth";
            array = tex;
            // On failure the field still holds the previous array, because only the local variable
            // was replaced.
            if (!array.Create())
            {
                array.Release();
                _nativeMovingFailed = true;
                Plugin.Log.LogWarning("[native-moving] Depth array allocation failed; point lights keep Valheim's own shadows.");
                return false;
            }
            // Only cubes whose owner index is non-negative and marked active in
            // _nativeMovingActive are copied, one face slice at a time (cube × 6 + face). The old
            // array is then released and destroyed.
            if (oldCubes > 0)
            {
                var owners = near ? _dynNearOwners : _dynFarOwners;
                for (var cube = 0; cube < oldCubes; cube++)
                {
                    var owner = owners[cube];
                    if (owner < 0 || _nativeMovingActive[owner] <= 0.5f) continue;
                    for (var face = 0; face < 6; face++)
                        Graphics.CopyTexture(previous, cube * 6 + face, 0,
                            array, cube * 6 + face, 0);
                }
                previous.Release();
                UnityEngine.Object.Destroy(previous);
            }
            if (near) _nativeMovingNear = array;
            else _nativeMovingFar = array;
            // The new array is published under the tier's global id so shaders sample it from now
            // on.
            Shader.SetGlobalTexture(near ? NativeMovingNearId : NativeMovingFarId, array);
            Plugin.Note("[native-moving] " + (near ? "NEAR" : "FAR")
                + " comparison depth array ready: " + capacity + " slots, "
                + size + "px faces.");
            return true;
        }
        /// <summary>
        /// Records a face conversion on _frameCb and executes nothing here. t.Slot below _near
        /// picks the near array. The RFloat scratch is square at the source width and is rebuilt
        /// when that width changes; if that rebuild fails, all native moving resources are dropped.
        /// </summary>
        private bool QueueNativeMovingFace(Tracked t, RenderTexture src, int srcSlice,
            int cube, int face, RectInt touched)
        {
            var near = t.Slot < _near;
            if (_nativeMovingFailed || (near ? _nativeMovingNear : _nativeMovingFar) == null)
                return false;
            if (_nativeMovingFlat == null || _nativeMovingFlat.width != src.width)
            {
                if (_nativeMovingFlat != null)
                    _nativeMovingFlat.Release();
                _nativeMovingFlat = new RenderTexture(src.width, src.width, 0,
                    RenderTextureFormat.RFloat);
                _nativeMovingFlat.dimension = TextureDimension.Tex2D;
                _nativeMovingFlat.useMipMap = false;
                _nativeMovingFlat.filterMode = FilterMode.Point;
                _nativeMovingFlat.name = "WireMovingDepthConversionScratch";
                if (!_nativeMovingFlat.Create())
                {
                    _nativeMovingFailed = true;
                    ReleaseNativeMovingResources();
                    return false;
                }
            }
            if (_nativeMovingCopyMat == null)
            {
                _nativeMovingCopyMat = new Material(NativeCopyShader);
                _nativeMovingCopyMat.hideFlags = HideFlags.HideAndDontSave;
            }
            var dest = near ? _nativeMovingNear : _nativeMovingFar;
            var slice = cube * 6 + face;
            // A partial face has a non-empty touched rect that lies inside the source and is
            // smaller than the source on at least one axis. For a 1024 source, (0,0,1024,512) is
            // partial and (0,0,1024,1024) takes the full copy.
            var partial = touched.width > 0 && touched.height > 0
                && touched.x >= 0 && touched.y >= 0
                && touched.xMax <= src.width && touched.yMax <= src.height
                && (touched.width < src.width || touched.height < src.height);
            // With a third pass and a cube-array source, the shader reads the source directly and
            // no scratch copy is made. srcSlice 13 gives face 13 % 6 = 1 of cube 13 / 6 = 2.
            var fromCubes = _nativeMovingCopyMat.passCount > 2
                && src.dimension == TextureDimension.CubeArray;
            if (fromCubes)
            {
                _frameCb.SetGlobalTexture(NativeMovingCubeId, src);
                _frameCb.SetGlobalFloat(MovingFaceId, srcSlice % 6);
                _frameCb.SetGlobalFloat(MovingCubeIndexId, srcSlice / 6);
                _frameCb.SetGlobalFloat(MovingResId, src.width);
            }
            else if (partial)
            {
                // Only the touched region is copied, at the same offset, so the rest of the
                // scratch keeps its earlier contents.
                _frameCb.CopyTexture(src, srcSlice, 0, touched.x, touched.y, touched.width, touched.height,
                    _nativeMovingFlat, 0, 0, touched.x, touched.y);
            }
            else
            {
                _frameCb.CopyTexture(src, srcSlice, 0, _nativeMovingFlat, 0, 0);
            }
            // Targets one depth slice of the destination cube array: cube × 6 + face.
            _frameCb.SetRenderTarget(new RenderTargetIdentifier(dest, 0, CubemapFace.Unknown, slice));
            if (!fromCubes) _frameCb.SetGlobalTexture(NativeMovingSourceId, _nativeMovingFlat);
            // Range is floored at 1 before it is inverted, so a range of 0.5 sends 1, not 2.
            _frameCb.SetGlobalFloat(NativeInvRangeId, 1f / Mathf.Max(1f, Range(t)));
            // The scissor applies on both the direct and the scratch path and keeps the draw
            // inside the touched rect.
            if (partial) _frameCb.EnableScissorRect(new Rect(
                touched.x, touched.y, touched.width, touched.height));
            // A procedural three-vertex triangle with the identity matrix; pass 2 reads cubes and
            // pass 1 reads the scratch.
            _frameCb.DrawProcedural(Matrix4x4.identity, _nativeMovingCopyMat,
                fromCubes ? 2 : 1, MeshTopology.Triangles, 3);
            if (partial) _frameCb.DisableScissorRect();
            return true;
        }
        /// <summary>
        /// Records a depth clear of all six faces of the cube to the far value: 0 on reversed-Z
        /// platforms and 1 otherwise. No slot is cleared if that tier's array was never created.
        /// </summary>
        private void InitNativeMovingSlot(Tracked t, int cube)
        {
            var native = t.Slot < _near ? _nativeMovingNear : _nativeMovingFar;
            if (native == null) return;
            var clear = SystemInfo.usesReversedZBuffer ? 0f : 1f;
            for (var face = 0; face < 6; face++)
            {
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(native, 0,
                    CubemapFace.Unknown, cube * 6 + face));
                _frameCb.ClearRenderTarget(true, false, Color.clear, clear);
            }
        }
        /// <summary>
        /// Zeroes the first MaxSlots native flags and pushes the zeroed array to shaders.
        /// </summary>
        private void ReleaseNativeResources()
        {
            Array.Clear(_nativeActive, 0, MaxSlots);
            Shader.SetGlobalFloatArray(NativeActiveId, _nativeActive);
        }
        /// <summary>
        /// Drops any tier render and clears StagedNativeReady. For a staged light whose Center
        /// moved away from CacheCenter, it restores the cached center and clears DoorPrepared and
        /// SizeOnly before unstaging.
        /// </summary>
        private void AbortStage(Tracked t)
        {
            DropTierRender(t);
            t.StagedNativeReady = false;
            if (!t.Staged) return;
            if (!t.Center.Equals(t.CacheCenter))
            {
                t.Center = t.CacheCenter;
                t.DoorPrepared = false;
                t.SizeOnly = false;
            }
            t.Staged = false;
        }
        /// <summary>
        /// True only while an instance exists and is in its rendering phase.
        /// </summary>
        internal static bool Drawing => Instance != null && Instance._rendering;
        /// <summary>
        /// The clamps on constants give 24 near slots, 40 far slots and min(24, 64 − 40) = 24 ultra
        /// slots.
        /// </summary>
        internal static int SlotCount => Mathf.Clamp(24, 1, 32);
        internal static int FarCount => Mathf.Clamp(40, 0, 64);
        internal static int UltraCount => Mathf.Clamp(24, 0, 64 - FarCount);
        /// <summary>
        /// Ultra slots are the last _ultra entries of _slots.
        /// </summary>
        private int UltraStart => _slots.Length - _ultra;

        /// <summary>
        /// Reassign first runs after one second and then every second; dead character entries are
        /// pruned every SwapMargin seconds.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            InvokeRepeating(nameof(Reassign), 1f, 1f);
            InvokeRepeating(nameof(ForgetGoneCharacters), SwapMargin, SwapMargin);
        }

        /// <summary>
        /// _active is cleared first and Instance last. In between, the jobs are completed before
        /// their buffers are freed, tracked lights are unsuppressed, and every texture, command
        /// buffer and registry is released.
        /// </summary>
        private void OnDestroy()
        {
            _active = false;
            LitRelease();
            Occlusion.Disable();
            SeenRelease();
            s_entryBuf?.Release();
            s_entryBuf = null;
            TiledRelease();
            JobsShutdown();
            DestroyDrawCopies();
            ReleaseAll();
            foreach (var t in Lights) Unsuppress(t);
            ReleaseNativeResources();
            _nativeCopyCb?.Release();
            ReleaseNativeMovingResources();
            ReleaseTiers();
            if (_movScratch != null) _movScratch.Release();
            if (_movRipple != null) _movRipple.Release();
            if (_dynMaps != null) _dynMaps.Release();
            if (_farDynMaps != null) _farDynMaps.Release();
            _frameCb?.Release();
            Stands.Clear();
            PendingStands.Clear();
            StandVisuals.Clear();
            Drops.Clear();
            DropVisuals.Clear();
            PlacedDrops.Clear();
            LostDrops.Clear();
            Instance = null;
        }

        /// <summary>
        /// Destroyed Unity keys compare equal to null. They are gathered into a scratch list first,
        /// because a dictionary can't be changed while it is being enumerated.
        /// </summary>
        private void ForgetGoneCharacters()
        {
            if (CharacterRenderers.Count == 0) return;
            GoneCharacterScratch.Clear();
            foreach (var e in CharacterRenderers)
                if (e.Key == null) GoneCharacterScratch.Add(e.Key);
            foreach (var c in GoneCharacterScratch) CharacterRenderers.Remove(c);
        }

        /// <summary>
        /// With a memory query the budget is free − (total − held), floored at 0; total 8 GB, free
        /// 7 GB and held 2 GB give 7 − 6 = 1 GB. Otherwise graphicsMemorySize in MB is scaled by
        /// VramShare and shifted into bytes; an unknown size of 0 or less yields a very large
        /// budget.
        /// </summary>
        private static long MapBudget(long held)
        {
            long free, total;
            if (VideoMemory.Query(out free, out total))
                return Math.Max(0L, free - Math.Max(0L, total - held));
            var vram = SystemInfo.graphicsMemorySize;
            return vram <= 0 ? long.MaxValue >> 2 : (long)(vram * VramShare) << 20;
        }

        /// <summary>
        /// Byte estimate: each pool is count × 6 × resolution² × 2, plus fixed multiples of the
        /// near and far face areas. For res 1024, 24 slots, 64 far slots at 256, and 16 moving
        /// caches, the sum is 666,304,512 bytes, about 635 MB.
        /// </summary>
        private static long Need(int res, int slots, int far, int farRes, int moving)
        {
            var near = (long)res * res;
            var fa = (long)farRes * farRes;
            var body = near * 149 / 16;
            return slots * 6 * near * 2
                 + far * 6 * fa * 2
                 + moving * 6 * near * 2
                 + near * 94
                 + fa * 66
                 + body;
        }

        /// <summary>
        /// Depth maps need a working native moving path, both shaders, at least four combine passes
        /// and shadowmap support.
        /// </summary>
        private bool CanKeepDepthMaps() => !_nativeMovingFailed && NativeCopyShader != null
            && CombineShader != null && CombineShader.passCount >= 4
            && SupportsShadowmap();

        /// <summary>
        /// Builds a point-filtered cube array without mips. cubes ≤ 0 still yields one cube. The
        /// Create result isn't checked here, so callers test IsCreated.
        /// </summary>
        private static RenderTexture CubeArray(int res, int cubes,
            RenderTextureFormat format, string name)
        {
            var t = new RenderTexture(res, res, 0, format);
            t.dimension = TextureDimension.CubeArray;
            t.volumeDepth = 6 * Mathf.Max(1, cubes);
            t.useMipMap = false;
            t.filterMode = FilterMode.Point;
            t.name = name;
            t.Create();
            return t;
        }

        /// <summary>
        /// The result is cached under a key built from res, slots and far and is recomputed only
        /// when that key changes; every call copies the cached values back into res and slots and
        /// sets the moving caps.
        /// </summary>
        private void FitToMemory(ref int res, ref int slots, int far, int farRes)
        {
            var key = (res * 31 + slots) * 31 + far;
            if (key != _fitKey)
            {
                _fitKey = key;
                var r = res;
                var s = slots;
                var near = slots;
                // The distant moving cap starts at far clamped to 1..8; EnsureResources passes far
                // + ultra = 64, so it starts at 8.
                var distant = Mathf.Min(8, Mathf.Max(1, far));
                // When tiers already exist, their fixed bytes plus pool bytes are passed as held;
                // otherwise 0 is passed.
                var budget = MapBudget(_tiered ? _heldFixed + PoolBytes() : 0);
                // Trim order: near moving caps by 2 down to 6, then distant caps by 1 down to 2,
                // then slots by 4 down to 12, then halve the resolution down to 512, then slots by
                // 1 down to 8. After that the loop stops even if still over budget; starting from
                // 24, near goes 24, 22, … 6.
                while (Need(r, s, far, farRes, near + distant) > budget)
                {
                    if (near > 6) near = Mathf.Max(6, near - 2);
                    else if (distant > 2) distant--;
                    else if (s > 12)
                    {
                        s = Mathf.Max(12, s - 4);
                        near = Mathf.Min(near, s);
                    }
                    else if (r > 512) r /= 2;
                    else if (s > 8)
                    {
                        s--;
                        near = Mathf.Min(near, s);
                    }
                    else break;
                }
                _fitRes = r; _fitSlots = s; _fitNearMoving = near; _fitFarMoving = distant; _fitBudget = budget;
                Plugin.Log.LogInfo("Video memory for shadow maps " + (budget >> 20)
                    + " MB: up to ~" + (Need(r, s, far, farRes, near + distant) >> 20)
                    + " MB (" + s + " near lights at " + r + " px, moving shadows for "
                    + near + " near and " + distant + " distant lights).");
            }
            res = _fitRes; slots = _fitSlots; _nearMovingCap = _fitNearMoving; _farMovingCap = _fitFarMoving;
        }

        private bool EnsureResources()
        {
            // The warning is logged once per process through s_unsupportedLogged.
            if (!CanKeepDepthMaps() || !WantTiered() || !OnePass)
            {
                if (!s_unsupportedLogged)
                {
                    s_unsupportedLogged = true;
                    Plugin.Log.LogWarning("This GPU or shader bundle can't keep the shadow maps (depth maps, cube arrays, the one-render pass); point lights keep the game's own shadows.");
                }
                return false;
            }

            var res = MaxPairs;
            var slots = SlotCount;
            var far = FarCount;
            var ultra = UltraCount;
            // Distant resolution is a quarter of the unfitted resolution, so 2048 gives 512 even
            // if fitting later halves res.
            var distantRes = res / 4;
            FitToMemory(ref res, ref slots, far + ultra, distantRes);
            // Returns early when the layout, the moving textures and _movRes already match the
            // fitted values.
            if (_tiered && _resolution == res && _near == slots
                && _slots.Length == slots + far + ultra && _ultra == ultra
                && _dynMaps != null && _farDynMaps != null && _movRes == res)
                return true;

            // _movRes is set once the moving maps below are made, so a failed build is tried again.
            _movRes = 0;
            ReleaseAll();
            _resolution = res;
            _near = slots;
            _ultra = ultra;
            // From here far includes the ultra slots, so _slots holds near, then far, then ultra.
            far += ultra;
            _slots = new Tracked[slots + far];
            // Each moving capacity is at least 1 and never more than its tier's slot count.
            _dynNearCapacity = Mathf.Max(1, Mathf.Min(slots, _nearMovingCap));
            _dynFarCapacity = Mathf.Max(1, Mathf.Min(far, _farMovingCap));
            ResetDynPool();
            Shader.SetGlobalFloat("_WireDynRes", res);
            var r2 = (long)res * res;
            // Fixed bytes for res 1024 with caps 6 + 2 are 96 MB for moving maps, plus 48 MB, plus
            // 72 MB where geometry shaders are supported, 216 MB in all. The tiers get the
            // remaining budget, floored at 0.
            var movingCubes = (long)(_fitNearMoving + _fitFarMoving);
            var heldFixed = movingCubes * 6 * r2 * 2
                + r2 * 2 * 24
                + (SystemInfo.supportsGeometryShaders ? r2 * 4 * 6 * 3 : 0);
            _heldFixed = heldFixed;
            _tiered = SetUpTiers(Math.Max(_fitBudget - heldFixed, 0));
            if (!_tiered)
            {
                ReleaseTiers();
                _tiersFailed = true;
                Plugin.Log.LogWarning("Couldn't make the shadow map pools; point lights keep the game's own shadows.");
                return false;
            }
            // The native moving arrays are released, so EnsureNativeMovingTier rebuilds them
            // against the new sizes and capacities.
            ReleaseNativeMovingResources();
            if (_dynMaps != null) { _dynMaps.Release(); UnityEngine.Object.Destroy(_dynMaps); }
            if (_farDynMaps != null) { _farDynMaps.Release(); UnityEngine.Object.Destroy(_farDynMaps); }
            if (_movScratch != null) { _movScratch.Release(); UnityEngine.Object.Destroy(_movScratch); _movScratch = null; }
            if (_movRipple != null) { _movRipple.Release(); UnityEngine.Object.Destroy(_movRipple); _movRipple = null; }
            // The two dynamic arrays are 16 px single-cube RGHalf textures. The scratch is at full
            // resolution, with 4 cubes when geometry shaders are supported and 1 otherwise.
            _dynMaps = CubeArray(16, 1, RenderTextureFormat.RGHalf, "WireDynShadowMaps");
            _farDynMaps = CubeArray(16, 1, RenderTextureFormat.RGHalf, "WireFarDynShadowMaps");
            _movScratch = CubeArray(res, SystemInfo.supportsGeometryShaders ? 4 : 1, RenderTextureFormat.RFloat, "WireMovingScratch");
            if (!_dynMaps.IsCreated() || !_farDynMaps.IsCreated() || !_movScratch.IsCreated())
            {
                Plugin.Log.LogError("Couldn't create moving-shadow maps at " + res + " px.");
                return false;
            }
            Shader.SetGlobalTexture(DynMapsId, _dynMaps);
            Shader.SetGlobalTexture(FarDynMapsId, _farDynMaps);
            _movRes = res;
            // Moving-shadow activity and last-face records are reset, because slot contents no
            // longer match the new textures.
            Array.Clear(_dynActive, 0, _dynActive.Length);
            Array.Clear(_dynFacesLast, 0, _dynFacesLast.Length);
            StaticLayerMask = StaticMask();
            return true;
        }

        /// <summary>
        /// Builds a layer mask from the named layers; a name that doesn't resolve (layer −1) is
        /// skipped.
        /// </summary>
        private static int StaticMask()
        {
            var mask = 0;
            foreach (var name in new[] { "Default", "static_solid", "Default_small",
                                         "piece", "piece_nonsolid", "terrain", "blocker" })
            {
                var layer = LayerMask.NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        /// <summary>
        /// True only when a finished search matches the light's resting center to within 1e-3
        /// (squared distance 1e-6) and its range to within 1e-3. An overflowed result (−2) also
        /// counts as ready, and TakeSearch then returns −1 for it.
        /// </summary>
        private static bool SearchReady(Tracked t)
        {
            var center = RestingPosition(t.Light);
            var range = Range(t);
            Search s;
            if (s_searches.TryGetValue(t, out s) && s.Count != -1)
            {
                if ((s.Center - center).sqrMagnitude < 1e-6f
                    && Mathf.Abs(s.Range - range) < 1e-3f)
                    return true;
            }
            if (s == null) s_searches[t] = s = new Search();
            // A light already queued or in the running batch returns false without being queued
            // again.
            if (s.Count == -1)
            {
                if (s_searchAsks.Contains(t)) return false;
                if (s_searchPending)
                    for (var i = 0; i < s_searchFlightCount; i++)
                        if (ReferenceEquals(s_searchFlight[i], t)) return false;
            }
            // Any other case records the new center and range, marks the search pending (−1) and
            // queues the light once.
            s.Center = center;
            s.Range = range;
            s.Count = -1;
            if (!s_searchAsks.Contains(t)) s_searchAsks.Add(t);
            return false;
        }

        /// <summary>
        /// Hands the colliders over through the shared Hits buffer, which grows to the next power
        /// of two. It removes the entry, so the next SearchReady starts a fresh search. It returns
        /// −1 when the entry is missing, pending, overflowed or stale.
        /// </summary>
        private static int TakeSearch(Tracked t, Vector3 center, float range)
        {
            Search s;
            if (!s_searches.TryGetValue(t, out s) || s.Count < 0
                || (s.Center - center).sqrMagnitude > 1e-6f
                || Mathf.Abs(s.Range - range) > 1e-3f) return -1;
            var count = s.Count;
            if (Hits.Length < count) Array.Resize(ref Hits, Mathf.NextPowerOfTwo(count));
            Array.Copy(s.Found, Hits, count);
            s_searches.Remove(t);
            return count;
        }

        private static void SearchRead()
        {
            if (!s_searchPending) return;
            // If the overlap workers are still running, ask again next frame instead of blocking
            if (!s_searchJob.IsCompleted)
            {
                Timing.Count(Timing.Part.SearchDeferred);
                return;
            }
            // Complete only runs once IsCompleted is true, so it doesn't stall the main thread
            // here.
            s_searchJob.Complete();
            s_searchPending = false;
            for (var k = 0; k < s_searchFlightCount; k++)
            {
                var t = s_searchFlight[k];
                s_searchFlight[k] = null;
                // Lights whose entry was removed while the batch ran, for example by JobsShutdown,
                // are skipped.
                if (t == null || !s_searches.TryGetValue(t, out var s)) continue;
                var n = 0;
                // Each command owns SearchHits consecutive result slots, and hits end at the first
                // zero instanceID. If every slot is filled, the list may be cut short, so Count
                // becomes −2.
                var at = k * SearchHits;
                while (n < SearchHits && s_searchHits[at + n].instanceID != 0) n++;
                if (n >= SearchHits) { s.Count = -2; continue; }
                // The collider buffer is at least 64 long and a power of two, and it is reused
                // while it is large enough.
                if (s.Found == null || s.Found.Length < n)
                    s.Found = new Collider[Mathf.NextPowerOfTwo(Mathf.Max(64, n))];
                for (var i = 0; i < n; i++) s.Found[i] = s_searchHits[at + i].collider;
                s.Count = n;
            }
            s_searchFlightCount = 0;
        }

        /// <summary>
        /// Only one batch runs at a time; asks that arrive while it runs wait for the next call
        /// after SearchRead.
        /// </summary>
        private static void SearchSchedule()
        {
            var n = s_searchAsks.Count;
            if (n == 0 || s_searchPending) return;
            // The buffers grow to a power of two of at least 8: 9 asks allocate 16 commands and 16
            // × SearchHits hits.
            if (!s_searchCmds.IsCreated || s_searchCmds.Length < n)
            {
                if (s_searchCmds.IsCreated) { s_searchCmds.Dispose(); s_searchHits.Dispose(); }
                var cap = Mathf.NextPowerOfTwo(Mathf.Max(8, n));
                s_searchCmds = new NativeArray<OverlapSphereCommand>(cap, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                s_searchHits = new NativeArray<ColliderHit>(cap * SearchHits, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }
            if (s_searchFlight.Length < n)
                Array.Resize(ref s_searchFlight, Mathf.NextPowerOfTwo(n));
            // Queries every layer and includes trigger colliders.
            var query = new QueryParameters(-1, false, QueryTriggerInteraction.Collide, false);
            for (var i = 0; i < n; i++)
            {
                var t = s_searchAsks[i];
                var q = s_searches[t];
                s_searchCmds[i] = new OverlapSphereCommand(q.Center, q.Range, query);
                s_searchFlight[i] = t;
                var at = i * SearchHits;
                // Clearing the slots makes the zero-instanceID terminator that SearchRead scans
                // for valid.
                for (var j = at; j < at + SearchHits; j++) s_searchHits[j] = default;
            }
            s_searchFlightCount = n;
            s_searchAsks.Clear();
            // One command per job at minimum; ScheduleBatchedJobs starts the workers at once
            // instead of waiting for a later flush.
            s_searchJob = OverlapSphereCommand.ScheduleBatch(s_searchCmds.GetSubArray(0, n),
                s_searchHits.GetSubArray(0, n * SearchHits), 1, SearchHits);
            JobHandle.ScheduleBatchedJobs();
            s_searchPending = true;
        }

        /// <summary>
        /// Time-sliced preparation. A copy of the light at its resting center is begun, and it
        /// restarts when that center moves more than 1e-3. Every call in a frame shares one
        /// PrepBudget deadline, and once it passes, calls return false until the next frame. A
        /// finished Step is ended onto the real light and returns true.
        /// </summary>
        private static bool Prepared(Tracked t)
        {
            var center = RestingPosition(t.Light);
            Prep p;
            if (!s_preps.TryGetValue(t, out p) || (p.Center - center).sqrMagnitude > 1e-6f)
            {
                var tt = new Tracked { Light = t.Light, Lod = t.Lod, Item = t.Item,
                    Tiny = t.Tiny, Stand = t.Stand, OriginalShadows = t.OriginalShadows,
                    OriginalShadowLod = t.OriginalShadowLod, Center = center };
                p = Begin(t, tt);
                s_preps[t] = p;
            }
            if (s_prepFrame != UnityEngine.Time.frameCount)
            {
                s_prepFrame = UnityEngine.Time.frameCount;
                s_prepUntil = Stopwatch.GetTimestamp() + PrepBudget;
            }
            if (Stopwatch.GetTimestamp() > s_prepUntil) return false;
            if (!Step(p, s_prepUntil)) return false;
            s_preps.Remove(t);
            End(p, t);
            return true;
        }

        private static void JobsShutdown()
        {
            // The running job writes into the native arrays, so it is completed before they are
            // disposed.
            if (s_searchPending) { s_searchJob.Complete(); s_searchPending = false; }
            if (s_searchCmds.IsCreated) { s_searchCmds.Dispose(); s_searchHits.Dispose(); }
            s_searches.Clear();
            s_searchAsks.Clear();
            s_preps.Clear();
        }

        /// <summary>
        /// A null lod passes a null light, which Register rejects.
        /// </summary>
        internal static void Register(LightLod lod)
        {
            Register(lod != null ? lod.GetComponent<Light>() : null, lod);
        }

        /// <summary>
        /// Includes inactive children. Lights with a LightLod are skipped because they register
        /// through their LightLod. PieceLights is a shared list refilled on every call.
        /// </summary>
        internal static void RegisterPiece(Component piece)
        {
            piece.GetComponentsInChildren(true, PieceLights);
            foreach (var light in PieceLights)
                if (light.GetComponent<LightLod>() == null) Register(light, null);
        }

        internal static void UnregisterPiece(Piece piece)
        {
            piece.GetComponentsInChildren(true, PieceLights);
            foreach (var light in PieceLights)
                if (light.GetComponent<LightLod>() == null) Unregister(light);
        }

        private static void Forget()
        {
            GoneLights.Clear();
            foreach (var e in ByLight)
                if (e.Key == null) GoneLights.Add(e.Key);
            foreach (var l in GoneLights) ByLight.Remove(l);
        }

        /// <summary>
        /// Lights under a Piece never count. Otherwise any ancestor whose name contains "wisp" or
        /// "demister", ignoring case, makes it a wisp light.
        /// </summary>
        private static bool IsWispLight(Light light)
        {
            if (light == null || light.GetComponentInParent<Piece>() != null)
                return false;
            for (var t = light.transform; t != null; t = t.parent)
            {
                var name = t.name;
                if (name.IndexOf("wisplight", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("wisp", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("demister", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turns off both the LightLod shadow flag, through the ShadowLod accessor, and the light's
        /// own shadows.
        /// </summary>
        private static void DisableWispShadows(Light light, LightLod lod)
        {
            if (lod != null) ShadowLod(lod) = false;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Walks up from the demister and disables shadows on the first ancestor that carries a
        /// wisp light, then stops.
        /// </summary>
        internal static void WispDemisterAwake(Demister demister)
        {
            if (demister == null) return;
            for (var t = demister.transform; t != null; t = t.parent)
            {
                var light = t.GetComponent<Light>();
                if (light == null || !IsWispLight(light)) continue;
                DisableWispShadows(light, light.GetComponent<LightLod>());
                return;
            }
        }

        private static void Register(Light light, LightLod lod)
        {
            // Only new point lights are handled, and none while ZNetView.m_forceDisableInit is
            // set.
            if (light == null || light.type != LightType.Point || ZNetView.m_forceDisableInit
                || ByLight.ContainsKey(light)) return;
            if (IsWispLight(light))
            {
                DisableWispShadows(light, lod);
                return;
            }
            if (light.GetComponentInParent<Character>() != null)
            {
                MovingLight(light, true, "carried");
                return;
            }
            var tiny = LooseItemGlow(light);
            if (light.GetComponentInParent<Ship>() != null || light.GetComponentInParent<Vagon>() != null)
            {
                MovingLight(light, true, "vehicle");
                return;
            }
            var body = light.GetComponentInParent<Rigidbody>();
            var item = light.GetComponentInParent<ItemStand>() != null
                || light.GetComponentInParent<ArmorStand>() != null;
            // A light on a non-kinematic rigidbody is ignored unless it is a tiny loose-item glow
            // or sits on an item or armor stand.
            if (!tiny && !item && body != null && !body.isKinematic) return;
            var flicker = light.GetComponent<LightFlicker>();
            // Body is kept only for non-kinematic bodies outside stands. The original shadow
            // settings are recorded here, before the Suppress call at the end.
            var t = new Tracked { Light = light, Lod = lod, Tiny = tiny,
                Item = item || light.GetComponentInParent<ItemDrop>() != null,
                Stand = light.GetComponentInParent<ItemStand>(),
                Body = body != null && !body.isKinematic && !item ? body : null,
                OriginalShadows = light.shadows, OriginalShadowLod = lod != null && ShadowLod(lod),
                OriginalShadowStrength = light.shadowStrength,
                OriginalShadowNearPlane = light.shadowNearPlane,
                Sconce = IsSconce(light), FakeFlame = flicker != null,
                Temporary = IsTemporary(light), RegisteredAt = Time.time };
            Lights.Add(t);
            ByLight[light] = t;
            _reassignSoon = true;
            // Lights without a LightLod get one LightWatch that points back at them, unless they
            // already have one.
            if (lod == null && light.GetComponent<LightWatch>() == null)
                light.gameObject.AddComponent<LightWatch>().Light = light;
            // Suppresses the light when the cache is active, or when shadows are Off while the
            // shader and cached shadows are in use.
            if (Instance != null && (Instance._active
                || (Plugin.Shadows.Value == Plugin.ShadowMode.Off && Plugin.UseShader.Value && Plugin.CachedShadows)))
                Suppress(t);
        }
    }
}
