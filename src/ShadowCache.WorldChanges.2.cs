/*
 * Keeps the shadow cache in step with changes in the world: point lights coming and going, doors
 * swinging, items dropped, picked up or mounted on stands, and building pieces placed or removed.
 * Most changes are reduced to a sphere (center and radius) and tested against each occupied slot's
 * light range. A reached slot is then either marked fully dirty or, if its cached shadow is clean
 * and ready, given extra face bits in DoorFaces so only those faces redraw, and WakeRenders is
 * called. The shared static collections must be updated together, and removal paths also take
 * renderers out of the visibility sets. Per-frame Update methods retire swings and handoffs once
 * no nearby slot is still rendering, and Awake schedules the periodic Reassign.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Drops tracked entries whose Light has been destroyed; Unity's overloaded == treats a
        /// destroyed object as null, but it still works as a dictionary key. Keys are gathered in
        /// GoneLights first because ByLight cannot be changed while it is being enumerated.
        /// </summary>
        private static void Forget()
        {
            GoneLights.Clear();
            foreach (KeyValuePair<Light, Tracked> entry in ByLight)
                if (entry.Key == null) GoneLights.Add(entry.Key);
            foreach (Light key in GoneLights) ByLight.Remove(key);
        }

        private static bool IsWispLight(Light light)
        {
            // A light anywhere under a Piece is never treated as a wisp, whatever its hierarchy is
            // named; otherwise every ancestor name up to the root is searched case-insensitively.
            if (light == null || light.GetComponentInParent<Piece>() != null) return false;
            for (Transform t = light.transform; t != null; t = t.parent)
            {
                string name = t.name;
                if (name.IndexOf("wisplight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("wisp",      StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("demister",  StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void DisableWispShadows(Light light, LightLod lod)
        {
            // ShadowLod returns a reference, so this assignment writes straight into the LOD
            // component's shadow setting; the light's own shadows are switched off as well.
            if (lod != null) ShadowLod(lod) = false;
            light.shadows = LightShadows.None;
        }

        internal static void WispDemisterAwake(Demister demister)
        {
            if (demister == null) return;
            // Walks from the demister up through its parents and stops at the first qualifying
            // Light, so at most one light per call loses its shadows.
            for (Transform t = demister.transform; t != null; t = t.parent)
            {
                Light light = t.GetComponent<Light>();
                if (light != null && IsWispLight(light))
                {
                    DisableWispShadows(light, light.GetComponent<LightLod>());
                    return;
                }
            }
        }

        private static void Register(Light light, LightLod lod)
        {
            // Null, non-point, already registered lights and lights seen during force-disabled
            // init are ignored, so a second call for the same light changes nothing.
            if (light == null || light.type != LightType.Point || ZNetView.m_forceDisableInit ||
                ByLight.ContainsKey(light)) return;
            if (IsWispLight(light)) { DisableWispShadows(light, lod); return; }

            // Lights under a Character are checked before the loose-item test, so an item held by
            // a character is never cached and is handled as a moving light.
            if (light.GetComponentInParent<Character>() != null) { MovingLight(light, true, "carried"); return; }

            bool tiny = LooseItemGlow(light);

            if (light.GetComponentInParent<Ship>() != null || light.GetComponentInParent<Vagon>() != null)
            { MovingLight(light, true, "vehicle"); return; }

            Rigidbody rb = light.GetComponentInParent<Rigidbody>();
            bool stand = light.GetComponentInParent<ItemStand>() != null || light.GetComponentInParent<ArmorStand>() != null;
            // A light on a free physics body is skipped unless it is a loose item glow or sits on
            // a stand; for example a lamp on a non-kinematic rigidbody that is neither is left to
            // the engine entirely.
            if (!tiny && !stand && rb != null && !rb.isKinematic) return;

            LightFlicker flicker = light.GetComponent<LightFlicker>();
            // The Original fields keep the light's settings as found, before any suppression
            // changes them. Body is kept only for a free rigidbody that is not on a stand.
            Tracked t = new Tracked
            {
                Light = light, Lod = lod, Tiny = tiny,
                Item = stand || light.GetComponentInParent<ItemDrop>() != null,
                Stand = light.GetComponentInParent<ItemStand>(),
                Body = rb != null && !rb.isKinematic && !stand ? rb : null,
                OriginalShadows = light.shadows,
                OriginalShadowLod = lod != null && ShadowLod(lod),
                OriginalShadowStrength = light.shadowStrength,
                OriginalShadowNearPlane = light.shadowNearPlane,
                Sconce = IsSconce(light), FakeFlame = flicker != null
            };
            Lights.Add(t);
            ByLight[light] = t;
            // Asks the next reassignment pass to consider the new light for a slot.
            _reassignSoon = true;

            // A light without a LightLod gets a LightWatch pointed at it, added at most once.
            if (lod == null && light.GetComponent<LightWatch>() == null)
                light.gameObject.AddComponent<LightWatch>().Light = light;

            // When caching is already running the new light is suppressed at once rather than
            // waiting for the next pass.
            if (Instance != null && Instance._active) Suppress(t);
        }

        private static bool LooseItemGlow(Light light)
        {
            ItemDrop drop = light.GetComponentInParent<ItemDrop>();
            // True only for a light under an ItemDrop that is not a piece and is mounted on
            // neither an item stand nor an armor stand.
            return drop != null && !drop.IsPiece() &&
                   light.GetComponentInParent<ItemStand>() == null &&
                   light.GetComponentInParent<ArmorStand>() == null;
        }

        /// <summary>
        /// A null lod becomes a null light, which the private overload ignores.
        /// </summary>
        internal static void Unregister(LightLod lod) { Unregister(lod != null ? lod.GetComponent<Light>() : null); }
        private static void Unregister(Light light)
        {
            Tracked t;
            // The object cast compares the reference itself, so a destroyed Light still finds and
            // removes its entry, while a real null returns.
            if ((object)light == null || !ByLight.TryGetValue(light, out t)) return;
            // The slot is released before the entry is removed, while the Tracked record is still
            // reachable.
            if (Instance != null) Instance.Release(t);
            ByLight.Remove(light);
            Lights.Remove(t);
        }

        internal static void LightEnabled(Light light)
        {
            if (Instance == null || !Instance._active || light == null) return;
            // While loading or streaming after a teleport the light is not rendered now; the flag
            // defers it to the next reassignment.
            if (Loading() || TeleportStreaming())
            { _reassignSoon = true; return; }
            Tracked t;
            if (!ByLight.TryGetValue(light, out t)) return;
            ShadowCache self = Instance;
            // A light without a slot only triggers an immediate Reassign when the local player is
            // within 60 units by Reach; if it still gets no slot, nothing is rendered.
            if (t.Slot < 0)
            {
                Player me = Player.m_localPlayer;
                if (me == null || Reach(t, me.transform.position) > 60f) return;
                t.LitAt = Time.time;
                self.Reassign();
                if (t.Slot < 0) return;
            }
            // Instant is set only around RenderNow, which runs when the shadow is not ready, is
            // dirty or is partway through a staged render.
            t.Instant = true;
            if (!t.Ready || t.Dirty || t.Face >= 0) self.RenderNow(t);
            t.Instant = false;
            float range = t.Lod != null && t.Lod.m_lightLod ? LodBaseRange(t.Lod) : 0f;
            // Fade is the current range over the LOD base range, for example 6 over 12 gives 0.5;
            // without an active LOD it is 1.
            t.Fade = range > 0f ? Mathf.Clamp01(light.range / range) : 1f;
            self.UpdateGlobals();
        }

        internal static void MovingLight(Light light, bool on, string why)
        {
            // Moving lights are not cached; they get live soft shadows when on and none when off.
            if (light == null || light.type != LightType.Point) return;
            if (IsWispLight(light)) { DisableWispShadows(light, light.GetComponent<LightLod>()); return; }
            // Carried lights keep their existing shadow settings unless some ancestor name
            // contains "torch".
            if (on && why == "carried" && !IsTorch(light)) return;
            light.shadows = on ? LightShadows.Soft : LightShadows.None;
            if (on)
            {
                float settle = ItemSettle;
                if (why == "rolling")
                {
                    // For a rolling object the near plane is pushed past the object's own
                    // renderers, since geometry nearer than it casts no shadow; a renderer 0.3
                    // away with extents magnitude 0.4 gives 0.7, used if larger than ItemSettle.
                    foreach (Renderer r in light.transform.root.GetComponentsInChildren<Renderer>())
                        if (!(r is ParticleSystemRenderer))
                            settle = Mathf.Max(settle,
                                Vector3.Distance(light.transform.position, r.bounds.center) +
                                r.bounds.extents.magnitude);
                }
                // The near plane is only ever raised here, never lowered.
                light.shadowNearPlane = Mathf.Max(light.shadowNearPlane, settle);
                light.shadowStrength  = 1f;
            }
        }

        private static bool IsTorch(Light light)
        {
            // True when the light or any ancestor has "torch" in its name, ignoring case.
            for (Transform t = light.transform; t != null; t = t.parent)
                if (t.name.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Only the object the player is placing is tracked.
        private void UpdateGhost()
        {
            Player me = Player.m_localPlayer;
            // Without a local player there is no ghost, and the ghost counts only while active in
            // the hierarchy.
            GameObject ghost = me != null ? PlacementGhost(me) : null;
            _ghostActive = ghost != null && ghost.activeInHierarchy;
            if (!_ghostActive) return;

            // Renderers and bounds are rebuilt only when a different ghost object appears; the
            // center is kept in local space so later frames can follow the ghost with a single
            // transform.
            if (ghost != _ghost)
            {
                _ghost = ghost;
                _ghostRenderers = Array.FindAll(ghost.GetComponentsInChildren<Renderer>(),
                    r => !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer));
                // A ghost with only particle, trail or line renderers cannot cast a useful shadow
                // and is treated as absent.
                if (_ghostRenderers.Length == 0) { _ghostActive = false; return; }
                Bounds b = _ghostRenderers[0].bounds;
                foreach (Renderer r in _ghostRenderers) b.Encapsulate(r.bounds);
                _ghostLocalCenter = ghost.transform.InverseTransformPoint(b.center);
                _ghostRadius      = b.extents.magnitude + ItemSettle;
            }
            // Keeps a cached renderer-less ghost inactive on later frames, when the rebuild above
            // is skipped.
            if (_ghostRenderers.Length == 0) { _ghostActive = false; return; }

            Transform gt = ghost.transform;
            _ghostCenter = gt.TransformPoint(_ghostLocalCenter);
            // Combines quantized position and rotation so moving or turning the ghost produces a
            // new hash.
            _ghostHash   = Quantize(gt.position, 50f) * 31 + Quantize(gt.eulerAngles, 0.5f);
        }

        internal static void DoorMoved(Door door)
        {
            ShadowCache self = Instance;
            if (self == null || !self._active) return;
            // At most one Swing exists per door; a repeated move reuses it and only extends its
            // timer.
            Swing w = Swings.Find(x => x.Door == door);
            if (w == null)
            {
                // Only shadow-casting, non see-through renderers count; a door with none is
                // ignored, and its bounds get a 0.5 margin.
                Renderer[] rs = Array.FindAll(door.GetComponentsInChildren<Renderer>(),
                    r => r.shadowCastingMode != ShadowCastingMode.Off && !SeeThrough(r));
                if (rs.Length == 0) return;
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                w = new Swing { Door = door, Animator = door.GetComponentInChildren<Animator>(), Renderers = rs,
                                Center = b.center, Radius = b.extents.magnitude + 0.5f };
                Swings.Add(w);
            }
            w.Until = Time.time + SwingSeconds;
            w.Ending = false;
            // The door's renderers are kept in SwingHidden for as long as the swing lasts.
            foreach (Renderer r in w.Renderers) SwingHidden.Add(r);
            for (int i = 0; i < self._slots.Length; i++)
            {
                Tracked t = self._slots[i];
                if (t == null || t.Light == null || !Reaches(t, w)) continue;
                // A slot that is not ready, is mid-render or is already dirty gets a full redraw
                // and its door bits cleared; a clean slot only adds the faces toward the door,
                // taken from the light's resting position.
                if (!t.Ready || t.Face >= 0 || t.Dirty)
                {
                    t.DoorFaces = 0; t.DoorPrepared = false;
                    t.Dirty = true; t.DirtyAt = Time.time;
                }
                else
                {
                    int hit = FacesFor(w.Center - RestingPosition(t.Light), w.Radius);
                    t.DoorFaces |= hit; t.DoorPrepared = false;
                }
            }
            self.WakeRenders();
        }

        private static void PlaceDrop(DropCaster d)
        {
            // any stays true until the first live renderer is seen; with none, the sphere falls
            // back to the current position and ItemRadius.
            d.Placed = true;
            Bounds b = default(Bounds);
            bool any = true;
            foreach (Renderer r in d.Renderers)
                if (r != null)
                {
                    // A placed drop leaves DropVisuals, and its bounds get a 0.1 margin.
                    DropVisuals.Remove(r);
                    if (any) { b = r.bounds; any = false; } else b.Encapsulate(r.bounds);
                }
            d.PlacedCenter = any ? d.CurrentPosition : b.center;
            d.PlacedRadius = any ? ItemRadius : b.extents.magnitude + 0.1f;
            PlacedDrops.Add(d);
            _dropChangedFrame = Time.frameCount;
            // The old position is marked for pickup invalidation before the static change is
            // queued around the placed sphere.
            MarkDropFaces(d.CurrentPosition);
            QueueStaticItemChange(d.PlacedCenter, d.PlacedRadius);
        }

        private static void UnplaceDrop(DropCaster d)
        {
            // Queues the same sphere the drop was placed with, so lights that drew it redraw
            // without it.
            if (!d.Placed) return;
            PlacedDrops.Remove(d);
            QueueStaticItemChange(d.PlacedCenter, d.PlacedRadius);
        }

        private static void MarkDropFaces(Vector3 pos)
        {
            ShadowCache self = Instance;
            if (self == null || !self._active) return;
            // Only ready slots are marked; with range 10 and ItemRadius 0.5 a drop within 10.5 of
            // the light sets face bits in that slot's _pickupInvalidFaces entry.
            for (int i = 0; i < self._slots.Length; i++)
            {
                Tracked t = self._slots[i];
                if (t == null || t.Light == null || !t.Ready) continue;
                float edge = Range(t) + ItemRadius;
                if ((t.Center - pos).sqrMagnitude <= edge * edge)
                    self._pickupInvalidFaces[i] |= FacesFor(pos - t.Center, ItemRadius);
            }
        }

        private static DropCaster GetDrop(ItemDrop it, Vector3 pos)
        {
            DropCaster d;
            // Returns the existing caster, so each item has at most one.
            if (Drops.TryGetValue(it, out d)) return d;
            d = new DropCaster { Item = it, Body = it.GetComponent<Rigidbody>(),
                                 Mounted = it.GetComponentInParent<ItemStand>() != null,
                                 CurrentPosition = pos, StaticPosition = pos,
                                 CurrentRotation = it.transform.rotation, StaticRotation = it.transform.rotation,
                                 LastMotion = Time.time };
            // Inactive children are included, so renderers hidden when first seen are still
            // tracked.
            d.Renderers  = Array.FindAll(it.GetComponentsInChildren<Renderer>(true),
                r => !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer) &&
                     !SeeThrough(r));
            // Geometry can be cached only without Animator or Animation components and when every
            // renderer is a plain MeshRenderer.
            d.CanCacheGeometry = it.GetComponentInChildren<Animator>(true) == null &&
                                 it.GetComponentInChildren<Animation>(true) == null;
            foreach (Renderer r in d.Renderers) if (!(r is MeshRenderer)) d.CanCacheGeometry = false;
            // Mounted items are kept out of DropVisuals.
            if (!d.Mounted) foreach (Renderer r in d.Renderers) DropVisuals.Add(r);
            Drops[it] = d;
            _dropChangedFrame = Time.frameCount;
            return d;
        }

        private void UpdateDropHandoffs()
        {
            // Iterates backward so RemoveAt does not skip the next entry.
            for (int i = PendingDrops.Count - 1; i >= 0; i--)
            {
                DropCaster d = PendingDrops[i];
                if (!d.Handoff || d.Item == null) { PendingDrops.RemoveAt(i); continue; }
                bool needed = false;
                // A stable drop is tested at its resting position, a moving one at its current
                // position.
                Vector3 pos = d.Stable ? d.StaticPosition : d.CurrentPosition;
                foreach (Tracked t in _slots)
                {
                    if (t == null || t.Light == null) continue;
                    float edge = Range(t) + ItemRadius;
                    // The handoff stays while any reached slot is dirty, mid-render or has door
                    // faces pending; once none is, it ends and the drop leaves the pending list.
                    if ((t.Center - pos).sqrMagnitude <= edge * edge && (t.Dirty || t.Face >= 0 || t.DoorFaces != 0))
                    { needed = true; break; }
                }
                if (!needed) { d.Handoff = false; PendingDrops.RemoveAt(i); }
            }
        }

        internal static void DropRemoved(ItemDrop item)
        {
            DropCaster d;
            // A null or untracked item is still taken out of Items.
            if ((object)item == null || !Drops.TryGetValue(item, out d)) { Items.Remove(item); return; }
            _dropChangedFrame = Time.frameCount;
            // Faces are marked at the drop's last position before it is unplaced and its visuals
            // and pending entry are removed.
            MarkDropFaces(d.CurrentPosition);
            UnplaceDrop(d);
            if (d.Renderers != null)
                foreach (Renderer r in d.Renderers) DropVisuals.Remove(r);
            PendingDrops.Remove(d);
            Drops.Remove(item);
            Items.Remove(item);
        }

        // This also prunes entries the game removed through a path that missed DropRemoved.
        private static void CleanupDroppedItems()
        {
            // Keys are gathered in LostDrops because Drops cannot be changed while it is
            // enumerated; disabled items are dropped as well as destroyed ones.
            LostDrops.Clear();
            foreach (KeyValuePair<ItemDrop, DropCaster> entry in Drops)
                if (entry.Key == null || !entry.Key.isActiveAndEnabled)
                {
                    DropCaster d = entry.Value;
                    _dropChangedFrame = Time.frameCount;
                    MarkDropFaces(d.CurrentPosition);
                    UnplaceDrop(d);
                    foreach (Renderer r in d.Renderers) DropVisuals.Remove(r);
                    PendingDrops.Remove(d);
                    LostDrops.Add(entry.Key);
                }
            foreach (ItemDrop k in LostDrops) Drops.Remove(k);
            LostDrops.Clear();
        }

        private static int CountBits(int v)
        {
            int n = 0;
            // Each pass clears the lowest set bit, so 0b1011 loops three times and returns 3.
            for (; v != 0; v &= v - 1) n++;
            return n;
        }

        private static bool Swinging(Animator a)
        {
            // A missing or disabled animator counts as still, so the swing can end on its timer
            // alone.
            if (a == null || !a.isActiveAndEnabled) return false;
            // Layer 0 is still moving while it is in a transition or has not played its current
            // state through once.
            return a.IsInTransition(0) || a.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f;
        }

        private static bool Reaches(Tracked t, Swing w)
        {
            float r = Range(t) + w.Radius;
            // Strictly less, so spheres that only touch do not count.
            return (t.Center - w.Center).sqrMagnitude < r * r;
        }

        private void UpdateSwings()
        {
            for (int i = Swings.Count - 1; i >= 0; i--)
            {
                Swing w = Swings[i];
                // A destroyed door unhides its renderers and drops its swing at once.
                if (w.Door == null)
                {
                    foreach (Renderer r in w.Renderers) SwingHidden.Remove(r);
                    Swings.RemoveAt(i);
                }
                else if (!w.Ending)
                {
                    // When the timer has run out and the animator has settled, the door is shown
                    // again and every reached slot is marked for a full redraw with the door in
                    // its final position.
                    if (Time.time >= w.Until && !Swinging(w.Animator))
                    {
                        w.Ending = true;
                        foreach (Renderer r in w.Renderers) SwingHidden.Remove(r);
                        for (int j = 0; j < _slots.Length; j++)
                        {
                            Tracked t = _slots[j];
                            if (t == null || t.Light == null || !Reaches(t, w)) continue;
                            t.DoorFaces = 0; t.DoorPrepared = false;
                            t.Dirty = true; t.DirtyAt = Time.time;
                        }
                        WakeRenders();
                    }
                }
                else
                {
                    bool busy = false;
                    // The ending swing stays listed until no reached slot is dirty or mid-render.
                    for (int j = 0; j < _slots.Length && !busy; j++)
                    {
                        Tracked t = _slots[j];
                        busy = t != null && t.Light != null && (t.Dirty || t.Face >= 0) && Reaches(t, w);
                    }
                    if (!busy) Swings.RemoveAt(i);
                }
            }
        }

        internal static void RefreshStand(ItemStand stand)
        {
            if (stand == null) return;
            StandCaster s = Stands.Find(x => x.Stand == stand);
            // Version starts from the stand's instance ID and is increased on every refresh.
            if (s == null) { s = new StandCaster { Stand = stand, Version = stand.GetInstanceID() }; Stands.Add(s); }

            Vector3 previousCenter = s.Center;
            float previousRadius = s.Radius;
            bool wasGeometry = s.Geometry != null && s.Geometry.Length > 0;

            // Renderers from the previous refresh leave StandVisuals before the shown item is read
            // again.
            if (s.Renderers != null) foreach (Renderer r in s.Renderers) StandVisuals.Remove(r);
            GameObject shown = ItemStandVisual.CurrentItem(stand);
            if (shown == null)
            { s.Renderers = new Renderer[0]; s.Geometry = new Caster[0];
              s.Center = stand.transform.position; s.Radius = 0.5f; }
            else
            {
                s.Renderers = Array.FindAll(shown.GetComponentsInChildren<Renderer>(true), r =>
                    r != null && !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer) &&
                    !SeeThrough(r));
                Bounds b = default(Bounds);
                bool any = true;
                List<Caster> geometry = new List<Caster>(s.Renderers.Length);
                foreach (Renderer r in s.Renderers)
                {
                    StandVisuals.Add(r);
                    if (any) { b = r.bounds; any = false; } else b.Encapsulate(r.bounds);
                    SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                    MeshFilter mf;
                    // Sub-mesh count comes from the skinned mesh or the MeshFilter mesh; a
                    // renderer with neither counts as 1, and a mesh with two sub-meshes gives Subs
                    // 2.
                    int subs = sk != null && sk.sharedMesh != null ? sk.sharedMesh.subMeshCount :
                               (mf = r.GetComponent<MeshFilter>()) != null && mf.sharedMesh != null ?
                               mf.sharedMesh.subMeshCount : 1;
                    Bounds rb = r.bounds;
                    geometry.Add(new Caster { Renderer = r, Bounds = rb, Radius = rb.extents.magnitude, Subs = subs });
                }
                s.Geometry = geometry.ToArray();
                s.Center = any ? stand.transform.position : b.center;
                s.Radius = any ? 0.5f : b.extents.magnitude + 0.5f;
            }

            s.Version++;
            s.ChangedFrame = _standChangedFrame = Time.frameCount;
            // The old sphere is queued only if it held geometry, and the new one only if it does.
            if (wasGeometry)
                QueueStaticItemChange(previousCenter, previousRadius);
            if (s.Geometry.Length > 0)
            {
                QueueStaticItemChange(s.Center, s.Radius);
                s.Handoff = true;
            }
            else
                s.Handoff = false;
            // Contains keeps a stand from being listed twice.
            if (s.Handoff) { if (!PendingStands.Contains(s)) PendingStands.Add(s); }
            else PendingStands.Remove(s);
        }

        private static void UnregisterStand(ItemStand stand)
        {
            // Backward loop, so every caster for the stand is removed and its sphere queued.
            for (int i = Stands.Count - 1; i >= 0; i--)
            {
                StandCaster s = Stands[i];
                if (s.Stand != stand) continue;
                if (s.Renderers != null) foreach (Renderer r in s.Renderers) StandVisuals.Remove(r);
                QueueStaticItemChange(s.Center, s.Radius);
                PendingStands.Remove(s); Stands.RemoveAt(i);
                _standChangedFrame = Time.frameCount;
            }
        }

        private static void QueueStaticItemChange(Vector3 center, float radius)
        {
            ShadowCache self = Instance;
            // Does nothing unless caching is active.
            if (self == null || !self._active) return;
            foreach (Tracked t in self._slots)
            {
                if (t == null || t.Light == null) continue;
                float edge = Range(t) + radius;
                if ((t.Center - center).sqrMagnitude > edge * edge) continue;
                int hit = FacesFor(center - t.Center, radius);
                // A mid-render slot is aborted and restarted in full; a clean ready slot adds only
                // the reached faces; any other slot is marked dirty.
                if (t.Face >= 0) { self.AbortStage(t); t.Face = -1; t.Dirty = true; }
                else if (t.Ready && !t.Dirty) t.DoorFaces |= hit;
                else t.Dirty = true;
                t.DirtyAt = Time.time;
                t.DoorPrepared = false;
            }
            self.WakeRenders();
        }

        private void UpdateStandHandoffs()
        {
            for (int i = PendingStands.Count - 1; i >= 0; i--)
            {
                StandCaster s = PendingStands[i];
                if (!s.Handoff) { PendingStands.RemoveAt(i); continue; }
                // Skips the frame the stand changed in, so the check runs on a later frame.
                if (Time.frameCount <= s.ChangedFrame) continue;
                bool needed = false;
                foreach (Tracked t in _slots)
                {
                    if (t == null || t.Light == null) continue;
                    float edge = Range(t) + s.Radius;
                    if ((t.Center - s.Center).sqrMagnitude <= edge * edge &&
                        (t.Dirty || t.Face >= 0 || t.DoorFaces != 0)) { needed = true; break; }
                }
                // The handoff ends once no reached slot is dirty, mid-render or waiting on door
                // faces.
                if (!needed) { s.Handoff = false; PendingStands.RemoveAt(i); }
            }
        }

        internal static void PieceAwake(Piece piece)
        {
            // Pieces seen during force-disabled init are only recorded in Ghosts; PieceGone
            // removes them without any other cleanup.
            if (ZNetView.m_forceDisableInit) { Ghosts.Add(piece); return; }
            RegisterPiece(piece);
            ItemStand stand = piece.GetComponentInChildren<ItemStand>(true);
            if (stand != null) RefreshStand(stand);
            PieceChanged(piece.transform.position, piece);
        }

        internal static void PieceGone(Piece piece)
        {
            if (Ghosts.Remove(piece)) return;
            UnregisterPiece(piece);
            ItemStand stand = piece.GetComponentInChildren<ItemStand>(true);
            if (stand != null) UnregisterStand(stand);
            PieceChanged(piece.transform.position, piece);
        }

        internal static void PieceChanged(Vector3 position, UnityEngine.Object who)
        {
            // Uses a settle delay of 0.15 seconds.
            PieceChanged(position, 0.15f, who);
        }

        internal static void PieceChanged(Vector3 position, float settle, UnityEngine.Object who)
        {
            ShadowCache self = Instance;
            if (self == null) return;
            Bounds b = default(Bounds);
            bool any = false;
            Component owner = who as Component;
            // With a Component owner the change covers the bounds of its shadow-casting,
            // non-particle renderers; an owner with no live renderer at all is ignored, while one
            // with renderers but none casting falls back to the position with radius 1.
            if ((object)owner != null)
            {
                ChangedPieceRenderers.Clear();
                owner.GetComponentsInChildren<Renderer>(true, ChangedPieceRenderers);
                bool seen = false;
                foreach (Renderer r in ChangedPieceRenderers)
                {
                    if (r == null) continue;
                    seen = true;
                    if (r is ParticleSystemRenderer || r.shadowCastingMode == ShadowCastingMode.Off) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                ChangedPieceRenderers.Clear();
                if (!any && !seen) return;
            }
            bool wake = false;
            foreach (Tracked t in self._slots)
            {
                if (t == null || t.Light == null) continue;
                // Adds a 4 unit margin and tests the closest point of the bounds to the light.
                float edge = Range(t) + 4f;
                Vector3 near = any ? b.ClosestPoint(t.Center) : position;
                if ((t.Center - near).sqrMagnitude >= edge * edge) continue;
                if (t.Ready && t.Face < 0 && !t.Dirty)
                {
                    Vector3 center = any ? b.center : position;
                    float radius = any ? b.extents.magnitude + 0.05f : 1f;
                    int hit = FacesFor(center - t.Center, radius);
                    if (hit != 0) { t.DoorFaces |= hit; t.DoorPrepared = false; wake = true; }
                }
                else
                {
                    // DirtyAt is set only if the slot was not already dirty, so an earlier time is
                    // not pushed later; a settle of 0.15 sets it 0.15 seconds ahead.
                    if (!t.Dirty) { t.Dirty = true; t.DirtyAt = Time.time + settle; }
                    wake = true;
                }
            }
            if (wake) self.WakeRenders();
        }

        private void Awake()
        {
            Instance = this;
            // Reassign runs every second after a one second delay, and ForgetGoneCharacters every
            // SwapMargin seconds.
            InvokeRepeating("Reassign", 1f, 1f);
            InvokeRepeating("ForgetGoneCharacters", SwapMargin, SwapMargin);
        }
    }
}
