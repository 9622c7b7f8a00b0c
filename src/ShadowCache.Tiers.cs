/*
 * Runs two GPU lighting features. The tiled point-light pass first copies the engine's own falloff
 * into a lookup texture, using command buffers around the camera's lighting stage and a polled
 * readback. It then feeds lights through fixed 256-entry buffers that are drawn after lighting,
 * and when it is off a one-entry dummy and a zero count stay bound. Shadow maps live in four
 * cube-array pools, each tier half the resolution of the one before, with a used flag per cube. A
 * render takes a cube, publishes it as its slot's map and frees the old one; pools grow within a
 * budget and are repacked only when no lamp is mid-render, with every stored index remapped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Without linear, colour times intensity is returned as is. With linearIntensity the
        /// colour is made linear and then scaled; otherwise it is scaled first and then made
        /// linear. For colour 0.5 and intensity 2, the first gives about 0.214 × 2 = 0.43, and the
        /// second gives 1.0 made linear, which stays 1.0.
        /// </summary>
        private static Vector4 UnityLightColor(Light l, bool linear, bool temperature, bool linearIntensity)
        {
            Color c = l.color;
            if (temperature && l.useColorTemperature)
                c *= Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature);
            float intensity = l.intensity;
            Color col = !linear ? c * intensity : linearIntensity ? c.linear * intensity : (c * intensity).linear;
            return new Vector4(col.r, col.g, col.b, -1f);
        }

        private void TiledMake()
        {
            // Each buffer holds 256 entries of 16 bytes, one Vector4 per light, matching the
            // _tPos, _tColor and _tRect arrays.
            _tPosBuf = new ComputeBuffer(MaxTiled, 16);
            _tColorBuf = new ComputeBuffer(MaxTiled, 16);
            _tRectBuf = new ComputeBuffer(MaxTiled, 16);
            _tMat = new Material(TiledShader) { hideFlags = HideFlags.HideAndDontSave };
            _tKernel = TiledCompute.FindKernel("Cull");
            _tCb = new CommandBuffer { name = "Wire's Shadows tiled lights" };
            // _tCam must already be set. TiledOff removes this buffer from the same camera at the
            // same event, so the two have to stay in step.
            _tCam.AddCommandBuffer(CameraEvent.AfterLighting, _tCb);
        }

        /// <summary>Once, a few seconds after lights are first known: logs which lights were gathered or left out,
        /// then reads the tile buffer back and logs how many tiles hold lights.</summary>
        private void TiledCheckOnce(int n, int w, int h)
        {
            if (_tChecked || _tTileBuf == null) return;
            // Until a local player exists and lights are known, the check stays unscheduled. After
            // that it is set three seconds on, and this call returns.
            if (_tCheckAt < 0f) { if (Player.m_localPlayer != null && Lights.Count > 0) _tCheckAt = Time.unscaledTime + 3f; return; }
            if (Time.unscaledTime < _tCheckAt) return;
            // Latched here so only one readback is requested until TiledOff resets _tChecked and
            // _tCheckAt.
            _tChecked = true;
            int tiles = _tTilesX * _tTilesY;
            // Reads a box as x, y in x and y and far corner in z and w, turning it into position
            // and size: (10, 20, 50, 80) becomes width 40, height 60.
            var first = n > 0 ? new Rect(_tRect[0].x, _tRect[0].y, _tRect[0].z - _tRect[0].x, _tRect[0].w - _tRect[0].y) : default;
            // The _tWhy counters are read by index 0 to 6, so these labels must follow the order
            // in which they are counted.
            string gathered = "known " + Lights.Count + ", left out: no light " + _tWhy[0] + ", off " + _tWhy[1] + ", not a plain point light " + _tWhy[2]
                + ", Unity shadows on " + _tWhy[3] + ", no range or intensity " + _tWhy[4]
                + ", behind " + _tWhy[5] + ", off screen " + _tWhy[6]
                + "; depth texture " + (_tAddedDepth ? "turned on by the mod" : "already on");
            Plugin.Log.LogInfo("[tiled] lights: " + gathered);
            // n, w, h, tiles and first are captured now, so the log shows this frame's values even
            // though the data arrives later.
            AsyncGPUReadback.Request(_tTileBuf, (req) =>
            {
                if (req.hasError) { Plugin.Log.LogInfo("[tiled] check: tile buffer couldn't be read"); return; }
                var data = req.GetData<uint>();
                int used = 0, most = 0;
                for (int t = 0; t < tiles; t++)
                {
                    // Each tile's record is read at a stride of 64 uints, with its light count
                    // first. A tile counts as used when that count is above zero, and most keeps
                    // the largest count.
                    int len = (int)data[t * PerTile];
                    if (len > 0) used++;
                    if (len > most) most = len;
                }
                Plugin.Log.LogInfo("[tiled] check: " + n + " lights gathered, " + w + "x" + h + ", " + used + " of " + tiles + " tiles have lights (most " + most
                    + "); first light's box " + first + ", hdr " + (_tCam != null && _tCam.allowHDR) + ", path " + (_tCam != null ? _tCam.actualRenderingPath.ToString() : "?"));
            });
        }

        /// <summary>Unity's own point light falloff, copied out while its lighting pass runs: a 256x1 RFloat texture
        /// that the tiled shader samples. The copy is read back every half second until every entry has been written.</summary>
        private void TiledCapture(Camera cam)
        {
            // A zero count on every call keeps the tiled shader from lighting anything while the
            // falloff is still being copied.
            Shader.SetGlobalFloat(TiledCountId, 0f);
            if (_tCapture == null)
            {
                // Created once, with every entry set to -1 so the readback can tell which entries
                // the copy has reached.
                _tCapture = new ComputeBuffer(LutSize, sizeof(float));
                var none = new float[LutSize];
                for (int i = 0; i < LutSize; i++) none[i] = -1f;
                _tCapture.SetData(none);
                _tCaptureOn = new CommandBuffer { name = "Wire's Shadows falloff copy" };
                // Before lighting, the buffer is bound as random-write target 1 and the capture
                // flag and keyword are turned on. After lighting they are cleared, so writes
                // happen only between those two events.
                _tCaptureOn.SetRandomWriteTarget(1, _tCapture);
                _tCaptureOn.SetGlobalFloat(CapturingId, 1f);
                _tCaptureOn.EnableShaderKeyword(CaptureKeyword);
                _tCaptureOff = new CommandBuffer { name = "Wire's Shadows falloff copy done" };
                _tCaptureOff.ClearRandomWriteTargets();
                _tCaptureOff.SetGlobalFloat(CapturingId, 0f);
                _tCaptureOff.DisableShaderKeyword(CaptureKeyword);
                cam.AddCommandBuffer(CameraEvent.BeforeLighting, _tCaptureOn);
                cam.AddCommandBuffer(CameraEvent.AfterLighting, _tCaptureOff);
                // Kept so that TiledCaptureDone removes the buffers from this camera even if _tCam
                // changes.
                _capCam = cam;
            }
            // At most one readback is in flight, and a new one is asked for no sooner than half a
            // second after the last.
            if (_tReading || Time.unscaledTime < _tNextRead) return;
            _tNextRead = Time.unscaledTime + 0.5f;
            _tReading = true;
            AsyncGPUReadback.Request(_tCapture, (req) =>
            {
                _tReading = false;
                // _tCapture is null once TiledCaptureDone has run, so a late answer is dropped.
                if (req.hasError || _tCapture == null) return;
                var data = req.GetData<float>();
                // an entry still at -1 hasn't been written by the copy yet
                for (int i = 0; i < LutSize; i++) if (data[i] < 0f) return;
                // Linear, clamped and bilinear, so the shader can sample between the 256 entries.
                // Apply with true drops the CPU copy, so the pixels can't be read from script
                // afterwards.
                _tLut = new Texture2D(LutSize, 1, TextureFormat.RFloat, false, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < LutSize; i++) _tLut.SetPixel(i, 0, new Color(data[i], 0, 0, 0));
                _tLut.Apply(false, true);
                _tHaveLut = true;
                // The copy is complete, so the hook buffers and the capture buffer are released
                // and don't run again.
                TiledCaptureDone();
                Plugin.Log.LogInfo("[tiled] Unity's point light falloff copied (" + data[0].ToString("F3") + " at the light, " + data[128].ToString("F3") + " half way): every known point light is now lit in one pass.");
            });
        }

        private void TiledCaptureDone()
        {
            if (_capCam != null)
            {
                if (_tCaptureOn != null) _capCam.RemoveCommandBuffer(CameraEvent.BeforeLighting, _tCaptureOn);
                if (_tCaptureOff != null) _capCam.RemoveCommandBuffer(CameraEvent.AfterLighting, _tCaptureOff);
            }
            _capCam = null;
            _tCaptureOn?.Release(); _tCaptureOn = null;
            _tCaptureOff?.Release(); _tCaptureOff = null;
            _tCapture?.Release(); _tCapture = null;
            // Reset here as well, because removing the buffers may stop the one that clears the
            // flag from running.
            Shader.SetGlobalFloat(CapturingId, 0f);
        }

        private void TiledOff(bool keepCapture = false)
        {
            // When nothing tiled exists and the capture is either kept or absent, the only step is
            // to make sure the dummy is bound.
            if (_tPosBuf == null && (keepCapture || _tCapture == null))
            {
                if (_tDummy == null) EnsureTiledDummy();
                return;
            }
            // keepCapture leaves the falloff copy hooked, so it can finish while the tiled pass is
            // off.
            if (!keepCapture) TiledCaptureDone();
            if (_tCam != null && _tCb != null) _tCam.RemoveCommandBuffer(CameraEvent.AfterLighting, _tCb);
            _tCb?.Release(); _tCb = null;
            _tPosBuf?.Release(); _tPosBuf = null;
            _tColorBuf?.Release(); _tColorBuf = null;
            _tRectBuf?.Release(); _tRectBuf = null;
            _tTileBuf?.Release(); _tTileBuf = null;
            _tTilesX = _tTilesY = 0;
            _tChecked = false; _tCheckAt = -1f;
            if (_tMat != null) Destroy(_tMat);
            _tMat = null;
            // depthTextureMode is the camera's own: take back only the bit the mod added.
            if (_tCam != null && _tAddedDepth) _tCam.depthTextureMode &= ~DepthTextureMode.Depth;
            _tAddedDepth = false;
            _tCam = null;
            _tCount = 0;
            // Rebinds the dummy and a zero count so the shader never reads a released buffer.
            EnsureTiledDummy();
        }

        /// <summary>The buffer the point-light shader reads at zero count when tiling is off, so it always has
        /// something bound.</summary>
        private void EnsureTiledDummy()
        {
            if (_tDummy == null) _tDummy = new ComputeBuffer(1, 16);
            Shader.SetGlobalBuffer(TiledPosId, _tDummy);
            Shader.SetGlobalFloat(TiledCountId, 0f);
        }

        private void TiledRelease()
        {
            // Full teardown, including the dummy and the lookup texture; afterwards _tHaveLut is
            // false.
            TiledOff();
            _tDummy?.Release(); _tDummy = null;
            if (_tLut != null) Destroy(_tLut);
            _tLut = null;
            _tHaveLut = false;
        }

        // ------------------------------------------------------------------ shadow map pool

        private int TierRes(int tier) { return Mathf.Max(1, _resolution >> tier); }
        /// <summary>Bytes one cube in this tier uses: six faces at two bytes a pixel.</summary>
        private long CubeBytes(int tier)
        {
            // For a tier of 512 px this is 6 × 512 × 512 × 2 = 3,145,728 bytes, or 3 MB. Each tier
            // down halves the edge and so costs a quarter as much.
            long r = TierRes(tier);
            return 6L * r * r * 2;
        }

        private bool WantTiered()
        {
            // Once _tiersFailed is set, this stays false. Tiered pools are used only when the
            // lighting shader declares _WireTieredShader.
            return !_tiersFailed && LightingShader != null && LightingShader.FindPropertyIndex("_WireTieredShader") >= 0;
        }

        private bool SetUpTiers(long budget)
        {
            ReleaseTiers();
            _poolBudget = budget;
            for (int t = 0; t < TierCount; t++)
            {
                _poolUsed[t].Clear();
                // force skips the budget and takes the headroom growth, so each tier starts with
                // max(1, 0 + 4) = 4 cubes. One failed texture returns false at once.
                if (!GrowPool(t, 1, true)) return false;
            }
            // -1 in both arrays means the slot has no map.
            for (int i = 0; i < MaxSlots; i++) { _mapTier[i] = -1f; _mapCube[i] = -1f; }
            Shader.SetGlobalVector(TierResId, new Vector4(TierRes(0), TierRes(1), TierRes(2), TierRes(3)));
            Shader.SetGlobalFloat(TieredId, 1f);
            MakeOnePassFaces();
            Plugin.Log.LogInfo("Shadow maps sized by screen: " + TierRes(0) + "/" + TierRes(1) + "/" + TierRes(2) + "/" + TierRes(3) + " px, up to " + (_poolBudget >> 20) + " MB for them.");
            return true;
        }

        private void ReleaseTiers()
        {
            // Faces and kept cubes refer into the pools, so they are released before the pool
            // textures are destroyed.
            ReleaseOnePassFaces();
            DropAllKept();
            for (int t = 0; t < TierCount; t++)
            {
                if (_pool[t] != null) { _pool[t].Release(); Destroy(_pool[t]); _pool[t] = null; }
                _poolUsed[t].Clear();
            }
            for (int i = 0; i < MaxSlots; i++) { _mapTier[i] = -1f; _mapCube[i] = -1f; }
            Shader.SetGlobalFloat(TieredId, 0f);
        }

        private long PoolBytes()
        {
            long b = 0;
            // Counts every cube a pool holds, free or not, since each _poolUsed list is as long as
            // its pool.
            for (int t = 0; t < TierCount; t++) b += _poolUsed[t].Count * CubeBytes(t);
            return b;
        }

        /// <summary>Grows a tier's pool to at least <paramref name="cubes"/> cubes, copying its faces across. False
        /// if the budget doesn't allow it or the texture can't be created.</summary>
        private bool GrowPool(int tier, int cubes, bool force = false)
        {
            int old = _poolUsed[tier].Count;
            if (cubes <= old) return true;
            // Unless forced, the budget is recomputed from the memory now held: MapBudget of fixed
            // plus pool bytes, less the fixed part, never below zero.
            if (!force) _poolBudget = Math.Max(0L, MapBudget(_heldFixed + PoolBytes()) - _heldFixed);
            // Refuses when even the exact request would not fit.
            if (!force && PoolBytes() + (cubes - old) * CubeBytes(tier) > _poolBudget) return false;
            // Then tries headroom of a quarter, at least 4 cubes. With 20 cubes and 21 asked,
            // grown is max(21, 20 + 5) = 25, taken only if that also fits, else exactly 21.
            int grown = Mathf.Max(cubes, old + Mathf.Max(4, old / 4));
            if (force || PoolBytes() + (grown - old) * CubeBytes(tier) <= _poolBudget) cubes = grown;

            int res = TierRes(tier);
            var next = new RenderTexture(res, res, 16, RenderTextureFormat.Shadowmap) { dimension = TextureDimension.CubeArray, volumeDepth = 6 * cubes, useMipMap = false, filterMode = FilterMode.Bilinear, name = "WireShadowPool" + res };
            // On failure the old pool is untouched and stays bound.
            if (!next.Create()) { next.Release(); Destroy(next); return false; }
            var old_rt = _pool[tier];
            if (old_rt != null)
            {
                // Only used cubes are copied, at layer c × 6 + f for face f, so every cube keeps
                // its index and no stored index changes.
                for (int c = 0; c < old; c++) if (_poolUsed[tier][c])
                        for (int f = 0; f < 6; f++) Graphics.CopyTexture(old_rt, c * 6 + f, 0, next, c * 6 + f, 0);
                old_rt.Release();
                Destroy(old_rt);
            }
            _pool[tier] = next;
            while (_poolUsed[tier].Count < cubes) _poolUsed[tier].Add(false);
            // Rebinding is needed because the shader still points at the destroyed texture.
            Shader.SetGlobalTexture(TierIds[tier], next);
            Plugin.Note("[tiers] " + res + " px pool: " + cubes + " cubes, all pools " + (PoolBytes() >> 20) + " MB");
            return true;
        }

        /// <summary>Sizes the pools for the lamps this frame already knows it has to draw, before any of them are asked.</summary>
        private void SizePoolsForWaiting()
        {
            Array.Clear(_waiting, 0, TierCount);
            foreach (Tracked t in _slots)
                if (t != null && t.Light != null && t.Dirty && t.RenderCube < 0) _waiting[Mathf.Clamp(t.WantTier, 0, 3)]++;
            for (int t = 0; t < TierCount; t++)
            {
                if (_waiting[t] == 0) continue;
                int inUse = 0;
                foreach (bool u in _poolUsed[t]) if (u) inUse++;
                int need = inUse + _waiting[t];
                // Growth may be refused. The result is ignored, and StartTierRender later falls
                // back to kept cubes or smaller tiers.
                if (need > _poolUsed[t].Count) GrowPool(t, need);
            }
        }

        /// <summary>Repacks every pool to just its cubes in use once no lamp holds a spare (or an in-flight) one,
        /// and points the faces at the new slots. Runs a few times, not per lamp: it burns GPU time copying.</summary>
        private void CompactPools()
        {
            // Any lamp with a face, a render cube, a pending redraw or a promotion may hold a cube
            // index that remapping would leave pointing at the wrong cube, so nothing is packed
            // then.
            foreach (Tracked t in _slots) if (t != null && (t.Face >= 0 || t.RenderCube >= 0 || t.Dirty || t.PromotionFrom != null || t.PromotionTo != null)) return;
            bool changed = false;
            for (int tier = 0; tier < TierCount; tier++)
            {
                var used = _poolUsed[tier];
                int old_count = used.Count, inuse = 0;
                foreach (bool u in used) if (u) inuse++;
                // Keeps an eighth spare, at least 2. With 40 cubes and 10 in use, keep is 12, and
                // 40 − 12 = 28 is at least max(1, 10), so the pool is packed. With 14 cubes, 14 −
                // 12 = 2 is below 3, so it is skipped.
                int keep = Mathf.Max(1, inuse + Mathf.Max(2, inuse / 8));
                if (old_count - keep < Mathf.Max(1, old_count / 4)) continue; // not worth another copy
                int res = TierRes(tier);
                var next = new RenderTexture(res, res, 16, RenderTextureFormat.Shadowmap) { dimension = TextureDimension.CubeArray, volumeDepth = 6 * keep, useMipMap = false, filterMode = FilterMode.Bilinear, name = "WireShadowPool" + res };
                if (!next.Create()) { next.Release(); Destroy(next); continue; }
                // remap maps each old index to a new one. Free cubes map to -1, and used cubes
                // keep their order, packed from 0.
                var remap = new int[old_count];
                int nc = 0;
                for (int c = 0; c < old_count; c++)
                {
                    remap[c] = -1;
                    if (!used[c]) continue;
                    for (int f = 0; f < 6; f++) Graphics.CopyTexture(_pool[tier], c * 6 + f, 0, next, nc * 6 + f, 0);
                    remap[c] = nc++;
                }
                _pool[tier].Release();
                Destroy(_pool[tier]);
                _pool[tier] = next;
                used.Clear();
                for (int c = 0; c < keep; c++) used.Add(c < inuse);
                Shader.SetGlobalTexture(TierIds[tier], next);
                // Slot maps and kept cubes are the stored indices remapped here. Any other holder
                // of a cube index would need the same remap.
                for (int i = 0; i < MaxSlots; i++) if ((int)_mapTier[i] == tier && _mapCube[i] >= 0f) _mapCube[i] = remap[(int)_mapCube[i]];
                foreach (Tracked t in _kept) if (t.KeptTier == tier && t.KeptCube >= 0) t.KeptCube = remap[t.KeptCube];
                changed = true;
                Plugin.Note("[tiers] " + res + " px pool: packed to " + keep + " cubes, all pools " + (PoolBytes() >> 20) + " MB");
            }
            // Uploaded once after all tiers, since the shader reads _mapCube.
            if (changed) UploadTierMaps();
        }

        private int AllocCube(int tier)
        {
            var used = _poolUsed[tier];
            // First a free cube is taken, then one reclaimed from a kept lamp, and only then is
            // the pool grown. Returns -1 when growth is refused.
            for (int c = 0; c < used.Count; c++) if (!used[c]) { used[c] = true; return c; }
            int from_keep = TakeKeptCube(tier);
            if (from_keep >= 0) return from_keep;
            int n = used.Count;
            if (!GrowPool(tier, n + 1)) return -1;
            // GrowPool has lengthened the list, so index n exists.
            used[n] = true;
            return n;
        }
        private void FreeCube(int tier, int cube)
        {
            // An out-of-range tier or cube is ignored.
            if (tier < 0 || tier >= TierCount || cube < 0 || cube >= _poolUsed[tier].Count) return;
            _poolUsed[tier][cube] = false;
        }

        /// <summary>The smallest pool that still gives a smooth shadow edge for the lamp's size on screen.</summary>
        private int WantTier(Tracked t, Camera cam)
        {
            if (cam == null || t.Light == null) return 0;
            float range = Range(t);
            float dist = Vector3.Distance(t.Light.transform.position, cam.transform.position);
            if (dist <= range) return 0;                                                           // filling the view from inside
            // Estimates the lamp's size on screen in pixels from its range, its distance beyond
            // that range and the vertical field of view.
            float circle = range * cam.pixelHeight / ((dist - range) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            // Take range 10, pixel height 1080, a 60° view and _resolution 1024. At distance 30,
            // circle ≈ 10800 / (20 × 0.577) ≈ 935, which keeps tier 0. At 110 it is about 187,
            // which 512 and 256 cover but 128 does not, giving tier 2.
            int tier = 0;
            while (tier < 3 && TierRes(tier + 1) >= circle) tier++;                                // half size still smooth at that area
            return tier;
        }

        private bool StartTierRender(Tracked t)
        {
            // Tries the wanted tier first, then each smaller one down to tier 3, so a lamp may be
            // drawn coarser than it wants instead of not at all.
            for (int tier = Mathf.Clamp(t.WantTier, 0, 3); tier < TierCount; tier++)
            {
                int cube = AllocCube(tier);
                if (cube < 0)
                {
                    // Marking oversized maps only helps later frames, because their cubes are
                    // freed when those redraws publish.
                    if (tier == t.WantTier) ShrinkOversized();
                    continue;
                }
                // RenderRange is at least 1. It becomes NativeCacheRange, whose inverse
                // UploadTierMaps uploads.
                t.RenderTier = tier; t.RenderCube = cube; t.RenderRange = Mathf.Max(1f, Range(t));
                return true;
            }
            return false;
        }

        /// <summary>Marks ready lamps whose map sits in a bigger tier than they want for a redraw, so their cubes
        /// can be handed back.</summary>
        private void ShrinkOversized()
        {
            // Picks only lamps at rest: ready, not already dirty, no face being drawn, with a map.
            // A tier index below WantTier means a larger map than wanted.
            foreach (Tracked t in _slots)
                if (t != null && t.Ready && !t.Dirty && t.Face < 0 && t.Slot >= 0 && _mapTier[t.Slot] >= 0f && (int)_mapTier[t.Slot] < t.WantTier)
                { t.Dirty = true; t.DirtyAt = Time.time; }
        }

        /// <summary>Makes the cube just rendered the slot's map, freeing the one it had before.</summary>
        private void PublishTierMap(Tracked t)
        {
            int slot = t.Slot;
            if (slot < 0 || t.RenderCube < 0) return;
            // The old cube is freed only now that the new one is rendered, so the slot keeps a map
            // to show in between.
            if (_mapTier[slot] >= 0f) FreeCube((int)_mapTier[slot], (int)_mapCube[slot]);
            _mapTier[slot] = t.RenderTier;
            _mapCube[slot] = t.RenderCube;
            t.NativeCacheRange = t.RenderRange;
            t.CacheCenter = t.Center;
            t.RenderCube = -1; // the map is no longer this render's: don't free it if this light is dropped now
        }

        private void DropTierRender(Tracked t)
        {
            if (t.RenderCube >= 0) FreeCube(t.RenderTier, t.RenderCube);
            t.RenderCube = -1;
        }
        private void FreeSlotMap(int sl)
        {
            if (sl < 0 || sl >= MaxSlots) return;
            if (_mapTier[sl] >= 0f) FreeCube((int)_mapTier[sl], (int)_mapCube[sl]);
            _mapTier[sl] = -1f; _mapCube[sl] = -1f;
        }
        private void UploadTierMaps()
        {
            for (int s = 0; s < MaxSlots; s++)
            {
                var t = s < _slots.Length ? _slots[s] : null;
                // A slot shows only when its lamp is ready, still has a light and has a tier set.
                // All other slots, including any past _slots' length, get inverse range 0.
                bool shows = t != null && t.Ready && t.Light != null && _mapTier[s] >= 0f;
                _nativeActive[s] = 0f;
                _nativeInvRanges[s] = shows ? 1f / t.NativeCacheRange : 0f;
            }
            Shader.SetGlobalFloatArray(MapTierId, _mapTier);
            Shader.SetGlobalFloatArray(MapCubeId, _mapCube);
            Shader.SetGlobalFloatArray(NativeActiveId, _nativeActive);
            Shader.SetGlobalFloatArray(NativeRangesId, _nativeInvRanges);
        }

        /// <summary>
        /// Lamps holding a spare cube, located by KeptTier and KeptCube. TakeKeptCube reclaims from
        /// them, and CompactPools remaps them.
        /// </summary>
        private readonly List<Tracked> _kept = new List<Tracked>();
        private readonly RenderTexture[] _tierRG = new RenderTexture[TierCount], _tierFlatRG = new RenderTexture[TierCount], _tierRipple = new RenderTexture[TierCount];
        private readonly double[] _receiverInverseWork = new double[32];
        private readonly float[] _dynActive = new float[MaxSlots];
        private readonly int[] _dynPhysical = new int[MaxSlots];
        private readonly int[] _dynNearOwners = new int[NearMax];
        private readonly int[] _dynFarOwners = new int[FarMax];
        private readonly float[] _dynPhysicalUniform = new float[MaxSlots];
        private readonly List<int> _movingDenied = new List<int>(8);
        private readonly float[] _farMovingDist = new float[MaxSlots];
        private readonly int[] _dynFacesLast = new int[MaxSlots];
        private readonly RectInt[] _dynRect = new RectInt[MaxSlots * 6];
        private readonly RectInt[] _nativeMovingTouched = new RectInt[MaxSlots * 6];
        /// <summary>
        /// Starts empty so that loops over it and length checks work before any lamps are assigned.
        /// </summary>
        private Tracked[] _slots = new Tracked[0];
        private readonly Vector4[] _slotData = new Vector4[MaxSlots];
        private readonly float[] _nativeActive = new float[MaxSlots], _nativeInvRanges = new float[MaxSlots];
        private readonly float[] _nativeMovingActive = new float[MaxSlots], _nativeMovingInvRanges = new float[MaxSlots];
        private readonly float[] _uploadedDynActive = new float[MaxSlots],
            _uploadedNativeMovingActive = new float[MaxSlots], _uploadedNativeMovingRanges = new float[MaxSlots];
        private readonly float[] _dynFaceMask = new float[MaxSlots], _uploadedDynFaceMask = new float[MaxSlots];
        private int _nearMovingCap = 32;
        private int _farMovingCap = 8;
        private int _fitKey = int.MinValue;
        private readonly int[] _pickupInvalidFaces = new int[MaxSlots];
        private readonly int[] _faceSlot = new int[MaxSlots * 6];
        private readonly List<int>[] _groupsBySlot = new List<int>[MaxSlots];
        private readonly int[] _faceLp = new int[MaxSlots * 6];
        private readonly int[] _faceStable = new int[MaxSlots * 6];
        private readonly RectInt[] _dynVolRect = new RectInt[MaxSlots * 6];
        private readonly int[] _faceHash = new int[MaxSlots * 6];
        private readonly Plane[] _lPlanes = new Plane[6];
        private readonly Vector4[] _lightNow = new Vector4[MaxSlots];
        /// <summary>
        /// Counts of lamps left out of the tiled pass, by reason, logged in index order by
        /// TiledCheckOnce.
        /// </summary>
        private readonly int[] _tWhy = new int[7];
        private int _tKernel = -1;
        /// <summary>
        /// 256 entries each, the size of the tiled compute buffers.
        /// </summary>
        private readonly Vector4[] _tPos = new Vector4[MaxTiled];
        private readonly Vector4[] _tColor = new Vector4[MaxTiled];
        private readonly Vector4[] _tRect = new Vector4[MaxTiled];
        /// <summary>
        /// Below zero means the one-time check is not yet scheduled.
        /// </summary>
        private float _tCheckAt = -1f;
        /// <summary>One pool texture per tier, each a cube array.</summary>
        private readonly RenderTexture[] _pool = new RenderTexture[TierCount];
        /// <summary>
        /// One flag per cube in the matching pool. GrowPool and CompactPools keep each list's
        /// length equal to its pool's cube count.
        /// </summary>
        private readonly List<bool>[] _poolUsed = { new List<bool>(), new List<bool>(), new List<bool>(), new List<bool>() };
        /// <summary>
        /// Per slot, the tier and cube of its published map, or -1 for none, held as floats for
        /// SetGlobalFloatArray.
        /// </summary>
        private readonly float[] _mapTier = new float[MaxSlots], _mapCube = new float[MaxSlots];
        /// <summary>
        /// Scratch counts per tier for SizePoolsForWaiting, cleared on each call.
        /// </summary>
        private readonly int[] _waiting = new int[TierCount];
    }
}
