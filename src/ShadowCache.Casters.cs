/*
 * Each frame this builds a flat Casters list of shadow-casting renderers, sliced into Group
 * records (Start and Count) that carry a centre, radius, kind and change hash. CollectGatherLights
 * fills GatherLights with the usable lights that pass the frustum test. It must run before
 * GatherCasters, because AddGroup keeps a group only when LitByAny finds a light whose reach
 * overlaps it. Dropped items move between Items, FarItems and Resting, and they cache geometry
 * once they have settled. A group whose hash equals Time.frameCount is treated as volatile.
 * ScreenRect, Union and FacesFor turn bounds into screen rectangles and six-bit face masks, and
 * LateUpdate drives the frame's work in a fixed order.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the casters and groups from scratch on every call, in this order: characters,
        /// items, swings, placements, particles, logs, fragments, machines, stands.
        /// </summary>
        private void GatherCasters(Vector3 cam, List<Character> characters)
        {
            Casters.Clear();
            Array.Clear(s_casterMachine, 0, s_casterMachine.Length);
            // Group objects in Groups are kept and overwritten, so Groups.Count is the pool's
            // capacity and _groupCount is the number in use this pass.
            _groupCount = 0;
            const float maximumDistance = 90f;
            // 90 squared is 8100; comparing against sqrMagnitude avoids a square root for each
            // object.
            float maximumDistanceSquared = maximumDistance * maximumDistance;
            foreach (Character character in characters)
            {
                if (character == null)
                {
                    continue;
                }
                if ((character.transform.position - cam).sqrMagnitude > maximumDistanceSquared)
                {
                    continue;
                }
                // Renderers are fetched once per character, including inactive children, with
                // SeeThrough ones dropped; a null cached entry forces a refetch.
                if (!CharacterRenderers.TryGetValue(character, out Renderer[] renderers) || renderers == null)
                {
                    CharacterRenderers[character] = renderers = Array.FindAll(
                        character.GetComponentsInChildren<Renderer>(true),
                        r => !SeeThrough(r));
                }
                // The centre is raised one unit and the radius is 1.2. Because the hash is the
                // frame count, AddGroup marks every character group volatile.
                AddGroup(character.transform.position + Vector3.up, 1.2f, Time.frameCount, true, renderers, true, KindCharacter);
            }
            // Removal swaps the last item into slot i and steps i back, so the swapped-in item is
            // still visited; the list order is not preserved.
            for (int i = 0; i < Items.Count; i++)
            {
                ItemDrop item = Items[i];
                if (item == null || !item.isActiveAndEnabled)
                {
                    continue;
                }
                Transform transform = item.transform;
                Vector3 position = transform.position;
                if ((position - cam).sqrMagnitude > maximumDistanceSquared)
                {
                    // Items beyond 90 units leave the per-frame list for FarItems and get no group
                    // this pass.
                    FarItems.Add(item);
                    Items[i] = Items[Items.Count - 1];
                    Items.RemoveAt(Items.Count - 1);
                    i--;
                    continue;
                }
                DropCaster drop = GetDrop(item, position);
                // A piece that is neither mounted nor placed is sent through PlaceDrop first, and
                // the next check sees the result.
                if (!drop.Mounted && !drop.Placed && item.IsPiece())
                {
                    PlaceDrop(drop);
                }
                // Mounted or placed drops move to Resting and leave this loop without adding a
                // caster group.
                if (drop.Mounted || drop.Placed)
                {
                    drop.CurrentPosition = position;
                    Resting.Add(item);
                    Items[i] = Items[Items.Count - 1];
                    Items.RemoveAt(Items.Count - 1);
                    i--;
                    continue;
                }
                // The drop counts as moved when it shifted more than 0.02 units (0.0004 squared)
                // or turned more than half a degree since the last pass.
                bool moving = (position - drop.CurrentPosition).sqrMagnitude > 0.0004f
                    || Quaternion.Angle(transform.rotation, drop.CurrentRotation) > 0.5f;
                // && binds tighter than ||, so the test reads "has a body that is awake, or
                // moved". Either one drops the cached geometry and stamps _dropChangedFrame.
                if (drop.Body != null && !drop.Body.IsSleeping() || moving)
                {
                    drop.LastMotion = Time.time;
                    drop.Stable = false;
                    drop.CachedGeometry = null;
                    _dropChangedFrame = Time.frameCount;
                }
                else if (!drop.Stable && Time.time - drop.LastMotion >= ItemSettle)
                {
                    // A drop becomes stable only after ItemSettle seconds have passed with no
                    // motion since LastMotion, and its pose at that moment is recorded.
                    drop.Stable = true;
                    drop.StaticPosition = position;
                    drop.StaticRotation = transform.rotation;
                    if (!drop.Mounted && drop.Body != null && drop.Body.IsSleeping())
                    {
                        // _firstSettleQueued marks when an empty queue gets its first entry, and
                        // _lastSettleQueued the latest addition, so together they bracket the
                        // pending batch.
                        if (SettleQueue.Count == 0)
                        {
                            _firstSettleQueued = Time.time;
                        }
                        _lastSettleQueued = Time.time;
                        SettleQueue.Add(drop);
                    }
                }
                // The pose is stored on every pass so the motion test compares against the
                // previous frame, not against the settled pose.
                drop.CurrentPosition = position;
                drop.CurrentRotation = transform.rotation;
                // Geometry is recached only for stable, cacheable drops whose cache is missing or
                // whose position, rotation, scale or renderer visibility differs from when it was
                // cached.
                if (drop.Stable && drop.CanCacheGeometry && (drop.CachedGeometry == null
                    || drop.GeometryPosition != position
                    || drop.GeometryRotation != transform.rotation
                    || drop.GeometryScale != transform.lossyScale
                    || drop.GeometryVisibility != DropGeometryVisibility(drop.Renderers)))
                {
                    CacheDropGeometry(drop, transform, position);
                }
                // A stable drop with cached geometry is added from that cache and skips the
                // per-renderer path below.
                if (drop.Stable && drop.CachedGeometry != null)
                {
                    AddCachedCasterGroup(position, ItemRadius, drop.GeometryHash, drop.CachedGeometry, KindDrop);
                    continue;
                }
                // Position is quantized at 200 per unit (steps of 0.005) and the Euler angles at 2
                // per degree. For example, x = 1.234 rounds to 247, so the hash holds steady while
                // the item rests within a rounding step.
                AddGroup(position, ItemRadius, Quantize(position, 200f) * 7 + Quantize(transform.eulerAngles, 2f), false, drop.Renderers, false, KindDrop);
            }
            // Runs only after every item has been examined, so the settle queue filled above is
            // complete for this pass.
            FlushSettled();
            // Swings have no distance cut, and their frame-count hash makes them volatile every
            // frame. Kind 2 makes AddGroup compute RippledSubs.
            foreach (Swing swing in Swings)
            {
                AddGroup(swing.Center, swing.Radius, Time.frameCount, false, swing.Renderers, false, KindSwing);
            }
            foreach (Placement placement in Placements)
            {
                // A destroyed root compares equal to null under Unity's object equality, so dead
                // placements are skipped.
                if (placement.Root == null)
                {
                    continue;
                }
                if ((placement.Center - cam).sqrMagnitude > maximumDistanceSquared)
                {
                    continue;
                }
                AddGroup(placement.Center, placement.Radius, placement.Hash, false, placement.Renderers, true, 2);
            }
            AddParticleGroups(cam, maximumDistanceSquared);
            AddLogGroups(cam, maximumDistanceSquared);
            // The loop walks backwards because empty fragments are swap-removed. Null renderers
            // are removed together with the body at the same index so both lists stay parallel,
            // and Array is dropped so it gets rebuilt.
            for (int n = Fragments.Count - 1; n >= 0; n--)
            {
                Fragment fragment = Fragments[n];
                for (int i = fragment.Renderers.Count - 1; i >= 0; i--)
                {
                    if (fragment.Renderers[i] == null)
                    {
                        fragment.Renderers.RemoveAt(i);
                        fragment.Bodies.RemoveAt(i);
                        fragment.Array = null;
                    }
                }
                if (fragment.Renderers.Count == 0)
                {
                    Fragments[n] = Fragments[Fragments.Count - 1];
                    Fragments.RemoveAt(Fragments.Count - 1);
                    continue;
                }
                // The group's bounds enclose every remaining renderer, and the fragment counts as
                // moving if any of its bodies is awake.
                Bounds bounds = fragment.Renderers[0].bounds;
                bool moving = false;
                for (int i = 0; i < fragment.Renderers.Count; i++)
                {
                    if (i > 0)
                    {
                        bounds.Encapsulate(fragment.Renderers[i].bounds);
                    }
                    Rigidbody body = fragment.Bodies[i];
                    if (body != null && !body.IsSleeping())
                    {
                        moving = true;
                    }
                }
                if ((bounds.center - cam).sqrMagnitude > maximumDistanceSquared)
                {
                    continue;
                }
                // The renderer array is rebuilt only when it was dropped or its length no longer
                // matches the list.
                if (fragment.Array == null || fragment.Array.Length != fragment.Renderers.Count)
                {
                    fragment.Array = fragment.Renderers.ToArray();
                }
                // One hash per volatile group: without it the cache re-traces
                // every fragment of every large destruction every frame.
                AddGroup(bounds.center, bounds.extents.magnitude, moving ? Time.frameCount : fragment.Id, false, fragment.Array, true, 8);
            }
            // Unlike the other calls, this one receives the unsquared distance.
            AddMachineGroups(cam, maximumDistance);
            foreach (StandCaster s in PendingStands)
            {
                // A stand is used only when Handoff is set, the stand is active in the hierarchy
                // and it has precomputed geometry.
                if (!s.Handoff || s.Stand == null || !s.Stand.gameObject.activeInHierarchy
                    || s.Geometry == null || s.Geometry.Length == 0)
                {
                    continue;
                }
                // The cut widens by the stand's radius. With a radius of 10, a centre up to 100
                // units away still counts, because the comparison is against 100 squared.
                if ((s.Center - cam).sqrMagnitude >= (maximumDistance + s.Radius) * (maximumDistance + s.Radius))
                {
                    continue;
                }
                AddStandGroup(s);
            }
        }

        /// <summary>
        /// Registers debris for a TimedDestruction. Only effect-layer objects without a ZNetView
        /// that have both a Rigidbody and a MeshRenderer qualify.
        /// </summary>
        internal static void Timed(TimedDestruction td)
        {
            GameObject debris = td.gameObject;
            if (debris.layer != EffectLayer || debris.GetComponent<ZNetView>() != null
                || debris.GetComponent<Rigidbody>() == null)
            {
                return;
            }
            MeshRenderer renderer = debris.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                return;
            }
            Vector3 at = debris.transform.position;
            Fragment fragment = Fragments.Count > 0 ? Fragments[Fragments.Count - 1] : null;
            // Debris joins the most recent fragment only if it was made in the same frame within 3
            // units (9 squared) of that fragment's first piece. Otherwise it starts a new fragment
            // whose Id is this debris object's instance ID.
            if (fragment == null || fragment.Frame != Time.frameCount || (fragment.At - at).sqrMagnitude > 9f)
            {
                fragment = new Fragment { Frame = Time.frameCount, Id = debris.GetInstanceID(), At = at };
                Fragments.Add(fragment);
            }
            fragment.Renderers.Add(renderer);
            fragment.Bodies.Add(debris.GetComponent<Rigidbody>());
        }

        /// <summary>
        /// Copies a stand's precomputed Caster units, keeping only those with an enabled, active
        /// renderer. No light test is made here, and no group is created if nothing survives.
        /// </summary>
        private void AddStandGroup(StandCaster s)
        {
            int start = Casters.Count;
            foreach (Caster unit in s.Geometry)
            {
                if (unit.Renderer != null && unit.Renderer.enabled && unit.Renderer.gameObject.activeInHierarchy)
                {
                    Casters.Add(unit);
                }
            }
            if (Casters.Count == start)
            {
                return;
            }
            if (_groupCount == Groups.Count)
            {
                Groups.Add(new Group());
            }
            Group group = Groups[_groupCount++];
            group.Center = s.Center;
            group.Radius = s.Radius;
            // The stand's Version is used as the hash, so the group changes only when that value
            // changes; the group is never volatile.
            group.Hash = s.Version;
            group.Character = false;
            group.Volatile = false;
            group.Kind = KindStand;
            group.Owner = s.Stand;
            group.Start = start;
            group.Count = Casters.Count - start;
        }

        /// <summary>
        /// Refills GatherLights with each usable light's position and range, packed into a Vector4
        /// with the range in w.
        /// </summary>
        private void CollectGatherLights(Vector3 cam, float farMovingCut)
        {
            GatherLights.Clear();
            for (int i = 0; i < _slots.Length; i++)
            {
                Tracked t = _slots[i];
                // Slots at UltraStart or beyond, tiny lights and lights that are not ready or not
                // active are never gathered.
                if (t == null || !t.Ready || t.Light == null || !t.Light.isActiveAndEnabled || t.Tiny || i >= UltraStart)
                {
                    continue;
                }
                if (i >= _near)
                {
                    // Slots from _near onward must also lie within farMovingCut, which is compared
                    // against a squared distance and so is itself a squared value.
                    if ((t.Center - cam).sqrMagnitude > farMovingCut)
                    {
                        continue;
                    }
                }
                Vector3 at = t.FakeFlame ? t.Center : t.Light.transform.position;
                float r = Range(t);
                // The light's sphere is approximated by a cube with side 2r for the frustum test.
                if (!GeometryUtility.TestPlanesAABB(Frustum, new Bounds(at, Vector3.one * (r * 2f))))
                {
                    continue;
                }
                GatherLights.Add(new Vector4(at.x, at.y, at.z, r));
            }
        }

        /// <summary>
        /// CanMove is a lazy tri-state: a negative value means not yet known. It is computed once,
        /// from the tracked body or any Rigidbody among the light's parents, and then cached as 1
        /// or 0.
        /// </summary>
        private static bool Movable(Tracked t)
        {
            if (t.CanMove < 0)
            {
                t.CanMove = (sbyte)(t.Body != null
                    || t.Light.GetComponentInParent<Rigidbody>() != null ? 1 : 0);
            }
            return t.CanMove == 1;
        }

        /// <summary>
        /// Clears the moving-light state of every slot that had faces last frame or an active value
        /// above 0.5, and reports whether any slot was cleared.
        /// </summary>
        private bool TakeDownMoving()
        {
            bool took = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_dynFacesLast[i] == 0 && _dynActive[i] <= 0.5f)
                {
                    continue;
                }
                _dynFacesLast[i] = 0;
                _dynActive[i] = 0f;
                _nativeMovingActive[i] = 0f;
                // The slot is freed only while no frame is pending; otherwise only its counters
                // are reset.
                if (!_framePending)
                {
                    FreeDynSlot(i);
                }
                _pickupInvalidFaces[i] = 0;
                took = true;
            }
            return took;
        }

        /// <summary>
        /// Tests for sphere overlap with each gathered light. For example, a light at the origin
        /// with range 10 and a group at (11,0,0) with radius 1.2 give 121 &lt;= 11.2 squared
        /// (125.44), so the result is true. An empty GatherLights always yields false.
        /// </summary>
        private static bool LitByAny(Vector3 c, float radius)
        {
            for (int i = 0; i < GatherLights.Count; i++)
            {
                Vector4 l = GatherLights[i];
                float dx = c.x - l.x;
                float dy = c.y - l.y;
                float dz = c.z - l.z;
                float r = l.w + radius;
                if (dx * dx + dy * dy + dz * dz <= r * r)
                {
                    return true;
                }
            }
            return false;
        }

        private void AddGroup(Vector3 center, float radius, int hash, bool character, Renderer[] rs, bool checkCasting, int kind = 0)
        {
            if (!LitByAny(center, radius))
            {
                return;
            }
            int start = Casters.Count;
            foreach (Renderer r in rs)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (checkCasting && r.shadowCastingMode == ShadowCastingMode.Off)
                {
                    continue;
                }
                // Submesh counts are cached per renderer, and the whole cache is cleared once it
                // passes 8192 entries to bound its size.
                if (!SubCounts.TryGetValue(r, out int subs))
                {
                    if (SubCounts.Count > 8192)
                    {
                        SubCounts.Clear();
                    }
                    // The count comes from a skinned renderer's shared mesh, otherwise from the
                    // MeshFilter's mesh, otherwise it is 1.
                    subs = r is SkinnedMeshRenderer sk && sk.sharedMesh != null ? sk.sharedMesh.subMeshCount : (r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1);
                    SubCounts[r] = subs;
                }
                Bounds b = r.bounds;
                Casters.Add(new Caster { Renderer = r, Bounds = b, Radius = b.extents.magnitude, Subs = subs,
                    Rippled = kind == KindSwing ? RippledSubs(r, subs) : 0,
                    Item = kind == KindDrop || kind == KindCharacter });
            }
            // Groups whose renderers were all filtered out are not created.
            if (Casters.Count == start)
            {
                return;
            }
            if (_groupCount == Groups.Count)
            {
                Groups.Add(new Group());
            }
            Group g = Groups[_groupCount++];
            g.Center = center;
            g.Radius = radius;
            g.Hash = hash;
            g.Character = character;
            // Volatile follows from the hash alone. A stable hash that happens to equal the frame
            // count is also marked volatile.
            g.Volatile = hash == Time.frameCount;
            g.Kind = kind;
            g.Owner = null;
            g.Start = start;
            g.Count = Casters.Count - start;
        }

        /// <summary>
        /// A rectangle with width zero or less counts as empty, so default RectInt acts as the
        /// identity. For example, (0,0,4,4) united with (2,2,4,4) gives (0,0,6,6).
        /// </summary>
        private static RectInt Union(RectInt a, RectInt b)
        {
            if (a.width <= 0)
            {
                return b;
            }
            if (b.width <= 0)
            {
                return a;
            }
            int x = Mathf.Min(a.x, b.x);
            int y = Mathf.Min(a.y, b.y);
            return new RectInt(x, y, Mathf.Max(a.xMax, b.xMax) - x, Mathf.Max(a.yMax, b.yMax) - y);
        }

        /// <summary>
        /// Projects the eight corners of the bounds and returns the square-texture pixel rectangle
        /// they cover. Each corner's clip position is the projected centre plus the signed extents
        /// times axisX, axisY and axisZ. This equals vp times the corner when those axes are vp's
        /// first three columns, and it saves eight full matrix products.
        /// </summary>
        private static RectInt ScreenRect(Matrix4x4 vp, Vector4 axisX, Vector4 axisY, Vector4 axisZ, Bounds b, int size)
        {
            float minX = 1f;
            float minY = 1f;
            float maxX = -1f;
            float maxY = -1f;
            Vector3 c = b.center;
            Vector3 e = b.extents;
            bool anyFront = false;
            bool anyBehind = false;
            Vector4 centre = vp * new Vector4(c.x, c.y, c.z, 1f);
            float xx = axisX.x * e.x;
            float xy = axisX.y * e.x;
            float xw = axisX.w * e.x;
            float yx = axisY.x * e.y;
            float yy = axisY.y * e.y;
            float yw = axisY.w * e.y;
            float zx = axisZ.x * e.z;
            float zy = axisZ.y * e.z;
            float zw = axisZ.w * e.z;
            for (int i = 0; i < 8; i++)
            {
                float sx = (i & 1) != 0 ? 1f : -1f;
                float sy = (i & 2) != 0 ? 1f : -1f;
                float sz = (i & 4) != 0 ? 1f : -1f;
                float w = centre.w + sx * xw + sy * yw + sz * zw;
                // A corner with clip w at or below 0.01 lies behind the eye plane and cannot be
                // divided safely.
                if (w <= 0.01f)
                {
                    anyBehind = true;
                    continue;
                }
                anyFront = true;
                float invW = 1f / w;
                float x = (centre.x + sx * xx + sy * yx + sz * zx) * invW;
                float y = (centre.y + sx * xy + sy * yy + sz * zy) * invW;
                minX = Mathf.Min(minX, x);
                maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y);
                maxY = Mathf.Max(maxY, y);
            }
            // With every corner behind the eye the result is empty. With only some behind, the
            // projection is unreliable, so the whole size-by-size area is returned.
            if (!anyFront)
            {
                return default;
            }
            if (anyBehind)
            {
                return new RectInt(0, 0, size, size);
            }
            // The margin is at least 4 pixels, and size/128 + 2 for large sizes; at size 1024 it
            // is 10. NDC -1..1 maps to 0..size, so a minX of -0.5 gives floor(256) - 10 = 246.
            int margin = Mathf.Max(4, size / 128 + 2);
            int sx0 = Mathf.Clamp(Mathf.FloorToInt((minX * 0.5f + 0.5f) * size) - margin, 0, size);
            int sy0 = Mathf.Clamp(Mathf.FloorToInt((minY * 0.5f + 0.5f) * size) - margin, 0, size);
            int sx1 = Mathf.Clamp(Mathf.CeilToInt((maxX * 0.5f + 0.5f) * size) + margin, 0, size);
            int sy1 = Mathf.Clamp(Mathf.CeilToInt((maxY * 0.5f + 0.5f) * size) + margin, 0, size);
            if (sx1 <= sx0 || sy1 <= sy0)
            {
                return default;
            }
            return new RectInt(sx0, sy0, sx1 - sx0, sy1 - sy0);
        }

        /// <summary>
        /// Rounds each scaled component and mixes them with three large primes by XOR. Integer
        /// overflow wraps because arithmetic is unchecked. For example, (0.01,0,0) at scale 200
        /// gives 2 * 73856093 = 147712186.
        /// </summary>
        private static int Quantize(Vector3 v, float scale)
        {
            return Mathf.RoundToInt(v.x * scale) * 73856093
                ^ Mathf.RoundToInt(v.y * scale) * 19349663
                ^ Mathf.RoundToInt(v.z * scale) * 83492791;
        }

        /// <summary>
        /// Returns a six-bit mask for the ±X, ±Y and ±Z directions that a sphere at offset d with
        /// the given radius may reach. A bit is set when the sphere crosses onto that side of the
        /// axis and that coordinate, plus radius times sqrt(2), is at least the larger of the other
        /// two absolute components. For example, d = (5,0,0) with radius 1 gives only 0x01.
        /// </summary>
        private static int FacesFor(Vector3 d, float radius)
        {
            float x = d.x, y = d.y, z = d.z;
            float ax = Mathf.Abs(x), ay = Mathf.Abs(y), az = Mathf.Abs(z);
            float maxYZ = Mathf.Max(ay, az);
            float maxZX = Mathf.Max(az, ax);
            float maxXY = Mathf.Max(ax, ay);
            float slop = radius * 1.4143f; // sqrt(2)
            int mask = 0;
            if (x + radius > 0f && x + slop >= maxYZ) mask |= 0x01;
            if (x - radius < 0f && -x + slop >= maxYZ) mask |= 0x02;
            if (y + radius > 0f && y + slop >= maxZX) mask |= 0x04;
            if (y - radius < 0f && -y + slop >= maxZX) mask |= 0x08;
            if (z + radius > 0f && z + slop >= maxXY) mask |= 0x10;
            if (z - radius < 0f && -z + slop >= maxXY) mask |= 0x20;
            return mask;
        }

        /// <summary>
        /// Runs the frame's steps in a fixed order: read search results, merge new lights, finish
        /// the strongest-light pass, do the main work, then schedule the next search.
        /// </summary>
        private void LateUpdate()
        {
            long lateStart = Timing.Start();
            // When bench sampling is off, the start time is 0 and the tick accumulation below is
            // skipped.
            long benchStart = _benchSampling ? Stopwatch.GetTimestamp() : 0L;
            SearchRead();
            if (s_newLights.Count > 0)
            {
                LightsTogether();
            }
            if (s_strongestThisFrame)
            {
                // The flag is cleared before FinishStrongest runs, so that work happens once each
                // time the flag is set.
                s_strongestThisFrame = false;
                FinishStrongest();
            }
            LateUpdateWork();
            SearchSchedule();
            Timing.Stop(Timing.Part.Late, lateStart);
            if (benchStart != 0L)
            {
                _benchCpuTicks += Stopwatch.GetTimestamp() - benchStart;
            }
        }
    }
}
