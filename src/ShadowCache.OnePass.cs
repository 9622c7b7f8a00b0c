/*
 * Keeps the one-pass shadow path's per-tier textures and its caches of derived materials and
 * meshes, and draws the casters that need special handling. Casters whose material has a ripple or
 * displacement route are routed by TakeRippled or QueueRippledFace into lists. DrawRippled and
 * DrawRippledMoving later drain those lists through DrawRippledInto, which renders real depth into
 * a scratch texture and then combines it into a cube face or a moving-face slice. TierFaceOnePass
 * converts a tier's flat texture into the pool's native cube face. The receiver methods cache an
 * eye-relative inverse camera projection. The ground and scenery hooks drop cached copies or mark
 * areas for refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Builds three textures per tier, all at TierRes: a cube RFloat target, a flat 2D RFloat
        /// read later by TierFaceOnePass, and a 32-bit depth-only scratch for DrawRippledInto. With
        /// OnePass off, the method ends with every slot null.
        /// </summary>
        private void MakeOnePassFaces()
        {
            // Releasing first means a rebuild at a new resolution never leaves the previous
            // textures allocated.
            ReleaseOnePassFaces();
            if (!OnePass)
            {
                return;
            }
            for (int i = 0; i < TierCount; i++)
            {
                int res = TierRes(i);
                _tierRG[i] = new RenderTexture(res, res, 16, RenderTextureFormat.RFloat)
                {
                    dimension = TextureDimension.Cube,
                    useMipMap = false,
                    filterMode = FilterMode.Point,
                    name = "WireTierFaceRG" + i
                };
                _tierRG[i].Create();
                _tierFlatRG[i] = new RenderTexture(res, res, 0, RenderTextureFormat.RFloat)
                {
                    dimension = TextureDimension.Tex2D,
                    useMipMap = false,
                    filterMode = FilterMode.Point,
                    name = "WireTierFlatRG" + i
                };
                _tierFlatRG[i].Create();
                _tierRipple[i] = new RenderTexture(res, res, 32, RenderTextureFormat.Depth)
                {
                    filterMode = FilterMode.Point,
                    name = "WireTierFaceRipple" + i
                };
                _tierRipple[i].Create();
            }
        }

        /// <summary>
        /// Destroys the mesh copies a cache made and empties it.
        /// </summary>
        private static void DestroyMeshCopies(Dictionary<Mesh, Mesh> copies)
        {
            foreach (Mesh copy in copies.Values)
            {
                if (copy != null)
                {
                    Destroy(copy);
                }
            }
            copies.Clear();
        }

        /// <summary>
        /// Destroys every material and mesh these caches instantiated and empties the caches, so
        /// the next lookup builds fresh copies.
        /// </summary>
        private static void DestroyDrawCopies()
        {
            foreach (KeyValuePair<Material, (Material mat, int pass)> kvp in RippleCache)
            {
                // A ripple entry can hold the original material itself when that material had no
                // cull property, and destroying it would destroy a shared material this class
                // never created.
                if (kvp.Value.mat != null && kvp.Value.mat != kvp.Key)
                {
                    Destroy(kvp.Value.mat);
                }
            }
            RippleCache.Clear();
            DestroyMeshCopies(FlatMeshes);
            DestroyMeshCopies(LoweredMeshes);
            // These two maps own nothing: wall meshes are the FlatMeshes values destroyed above,
            // and masks are plain ints.
            WallOfRenderer.Clear();
            RippledMasks.Clear();
            foreach (KeyValuePair<(Material, Shader, bool), Material> kvp in ClipMaterials)
            {
                if (kvp.Value != null)
                {
                    Destroy(kvp.Value);
                }
            }
            ClipMaterials.Clear();
            foreach (KeyValuePair<Material, Material> kvp in Sheets)
            {
                if (kvp.Value != null)
                {
                    Destroy(kvp.Value);
                }
            }
            Sheets.Clear();
            foreach (KeyValuePair<Material, Material> kvp in ItemCuts)
            {
                if (kvp.Value != null)
                {
                    Destroy(kvp.Value);
                }
            }
            ItemCuts.Clear();
            ItemCutsOf.Clear();
        }

        /// <summary>
        /// Zero or negative displacement counts as untessellated, even when both properties exist.
        /// </summary>
        private static bool Tessellated(Material m)
        {
            return m.HasProperty(TessId) && m.HasProperty(DisplacementId) && m.GetFloat(DisplacementId) > 0f;
        }

        /// <summary>
        /// Every slot is null-checked, so this also works when the textures were never made or were
        /// already released.
        /// </summary>
        private void ReleaseOnePassFaces()
        {
            for (int i = 0; i < TierCount; i++)
            {
                if (_tierRG[i] != null)
                {
                    _tierRG[i].Release();
                    Destroy(_tierRG[i]);
                    _tierRG[i] = null;
                }
                if (_tierFlatRG[i] != null)
                {
                    _tierFlatRG[i].Release();
                    Destroy(_tierFlatRG[i]);
                    _tierFlatRG[i] = null;
                }
                if (_tierRipple[i] != null)
                {
                    _tierRipple[i].Release();
                    Destroy(_tierRipple[i]);
                    _tierRipple[i] = null;
                }
            }
        }

        /// <summary>
        /// Memoises, per original material, the material and ShadowCaster pass used for rippled
        /// drawing. Materials that don't qualify are cached as (null, -1), so they are examined
        /// only once.
        /// </summary>
        private static Material RippleWay(Material orig, out int pass)
        {
            // Unity's overloaded == makes a destroyed copy compare equal to null. The pass >= 0
            // test tells such a stale copy, which gets rebuilt, apart from a cached negative
            // result.
            if (!RippleCache.TryGetValue(orig, out (Material mat, int pass) way) ||
                (way.mat == null && way.pass >= 0))
            {
                way = (null, -1);
                string shader = orig.shader.name;
                if (((shader == "Custom/Piece" || shader == "Custom/StaticRock") &&
                     orig.HasProperty(RippleDistanceId) && orig.GetFloat(RippleDistanceId) > 0f) ||
                    Tessellated(orig))
                {
                    int p = orig.FindPass("ShadowCaster");
                    if (p >= 0)
                    {
                        Material mat = orig;
                        // Only a material with a cull property is copied, and the copy is set to
                        // cull nothing so back faces also write depth. Otherwise the original is
                        // drawn as is.
                        if (orig.HasProperty(CullId))
                        {
                            mat = new Material(orig) { hideFlags = HideFlags.HideAndDontSave };
                            mat.SetFloat(CullId, (float)CullMode.Off);
                        }
                        way = (mat, p);
                    }
                }
                RippleCache[orig] = way;
            }
            pass = way.pass;
            return way.mat;
        }

        /// <summary>
        /// Returning true tells the caller the submesh is queued for the rippled path and must not
        /// also be drawn normally.
        /// </summary>
        private static bool TakeRippled(Renderer r, Material orig, int sub)
        {
            Material mat = RippleWay(orig, out int pass);
            if (mat == null)
            {
                return false;
            }
            s_rippled.Add(new Rippled { Renderer = r, Material = mat, Sub = sub, Pass = pass });
            return true;
        }

        /// <summary>
        /// Depth goes into the tier's scratch, and the combine writes into face t.Face of the tier
        /// cube. The queued list is read here but not emptied.
        /// </summary>
        private void DrawRippled(CommandBuffer cb, Tracked t, int tier, float range)
        {
            if (s_rippled.Count == 0)
            {
                return;
            }
            DrawRippledInto(cb, s_rippled, 0, s_rippled.Count, _tierRipple[tier],
                new RenderTargetIdentifier(_tierRG[tier], 0, (CubemapFace)t.Face, 0),
                t.Face, t.Center, NearPlane(t), range);
        }

        /// <summary>
        /// Draws parts[start] to parts[start + count - 1] with their own ShadowCaster passes into
        /// the scratch depth texture. It then draws one full-screen triangle on target with combine
        /// pass 5, which reads that depth. The optional rect scissors the combine step only.
        /// </summary>
        private void DrawRippledInto(CommandBuffer cb, List<Rippled> parts, int start, int count, RenderTexture depth,
            RenderTargetIdentifier target, int face, Vector3 light, float nearCut, float range, Rect? only = null)
        {
            if (_combine == null)
            {
                _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            // 1.7320508 is the square root of 3. Along a cube-face corner direction, distance
            // nearCut has depth nearCut / sqrt(3), so this near plane clips nothing closer than
            // nearCut in any direction. For example, nearCut 0.3 gives 0.173, and nearCut 0.06
            // gives 0.035, which is raised to the 0.05 floor.
            float near = Mathf.Max(0.05f, nearCut / 1.7320508f);
            Matrix4x4 proj = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)) * Matrix4x4.Perspective(90f, 1f, near, range);
            // The GPU form is used only to supply m22 and m23 to the combine pass, so they match
            // the depth convention actually written into the texture.
            Matrix4x4 gpuProj = GL.GetGPUProjectionMatrix(proj, true);
            cb.SetRenderTarget(depth);
            cb.ClearRenderTarget(true, false, Color.clear);
            cb.SetViewProjectionMatrices(FaceViewBasis[face] * Matrix4x4.Translate(-light), proj);
            // Zero shadow bias and the SHADOWS_DEPTH keyword make the ShadowCaster passes write
            // plain depth. The slope bias of 3 applies only while casters draw and is reset right
            // after.
            cb.SetGlobalVector(ShadowBiasId, Vector4.zero);
            cb.EnableShaderKeyword("SHADOWS_DEPTH");
            cb.SetGlobalDepthBias(0f, 3f);
            for (int i = start; i < start + count; i++)
            {
                Renderer r = parts[i].Renderer;
                // Prefers the flattened wall mesh, then the lowered displaced mesh. When neither
                // exists, or the submesh index is past the mesh's count, the renderer draws its
                // own mesh.
                Mesh mesh = FlatWall(r) ?? Lowered(r, parts[i].Material);
                if (mesh != null && parts[i].Sub < mesh.subMeshCount)
                {
                    // DrawMesh carries no renderer state, so the renderer's property block is
                    // copied in to keep its per-object values.
                    r.GetPropertyBlock(s_ownProps);
                    cb.DrawMesh(mesh, r.localToWorldMatrix, parts[i].Material, parts[i].Sub, parts[i].Pass, s_ownProps);
                }
                else
                {
                    cb.DrawRenderer(r, parts[i].Material, parts[i].Sub, parts[i].Pass);
                }
            }
            cb.SetGlobalDepthBias(0f, 0f);
            cb.DisableShaderKeyword("SHADOWS_DEPTH");
            cb.SetRenderTarget(target);
            if (only.HasValue)
            {
                cb.EnableScissorRect(only.Value);
            }
            cb.SetGlobalTexture(RippleDepthId, depth, RenderTextureSubElement.Depth);
            // x and y carry the projection's depth terms, and z carries the scratch width in
            // texels.
            cb.SetGlobalVector(RippleParamsId, new Vector4(gpuProj.m23, gpuProj.m22, depth.width, 0f));
            cb.SetGlobalFloat(NearCutId, nearCut);
            cb.DrawProcedural(Matrix4x4.identity, _combine, 5, MeshTopology.Triangles, 3);
            if (only.HasValue)
            {
                cb.DisableScissorRect();
            }
        }

        /// <summary>
        /// Caches by instance ID, storing null for renderers that aren't walls too. The whole map
        /// is dropped once it passes 16384 entries.
        /// </summary>
        private static Mesh FlatWall(Renderer r)
        {
            int id = r.GetInstanceID();
            // A stored null is still a real null reference, so it returns as a cached "not a
            // wall". A destroyed mesh is neither a null reference nor alive by Unity's ==, so it
            // falls through and is rebuilt.
            if (WallOfRenderer.TryGetValue(id, out Mesh known) && (ReferenceEquals(known, null) || known != null))
            {
                return known;
            }
            if (WallOfRenderer.Count > 16384)
            {
                WallOfRenderer.Clear();
            }
            Mesh flat = null;
            Piece piece = r.GetComponentInParent<Piece>();
            string prefab = piece != null ? piece.name : r.transform.root.name;
            if (prefab.StartsWith("stone_wall_1x1", StringComparison.Ordinal) ||
                prefab.StartsWith("stone_wall_2x1", StringComparison.Ordinal) ||
                prefab.StartsWith("stone_wall_4x2", StringComparison.Ordinal))
            {
                // Static-batched renderers are skipped because their MeshFilter holds the combined
                // batch, not the wall's own mesh.
                if (!r.isPartOfStaticBatch && r.TryGetComponent(out MeshFilter mf))
                {
                    flat = Flattened(mf.sharedMesh);
                }
            }
            WallOfRenderer[id] = flat;
            return flat;
        }

        /// <summary>
        /// Clamps the z of the wall's inner vertices to ±0.4 so that only a slab 0.8 thick casts
        /// there. Vertices within inset of the x or y edges keep their depth. Results are cached
        /// per source mesh, and unreadable meshes yield null.
        /// </summary>
        private static Mesh Flattened(Mesh mesh)
        {
            if (mesh == null || !mesh.isReadable)
            {
                return null;
            }
            if (FlatMeshes.TryGetValue(mesh, out Mesh flat) && flat != null)
            {
                return flat;
            }
            Bounds b = mesh.bounds;
            // For example, extents.z 1.0 gives inset 0.6, so with x spanning -1 to 1 only vertices
            // with x between -0.4 and 0.4 (and likewise for y) are clamped. A wall no thicker than
            // 0.8 gives inset <= 0 and is left alone.
            float inset = b.extents.z - WallDepth;
            if (inset <= 0f)
            {
                return null;
            }
            Vector3[] verts = mesh.vertices;
            for (int i = 0; i < verts.Length; i++)
            {
                if (verts[i].x >= b.min.x + inset && verts[i].x <= b.max.x - inset &&
                    verts[i].y >= b.min.y + inset && verts[i].y <= b.max.y - inset)
                {
                    verts[i].z = Mathf.Clamp(verts[i].z, -WallDepth, WallDepth);
                }
            }
            flat = Instantiate(mesh);
            flat.hideFlags = HideFlags.HideAndDontSave;
            flat.vertices = verts;
            flat.RecalculateBounds();
            FlatMeshes[mesh] = flat;
            return flat;
        }

        /// <summary>
        /// Pushes every vertex inward along its normal by the material's displacement, and caches
        /// the clone per source mesh. A mesh without one normal per vertex yields null.
        /// </summary>
        private static Mesh Lowered(Renderer r, Material m)
        {
            if (m == null || !Tessellated(m) || r.isPartOfStaticBatch)
            {
                return null;
            }
            float d = m.GetFloat(DisplacementId);
            if (!r.TryGetComponent(out MeshFilter mf))
            {
                return null;
            }
            Mesh src = mf.sharedMesh;
            if (src == null || !src.isReadable)
            {
                return null;
            }
            if (LoweredMeshes.TryGetValue(src, out Mesh clone) && clone != null)
            {
                return clone;
            }
            Vector3[] verts = src.vertices;
            Vector3[] normals = src.normals;
            if (normals.Length != verts.Length)
            {
                return null;
            }
            // Vertices at the same position, split for seams, share one summed normal so all
            // copies move together and the surface stays closed. For example, normals (0,1,0) and
            // (1,0,0) sum to (1,1,0). With d 0.5, both copies move by about (-0.354, -0.354, 0).
            s_weld.Clear();
            for (int i = 0; i < verts.Length; i++)
            {
                s_weld[verts[i]] = s_weld.TryGetValue(verts[i], out Vector3 sum) ? sum + normals[i] : normals[i];
            }
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] -= s_weld[verts[i]].normalized * d;
            }
            s_weld.Clear();
            clone = Instantiate(src);
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.vertices = verts;
            clone.RecalculateBounds();
            LoweredMeshes[src] = clone;
            return clone;
        }

        /// <summary>
        /// Drops the lowered clone of a changed terrain mesh, so the next Lowered call rebuilds it
        /// from the new vertices.
        /// </summary>
        internal static void GroundChanged(Mesh mesh)
        {
            if (mesh == null || !LoweredMeshes.TryGetValue(mesh, out Mesh clone))
            {
                return;
            }
            if (clone != null)
            {
                Destroy(clone);
            }
            LoweredMeshes.Remove(mesh);
        }

        /// <summary>
        /// Also forgets the ground material's ripple entry, destroying its cull-off copy only when
        /// that copy is not the shared material itself.
        /// </summary>
        internal static void GroundGone(Heightmap ground)
        {
            if (ground.TryGetComponent(out MeshFilter mf))
            {
                GroundChanged(mf.sharedMesh);
            }
            if (!ground.TryGetComponent(out MeshRenderer mr) || mr.sharedMaterial == null)
            {
                return;
            }
            if (RippleCache.TryGetValue(mr.sharedMaterial, out (Material mat, int pass) way) && way.mat != null &&
                way.mat != mr.sharedMaterial)
            {
                Destroy(way.mat);
            }
            RippleCache.Remove(mr.sharedMaterial);
        }

        /// <summary>
        /// Returns a bitmask where bit i means submesh i has a ripple route. For example, with
        /// rippled materials on submeshes 0 and 2, the mask is 0b101 = 5. A failed TryGetValue
        /// leaves mask at 0, which is why it can be OR-ed into directly. Bits stop at 30 so the
        /// value stays a positive int, and zero masks are cached too.
        /// </summary>
        private static int RippledSubs(Renderer r, int subs)
        {
            if (RippledMasks.TryGetValue(r, out int mask))
            {
                return mask;
            }
            if (RippledMasks.Count > 8192)
            {
                RippledMasks.Clear();
            }
            r.GetSharedMaterials(Materials);
            for (int i = 0; i < subs && i < Materials.Count && i < 31; i++)
            {
                if (Materials[i] != null && RippleWay(Materials[i], out _) != null)
                {
                    mask |= 1 << i;
                }
            }
            RippledMasks[r] = mask;
            return mask;
        }

        /// <summary>
        /// Appends the rippled submeshes of every caster in FaceRenderers to s_movingParts. A
        /// RippledFace is recorded only when at least one part was added, so DrawRippledMoving
        /// never gets an empty range.
        /// </summary>
        private static void QueueRippledFace(int slice, int face, Vector3 light, float near, float range, RectInt rect)
        {
            int start = s_movingParts.Count;
            foreach (int ci in FaceRenderers)
            {
                Caster c = Casters[ci];
                if (c.Rippled == 0)
                {
                    continue;
                }
                c.Renderer.GetSharedMaterials(Materials);
                for (int s = 0; s < c.Subs && s < Materials.Count; s++)
                {
                    if ((c.Rippled & (1 << s)) == 0 || Materials[s] == null)
                    {
                        continue;
                    }
                    Material mat = RippleWay(Materials[s], out int pass);
                    if (mat != null)
                    {
                        s_movingParts.Add(new Rippled { Renderer = c.Renderer, Material = mat, Sub = s, Pass = pass });
                    }
                }
            }
            if (s_movingParts.Count > start)
            {
                s_movingFaces.Add(new RippledFace { Slice = slice, Face = face, Start = start, Count = s_movingParts.Count - start, Light = light, Near = near, Range = range, Rect = new Rect(rect.x, rect.y, rect.width, rect.height) });
            }
        }

        /// <summary>
        /// All moving faces share one depth scratch sized to _movScratch's width, which is
        /// recreated when that width changes. Each face combines into its own array slice,
        /// scissored to its rect. The draws are recorded into _frameCb rather than run at once.
        /// </summary>
        private void DrawRippledMoving()
        {
            if (s_movingFaces.Count == 0)
            {
                return;
            }
            if (_movRipple == null || _movRipple.width != _movScratch.width)
            {
                if (_movRipple != null)
                {
                    _movRipple.Release();
                }
                _movRipple = new RenderTexture(_movScratch.width, _movScratch.width, 32, RenderTextureFormat.Depth)
                {
                    filterMode = FilterMode.Point,
                    name = "WireMovingFaceRipple"
                };
                _movRipple.Create();
            }
            foreach (RippledFace f in s_movingFaces)
            {
                DrawRippledInto(_frameCb, s_movingParts, f.Start, f.Count, _movRipple,
                    new RenderTargetIdentifier(_movScratch, 0, CubemapFace.Unknown, f.Slice),
                    f.Face, f.Light, f.Near, f.Range, f.Rect);
            }
            // NearCut is reset so later passes in the same buffer don't inherit the last face's
            // value. Clearing both lists readies them for the next frame.
            _frameCb.SetGlobalFloat(NearCutId, 0f);
            s_movingFaces.Clear();
            s_movingParts.Clear();
        }

        /// <summary>
        /// Draws each direct caster that is live, not an effect, within range of the light and
        /// overlapping this face. Rippled submeshes are diverted to s_rippled instead. Range uses
        /// the box's closest point: with range 10, limitSq is 100, so a box 11 away (121) is
        /// skipped.
        /// </summary>
        private static void DrawDirect(CommandBuffer cb, Tracked t, float range)
        {
            s_effectSkip.Clear();
            foreach (Renderer e in Effects)
            {
                if (e != null)
                {
                    s_effectSkip.Add(e);
                }
            }
            int bit = 1 << t.Face;
            float limitSq = range * range;
            for (int i = 0; i < t.Direct.Count; i++)
            {
                Renderer r = t.Direct[i];
                if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy || s_effectSkip.Contains(r))
                {
                    continue;
                }
                Bounds b = r.bounds;
                if (b.SqrDistance(t.Center) > limitSq)
                {
                    continue;
                }
                // FacesFor tests the bounding sphere of the box, with radius equal to the extents'
                // length, against the light's faces. Only casters touching bit t.Face are drawn.
                if ((FacesFor(b.center - t.Center, b.extents.magnitude) & bit) == 0)
                {
                    continue;
                }
                r.GetSharedMaterials(Materials);
                int s = t.DirectSub[i];
                // TakeRippled runs only when the material exists, and when it queues the submesh
                // this skips the ordinary draw.
                if (s >= Materials.Count || Materials[s] == null || TakeRippled(r, Materials[s], s))
                {
                    continue;
                }
                cb.DrawRenderer(r, ClipMaterial(Materials[s], FrontBackShader, false), s, 1);
            }
        }

        /// <summary>
        /// Draws sheets with pass 0, then proxy meshes with pass 2, then explicit renderers with
        /// pass 1. The first NearProxies proxies get _WireProxy 1 and the rest get 2.
        /// </summary>
        private void DrawUntaggedOnePass(CommandBuffer cb, Tracked t)
        {
            if (t.Explicit.Count == 0 && t.ProxyMeshes.Count == 0 && t.Sheets.Count == 0)
            {
                return;
            }
            if (_frontBackMat == null)
            {
                _frontBackMat = new Material(FrontBackShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            if (_proxyProps == null)
            {
                _proxyProps = new MaterialPropertyBlock();
                _proxyProps.SetFloat("_WireProxy", 1f);
                _structProps = new MaterialPropertyBlock();
                _structProps.SetFloat("_WireProxy", 2f);
            }
            foreach (Renderer r in t.Sheets)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                r.GetSharedMaterials(Materials);
                Mesh m = IsClothRenderer(r) && !r.isPartOfStaticBatch && (r.TryGetComponent(out MeshFilter sheetMf)) ? sheetMf.sharedMesh : null;
                // A cloth mesh is moved 0.15 away from the light after its world transform. A
                // sheet centred along +x from the light shifts by (0.15, 0, 0). The zero matrix
                // only arises when no mesh is taken, and then it is unused.
                Matrix4x4 shift = m == null ? new Matrix4x4() : Matrix4x4.Translate((r.bounds.center - t.Center).normalized * ClothPush) * r.localToWorldMatrix;
                for (int s = 0; s < Materials.Count; s++)
                {
                    if (Materials[s] == null)
                    {
                        continue;
                    }
                    Material sheetMat = ClipMaterial(Materials[s], FrontBackShader, false);
                    if (m != null && s < m.subMeshCount)
                    {
                        cb.DrawMesh(m, shift, sheetMat, s, 0);
                    }
                    else
                    {
                        cb.DrawRenderer(r, sheetMat, s, 0);
                    }
                }
            }
            for (int i = 0; i < t.ProxyMeshes.Count; i++)
            {
                cb.DrawMesh(t.ProxyMeshes[i], t.ProxyMatrices[i], _frontBackMat, 0, 2, i < t.NearProxies ? _proxyProps : _structProps);
            }
            for (int i = 0; i < t.Explicit.Count; i++)
            {
                Renderer r = t.Explicit[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                r.GetSharedMaterials(Materials);
                int s = t.ExplicitSub[i];
                Material src = s < Materials.Count ? Materials[s] : null;
                // Stand and drop visuals are never diverted to the rippled path and pass true to
                // ClipMaterial. A missing material falls back to the shared front-back material.
                bool structure = StandVisuals.Contains(r) || DropVisuals.Contains(r);
                if (!structure && src != null && TakeRippled(r, src, s))
                {
                    continue;
                }
                Material mat = src != null ? ClipMaterial(src, FrontBackShader, structure) : _frontBackMat;
                cb.DrawRenderer(r, mat, s, 1);
            }
        }

        /// <summary>
        /// Writes one face of a stored cube, taking the tier and cube either from the in-progress
        /// render or from the slot's saved map. A negative index means nothing is allocated, and
        /// the method returns.
        /// </summary>
        private void TierFaceOnePass(Tracked t, int face, bool rendering)
        {
            int slice = rendering ? t.RenderTier : (int)_mapTier[t.Slot];
            int cube = rendering ? t.RenderCube : (int)_mapCube[t.Slot];
            if (slice < 0 || cube < 0)
            {
                return;
            }
            if (_combine == null)
            {
                _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            if (_nativeCopyCb == null)
            {
                _nativeCopyCb = new CommandBuffer { name = "Wire's Shadows native depth conversion" };
            }
            _nativeCopyCb.Clear();
            // Each cube takes six consecutive array slices, so cube 2, face 3 targets slice 15.
            _nativeCopyCb.SetRenderTarget(new RenderTargetIdentifier(_pool[slice], 0, CubemapFace.Unknown, cube * 6 + face));
            _nativeCopyCb.SetGlobalFloat(NativeInvRangeId, 1f / (rendering ? t.RenderRange : t.NativeCacheRange));
            _nativeCopyCb.SetGlobalTexture(FrontBackId, _tierFlatRG[slice]);
            _nativeCopyCb.DrawProcedural(Matrix4x4.identity, _combine, 4, MeshTopology.Triangles, 3);
            // This buffer runs immediately, unlike the per-frame buffer, and is cleared and reused
            // on every call.
            Graphics.ExecuteCommandBuffer(_nativeCopyCb);
        }

        /// <summary>
        /// Recomputes the eye-relative inverse only on the first call or when the view-projection
        /// or eye position changed, then sets the globals at once.
        /// </summary>
        private void PrepareReceiverProjection(Camera cam)
        {
            Matrix4x4 vp = GL.GetGPUProjectionMatrix(cam.projectionMatrix, false) * cam.worldToCameraMatrix;
            Vector3 eye = cam.transform.position;
            if (!_receiverValid || !_receiverVP.Equals(vp) || !_receiverEye.Equals(eye))
            {
                _receiverVP = vp;
                _receiverEye = eye;
                _receiverInverse = RelativeInverse(vp, eye);
                _receiverValid = true;
            }
            Shader.SetGlobalMatrix(ReceiverInverseId, _receiverInverse);
            Shader.SetGlobalVector(ReceiverEyeId, eye);
        }

        /// <summary>
        /// Records the values cached by PrepareReceiverProjection, so that method must already have
        /// run this frame for them to be current.
        /// </summary>
        private void RecordReceiverProjection(CommandBuffer cb)
        {
            cb.SetGlobalMatrix(ReceiverInverseId, _receiverInverse);
            cb.SetGlobalVector(ReceiverEyeId, _receiverEye);
        }

        /// <summary>
        /// Inverts m by Gauss-Jordan elimination with partial pivoting, in double precision, on a
        /// 4x8 array holding [m | identity] with a row stride of 8. It then forms Translate(-eye)
        /// times the inverse. Rows 0 to 2 lose eye[i] times the inverse's last row, which starts at
        /// a[28], so results come out relative to the eye without float loss at large world
        /// coordinates.
        /// </summary>
        private Matrix4x4 RelativeInverse(Matrix4x4 m, Vector3 eye)
        {
            double[] a = _receiverInverseWork;
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    a[i * 8 + j] = m[i, j];
                    a[i * 8 + j + 4] = i == j ? 1.0 : 0.0;
                }
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row * 8 + col]) > Math.Abs(a[pivot * 8 + col]))
                    {
                        pivot = row;
                    }
                }
                for (int j = 0; j < 8; j++)
                {
                    (a[col * 8 + j], a[pivot * 8 + j]) = (a[pivot * 8 + j], a[col * 8 + j]);
                }
                double div = a[col * 8 + col];
                // A zero pivot after row swapping means m is singular, so the same product is
                // returned computed in single precision instead.
                if (div == 0.0)
                {
                    return Matrix4x4.Translate(-eye) * m.inverse;
                }
                for (int j = 0; j < 8; j++)
                {
                    a[col * 8 + j] /= div;
                }
                // Every other row is cleared, not just the rows below, so the right half ends up
                // as the inverse with no back-substitution.
                for (int row = 0; row < 4; row++)
                {
                    if (row == col)
                    {
                        continue;
                    }
                    double f = a[row * 8 + col];
                    for (int j = 0; j < 8; j++)
                    {
                        a[row * 8 + j] -= f * a[col * 8 + j];
                    }
                }
            }
            Matrix4x4 inv = default;
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    inv[i, j] = (float)(a[i * 8 + j + 4] - (i < 3 ? eye[i] * a[28 + j] : 0.0));
                }
            }
            return inv;
        }

        /// <summary>
        /// Only persistent scenery with a ZDO counts, while pieces, logs, item drops and characters
        /// are ignored. The shadow-casting static-layer renderers, inactive children included, are
        /// merged into one box that is passed to TerrainChanged.
        /// </summary>
        internal static void SceneryGone(ZNetView nv)
        {
            ShadowCache cache = Instance;
            if (cache == null || !cache._active || nv == null || !nv.m_persistent || nv.GetZDO() == null)
            {
                return;
            }
            GameObject go = nv.gameObject;
            if (go.GetComponent<Piece>() != null || go.GetComponent<TreeLog>() != null || go.GetComponent<ItemDrop>() != null || go.GetComponent<Character>() != null)
            {
                return;
            }
            Bounds bounds = default;
            bool any = false;
            go.GetComponentsInChildren(true, ChangedPieceRenderers);
            foreach (Renderer r in ChangedPieceRenderers)
            {
                if (!r.enabled || r.shadowCastingMode == ShadowCastingMode.Off || (StaticLayerMask & (1 << r.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (!r.TryGetComponent(out MeshFilter mf) || mf.sharedMesh == null)
                {
                    continue;
                }
                Vector3 s = r.transform.lossyScale;
                float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                Bounds lb = mf.sharedMesh.bounds;
                // Each box is a cube whose side is twice the largest scale times the mesh's
                // half-diagonal, so it covers the mesh under any rotation. For example, extents
                // (1,2,2) have length 3, and at scale 1.5 the side is 9.
                Bounds wb = new Bounds(r.transform.TransformPoint(lb.center), Vector3.one * (2f * scale * lb.extents.magnitude));
                if (!any)
                {
                    bounds = wb;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(wb);
                }
            }
            // Emptying the shared list keeps it from holding renderers of the removed object.
            ChangedPieceRenderers.Clear();
            if (any)
            {
                TerrainChanged(bounds.center, bounds.extents.magnitude);
            }
        }

        /// <summary>
        /// The collider's half-diagonal is the radius of a sphere that encloses its whole box.
        /// Parts that are inactive in the hierarchy are ignored.
        /// </summary>
        internal static void ScenerySplit(Collider part)
        {
            if (part == null || !part.gameObject.activeInHierarchy)
            {
                return;
            }
            Bounds bounds = part.bounds;
            TerrainChanged(bounds.center, bounds.extents.magnitude);
        }
    }
}
