/*
 * Renders point-light shadow cubemap faces a few at a time and decides which light gets the next
 * face. Each frame the RenderDirty coroutine picks one light, and each face is drawn through
 * RenderFace, DrawFace or RenderDoorFace. DrawMovingDirect redraws only the changed rectangle of
 * each face into the moving scratch texture, using per-face rects kept across frames. While the
 * world loads, after a teleport or just after spawning, Loading lets more faces run per frame and
 * FinishAllNow renders whole maps at once. The lit-particle and facing code swaps weather particle
 * shaders or material values, records each change, and undoes it when the setting turns off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Collects the light's casters whose face mask meets the requested faces, then for each
        /// requested face works out the pixel rect that needs redrawing, records it in the per-face
        /// rect arrays (indexed rectBase + f), and queues the draws on _frameCb. Always returns
        /// true.
        /// </summary>
        private bool DrawMovingDirect(Tracked t, int faces, Vector3 lp, int rectBase,
            bool firstUse, int partialFaces)
        {
            // Both materials are created on first use and hidden from the scene, so they live
            // until released elsewhere.
            if (_distMaterial == null) { _distMaterial = new Material(DistanceShader); _distMaterial.hideFlags = HideFlags.HideAndDontSave; }
            if (_combine == null) { _combine = new Material(CombineShader); _combine.hideFlags = HideFlags.HideAndDontSave; }
            RenderTexture scratch = _movScratch;
            LightCasters.Clear();
            LightCasterFaces.Clear();
            List<int> slotGroups = _groupsBySlot[t.Slot];
            for (int gi = 0; gi < slotGroups.Count; gi++)
            {
                Group g = Groups[slotGroups[gi]];
                for (int idx = g.Start; idx < g.Start + g.Count; idx++)
                {
                    Caster c = Casters[idx];
                    // Faces use bits 0 to 5; bit 6 (64) is free to tag casters from volatile
                    // groups without changing any face test.
                    int mask = c.Faces(lp) & faces;
                    if (mask == 0) continue;
                    LightCasters.Add(idx);
                    LightCasterFaces.Add(g.Volatile ? mask | VolatileBit : mask);
                }
            }

            float near = NearPlane(t);
            // The GPU-ready projection used to draw. It has the same X/Y flip and 90 degree square
            // frustum as proj below, with the far plane kept at least 1.
            Matrix4x4 gpuProj = GL.GetGPUProjectionMatrix(
                Matrix4x4.Scale(new Vector3(-1f, -1f, 1f)) *
                Matrix4x4.Perspective(90f, 1f, near, Mathf.Max(1f, Range(t))), true);
            _frameCb.SetGlobalVector(CenterId, lp);
            // CPU-side projection used only to project caster bounds to pixel rects on this face.
            Matrix4x4 proj = Matrix4x4.Scale(new Vector3(-1f, -1f, 1f)) *
                             Matrix4x4.Perspective(90f, 1f, near, Mathf.Max(1f, Range(t)));
            int size = scratch.width;
            Matrix4x4 toOrigin = Matrix4x4.Translate(-lp);
            for (int f = 0; f < 6; f++)
            {
                if ((faces & (1 << f)) == 0) continue;
                // Moves the world so the light sits at the origin, then turns it into this face's
                // basis.
                Matrix4x4 view = FaceViewBasis[f] * toOrigin;
                FaceRenderers.Clear();
                FaceRects.Clear();

                RectInt nat = new RectInt();
                RectInt vol = new RectInt();
                Matrix4x4 vp = proj * view;
                Vector4 r0 = vp.GetColumn(0), r1 = vp.GetColumn(1), r2 = vp.GetColumn(2);
                // DynCharFaces holds one six-bit mask per map. Since per-face rects take six slots
                // per map, rectBase / 6 selects this map's mask.
                bool dyn = (DynCharFaces[rectBase / 6] & (1 << f)) != 0;
                for (int c0 = 0; c0 < LightCasters.Count; c0++)
                {
                    if ((LightCasterFaces[c0] & (1 << f)) == 0) continue;
                    int idx = LightCasters[c0];
                    if (dyn)
                    {
                        // Dynamic casters change shape/position every frame, so use a conservative
                        // full mip-0 face rect for damage tracking, overlap tests, and scissor.
                        FaceRenderers.Add(idx);
                        continue;
                    }
                    Caster c = Casters[idx];
                    RectInt rr = ScreenRect(vp, r0, r1, r2, c.Bounds, size);
                    // An empty rect means the caster projects off this face, so it is neither
                    // drawn nor counted.
                    if (rr.width <= 0 || rr.height <= 0) continue;
                    FaceRenderers.Add(idx);
                    FaceRects.Add(rr);
                    nat = Union(nat, rr);
                    // nat grows to cover every caster on this face; vol covers only the volatile
                    // ones.
                    if ((LightCasterFaces[c0] & VolatileBit) != 0) vol = Union(vol, rr);
                }
                bool partialFace = !firstUse && (partialFaces & (1 << f)) != 0;
                // Faces with dynamic casters always redraw the whole face, and never partially.
                if (dyn)
                {
                    partialFace = false;
                    vol = new RectInt(0, 0, size, size);
                    nat = vol;
                }

                // Remember this face's volatile rect so the next partial update also redraws
                // the area the volatile casters covered before.
                RectInt oldVol = _dynVolRect[rectBase + f];
                _dynVolRect[rectBase + f] = vol;
                if (partialFace)
                {
                    // Redrawing the old volatile area as well as the new one clears pixels that a
                    // moved volatile caster has left.
                    RectInt upd = Union(vol, oldVol);
                    // Kept so the next full redraw of this face also covers this volatile area.
                    _dynRect[rectBase + f] = Union(_dynRect[rectBase + f], vol);
                    if (upd.width <= 0) { _nativeMovingTouched[rectBase + f] = new RectInt(); continue; }
                    // Adds the rect mirrored across the face's horizontal centre. For example,
                    // with size 256 and y 10 to 30, the mirror is y 226 to 246, and the update
                    // covers both.
                    upd = Union(upd, new RectInt(upd.x, size - upd.yMax, upd.width, upd.height));
                    // Compacts in place, keeping only casters whose rect meets the update area.
                    // Since kept never passes k, FaceRects still lines up with each k that is
                    // read.
                    int kept = 0;
                    for (int k = 0; k < FaceRenderers.Count; k++)
                    {
                        if (!FaceRects[k].Overlaps(upd)) continue;
                        FaceRenderers[kept++] = FaceRenderers[k];
                    }
                    FaceRenderers.RemoveRange(kept, FaceRenderers.Count - kept);
                    nat = upd;
                }
                else
                {
                    // On first use the whole face is stale. Otherwise the rect drawn last time
                    // must be redrawn as well, so casters that shrank or left are erased.
                    RectInt prev = firstUse ? new RectInt(0, 0, size, size) : _dynRect[rectBase + f];
                    _dynRect[rectBase + f] = nat;
                    nat = Union(nat, prev);
                }
                // Cleared before the empty check, so a skipped face reports no touched area.
                _nativeMovingTouched[rectBase + f] = new RectInt();
                if (nat.width <= 0) continue;

                nat = Union(nat, new RectInt(nat.x, size - nat.yMax, nat.width, nat.height));
                _nativeMovingTouched[rectBase + f] = nat;
                Rect r = new Rect(nat.x, nat.y, nat.width, nat.height);

                // FaceSlice(rectBase, f) picks this face's slice of the scratch array.
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(scratch, 0, CubemapFace.Unknown, FaceSlice(rectBase, f)));

                _frameCb.EnableScissorRect(r);
                // A three-vertex procedural draw with pass 2 of the combine material, limited by
                // the scissor and issued before any caster.
                _frameCb.DrawProcedural(Matrix4x4.identity, _combine, 2, MeshTopology.Triangles, 3);
                if (_benchSampling) { if (partialFace) _benchPartialFaces++; else _benchFullFaces++; }
                if (Batching)
                {
                    _frameCb.DisableScissorRect();
                    // Matrix given to every batched entry of this face, set up once rather than
                    // once per caster.
                    Matrix4x4 gv = gpuProj * view;
                    // Packs the light position with the target slice in w.
                    Vector4 center = new Vector4(lp.x, lp.y, lp.z, FaceSlice(rectBase, f));
                    // Batched mode pays the generic matrix/constant setup once per batch instead of once
                    // per caster.
                    foreach (int ri in FaceRenderers)
                    {
                        Caster c = Casters[ri];
                        if (c.Sheet != null) SheetFace(c, scratch, FaceSlice(rectBase, f), view, gpuProj);
                        else if (c.Rippled != ((1 << c.Subs) - 1)) AddEntry(ri, gv, center, new Vector4(CountIndex(ri, t), t.Slot, 0f, 0f));
                    }
                    // The moving scratch is single-use, so publish only this face's ripples for later readers.
                    QueueRippledFace(FaceSlice(rectBase, f), f, lp, near, Mathf.Max(1f, Range(t)), nat);
                }
                else
                {
                    // Set once per face; every DrawRenderer below uses these matrices.
                    _frameCb.SetViewProjectionMatrices(view, gpuProj);
                    if (_benchSampling) _benchDraws += FaceRenderers.Count;
                    int fc = CountBegin(t);
                    foreach (int ri in FaceRenderers)
                    {
                        Caster c = Casters[ri];
                        if (c.Sheet != null) { _frameCb.DrawRenderer(c.Renderer, c.Sheet, 0, s_sheetPass); continue; }
                        // fc stays negative once CountBegin returns a negative value, which skips
                        // CountFor for the whole face.
                        if (fc >= 0) fc = CountFor(ri, t, fc);
                        for (int s = 0; s < c.Subs; s++)
                        {
                            // Rippled submeshes are skipped here and left to QueueRippledFace and
                            // DrawRippledMoving.
                            if ((c.Rippled & (1 << s)) != 0) continue;
                            _frameCb.DrawRenderer(c.Renderer,
                                c.Item ? ItemDraw(c.Renderer, s, _distMaterial) : _distMaterial, s, 0);
                        }
                    }
                    CountEnd(fc);
                    // Scissor ends before the rippled pass, so that pass is not clipped by this
                    // face's rect.
                    _frameCb.DisableScissorRect();
                    QueueRippledFace(FaceSlice(rectBase, f), f, lp, near, Mathf.Max(1f, Range(t)), nat);
                    DrawRippledMoving();
                }
            }
            return true;
        }

        /// <summary>
        /// True only when the config entry exists and is on, UseShader is on, and the replacement
        /// shader loaded and is supported.
        /// </summary>
        private static bool LitWanted =>
            Plugin.LitParticles != null && Plugin.LitParticles.Value &&
            Plugin.UseShader.Value && LitParticlesShader != null && LitParticlesShader.isSupported;
        // same gate and shape as LitWanted: off (or the draw disabled) restores the vanilla setting
        private static bool FacingWanted => Plugin.WeatherFacing != null && Plugin.WeatherFacing.Value && Plugin.UseShader.Value;

        // raises a zero light normal factor to 0.5 and remembers the material so it can be reset
        private static void FacingApply(GameObject[] psystems)
        {
            // Only materials whose factor is exactly 0 are changed and recorded, so values the
            // game set itself are never reset later. Changes go to sharedMaterials, so every
            // renderer that shares a material sees them.
            if (psystems == null) return;
            for (int p = 0; p < psystems.Length; p++)
            {
                GameObject go = psystems[p];
                if (go == null) continue;
                ParticleSystemRenderer[] rend = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (int r = 0; r < rend.Length; r++)
                {
                    Material[] mats = rend[r].sharedMaterials;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        Material mat = mats[m];
                        if (mat == null || !mat.HasProperty(LightNormalFactorId) || mat.GetFloat(LightNormalFactorId) != 0f)
                            continue;
                        mat.SetFloat(LightNormalFactorId, FacingValue);
                        s_facingSet.Add(mat);
                    }
                }
            }
        }

        /// <summary>
        /// When enabled, applies the change to the current environment's particle systems if EnvMan
        /// exists. When disabled, sets every recorded material back to 0 and forgets it; materials
        /// destroyed since are skipped.
        /// </summary>
        internal static void FacingSettingChanged()
        {
            if (FacingWanted)
            {
                if (EnvMan.instance != null) FacingApply(CurrentPSystems(EnvMan.instance));
                return;
            }
            foreach (Material m in s_facingSet)
                if (m != null) m.SetFloat(LightNormalFactorId, 0f);
            s_facingSet.Clear();
        }

        // remembers the pristine shader (renderQueue preserved) so disabling restores it
        private static void LitSwap(GameObject[] psystems)
        {
            // Materials already in s_litSwapped are skipped, so calling this again on the same
            // systems changes nothing.
            if (psystems == null) return;
            for (int p = 0; p < psystems.Length; p++)
            {
                GameObject go = psystems[p];
                if (go == null) continue;
                ParticleSystemRenderer[] rend = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (int r = 0; r < rend.Length; r++)
                {
                    Material[] mats = rend[r].sharedMaterials;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        Material mat = mats[m];
                        if (mat == null || s_litSwapped.ContainsKey(mat)) continue;
                        Shader cur = mat.shader;
                        if (cur == null) continue;
                        // capture the game's lit shader the first time we see it, by its stable name
                        if (s_gameLitParticles == null && cur.name == "Custom/LitParticles")
                            s_gameLitParticles = cur;
                        // only ever swap the game's lit variant; leave unlit/distortion/etc alone
                        if (cur != s_gameLitParticles) continue;
                        // The queue is read before the shader change and written back after it, so
                        // the swap keeps the material's existing queue.
                        int rq = mat.renderQueue;
                        mat.shader = LitParticlesShader;
                        mat.renderQueue = rq;
                        // Maps each swapped material to its original shader for LitRestore.
                        s_litSwapped[mat] = cur;
                    }
                }
            }
        }

        /// <summary>
        /// Puts each recorded material back on its original shader while keeping its current queue.
        /// The map is then cleared, so a later LitSwap can swap again.
        /// </summary>
        private static void LitRestore()
        {
            foreach (KeyValuePair<Material, Shader> e in s_litSwapped)
            {
                if (e.Key == null) continue;
                int rq = e.Key.renderQueue;
                e.Key.shader = e.Value;
                e.Key.renderQueue = rq;
            }
            s_litSwapped.Clear();
        }

        // swaps in or restores the lit particle shaders to match the setting
        internal static void LitSettingChanged()
        {
            if (LitWanted)
            {
                // Without an EnvMan nothing is swapped until this is called again.
                if (EnvMan.instance != null) LitSwap(CurrentPSystems(EnvMan.instance));
            }
            else
            {
                LitRestore();
            }
        }

        /// <summary>
        /// Binds light data for the swapped particle shader once per camera frame, or binds empty
        /// defaults when the feature is off or nothing has been swapped.
        /// </summary>
        private void LitFrame(Camera cam)
        {
            if (!LitWanted || s_litSwapped.Count == 0) { LitUnbind(); return; }
            // Until the LUT exists, nothing is bound. With tiled mode off, TiledCapture(cam) is
            // called here instead.
            if (!_tHaveLut) { if (!TiledWanted) TiledCapture(cam); LitUnbind(); return; }
            // tiled mode serves lights through its own buffers; with tiled off the frustum-gathered
            // upload of up to 256 lights is the fallback
            if (TiledWanted && _tPosBuf != null)
            {
                Shader.SetGlobalBuffer(LitPosId, _tPosBuf);
                Shader.SetGlobalBuffer(LitColorId, _tColorBuf);
                Shader.SetGlobalFloat(LitCountId, _tCount);
            }
            else
            {
                // Allocated on first use with 256 entries of 16 bytes, one Vector4 each, which
                // matches LitGather's cap.
                if (_lPosBuf == null) { _lPosBuf = new ComputeBuffer(256, 16); _lColorBuf = new ComputeBuffer(256, 16); }
                int n = LitGather(cam);
                // At least one element is uploaded even when n is 0. The count global still gets
                // n, so shaders read no entries.
                _lPosBuf.SetData(_tPos, 0, 0, Mathf.Max(1, n));
                _lColorBuf.SetData(_tColor, 0, 0, Mathf.Max(1, n));
                Shader.SetGlobalBuffer(LitPosId, _lPosBuf);
                Shader.SetGlobalBuffer(LitColorId, _lColorBuf);
                Shader.SetGlobalFloat(LitCountId, n);
            }
            // Tile lookup is only enabled when every tiled buffer exists, at least one light is
            // present and the grid has a positive size.
            bool tiles = TiledWanted && _tTileBuf != null && _tPosBuf != null &&
                         _tCount > 0 && _tTilesX > 0 && _tTilesY > 0;
            if (tiles)
            {
                Shader.SetGlobalBuffer(TileLightsId, _tTileBuf);
                Shader.SetGlobalFloat(LitTilesXId, _tTilesX);
                Shader.SetGlobalFloat(LitTilesYId, _tTilesY);
            }
            Shader.SetGlobalFloat(LitTileModeId, tiles ? 1f : 0f);
            Shader.SetGlobalTexture(AttenId, _tLut);
            // Tells LitUnbind that real buffers are bound and must be replaced.
            _lBound = true;
        }

        /// <summary>visible, vanilla lights inside the frustum, with their shading-space rgb and 1/range² packed.</summary>
        private int LitGather(Camera cam)
        {
            // Keeps only active, unshadowed, cookie-less point lights with positive range and
            // intensity, stopping at 256 in Lights order.
            GeometryUtility.CalculateFrustumPlanes(cam, _lPlanes);
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            bool usesTemp = GraphicsSettings.lightsUseColorTemperature;
            bool linearInt = GraphicsSettings.lightsUseLinearIntensity;
            int n = 0;
            foreach (Tracked t in Lights)
            {
                if (n >= 256) break;
                Light l = t != null ? t.Light : null;
                if (l == null || !l.isActiveAndEnabled || l.type != LightType.Point ||
                    l.cookie != null || l.shadows != LightShadows.None || l.range <= 0f || l.intensity <= 0f)
                    continue;
                Vector3 p = l.transform.position;
                float rr = l.range;
                bool inside = true;
                // A sphere is outside a plane when its centre is more than its range behind it.
                // With range 10, a distance of -12 is culled and -8 is kept.
                for (int f = 0; f < 6; f++)
                    if (_lPlanes[f].GetDistanceToPoint(p) < -rr) { inside = false; break; }
                if (!inside) continue;
                // w holds 1/range². For range 4 that is 0.0625.
                _tPos[n] = new Vector4(p.x, p.y, p.z, 1f / (rr * rr));
                _tColor[n] = UnityLightColor(l, linear, usesTemp, linearInt);
                n++;
            }
            return n;
        }

        /// <summary>harmless defaults: a zero light count disables every light loop.</summary>
        private void LitUnbind()
        {
            // Returns early after the first reset, so repeated calls cost nothing. The first call
            // always runs, because the dummy does not exist yet.
            if (!_lBound && _tDummy != null) return;
            // the tiled dummy is allocated lazily, so it may not exist yet
            if (_tDummy == null) EnsureTiledDummy();
            Shader.SetGlobalBuffer(LitPosId, _tDummy);
            Shader.SetGlobalBuffer(LitColorId, _tDummy);
            Shader.SetGlobalFloat(LitCountId, 0f);
            _lBound = false;
        }

        /// <summary>
        /// Undoes the shader swap, frees both upload buffers and zeroes the light count.
        /// </summary>
        private void LitRelease()
        {
            LitRestore();
            _lPosBuf?.Release(); _lPosBuf = null;
            _lColorBuf?.Release(); _lColorBuf = null;
            Shader.SetGlobalFloat(LitCountId, 0f);
            _lBound = false;
        }
        /// <summary>
        /// Keeps the earliest frame asked for, with 0 meaning none pending. A request for 100
        /// followed by one for 95 leaves 95.
        /// </summary>
        private void WakeAt(int frame) { _wakeAtFrame = _wakeAtFrame == 0 ? frame : Mathf.Min(_wakeAtFrame, frame); }
        /// <summary>
        /// While s_removing is set, rendering is pushed back two frames. _rendering keeps a second
        /// coroutine from starting.
        /// </summary>
        private void WakeRenders() { if (s_removing) WakeAt(Time.frameCount + 2); else if (!_rendering) StartCoroutine(RenderDirty()); }
        /// <summary>
        /// Each pass picks one light and renders one face, a whole map, or a door face, then
        /// decides whether to draw more or yield. The coroutine ends once no light is dirty.
        /// </summary>
        private IEnumerator RenderDirty()
        {
            _rendering = true;
            int burst = 0;
            for (;;)
            {
                // Outside loading, at most one face is drawn per frame: if one has already been
                // drawn, or s_strongestThisFrame is set, wait.
                if (!Loading() && (FaceDrawnThisFrame || s_strongestThisFrame)) { burst = 0; yield return null; continue; }
                Tracked pick = null;
                // While the fill window is open, prefer lights inside the camera frustum.
                bool fillWanted = Time.time < _fillUntil;
                // cam is set only while the fill window is open. FillFrustum is filled from the
                // main camera either way, so InView always tests current planes.
                Camera cam = fillWanted ? Utils.GetMainCamera() : null;
                if (cam != null) GeometryUtility.CalculateFrustumPlanes(cam, FillFrustum);
                Camera m = cam ?? Utils.GetMainCamera();
                if (cam == null && m != null) GeometryUtility.CalculateFrustumPlanes(m, FillFrustum);

                // Interactive door portions always preempt cached refreshes; the strongest one nearest
                // the last change wins.
                float bestScore = -1f;
                // Each interacting light gets a score of intensity × (1 − distance / range),
                // floored at 0. For intensity 2, range 10 and distance 4, the score is 1.2.
                foreach (Tracked t in _slots)
                    if (t != null && t.Light != null && t.Interact)
                    {
                        // Drops the interact flag on lights that have no finished map or no
                        // pending door faces.
                        if (!t.Ready || t.DoorFaces == 0) { t.Interact = false; continue; }
                        float range = Mathf.Max(0.01f, Range(t));
                        float score = t.Light.intensity * Mathf.Max(0f,
                            1f - Vector3.Distance(RestingPosition(t.Light), s_lastChange) / range);
                        if (score > bestScore) { bestScore = score; pick = t; }
                    }
                bool share = false;
                float best = float.MaxValue;
                if (pick == null)
                    foreach (Tracked t in _slots)
                    {
                        if (t == null || t.Light == null) continue;
                        // A light already partway through a map is taken first, so its remaining
                        // faces finish before any other map starts.
                        if (t.Face >= 0) { pick = t; share = cam != null && !t.Ready && InView(t); break; }
                        // Pending door faces of a finished map only compete while the light is in view.
                        bool door = t.DoorFaces != 0 && t.Ready && !t.Dirty;
                        if (door && m != null && !InView(t)) continue;
                        // A normal light qualifies only when it is dirty, its DirtyAt has passed
                        // (or the world is loading), and its WaitUntil has passed.
                        if (!door && (!t.Dirty || (!(Time.time >= t.DirtyAt) && !Loading()) || !(Time.time >= t.WaitUntil))) continue;
                        // Without the fill camera, the lowest Priority value wins.
                        if (cam == null) { if (pick == null || t.Priority < pick.Priority) pick = t; continue; }
                        bool live = !t.Ready && InView(t);
                        // Live frustum lights render before out-of-view refresh work. Within each group,
                        // proximity to the camera decides.
                        float cost = (t.Ready ? 2000000f : live ? 0f : 1000000f) + Vector3.Distance(t.Light.transform.position, cam.transform.position);
                        if (cost < best) { pick = t; best = cost; share = live; }
                    }
                // Nothing can be picked: stop when no light is dirty, otherwise check again next
                // frame.
                if (pick == null)
                {
                    burst = 0;
                    bool pending = false;
                    foreach (Tracked t in _slots) if (t != null && t.Dirty) pending = true;
                    if (!pending) break;
                    yield return null; continue;
                }
                if (pick.Interact)
                {
                    if (PatchVisible(this, pick)) RenderDoorFace(pick);
                    if (!pick.Ready || pick.DoorFaces == 0) { pick.Interact = false; }
                    // The strongest light waits one frame between door faces; any other light
                    // waits three.
                    burst = 0; int wait = ReferenceEquals(pick, s_strongest) ? 1 : LesserEvery;
                    for (int w = 0; w < wait; w++) yield return null;
                    continue;
                }
                if (pick.DoorFaces != 0 && pick.Ready && !pick.Dirty && pick.Face < 0)
                { RenderDoorFace(pick); burst = 0; yield return null; continue; }
                // while loading, lights close to the camera are rendered completely at once
                Camera cam2 = Utils.GetMainCamera();
                // While loading, an unstarted, unready light within its range plus UrgentMargin of
                // the camera is rendered completely at once.
                if (Loading() && pick.Face < 0 && !pick.Ready && cam2 != null &&
                    Vector3.Distance(pick.Light.transform.position, cam2.transform.position) < Range(pick) + UrgentMargin)
                {
                    RenderNow(pick); burst += 5;
                }
                else { Timing.Count(pick.Ready ? Timing.Part.Redraw : Timing.Part.SingleFace); RenderFace(pick); }
                // While loading, up to six single faces run before a yield. Because an urgent full
                // map adds 5, the increment here brings burst to 6, so that map is the last work
                // before the yield.
                if (Loading()) { if (++burst < LoadingFacesPerFrame) continue; }
                if (fillWanted && share && ++burst < FillFacesPerFrame) continue;
                if (pick.PromotionFrom != null && ++burst < 2) continue;
                burst = 0; yield return null;  // in play: yield each frame while anything is still dirty
            }
            _rendering = false;
        }

        /// <summary>
        /// Draws one pending door face of a finished map at the cached centre, choosing the lowest
        /// set bit. If the light has moved, it falls back to a full refresh.
        /// </summary>
        private void RenderDoorFace(Tracked t)
        {
            Timing.Count(Timing.Part.SingleFace); Timing.Count(Timing.Part.DoorFaceDrawn);
            if (!RestingPosition(t.Light).Equals(t.CacheCenter))
            {
                // The light moved away from the cached map; drop the door faces and redo it as a full map.
                t.DoorFaces = 0; t.DoorPrepared = false; t.SizeOnly = false;
                // Marks the map dirty at once so the normal selection picks it up.
                t.Dirty = true; t.DirtyAt = Time.time;
                return;
            }
            t.Center = t.CacheCenter;
            bool prepared = t.DoorPrepared;
            // Before the first door face, the root pose is saved and casters are searched. Later,
            // only roots added since then are sorted in and the proxies rebuilt.
            if (!prepared)
            {
                t.RootPos = t.Light.transform.root.position;
                t.RootRot = t.Light.transform.root.rotation;
                FindCasters(t);
            }
            else if (t.AddedRoots.Count > 0 || t.ProxiesStale)
            {
                // Sort newly added hierarchies, then rebuild the proxy list.
                foreach (Transform added in t.AddedRoots)
                    if (added != null && added != t.Light.transform.root) SortRoot(t, added);
                t.AddedRoots.Clear(); t.ProxiesStale = false;
                FindProxies(t);
            }
            int face = 0;
            while ((t.DoorFaces & (1 << face)) == 0) face++;
            t.Face = face;
            // Face is set only for DrawFace and then reset to -1. The face's bit is cleared only
            // when the draw succeeds, so a failed face is retried.
            bool ok = DrawFace(t); t.Face = -1;
            if (ok) t.DoorFaces &= ~(1 << face);
        }

        /// <summary>
        /// Calls RenderFace until the map ends, with Face back below 0, or until a call leaves Face
        /// unchanged, which means it is waiting and further calls would spin.
        /// </summary>
        private void RenderNow(Tracked t)
        {
            t.Dirty = true;  // mark the map unfinished before rendering it
            // The flag lets RenderFace skip waiting for search and preparation. The finally block
            // clears it even if rendering throws.
            _renderingNow = true;
            try
            {
                do { int face = t.Face; RenderFace(t); if (face == t.Face) return; }
                while (t.Face >= 0 && t.Light != null);
            }
            finally { _renderingNow = false; }
        }

        /// <summary>
        /// Tests a cube of side 2 × range centred on the light against FillFrustum, which
        /// RenderDirty fills first.
        /// </summary>
        private static bool InView(Tracked t) => GeometryUtility.TestPlanesAABB(FillFrustum, new Bounds(t.Light.transform.position, Vector3.one * (Range(t) * 2f)));
        // True while a teleport is in progress or the world is still streaming in after one.
        private static bool TeleportStreaming() =>
            Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting() || Time.time < _arrivalStreamUntil;
        // RenderDirty's face budget is raised during world streaming, while the loading screen hides it.
        private static bool Loading()
        {
            // Having no local player counts as loading.
            Player p = Player.m_localPlayer;
            if (p == null) return true;
            // A teleport re-enters the loading state until it finishes.
            if (p.IsTeleporting()) { _teleporting = true; return true; }
            // Runs once on the first call after a teleport ends. It opens a 2.5 s streaming window
            // and an 8 s fill window, cancels the spawn grace and asks for a reassign and finish.
            // That call itself returns false.
            if (_teleporting)
            {
                _teleporting = false;
                _spawnedAt = -10f;
                _arrivalStreamUntil = Time.time + 2.5f;
                _fillUntil = Time.time + FillSeconds;
                _reassignSoon = true; _finishNow = true;
                return false;
            }
            // Shortly after spawning still counts as loading.
            if (Time.time - _spawnedAt < 1.5f) return true;
            return false;
        }
        /// <summary>Renders every dirty/unready light's remaining faces on THIS frame instead of letting
        /// RenderDirty spread them across frames.</summary>
        private void FinishAllNow()
        {
            // Each light is flagged SnapOnFirstMap before rendering. Globals are refreshed only if
            // at least one map was drawn.
            if (Player.m_localPlayer == null || !_active) return;
            bool rendered = false;
            foreach (Tracked t in _slots)
                if (t != null && t.Light != null && (!t.Ready || t.Dirty || t.Face >= 0))
                {
                    t.SnapOnFirstMap = true;
                    RenderNow(t); rendered = true;
                }
            if (rendered) UpdateGlobals();
        }

        private void FinishWhileScreen()
        {
            Hud hud = Hud.instance;
            // Stops, and clears the flag, once the loading screen is missing, inactive or fully
            // transparent. Until then it reassigns and finishes every call.
            if (hud == null || hud.m_loadingScreen == null || !hud.m_loadingScreen.gameObject.activeSelf || hud.m_loadingScreen.alpha <= 0f)
            { _finishWhileScreen = false; return; }
            // Keep finishing maps while the loading screen is still shown.
            Reassign();
            FinishAllNow();
        }

        private static bool PreSpawnAt(out Vector3 at)
        {
            at = default;
            // Gives a position only while the game waits for a respawn and ZNet exists.
            if (Game.instance == null || !Game.instance.WaitingForRespawn() || ZNet.instance == null) return false;
            at = ZNet.instance.GetReferencePosition(); return true;
        }
        internal static void ShadowsSettingChanged()
        { if (Instance != null) Instance.Reassign(); }
        /// <summary>
        /// Temporary lights are never allowed. In Performance mode, a light qualifies only if it
        /// originally cast shadows or had OriginalShadowLod set.
        /// </summary>
        private static bool Allowed(Tracked t) =>
            !t.Temporary && (Plugin.Shadows.Value != Plugin.ShadowMode.Performance ||
                             (t.OriginalShadowLod || t.OriginalShadows != LightShadows.None));
        internal static void Spawned()
        {
            // Starts the 1.5 s spawn grace used by Loading and an 8 s fill window. It then
            // reassigns and renders every map at once, and keeps doing so while the loading screen
            // shows.
            _spawnedAt = Time.time;
            _fillUntil = Time.time + FillSeconds;
            if (Instance != null)
            {
                Instance.Reassign();
                Instance.FinishAllNow(); _finishWhileScreen = true;
            }
        }
        private void RenderFace(Tracked t)
        {
            if (t.Face < 0)
            {
                // The previous caster search can be reused only when just the size changed and
                // nothing moved: the light within 1 mm (0.000001 squared), its root at the same
                // pose, and no pending roots or stale proxies.
                bool fullOk = t.SizeOnly && t.DoorPrepared && t.AddedRoots.Count == 0 && !t.ProxiesStale &&
                              (RestingPosition(t.Light) - t.Center).sqrMagnitude < 0.000001f &&
                              t.Light.transform.root.position == t.RootPos &&
                              t.Light.transform.root.rotation == t.RootRot;
                // Cleared before ReadyToRender, so pending door faces are dropped even when the
                // render is put off.
                t.DoorFaces = 0;  // a full map supersedes door faces
                if (!ReadyToRender(t)) { return; }
                if (fullOk) Timing.Count(Timing.Part.ResizeSearchReuse);
                bool preparedRefresh = false;
                if (!fullOk && !_renderingNow)
                {
                    // Wait until the search and preparation for this light are done.
                    if (!SearchReady(t) || !Prepared(t)) { t.DirtyAt = Time.time; return; }
                    preparedRefresh = true;
                }
                // If the tier render cannot start, the light is retried after 0.25 s.
                if (!StartTierRender(t)) { t.DirtyAt = Time.time + 0.25f; return; }
                t.SizeOnly = false;
                t.Dirty = false;
                t.Face = 0;
                // Staged records whether an earlier finished map exists while the new one is drawn
                // face by face.
                t.Staged = t.Ready;
                t.StagedNativeReady = false;
                // Commit the light's position for this whole render.
                t.Center = RestingPosition(t.Light);
                t.RootPos = t.Light.transform.root.position;
                t.RootRot = t.Light.transform.root.rotation;
                // Casters are searched here only when the search was not reused and not already
                // prepared.
                if (!fullOk && !preparedRefresh) { t.DoorPrepared = false; FindCasters(t); }
            }
            Timing.Count(Timing.Part.FullMapFaceDrawn);
            if (!DrawFace(t)) return;
            // Face moves on only after a successful draw. The sixth face completes the map.
            if (++t.Face >= 6) FinishMap(t);
        }

        private static bool FaceDrawnThisFrame => s_faceFrame == Time.frameCount && s_facesThisFrame > 0;

        private bool DrawFace(Tracked t)
        {
            // The per-face counter restarts on each new frame; FaceDrawnThisFrame reads it to hold
            // RenderDirty to one face per frame. Timing stops in finally, so a draw that throws is
            // still measured.
            if (s_faceFrame != Time.frameCount)
            {
                s_faceFrame = Time.frameCount;
                s_facesThisFrame = 0;
            }
            s_facesThisFrame++;
            long start = Timing.Start();
            try { return DrawFaceCore(t); }
            finally { Timing.Stop(Timing.Part.Face, start); }
        }
    }
}
