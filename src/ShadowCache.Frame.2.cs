/*
 * Manages the slots that hold cached point-light shadows. Claiming a slot suppresses the light's
 * native shadows and keeps its animators running; releasing a slot restores both. The code
 * publishes per-slot data to shader globals. Each LateUpdate it finds the moving caster groups
 * that touch each visible slot's cube faces, hashes them per face, and picks which faces to redraw
 * according to cadence, budget and free moving cubes. It records those draws into one reused
 * command buffer. RunFrame executes that buffer at the main camera's pre-cull only while
 * _framePending is set. Per-slot arrays are indexed by slot, and per-face arrays by slot * 6 +
 * face.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro;

// Cached point-light shadow maps. Static geometry is cached per light; moving
// geometry near each light is selected per cube face every frame and drawn
// into separate moving-shadow maps.
internal sealed partial class ShadowCache : MonoBehaviour
{
    // Restore a suppressed light's original shadow mode.
    private static void Unsuppress(Tracked t)
    {
        // Does nothing unless the entry is suppressed and its light still exists. The flag is
        // cleared before restoring, so a repeat call is a no-op.
        if (!t.Suppressed || t.Light == null) return;
        t.Suppressed = false;
        // ShadowLod returns a storage location, and here the saved flag is written back into it.
        if (t.Lod != null) ShadowLod(t.Lod) = t.OriginalShadowLod;
        // When the saved LOD flag was set, the light is left with no shadows and zero strength,
        // not its recorded shadow mode.
        t.Light.shadows = t.OriginalShadowLod ? LightShadows.None : t.OriginalShadows;
        if (t.OriginalShadowLod) t.Light.shadowStrength = 0f;
    }

    private void SetActive(bool active)
    {
        // Redundant calls are ignored. Entries whose light was destroyed are pruned before every
        // remaining light is suppressed or restored.
        if (_active == active) return;
        _active = active;
        Lights.RemoveAll(l => l.Light == null);
        foreach (Tracked t in Lights)
            if (active) Suppress(t); else Unsuppress(t);
    }

    private void Take(Tracked t, int slot)
    {
        // The binding is kept both ways; Release only clears _slots[t.Slot] while that slot still
        // points back at this entry.
        t.Slot = slot;
        _slots[slot] = t;
        Suppress(t);
        // Keep the fixture's animators running while its shadow is cached;
        // their original culling modes are restored on release.
        t.Animators.Clear();
        t.AnimatorModes.Clear();
        // The animators are searched under the nearest Piece ancestor, else the light's parent,
        // else the light itself; inactive children are included.
        Piece fixtures  = t.Light.GetComponentInParent<Piece>();
        Transform scope  = fixtures != null ? fixtures.transform : t.Light.transform.parent != null ? t.Light.transform.parent : t.Light.transform;
        foreach (Animator a in scope.GetComponentsInChildren<Animator>(true))
            if (a.cullingMode != AnimatorCullingMode.AlwaysAnimate)
            {
                // Animators and their old modes go into index-aligned parallel lists, so Release
                // can restore each mode by position.
                t.Animators.Add(a);
                t.AnimatorModes.Add(a.cullingMode);
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
        // A new occupant starts dirty and not ready, with no face in progress and no door state.
        t.DoorFaces = 0; t.DoorPrepared = false;
        t.Dirty = true; t.DirtyAt = Time.time; t.Ready = false; t.Face = -1;
    }

    private void Release(Tracked t)
    {
        // A null entry is accepted, because ReleaseAll passes every element of _slots, empty ones
        // included.
        if (t == null) return;
        // A pending promotion must not outlive the entry it belongs to.
        if (t.PromotionTo != null)
        {
            Tracked replacement = t.PromotionTo;
            t.PromotionTo = null;
            replacement.PromotionFrom = null;
            // The back link is cleared first, so the recursive release skips its PromotionFrom
            // branch and cannot loop back to this entry.
            Release(replacement);
        }
        if (t.PromotionFrom != null)
        {
            if (t.PromotionFrom.PromotionTo == t) t.PromotionFrom.PromotionTo = null;
            t.PromotionFrom = null;
        }
        // An entry without a slot stops here, after its promotion links are cut.
        if (t.Slot < 0) return;
        // The slot is only emptied if this entry still owns it, so a stale entry cannot clear a
        // newer occupant.
        if (t.Slot < _slots.Length && _slots[t.Slot] == t) _slots[t.Slot] = null;
        if (t.Slot >= 0 && t.Slot < MaxSlots)
        {
            // All moving-shadow and native state kept for the slot index is zeroed, and its moving
            // cube and slot map are returned.
            _dynActive[t.Slot] = 0f;
            _dynFacesLast[t.Slot] = 0;
            _nativeMovingActive[t.Slot] = 0f;
            FreeDynSlot(t.Slot);
            _nativeFaceMasks[t.Slot] = 0; _nativeOwners[t.Slot] = null;
            FreeSlotMap(t.Slot);
        }
        // ReleasedFrame is recorded only for entries that had a finished cache.
        if (t.Ready) t.ReleasedFrame = Time.frameCount;
        AbortStage(t);
        t.Slot = -1; t.Face = -1;
        t.DoorFaces = 0; t.DoorPrepared = false; t.Ready = false; t.Fade = 0f;
        if (t.Light != null)
        {
            for (int i = 0; i < t.Animators.Count; i++)
                // Destroyed animators can leave dangling refs in the list.
                if (t.Animators[i] != null) t.Animators[i].cullingMode = t.AnimatorModes[i];
            t.Animators.Clear();
            t.AnimatorModes.Clear();
            // While caching is active the light stays suppressed.
            if (!_active) Unsuppress(t);
        }
        // Inside a batched reassign, the globals are published once at the end, not per release.
        if (_batchingReassign) return;
        // During teleport streaming, defer to one rebuild instead of
        // repairing globals for every released fixture.
        if (TeleportStreaming())
        {
            _reassignSoon = true;
            return;
        }
        UpdateGlobals();
    }

    private void ReleaseAll()
    {
        // The native owners and masks are cleared before the releases, so any UpdateGlobals they
        // trigger sees no slot as native-active.
        Array.Clear(_nativeFaceMasks, 0, MaxSlots);
        Array.Clear(_nativeOwners, 0, MaxSlots);
        Array.Clear(_pickupInvalidFaces, 0, _pickupInvalidFaces.Length);
        Array.Clear(_nativeMovingActive, 0, MaxSlots); UploadNativeMovingActive();
        // Assigning null to elements inside Release is allowed while looping over the array.
        foreach (Tracked t in _slots) Release(t);
        Array.Clear(_nativeActive, 0, MaxSlots);
        Shader.SetGlobalFloatArray(NativeActiveId, _nativeActive);
        // These flags go by ref to UploadArrayIfChanged, and resetting them means no upload is
        // recorded as done for the static arrays.
        _hasUploadedNativeStaticActive = false;
        _hasUploadedNativeStaticRanges = false;
        Shader.SetGlobalFloat(CountId, 0f);
    }

    // Current light positions, uploaded only when an entry changed.
    private void UploadLightPositions()
    {
        // The xyz of each vector is the light position, and w is 1 for fake-flame lights. Empty or
        // unready slots are parked at 1e9 with w 0. The array is sent only if some component
        // differs exactly from the last value stored.
        bool changed = false;
        for (int i = 0; i < _slots.Length; i++)
        {
            Tracked t = _slots[i];
            Vector4 p = t != null && t.Ready && t.Light != null
                ? new Vector4(t.Light.transform.position.x, t.Light.transform.position.y,
                              t.Light.transform.position.z, t.FakeFlame ? 1f : 0f)
                : new Vector4(1e9f, 1e9f, 1e9f, 0f);
            Vector4 old = _lightNow[i];
            if (old.x != p.x || old.y != p.y || old.z != p.z || old.w != p.w)
            {
                _lightNow[i] = p; changed = true;
            }
        }
        if (changed) Shader.SetGlobalVectorArray(LightNowId, _lightNow);
    }

    /// <summary>
    /// Rebuilds the per-slot center and fade vectors, the slot count and the near count. Then it
    /// either uploads tier maps or recomputes which slots take part in the native depth compare.
    /// </summary>
    private void UpdateGlobals()
    {
        // A batched reassign publishes one coherent set of shader globals when done.
        if (_batchingReassign) return;
        for (int i = 0; i < _slots.Length; i++)
        {
            Tracked t   = _slots[i];
            // Staged lights keep publishing the center they had before staging.
            Vector3 freezeCenter = t != null && t.Staged ? t.PublishedCenterBeforeStage : t != null ? t.Center : Vector3.zero;
            // The w component carries Fade, which Update raises from 0 to 1 for newly ready slots.
            _slotData[i] = t != null && t.Ready && t.Light != null
                ? new Vector4(freezeCenter.x, freezeCenter.y, freezeCenter.z, t.Fade)
                : new Vector4(1e9f, 1e9f, 1e9f, 0f);
        }
        Shader.SetGlobalVectorArray(LightsId, _slotData);
        // The count is the number of slots, not the number ready; unready slots are marked by
        // their far-away placeholder.
        Shader.SetGlobalFloat(CountId, _slots.Length);
        Shader.SetGlobalFloat(NearCountId, _near);
        // In tiered mode the native active/range arrays are neither recomputed nor uploaded.
        if (_tiered) { UploadTierMaps(); return; }
        // A slot joins the native compare when its map is created, it owns
        // the native entry and all six faces are present.
        int ranges = 0;
        for (int i = 0; i < MaxSlots; i++)
        {
            Tracked t = i < _slots.Length ? _slots[i] : null;
            // A mask of 63 sets bits 0 to 5, meaning all six faces are present. Slots below _near
            // need the near map array and the others need the far one.
            bool on = !_nativeFailed && t != null && t.Light != null && t.Ready &&
                _nativeOwners[i] == t && _nativeFaceMasks[i] == 63 &&
                (i < _near ? _nativeNearMaps != null && _nativeNearMaps.IsCreated()
                    : _nativeFarMaps != null && _nativeFarMaps.IsCreated());
            _nativeActive[i] = on ? 1f : 0f;
            // The shader gets inverse ranges. For example, NativeCacheRange 20 gives 0.05, and
            // inactive slots get 0.
            _nativeInvRanges[i] = on ? 1f / t.NativeCacheRange : 0f;
            if (on) ranges++;
        }
        UploadArrayIfChanged(NativeActiveId, _nativeActive, _uploadedNativeStaticActive,
            ref _hasUploadedNativeStaticActive);
        UploadArrayIfChanged(NativeRangesId, _nativeInvRanges, _uploadedNativeStaticRanges,
            ref _hasUploadedNativeStaticRanges);
        // The note is logged only when the state flips between some slots ready and none ready.
        if (ranges > 0 && !_nativeReportedReady)
        {
            Plugin.Note("[native-depth] ACTIVE on all eligible cached-shadow slots (" +
                ranges + " currently ready, others populate via cached face renders).");
            _nativeReportedReady = true;
        }
        else if (ranges == 0 && _nativeReportedReady)
        {
            _nativeReportedReady = false;
            Plugin.Note("[native-depth] INACTIVE: all-native comparison awaiting maps or disabled.");
        }
    }

    // Per frame: relocate with the player, snap globals on refit, fade new slots.
    private void LateUpdate()
    {
        LateUpdateWork();
    }

    private void LateUpdateWork()
    {
        Camera cam = Utils.GetMainCamera();
        bool refit = false;
        // Refit when the camera turns far enough or has moved more than two
        // metres, at most once per reassign interval.
        if (_active && cam != null && Time.time >= _nextTurnReassign &&
            Vector3.Dot(cam.transform.forward, _lastForward) < TurnDot && !Loading())
        {
            _nextTurnReassign = Time.time + MovedDistance;
            Reassign(); refit = true;
        }
        else if (_active && cam != null && Time.time >= _nextTurnReassign && !Loading() &&
            (cam.transform.position - _lastReassignEye).sqrMagnitude > 4f)
        {
            _nextTurnReassign = Time.time + MovedDistance;
            Reassign(); refit = true;
        }
        bool loading = Loading();
        // The flag is always consumed. A reassign runs only if no refit happened this frame and
        // loading or teleport streaming is under way.
        if (_reassignSoon)
        {
            _reassignSoon = false;
            if (!refit && _active && (loading || TeleportStreaming())) Reassign();
        }
        if (_shrinkPools && _active) { _shrinkPools = false; ShrinkMovingPools(); }
        if (Swings.Count > 0) UpdateSwings();
        UpdateStandHandoffs();
        UpdateGhost();
        // Slot management above runs even while inactive; the moving-shadow work below needs
        // caching on, shader and cached shadows enabled, moving maps and camera present, and at
        // least one slot.
        if (!_active || !Plugin.UseShader.Value || !Plugin.CachedShadows || _dynMaps == null || _dynCamera == null || _slots.Length == 0) return;

        var characters = Character.GetAllCharacters();
        Camera moving = cam;
        if (moving == null) return;
        foreach (Tracked t in _slots)
        {
            if (t == null || t.Light == null) continue;
            // An awake rigidbody invalidates the slot once. After that, Ready is false and Dirty
            // is true, so only DirtyAt keeps moving ItemSettle ahead while the body moves.
            if (t.Body != null && !t.Body.IsSleeping())
            {
                // A moving physics body drops its settled cache and is
                // rebuilt once the rigidbody sleeps again.
                if (!t.Rolling) { t.Rolling = true; MovingLight(t.Light, true, "rolling"); }
                if (t.Ready || !t.Dirty)
                {
                    AbortStage(t);
                    t.Ready = false; t.Face = -1; t.Dirty = true;
                    UpdateGlobals(); WakeRenders();
                }
                t.DirtyAt = Time.time + ItemSettle;
                continue;
            }
            if (t.Rolling) { t.Rolling = false; MovingLight(t.Light, false, "settled"); }
            if (!t.Ready || t.Dirty) continue;
            Transform ri = t.Light.transform.root;
            // Movement is measured against the recorded root pose. The threshold is 0.25 m,
            // compared squared as 0.0625, or more than 2 degrees of rotation.
            if ((ri.position - t.RootPos).sqrMagnitude > 0.25f * 0.25f ||
                Quaternion.Angle(ri.rotation, t.RootRot) > 2f)
            {
                // A light that moved with a character is handed to the moving
                // path; any other moved fixture just rebuilds its cache.
                if (t.Light.GetComponentInParent<Character>() != null)
                {
                    // Release only restores shadows while caching is inactive, so Unsuppress is
                    // called directly before the light leaves both tracking collections.
                    Release(t); Unsuppress(t); ByLight.Remove(t.Light);
                    Lights.Remove(t);
                    MovingLight(t.Light, true, "carried");
                }
                else { t.Dirty = true; t.DirtyAt = Time.time; WakeRenders(); }
            }
        }
        // Sweep occasionally for destroyed drops.
        if (Time.frameCount % 60 == 0)
        {
            Items.RemoveAll(it => it == null);
            CleanupDroppedItems();
        }

        Vector3 eye = cam.transform.position;
        GeometryUtility.CalculateFrustumPlanes(cam, Frustum);
        // farCut is compared with squared distances below.
        float farCut = FarMovingCutoff(eye);
        CollectGatherLights(eye, farCut);
        long gatherTick = _benchSampling ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        if (GatherLights.Count == 0 && Items.Count == 0) { Casters.Clear(); _groupCount = 0; }
        else
        {
            GatherCasters(eye, characters);
            // Above 64 groups, a spatial grid is built, and MovingGroupCandidates queries it in
            // place of a scan of every group.
            if (_groupCount > 64) BuildMovingGroupGrid(eye);
        }
        if (_benchSampling) { _benchGatherTicks += System.Diagnostics.Stopwatch.GetTimestamp() - gatherTick; _benchGroups += _groupCount; }
        long hashTick = _benchSampling ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        DynCandidates.Clear();
        int movingNear = 0, movingFar = 0;
        bool releasedMoving = false;
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            DynFaces[slot] = 0;
            Tracked t = _slots[slot];
            if (t == null || !t.Ready || t.Light == null || !t.Light.isActiveAndEnabled) continue;
            Vector3 pos = t.FakeFlame ? t.Center : t.Light.transform.position;
            float range = Range(t);
            // The test box is a cube of side 2 × range around the light. When it is off-screen,
            // the face hashes are zeroed but the moving map is kept, so the faces are compared
            // afresh when visible again.
            if (!GeometryUtility.TestPlanesAABB(Frustum, new Bounds(pos, Vector3.one * (range * 2f))))
            {
                for (int face = 0; face < 6; face++) _faceHash[slot * 6 + face] = 0;
                continue;
            }
            int faces = 0; float nearest = float.PositiveInfinity; float faintness = float.PositiveInfinity;
            // The hashes start at 17 and fold in group hashes as h * 31 + Hash, so they depend on
            // group order. StableHash leaves out volatile groups.
            for (int face = 0; face < 6; face++) { FaceHashNow[face] = 17; StableHashNow[face] = 17; }
            if (_benchSampling) Array.Clear(FaceKindsNow, 0, 6);
            List<int> groups = _groupsBySlot[slot];
            if (groups == null) _groupsBySlot[slot] = groups = new List<int>(16); else groups.Clear();
            // Tiny lights, ultra slots and far slots beyond the moving cutoff
            // take no moving geometry.
            bool skipGroups = t.Tiny || slot >= UltraStart || (slot >= _near && (t.Center - eye).sqrMagnitude > farCut);
            List<int> candidates = !skipGroups && _groupCount > 64 ? MovingGroupCandidates(pos, range) : null;
            int count = skipGroups ? 0 : candidates == null ? _groupCount : candidates.Count;
            for (int g = 0; g < count; g++)
            {
                int gi = candidates == null ? g : candidates[g];
                Group grp = Groups[gi];
                if (!Within(grp, pos, range)) continue;
                // A group owned by this light's own stand casts no moving shadow for it.
                if (t.Stand != null && grp.Owner == t.Stand) continue;
                int mask = 0;
                // The caster face masks are OR'd, stopping early once all six faces are covered.
                for (int i = grp.Start, range2 = grp.Start + grp.Count; i < range2; i++)
                {
                    Caster c = Casters[i];
                    mask |= c.Faces(pos);
                    if (mask == 63) break;
                }
                // Benchmark: compare the coarse group faces with the per-caster faces.
                if (_benchSampling)
                {
                    int groupMask = FacesFor(grp.Center - pos, grp.Radius);
                    int coarseOnly = groupMask & ~mask, preciseOnly = mask & ~groupMask;
                    while (coarseOnly != 0) { coarseOnly &= coarseOnly - 1; _benchCoarseExtraFaceLinks++; }
                    while (preciseOnly != 0) { preciseOnly &= preciseOnly - 1; _benchPreciseAddedFaceLinks++; }
                }
                if (mask == 0) continue;
                groups.Add(gi);
                // Faintness is the smallest distance-to-range ratio of a volatile group. For
                // example, a group 3 m away in range 10 gives 0.3.
                if (grp.Volatile) faintness = Mathf.Min(faintness, (grp.Center - pos).magnitude / Mathf.Max(0.01f, range));
                nearest = Mathf.Min(nearest, (grp.Center - eye).sqrMagnitude);
                faces |= mask;
                for (int face = 0; face < 6; face++) if ((mask & (1 << face)) != 0)
                {
                    FaceHashNow[face] = FaceHashNow[face] * 31 + grp.Hash;
                    if (!grp.Volatile) StableHashNow[face] = StableHashNow[face] * 31 + grp.Hash;
                    if (_benchSampling) FaceKindsNow[face] |= grp.Kind;
                }
            }
            // A slot that lost all moving faces is cleared once. Freeing its cube is skipped while
            // a recorded buffer still awaits pre-cull.
            if (faces == 0)
            {
                if (_dynFacesLast[slot] != 0 || _dynActive[slot] > 0.5f)
                {
                    _dynFacesLast[slot] = 0; _dynActive[slot] = 0f;
                    _nativeMovingActive[slot] = 0f;
                    if (!_framePending) FreeDynSlot(slot);
                    releasedMoving = true;
                }
                _pickupInvalidFaces[slot] = 0;
                continue;
            }
            // Fake flames use origin 0, so their origin never counts as changed.
            int originLp = t.FakeFlame ? 0 : Quantize(pos, 500f);
            int draw = 0, partial = 0;
            for (int face = 0; face < 6; face++)
            {
                int arrayFace = slot * 6 + face;
                int hash = FaceHashNow[face];
                DynFaceHash[arrayFace] = hash;
                DynFaceLp[arrayFace] = originLp;
                DynFaceStable[arrayFace] = StableHashNow[face];
                if ((faces & (1 << face)) == 0) continue;
                // A face is kept when it was drawn last time, its hash matches, and no pickup
                // invalidated it. A moved origin forces a redraw only when (frame + arrayFace) % 4
                // == 0; for example, arrayFace 5 redraws on frames 3, 7, 11 and so on, which
                // spreads origin redraws out.
                if ((_dynFacesLast[slot] & (1 << face)) != 0 && hash == _faceHash[arrayFace] &&
                    (_pickupInvalidFaces[slot] & (1 << face)) == 0 &&
                    !(originLp != _faceLp[arrayFace] && (Time.frameCount + arrayFace) % 4 == 0))
                    continue; // retain this layer without rebuild
                draw |= 1 << face;
                // A face goes into partial when only volatile groups changed; that is, its stable
                // hash, origin and pickup state match.
                if ((_dynFacesLast[slot] & (1 << face)) != 0 && StableHashNow[face] == _faceStable[arrayFace] && (_pickupInvalidFaces[slot] & (1 << face)) == 0 && originLp == _faceLp[arrayFace])
                    partial |= 1 << face;
                if (_benchSampling)
                {
                    DynFaceKinds[arrayFace] = FaceKindsNow[face];
                    // The reason bits are 1 for a new face, 2 for a changed hash, 4 for a moved
                    // origin and 8 for a pickup, matching the counters below.
                    DynFaceReasons[arrayFace] = ((_dynFacesLast[slot] & (1 << face)) == 0 ? 1 : 0) |
                        (hash != _faceHash[arrayFace] ? 2 : 0) | (originLp != _faceLp[arrayFace] ? 4 : 0) |
                        ((_pickupInvalidFaces[slot] & (1 << face)) != 0 ? 8 : 0);
                }
            }
            if (faces != _dynFacesLast[slot] || draw != 0)
            {
                // The cadence depends on the squared distance to the nearest group: under 64 (8 m)
                // every frame, under 256 every second frame, under 576 every third, under 1024
                // every fourth, else every fifth. FaintEvery can only lengthen it.
                int every = nearest < 64f ? 1 : nearest < 256f ? 2 : nearest < 576f ? 3 : nearest < 1024f ? 4 : 5;
                if (Plugin.FaintCut && faintness < float.PositiveInfinity)
                    every = Mathf.Max(every, FaintEvery(faintness));
                // Right after a stand or drop change, rebuild regardless of cadence.
                bool uncertainLifecycle = Time.frameCount <=
                    Mathf.Max(_standChangedFrame, _dropChangedFrame) + 1;
                // A changed face set or a recent stand or drop change bypasses the cadence.
                // Otherwise (frame + slot) % every staggers slots across frames.
                if (faces != _dynFacesLast[slot] || uncertainLifecycle || (Time.frameCount + slot) % every == 0)
                {
                    DynDraw[slot] = draw; DynPartial[slot] = partial; DynFaces[slot] = faces; DynOrigin[slot] = pos; DynCandidates.Add(slot);
                    // The count covers only candidates without a physical moving cube, since those
                    // need a new one.
                    if (_dynPhysical[slot] < 0 && faces != 0)
                    {
                        if (slot < _near) movingNear++;
                        else movingFar++;
                    }
                }
            }
        }
        if (_benchSampling)
        {
            _benchHashTicks += System.Diagnostics.Stopwatch.GetTimestamp() - hashTick;
            _benchSamples++;
            _benchCandidates += DynCandidates.Count;
            foreach (int slot in DynCandidates)
            {
                int draw = DynDraw[slot];
                while (draw != 0)
                {
                    // draw & -draw isolates the lowest set bit, f becomes its face index, and draw
                    // &= draw - 1 clears it.
                    int bit = draw & -draw, f = 0;
                    while ((1 << f) != bit) f++;
                    int snapshotIndex = slot * 6 + f;
                    int kind = DynFaceKinds[snapshotIndex], reason = DynFaceReasons[snapshotIndex];
                    if ((kind & 1) != 0) _benchCharacterFaces++;
                    if ((kind & 2) != 0) _benchSwingFaces++;
                    if ((kind & 4) != 0) _benchMachineFaces++;
                    if ((kind & 8) != 0) _benchDropFaces++;
                    if ((kind & 16) != 0) _benchGhostFaces++;
                    if ((kind & 32) != 0) _benchStandFaces++;
                    if ((reason & 1) != 0) _benchNewFaces++;
                    if ((reason & 2) != 0) _benchChangedHashFaces++;
                    if ((reason & 4) != 0) _benchMovingLightFaces++;
                    if ((reason & 8) != 0) _benchPickupFaces++;
                    draw &= draw - 1; _benchFaces++;
                }
            }
        }
        // When nothing needs drawing, arrays are uploaded only if a slot was released above.
        if (DynCandidates.Count == 0)
        {
            if (releasedMoving) { UploadDynActive(); UploadNativeMovingActive(); }
            return;
        }
        // Apply the frame budget before reserving and allocating moving cubes.
        if (GameLimited)
        {
            // The budget may drop candidates, so the new-cube counts are recomputed from the
            // survivors.
            HoldToGameBudget(DynCandidates, DynDraw, eye);
            if (DynCandidates.Count == 0)
            { if (releasedMoving) { UploadDynActive(); UploadNativeMovingActive(); } return; }
            movingNear = movingFar = 0;
            foreach (int c in DynCandidates)
            {
                if (_dynPhysical[c] >= 0 || DynFaces[c] == 0) continue;
                if (c < _near) movingNear++; else movingFar++;
            }
        }
        ReserveNewMovingCubes(movingNear, movingFar);
        _movingDenied.Clear();
        // Allocate in the camera's candidate order.
        for (int i = DynCandidates.Count - 1; i >= 0; i--)
        {
            int slot = DynCandidates[i]; if (DynFaces[slot] == 0) continue;
            if (!EnsureDynSlot(slot)) _movingDenied.Add(slot);
        }
        bool evicted = false;
        if (_movingDenied.Count > 0)
        {
            // NearerFirst is static, so the eye and slots it compares with are placed in static
            // fields before sorting.
            Vector3 evictEye = eye; s_sortCam = evictEye; s_sortSlots = _slots;
            _movingDenied.Sort(NearerFirst); // nearest starved first
            foreach (int slot in _movingDenied)
                if (EvictFurther(slot, evictEye)) { evicted = true; EnsureDynSlot(slot); }
            // Candidates still lacking a cube after eviction are dropped. The loop runs backward,
            // so RemoveAt leaves the unvisited indices valid.
            for (int i = DynCandidates.Count - 1; i >= 0; i--)
            {
                int slot = DynCandidates[i];
                if (DynFaces[slot] != 0 && _dynPhysical[slot] < 0) DynCandidates.RemoveAt(i); // starved
            }
        }
        if (DynCandidates.Count == 0) { if (evicted || releasedMoving) { UploadDynActive(); UploadNativeMovingActive(); } return; }
        // Reuse one command buffer, executed at pre-cull of the main camera.
        if (_frameCb == null) _frameCb = new CommandBuffer { name = "WireMovingShadows" };
        // One buffer is cleared and refilled each frame; RunFrame executes it.
        _frameCb.Clear();
        for (int ci = 0; ci < DynCandidates.Count; ci++)
        {
            int slot = DynCandidates[ci]; Tracked t = _slots[slot]; int faces = DynFaces[slot];
            DynTarget(slot, out RenderTexture fastDyn, out int fastLocal);
            // A native-only build draws into the scratch cube from face 0. Otherwise the slot's
            // cube layer in the shared array is used, starting at fastLocal * 6.
            RenderTexture target = _builtNativeOnly ? _movScratch : fastDyn;
            int baseFace = _builtNativeOnly ? 0 : fastLocal * 6;
            int draw = DynDraw[slot];
            bool nativeUpdate = EnsureNativeMovingTier(slot < _near);
            // A slot's first moving use sets up its native moving entry.
            if (nativeUpdate && _dynFacesLast[slot] == 0) InitNativeMovingSlot(t, fastLocal);
            for (int face = 0; face < 6; face++)
                if ((draw & (1 << face)) != 0)
                {
                    int arrayFace = slot * 6 + face;
                    // The hashes are committed only for redrawn faces. Faces skipped by cadence
                    // keep the old values and are compared again next frame.
                    _faceHash[arrayFace] = DynFaceHash[arrayFace];
                    _faceLp[arrayFace] = DynFaceLp[arrayFace];
                    _faceStable[arrayFace] = DynFaceStable[arrayFace];
                }
            // Faces present last time but absent now get a clearing pass; a newly active slot
            // treats all six as previously present. For example, last 0b000111 and now 0b000011
            // give substitute 0b000100.
            int substitute = (faces != 0 && _dynFacesLast[slot] == 0 ? 63 : _dynFacesLast[slot]) & ~faces;
            if (draw != 0)
                DrawMovingDirect(t, fastLocal, draw, DynOrigin[slot], slot * 6,
                    _dynFacesLast[slot] == 0, _dynFacesLast[slot] == 0 ? 0 : DynPartial[slot]);
            for (int face = 0; face < 6; face++) if ((substitute & (1 << face)) != 0)
            {
                if (_combine == null) _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(target, 0, CubemapFace.Unknown, baseFace + face));
                // Pass 2 of the combine material is drawn as a single three-vertex procedural
                // triangle into the face, and its stored rect is reset.
                _frameCb.DrawProcedural(Matrix4x4.identity, _combine, 2, MeshTopology.Triangles, 3);
                _dynRect[slot * 6 + face] = default;
            }
            if (nativeUpdate)
            {
                int publicMask = draw | substitute;
                for (int face = 0; face < 6; face++) if ((publicMask & (1 << face)) != 0)
                {
                    bool faded = (draw & (1 << face)) != 0 && (substitute & (1 << face)) == 0;
                    RectInt touched; touched = faded ? _nativeMovingTouched[slot * 6 + face] : default;
                    // In a native-only build, a drawn face with an empty touched rect is not
                    // queued.
                    if (!_builtNativeOnly || !faded || (touched.width > 0 && touched.height > 0))
                        QueueNativeMovingFace(t, target, baseFace + face, fastLocal, face, touched);
                }
            }
            _nativeMovingActive[slot] = nativeUpdate && !_nativeMovingFailed && faces != 0 ? 1f : 0f;
            // The range is clamped to at least 1, so the inverse never exceeds 1.
            _nativeMovingInvRanges[slot] = 1f / Mathf.Max(1f, Range(t));
            _dynFacesLast[slot] = faces; _dynActive[slot] = faces != 0 ? 1f : 0f;
            _pickupInvalidFaces[slot] = 0;
        }
        // This hands the recorded buffer to RunFrame for the next main-camera pre-cull.
        _framePending = true;
        UploadDynActive();
        UploadNativeMovingActive();
        UploadNativeMovingRanges();
    }

    private void Update()
    {
        bool changed = false;
        foreach (Tracked t in _slots)
            if (t != null && t.Ready && t.Fade < 1f)
            {
                // Fade rises by deltaTime up to 1, so a new slot fades in over about one second,
                // and globals are republished only on frames where a fade changed.
                t.Fade = Mathf.Min(1f, t.Fade + Time.deltaTime); changed = true;
            }
        if (changed) UpdateGlobals();
    }

    private static Matrix4x4[] BuildFaceViews()
    {
        var views = new Matrix4x4[6];
        for (int i = 0; i < 6; i++)
        {
            // Each face rotation comes from LookRotation with a negated z scale, and the view
            // matrix is its inverse.
            Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.LookRotation(FaceForward[i], FaceUp[i]), new Vector3(1f, 1f, -1f));
            views[i] = m.inverse;
        }
        return views;
    }

    internal static void BenchmarkVanillaShadows(bool on)
    {
        if (s_benchVanillaShadows == on) return;
        s_benchVanillaShadows = on;
        foreach (Tracked t in Lights)
            if (t != null && t.Light != null)
            {
                // Turning vanilla shadows on restores every light; turning them off re-suppresses
                // only while caching is active.
                if (on) Unsuppress(t);
                else if (Instance != null && Instance._active) Suppress(t);
            }
    }

    // Benchmark switch: skip executing the moving-shadow command buffer.
    internal static void BenchmarkSkipMovingGpu(bool skip)
    {
        ShadowCache c = Instance;
        if (c == null || c._benchmarkSkipMovingGpu == skip) return;
        c._benchmarkSkipMovingGpu = skip;
        // While execution was skipped the moving maps were not written, so their faces are
        // invalidated to force redraws.
        if (!skip) c.InvalidateMovingFaces();
    }

    private void OnEnable()
    {
        Camera.onPreCull += RunFrame;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= RunFrame;
    }

    private void RunFrame(Camera cam)
    {
        // UploadDynPhysical runs for every camera's pre-cull; the rest runs only for the main
        // camera.
        UploadDynPhysical();
        if (cam != Utils.GetMainCamera()) return;
        UploadLightPositions();
        if (!_framePending) return;
        _framePending = false;
        // The pending flag is cleared even when execution is skipped for benchmarking.
        if (!_benchmarkSkipMovingGpu) Graphics.ExecuteCommandBuffer(_frameCb);
    }

    // Equipment visuals changed: drop a character's cached renderers, or mark
    // the owning piece as changed.
    internal static void EquipmentVisualChanged(VisEquipment visual)
    {
        if (visual == null) return;
        Character c = visual.GetComponentInParent<Character>();
        // A character ancestor takes precedence; otherwise the owning piece is reported at its
        // position with 0 as the second argument.
        if (c != null) { CharacterRenderers.Remove(c); return; }
        Piece p = visual.GetComponentInParent<Piece>();
        if (p != null) PieceChanged(p.transform.position, 0f, p);
    }
}
