/*
 * Hands a fixed array of shadow slots to tracked lights and feeds the results to global shader
 * data, and also shades unshadowed point lights in screen tiles. Each reassign pass drops dead and
 * carried lights, then scores every light by Reach (distance from the player minus half its range)
 * and Priority (from the camera eye). It sorts the lights, evicts occupants that fell out of
 * range, and fills the near, main and ultra slot ranges through FindSlot. A ready, visible map
 * moves into a near slot in two steps: BeginNearPromotion parks a candidate wrapper in the near
 * slot, and CompleteNearPromotion later swaps the original in. While _batchingReassign is set,
 * Take, Release and UpdateGlobals skip their shader uploads, and the finally block then uploads
 * once. The tiled pass gathers up to 256 point lights with their screen rectangles, bins them per
 * 16-pixel tile with a compute kernel and shades them in one procedural draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Runs one full reassignment pass, which can change any slot, and asks for another pass on
        /// the next frame.
        /// </summary>
        private void ReassignCore()
        {
            bool selfOff = Plugin.Shadows.Value == Plugin.ShadowMode.Off;
            // Any missing prerequisite, including failed resource creation, turns the cache off
            // and frees every slot.
            if (!Plugin.CachedShadows || !Plugin.UseShader.Value || DistanceShader == null || selfOff ||
                !EnsureResources())
            {
                SetActive(false);
                ReleaseAll();
                // keepNative is true only when this mod's shadow mode is Off while caching and the
                // shader are on. The lights then stay suppressed, and KeepsOwnShadows no longer
                // spares temporary lights because it also tests the Off mode.
                bool keepNative = selfOff && Plugin.CachedShadows && Plugin.UseShader.Value;
                foreach (var o in Lights)
                {
                    if (keepNative) Suppress(o);
                    else Unsuppress(o);
                }

                return;
            }

            SetActive(true);
            Camera cam = Utils.GetMainCamera();
            Player me = Player.m_localPlayer;
            // This return comes before _batchingReassign is set, so a frame without a camera
            // leaves the upload state untouched.
            if (cam == null) return;
            // From here until the finally block, Take, Release and UpdateGlobals leave the shader
            // globals alone, and the finally block uploads them once for the whole pass.
            _batchingReassign = true;
            try
            {
            // Range is measured from the local player where there is one, otherwise from the camera;
            // priority is measured from the camera eye.
            Vector3 playerPos = me != null ? me.transform.position : cam.transform.position;
            Vector3 eye = cam.transform.position;
            _lastForward = cam.transform.forward;
            _lastReassignEye = cam.transform.position;
            // near is 60 and ultra is 150. The slot release check adds 15 to each, so near and
            // main slots are given up past a reach of 75 and ultra slots past 165.
            float near = Plugin.Distance, ultra = Mathf.Max(near, Plugin.UltraDistance);
            GeometryUtility.CalculateFrustumPlanes(cam, ReassignFrustum);
            // No local player yet: use the pre-spawn position and a frustum that covers everything.
            if (me == null && PreSpawnAt(out var preSpawnPos))
            {
                playerPos = preSpawnPos;
                // The eye is set 1.6 units above the pre-spawn point. The huge orthographic box
                // makes every light test as inside the frustum.
                eye = preSpawnPos + Vector3.up * 1.6f;
                GeometryUtility.CalculateFrustumPlanes(
                    Matrix4x4.Ortho(-100000f, 100000f, -100000f, 100000f, -100000f, 100000f),
                    ReassignFrustum);
            }

            // Release slots whose light was destroyed first so the freed slots are reusable in this pass.
            bool deadWrapper = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                var t = _slots[i];
                if (t == null || t.Light != null) continue;
                Release(t);
                deadWrapper = true;
            }

            // The single '|' makes RemoveAll run even when a dead wrapper was already found, and
            // Forget runs if either one cleaned something up.
            if (Lights.RemoveAll(t => t.Light == null) > 0 | deadWrapper) Forget();
            // The loop walks backwards because carried lights are removed from Lights inside it.
            for (int i = Lights.Count - 1; i >= 0; i--)
            {
                var t = Lights[i];
                Light light = t.Light;
                if (light == null) continue;
                // Lights that are not items skip the carried and stand checks once they were
                // registered more than 5 seconds ago.
                if (!t.Item && Time.time - t.RegisteredAt > 5f) continue;
                // A light now parented under a character is carried: drop its wrapper and its map.
                if (light.GetComponentInParent<Character>() != null)
                {
                    Release(t);
                    DropKept(t);
                    Unsuppress(t);
                    ByLight.Remove(light);
                    Lights.RemoveAt(i);
                    MovingLight(light, true, "carried");
                    continue;
                }

                // Update handheld glow every reassign, not only at register.
                bool loose = LooseItemGlow(light);
                if (t.Tiny != loose)
                    t.Tiny = loose;
                // On a stand the item rests; it no longer follows a body.
                if
                (
                    t.Body != null
                    && (
                        light.GetComponentInParent<ItemStand>() != null
                        || light.GetComponentInParent<ArmorStand>() != null
                    )
                )
                {
                    t.Body = null;
                    if (t.Rolling)
                    {
                        t.Rolling = false;
                        MovingLight(light, false, "settled");
                    }
                }
            }

            // Reach is measured from playerPos and Priority from eye, and these can differ when a
            // player exists. WantTier stays 0 unless tiering is on.
            foreach (var t in Lights)
            {
                if (_active && !t.Suppressed) Suppress(t);
                t.Reach = Reach(t, playerPos);
                t.Priority = Priority(t, eye);
                t.WantTier = _tiered ? WantTier(t, cam) : 0;
            }

            // The slot loop below runs in this sorted order, so the lights that sort first get the
            // first chance to claim or evict slots.
            Lights.Sort(ByPriority);

            for (int i = 0; i < _slots.Length; i++)
            {
                // A freed dynamic slot with no faces left in use is recycled once no frame is pending.
                if (!_framePending && _dynPhysical[i] >= 0 && _dynFacesLast[i] == 0 &&
                    _dynActive[i] <= 0f)
                    FreeDynSlot(i);
                // Example: an occupant of main slot 5 with a reach of 80 is released because 80 >
                // 60 + 15. The same light in an ultra slot stays until its reach passes 165.
                if (_slots[i] != null && (_slots[i].Reach > (i >= UltraStart ? ultra : near) + KeepMargin ||
                                          !Allowed(_slots[i])))
                    Release(_slots[i]);
            }

            // promotions counts near slots already held by promotion candidates. No more than 3 moves
            // into near slots are started in one pass.
            int promotions = 0;
            for (int i = 0; i < _near; i++)
                if (_slots[i] != null && _slots[i].PromotionFrom != null) promotions++;
            int rest = _slots.Length;
            int rear = UltraStart;
            foreach (var t in Lights)
            {
                // The light has a promotion in progress. The candidate is dropped if the light
                // already sits in a near slot, became handheld glow or moved past near range.
                // Otherwise the candidate copies the new scores so FindSlot compares current
                // values.
                if (t.PromotionTo != null)
                {
                    var candidate = t.PromotionTo;
                    if (t.Slot < _near || t.Tiny || t.Reach > near)
                        Release(candidate);
                    else
                    {
                        candidate.Priority = t.Priority;
                        candidate.Reach = t.Reach;
                    }

                    continue;
                }
                if (!Allowed(t))
                {
                    t.NearEligibleSince = -1f;
                    continue;
                }
                // Beyond near range, only a light with no slot tries the ultra slots. A light that
                // already holds a slot keeps it until the release check above removes it.
                if (t.Reach > near)
                {
                    t.NearEligibleSince = -1f;
                    if (t.Slot < 0 && t.Reach <= ultra && _ultra > 0)
                    {
                        int u = FindSlot(rear, rest, t.Priority, true);
                        if (u >= 0) Take(t, u);
                    }

                    continue;
                }

                bool full = !t.Tiny;
                int c;
                if (t.Slot >= 0)
                {
                    // A held map outside the near slots moves into them, at most a few per pass.
                    if (promotions >= MaxPromotions || t.Slot < _near || !full)
                    {
                        t.NearEligibleSince = -1f;
                        continue;
                    }

                    // A ready visible map waits for a stable dwell before it is promoted.
                    if (t.Ready && KeepReadyVisibleSlot(t) &&
                        !Loading() && Time.time >= _fillUntil)
                    {
                        // The dwell clock starts on the first eligible pass. Any pass that fails
                        // an earlier check resets it to -1, so the light must stay eligible for
                        // NearPromotionStableSeconds in a row.
                        if (t.NearEligibleSince < 0f)
                        {
                            t.NearEligibleSince = Time.time;
                            Timing.Count(Timing.Part.NearPromotionDeferred);
                        }

                        if (Time.time - t.NearEligibleSince < NearPromotionStableSeconds)
                            continue;
                    }

                    c = FindSlot(0, _near, t.Priority, true);
                    if (c < 0) continue;
                    // A ready, visible map keeps drawing from its current slot while the candidate
                    // renders in the near slot. Any other map is released here and retaken in slot
                    // c further down.
                    if (KeepReadyVisibleSlot(t))
                    {
                        t.NearEligibleSince = -1f;
                        BeginNearPromotion(t, c);
                        promotions++;
                        continue;
                    }
                    t.NearEligibleSince = -1f;
                    Release(t);
                    promotions++;
                }
                else if (t.Tiny)
                {
                    // Handheld glow takes free slots only, never evicting another light.
                    c = FindSlot(_near, rear, t.Priority, false);
                    // Both searches run with evict false, so nothing is released. Max prefers the
                    // main pool because its indices are higher: c=9 and f=2 gives 9, while c=-1
                    // and f=2 gives 2.
                    int f = FindSlot(0, _near, t.Priority, false);
                    c = Mathf.Max(c, f);
                }
                else if (full)
                {
                    // Near slots first, then the main pool.
                    c = FindSlot(0, _near, t.Priority, true);
                    if (c < 0) c = FindSlot(_near, rear, t.Priority, true);
                }
                else
                {
                    // Main pool first, then a free near slot.
                    c = FindSlot(_near, rear, t.Priority, true);
                    if (c < 0) c = FindSlot(0, _near, t.Priority, false);
                }

                // Past that, fall back to the ultra slots.
                if (c < 0 && t.Slot < 0 && _ultra > 0) c = FindSlot(rear, rest, t.Priority, true);
                if (c < 0) continue;
                // ReleasedFrame is stamped only when a ready map was released, so this is true
                // only for a light that lost a ready map earlier in this same frame.
                bool releasedNow = t.ReleasedFrame == Time.frameCount;
                Take(t, c);
                // Such a light landing in a near slot also counts against the per-pass cap of 3.
                if (releasedNow && c < _near && promotions < MaxPromotions) promotions++;
            }

            if (_tiered)
            {
                // Cancel pending resizes that are no longer wanted, and queue a resize for maps
                // larger than their light now wants.
                foreach (var t in _slots)
                {
                    // Slots whose map has no tier recorded (a negative _mapTier) are skipped.
                    if (t == null || t.Light == null || t.Slot < 0 || _mapTier[t.Slot] < 0f) continue;
                    int mapped = (int)_mapTier[t.Slot];
                    // A pending size-only rerender is canceled once the wanted tier is no longer
                    // below the mapped one. The light must not be rendering a face, have door
                    // faces pending or be interacting.
                    if (t.Dirty && t.SizeOnly && t.Face < 0 && t.WantTier >= mapped && t.DoorFaces == 0 &&
                        !t.Interact)
                    {
                        t.Dirty = false;
                        t.SizeOnly = false;
                        Timing.Count(Timing.Part.ResizeCanceled);
                    }

                    // Only settled maps are queued for a size change. They must be ready, clean,
                    // idle and not in a promotion pair on either side.
                    if (t.WantTier < mapped && t.Ready && !t.Dirty && t.Face < 0 && t.PromotionTo == null &&
                        t.PromotionFrom == null)
                    {
                        t.Dirty = true;
                        t.DirtyAt = Time.time;
                        t.SizeOnly = true;
                        Timing.Count(Timing.Part.SizeChange);
                        Timing.Count(Timing.Part.ResizeUpgrade);
                    }
                }

                long poolT0 = Timing.Start();
                SizePoolsForWaiting();
                CompactPools();
                Timing.Stop(Timing.Part.Pools, poolT0);
            }
            }
            finally
            {
                _batchingReassign = false;
                UpdateGlobals();
            }

            // Asks for the next reassign on the following frame.
            WakeAt(Time.frameCount + 1);
        }

        /// <summary>
        /// Answers whether a map should be protected: promotion moves it through a candidate, and
        /// FindSlot never evicts it.
        /// </summary>
        private static bool KeepReadyVisibleSlot(Tracked t)
        {
            // A ready map whose light is active, within reach and inside the view frustum.
            if (t == null || !t.Ready || t.Light == null || !t.Light.isActiveAndEnabled ||
                t.Reach > 75f)
                return false;
            float range = Range(t);
            // The light's range is tested as a cube of side 2 * range around it. A light with a
            // range of 0 or less never counts as visible.
            return range > 0f && GeometryUtility.TestPlanesAABB(ReassignFrustum,
                new Bounds(t.Light.transform.position, Vector3.one * (range * 2f)));
        }

        /// <summary>
        /// Creates a candidate wrapper for the same Light that renders into the near slot while the
        /// original keeps its current slot and map.
        /// </summary>
        private void BeginNearPromotion(Tracked original, int nearSlot)
        {
            // The call does nothing if a promotion is already linked or the near slot was filled
            // since FindSlot returned it.
            if (original.PromotionTo != null || _slots[nearSlot] != null) return;
            var near = new Tracked
            {
                Light = original.Light, Lod = original.Lod, Slot = nearSlot, Reach = original.Reach,
                Priority = original.Priority, Tiny = original.Tiny,
                Item = original.Item, Stand = original.Stand, LitAt = original.LitAt,
                Body = original.Body,
                OriginalShadows = original.OriginalShadows,
                OriginalShadowLod = original.OriginalShadowLod,
                OriginalShadowStrength = original.OriginalShadowStrength,
                OriginalShadowNearPlane = original.OriginalShadowNearPlane,
                Sconce = original.Sconce, FakeFlame = original.FakeFlame, WantTier = original.WantTier,
                PromotionFrom = original, Dirty = true, DirtyAt = Time.time
            };
            original.PromotionTo = near;
            _slots[nearSlot] = near;
            // Counts a second promotion of the same light within 15 seconds.
            if (Time.time - original.LastNearPromotionAt < 15f)
                Timing.Count(Timing.Part.NearPromotionRepeat);
            original.LastNearPromotionAt = Time.time;
            Timing.Count(Timing.Part.NearPromoted);
            WakeRenders();
        }

        /// <summary>
        /// Swaps the original light into the near slot its candidate has been filling, and frees
        /// the slot the original held before.
        /// </summary>
        private void CompleteNearPromotion(Tracked candidate)
        {
            var original = candidate.PromotionFrom;
            int nearSlot = candidate.Slot;
            // The swap only happens if the pair links still match and both slots still hold their
            // wrappers. If anything has drifted, the candidate alone is released and the original
            // keeps its old slot.
            if (original == null || original.Light == null || original.PromotionTo != candidate ||
                original.Slot < _near || original.Slot >= _slots.Length || nearSlot < 0 ||
                nearSlot >= _near || _slots[nearSlot] != candidate || _slots[original.Slot] != original)
            {
                Release(candidate);
                return;
            }
            int oldSlot = original.Slot;
            // changed records whether either wrapper had unfinished work, so that the original
            // renders again after the swap.
            bool changed = original.Dirty || original.Face >= 0 || original.DoorFaces != 0 ||
                            candidate.Dirty || candidate.DoorFaces != 0;
            AbortStage(original);
            // The old slot is emptied in place rather than through Release, so the original keeps
            // its suppression and its forced animators. Its old map is always freed, never kept.
            _slots[oldSlot] = null;
            _dynActive[oldSlot] = 0f;
            _dynFacesLast[oldSlot] = 0;
            _nativeMovingActive[oldSlot] = 0f;
            _pickupInvalidFaces[oldSlot] = 0;
            FreeDynSlot(oldSlot);
            FreeSlotMap(oldSlot);
            _slots[nearSlot] = original;
            original.Slot = nearSlot;
            // The original takes over the candidate's cache center and root pose, so the map now
            // in the near slot matches the position data uploaded for it.
            original.Center = candidate.CacheCenter;
            original.CacheCenter = candidate.CacheCenter;
            original.RootPos = candidate.RootPos; original.RootRot = candidate.RootRot;
            original.NativeCacheRange = candidate.NativeCacheRange;
            original.Ready = true;
            original.Face = -1; original.Staged = false; original.DoorFaces = 0; original.DoorPrepared = false;
            original.Dirty = changed;
            original.DirtyAt = Time.time;
            original.PromotionTo = null;
            candidate.PromotionFrom = null;
            // With Slot -1 and both links cleared, the candidate is out of every slot and link.
            candidate.Slot = -1;
            UploadDynActive();
            UploadNativeMovingActive();
            UpdateGlobals();
        }

        /// <summary>
        /// Returns the first empty slot in [from, to) without releasing anything. Otherwise, if
        /// evict is set, it releases and returns the worst eligible occupant, and it returns -1
        /// when there is none.
        /// </summary>
        private int FindSlot(int from, int to, float priority, bool evict)
        {
            int worst = -1;
            // An occupant is only evicted when it is worse by a margin; the near slots use their own margin.
            float bar = priority + (from == 0 && to == _near ? NearSwapMargin : SwapMargin);
            for (int i = from; i < to; i++)
            {
                if (_slots[i] == null) return i;
                // Promotion candidates, maps being rendered and ready visible maps are never evicted.
                if (evict && _slots[i].PromotionFrom == null && _slots[i].Face < 0 && !KeepReadyVisibleSlot(_slots[i]) && _slots[i].Priority > bar)
                {
                    worst = i;
                    bar = _slots[i].Priority;
                }
            }

            // Release runs only after the scan, so an empty slot found later in the range returns
            // before anything is released.
            if (worst >= 0) Release(_slots[worst]);
            return worst;
        }

        /// <summary>
        /// Returns the distance to the near edge of half the light's range. Example: a range of 10
        /// at 70 units gives 65, which is past near range but inside the 75 keep limit.
        /// </summary>
        private static float Reach(Tracked t, Vector3 at)
        {
            // An inactive or destroyed light gets MaxValue, which is beyond every range check.
            if (t.Light == null || !t.Light.gameObject.activeInHierarchy) return float.MaxValue;
            return Vector3.Distance(t.Light.transform.position, at) - Range(t) * 0.5f;
        }

        // Lower is better. A light just lit keeps top priority for a moment. After that, distance
        // and range cost decide, relieved for lights in view by their projected size and intensity.
        private static float Priority(Tracked t, Vector3 eye)
        {
            if (t.Light == null || !t.Light.gameObject.activeInHierarchy) return float.MaxValue;
            // The -1000 boost lasts 2 seconds after LitAt and never applies to handheld glow.
            if (Time.time - t.LitAt < 2f && !t.Tiny) return -1000f;
            Vector3 center = t.Light.transform.position;
            float range = Range(t);
            float distance = Vector3.Distance(center, eye);
            float reachPenalty = Mathf.Max(0f, distance - range);
            float score = 0.42f * reachPenalty + 0.28f * distance;

            bool visibleBounds = GeometryUtility.TestPlanesAABB(ReassignFrustum,
                new Bounds(center, Vector3.one * (range * 2f)));
            if (!visibleBounds)
            {
                // Out of view: strongly behind lights in view.
                score = score * OffscreenWeight + 2f;
            }
            else
            {
                // In view: a small screen-size and intensity term breaks ties between nearby lights.
                float projected = distance <= range ? 1f : Mathf.Clamp01(range / distance);
                float intensity = Mathf.Clamp01(SteadyIntensity(t) / 1.5f);
                score -= ScreenWeight * projected * (0.5f + 0.5f * intensity);
            }
            if (!t.Tiny) return score;
            // Handheld glow ranks behind the other lights.
            return score + TinyRank;
        }

        /// <summary>
        /// Returns the intensity used by Priority. The LightFlicker lookup is done only once per
        /// wrapper, and FlickerLooked stops it from repeating even when no component exists.
        /// </summary>
        private static float SteadyIntensity(Tracked t)
        {
            // A low point in the flicker cycle should not demote a light; use its base intensity.
            if (t.Flicker == null && !t.FlickerLooked)
            {
                t.FlickerLooked = true;
                t.Flicker = t.Light.GetComponent<LightFlicker>();
            }

            // A disabled flicker component falls back to the light's current intensity.
            if (t.Flicker != null && t.Flicker.enabled) return FlickerBaseIntensity.Invoke(t.Flicker);
            return t.Light.intensity;
        }

        // Temporary lights that cast shadows natively keep them unless the mod's shadows are off.
        private static bool KeepsOwnShadows(Tracked t)
        {
            return t.Temporary &&
                   (t.OriginalShadowLod || t.OriginalShadows != LightShadows.None) &&
                   Plugin.Shadows.Value != Plugin.ShadowMode.Off;
        }

        /// <summary>
        /// Turns off a light's native shadows and its shadow LOD flag so that only the cached map
        /// or the tiled pass lights it. The Suppressed flag keeps repeated calls from doing
        /// anything.
        /// </summary>
        private static void Suppress(Tracked t)
        {
            if (t.Suppressed || t.Light == null) return;
            // Lights that keep their own shadows are left untouched and stay marked as not
            // suppressed.
            if
            (
                KeepsOwnShadows(t)
            ) return;
            t.Suppressed = true;
            if (t.Lod != null) ShadowLod.Invoke(t.Lod) = false;
            t.Light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Restores the recorded native shadow settings. A light that was under shadow LOD control
        /// gets its LOD flag back, with native shadows set to None and strength 0.
        /// </summary>
        private static void Unsuppress(Tracked t)
        {
            if (!t.Suppressed || t.Light == null) return;
            t.Suppressed = false;
            if (t.Lod != null) ShadowLod.Invoke(t.Lod) = t.OriginalShadowLod;
            t.Light.shadows = t.OriginalShadowLod ? LightShadows.None : t.OriginalShadows;
            if (t.OriginalShadowLod) t.Light.shadowStrength = 0f;
        }

        /// <summary>
        /// Acts only when the state changes. It prunes destroyed lights first, so Suppress and
        /// Unsuppress only see live ones.
        /// </summary>
        private void SetActive(bool active)
        {
            if (_active == active) return;
            _active = active;
            Lights.RemoveAll(l => l.Light == null);
            foreach (var t in Lights)
                if (active) Suppress(t);
                else Unsuppress(t);
        }

        /// <summary>
        /// Puts a light into a slot and suppresses its native shadows. The map is either reused at
        /// once or marked dirty for rendering.
        /// </summary>
        private void Take(Tracked t, int slot)
        {
            Timing.Count(Timing.Part.SlotTaken);
            t.Slot = slot;
            _slots[slot] = t;
            Suppress(t);

            // Keep the animators around the light running while it holds a slot; Release restores
            // their culling modes.
            t.Animators.Clear();
            t.AnimatorModes.Clear();
            // The animator root is the enclosing Piece if there is one, otherwise the light's
            // parent, otherwise the light itself.
            var piece = t.Light.GetComponentInParent<Piece>();
            Transform root = piece != null
                ? piece.transform
                : t.Light.transform.parent != null ? t.Light.transform.parent : t.Light.transform;
            foreach (var a in root.GetComponentsInChildren<Animator>(true))
            {
                // Only animators that were not already AlwaysAnimate are recorded, so Release sets
                // back exactly the modes that were changed.
                if (a.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
                t.Animators.Add(a);
                t.AnimatorModes.Add(a.cullingMode);
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            t.DoorFaces = 0;
            t.DoorPrepared = false;
            t.NearEligibleSince = -1f;
            // Lights that take a slot while loading or inside the fill window are flagged to snap
            // on their first map.
            t.SnapOnFirstMap = Loading() || Time.time < _fillUntil;

            t.Interact = false;
            t.Face = -1;
            // A kept map for this light is made ready straight away at full fade. Its upload waits
            // for the end of the pass while batching.
            if (ReuseKept(t, slot))
            {
                Timing.Count(Timing.Part.KeptMapReused);
                t.Dirty = false;
                t.Ready = true;
                t.Fade = 1f;
                if (!_batchingReassign) UpdateGlobals();
                else Timing.Count(Timing.Part.ReusedUploadBatched);
            }
            else
            {
                t.Dirty = true;
                t.DirtyAt = Time.time;
                t.Ready = false;
            }
        }

        /// <summary>
        /// Empties a light's slot, frees or keeps its map, restores its animators and resets its
        /// render state. The light stays in Lights.
        /// </summary>
        private void Release(Tracked t)
        {
            if (t == null) return;
            // The link is cleared before the recursive call, so releasing the candidate does not
            // come back to the original.
            if (t.PromotionTo != null)
            {
                var near = t.PromotionTo; t.PromotionTo = null; near.PromotionFrom = null;
                Release(near);
            }
            if (t.PromotionFrom != null)
            {
                if (t.PromotionFrom.PromotionTo == t) t.PromotionFrom.PromotionTo = null;
                t.PromotionFrom = null;
            }
            // A wrapper without a slot stops here once its promotion links are cleared.
            if (t.Slot < 0) return;
            Timing.Count(Timing.Part.SlotReleased);
            // Only clear the pointer if it still refers to this Tracked.
            if (t.Slot < _slots.Length && _slots[t.Slot] == t) _slots[t.Slot] = null;
            if (t.Slot >= 0 && t.Slot < MaxSlots)
            {
                _dynActive[t.Slot] = 0f;
                _dynFacesLast[t.Slot] = 0;
                _nativeMovingActive[t.Slot] = 0f;
                FreeDynSlot(t.Slot);
                if (!KeepMap(t)) FreeSlotMap(t.Slot);
            }

            // ReleasedFrame is stamped only for ready maps, and ReassignCore reads it back within
            // the same frame.
            if (t.Ready) t.ReleasedFrame = Time.frameCount;
            AbortStage(t);
            t.Slot = -1;
            t.Face = -1;
            t.DoorFaces = 0;
            t.DoorPrepared = false;
            t.Ready = false;
            t.Fade = 0f;
            t.Interact = false;
            t.SnapOnFirstMap = false;
            if (t.Light != null)
            {
                for (int i = 0; i < t.Animators.Count; i++)
                    if (t.Animators[i] != null)
                        t.Animators[i].cullingMode = t.AnimatorModes[i];
                t.Animators.Clear();
                t.AnimatorModes.Clear();
                // While the cache is active, a light without a slot stays suppressed and goes
                // without native shadows.
                if (!_active) Unsuppress(t);
            }

            // A batched release leaves the upload to the finally block of ReassignCore.
            if (_batchingReassign) return;
            // While teleport streaming, leave the upload to the next reassign.
            if (TeleportStreaming())
            {
                _reassignSoon = true;
                return;
            }

            UpdateGlobals();
        }

        /// <summary>
        /// Clears every slot and tells the shader that no slot is in use.
        /// </summary>
        private void ReleaseAll()
        {
            System.Array.Clear(_pickupInvalidFaces, 0, _pickupInvalidFaces.Length);
            System.Array.Clear(_nativeMovingActive, 0, MaxSlots);
            UploadNativeMovingActive();
            // Each Release here may upload globals and set the count to the slot array length.
            // CountId is therefore zeroed last.
            foreach (var t in _slots) Release(t);
            DropAllKept();
            System.Array.Clear(_nativeActive, 0, MaxSlots);
            Shader.SetGlobalFloatArray(NativeActiveId, _nativeActive);
            Shader.SetGlobalFloat(CountId, 0f);
        }

        /// <summary>
        /// Uploads the live world position of each ready slot's light, with w = 1 for a fake flame.
        /// Empty or unready slots get a far-away 1e9 position with w = 0.
        /// </summary>
        private void UploadLightPositions()
        {
            bool changed = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                var t = _slots[i];
                Vector4 now = new Vector4(1e9f, 1e9f, 1e9f, 0f);
                if (t != null && t.Ready && t.Light != null)
                {
                    Vector3 pos = t.Light.transform.position;
                    now = new Vector4(pos.x, pos.y, pos.z, t.FakeFlame ? 1f : 0f);
                }
                // Only upload when something changed.
                Vector4 prev = _lightNow[i];
                // The array is sent only when some slot's value actually changed, which avoids a
                // global upload on frames where nothing moved.
                if (prev.x != now.x || prev.y != now.y || prev.z != now.z || prev.w != now.w)
                {
                    _lightNow[i] = now;
                    changed = true;
                }
            }
            if (changed) Shader.SetGlobalVectorArray(LightNowId, _lightNow);
        }

        // Uploads each slot's cache center and fade, the slot count and the near count.
        private void UpdateGlobals()
        {
            // During a reassign pass this returns at once. The finally block calls it again after
            // the flag is cleared.
            if (_batchingReassign) return;
            for (int i = 0; i < _slots.Length; i++)
            {
                var t = _slots[i];
                Vector3 center = t != null ? t.CacheCenter : Vector3.zero;
                // Only ready slots with a live light publish their cache center, with their fade
                // in w. All other slots get the 1e9 position with 0 fade.
                _slotData[i] = t != null && t.Ready && t.Light != null
                    ? new Vector4(center.x, center.y, center.z, t.Fade)
                    : new Vector4(1e9f, 1e9f, 1e9f, 0f);
            }

            Shader.SetGlobalVectorArray(LightsId, _slotData);
            Shader.SetGlobalFloat(CountId, _slots.Length);
            Shader.SetGlobalFloat(NearCountId, _near);
            UploadTierMaps();
        }

        // -------------------------------------------------------------------
        // Tiled pass: a compute shader bins the unshadowed point lights into
        // screen tiles, then one procedural draw shades them.
        // -------------------------------------------------------------------
        private bool TiledWanted =>
            Plugin.TiledLights != null && Plugin.TiledLights.Value && Plugin.UseShader.Value &&
            TiledShader != null && TiledShader.isSupported && TiledCompute != null &&
            SystemInfo.supportsComputeShaders;

        /// <summary>
        /// Runs the tiled light pass for one camera: gather the lights, bin them per tile on the
        /// GPU, then shade them with a single draw.
        /// </summary>
        private void TiledFrame(Camera cam)
        {
            if (!TiledWanted)
            {
                // When the pass is not wanted, it is turned off and LitWanted is passed through to
                // TiledOff.
                TiledOff(LitWanted);
                return;
            }

            // A different camera starts from a clean state.
            if (_tCam != cam)
            {
                TiledOff(false);
                _tCam = cam;
            }

            // The tile pass reads the camera's depth texture.
            if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                // The depth mode is added only if the camera lacked it, and _tAddedDepth records
                // that this pass turned it on.
                cam.depthTextureMode |= DepthTextureMode.Depth;
                _tAddedDepth = true;
            }

            if (_tPosBuf == null) TiledMake();
            // The frame that captures the lookup texture records no tiled draw.
            if (!_tHaveLut)
            {
                TiledCapture(cam);
                return;
            }

            int n = _tCount = TiledGather(cam);
            int width = cam.pixelWidth, height = cam.pixelHeight;
            // Tiles are 16 pixels and rounded up: 1920x1080 gives 120 by 68 tiles. The tile buffer
            // holds 64 four-byte entries per tile and is rebuilt when the tile grid changes.
            int tilesX = (width + TileSize - 1) / TileSize, tilesY = (height + TileSize - 1) / TileSize;
            if (_tTileBuf == null || tilesX != _tTilesX || tilesY != _tTilesY)
            {
                _tTileBuf?.Release();
                _tTileBuf = new ComputeBuffer(tilesX * tilesY * PerTile, 4);
                _tTilesX = tilesX;
                _tTilesY = tilesY;
            }

            // At least one element is written even when no light was gathered.
            _tPosBuf.SetData(_tPos, 0, 0, Mathf.Max(1, n));
            _tColorBuf.SetData(_tColor, 0, 0, Mathf.Max(1, n));
            _tRectBuf.SetData(_tRect, 0, 0, Mathf.Max(1, n));
            Shader.SetGlobalBuffer(TiledPosId, _tPosBuf);
            Shader.SetGlobalFloat(TiledCountId, n);
            var screen = new Vector4(width, height, tilesX, n);
            // HDR targets add the light; LDR targets use the LDR variant's blend.
            bool hdr = cam.allowHDR;
            // HDR uses One/One additive blending. LDR uses DstColor/Zero, which multiplies the
            // existing color.
            _tMat.SetFloat(SrcId, hdr ? (float)BlendMode.One : (float)BlendMode.DstColor);
            _tMat.SetFloat(DstId, hdr ? (float)BlendMode.One : (float)BlendMode.Zero);
            if (hdr) _tMat.DisableKeyword("WIRE_LDR");
            else _tMat.EnableKeyword("WIRE_LDR");
            // The command buffer is rebuilt each frame, so it stays empty when no light was
            // gathered.
            _tCb.Clear();
            if (n > 0)
            {
                _tCb.SetComputeVectorParam(TiledCompute, WireScreenId, screen);
                _tCb.SetComputeBufferParam(TiledCompute, _tKernel, TiledRectId, _tRectBuf);
                _tCb.SetComputeBufferParam(TiledCompute, _tKernel, TileLightsId, _tTileBuf);
                // One thread group is dispatched per tile.
                _tCb.DispatchCompute(TiledCompute, _tKernel, tilesX, tilesY, 1);
                _tCb.SetGlobalBuffer(TileLightsId, _tTileBuf);
                _tCb.SetGlobalBuffer(TiledColorId, _tColorBuf);
                _tCb.SetGlobalVector(WireScreenId, screen);
                RecordReceiverProjection(_tCb);
                _tCb.SetGlobalTexture(AttenId, _tLut);
                _tCb.DrawProcedural(Matrix4x4.identity, _tMat, 0, MeshTopology.Triangles, 3);
            }

            TiledCheckOnce(n, width, height);
        }

        /// <summary>
        /// Fills _tPos, _tColor and _tRect for up to 256 lights and returns their count. Rejected
        /// lights are counted in _tWhy by reason.
        /// </summary>
        private int TiledGather(Camera cam)
        {
            Matrix4x4 view = cam.worldToCameraMatrix;
            Matrix4x4 proj = cam.projectionMatrix;
            float w = cam.pixelWidth, h = cam.pixelHeight;
            float near = cam.nearClipPlane;
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            bool kelvin = GraphicsSettings.lightsUseColorTemperature;
            bool linearSpec = GraphicsSettings.lightsUseLinearIntensity;
            int n = 0;
            Array.Clear(_tWhy, 0, _tWhy.Length);
            foreach (var t in Lights)
            {
                // The cap follows the order of Lights, so after a reassign the highest-ranked
                // lights are gathered first.
                if (n >= MaxTiled) break;
                Light light = t != null ? t.Light : null;
                if (light == null)
                {
                    _tWhy[0]++;
                    continue;
                }

                if (!light.isActiveAndEnabled)
                {
                    _tWhy[1]++;
                    continue;
                }

                Vector3 pos = light.transform.position;
                float range = light.range;
                if (range <= 0f)
                {
                    _tWhy[4]++;
                    continue;
                }

                // Reject lights wholly behind the near plane, then project the corners of the
                // range box to get the light's screen rectangle.
                Vector3 vp = view.MultiplyPoint3x4(pos);
                // Camera view space looks down -z, so depth is the negated z value.
                float depth = -vp.z;
                if (depth + range < near)
                {
                    _tWhy[5]++;
                    continue;
                }

                Vector4 rect;
                // A range sphere that reaches the near plane would have corners behind the camera,
                // so it covers the whole screen instead.
                if (depth - range <= near)
                {
                    rect = new Vector4(0f, 0f, w, h);
                }
                else
                {
                    float minX = float.MaxValue, minY = float.MaxValue;
                    float maxX = float.MinValue, maxY = float.MinValue;
                    // Because projection is linear, each corner of the range cube is c0 plus the
                    // range-scaled projection columns with signs ±1. The bits of e choose those
                    // signs.
                    Vector4 cx = proj.GetColumn(0) * range, cy = proj.GetColumn(1) * range,
                            cz = proj.GetColumn(2) * range;
                    Vector4 c0 = proj * new Vector4(vp.x, vp.y, vp.z, 1f);
                    for (int e = 0; e < 8; e++)
                    {
                        float sx = (e & 1) != 0 ? 1f : -1f, sy = (e & 2) != 0 ? 1f : -1f,
                              sz = (e & 4) != 0 ? 1f : -1f;
                        float cw = c0.w + sx * cx.w + sy * cy.w + sz * cz.w;
                        // Clip coordinates are divided by w and mapped from -1..1 to pixels.
                        float x = ((c0.x + sx * cx.x + sy * cy.x + sz * cz.x) / cw * 0.5f + 0.5f) * w;
                        float y = ((c0.y + sx * cx.y + sy * cy.y + sz * cz.y) / cw * 0.5f + 0.5f) * h;
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }

                    // The rectangle is padded by one pixel, and it is dropped only when it lies
                    // fully off screen.
                    rect = new Vector4(minX - 1f, minY - 1f, maxX + 1f, maxY + 1f);
                    if (rect.z < 0f || rect.x > w || rect.w < 0f || rect.y > h)
                    {
                        _tWhy[6]++;
                        continue;
                    }
                }

                // Only plain point lights without a cookie are shaded here.
                if (light.type != LightType.Point || light.cookie != null)
                {
                    _tWhy[2]++;
                    continue;
                }

                // Lights suppressed by the cache have no native shadows, so they pass this check
                // and are shaded here.
                if (light.shadows != LightShadows.None)
                {
                    _tWhy[3]++;
                    continue;
                }

                if (light.intensity <= 0f)
                {
                    _tWhy[4]++;
                    continue;
                }

                int s = t.Slot;
                // A light counts as ready only if it has a map and its slot still points back to
                // its wrapper.
                bool ready = t.Ready && s >= 0 && s < _slots.Length && _slots[s] == t;
                // xyz world pos, w = 1/range^2.
                _tPos[n] = new Vector4(pos.x, pos.y, pos.z, 1f / (range * range));
                _tColor[n] = UnityLightColor(light, linear, kelvin, linearSpec);
                // w: the light's shadow slot, or -1 when it has no ready map.
                _tColor[n].w = ready ? s : -1f;
                _tRect[n] = rect;
                n++;
            }

            return n;
        }
    }
}
