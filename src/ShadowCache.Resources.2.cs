using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds _staticCb for one tracked light in three groups: sheet renderers, then proxy
        /// meshes (back pass only), then explicit renderers. The mat argument is passed by ref, so
        /// the fallback material is created here once and the caller keeps it for later calls.
        /// </summary>
        private void DrawUntagged(Tracked t, ref Material mat, Shader shader, bool front)
        {
            // Clearing happens before the early return. A light with no sheets, proxies or
            // explicit renderers therefore leaves an empty buffer rather than the previous light's
            // commands.
            _staticCb.Clear();
            if (t.Explicit.Count == 0 && t.ProxyMeshes.Count == 0 && t.Sheets.Count == 0) return;
            if (mat == null)
            {
                mat = new Material(shader);
                mat.hideFlags = HideFlags.HideAndDontSave;
            }
            // Both property blocks are created together and differ only in _WireProxy: 1 for the
            // near proxies and 2 for the rest. The check on _proxyProps alone is enough because
            // the two are never set apart here.
            if (_proxyProps == null)
            {
                _proxyProps = new MaterialPropertyBlock();
                _proxyProps.SetFloat("_WireProxy", 1f);
                _structProps = new MaterialPropertyBlock();
                _structProps.SetFloat("_WireProxy", 2f);
            }
            // Each enabled, active sheet renderer draws every non-null shared material slot with a
            // clip copy of that material at shader pass 1.
            foreach (Renderer c in t.Sheets)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                c.GetSharedMaterials(Materials);
                MeshFilter filter;
                // Only cloth renderers that are outside a static batch and have a MeshFilter draw
                // their shared mesh directly. Every other renderer leaves mesh null and goes
                // through DrawRenderer below.
                Mesh shared = IsClothRenderer(c) && !c.isPartOfStaticBatch && (filter = c.GetComponent<MeshFilter>()) != null ? filter.sharedMesh : null; Mesh mesh = shared;
                // Pushes the mesh 0.15 units away from the light centre before its own transform.
                // For example, bounds centred 2 units straight above t.Center move up by 0.15. If
                // the bounds centre equals t.Center, the normalized zero vector gives no offset.
                var drawMatrix = mesh != null ? Matrix4x4.Translate((c.bounds.center - t.Center).normalized * 0.15f) * c.localToWorldMatrix : default(Matrix4x4);
                for (int m = 0; m < Materials.Count; m++)
                    if (Materials[m] != null)
                    {
                        // Material slots past the mesh's submesh count fall back to DrawRenderer
                        // for that slot, so extra materials are still drawn.
                        if (mesh != null && m < mesh.subMeshCount) _staticCb.DrawMesh(mesh, drawMatrix, ClipMaterial(Materials[m], shader), m, 1);
                        else _staticCb.DrawRenderer(c, ClipMaterial(Materials[m], shader), m, 1);
                    }
            }
            // Proxy meshes and ProxyMatrices are parallel lists read by the same index. Entries
            // below t.NearProxies get the _WireProxy 1 block, and later ones get 2.
            if (!front)
                for (int i = 0; i < t.ProxyMeshes.Count; i++)
                    _staticCb.DrawMesh(t.ProxyMeshes[i], t.ProxyMatrices[i], mat, 0, 0, i < t.NearProxies ? _proxyProps : _structProps);
            // Each explicit renderer draws a single submesh, whose index comes from the parallel
            // ExplicitSub list.
            for (int x = 0; x < t.Explicit.Count; x++)
            {
                Renderer r = t.Explicit[x];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                r.GetSharedMaterials(Materials);
                int sub = t.ExplicitSub[x];
                // An out-of-range submesh index or a null material slot makes the draw use the
                // plain mat instead of a clip copy.
                Material source = sub < Materials.Count ? Materials[sub] : null;
                // Renderers listed in StandVisuals or DropVisuals request the item variant, whose
                // clip copy has alpha clipping turned off.
                bool holder = StandVisuals.Contains(r) || DropVisuals.Contains(r);
                _staticCb.DrawRenderer(r, source != null ? ClipMaterial(source, shader, holder) : mat, sub, 0);
            }
        }

        /// <summary>
        /// Memoizes per renderer whether any shared material uses the "Custom/Vegetation" shader
        /// with _PushClothMode above 0.5. False results are cached too, so a renderer's later
        /// material changes are seen only after the cache is cleared.
        /// </summary>
        private static bool IsClothRenderer(Renderer r)
        {
            if (!ClothRenderers.TryGetValue(r, out bool cloth))
            {
                r.GetSharedMaterials(ClothMats);
                foreach (Material material in ClothMats)
                    if (material != null && material.shader != null && material.shader.name == "Custom/Vegetation" &&
                        material.HasProperty("_PushClothMode") && material.GetFloat("_PushClothMode") > .5f)
                    { cloth = true; break; }
                // Once the cache holds more than 4096 entries it is emptied wholesale, and then
                // the current result is stored. Later renderers are simply recomputed on their
                // next lookup.
                if (ClothRenderers.Count > 4096) ClothRenderers.Clear();
                ClothRenderers[r] = cloth;
            }
            return cloth;
        }

        /// <summary>
        /// Keeps one copy per (source material, shader, item) triple and rebuilds it if the cached
        /// copy has been destroyed. The copy takes the source's main texture with its scale and
        /// offset, plus its cutoff.
        /// </summary>
        private static Material ClipMaterial(Material orig, Shader shader, bool item = false)
        {
            if (!ClipMaterials.TryGetValue((orig, shader, item), out Material copy) || copy == null)
            {
                copy = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                Texture alpha = orig.HasProperty("_MainTex") ? orig.mainTexture : null;
                if (alpha != null) { copy.mainTexture = alpha; copy.mainTextureScale = orig.mainTextureScale; copy.mainTextureOffset = orig.mainTextureOffset; }
                copy.SetFloat("_Cutoff", (orig.HasProperty("_Cutoff") ? orig.GetFloat("_Cutoff") : .5f));
                // Clipping needs a main texture, a _Cutoff property and item false. For example, a
                // source with a texture and _Cutoff 0.3 gives _WireClip 1 and _Cutoff 0.3. The
                // same source with item true gives _WireClip 0 and _Cutoff 0.
                bool clip = alpha != null && !item && orig.HasProperty("_Cutoff"); copy.SetFloat("_WireClip", clip ? 1f : 0f); if (!clip) copy.SetFloat("_Cutoff", 0f);
                ClipMaterials[(orig, shader, item)] = copy;
            }
            return copy;
        }

        /// <summary>
        /// The SystemInfo query runs only on the first call; its answer is kept in a nullable field
        /// for all later calls.
        /// </summary>
        private static bool SupportsShadowmap()
        {
            if (!_supportsShadowmap.HasValue)
                _supportsShadowmap = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Shadowmap);
            return _supportsShadowmap.Value;
        }

        /// <summary>
        /// Uploads values as a global shader array only on the first upload or when any element
        /// differs from previous, then copies values into previous. previous must be at least as
        /// long as values. Setting the flag false forces the next call to upload.
        /// </summary>
        private static void UploadArrayIfChanged(
            int shaderId, float[] values, float[] previous, ref bool uploaded)
        {
            bool changed = !uploaded;
            if (!changed)
                for (int i = 0; i < values.Length; i++)
                    if (values[i] != previous[i]) { changed = true; break; }
            if (!changed) return;
            Array.Copy(values, previous, values.Length);
            Shader.SetGlobalFloatArray(shaderId, values);
            uploaded = true;
        }

        /// <summary>
        /// Active flags are uploaded first, then the face mask is derived from them. An active slot
        /// (above 0.5) publishes its _dynFacesLast value and an inactive slot publishes 0, even if
        /// faces are still recorded for it.
        /// </summary>
        private void UploadDynActive()
        {
            UploadArrayIfChanged(
                DynActiveId, _dynActive, _uploadedDynActive, ref _hasUploadedDynActive);
            for (int i = 0; i < MaxSlots; i++)
                _dynFaceMask[i] = _dynActive[i] > .5f ? _dynFacesLast[i] : 0f;
            UploadArrayIfChanged(
                DynFaceMaskId, _dynFaceMask, _uploadedDynFaceMask, ref _hasUploadedDynFaceMask);
        }

        private void UploadNativeMovingActive()
        {
            UploadArrayIfChanged(NativeMovingActiveId, _nativeMovingActive,
                _uploadedNativeMovingActive, ref _hasUploadedNativeMovingActive);
        }

        private void UploadNativeMovingRanges()
        {
            UploadArrayIfChanged(NativeMovingRangesId, _nativeMovingInvRanges,
                _uploadedNativeMovingRanges, ref _hasUploadedNativeMovingRanges);
        }

        /// <summary>
        /// Releases and destroys the moving-tier textures and copy material, then nulls the fields.
        /// It then zeroes the active flags and pushes them through the change check, so shaders
        /// stop sampling every moving slot.
        /// </summary>
        private void ReleaseNativeMovingResources()
        {
            if (_nativeMovingNear != null) { _nativeMovingNear.Release(); Destroy(_nativeMovingNear); }
            if (_nativeMovingFar  != null) { _nativeMovingFar.Release(); Destroy(_nativeMovingFar); }
            if (_nativeMovingFlat != null) { _nativeMovingFlat.Release(); Destroy(_nativeMovingFlat); }
            if (_nativeMovingCopyMat != null) Destroy(_nativeMovingCopyMat);
            _nativeMovingNear = _nativeMovingFar = _nativeMovingFlat = null;
            _nativeMovingCopyMat = null;
            Array.Clear(_nativeMovingActive, 0, MaxSlots);
            UploadNativeMovingActive();
        }

        /// <summary>
        /// Does nothing when there is no Instance. Clearing _nativeMovingFailed lets
        /// EnsureNativeMovingTier try allocation again. Zeroing the face records and hashes makes
        /// every face count as changed before WakeRenders.
        /// </summary>
        internal static void RequestNativeMovingRefresh()
        {
            ShadowCache cache = Instance;
            if (cache == null) return;
            cache.ReleaseNativeMovingResources();
            cache._nativeMovingFailed = false;
            Array.Clear(cache._dynFacesLast, 0, cache._dynFacesLast.Length);
            Array.Clear(cache._faceHash, 0, cache._faceHash.Length);
            cache.WakeRenders();
        }

        /// <summary>
        /// Keeps the near or far moving comparison array at _movRes faces and capacity*6 slices. It
        /// returns false without setting the failure flag when the source array is not created yet,
        /// so a later call can succeed.
        /// </summary>
        private bool EnsureNativeMovingTier(bool near)
        {
            if (_nativeMovingFailed || NativeCopyShader == null) return false;
            if (!SupportsShadowmap())
            {
                _nativeMovingFailed = true;
                Plugin.Log.LogWarning("[native-moving] Shadowmap unsupported; using existing moving filter.");
                return false;
            }
            RenderTexture sourceArray = near ? _dynMaps : _farDynMaps;
            if (sourceArray == null || !sourceArray.IsCreated()) return false;
            int res = _movRes;
            int capacity = near ? _dynNearCapacity : _dynFarCapacity;
            RenderTexture current = near ? _nativeMovingNear : _nativeMovingFar;
            if (current != null && current.IsCreated()
                && current.width == res && current.volumeDepth == 6 * capacity) return true;

            RenderTexture previous = current;
            // Counts the old array's cubes, for example 48 slices → 8 slots. An array that is not
            // created counts as 0, so nothing is copied from it.
            int previousSlots = previous != null && previous.IsCreated() ? previous.volumeDepth / 6 : 0;
            RenderTexture replacement = new RenderTexture(res, res, 16, RenderTextureFormat.Shadowmap)
            {
                dimension = TextureDimension.CubeArray,
                volumeDepth = capacity * 6,
                useMipMap = false,
                filterMode = FilterMode.Bilinear,
                name = near ? "WireNativeMovingNearDepth" : "WireNativeMovingFarDepth"
            };
            // After a failed Create, _nativeMovingFailed makes every later call return false at
            // the first check until RequestNativeMovingRefresh clears it. The previous array stays
            // in place on this path.
            if (!replacement.Create())
            {
                replacement.Release();
                _nativeMovingFailed = true;
                Plugin.Log.LogWarning("[native-moving] Depth array allocation failed; using old moving shadow filter.");
                return false;
            }
            if (previous != null && previousSlots > 0)
            {
                int[] owners = near ? _dynNearOwners : _dynFarOwners;
                // Only slots whose logical owner is still active, and that fit the new array at the
                // same face size, are copied. Each one goes to the same slice index, so a slot keeps
                // its cube index across reallocation.
                for (int old = 0; previous.width == res && old < Mathf.Min(previousSlots, capacity); old++)
                {
                    // An owner below 0 marks an unused slot. With the same face size, a capacity
                    // drop from 8 to 4 copies only slots 0–3; a changed face size stops the loop
                    // before any copy.
                    int logical = owners[old];
                    if (logical < 0 || _nativeMovingActive[logical] <= .5f) continue;
                    for (int face = 0; face < 6; face++)
                        Graphics.CopyTexture(previous, old * 6 + face, 0,
                            replacement, old * 6 + face, 0);
                }
                // The old array is released and destroyed only after its surviving slices have
                // been copied out.
                previous.Release();
                Destroy(previous);
            }
            if (near) _nativeMovingNear = replacement; else _nativeMovingFar = replacement;
            // The new array is published under the tier's global ID so that shaders sample the
            // replacement.
            Shader.SetGlobalTexture(near ? NativeMovingNearId : NativeMovingFarId, replacement);
            Plugin.Note("[native-moving] " + (near ? "NEAR" : "FAR") +
                " comparison depth array ready: " + capacity + " slots, " + res + "px faces.");
            return true;
        }

        /// <summary>
        /// Records commands into _frameCb without executing them. One src slice is copied into the
        /// RGHalf scratch texture, then copy-shader pass 1 writes it into face slice cube*6+face of
        /// the tier that t.Slot &lt; _near selects.
        /// </summary>
        private bool QueueNativeMovingFace(
            Tracked t, RenderTexture src, int srcSlice, int cube, int face, RectInt touched)
        {
            bool near = t.Slot < _near;
            if (_nativeMovingFailed || (near ? _nativeMovingNear == null : _nativeMovingFar == null)) return false;
            // The scratch texture follows src.width and is rebuilt when the width changes. If
            // creating it fails, the whole moving tier is released and disabled.
            if (_nativeMovingFlat == null || _nativeMovingFlat.width != src.width)
            {
                if (_nativeMovingFlat != null) _nativeMovingFlat.Release();
                _nativeMovingFlat = new RenderTexture(src.width, src.width, 0, RenderTextureFormat.RGHalf)
                {
                    dimension = TextureDimension.Tex2D,
                    useMipMap = false,
                    filterMode = FilterMode.Point,
                    name = "WireMovingDepthConversionScratch"
                };
                if (!_nativeMovingFlat.Create())
                {
                    _nativeMovingFailed = true;
                    ReleaseNativeMovingResources();
                    return false;
                }
            }
            if (_nativeMovingCopyMat == null)
            {
                _nativeMovingCopyMat = new Material(NativeCopyShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            RenderTexture target = near ? _nativeMovingNear : _nativeMovingFar;
            int index = cube * 6 + face;
            // A partial copy needs a non-empty rect lying inside src that is smaller than full
            // size on at least one axis. For example, with a 512 px source, (64,32,128,128) is
            // partial, while (0,0,512,512) or an out-of-range rect takes the full-copy path.
            bool partial = touched.width > 0 && touched.height > 0 &&
                touched.x >= 0 && touched.y >= 0 &&
                touched.xMax <= src.width && touched.yMax <= src.height &&
                (touched.width < src.width || touched.height < src.height);
            if (partial)
                _frameCb.CopyTexture(src, srcSlice, 0, touched.x, touched.y,
                    touched.width, touched.height, _nativeMovingFlat, 0, 0,
                    touched.x, touched.y);
            else
                _frameCb.CopyTexture(src, srcSlice, 0, _nativeMovingFlat, 0, 0);
            _frameCb.SetRenderTarget(new RenderTargetIdentifier(target, 0, CubemapFace.Unknown, index));
            _frameCb.SetGlobalTexture(NativeMovingSourceId, _nativeMovingFlat);
            // The range is clamped to at least 1 before inversion, for example 20 → 0.05 and 0.5 →
            // 1.
            _frameCb.SetGlobalFloat(NativeInvRangeId, 1f / Mathf.Max(1f, Range(t)));
            if (partial)
                _frameCb.EnableScissorRect(new Rect(touched.x, touched.y,
                    touched.width, touched.height));
            _frameCb.DrawProcedural(Matrix4x4.identity, _nativeMovingCopyMat,
                1, MeshTopology.Triangles, 3);
            // The scissor is turned off right after the draw so that later commands in _frameCb
            // are not clipped to this rect.
            if (partial) _frameCb.DisableScissorRect();
            return true;
        }

        /// <summary>
        /// Queues clears of all six faces of one cube to the far depth, which is 0 with reversed Z
        /// and 1 otherwise. Only depth is cleared.
        /// </summary>
        private void InitNativeMovingSlot(Tracked t, int cube)
        {
            RenderTexture tier = t.Slot < _near ? _nativeMovingNear : _nativeMovingFar;
            if (tier == null) return;
            float clear = SystemInfo.usesReversedZBuffer ? 0f : 1f;
            for (int face = 0; face < 6; face++)
            {
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(tier, 0, CubemapFace.Unknown, cube * 6 + face));
                _frameCb.ClearRenderTarget(true, false, Color.clear, clear);
            }
        }

        /// <summary>
        /// Releases the static native textures and also destroys the staging cubes, then clears
        /// masks, owners and active flags. Active is uploaded directly, and both upload flags are
        /// reset so the next change-checked uploads always republish.
        /// </summary>
        private void ReleaseNativeResources()
        {
            if (_nativeNearMaps != null) _nativeNearMaps.Release();
            if (_nativeFarMaps  != null) _nativeFarMaps.Release();
            if (_nativeNearStage != null) { _nativeNearStage.Release(); Destroy(_nativeNearStage); }
            if (_nativeFarStage  != null) { _nativeFarStage.Release();  Destroy(_nativeFarStage); }
            if (_nativeNearFlat != null) _nativeNearFlat.Release();
            if (_nativeFarFlat  != null) _nativeFarFlat.Release();
            _nativeNearMaps = _nativeFarMaps = _nativeNearStage = _nativeFarStage =
                _nativeNearFlat = _nativeFarFlat = null;
            Array.Clear(_nativeFaceMasks, 0, MaxSlots);
            Array.Clear(_nativeOwners, 0, MaxSlots);
            Array.Clear(_nativeActive, 0, MaxSlots);
            Shader.SetGlobalFloatArray(NativeActiveId, _nativeActive);
            _hasUploadedNativeStaticActive = false;
            _hasUploadedNativeStaticRanges = false;
        }

        /// <summary>
        /// Resets the failure and ready-report flags, then marks every slot holding a live Light
        /// dirty at the current time. That makes each one re-render before the renders are woken
        /// and the globals are updated.
        /// </summary>
        internal static void RequestNativeRefresh()
        {
            ShadowCache cache = Instance;
            if (cache == null) return;
            cache.ReleaseNativeResources();
            cache._nativeFailed = false;
            cache._nativeReportedReady = false;
            foreach (Tracked t in cache._slots)
            {
                if (t == null || t.Light == null) continue;
                t.Dirty = true;
                t.DirtyAt = Time.time;
            }
            cache.WakeRenders();
            cache.UpdateGlobals();
        }

        /// <summary>
        /// Keeps the static tier's comparison cube array and its RHalf flat copy target at the
        /// given face size. Near uses _near cubes; far uses the rest, at least 1. For example, 24
        /// slots with _near 8 gives far 16 cubes, or 96 slices.
        /// </summary>
        private bool EnsureNativeTier(bool near, int size)
        {
            if (_nativeFailed || NativeCopyShader == null) return false;
            if (!SupportsShadowmap())
            {
                _nativeFailed = true;
                Plugin.Log.LogWarning("[native-depth] Shadowmap format unsupported; the mod's own filtering is used.");
                return false;
            }
            int logicalCount = near ? _near : Mathf.Max(1, _slots.Length - _near);
            RenderTexture maps = near ? _nativeNearMaps : _nativeFarMaps;
            if (maps != null && maps.IsCreated() && maps.width == size
                && maps.volumeDepth == logicalCount * 6) return true;

            if (maps != null) maps.Release();
            RenderTexture old = near ? _nativeNearFlat : _nativeFarFlat;
            if (old != null) old.Release();

            maps = new RenderTexture(size, size, 16, RenderTextureFormat.Shadowmap)
            {
                dimension = TextureDimension.CubeArray,
                volumeDepth = logicalCount * 6,
                useMipMap = false,
                filterMode = FilterMode.Bilinear,
                name = near ? "WireNativeNearComparison" : "WireNativeFarComparison"
            };
            RenderTexture flat = new RenderTexture(size, size, 0, RenderTextureFormat.RHalf)
            {
                dimension = TextureDimension.Tex2D,
                useMipMap = false,
                filterMode = FilterMode.Point,
                name = near ? "WireNativeNearCopy" : "WireNativeFarCopy"
            };
            // If either texture fails, both are released and every native resource is dropped.
            // _nativeFailed then blocks retries until RequestNativeRefresh.
            if (!maps.Create() || !flat.Create())
            {
                maps.Release(); flat.Release();
                _nativeFailed = true;
                Plugin.Log.LogWarning("[native-depth] Comparison cube array allocation unsupported; the mod's own filtering is used.");
                ReleaseNativeResources();
                return false;
            }
            if (near) { _nativeNearMaps = maps; _nativeNearFlat = flat; }
            else { _nativeFarMaps = maps; _nativeFarFlat = flat; }
            // A rebuilt array holds no faces, so the tier's owners and face masks are reset for
            // its slot range only.
            for (int slot = near ? 0 : _near; slot < (near ? _near : _slots.Length); slot++)
            {
                _nativeFaceMasks[slot] = 0;
                _nativeOwners[slot] = null;
            }
            Shader.SetGlobalTexture(near ? NativeNearId : NativeFarId, maps);
            // Assumes 2 bytes per texel. For example, 16 cubes of 512 px give 16*6*512*512*2 =
            // 50,331,648 bytes, logged as 48 MiB.
            long bytes = (long)logicalCount * 6L * size * size * 2L;
            Plugin.Note("[native-depth] " + (near ? "NEAR" : "FAR") + " array allocated: " + logicalCount + " slots, " +
                size + "px faces, ~" + (bytes / 1048576) + " MiB depth.");
            return true;
        }

        /// <summary>
        /// Keeps one six-slice Shadowmap staging cube per tier, recreated when the face size
        /// changes. On failure the field is left null.
        /// </summary>
        private bool EnsureNativeStage(bool near, int size)
        {
            RenderTexture old = near ? _nativeNearStage : _nativeFarStage;
            if (old != null && old.IsCreated() && old.width == size) return true;
            if (old != null) { old.Release(); Destroy(old); }
            RenderTexture stage = new RenderTexture(size, size, 16, RenderTextureFormat.Shadowmap)
            {
                dimension = TextureDimension.CubeArray,
                volumeDepth = 6,
                useMipMap = false,
                filterMode = FilterMode.Bilinear,
                name = near ? "WireNativeNearStaging" : "WireNativeFarStaging"
            };
            if (!stage.Create())
            {
                stage.Release(); Destroy(stage);
                if (near) _nativeNearStage = null; else _nativeFarStage = null;
                Plugin.Log.LogWarning("[native-depth] Staging cube allocation failed; refreshed static shadows will use the manual comparison fallback.");
                return false;
            }
            if (near) _nativeNearStage = stage; else _nativeFarStage = stage;
            return true;
        }

        /// <summary>
        /// Converts one rendered face into native comparison depth and executes the command buffer
        /// immediately. A combined source is copied to flat and drawn with copy pass 0; otherwise
        /// front and back are merged with _combine pass 3.
        /// </summary>
        private void CacheNativeFace(
            Tracked t, RenderTexture combined, int slice,
            bool near, int size, RenderTexture front, RenderTexture back)
        {
            if (t.Slot < 0 || !EnsureNativeTier(near, size)) return;
            int slot = t.Slot;
            RenderTexture flat = near ? _nativeNearFlat : _nativeFarFlat;
            RenderTexture target = near ? _nativeNearMaps : _nativeFarMaps;
            // Far slots are offset by _near, so with _near 8, slot 11 writes cube 3 of the far
            // array.
            int logicalIndex = near ? slot : slot - _near;
            if (t.Staged)
            {
                // Staging is decided once per cube at face 0, and the range is captured there so
                // all six faces share it. Missing staging with no combined source disables the
                // native path entirely.
                if (t.Face == 0)
                {
                    t.StagedNativeReady = EnsureNativeStage(near, size);
                    t.StagedNativeRange = Mathf.Max(1f, Range(t));
                    if (!t.StagedNativeReady && combined == null) _nativeFailed = true;
                }
                if (!t.StagedNativeReady) return;
                target = near ? _nativeNearStage : _nativeFarStage;
                logicalIndex = 0;
            }
            else
            {
                // A change of owner clears the mask so faces left by the previous light are not
                // counted. A not-yet-ready light restarting at face 0 also starts over.
                if (_nativeOwners[slot] != t) { _nativeOwners[slot] = t; _nativeFaceMasks[slot] = 0; }
                if (t.Face == 0 && !t.Ready) _nativeFaceMasks[slot] = 0;
            }
            if (combined != null) Graphics.CopyTexture(combined, slice, 0, flat, 0, 0);
            if (_nativeCopyMat == null)
            {
                _nativeCopyMat = new Material(NativeCopyShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            if (_combine == null) _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
            if (_nativeCopyCb == null) _nativeCopyCb = new CommandBuffer { name = "Wire's Shadows native depth conversion" };
            _nativeCopyCb.Clear();
            _nativeCopyCb.SetRenderTarget(new RenderTargetIdentifier(target, 0, CubemapFace.Unknown,
                logicalIndex * 6 + t.Face));
            if (!t.Staged) t.NativeCacheRange = Mathf.Max(1f, Range(t));
            _nativeCopyCb.SetGlobalFloat(NativeInvRangeId,
                1f / (t.Staged ? t.StagedNativeRange : t.NativeCacheRange));
            if (combined != null)
            {
                _nativeCopyCb.SetGlobalTexture(NativeSourceId, flat);
                _nativeCopyCb.DrawProcedural(Matrix4x4.identity, _nativeCopyMat, 0,
                    MeshTopology.Triangles, 3);
            }
            else
            {
                _nativeCopyCb.SetGlobalTexture(FrontId, front);
                _nativeCopyCb.SetGlobalTexture(BackId, back);
                _nativeCopyCb.DrawProcedural(Matrix4x4.identity, _combine, 3,
                    MeshTopology.Triangles, 3);
            }
            Graphics.ExecuteCommandBuffer(_nativeCopyCb);
            // Sets one bit per written face; all six faces give 63. Staged writes land in the
            // staging cube and set no bit.
            if (!t.Staged) _nativeFaceMasks[slot] |= 1 << t.Face;
        }

        /// <summary>
        /// Creates a point-filtered RHalf cube or 2D target with the given depth-buffer bits,
        /// calling Create before returning it.
        /// </summary>
        private static RenderTexture FaceRT(int res, int depth, bool cube, string name)
        {
            RenderTexture rt = new RenderTexture(res, res, depth, RenderTextureFormat.RHalf)
            {
                dimension = cube ? TextureDimension.Cube : TextureDimension.Tex2D,
                useMipMap = false,
                filterMode = FilterMode.Point,
                name = name
            };
            rt.Create();
            return rt;
        }

        private void AbortStage(Tracked t)
        {
            DropTierRender(t);
            t.StagedNativeReady = false; // next stage must rebuild depth first
            if (!t.Staged) return;
            // Each of the two stage owner entries that still points at t is freed, so another
            // light can stage.
            for (int i = 0; i < 2; i++) if (_stageOwner[i] == t) _stageOwner[i] = null;
            t.Staged = false;
        }

        /// <summary>
        /// Creates a six-slice RHalf cube array with no depth buffer, calling Create before
        /// returning it.
        /// </summary>
        private static RenderTexture StageRT(int res, string name)
        {
            RenderTexture rt = new RenderTexture(res, res, 0, RenderTextureFormat.RHalf)
            {
                dimension = TextureDimension.CubeArray,
                volumeDepth = 6,
                useMipMap = false,
                filterMode = FilterMode.Point,
                name = name
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Releases these textures without destroying them and frees both stage owners, so any
        /// staging in progress must start again.
        /// </summary>
        private void ReleaseFaces()
        {
            foreach (RenderTexture rt in new[]
            {
                _faceBack, _farFaceBack, _flatFront, _flatBack, _farFlatFront, _farFlatBack,
                _stage, _farStage
            })
                if (rt != null) rt.Release();
            _stageOwner[0] = _stageOwner[1] = null;
        }

        // --- populations ---

        internal static int SlotCount { get { return Mathf.Clamp(24, 1, 32); } }
        /// <summary>
        /// Clamping the constant 40 into 0..64 gives 40.
        /// </summary>
        internal static int FarCount { get { return Mathf.Clamp(40, 0, 64); } }
        /// <summary>
        /// The upper bound is 64 - FarCount = 24, so this evaluates to 24.
        /// </summary>
        internal static int UltraCount { get { return Mathf.Clamp(24, 0, 64 - FarCount); } }
        /// <summary>
        /// Ultra slots occupy the last _ultra entries of _slots; for example, 64 slots with _ultra
        /// 24 start at 40.
        /// </summary>
        private int UltraStart { get { return _slots.Length - _ultra; } }

        internal static void Register(LightLod lod)
        {
            // Forwards the Light on the lod's own GameObject together with the lod; a null lod
            // registers a null light.
            Register(lod != null ? lod.GetComponent<Light>() : null, lod);
        }

        // Lights on a piece that have no LightLod of their own.
        internal static void RegisterPiece(Component piece)
        {
            // Includes inactive children and refills the shared PieceLights list. Lights that
            // carry a LightLod are skipped.
            piece.GetComponentsInChildren(true, PieceLights);
            foreach (Light l in PieceLights)
                if (l.GetComponent<LightLod>() == null) Register(l, null);
        }

        internal static void UnregisterPiece(Piece piece)
        {
            // Uses the same LightLod filter as RegisterPiece, so an unchanged hierarchy
            // unregisters exactly the lights that method registered.
            piece.GetComponentsInChildren(true, PieceLights);
            foreach (Light l in PieceLights)
                if (l.GetComponent<LightLod>() == null) Unregister(l);
        }
    }
}
