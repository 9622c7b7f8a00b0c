/*
 * Renders cached cube-shadow faces for tracked lights and gathers the shadow casters each light
 * needs. Begin clears a light's lists, adds renderers from nearby item stands and placed drops,
 * and collects root transforms from a pending search or a physics sphere query. Step sorts those
 * roots into Sheets, Direct (tagged materials) and Explicit (other casting materials), and can
 * stop at a deadline. End strips the light's own part, builds near-plane proxy shapes and copies
 * the results to the target. DrawFaceCore draws one face into a tier texture, and FinishMap
 * publishes the map. Static caches and scratch lists (Hits, Roots, Renderers, Materials) are
 * shared by every light, so each helper finishes with a scratch list before another call refills
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Returns false without drawing only when tiers are on, no cube render is assigned and the
        /// light has no slot or a negative stored tier; otherwise it records and runs the face and
        /// returns true.
        /// </summary>
        private bool DrawFaceCore(Tracked t)
        {
            if (_tiered && t.RenderCube < 0)
            {
                if (t.Slot < 0 || _mapTier[t.Slot] < 0f)
                    return false;
            }
            var setupStart = Timing.Start();
            Shader.SetGlobalFloat(NearCutId, NearPlane(t));
            Shader.SetGlobalVector(CenterId, t.Center);
            var rendersCube = t.RenderCube >= 0;
            // With no cube render assigned, the tier stored for the slot is truncated to an int
            // index into the tier textures.
            var tier = rendersCube ? t.RenderTier : (int)_mapTier[t.Slot];
            try
            {
                // One command buffer is created lazily and reused for every face; Clear drops the
                // previous face's commands.
                if (_faceCb == null)
                    _faceCb = new CommandBuffer { name = "Wire's Shadows cached face" };
                _faceCb.Clear();
                // Targets mip 0 of the cube face t.Face, so Face must be in 0..5 for the
                // CubemapFace cast.
                _faceCb.SetRenderTarget(new RenderTargetIdentifier(_tierRG[tier], 0, (CubemapFace)t.Face, 0));
                // Clears colour only and leaves depth untouched.
                _faceCb.ClearRenderTarget(false, true, new Color(60000f, 60000f, 0f, 0f));
                // Far plane is at least 1 so it stays past the 0.05 near plane, e.g. a range of
                // 0.3 still gives a far plane of 1.
                var range = Mathf.Max(1f, Range(t));
                // A square 90-degree frustum covers exactly one cube face; x and y are negated
                // before conversion to the GPU convention for rendering into a texture.
                var projection = GL.GetGPUProjectionMatrix(
                    Matrix4x4.Scale(new Vector3(-1f, -1f, 1f)) * Matrix4x4.Perspective(90f, 1f, 0.05f, range), true);
                _faceCb.SetViewProjectionMatrices(FaceViewBasis[t.Face], projection);
                // Reset before the passes are recorded so nothing from the previous face carries
                // into DrawRippled.
                s_rippled.Clear();
                DrawDirect(_faceCb, t, range);
                DrawUntaggedOnePass(_faceCb, t);
                DrawRippled(_faceCb, t, tier, range);
                Timing.Stop(Timing.Part.FaceSetup, setupStart);
                var cubemapStart = Timing.Start();
                // Runs immediately, so the copy below reads the finished face.
                Graphics.ExecuteCommandBuffer(_faceCb);
                Timing.Stop(Timing.Part.FaceCubemap, cubemapStart);
                var copyStart = Timing.Start();
                // Copies face t.Face, mip 0, of the cube into element 0, mip 0, of the flat
                // texture that the conversion step reads.
                Graphics.CopyTexture(_tierRG[tier], t.Face, 0, _tierFlatRG[tier], 0, 0);
                Timing.Stop(Timing.Part.FaceCopy, copyStart);
                var convertStart = Timing.Start();
                TierFaceOnePass(t, t.Face, rendersCube);
                Timing.Stop(Timing.Part.FaceConvert, convertStart);
                return true;
            }
            finally
            {
                // Runs even when drawing throws, so later rendering never inherits this face's
                // near cut.
                Shader.SetGlobalFloat(NearCutId, 0f);
            }
        }

        /// <summary>
        /// Publishes the tier map, counts it in MapStamp and marks the light ready, then either
        /// completes a near promotion or refreshes globals, never both.
        /// </summary>
        private void FinishMap(Tracked t)
        {
            t.Face = -1;
            PublishTierMap(t);
            t.MapStamp++;
            t.Staged = false;
            // Fade is only set on a light's first map or an instant one; e.g. a first map at
            // Time.time 5 with _fillUntil 10 gets fade 1, and without any snap condition it gets 0
            // to fade in.
            if (!t.Ready || t.Instant)
                t.Fade = t.Instant || t.SnapOnFirstMap || Loading() || Time.time < _fillUntil ? 1f : 0f;
            t.Instant = false;
            t.SnapOnFirstMap = false;
            t.Ready = true;
            if (t.PromotionFrom != null)
            {
                CompleteNearPromotion(t);
                return;
            }
            UpdateGlobals();
        }

        /// <summary>
        /// A full buffer may mean colliders were dropped, so the buffer doubles and the query
        /// repeats until the count is below capacity or the buffer reaches 65536.
        /// </summary>
        private static int CollectStaticHits(Vector3 center, float range)
        {
            while (true)
            {
                // All layers and trigger colliders are included.
                var count = Physics.OverlapSphereNonAlloc(center, range, Hits, -1, QueryTriggerInteraction.Collide);
                if (count < Hits.Length)
                    return count;
                if (Hits.Length >= 65536)
                {
                    // OverflowReports is shared with the expansion notes and the proxy search, so
                    // all these messages together are capped.
                    if (OverflowReports++ < 4)
                        Plugin.Log.LogWarning("[static-casters] collider limit 65536 reached; some geometry may be omitted.");
                    return count;
                }
                Array.Resize(ref Hits, Hits.Length * 2);
                if (OverflowReports++ < 8)
                    Plugin.Note("[static-casters] expanded collider buffer to " + Hits.Length);
            }
        }

        private static void FindCasters(Tracked t)
        {
            var start = Timing.Start();
            FindCastersCore(t);
            Timing.Stop(Timing.Part.Find, start);
        }

        /// <summary>
        /// A deadline of long.MaxValue makes Step sort every root in one call; passing the same
        /// light twice means End copies nothing.
        /// </summary>
        private static void FindCastersCore(Tracked t)
        {
            var prep = Begin(t, t);
            Step(prep, long.MaxValue);
            End(prep, t);
        }

        /// <summary>
        /// Lists are cleared and filled on into, and its range and centre are used; the first
        /// argument only supplies a pending search to TakeSearch.
        /// </summary>
        private static Prep Begin(Tracked t, Tracked into)
        {
            var source = t;
            t = into;
            t.Explicit.Clear();
            t.ExplicitSub.Clear();
            t.Direct.Clear();
            t.DirectSub.Clear();
            t.Sheets.Clear();
            Roots.Clear();
            foreach (var stand in Stands)
            {
                if (stand.Stand == null || !stand.Stand.gameObject.activeInHierarchy || stand.Geometry == null)
                    continue;
                // A stand counts when its bounding sphere reaches the light sphere, compared
                // squared; range 8 and radius 1 gives reach 9 and a limit of 81.
                var reach = Range(t) + stand.Radius;
                if ((stand.Center - t.Center).sqrMagnitude > reach * reach)
                    continue;
                // The stand holding the light is skipped.
                if (t.Light.GetComponentInParent<ItemStand>() == stand.Stand)
                    continue;
                foreach (var renderer in stand.Renderers)
                    AddStaticItemRenderer(t, renderer);
            }
            var ownDrop = t.Light.GetComponentInParent<ItemDrop>();
            foreach (var drop in PlacedDrops)
            {
                if (drop.Item == null || !drop.Item.isActiveAndEnabled || drop.Item == ownDrop)
                    continue;
                var reach = Range(t) + drop.PlacedRadius;
                if ((drop.PlacedCenter - t.Center).sqrMagnitude > reach * reach)
                    continue;
                foreach (var renderer in drop.Renderers)
                {
                    if (renderer != null)
                        AddStaticItemRenderer(t, renderer);
                }
            }
            // A negative result means no ready search result, so a fresh overlap query is run.
            var hitCount = TakeSearch(source, t.Center, Range(t));
            if (hitCount < 0)
                hitCount = CollectStaticHits(t.Center, Range(t));
            for (var i = 0; i < hitCount; i++)
            {
                if (Hits[i] != null)
                    Roots.Add(Hits[i].transform.root);
            }
            // The light's own root is always sorted, even if none of its colliders were hit.
            Roots.Add(t.Light.transform.root);
            AddColliderless(t.Center, Range(t));
            // Own is null when the light keeps its own shadows, so End then removes nothing.
            var own = OwnShades(t) ? null : OwnPart(t);
            var prep = new Prep { Tracked = t, Own = own, Center = t.Center };
            // Roots is a shared scratch list, so the prep takes its own copy before another light
            // refills it.
            prep.Roots.AddRange(Roots);
            return prep;
        }

        /// <summary>
        /// The deadline in Stopwatch ticks is checked after each root, so every call sorts at least
        /// one root; returns true once all roots are sorted.
        /// </summary>
        private static bool Step(Prep pr, long until)
        {
            while (pr.Next < pr.Roots.Count)
            {
                var root = pr.Roots[pr.Next++];
                if (root != null)
                    SortRoot(pr.Tracked, root);
                if (Stopwatch.GetTimestamp() > until)
                    return pr.Next >= pr.Roots.Count;
            }
            return true;
        }

        private static void End(Prep pr, Tracked t)
        {
            var source = pr.Tracked;
            var own = pr.Own;
            // Removals run from the end so RemoveAt never shifts unvisited entries, and each Sub
            // list is trimmed at the same index to stay paired.
            if (own != null)
            {
                var ownTransform = own.transform;
                source.Sheets.RemoveAll(r => r != null && r.transform.IsChildOf(ownTransform));
                for (var i = source.Explicit.Count - 1; i >= 0; i--)
                {
                    var renderer = source.Explicit[i];
                    if (renderer != null && renderer.transform.IsChildOf(ownTransform))
                    {
                        source.Explicit.RemoveAt(i);
                        source.ExplicitSub.RemoveAt(i);
                    }
                }
                for (var i = source.Direct.Count - 1; i >= 0; i--)
                {
                    var renderer = source.Direct[i];
                    if (renderer != null && renderer.transform.IsChildOf(ownTransform))
                    {
                        source.Direct.RemoveAt(i);
                        source.DirectSub.RemoveAt(i);
                    }
                }
            }
            FindProxies(source);
            if (!ReferenceEquals(source, t))
            {
                t.Explicit.Clear();
                t.Explicit.AddRange(source.Explicit);
                t.ExplicitSub.Clear();
                t.ExplicitSub.AddRange(source.ExplicitSub);
                t.Direct.Clear();
                t.Direct.AddRange(source.Direct);
                t.DirectSub.Clear();
                t.DirectSub.AddRange(source.DirectSub);
                t.Sheets.Clear();
                t.Sheets.AddRange(source.Sheets);
                t.ProxyMeshes.Clear();
                t.ProxyMeshes.AddRange(source.ProxyMeshes);
                t.ProxyMatrices.Clear();
                t.ProxyMatrices.AddRange(source.ProxyMatrices);
                t.NearProxies = source.NearProxies;
            }
            t.DoorPrepared = true;
            // Roots added since the last search are cleared because the full search just covered
            // them.
            t.AddedRoots.Clear();
            t.ProxiesStale = false;
        }

        /// <summary>
        /// Each active renderer under a root is either skipped, added as a sheet or passed to
        /// AddStaticRenderer, which drops any renderer off the static layers.
        /// </summary>
        private static void SortRoot(Tracked t, Transform root)
        {
            // Roots whose Piece is in Ghosts are ignored entirely.
            if (Ghosts.Count > 0)
            {
                var piece = root.GetComponent<Piece>();
                if (piece != null && Ghosts.Contains(piece))
                    return;
            }
            root.GetComponentsInChildren(false, Renderers);
            // Rugs, characters and item drops are skipped whole; drops arrive through PlacedDrops
            // instead.
            var skipRoot = IsRug(root.name) || root.GetComponent<Character>() != null;
            var isDrop = root.GetComponent<ItemDrop>() != null;
            foreach (var renderer in Renderers)
            {
                if (renderer.forceRenderingOff)
                    continue;
                var hidden = MachineHidden.Contains(renderer) || SwingHidden.Contains(renderer) ||
                    LogHidden.Contains(renderer) || StandVisuals.Contains(renderer) || DropVisuals.Contains(renderer);
                if (hidden || skipRoot || isDrop)
                    continue;
                if (SeeThrough(renderer) || Liquid(renderer) ||
                    renderer.shadowCastingMode == ShadowCastingMode.Off || FarLod(renderer))
                    continue;
                if (Sheet(renderer) && (StaticLayerMask & 1 << renderer.gameObject.layer) != 0)
                    t.Sheets.Add(renderer);
                else
                    AddStaticRenderer(t, renderer);
            }
        }

        /// <summary>
        /// Adds one Explicit entry per shadow-casting material, with its material index in
        /// ExplicitSub; a renderer with three materials, two of them casting, adds two entries.
        /// </summary>
        private static void AddStaticItemRenderer(Tracked t, Renderer r)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                return;
            // Unless the light casts its own shadows, renderers on its own root are left out.
            if (!OwnShades(t) && r.transform.root == t.Light.transform.root)
                return;
            r.GetSharedMaterials(Materials);
            for (var i = 0; i < Materials.Count; i++)
            {
                var material = Materials[i];
                if (material != null && CastsShadow(material))
                {
                    t.Explicit.Add(r);
                    t.ExplicitSub.Add(i);
                }
            }
        }

        /// <summary>
        /// Tagged materials go to Direct and other casting materials to Explicit, each with its
        /// material index; materials that cast nothing are dropped.
        /// </summary>
        private static void AddStaticRenderer(Tracked t, Renderer r)
        {
            if ((StaticLayerMask & 1 << r.gameObject.layer) == 0)
                return;
            r.GetSharedMaterials(Materials);
            for (var i = 0; i < Materials.Count; i++)
            {
                var material = Materials[i];
                if (material == null)
                    continue;
                if (Tagged(material))
                {
                    t.Direct.Add(r);
                    t.DirectSub.Add(i);
                }
                else if (CastsShadow(material))
                {
                    t.Explicit.Add(r);
                    t.ExplicitSub.Add(i);
                }
            }
        }

        /// <summary>
        /// A material is tagged when its RenderType tag (fallback search on) is Opaque or
        /// TransparentCutout; the result is cached per material.
        /// </summary>
        private static bool Tagged(Material m)
        {
            if (!TagCache.TryGetValue(m, out var tagged))
            {
                var renderType = m.GetTag("RenderType", true, "");
                tagged = renderType == "Opaque" || renderType == "TransparentCutout";
                TagCache[m] = tagged;
            }
            return tagged;
        }

        /// <summary>
        /// Particle, trail and line renderers always count; otherwise true only when there is at
        /// least one material and every one is non-null and casts no shadow.
        /// </summary>
        internal static bool SeeThrough(Renderer r)
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                return true;
            r.GetSharedMaterials(Materials);
            if (Materials.Count == 0)
                return false;
            foreach (var material in Materials)
            {
                if (material == null || CastsShadow(material))
                    return false;
            }
            return true;
        }

        private static bool Liquid(Renderer r)
        {
            r.GetSharedMaterials(Materials);
            foreach (var material in Materials)
            {
                if (material != null && material.shader.name == "Custom/Tar")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A tessellated material rules a renderer out; otherwise the mesh comes from the skinned
        /// renderer or the MeshFilter.
        /// </summary>
        private static bool Sheet(Renderer r)
        {
            r.GetSharedMaterials(Materials);
            foreach (var material in Materials)
            {
                if (material != null && Tessellated(material))
                    return false;
            }
            Mesh mesh;
            var skinned = r as SkinnedMeshRenderer;
            if (skinned == null)
            {
                var filter = r.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            else
            {
                mesh = skinned.sharedMesh;
            }
            if (mesh == null)
                return false;
            if (!SheetCache.TryGetValue(mesh, out var sheet))
            {
                var size = mesh.bounds.size;
                // Flat means the smallest local bounds extent is under 3% of the largest: 2×2×0.05
                // gives 0.05 < 0.06 and is a sheet, 2×2×0.1 is not. Cached per mesh.
                SheetCache[mesh] = sheet = Mathf.Min(size.x, Mathf.Min(size.y, size.z)) <
                    0.03f * Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            }
            return sheet;
        }

        private static bool CastsShadow(Material m)
        {
            if (!CasterCache.TryGetValue(m, out var casts))
            {
                // Unity treats render queues up to 2500 as opaque; tagged materials and those with
                // a _Cutoff property also cast.
                casts = m.renderQueue <= 2500 || Tagged(m) || m.HasProperty("_Cutoff");
                CasterCache[m] = casts;
            }
            return casts;
        }

        private static bool IsRug(string name)
        {
            // The prefix check is case-sensitive, the carpet check is not.
            return name.StartsWith("rug_", StringComparison.Ordinal) ||
                name.IndexOf("carpet", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Cached per instance id; on a miss, the first LODGroup above the renderer (inactive
        /// included) fills the cache for all its renderers at once.
        /// </summary>
        private static bool FarLod(Renderer r)
        {
            var id = r.GetInstanceID();
            if (FarLods.TryGetValue(id, out var far))
                return far;
            // The whole cache is dropped at 65536 entries.
            if (FarLods.Count >= 65536)
                FarLods.Clear();
            r.GetComponentsInParent(true, s_lodGroups);
            if (s_lodGroups.Count > 0)
            {
                var lods = s_lodGroups[0].GetLODs();
                for (var level = 0; level < lods.Length; level++)
                {
                    foreach (var lodRenderer in lods[level].renderers)
                    {
                        if (lodRenderer == null)
                            continue;
                        var lodId = lodRenderer.GetInstanceID();
                        // Level 0 is visited first, so a renderer in LOD0 and a higher level stays
                        // false.
                        if (level == 0)
                            FarLods[lodId] = false;
                        else if (!FarLods.ContainsKey(lodId))
                            FarLods[lodId] = lods.Length >= 2;
                    }
                }
            }
            // Renderers in no group, or not listed in their group, count as near.
            if (!FarLods.TryGetValue(id, out far))
                FarLods[id] = far = false;
            return far;
        }

        private static bool OwnShades(Tracked t)
        {
            // Only non-item lights whose original settings had shadows or the shadow LOD flag cast
            // their own shadows.
            return !t.Item && (t.OriginalShadowLod || t.OriginalShadows != LightShadows.None);
        }

        /// <summary>
        /// Prefers the whole root for tiny lights, then the enclosing Piece, then the root for
        /// items, then a ZNetView that is not a dungeon or location; otherwise null.
        /// </summary>
        private static Component OwnPart(Tracked t)
        {
            if (t.Tiny)
                return t.Light.transform.root;
            var piece = t.Light.GetComponentInParent<Piece>();
            if (piece != null)
                return piece;
            if (t.Item)
                return t.Light.transform.root;
            var view = t.Light.GetComponentInParent<ZNetView>();
            if (view != null && view.GetComponent<DungeonGenerator>() == null && view.GetComponent<Location>() == null)
                return view;
            return null;
        }

        /// <summary>
        /// Own-shadow lights keep their original near plane, floored at 0.05; others use 0.05.
        /// </summary>
        private static float NearPlane(Tracked t)
        {
            if (!OwnShades(t))
                return 0.05f;
            return Mathf.Max(0.05f, t.OriginalShadowNearPlane);
        }

        /// <summary>
        /// Same doubling scheme as CollectStaticHits, limited to static layers, ignoring triggers
        /// and capped at SearchHits.
        /// </summary>
        private static int CollectProxyHits(Vector3 center, float near)
        {
            while (true)
            {
                var count = Physics.OverlapSphereNonAlloc(center, near, ProxyHits, StaticLayerMask, QueryTriggerInteraction.Ignore);
                if (count < ProxyHits.Length)
                    return count;
                if (ProxyHits.Length >= SearchHits)
                {
                    if (OverflowReports++ < 8)
                        Plugin.Log.LogWarning("[near-proxies] collider limit 4096 reached.");
                    return count;
                }
                Array.Resize(ref ProxyHits, ProxyHits.Length * 2);
                if (OverflowReports++ < 8)
                    Plugin.Note("[near-proxies] expanded collider buffer to " + ProxyHits.Length);
            }
        }

        private static void AddProxy(Tracked t, Collider c)
        {
            // A unit cube mesh is taken from a temporary primitive once, and the primitive is
            // destroyed.
            if (_cube == null)
            {
                var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cube = primitive.GetComponent<MeshFilter>().sharedMesh;
                Destroy(primitive);
            }
            var box = c as BoxCollider;
            if (box != null)
            {
                t.ProxyMeshes.Add(_cube);
                // The unit cube is scaled by the box size and offset to its centre in the
                // collider's local space, then moved to world space.
                t.ProxyMatrices.Add(box.transform.localToWorldMatrix * Matrix4x4.TRS(box.center, Quaternion.identity, box.size));
                return;
            }
            // Mesh colliders use their own mesh; sphere and capsule colliders add nothing.
            var meshCollider = c as MeshCollider;
            if (meshCollider != null && meshCollider.sharedMesh != null)
            {
                t.ProxyMeshes.Add(meshCollider.sharedMesh);
                t.ProxyMatrices.Add(meshCollider.transform.localToWorldMatrix);
            }
        }

        private static void FindProxies(Tracked t)
        {
            t.ProxyMeshes.Clear();
            t.ProxyMatrices.Clear();
            var ownPart = OwnPart(t);
            var near = NearPlane(t);
            if (_cube == null)
            {
                var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cube = primitive.GetComponent<MeshFilter>().sharedMesh;
                Destroy(primitive);
            }
            var boundary = ownPart != null ? ownPart.transform : t.Light.transform.root;
            // With a near plane of 0.06 or less, no query runs and no proxies are built.
            var count = near <= 0.06f ? 0 : CollectProxyHits(t.Center, near);
            for (var i = 0; i < count; i++)
            {
                var collider = ProxyHits[i];
                // Colliders under the light's own part or root, and those on doors, are ignored.
                if (collider == null || collider.transform.IsChildOf(boundary) ||
                    collider.GetComponentInParent<Door>() != null)
                    continue;
                var convex = collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider ||
                    (collider is MeshCollider meshCollider && meshCollider.convex);
                // For convex colliders ClosestPoint returns the centre itself when the light is
                // inside, so a collider enclosing the light gives no proxy.
                if (convex && (collider.ClosestPoint(t.Center) - t.Center).sqrMagnitude < 1e-06f)
                    continue;
                AddProxy(t, collider);
            }
            t.NearProxies = t.ProxyMeshes.Count;
        }

        private static float Range(Tracked t)
        {
            if (t == null || t.Light == null)
                return 0f;
            var baseRange = t.Lod != null ? BaseRange(t.Lod) : 0f;
            // The LOD base range wins when positive; zero, negative or NaN falls back to the
            // light's range.
            if (!(baseRange > 0f))
                return t.Light.range;
            return baseRange;
        }

        /// <summary>
        /// Parented lights are placed from their base local position, which is the flicker's base
        /// when a LightFlicker is attached.
        /// </summary>
        private static Vector3 RestingPosition(Light light)
        {
            if (light.transform.parent == null)
                return light.transform.position;
            return light.transform.parent.TransformPoint(BasePosition(light));
        }

        private static Vector3 BasePosition(Light light)
        {
            var flicker = light.GetComponent<LightFlicker>();
            if (flicker == null)
                return light.transform.localPosition;
            return FlickerBase(flicker);
        }

        private void Reassign()
        {
            var start = Timing.Start();
            ReassignCore();
            Timing.Stop(Timing.Part.Reassign, start);
        }
    }
}
