/*
 * Each frame, LateUpdateWork decides whether light slots must be reassigned after the camera turns
 * or moves, and tracks slotted lights that roll, settle or get carried. It then gathers caster
 * groups and hashes, for each of the six cube faces of every visible light, which groups reach
 * that face. From those hashes it picks the faces to redraw, claims moving-tier slots (evicting
 * further slots when short), and records the draws into _frameCb. RunFrame runs on
 * Camera.onPreCull for every camera, and _framePending links the two halves. The recorded buffer
 * executes once, in RunFrameCore for the main camera, which then clears the flag. Update advances
 * timed wakes and light fade-ins.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    /* Shadow casters: the process builds a single list of every caster,
    * recorded as bounding spheres roughly in a lamp's radius,
    * plus lists of the ones that move or change (characters and detached items). Before
    * drawing a face, the list is walked and all the casters that might reach across it are chosen;
    * the function then renders only those. Faces are redrawn only if the result actually changes.
    * */

    internal sealed partial class ShadowCache : MonoBehaviour
    {
        private void LateUpdateWork()
        {
            Camera cam = Utils.GetMainCamera();

            bool reassigned = false;

            // Reassigns when the camera forward has swung far enough from _lastForward that their
            // dot falls below TurnDot. Both branches share one throttle that allows at most one
            // reassignment per 0.25 s and waits while loading.
            if (_active && cam != null && UnityEngine.Time.time >= _nextTurnReassign && Vector3.Dot(cam.transform.forward, _lastForward) < TurnDot && !Loading())
            {
                _nextTurnReassign = UnityEngine.Time.time + 0.25f;
                Reassign();
                reassigned = true;
            }
            else if (_active && cam != null && UnityEngine.Time.time >= _nextTurnReassign && !Loading() && (cam.transform.position - _lastReassignEye).sqrMagnitude > 4f)
            {
                // Same throttle, triggered instead by the eye moving more than 2 m from the last
                // reassignment point (squared distance above 4).
                _nextTurnReassign = UnityEngine.Time.time + 0.25f;
                Reassign();
                reassigned = true;
            }

            bool loading = Loading();
            if (_reassignSoon)
            {
                _reassignSoon = false;
                // The deferred request is consumed every frame but only acts while loading or
                // teleport streaming, and never twice in a frame that already reassigned above.
                if (!reassigned && _active && (loading || TeleportStreaming())) Reassign();
            }

            SeenRead();

            // _finishNow is one-shot: after FinishAllNow runs, _finishWhileScreen routes later
            // frames to FinishWhileScreen instead.
            if (_finishNow)
            {
                _finishNow = false;
                FinishAllNow();
                _finishWhileScreen = true;
            }
            else if (_finishWhileScreen)
            {
                FinishWhileScreen();
            }

            if (Swings.Count > 0) UpdateSwings();
            if (Placements.Count > 0) UpdatePlacements();
            UpdateStandHandoffs();

            // Everything below needs the shader path, cached shadows, both render targets and at
            // least one slot; otherwise only the bookkeeping above runs.
            if (!_active || !Plugin.UseShader.Value || !Plugin.CachedShadows || _dynMaps == null || _movScratch == null || _slots.Length == 0) return;

            var all = Character.GetAllCharacters();
            if (cam == null) return;

            foreach (var t in _slots)
            {
                if (t == null || t.Light == null) continue;
                // A slot counts as moving only while it has a physics body that is awake; lights
                // with no body are always treated as resting.
                bool moving = t.Body != null && !t.Body.IsSleeping();
                if (moving)
                {
                    if (!t.Rolling) { t.Rolling = true; MovingLight(t.Light, true, "rolling"); }
                    // A roll invalidates the faces baked while the light was resting.
                    if (t.Ready || !t.Dirty)
                    {
                        // The condition makes this reset run once per roll: afterwards Ready is
                        // false and Dirty true, so later rolling frames only extend DirtyAt.
                        AbortStage(t);
                        t.Ready = false;
                        t.Face = -1;
                        t.Dirty = true;
                        UpdateGlobals();
                        WakeRenders();
                    }
                    // DirtyAt is pushed forward on every awake frame, so it ends up ItemSettle
                    // seconds after the last frame the body moved.
                    t.DirtyAt = UnityEngine.Time.time + ItemSettle;
                }
                else
                {
                    if (t.Rolling) { t.Rolling = false; MovingLight(t.Light, false, "settled"); }
                    if (t.Ready && !t.Dirty && Movable(t))
                    {
                        var rootTransform = t.Light.transform.root;
                        // A resting movable light counts as displaced when its root has moved more
                        // than 0.25 m (0.0625 squared) or turned more than 2 degrees since RootPos
                        // and RootRot were taken.
                        if ((rootTransform.position - t.RootPos).sqrMagnitude > 0.0625f
                            || UnityEngine.Quaternion.Angle(rootTransform.rotation, t.RootRot) > 2f)
                        {
                            if (t.Light.GetComponentInParent<Character>() != null)
                            {
                                // The bearer is a character: its baked faces release now and the
                                // light is handed to the moving path.
                                Release(t);
                                DropKept(t);
                                Unsuppress(t);
                                ByLight.Remove(t.Light);
                                Lights.Remove(t);
                                MovingLight(t.Light, true, "carried");
                            }
                            else
                            {
                                // Without a character parent the light stays in its slot and is
                                // simply marked dirty with no settle delay.
                                t.Dirty = true; t.DirtyAt = UnityEngine.Time.time;
                                WakeRenders();
                            }
                        }
                    }
                }
            }

            // Once every 60 frames: prunes destroyed items and reviews resting, dropped and far
            // items relative to the camera.
            if (UnityEngine.Time.frameCount % 60 == 0)
            {
                Items.RemoveAll(it => it == null);
                ReviewResting();
                CleanupDroppedItems();
                ReviewFarItems(cam.transform.position);
            }

            var cp = cam.transform.position;
            // Caster distances for refresh pacing are measured from the local player, falling back
            // to the camera when no player exists.
            var eyePos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : cp;
            GeometryUtility.CalculateFrustumPlanes(cam, Frustum);
            // The cutoff is compared against squared distances in skipGroups below.
            float cutoff = FarMovingCutoff(cp);
            CollectGatherLights(cp, cutoff);
            long gatherStarted = _benchSampling ? Stopwatch.GetTimestamp() : 0L;
            if (GatherLights.Count == 0 && Items.Count == 0)
            {
                // Nothing lit and nothing detached to keep visible: no casters to gather.
                Casters.Clear();
                _groupCount = 0;
            }
            else
            {
                GatherCasters(cp, all);
                // Coarse cells are built only when there are enough groups for them to pay off.
                if (_groupCount > 64) BuildMovingGroupGrid(cp);
            }
            if (_benchSampling) { _benchGatherTicks += Stopwatch.GetTimestamp() - gatherStarted; _benchGroups += _groupCount; }

            long hashStarted = _benchSampling ? Stopwatch.GetTimestamp() : 0L;
            DynCandidates.Clear();
            bool freedMoving = false;
            // With no groups the per-slot loop never runs, and TakeDownMoving reports whether
            // anything was freed.
            bool noCasters = _groupCount == 0;
            if (noCasters)
            {
                // With no casters left, take the whole moving tier down at once.
                freedMoving = TakeDownMoving();
            }
            for (int s = 0; !noCasters && s < _slots.Length; s++)
            {
                // Cleared first so a slot skipped by any continue below contributes no moving
                // faces this frame.
                DynFaces[s] = 0;
                var t = _slots[s];
                if (t == null || !t.Ready || t.Light == null || !t.Light.isActiveAndEnabled) continue;
                var o = t.FakeFlame ? t.Center : t.Light.transform.position;
                float range = Range(t);
                // Outside the frustum: the face hashes are zeroed so the faces are redrawn
                // once the light comes back into view.
                if (!GeometryUtility.TestPlanesAABB(Frustum, new Bounds(o, Vector3.one * (range * 2f))))
                {
                    // The frustum test uses a cube with side 2×range centred on the light, so a
                    // light counts as visible whenever any part of its reach box is.
                    for (int f = 0; f < 6; f++) _faceHash[s * 6 + f] = 0;
                    continue;
                }
                int cand = 0, charMember = 0;
                float eyeDistSq = float.PositiveInfinity, volatileNear = float.PositiveInfinity;
                // Hashes start at 17 and fold in caster hashes as h*31+hash per face. FaceHashNow
                // includes every caster, while StableHashNow leaves out volatile ones, so a face
                // where only volatile casters changed can be told apart.
                for (int f = 0; f < 6; f++) { FaceHashNow[f] = 17; StableHashNow[f] = 17; }
                if (_benchSampling) Array.Clear(FaceKindsNow, 0, 6);

                // The per-slot list is reused between frames and records the groups that reach at
                // least one face.
                var kept = _groupsBySlot[s];
                if (kept == null) _groupsBySlot[s] = kept = new List<int>(16);
                else kept.Clear();
                // Tiny lights, slots from the ultra tier on and far slots past the near tier
                // take no moving casters.
                bool skipGroups = t.Tiny || s >= UltraStart || s >= _near && (t.Center - cp).sqrMagnitude > cutoff;
                // The cell lookup is used only when more than 64 groups exist, which matches when
                // BuildMovingGroupGrid runs; otherwise every group is scanned by index.
                List<int> candidates = skipGroups || _groupCount <= 64 ? null : MovingGroupCandidates(o, range);
                int groupCount = skipGroups ? 0 : candidates == null ? _groupCount : candidates.Count;
                for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    int group = candidates == null ? groupIndex : candidates[groupIndex];
                    var g = Groups[group];
                    // Groups are dropped if out of reach, if owned by this light's own stand, or
                    // if they are kind 4 and MachineHiddenFrom says so.
                    if (!Within(g, o, range)) continue;
                    if (t.Stand != null && (object)g.Owner == (object)t.Stand) continue;
                    if (g.Kind == KindMachine && MachineHiddenFrom(g.Owner, t)) continue;
                    int casterFaces = 0;
                    // A group spans Casters[Start..Start+Count). Their face masks are OR-ed
                    // together, stopping early once all six bits (0x3f) are set.
                    for (int i = g.Start, last = g.Start + g.Count; i < last; i++)
                    {
                        casterFaces |= Casters[i].Faces(o);
                        if (casterFaces == 0x3f) break;
                    }
                    if (_benchSampling)
                    {
                        // Sampling-only comparison of the coarse sphere mask against the precise
                        // per-caster mask. Each while loop counts set bits by clearing the lowest
                        // one per pass.
                        int coarse = FacesFor(g.Center - o, g.Radius);
                        int extra = coarse & ~casterFaces, added = casterFaces & ~coarse;
                        while (extra != 0) { extra &= extra - 1; _benchCoarseExtraFaceLinks++; }
                        while (added != 0) { added &= added - 1; _benchPreciseAddedFaceLinks++; }
                    }
                    if (casterFaces == 0) continue;
                    kept.Add(group);
                    // Records the nearest volatile caster as a fraction of the light's range. A
                    // caster 3 m away from a light with range 12 gives 0.25.
                    if (g.Volatile) volatileNear = Mathf.Min(volatileNear, (g.Center - o).magnitude / Mathf.Max(0.01f, range));
                    // Tracks the smallest squared distance from the player to any reaching group,
                    // used below to pace refreshes.
                    float d = (g.Center - eyePos).sqrMagnitude;
                    if (d < eyeDistSq) eyeDistSq = d;
                    cand |= casterFaces;
                    if (g.Character) charMember |= casterFaces;
                    int faceBits = casterFaces;
                    while (faceBits != 0)
                    {
                        // face & -face isolates the lowest set bit. For faceBits 0b010100 the
                        // first pass takes 4 (index 2), clears it, and the next takes 16 (index
                        // 4).
                        int face = faceBits & -faceBits;
                        int index = face == 1 ? 0 : face == 2 ? 1 : face == 4 ? 2 : face == 8 ? 3 : face == 16 ? 4 : 5;
                        FaceHashNow[index] = FaceHashNow[index] * 31 + g.Hash;
                        if (!g.Volatile) StableHashNow[index] = StableHashNow[index] * 31 + g.Hash;
                        if (_benchSampling) FaceKindsNow[index] |= g.Kind;
                        faceBits &= faceBits - 1;
                    }
                }
                // When no group reaches any face, a slot that had moving faces is zeroed and
                // flagged for upload. Its card is freed only when no recorded buffer is still
                // waiting to execute.
                if (cand == 0) // no moving caster in reach: falls back to the base
                {
                    if (_dynFacesLast[s] != 0 || _dynActive[s] > 0.5f)
                    {
                        _dynFacesLast[s] = 0; _dynActive[s] = 0f; _nativeMovingActive[s] = 0f;
                        if (!_framePending) FreeDynSlot(s);
                        freedMoving = true;
                    }
                    _pickupInvalidFaces[s] = 0;
                    continue;
                }
                // FakeFlame lights use layer 0. Other lights use Quantize of the origin at 500f,
                // so a moving light changes the layer and can force redraws.
                int layer = t.FakeFlame ? 0 : Quantize(o, 500f);
                int draw = 0, partial = 0;
                for (int f = 0; f < 6; f++)
                {
                    int i = s * 6 + f, h = FaceHashNow[f];
                    DynFaceHash[i] = h; DynFaceLp[i] = layer; DynFaceStable[i] = StableHashNow[f];
                    // Hashes are stored for all six faces, but only faces some caster reaches are
                    // tested for redraw.
                    if ((cand & (1 << f)) == 0) continue;
                    // A face is redrawn when it newly joined the moving set, its hash changed, or
                    // a pickup invalidated it. A changed layer alone is checked only every fourth
                    // frame, staggered by face index.
                    bool stale = (_dynFacesLast[s] & (1 << f)) == 0
                        || h != _faceHash[i]
                        || (_pickupInvalidFaces[s] & (1 << f)) != 0
                        || (layer != _faceLp[i] && (UnityEngine.Time.frameCount + i) % 4 == 0);
                    if (!stale) continue;
                    draw |= 1 << f;
                    // Partial means the face was drawn before and only volatile casters changed:
                    // same stable hash, same layer, and no pickup invalidation.
                    if ((_dynFacesLast[s] & (1 << f)) != 0 && StableHashNow[f] == _faceStable[i] && (_pickupInvalidFaces[s] & (1 << f)) == 0 && layer == _faceLp[i]) partial |= 1 << f;
                    if (_benchSampling) { DynFaceKinds[i] = FaceKindsNow[f]; DynFaceReasons[i] = ((_dynFacesLast[s] & (1 << f)) == 0 ? 1 : 0) | (h != _faceHash[i] ? 2 : 0) | (layer != _faceLp[i] ? 4 : 0) | ((_pickupInvalidFaces[s] & (1 << f)) != 0 ? 8 : 0); }
                }
                if (cand != _dynFacesLast[s] || draw != 0)
                {
                    // A slot whose casters are near the viewer is re-evaluated every frame, a distant
                    // one every few frames; the refresh moment is offset between slots (s % dt) so
                    // the GPU cost spreads over frames.
                    int dt = eyeDistSq < 64f ? 1 : eyeDistSq < 256f ? 2 : eyeDistSq < 576f ? 3 : eyeDistSq < 1024f ? 4 : 5;
                    // Volatile casters close to the light can lengthen the interval through
                    // FaintEvery. Example: a caster 10 m from the player gives eyeDistSq 100 and
                    // dt 2, so slot 3 refreshes on odd frames.
                    if (volatileNear < float.PositiveInfinity) dt = Mathf.Max(dt, FaintEvery(volatileNear));
                    // A change in the slot's face set, a drawn pickup-invalid face, or the frame
                    // right after a stand or drop change bypasses the pacing.
                    bool refresh = cand != _dynFacesLast[s]
                        || (draw & _pickupInvalidFaces[s]) != 0
                        || UnityEngine.Time.frameCount <= Mathf.Max(_standChangedFrame, _dropChangedFrame) + 1 // immediate topology handoff
                        || (UnityEngine.Time.frameCount + s) % dt == 0;
                    if (refresh)
                    {
                        // Faces touched by characters are removed from the partial mask, so those
                        // faces are always drawn in full.
                        DynDraw[s] = draw; DynPartial[s] = partial & ~charMember; DynCharFaces[s] = charMember;
                        DynFaces[s] = cand; DynOrigin[s] = o;
                        DynCandidates.Add(s);
                    }
                }
            }

            if (_benchSampling)
            {
                _benchHashTicks += Stopwatch.GetTimestamp() - hashStarted;
                ++_benchSamples; _benchCandidates += DynCandidates.Count;
                foreach (int s in DynCandidates)
                {
                    int face = DynDraw[s];
                    while (face != 0)
                    {
                        // b is the face index of the picked bit, found by shifting until 1<<b
                        // equals it.
                        int pick = face & -face, b = 0;
                        while ((1 << b) != pick) ++b;
                        int idx = s * 6 + b, kinds = DynFaceKinds[idx], why = DynFaceReasons[idx];
                        if ((kinds & KindCharacter) != 0) ++_benchCharacterFaces;
                        if ((kinds & KindSwing) != 0) ++_benchSwingFaces;
                        if ((kinds & KindMachine) != 0) ++_benchMachineFaces;
                        if ((kinds & KindDrop) != 0) ++_benchDropFaces;
                        if ((kinds & KindGhost) != 0) ++_benchGhostFaces;
                        if ((kinds & KindStand) != 0) ++_benchStandFaces;
                        if ((why & 1) != 0) ++_benchNewFaces;
                        if ((why & 2) != 0) ++_benchChangedHashFaces;
                        if ((why & 4) != 0) ++_benchMovingLightFaces;
                        if ((why & 8) != 0) ++_benchPickupFaces;
                        face &= face - 1; ++_benchFaces;
                    }
                }
            }

            // When nothing needs drawing, the active flags are re-uploaded only if a slot was
            // freed above.
            if (DynCandidates.Count == 0) { if (freedMoving) { UploadDynActive(); UploadNativeMovingActive(); } return; }
            _movingDenied.Clear();
            for (int i = DynCandidates.Count - 1; i >= 0; i--)
            {
                int s = DynCandidates[i];
                // EnsureDynSlot gives a candidate its card; slots that have faces but get none are
                // collected for eviction.
                if (DynFaces[s] != 0 && !EnsureDynSlot(s)) _movingDenied.Add(s);
            }

            bool movingChanged = false;
            if (_movingDenied.Count > 0)
            {
                // Nearer denied slots claim first, each taking the card of a further slot if any.
                var sortCam = cp;
                // The camera position and slot array are stored in statics just before sorting
                // with NearerFirst.
                s_sortCam = sortCam;
                s_sortSlots = _slots;
                _movingDenied.Sort(NearerFirst);
                foreach (var s in _movingDenied)
                {
                    // Only when a further slot was evicted is the card claim retried, and
                    // movingChanged then forces the uploads.
                    if (EvictFurther(s, sortCam))
                    {
                        movingChanged = true;
                        EnsureDynSlot(s);
                    }
                }
                // Candidates still without a card wait for a later frame.
                for (int i = DynCandidates.Count - 1; i >= 0; i--)
                    if (DynFaces[DynCandidates[i]] != 0 && _dynPhysical[DynCandidates[i]] < 0) DynCandidates.RemoveAt(i);
            }

            if (DynCandidates.Count == 0) { if (movingChanged || freedMoving) { UploadDynActive(); UploadNativeMovingActive(); } return; }
            // The buffer is created once and reused. Clearing it, and resetting s_entryCount and
            // _slotUsed, starts a fresh recording and batch for this frame.
            if (_frameCb == null) _frameCb = new CommandBuffer { name = "WireMovingShadows" };
            _frameCb.Clear();
            s_entryCount = 0;
            _slotUsed = 0;
            for (int i = 0; i < DynCandidates.Count; i++)
            {
                int s = DynCandidates[i];
                var t = _slots[s];
                int newFaces = DynFaces[s];
                // DynTarget supplies the texture and cube index the slot's moving faces use.
                DynTarget(s, out RenderTexture tex, out int cube);
                var scratch = _movScratch;
                int draw = DynDraw[s];
                // Only slots before _near request the near variant of the native moving tier. A
                // slot entering it for the first time is initialised against its cube.
                bool nativeMoving = EnsureNativeMovingTier(s < _near);
                if (nativeMoving && _dynFacesLast[s] == 0) InitNativeMovingSlot(t, cube);
                // Hashes are committed only for faces actually drawn, so a changed face that
                // misses its refresh still differs next frame and is picked up then.
                for (int f = 0; f < 6; f++)
                    if ((draw & (1 << f)) != 0)
                    {
                        _faceHash[s * 6 + f] = DynFaceHash[s * 6 + f];
                        _faceLp[s * 6 + f] = DynFaceLp[s * 6 + f];
                        _faceStable[s * 6 + f] = DynFaceStable[s * 6 + f];
                    }
                // Drop covers faces that were moving but no longer are. For a newly moving slot,
                // all faces outside newFaces are cleared. Example: last 0 and new 0b000011 give
                // drop 0b111100; last 0b000111 and new 0b000011 give 0b000100.
                int drop = ((newFaces != 0 && _dynFacesLast[s] == 0)
                    ? 0x3f : _dynFacesLast[s]) & ~newFaces;
                if (Batching)
                {
                    // Every drawn or dropped face takes one batch slice.
                    int changedFaces = 0;
                    for (int f = 0; f < 6; ++f)
                        if (((draw | drop) & (1 << f)) != 0) ++changedFaces;
                    // Each drawn or dropped face needs one scratch slice. The batch is flushed
                    // first when the remaining slices are too few, and untouched faces map to
                    // their own index.
                    if (_slotUsed + changedFaces > _movScratch.volumeDepth) FlushBatch();
                    for (int f = 0; f < 6; f++)
                        _faceSlot[s * 6 + f] = ((draw | drop) & (1 << f)) == 0 ? f : _slotUsed++;
                }
                if (draw != 0)
                {
                    // First-time slots draw with no partial mask, since no earlier contents exist
                    // to keep.
                    DrawMovingDirect(
                        t, draw, DynOrigin[s], s * 6, _dynFacesLast[s] == 0,
                        _dynFacesLast[s] == 0 ? 0 : DynPartial[s]);
                }
                for (int f = 0; f < 6; f++)
                {
                    if ((drop & (1 << f)) != 0)
                    {
                        // A dropped face gets a three-vertex procedural draw with pass 2 of the
                        // combine material into its slice, and its stored rectangle is reset.
                        if (_combine == null) _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
                        _frameCb.SetRenderTarget(new RenderTargetIdentifier(scratch, 0, CubemapFace.Unknown, FaceSlice(s * 6, f)));
                        _frameCb.DrawProcedural(Matrix4x4.identity, _combine, 2, MeshTopology.Triangles, 3);
                        _dynRect[s * 6 + f] = default;
                    }
                }
                if (nativeMoving)
                {
                    // Touched faces are queued for the native tier. A face that was drawn but not
                    // dropped passes on its touched rectangle, and is skipped if that rectangle is
                    // empty.
                    int touchedFaces = draw | drop;
                    for (int queuedFace = 0; queuedFace < 6; ++queuedFace)
                    {
                        if ((touchedFaces & (1 << queuedFace)) == 0) continue;
                        // A redrawn face only refreshes its touched rectangle; an empty one has
                        // nothing to refresh.
                        bool redrawn = (draw & (1 << queuedFace)) != 0
                            && (drop & (1 << queuedFace)) == 0;
                        RectInt touched = redrawn
                            ? _nativeMovingTouched[s * 6 + queuedFace] : new RectInt();
                        if (redrawn && (touched.width <= 0 || touched.height <= 0)) continue;
                        if (Batching)
                            s_jobs.Add(new Job { Tracked = t, Slice = FaceSlice(s * 6, queuedFace), Cube = cube, Face = queuedFace, Touched = touched });
                        else
                            QueueNativeMovingFace(t, scratch, queuedFace, cube, queuedFace, touched);
                    }
                }
                // The native flag stays off when the tier failed or the slot has no faces. The
                // stored inverse range is at most 1, because Range is clamped to at least 1.
                _nativeMovingActive[s] = nativeMoving && !_nativeMovingFailed && newFaces != 0 ? 1f : 0f;
                _nativeMovingInvRanges[s] = 1f / Mathf.Max(1f, Range(t));
                _dynFacesLast[s] = newFaces;
                _dynActive[s] = newFaces != 0 ? 1f : 0f;
                _pickupInvalidFaces[s] = 0;
            }
            // Remaining batched work is flushed and uploaded. _framePending then makes
            // RunFrameCore execute _frameCb once.
            if (Batching) { FlushBatch(); UploadEntries(); }
            _framePending = true;
            UploadDynActive();
            UploadNativeMovingActive();
            UploadNativeMovingRanges();
        }

        private void Update()
        {
            // FinishStrongest runs two frames after s_removedFrame, not in the frame the removal
            // was recorded.
            if (s_strongestPending && UnityEngine.Time.frameCount >= s_removedFrame + 2)
            {
                s_strongestPending = false;
                FinishStrongest();
            }
            // _wakeAtFrame 0 means no delayed wake is scheduled.
            if (_wakeAtFrame != 0 && UnityEngine.Time.frameCount >= _wakeAtFrame)
            {
                _wakeAtFrame = 0;
                WakeRenders();
            }
            bool fading = false;
            foreach (var t in _slots)
            {
                if (t == null || !t.Ready || t.Fade >= 1f) continue;
                // Fade rises by deltaTime, so a fresh slot reaches full strength after one second.
                // Globals are re-uploaded only on frames where some slot is still fading.
                t.Fade = Mathf.Min(1f, t.Fade + UnityEngine.Time.deltaTime);
                fading = true;
            }
            if (fading) UpdateGlobals();
        }

        private static Matrix4x4[] BuildFaceViews()
        {
            var views = new Matrix4x4[6];
            for (int f = 0; f < 6; f++)
                views[f] = Matrix4x4.TRS(Vector3.zero, Quaternion.LookRotation(FaceForward[f], FaceUp[f]), new Vector3(1f, 1f, -1f)).inverse;
            return views;
        }

        internal static void BenchmarkSkipMovingGpu(bool skip)
        {
            var cache = Instance;
            if (cache == null || cache._benchmarkSkipMovingGpu == skip) return;
            cache._benchmarkSkipMovingGpu = skip;
            // While skipping, hashes are still committed but the buffer never executes, so turning
            // it off invalidates moving faces to force a redraw.
            if (!skip) cache.InvalidateMovingFaces();
        }

        private void OnEnable()
        {
            // onPreCull fires for every camera; RunFrameCore filters for the main camera itself.
            Camera.onPreCull += RunFrame;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= RunFrame;
        }

        private void RunFrame(Camera cam)
        {
            long started = Timing.Start();
            long benchStarted = _benchSampling ? Stopwatch.GetTimestamp() : 0L;
            RunFrameCore(cam);
            Timing.Stop(Timing.Part.Frame, started);
            if (benchStarted != 0L) _benchCpuTicks += Stopwatch.GetTimestamp() - benchStarted;
        }

        private void RunFrameCore(Camera cam)
        {
            // Physical slot data and the receiver projection are prepared for every culling
            // camera. Light positions, tiled and lit passes, occlusion and the buffer run only for
            // the main camera.
            UploadDynPhysical();
            if (Plugin.UseShader.Value) PrepareReceiverProjection(cam);
            if (cam != Utils.GetMainCamera()) return;
            UploadLightPositions();
            long tiledStarted = Timing.Start();
            TiledFrame(cam);
            LitFrame(cam);
            Occlusion.Frame(cam);
            Timing.Stop(Timing.Part.Tiled, tiledStarted);
            // The buffer executes at most once per recording, because the flag is cleared first
            // and then checked before each later run.
            if (!_framePending) return;
            _framePending = false;
            if (!_benchmarkSkipMovingGpu) Graphics.ExecuteCommandBuffer(_frameCb);
        }

        internal static void EquipmentVisualChanged(VisEquipment visual)
        {
            if (visual == null) return;
            var character = visual.GetComponentInParent<Character>();
            // A character's cached renderers are dropped, and ItemCutsOf is cleared entirely, not
            // just for that character.
            if (character != null)
            {
                CharacterRenderers.Remove(character);
                ItemCutsOf.Clear();
                return;
            }
            // Visuals with no character but a parent piece report a change at the piece's
            // position, passing 0f and the piece.
            var piece = visual.GetComponentInParent<Piece>();
            if (piece != null)
                PieceChanged(piece.transform.position, 0f, piece);
        }
    }
}
