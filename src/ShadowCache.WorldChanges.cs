/*
 * Keeps cached point-light shadow state in step with world changes: lights switching on, moving
 * lights, doors swinging, pieces being placed, and dropped items settling, moving or being
 * removed. Each event finds the tracked lights whose range plus the change's radius reaches the
 * change. A light whose map is not ready, is dirty or has a staged face render is marked fully
 * dirty; otherwise the touched cube faces are ORed into DoorFaces for a partial redraw. Static
 * lists (Swings, Placements, Drops, PlacedDrops, Resting) carry state between the event hooks and
 * the updaters UpdateSwings, UpdatePlacements, ReviewResting and CleanupDroppedItems. While the
 * player is interacting, visible changes are also routed through StrongestNow toward
 * FinishStrongest.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Anything under a Piece counts as lasting. Otherwise a ZNetView decides through
        /// m_persistent, and with neither present only a TimedDestruction parent makes the light
        /// temporary, which LightEnabled then skips.
        /// </summary>
        private static bool IsTemporary(Light light)
        {
            if (light.GetComponentInParent<Piece>() != null) return false;
            ZNetView znet = light.GetComponentInParent<ZNetView>();
            if (znet != null) return !znet.m_persistent;
            return light.GetComponentInParent<TimedDestruction>() != null;
        }
        /// <summary>
        /// True only for a light under an ItemDrop that is not a piece and is mounted on neither an
        /// ItemStand nor an ArmorStand.
        /// </summary>
        private static bool LooseItemGlow(Light light)
        {
            ItemDrop item = light.GetComponentInParent<ItemDrop>();
            return item != null && !item.IsPiece() && light.GetComponentInParent<ItemStand>() == null && light.GetComponentInParent<ArmorStand>() == null;
        }
        /// <summary>
        /// A null lod passes a null Light, which the overload then ignores.
        /// </summary>
        internal static void Unregister(LightLod lod) { Unregister(lod != null ? lod.GetComponent<Light>() : null); }
        private static void Unregister(Light light)
        {
            Tracked tracked;
            // ReferenceEquals rather than Unity's == so that a destroyed Light, which == reports
            // as null, can still be found and removed from ByLight.
            if (ReferenceEquals(light, null) || !ByLight.TryGetValue(light, out tracked)) return;
            // Slot and kept data are released only when an instance exists, but the ByLight and
            // Lights entries are removed in every case.
            if (Instance != null) { Instance.Release(tracked); Instance.DropKept(tracked); }
            ByLight.Remove(light);
            Lights.Remove(tracked);
        }
        internal static void LightEnabled(Light light)
        {
            if (Instance == null || !Instance._active || light == null) return;
            // While loading or teleport streaming, nothing is rendered; a later reassignment is
            // requested instead.
            if (Loading() || TeleportStreaming()) { _reassignSoon = true; return; }
            Tracked tracked;
            if (!ByLight.TryGetValue(light, out tracked)) return;
            if (tracked.Temporary) return;
            ShadowCache cache = Instance;
            // A light without a slot competes for one only if the local player is within 60 of it
            // by Reach. If Reassign still gives it no slot, the call ends here.
            if (tracked.Slot < 0)
            {
                Player local = Player.m_localPlayer;
                if (local == null || Reach(tracked, local.transform.position) > 60f) return;
                tracked.LitAt = Time.time;
                cache.Reassign();
                if (tracked.Slot < 0) return;
            }
            // snap is read before RenderNow runs and holds when the light asks to snap on its
            // first map or the fill window up to _fillUntil is still open.
            bool snap = tracked.SnapOnFirstMap || Time.time < _fillUntil;
            // Instant is true only for the duration of the RenderNow call below and is cleared
            // straight after it.
            tracked.Instant = true;
            if (!tracked.Ready || tracked.Dirty || tracked.Face >= 0) cache.RenderNow(tracked);
            tracked.Instant = false;
            float lodBase = tracked.Lod != null && tracked.Lod.m_lightLod ? LodBaseRange(tracked.Lod) : 0f;
            // Example: light.range 6 with an LOD base range of 12 gives Fade 0.5. A snap, or no
            // LOD base range, gives full Fade 1.
            tracked.Fade = snap || lodBase <= 0f ? 1f : Mathf.Clamp01(light.range / lodBase);
            cache.UpdateGlobals();
        }

        /// <summary>
        /// Turns soft shadows on or off for a moving point light. Wisp lights go to
        /// DisableWispShadows instead. When shadows are enabled, the near plane is raised to at
        /// least ItemSettle, or for a rolling item to beyond the bounds of every non-particle
        /// renderer under its root, so that those renderers fall inside the near plane.
        /// </summary>
        internal static void MovingLight(Light light, bool on, string why)
        {
            if (light == null || light.type != LightType.Point) return;
            if (IsWispLight(light)) { DisableWispShadows(light, light.GetComponent<LightLod>()); return; }
            // Switching off always goes through; only switching on is restricted to torches when
            // the reason is "carried".
            if (on && why == "carried" && !IsTorch(light)) return;
            light.shadows = on ? LightShadows.Soft : LightShadows.None;
            if (!on) return;
            float nearPlane = ItemSettle;
            if (why == "rolling")
            {
                foreach (Renderer r in light.transform.root.GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer) continue;
                    // Example: renderer bounds centred 0.3 from the light with extents magnitude
                    // 0.2 give 0.5, so the near plane becomes at least 0.5.
                    nearPlane = Mathf.Max(nearPlane, Vector3.Distance(light.transform.position, r.bounds.center) + r.bounds.extents.magnitude);
                }
            }
            light.shadowNearPlane = Mathf.Max(light.shadowNearPlane, nearPlane);
            light.shadowStrength = 1f;
            light.shadowNormalBias = 0f;
        }
        private static bool IsTorch(Light light)
        {
            // Walks from the light up to the root, matching "torch" in any object name regardless
            // of case.
            for (Transform t = light.transform; t != null; t = t.parent)
                if (t.name.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// True while the interaction counter is above zero or a player removal is running.
        /// </summary>
        private static bool Interacting { get { return s_interaction > 0 || s_removing; } }

        #region Actions
        internal static void RemovedByPlayer(ItemDrop item)
        {
            // The previous value is restored in finally, so nested calls keep the outer flag even
            // if DropRemoved throws.
            bool wasRemoving = s_removing;
            s_removing = true;
            try { DropRemoved(item); }
            finally { s_removing = wasRemoving; }
        }


        /// <summary>
        /// Frustum planes from the main camera are computed at most once per frame and cached in
        /// InteractView, keyed by s_viewFrame. A ready light whose shadow can reach the screen is
        /// marked Interact, and s_lastChange records the change centre that FinishStrongest
        /// measures from. Without a main camera nothing is marked.
        /// </summary>
        private static void Interacted(Tracked t, Vector3 center, float radius)
        {
            if (s_viewFrame != Time.frameCount)
            {
                Camera c = Utils.GetMainCamera();
                if (c == null) return;
                GeometryUtility.CalculateFrustumPlanes(c, InteractView);
                s_viewFrame = Time.frameCount;
            }
            if (t.Ready && ShadowOnScreen(InteractView, center, radius, RestingPosition(t.Light), Range(t)))
            { t.Interact = true; s_lastChange = center; }
        }

        // The ORIGINAL cube is intact while the new one fills, so keeping it costs zero light quality.
        private static bool PatchVisible(ShadowCache c, Tracked t)
        {
            // When the map is not ready, any staged face render is aborted and the light becomes
            // fully dirty. Returning false tells callers that a partial patch is not possible.
            if (!t.Ready)
            {
                if (t.Face >= 0) { c.AbortStage(t); t.Face = -1; }
                t.Dirty = true; t.DirtyAt = Time.time; t.SizeOnly = false;
                return false;
            }
            if (t.Face >= 0) { c.AbortStage(t); t.Face = -1; }
            // A pending dirty mark can no longer be SizeOnly, because geometry near the light has
            // changed as well.
            if (t.Dirty) t.SizeOnly = false;
            return true;
        }

        /// <summary>
        /// Among slotted ready lights with Interact set and DoorFaces pending, picks the one with
        /// the highest intensity weighted by linear falloff from s_lastChange. Only one of its door
        /// faces is rendered now. Example: intensity 2, range 10 and a change 4 away give 2 × (1 −
        /// 0.4) = 1.2.
        /// </summary>
        private void FinishStrongest()
        {
            Tracked pick = null;
            float best = 0f;
            foreach (Tracked t in _slots)
            {
                if (t == null || t.Light == null || !t.Interact || t.DoorFaces == 0 || !t.Ready) continue;
                // The range is floored at 0.01 so the falloff division never divides by zero.
                float r = Mathf.Max(0.01f, Range(t));
                // Measured against the LIGHT, which sits at its rest spot and does not move with a swing.
                float strength = t.Light.intensity * Mathf.Max(0f, 1f - Vector3.Distance(RestingPosition(t.Light), s_lastChange) / r);
                if (strength > best) { best = strength; pick = t; }
            }
            if (pick == null || !PatchVisible(this, pick)) return;
            // Prefers pending faces that face the change. If none overlap, x & -x keeps the lowest
            // set bit: DoorFaces 0b010100 gives 0b000100.
            int now = FacesFor(s_lastChange - pick.Center, 0f) & pick.DoorFaces;
            if (now == 0) now = pick.DoorFaces & -pick.DoorFaces;
            // The other pending faces are set aside so RenderDoorFace sees only the chosen face,
            // then ORed back so they stay pending.
            int rest = pick.DoorFaces & ~now;
            pick.DoorFaces = now;
            RenderDoorFace(pick);
            pick.DoorFaces |= rest;
            s_strongest = pick;
            // Interact is cleared only when no face at all remains pending after the restore.
            if (pick.DoorFaces == 0) pick.Interact = false;
            UpdateGlobals();
        }

        private static void StrongestNow()
        {
            if (Instance == null) return;
            // During a removal the request is deferred: s_removedFrame keeps the frame of the
            // first deferred request until the pending flag is set again.
            if (s_removing) { if (!s_strongestPending) s_removedFrame = Time.frameCount; s_strongestPending = true; }
            else s_strongestThisFrame = true;
        }

        #endregion

        #region NewPieces
        /// <summary>
        /// Restarts the "UpdateLoop" coroutine on every active LightLod of the newly placed pieces
        /// within a single call, then empties the list so each piece is handled once.
        /// </summary>
        private static void LightsTogether()
        {
            foreach (Piece p in s_newLights)
            {
                if (p == null) continue;
                foreach (LightLod lod in p.GetComponentsInChildren<LightLod>())
                {
                    if (lod == null || !lod.isActiveAndEnabled) continue;
                    lod.StopCoroutine("UpdateLoop");
                    lod.StartCoroutine("UpdateLoop");
                }
            }
            s_newLights.Clear();
        }

        /// <summary>
        /// Records a Placement for a newly placed piece, holding its shadow-casting renderers,
        /// their bounding sphere padded by 0.1, the current frame and a 3 second lifetime. A piece
        /// that carries a LightLod is also queued for LightsTogether.
        /// </summary>
        private static void PlacedNow(Piece piece)
        {
            if (piece.GetComponentInChildren<LightLod>() != null) s_newLights.Add(piece);
            // A ParticleSystemRenderer is the light's own spray, not a caster.
            Renderer[] rs = Array.FindAll(piece.GetComponentsInChildren<Renderer>(), r => r.shadowCastingMode != ShadowCastingMode.Off && !SeeThrough(r) && !(r is ParticleSystemRenderer));
            if (rs.Length == 0) return;
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) b.Encapsulate(r.bounds);
            Placements.Add(new Placement { Root = piece.transform, Renderers = rs, Center = b.center, Radius = b.extents.magnitude + 0.1f, Hash = piece.GetInstanceID(), Frame = Time.frameCount, Until = Time.time + 3f });
        }

        /// <summary>
        /// Runs backward so RemoveAt never skips an entry. A placement is spent when its root is
        /// gone or 3 seconds have passed. From the second frame after placing, it is also spent
        /// once no tracked light in reach has pending work (dirty, staged face or door faces) with
        /// its light box inside the view.
        /// </summary>
        private void UpdatePlacements()
        {
            Camera camera = Utils.GetMainCamera();
            if (camera != null) GeometryUtility.CalculateFrustumPlanes(camera, PlacementView);
            for (int i = Placements.Count - 1; i >= 0; i--)
            {
                Placement p = Placements[i];
                bool spent = p.Root == null || Time.time > p.Until;
                if (!spent && Time.frameCount > p.Frame + 1)
                {
                    spent = true;
                    foreach (Tracked t in _slots)
                    {
                        if (t == null || t.Light == null) continue;
                        float reach = Range(t) + p.Radius;
                        if ((t.Center - p.Center).sqrMagnitude > reach * reach) continue;
                        if (!t.Dirty && t.Face < 0 && t.DoorFaces == 0) continue;
                        // The test box is a cube with side twice the light's range, centred on the
                        // light. With no camera, any in-reach light with pending work keeps the
                        // placement.
                        if (camera == null || GeometryUtility.TestPlanesAABB(PlacementView,
                            new Bounds(t.Light.transform.position, Vector3.one * (Range(t) * 2f)))) { spent = false; break; }
                    }
                }
                if (spent) Placements.RemoveAt(i);
            }
        }
        #endregion

        #region Doors
        /// <summary>
        /// The first call for a door builds a Swing from its casting, non-see-through renderers,
        /// padded by 0.5. Every call extends the swing by 0.4 s and cancels Ending, and its
        /// renderers go into SwingHidden. Each reached light either becomes fully dirty, when it
        /// cannot be patched, or gains the faces facing the door.
        /// </summary>
        internal static void DoorMoved(Door door)
        {
            Timing.Count(Timing.Part.DoorMovedEvent);
            ShadowCache c = Instance;
            if (c == null || !c._active) return;
            Swing sw = Swings.Find(x => x.Door == door);
            if (sw == null)
            {
                Renderer[] rs = Array.FindAll(door.GetComponentsInChildren<Renderer>(), r => r.shadowCastingMode != ShadowCastingMode.Off && !SeeThrough(r));
                if (rs.Length == 0) return;
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                sw = new Swing
                {
                    Door = door,
                    Animator = door.GetComponentInChildren<Animator>(),
                    Renderers = rs,
                    Center = b.center,
                    Radius = b.extents.magnitude + 0.5f
                };
                Swings.Add(sw);
            }
            sw.Until = Time.time + 0.4f;
            sw.Ending = false;

            NoteChange(sw.Center, sw.Radius);
            foreach (Renderer r in sw.Renderers) SwingHidden.Add(r);

            // Existing ready patches remain valid: only the swinging door renderers are shadow-excluded.
            for (int i = 0; i < c._slots.Length; i++)
            {
                Tracked t = c._slots[i];
                if (t == null || t.Light == null || !Reaches(t, sw)) continue;
                if (!PatchVisible(c, t))
                {
                    t.DoorFaces = 0; t.DoorPrepared = false;
                    t.Dirty = true; t.DirtyAt = Time.time;
                    Interacted(t, sw.Center, sw.Radius);
                    continue;
                }
                // Faces are measured from the light's resting position here, while the drop paths
                // below measure from t.Center.
                t.DoorFaces |= FacesFor(sw.Center - RestingPosition(t.Light), sw.Radius);
                Timing.Count(Timing.Part.ByDoor);
                t.DoorPrepared = false;   // membership changed while the swing animates: rescan
                Interacted(t, sw.Center, sw.Radius);
            }
            StrongestNow();
            c.WakeRenders();
        }

        /// <summary>
        /// Requires an enabled, non-particle, casting renderer. The loop stops before the root, so
        /// it checks activeSelf on every ancestor except the root itself.
        /// </summary>
        private static bool CastsHere(Renderer r)
        {
            if (r == null || !r.enabled || r is ParticleSystemRenderer || r.shadowCastingMode == ShadowCastingMode.Off) return false;
            for (Transform t = r.transform; t != null && t.parent != null; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }
        #endregion

        #region Drops
        /// <summary>
        /// The placed sphere is built from renderers that currently cast. When none do, it falls
        /// back to CurrentPosition with ItemRadius. Pickup faces are marked at the current position
        /// before the maps are patched.
        /// </summary>
        private static void PlaceDrop(DropCaster d)
        {
            d.Placed = true;
            Bounds b = default(Bounds);
            bool any = false;
            foreach (Renderer r in d.Renderers)
            {
                if (r == null || !CastsHere(r)) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            d.PlacedCenter = any ? b.center : d.CurrentPosition;
            d.PlacedRadius = any ? b.extents.magnitude + 0.1f : ItemRadius;
            PlacedDrops.Add(d);
            _dropChangedFrame = Time.frameCount;
            MarkDropFaces(d.CurrentPosition);
            IntoCachedMaps(d);
        }

        /// <summary>
        /// Patches the cached maps of every light whose range plus the drop radius reaches the
        /// drop. If the drop is not the item carrying the light and the light is DoorPrepared, the
        /// drop's renderers are added as static item renderers.
        /// </summary>
        private static void IntoCachedMaps(DropCaster d)
        {
            ShadowCache c = Instance;
            if (c == null || !c._active) return;
            NoteChange(d.PlacedCenter, d.PlacedRadius);
            for (int i = 0; i < c._slots.Length; i++)
            {
                Tracked t = c._slots[i];
                if (t == null || t.Light == null) continue;
                float reach = Range(t) + d.PlacedRadius;
                if ((t.Center - d.PlacedCenter).sqrMagnitude > reach * reach) continue;
                // During interaction PatchVisible decides. Otherwise a light that has a staged
                // render, is not ready, or is already dirty is simply made fully dirty.
                if (Interacting ? !PatchVisible(c, t) : t.Face >= 0 || !t.Ready || t.Dirty)
                {
                    if (t.Face >= 0) { c.AbortStage(t); t.Face = -1; }
                    t.Dirty = true; t.DirtyAt = Time.time; t.DoorPrepared = false;
                    if (Interacting) Interacted(t, d.PlacedCenter, d.PlacedRadius);
                    continue;
                }
                t.DoorFaces |= FacesFor(d.PlacedCenter - t.Center, d.PlacedRadius);
                Timing.Count(Timing.Part.ByFood);
                if (t.DoorPrepared && d.Item != t.Light.GetComponentInParent<ItemDrop>())
                    foreach (Renderer r in d.Renderers) AddStaticItemRenderer(t, r);
                if (Interacting) Interacted(t, d.PlacedCenter, d.PlacedRadius);
            }
            if (Interacting) StrongestNow();
            c.WakeRenders();
        }

        /// <summary>
        /// Passes a placed drop's casting renderers to the Placement list with a 3 second lifetime,
        /// reusing its placed sphere.
        /// </summary>
        private static void BridgeDrop(DropCaster d)
        {
            if (d.Item == null) return;
            Renderer[] rs = Array.FindAll(d.Renderers, r => r != null && CastsHere(r));
            if (rs.Length == 0) return;
            Placements.Add(new Placement { Root = d.Item.transform, Renderers = rs, Center = d.PlacedCenter, Radius = d.PlacedRadius, Hash = d.Item.GetInstanceID(), Frame = Time.frameCount, Until = Time.time + 3f });
        }

        /// <summary>
        /// Does nothing unless the drop is placed. Placed is cleared only after the maps have been
        /// patched.
        /// </summary>
        private static void UnplaceDrop(DropCaster d)
        {
            if (!d.Placed) return;
            PlacedDrops.Remove(d);
            OutOfCachedMaps(d);
            d.Placed = false;
        }

        /// <summary>
        /// Mirrors IntoCachedMaps for a drop that leaves. The drop's renderers are taken out of
        /// Explicit, and the render wake-up is scheduled two frames ahead instead of right away.
        /// </summary>
        private static void OutOfCachedMaps(DropCaster d)
        {
            ShadowCache c = Instance;
            if (c == null || !c._active) return;
            NoteChange(d.PlacedCenter, d.PlacedRadius);
            for (int i = 0; i < c._slots.Length; i++)
            {
                Tracked t = c._slots[i];
                if (t == null || t.Light == null) continue;
                float reach = Range(t) + d.PlacedRadius;
                if ((t.Center - d.PlacedCenter).sqrMagnitude > reach * reach) continue;
                if (Interacting ? !PatchVisible(c, t) : t.Face >= 0 || !t.Ready || t.Dirty)
                {
                    if (t.Face >= 0) { c.AbortStage(t); t.Face = -1; }
                    t.Dirty = true; t.DirtyAt = Time.time; t.DoorPrepared = false;
                    if (Interacting) Interacted(t, d.PlacedCenter, d.PlacedRadius);
                    continue;
                }
                int faces = FacesFor(d.PlacedCenter - t.Center, d.PlacedRadius);
                t.DoorFaces |= faces;
                Timing.Count(Timing.Part.ByFood);
                if (faces != 0 && Interacting) Interacted(t, d.PlacedCenter, d.PlacedRadius);
                if (t.DoorPrepared && d.Renderers != null)
                    for (int r = t.Explicit.Count - 1; r >= 0; r--)
                        if (Array.IndexOf(d.Renderers, t.Explicit[r]) >= 0)
                        {
                            t.Explicit.RemoveAt(r);
                            t.ExplicitSub.RemoveAt(r);
                        }
            }
            if (Interacting) StrongestNow();
            c.WakeAt(Time.frameCount + 2);
        }

        /// <summary>
        /// Sets pickup-invalid faces for every ready light in reach, indexed by slot. FakeFlame
        /// lights measure from t.Center instead of the light position.
        /// </summary>
        private static void MarkDropFaces(Vector3 pos)
        {
            ShadowCache c = Instance;
            if (c == null || !c._active) return;
            for (int i = 0; i < c._slots.Length; i++)
            {
                Tracked t = c._slots[i];
                if (t == null || t.Light == null || !t.Ready) continue;
                Vector3 source = t.FakeFlame ? t.Center : t.Light.transform.position;
                float reach = Range(t) + ItemRadius;
                if ((source - pos).sqrMagnitude <= reach * reach)
                    c._pickupInvalidFaces[i] |= FacesFor(pos - source, ItemRadius);
            }
        }

        /// <summary>
        /// Moves renderers that have no collider and are not on a static layer onto the "piece"
        /// layer, caching the layer index in s_pieceLayer. The item then moves from FarItems to
        /// Items without being duplicated and is placed unless it is mounted or already placed.
        /// </summary>
        internal static void FoodMadePiece(ItemDrop item)
        {
            if (ZNetView.m_forceDisableInit || item == null) return;
            ShadowCache c = Instance;
            if (c == null || !c._active) return;
            if (s_pieceLayer < 0) s_pieceLayer = LayerMask.NameToLayer("piece");
            if (s_pieceLayer >= 0)
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && r.GetComponent<Collider>() == null
                        && (StaticLayerMask & (1 << r.gameObject.layer)) == 0) r.gameObject.layer = s_pieceLayer;
            FarItems.Remove(item);
            if (!Items.Contains(item)) Items.Add(item);
            DropCaster d = GetDrop(item, item.transform.position);
            if (!d.Mounted && !d.Placed) PlaceDrop(d);
        }

        /// <summary>
        /// Returns the existing DropCaster or builds one. Particle, trail, line and see-through
        /// renderers are excluded. CanCacheGeometry stays true only without any Animator or
        /// Animation and with MeshRenderers alone. Unmounted drops join DropVisuals and mark their
        /// faces.
        /// </summary>
        private static DropCaster GetDrop(ItemDrop it, Vector3 pos)
        {
            DropCaster d;
            if (Drops.TryGetValue(it, out d)) return d;
            d = new DropCaster { Item = it, Body = it.GetComponent<Rigidbody>(), Mounted = it.GetComponentInParent<ItemStand>() != null,
                CurrentPosition = pos, StaticPosition = pos, CurrentRotation = it.transform.rotation, StaticRotation = it.transform.rotation, LastMotion = Time.time };
            d.Renderers = Array.FindAll(it.GetComponentsInChildren<Renderer>(true), r => !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer) && !SeeThrough(r));
            d.CanCacheGeometry = it.GetComponentInChildren<Animator>(true) == null && it.GetComponentInChildren<Animation>(true) == null;
            foreach (Renderer r in d.Renderers)
                if (!(r is MeshRenderer)) d.CanCacheGeometry = false;
            if (!d.Mounted) foreach (Renderer r in d.Renderers) DropVisuals.Add(r);
            Drops[it] = d;
            _dropChangedFrame = Time.frameCount;
            if (!d.Mounted) MarkDropFaces(pos);
            return d;
        }

        /// <summary>
        /// A resting item counts as restored when it has no DropCaster, is unmounted but unplaced,
        /// has moved more than 0.02 (square 0.0004), or is loose with an awake body. Restored loose
        /// drops are unplaced and reset.
        /// </summary>
        private static void ReviewResting()
        {
            for (int i = Resting.Count - 1; i >= 0; i--)
            {
                ItemDrop it = Resting[i];
                bool restored;
                DropCaster d = null;
                if (it == null) restored = false;
                else if (!Drops.TryGetValue(it, out d)) restored = true;
                else if ((!d.Mounted && !d.Placed)
                        || (it.transform.position - d.CurrentPosition).sqrMagnitude > 0.0004f
                        || (d.Loose && d.Body != null && !d.Body.IsSleeping())) restored = true;
                else restored = false;
                if (restored && d != null && d.Loose)
                {
                    UnplaceDrop(d);
                    d.Loose = false; d.Stable = false; d.LastMotion = Time.time;
                    foreach (Renderer r in d.Renderers) if (r != null) DropVisuals.Add(r);
                    _dropChangedFrame = Time.frameCount;
                }
                if (it == null || restored)
                {
                    if (restored) Items.Add(it);
                    // Swap-with-last removal. Running backward, the element swapped in has already
                    // been visited.
                    Resting[i] = Resting[Resting.Count - 1];
                    Resting.RemoveAt(Resting.Count - 1);
                }
            }
        }

        internal static void DropRemoved(ItemDrop item)
        {
            Resting.Remove(item);
            DropCaster d;
            // ReferenceEquals lets a destroyed item still be looked up. Items with no DropCaster
            // are only dropped from Items and FarItems.
            if (ReferenceEquals(item, null) || !Drops.TryGetValue(item, out d)) { Items.Remove(item); FarItems.Remove(item); return; }
            _dropChangedFrame = Time.frameCount;
            MarkDropFaces(d.CurrentPosition);
            bool wasRemoving = s_removing;
            // Removing a loose drop counts as a removal while its placements, and any placements
            // whose root is destroyed, are purged and the drop is unplaced.
            s_removing |= d.Loose;
            try
            {
            if (d.Loose)
                for (int i = Placements.Count - 1; i >= 0; i--)
                    if (Placements[i].Root == null || (item != null && Placements[i].Root == item.transform)) Placements.RemoveAt(i);
            UnplaceDrop(d);
            }
            finally { s_removing = wasRemoving; }
            if (d.Renderers != null) foreach (Renderer r in d.Renderers) DropVisuals.Remove(r);
            Drops.Remove(item);
            Items.Remove(item);
            FarItems.Remove(item);
        }

        private static void CleanupDroppedItems()
        {
            // Lost keys are gathered first because DropRemoved removes entries from Drops, which
            // cannot change while it is being enumerated.
            LostDrops.Clear();
            foreach (KeyValuePair<ItemDrop, DropCaster> e in Drops)
                if (e.Key == null || !e.Key.isActiveAndEnabled) LostDrops.Add(e.Key);
            foreach (ItemDrop lost in LostDrops) DropRemoved(lost);
            LostDrops.Clear();
        }
        #endregion

        #region Swings
        private static bool Swinging(Animator a)
        {
            // Layer 0 counts as swinging while it is in a transition or its normalized time is
            // below 1.
            if (a == null || !a.isActiveAndEnabled) return false;
            if (a.IsInTransition(0)) return true;
            return a.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f;
        }

        private static bool Reaches(Tracked t, Swing w)
        {
            // A strict less-than comparison, so a sphere that only touches the range does not
            // count.
            float reach = Range(t) + w.Radius;
            return (t.Center - w.Center).sqrMagnitude < reach * reach;
        }

        /// <summary>
        /// Each swing passes through two phases. While moving, it waits for its 0.4 s window and
        /// the animator to finish. It then merges its final pose into the sphere, makes its
        /// renderers cast again and marks the lights it reaches. An ending swing stays listed while
        /// any light it reaches still has dirty, staged or door-face work.
        /// </summary>
        private void UpdateSwings()
        {
            for (int k = Swings.Count - 1; k >= 0; k--)
            {
                Swing sw = Swings[k];
                if (sw.Door == null)
                {
                    foreach (Renderer r in sw.Renderers) SwingHidden.Remove(r);
                    Swings.RemoveAt(k);
                    continue;
                }
                if (!sw.Ending)
                {
                    if (Time.time < sw.Until || Swinging(sw.Animator)) continue;
                Timing.Count(Timing.Part.DoorSettledEvent);
                    sw.Ending = true;
                    bool seen = false;
                    Bounds end = default(Bounds);
                    foreach (Renderer r in sw.Renderers)
                    {
                        if (r == null) continue;
                        if (!seen) { end = r.bounds; seen = true; }
                        else end.Encapsulate(r.bounds);
                    }
                    // By now the new pose is settled, so the finite union of both poses is usable again
                    // as an ordinary conservative sphere.
                    if (seen)
                    {
                        Vector3 away = end.center - sw.Center;
                        float distance = away.magnitude;
                        float endRadius = end.extents.magnitude;
                        // The sphere grows only when the final pose pokes outside it.
                        if (distance + endRadius > sw.Radius)
                        {
                            // When the new sphere contains the old one, it simply replaces it.
                            if (distance + sw.Radius <= endRadius)
                            {
                                sw.Center = end.center;
                                sw.Radius = endRadius;
                            }
                            else if (distance > 0.0001f)
                            {
                                // Smallest sphere around both. Example: old radius 1, new radius 1
                                // with centres 2 apart give radius 2, with the centre moved 1
                                // toward the new pose.
                                float radius = 0.5f * (distance + sw.Radius + endRadius);
                                sw.Center += away * ((radius - sw.Radius) / distance);
                                sw.Radius = radius;
                            }
                        }
                    }
                    // Restore casting only after the final pose has updated the refresh sphere.
                    NoteChange(sw.Center, sw.Radius);
                    foreach (Renderer r in sw.Renderers) SwingHidden.Remove(r);
                    for (int i = 0; i < _slots.Length; i++)
                    {
                        Tracked t = _slots[i];
                        if (t == null || t.Light == null || !Reaches(t, sw)) continue;
                        // Lights that are idle get the faces facing the door. Any other light is
                        // reset to fully dirty.
                        if (t.Ready && t.Face < 0 && !t.Dirty)
                        {
                            t.DoorFaces |= FacesFor(sw.Center - t.Center, sw.Radius);
                            t.DoorPrepared = false;
                        }
                        else
                        {
                            t.DoorFaces = 0; t.DoorPrepared = false;
                            t.Dirty = true; t.SizeOnly = false; t.DirtyAt = Time.time;
                        }
                    }
                    WakeRenders();
                    continue;
                }
                // The loop stops at the first reached light that still has pending work.
                bool correcting = false; for (int i = 0; i < _slots.Length && !correcting; i++)
                    { Tracked t = _slots[i]; correcting = t != null && t.Light != null && (t.Dirty || t.Face >= 0 || t.DoorFaces != 0) && Reaches(t, sw); }
                if (!correcting) Swings.RemoveAt(k);
            }
        }
        #endregion
    }
}
