/*
 * Gathers moving shadow casters near the camera, such as characters, loose items, a ghost, swings,
 * machines and stands, into groups and draws them into the faces of per-light distance cube maps.
 * GatherCasters fills the shared Casters list and the pooled Groups list through AddGroup,
 * AddCachedCasterGroup and AddStandGroup, and each group owns a contiguous range of Casters.
 * AddGroup and AddCachedCasterGroup drop groups that LitByAny finds outside every light, so
 * CollectGatherLights must fill GatherLights before gathering. With many groups,
 * BuildMovingGroupGrid buckets them into a 16 by 16 grid around the camera, and
 * MovingGroupCandidates returns a sorted subset of groups for one light. DrawMovingDirect then
 * records scissored draws into _frameCb, either once per face or once per object through a
 * geometry-shader pass, while optional benchmark counters collect between BeginBenchmarkSampling
 * and EndBenchmarkSampling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    /// Distance-shadow controller.
    ///
    /// MOVING casters are gathered every frame into groups. A coarse grid
    /// around the camera narrows the candidate groups for each light, while
    /// face testing, scissor and draw remain per object.
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Records one light's moving-caster redraw into _frameCb and always returns true. faces is
        /// a six-bit mask with bit f for cube face f, and slice selects the cube inside the array
        /// texture, so face f is written to layer slice*6+f. rectBase offsets this light's six
        /// entries in _dynRect, _dynVolRect and _nativeMovingTouched. A face whose bit is set in
        /// partialFaces is redrawn only around volatile casters, unless firstUse forces a
        /// whole-face redraw.
        /// </summary>
        private bool DrawMovingDirect(Tracked t, int slice, int faces, Vector3 lp, int rectBase, bool firstUse, int partialFaces)
        {
            // Both materials are created on first use and then kept; HideAndDontSave keeps them
            // out of the hierarchy and out of saved scenes.
            if (_distMaterial == null)
            {
                _distMaterial = new Material(DistanceShader);
                _distMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_combine == null)
            {
                _combine = new Material(CombineShader);
                _combine.hideFlags = HideFlags.HideAndDontSave;
            }
            bool nearSlot = t.Slot < _near;
            // In native-only mode every light shares _movScratch at slice 0; otherwise slots below
            // _near use _dynMaps and the rest use _farDynMaps.
            var dyn = _builtNativeOnly ? _movScratch : (nearSlot ? _dynMaps : _farDynMaps);
            if (_builtNativeOnly) slice = 0;

            // -2 means the geometry-shader pass has not been probed yet. The probe runs once per
            // process, because the field is static, and leaves the pass index or -1, which
            // FindPass also returns when the pass is missing.
            if (s_gsPass == -2)
            {
                s_gsPass = SystemInfo.supportsGeometryShaders
                    ? _distMaterial.FindPass("WIREGS") : -1;
                Plugin.Note("[moving] " + (s_gsPass >= 0
                    ? "one draw per object for all cube faces (geometry shader)"
                    : "one draw per object per cube face"));
            }
            bool gs = s_gsPass >= 0;
            // Per-call scratch state: GsMask and GsOrder build the geometry-shader face masks, and
            // LightCasters with LightCasterFaces list the casters this light can affect.
            GsMask.Clear();
            GsOrder.Clear();
            LightCasters.Clear();
            LightCasterFaces.Clear();
            // Each caster in this slot's groups keeps only the faces it reaches that were also
            // requested. Bit 64, which lies above the six face bits, marks casters from volatile
            // groups so that their pixels can be tracked apart.
            var gids = _groupsBySlot[t.Slot];
            for (int gi = 0; gi < gids.Count; gi++)
            {
                var grp = Groups[gids[gi]];
                for (int ci = grp.Start; ci < grp.Start + grp.Count; ci++)
                {
                    var c = Casters[ci];
                    int cfaces = c.Faces(lp) & faces;
                    if (cfaces == 0) continue;
                    LightCasters.Add(ci);
                    LightCasterFaces.Add(grp.Volatile ? cfaces | 64 : cfaces);
                }
            }

            float near = NearPlane(t);
            // proj feeds the GPU with y flipped for render-texture targets, while adj is the same
            // lens kept in plain clip space so ScreenRect can turn bounds into pixel rectangles.
            // Both flip x and y and keep the far plane at least 1.
            Matrix4x4 proj = GL.GetGPUProjectionMatrix(
                Matrix4x4.Scale(new Vector3(-1, -1, 1)) *
                Matrix4x4.Perspective(90f, 1f, near, Mathf.Max(1f, Range(t))), true);
            _frameCb.SetGlobalVector(CenterId, lp);
            var adj = Matrix4x4.Scale(new Vector3(-1, -1, 1)) *
                Matrix4x4.Perspective(90f, 1f, near, Mathf.Max(1f, Range(t)));
            int size = dyn.width;
            var trans = Matrix4x4.Translate(-lp);
            // vp moves the light to the origin and then turns it to face f.
            for (int f = 0; f < 6; f++)
            {
                if ((faces & (1 << f)) == 0) continue;
                var vp = FaceViewBasis[f] * trans;
                FaceRenderers.Clear();
                FaceRects.Clear();
                RectInt rect = default, exactCache = default;
                var faceProj = adj * vp;
                // rect becomes the union of every caster's pixel footprint on this face, and
                // exactCache the union of only the volatile ones. Casters whose footprint is empty
                // are left out of FaceRenderers.
                for (int ci = 0; ci < LightCasters.Count; ci++)
                {
                    if ((LightCasterFaces[ci] & (1 << f)) == 0) continue;
                    int c = LightCasters[ci];
                    var cas = Casters[c];
                    var r = ScreenRect(faceProj, cas.Bounds, size);
                    if (r.width <= 0 || r.height <= 0) continue;
                    FaceRenderers.Add(c);
                    FaceRects.Add(r);
                    rect = Union(rect, r);
                    if ((LightCasterFaces[ci] & 64) != 0) exactCache = Union(exactCache, r);
                }

                // This frame's volatile rectangle replaces the stored one, while oldVol keeps last
                // frame's value. A partial redraw can then cover both where volatile casters are
                // now and where they were.
                bool partial = !firstUse && (partialFaces & (1 << f)) != 0;
                var oldVol = _dynVolRect[rectBase + f];
                _dynVolRect[rectBase + f] = exactCache;
                if (partial)
                {
                    // _dynRect keeps growing with volatile areas here, so a later whole-face
                    // redraw also covers them.
                    var combined = Union(exactCache, oldVol);
                    _dynRect[rectBase+f] = Union(_dynRect[rectBase+f], exactCache);
                    if (combined.width <= 0)
                    {
                        _nativeMovingTouched[rectBase+f] = default;
                        continue;
                    }
                    // The rectangle is widened by its vertical mirror so that it covers both y
                    // conventions. For size 256 and rows 10 to 30, the mirror is rows 226 to 246,
                    // so the union spans rows 10 to 246.
                    combined = Union(combined, new RectInt(combined.x,
                        size - combined.yMax, combined.width, combined.height));
                    // This compacts FaceRenderers in place and keeps their order, so only casters
                    // whose footprint meets the redraw region are drawn.
                    int kept = 0;
                    for (int r = 0; r < FaceRenderers.Count; r++)
                    {
                        var rr = FaceRects[r];
                        if (rr.Overlaps(combined)) FaceRenderers[kept++] = FaceRenderers[r];
                    }
                    FaceRenderers.RemoveRange(kept, FaceRenderers.Count - kept);
                    rect = combined;
                }
                else
                {
                    // A whole-face redraw also covers the area drawn into this face last time, or
                    // the full face on first use, so the scissor reaches pixels from the earlier
                    // draw. The new footprint is stored for the next frame.
                    var lastTouch = firstUse ? new RectInt(0, 0, size, size)
                        : _dynRect[rectBase + f];
                    _dynRect[rectBase + f] = rect;
                    rect = Union(rect, lastTouch);
                }
                // The touched rectangle is reset first, so that a face which ends up empty leaves
                // no stale value.
                _nativeMovingTouched[rectBase+f] = default;
                if (rect.width <= 0) continue;
                // yMax: the combine triangle is gl-flipped
                rect = Union(rect, new RectInt(rect.x, size - rect.yMax, rect.width, rect.height));
                _nativeMovingTouched[rectBase+f] = rect;
                var vp2 = new Rect(rect.x, rect.y, rect.width, rect.height);
                // Mip 0 and depth slice slice*6+f of the cube array are bound, and the combine
                // pass then draws one three-vertex triangle clipped by the scissor before any
                // caster is drawn.
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(
                    dyn, 0, CubemapFace.Unknown, slice * 6 + f));
                _frameCb.EnableScissorRect(vp2);
                _frameCb.DrawProcedural(Matrix4x4.identity, _combine, 2,
                    MeshTopology.Triangles, 3);
                if (_benchSampling)
                {
                    if (partial) _benchPartialFaces++; else _benchFullFaces++;
                }
                // The geometry-shader path defers drawing: it keeps this face's matrix and ORs bit
                // f into a mask for each caster. GsOrder keeps casters in the order they were
                // first seen.
                if (gs)
                {
                    _frameCb.DisableScissorRect();
                    GsVP[f] = proj * vp;
                    foreach (int c in FaceRenderers)
                    {
                        int m;
                        if (!GsMask.TryGetValue(c, out m)) GsOrder.Add(c);
                        GsMask[c] = m | (1 << f);
                    }
                }
                else
                {
                    // The per-face path draws every submesh of each kept caster with pass 0 while
                    // the scissor is still on, and turns it off only afterwards.
                    _frameCb.SetViewProjectionMatrices(vp, proj);
                    if (_benchSampling) _benchDraws += FaceRenderers.Count;
                    foreach (int c in FaceRenderers)
                    {
                        var cas = Casters[c];
                        for (int s = 0; s < cas.Subs; s++)
                            _frameCb.DrawRenderer(cas.Renderer, _distMaterial, s, 0);
                    }
                    _frameCb.DisableScissorRect();
                }
            }
            // All cube slices are bound at once with depth slice -1. Each caster is drawn once per
            // submesh, and its face mask plus the slice base tell the pass which layers to emit
            // to.
            if (gs && GsOrder.Count > 0)
            {
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(
                    dyn, 0, CubemapFace.Unknown, -1));
                _frameCb.SetGlobalMatrixArray(FaceVPId, GsVP);
                _frameCb.SetGlobalFloat(SliceBaseId, slice * 6f);
                foreach (int c in GsOrder)
                {
                    var cas = Casters[c];
                    _frameCb.SetGlobalFloat(FaceMaskId, GsMask[c]);
                    for (int s = 0; s < cas.Subs; s++)
                        _frameCb.DrawRenderer(cas.Renderer, _distMaterial, s, s_gsPass);
                }
                if (_benchSampling) _benchDraws += GsOrder.Count;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds Casters and the active part of Groups from scratch each call. Group objects are
        /// reused, and only casters within 90 units of the camera (8100 squared) are kept. The kind
        /// codes are 1 for characters, 8 for items, 16 for the ghost, 2 for swings and 32 for
        /// stands.
        /// </summary>
        private void GatherCasters(Vector3 cam, System.Collections.Generic.List<Character> characters)
        {
            Casters.Clear(); _groupCount = 0;
            float distCut = 90f, distCut2 = distCut * distCut;
            foreach (var ch in characters)
            {
                // A character's renderers are looked up once, with SeeThrough ones filtered out,
                // and cached per character. Its group sits one unit above the character's position
                // with radius 1.2, and its hash is the frame count, which makes it volatile every
                // frame.
                if (ch == null || (ch.transform.position - cam).sqrMagnitude > distCut2) continue;
                Renderer[] rs;
                if (!CharacterRenderers.TryGetValue(ch, out rs) || rs == null)
                    CharacterRenderers[ch] = rs = Array.FindAll(
                        ch.GetComponentsInChildren<Renderer>(true), r => !SeeThrough(r));
                AddGroup(ch.transform.position + Vector3.up, 1.2f, Time.frameCount,
                         true, rs, true, 1);
            }
            foreach (var it in Items)
            {
                if (it == null || !it.isActiveAndEnabled) continue;
                var tr = it.transform; var pos = tr.position;
                if ((pos - cam).sqrMagnitude > distCut2) continue;
                var d = GetDrop(it, pos);
                // Mounted drops are skipped. Unplaced pieces are placed first, and anything placed
                // after that is skipped as well.
                if (d.Mounted) continue;
                if (!d.Placed && it.IsPiece())
                    PlaceDrop(d);
                if (d.Placed) continue;
                // An item counts as moving when it has shifted by more than 0.02 units, since
                // 0.0004 is that distance squared, or turned by more than half a degree since the
                // last gather. An awake rigidbody also keeps it animated.
                bool moving = (pos - d.CurrentPosition).sqrMagnitude > 0.0004f
                    || Quaternion.Angle(tr.rotation, d.CurrentRotation) > 0.5f;
                bool anim = (d.Body != null && !d.Body.IsSleeping()) || moving;
                // Motion resets the settle timer and drops any cached geometry. After ItemSettle
                // seconds at rest the drop becomes stable and records its resting pose.
                if (anim) { d.LastMotion = Time.time; d.Stable = false; d.CachedGeometry = null; }
                else if (!d.Stable && Time.time - d.LastMotion >= ItemSettle) { d.Stable = true; d.StaticPosition = pos; d.StaticRotation = tr.rotation; }
                d.Handoff = false;
                d.CurrentPosition = pos; d.CurrentRotation = tr.rotation;
                // Cached geometry is rebuilt when a stable, cacheable drop has none or its
                // position, rotation, scale or renderer visibility differs from what the cache
                // captured.
                if (d.Stable && d.CanCacheGeometry && (d.CachedGeometry == null || d.GeometryPosition != pos || d.GeometryRotation != tr.rotation || d.GeometryScale != tr.lossyScale || d.GeometryVisibility != DropGeometryVisibility(d.Renderers)))
                    CacheDropGeometry(d, tr, pos);
                // A stable drop reuses its cached casters and their stored hash. Otherwise its
                // renderers are read fresh, with a hash built from its position in 0.005-unit
                // steps and its angles in half-degree steps.
                if (d.Stable && d.CachedGeometry != null)
                    AddCachedCasterGroup(pos, ItemRadius, d.GeometryHash, d.CachedGeometry, 8);
                else
                    AddGroup(pos, ItemRadius, Quantize(pos, 200f) * 7 + Quantize(tr.eulerAngles, 2f), false, d.Renderers, false, 8);
            }
            // Swing groups, like characters, use the frame count as hash and are therefore
            // volatile.
            if (_ghostActive) AddGroup(_ghostCenter, _ghostRadius, _ghostHash, false, _ghostRenderers, true, 16);
            foreach (var s in Swings)
                AddGroup(s.Center, s.Radius, Time.frameCount, false, s.Renderers, false, 2);
            AddMachineGroups(cam, distCut);
            foreach (var m in PendingStands)
            {
                // A stand is added only when it has been handed off, is active, has geometry and
                // lies within 90 units plus its own radius of the camera.
                if (!m.Handoff || m.Stand == null || !m.Stand.gameObject.activeInHierarchy || m.Geometry == null || m.Geometry.Length == 0 || (m.Center - cam).sqrMagnitude >= (distCut+m.Radius) * (distCut+m.Radius)) continue;
                AddStandGroup(m);
            }
        }
        /// <summary>
        /// Copies a stand's prebuilt casters that are currently enabled and active, and sets Owner
        /// to the stand and Hash to its Version. Unlike AddGroup, it adds the group without a
        /// LitByAny test.
        /// </summary>
        private void AddStandGroup(StandCaster s)
        {
            int s0 = Casters.Count;
            foreach (var c in s.Geometry)
                if (c.Renderer != null && c.Renderer.enabled && c.Renderer.gameObject.activeInHierarchy)
                    Casters.Add(c);
            if (Casters.Count == s0) return;
            // The Groups list grows only when every pooled entry is already in use.
            if (_groupCount == Groups.Count) Groups.Add(new Group());
            var g = Groups[_groupCount++]; g.Center = s.Center; g.Radius = s.Radius;
            g.Hash = s.Version; g.Character = false; g.Volatile = false; g.Kind = 32; g.Owner = s.Stand;
            g.Start = s0; g.Count = Casters.Count - s0;
        }
        /// <summary>
        /// Fills GatherLights with a position and range, stored in w, for each ready, active,
        /// non-Tiny light below UltraStart whose range cube touches Frustum. farMovingCut is
        /// compared with a squared distance, and it drops only far slots at or above _near.
        /// </summary>
        private void CollectGatherLights(Vector3 cam, float farMovingCut)
        {
            GatherLights.Clear();
            for (int slot = 0; slot < _slots.Length; slot++)
            {
                var t = _slots[slot];
                if (t == null || !t.Ready || t.Light == null || !t.Light.isActiveAndEnabled || t.Tiny ||
                    slot >= UltraStart || (slot >= _near && (t.Center - cam).sqrMagnitude > farMovingCut)) continue;
                Vector3 lightPos = t.FakeFlame ? t.Center : t.Light.transform.position;
                float range = Range(t);
                if (!GeometryUtility.TestPlanesAABB(Frustum, new Bounds(lightPos, Vector3.one * (range * 2f)))) continue;
                GatherLights.Add(new Vector4(lightPos.x, lightPos.y, lightPos.z, range));
            }
        }
        /// <summary>
        /// Performs a sphere-against-sphere test on the group's sphere and each light's range. A
        /// light at the origin with range 10 and a group of radius 1.2 at distance 11 gives 121
        /// against 11.2 squared, which is 125.44, so the group counts as lit.
        /// </summary>
        private static bool LitByAny(Vector3 c, float radius)
        {
            for (int i = 0; i < GatherLights.Count; i++)
            {
                var l = GatherLights[i]; float r = l.w + radius;
                float dx = c.x - l.x, dy = c.y - l.y, dz = c.z - l.z;
                if (dx * dx + dy * dy + dz * dz <= r * r) return true;
            }
            return false;
        }
        /// <summary>
        /// Appends the usable renderers as one contiguous caster range and records it as a group.
        /// Nothing is recorded when the group is unlit or no renderer qualifies. checkCasting also
        /// drops renderers whose shadow casting is off.
        /// </summary>
        private void AddGroup(Vector3 center, float radius, int hash, bool character,
                              Renderer[] rs, bool checkCasting, int kind = 0)
        {
            if (!LitByAny(center, radius)) return;
            int s = Casters.Count;
            foreach (var r in rs)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (checkCasting && r.shadowCastingMode == ShadowCastingMode.Off) continue;
                int subs;
                if (!SubCounts.TryGetValue(r, out subs))
                {
                    // The submesh cache is emptied wholesale once it holds more than 8192
                    // renderers, which bounds its size. Counts come from a skinned renderer's
                    // shared mesh, then from a MeshFilter, and otherwise default to 1.
                    if (SubCounts.Count > 8192) SubCounts.Clear();
                    var sk = r as SkinnedMeshRenderer;
                    subs = (sk != null && sk.sharedMesh != null) ? sk.sharedMesh.subMeshCount
                        : ((r.GetComponent<MeshFilter>() is var mf && mf != null && mf.sharedMesh != null)
                            ? mf.sharedMesh.subMeshCount : 1);
                    SubCounts[r] = subs;
                }
                var b = r.bounds;  // conservative even for skinned; re-read next tick
                Casters.Add(new Caster { Renderer = r, Bounds = b, Radius = b.extents.magnitude, Subs = subs });
            }
            if (Casters.Count == s) return;
            if (_groupCount == Groups.Count) Groups.Add(new Group());
            var g = Groups[_groupCount++];
            g.Center = center; g.Radius = radius; g.Hash = hash;
            // Volatile is derived only from the hash matching the current frame count.
            g.Character = character; g.Volatile = hash == Time.frameCount;
            g.Kind = kind; g.Owner = null;
            g.Start = s; g.Count = Casters.Count - s;
        }
        /// <summary>
        /// Only width decides emptiness. For example, (0,0,10,10) with (5,5,10,10) gives
        /// (0,0,15,15).
        /// </summary>
        private static RectInt Union(RectInt a, RectInt b)
        {
            if (a.width <= 0) return b;
            if (b.width <= 0) return a;
            int x = Mathf.Min(a.x, b.x), y = Mathf.Min(a.y, b.y);
            return new RectInt(x, y, Mathf.Max(a.xMax, b.xMax) - x, Mathf.Max(a.yMax, b.yMax) - y);
        }
        /// <summary>
        /// Projects the eight corners of the bounds and returns their padded pixel footprint on a
        /// size-by-size face. It returns nothing when every corner is behind the eye, and the whole
        /// face when only some are, since the projected extent is then unreliable.
        /// </summary>
        private static RectInt ScreenRect(Matrix4x4 vp, Bounds b, int size)
        {
            float minX = 1, minY = 1, maxX = -1, maxY = -1; bool any = false, behind = false;
            var c = b.center; var e = b.extents;
            for (int i = 0; i < 8; i++)
            {
                var p = vp * new Vector4(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z), 1f);
                if (p.w <= 0.01f) { behind = true; continue; }
                any = true;
                float x = p.x / p.w, y = p.y / p.w; minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x); minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
            }
            if (!any) return default;
            if (behind) return new RectInt(0, 0, size, size);
            // Padding is at least 4 pixels. For size 512 it is 512/128+2, which is 6, so NDC x
            // from -0.5 to 0.5 maps to pixels 122 to 390.
            int m = Mathf.Max(4, size / 128 + 2);
            int x0 = Mathf.Clamp(Mathf.FloorToInt((minX * .5f + .5f) * size) - m, 0, size), y0 = Mathf.Clamp(Mathf.FloorToInt((minY * .5f + .5f) * size) - m, 0, size);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX * .5f + .5f) * size) + m, 0, size), y1 = Mathf.Clamp(Mathf.CeilToInt((maxY * .5f + .5f) * size) + m, 0, size);
            return x1 <= x0 || y1 <= y0 ? default : new RectInt(x0, y0, x1 - x0, y1 - y0);
        }
        /// <summary>
        /// Hashes rounded coordinates by multiplying each axis with a large constant and XORing the
        /// results, and overflow wraps under C#'s default unchecked arithmetic. With scale 200 the
        /// steps are 0.005 units.
        /// </summary>
        private static int Quantize(Vector3 v, float scale)
        {
            return Mathf.RoundToInt(v.x * scale) * 73856093
                ^ Mathf.RoundToInt(v.y * scale) * 19349663
                ^ Mathf.RoundToInt(v.z * scale) * 83492791;
        }
        /// <summary>
        /// Switches sampling on and zeroes every benchmark counter.
        /// </summary>
        internal static void BeginBenchmarkSampling()
        {
            _benchSampling = true; _benchGatherTicks = _benchHashTicks = 0; _benchFaces = _benchCandidates = _benchGroups = _benchSamples = 0;
            _benchStandFaces = _benchGhostFaces = _benchDropFaces = _benchMachineFaces = _benchSwingFaces = _benchCharacterFaces = 0;
            _benchPickupFaces = _benchMovingLightFaces = _benchNewFaces = _benchChangedHashFaces = 0;
            _benchCoarseExtraFaceLinks = _benchPreciseAddedFaceLinks = 0;
            _benchDraws = _benchFullFaces = _benchPartialFaces = 0;
        }

        /// <summary>
        /// Tick totals become milliseconds per sample, and n is at least 1 so that no division by
        /// zero occurs. For example, 20000 ticks at a 10 MHz frequency over 10 samples gives 0.2
        /// ms. The per-kind face counts are reported as totals, not averages.
        /// </summary>
        internal static string EndBenchmarkSampling()
        {
            _benchSampling = false;
            double toMs = 1000.0 / Stopwatch.Frequency;
            int n = Math.Max(1, _benchSamples);
            var inst = Instance;
            int nearCap = inst != null ? inst._dynNearCapacity : 0;
            int farCap = inst != null ? inst._dynFarCapacity : 0;
            return "CPU gather " + (_benchGatherTicks * toMs / n).ToString("F3")
                + "ms/frame, face grouping " + (_benchHashTicks * toMs / n).ToString("F3")
                + "ms/frame, groups " + (_benchGroups / (double)n).ToString("F1")
                + ", updated cubes " + (_benchCandidates / (double)n).ToString("F2")
                + ", dirty faces planned " + (_benchFaces / (double)n).ToString("F2")
                + "/frame; dirty face overlaps character/swing/machine/drop/ghost/stand "
                + _benchCharacterFaces + "/" + _benchSwingFaces + "/" + _benchMachineFaces + "/" + _benchDropFaces + "/" + _benchGhostFaces + "/" + _benchStandFaces
                + "; hash/new/light/pickup face triggers " + _benchChangedHashFaces + "/" + _benchNewFaces + "/" + _benchMovingLightFaces + "/" + _benchPickupFaces
                + "; group-face links avoided/added vs coarse " + _benchCoarseExtraFaceLinks + "/" + _benchPreciseAddedFaceLinks
                + "; sparse capacities near/far " + nearCap + "/" + farCap
                + "; faces redrawn in part/whole " + _benchPartialFaces + "/" + _benchFullFaces
                + ", caster draws " + (_benchDraws / (double)n).ToString("F1") + "/frame";
        }

        /// <summary>
        /// Does nothing with 64 or fewer groups. Otherwise only previously filled cells are
        /// cleared. Groups are binned by centre into 16 by 16 cells on x and z around the camera,
        /// and groups outside the grid go to an overflow list. The largest group radius is kept so
        /// queries can widen by it.
        /// </summary>
        private static void BuildMovingGroupGrid(Vector3 cameraPosition)
        {
            if (_groupCount <= 64) return;
            foreach (int cell in MovingGridTouched) MovingGrid[cell].Clear();
            MovingGridTouched.Clear(); MovingGridOverflow.Clear();
            MovingGridX = cameraPosition.x - MovingGridHalf;
            MovingGridZ = cameraPosition.z - MovingGridHalf;
            MovingGridMaxRadius = 0f;
            for (int index = 0; index < _groupCount; index++)
            {
                var group = Groups[index];
                MovingGridMaxRadius = Mathf.Max(MovingGridMaxRadius, group.Radius);
                int x = Mathf.FloorToInt((group.Center.x - MovingGridX)/MovingGridSize);
                int z = Mathf.FloorToInt((group.Center.z - MovingGridZ)/MovingGridSize);
                if (x < 0 || x >= 16 || z < 0 || z >= 16)
                { MovingGridOverflow.Add(index); continue; }
                int cell = z*16 + x; var list = MovingGrid[cell];
                if (list == null) MovingGrid[cell] = list = new List<int>(8);
                if (list.Count == 0) MovingGridTouched.Add(cell);
                list.Add(index);
            }
        }

        private static List<int> MovingGroupCandidates(Vector3 lightPosition, float range)
        {
            // The query box covers the light's range plus the largest group radius. The cell count
            // is taken as long so a huge range cannot overflow, and the count is checked before
            // clamping to the grid.
            float maximumDistance = range + MovingGridMaxRadius;
            int minX = Mathf.FloorToInt((lightPosition.x-maximumDistance-MovingGridX)/MovingGridSize);
            int maxX = Mathf.FloorToInt((lightPosition.x+maximumDistance-MovingGridX)/MovingGridSize);
            int minZ = Mathf.FloorToInt((lightPosition.z-maximumDistance-MovingGridZ)/MovingGridSize);
            int maxZ = Mathf.FloorToInt((lightPosition.z+maximumDistance-MovingGridZ)/MovingGridSize);
            // Large anchors overlap many cells. If their union is most of the
            // map, fall back once to the exact direct subset.
            if ((long)(maxX-minX+1)*(maxZ-minZ+1) >= 256) return null;
            MovingGridQuery.Clear();
            minX=Mathf.Max(0,minX); maxX=Mathf.Min(15,maxX);
            minZ=Mathf.Max(0,minZ); maxZ=Mathf.Min(15,maxZ);
            for (int z=minZ; z<=maxZ; z++)
                for (int x=minX; x<=maxX; x++)
                {
                    var cell = MovingGrid[z*16+x];
                    if (cell != null) MovingGridQuery.AddRange(cell);
                }
            // Overflow groups join every query. The result is null when it would still hold three
            // quarters or more of all groups. Each group sits in only one cell or in overflow, so
            // sorting restores group order without creating duplicates.
            MovingGridQuery.AddRange(MovingGridOverflow);
            if (MovingGridQuery.Count >= _groupCount*3/4) return null;
            MovingGridQuery.Sort();
            return MovingGridQuery;
        }

        /// <summary>
        /// Builds an order-sensitive hash with one bit per renderer. Two renderers that are visible
        /// then hidden give 17*31+1, which is 528, then 528*31, which is 16368.
        /// </summary>
        private static int DropGeometryVisibility(Renderer[] renderers)
        {
            int hash = 17;
            foreach (var renderer in renderers)
                hash = hash*31 + ((renderer!=null && renderer.enabled && renderer.gameObject.activeInHierarchy) ? 1 : 0);
            return hash;
        }

        /// <summary>
        /// Snapshots one caster per renderer together with its current bounds. A null renderer
        /// abandons the cache. Submesh counts here come only from MeshFilter but share the
        /// SubCounts cache with AddGroup.
        /// </summary>
        private static void CacheDropGeometry(DropCaster d, Transform tr, Vector3 pos)
        {
            var geometry = new Caster[d.Renderers.Length];
            for (int i = 0; i < geometry.Length; i++)
            {
                var r = d.Renderers[i];
                if (r == null) { d.CachedGeometry = null; return; }
                int subs;
                if (!SubCounts.TryGetValue(r, out subs))
                {
                    if (SubCounts.Count > 8192) SubCounts.Clear();
                    var mf = r.GetComponent<MeshFilter>();
                    subs = (mf != null && mf.sharedMesh != null) ? mf.sharedMesh.subMeshCount : 1;
                    SubCounts[r] = subs;
                }
                var b = r.bounds;
                geometry[i] = new Caster { Renderer = r, Bounds = b, Radius = b.extents.magnitude, Subs = subs };
            }
            d.CachedGeometry = geometry; d.GeometryPosition = pos; d.GeometryRotation = tr.rotation; d.GeometryScale = tr.lossyScale; d.GeometryVisibility = DropGeometryVisibility(d.Renderers);
            // By precedence this is (position hash * 7 + angle hash) XOR visibility, so a
            // visibility change alone also changes the group hash.
            d.GeometryHash = Quantize(pos, 200f) * 7 + Quantize(tr.eulerAngles, 2f) ^ d.GeometryVisibility;
        }

        /// <summary>
        /// Behaves like AddGroup but copies already-built casters, keeping only renderers that are
        /// enabled and active right now, without checking shadow casting mode.
        /// </summary>
        private static void AddCachedCasterGroup(Vector3 center, float radius, int hash, Caster[] geometry, int kind = 0)
        {
            if (!LitByAny(center, radius)) return;
            int start = Casters.Count;
            foreach (var caster in geometry)
                if (caster.Renderer != null && caster.Renderer.enabled && caster.Renderer.gameObject.activeInHierarchy)
                    Casters.Add(caster);
            if (Casters.Count == start) return;
            if (_groupCount == Groups.Count) Groups.Add(new Group());
            var group = Groups[_groupCount++];
            group.Center = center; group.Radius = radius; group.Hash = hash;
            group.Character = false; group.Volatile = hash == Time.frameCount;
            group.Kind = kind; group.Owner = null; group.Start = start; group.Count = Casters.Count - start;
        }
        /// <summary>
        /// Characters reach exactly the light range, since range*8/8 equals range. Other groups
        /// also add their own radius, and the test uses squared distances.
        /// </summary>
        private static bool Within(Group g, Vector3 lp, float range)
        {
            float reach = g.Character ? range * 8f / 8f : range + g.Radius;
            return (g.Center - lp).sqrMagnitude <= reach * reach;
        }
        /// <summary>
        /// Shares below 0.5 give 1, below 0.7 give 2, and below 0.85 give 3, so 0.6 gives 2 and 0.9
        /// gives 4.
        /// </summary>
        private static int FaintEvery(float share) =>
            share < 0.5f ? 1 : share < 0.7f ? 2 : share < 0.85f ? 3 : 4;
        /// <summary>
        /// Returns bits 1 and 2 for +X and -X, 4 and 8 for Y, and 16 and 32 for Z, for a sphere at
        /// offset d from the cube centre. For d = (5,1,0) and radius 1, only +X passes, because 1 +
        /// 1.4143 falls short of 5 for +Y, so the result is 1.
        /// </summary>
        private static int FacesFor(Vector3 d, float radius)
        {
            // A face is included when the sphere can reach into its
            // 90-degree frustum.
            float ax = d.x, ay = d.y, az = d.z;
            float absX = Mathf.Abs(ax), absY = Mathf.Abs(ay), absZ = Mathf.Abs(az);
            float other1 = Mathf.Max(absY, absZ), other2 = Mathf.Max(absZ, absX), other3 = Mathf.Max(absX, absY);
            // halfSpan is close to the square root of 2, and widens the radius toward the
            // 45-degree edge of each face's frustum.
            const float halfSpan = 1.4143f;
            float cornerReach = radius * halfSpan;
            int faces = 0;
            if (ax + radius > 0f && ax + cornerReach >= other1) faces |= 1;
            if (ax - radius < 0f && -ax + cornerReach >= other1) faces |= 2;
            if (ay + radius > 0f && ay + cornerReach >= other2) faces |= 4;
            if (ay - radius < 0f && -ay + cornerReach >= other2) faces |= 8;
            if (az + radius > 0f && az + cornerReach >= other3) faces |= 16;
            if (az - radius < 0f && -az + cornerReach >= other3) faces |= 32;
            return faces;
        }

        /// <summary>
        /// No new coroutine is started while _rendering is set.
        /// </summary>
        private void WakeRenders()
        {
            if (!_rendering) StartCoroutine(RenderDirty());
        }
    }
}
