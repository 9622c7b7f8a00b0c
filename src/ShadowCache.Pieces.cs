using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        internal static void Spawned(ZNetView nv)
        {
            var zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null || !nv.m_persistent) return;
            int prefab = zdo.GetPrefab();
            if (!s_colliderless.TryGetValue(prefab, out bool colliderless))
            {
                var go = nv.gameObject;
                colliderless = go.GetComponentInChildren<Collider>(true) == null &&
                    go.GetComponentInChildren<MeshRenderer>(true) != null &&
                    go.GetComponent<Character>() == null && go.GetComponent<ItemDrop>() == null;
                s_colliderless[prefab] = colliderless;
            }
            if (colliderless) Colliderless.Add(nv.transform);
        }

        private static void AddColliderless(Vector3 center, float range)
        {
            float limit = range + 4f;
            for (int i = Colliderless.Count - 1; i >= 0; i--)
            {
                var t = Colliderless[i];
                if (t == null) { Colliderless[i] = Colliderless[Colliderless.Count - 1]; Colliderless.RemoveAt(Colliderless.Count - 1); continue; }
                if ((t.position - center).sqrMagnitude > limit * limit)
                    continue;
                Roots.Add(t);
            }
        }

        internal static void LogMade(TreeLog log)
        {
            if (ZNetView.m_forceDisableInit) return;
            var pl = new Log { TreeLog = log, Renderers = log.GetComponentsInChildren<Renderer>(true) };
            foreach (var r in pl.Renderers) LogHidden.Add(r);
            Logs.Add(pl);
            var c = Instance;
            if (c == null || !c._active) return;
            foreach (var t in c._slots)
                if (t != null && t.Light != null)
                {
                    float lim = Range(t) + 4f;
                    foreach (var r in pl.Renderers)
                        if (r.bounds.SqrDistance(t.Center) < lim * lim) { t.DoorPrepared = false; break; }
                }
        }

        private void AddLogGroups(Vector3 cam, float far2)
        {
            for (int i = Logs.Count - 1; i >= 0; i--)
            {
                var pl = Logs[i];
                if (pl.TreeLog == null)
                {
                    foreach (var r in pl.Renderers) LogHidden.Remove(r);
                    Logs[i] = Logs[Logs.Count - 1]; Logs.RemoveAt(Logs.Count - 1); continue;
                }
                var t = pl.TreeLog.transform;
                var p = t.position;
                if ((p - cam).sqrMagnitude > far2) continue;
                var b = new Bounds(); bool any = false;
                foreach (var r in pl.Renderers)
                {
                    if (r == null || !CastsHere(r)) continue;
                    if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
                }
                if (!any) continue;
                // The hash mixes the quantized position with the quantized rotation, so the
                // group's hash changes when a rolling log moves or turns.
                AddGroup(b.center, b.extents.magnitude, Quantize(p, 200f) * 7 + Quantize(t.eulerAngles, 2f), false, pl.Renderers, true, 8);
            }
        }

        private static Material SheetMaterial(Material orig)
        {  // an alpha-tested renderer's caster-shader copy, memoised by original
            if (DistanceShader == null) return null;
            bool cut = orig.HasProperty("_Cutoff");
            if (!cut && orig.GetTag("RenderType", false, "") != "Opaque") return null;
            // -2 means the pass has not been probed yet. A throwaway material is built once to
            // look up the WIRESHEET pass index, and the result is kept for every later call.
            if (s_sheetPass == -2)
            {
                var probe = new Material(DistanceShader);
                s_sheetPass = probe.FindPass("WIRESHEET");
                UnityEngine.Object.Destroy(probe);
            }
            if (s_sheetPass < 0) return null;  // pass stripped: copies are skipped
            if (Sheets.TryGetValue(orig, out var m) && m != null) return m;
            var tex = orig.HasProperty("_MainTex") ? orig.mainTexture : null;
            if (tex == null) return null;
            // Only the main texture and its tiling are copied. The cutoff is taken from the
            // original, and an opaque material with no `_Cutoff` gets 0.
            m = new Material(DistanceShader) { hideFlags = HideFlags.HideAndDontSave, mainTexture = tex,
                mainTextureScale = orig.mainTextureScale, mainTextureOffset = orig.mainTextureOffset };
            m.SetFloat(SheetCutId, cut ? orig.GetFloat("_Cutoff") : 0f);
            Sheets[orig] = m;
            return m;
        }

        private void AddParticleGroups(Vector3 cam, float far2)
        {
            for (int i = Particles.Count - 1; i >= 0; i--)
            {
                var pc = Particles[i];
                if (pc.Renderer == null || pc.Ps == null) { Particles[i] = Particles[Particles.Count - 1]; Particles.RemoveAt(Particles.Count - 1); continue; }
                if (!pc.Renderer.enabled || !pc.Renderer.gameObject.activeInHierarchy || pc.Ps.particleCount == 0) continue;
                var b = pc.Renderer.bounds;
                if ((b.center - cam).sqrMagnitude > far2) continue;
                float r = b.extents.magnitude;
                if (!LitByAny(b.center, r)) continue;
                int start = Casters.Count;
                Casters.Add(new Caster { Renderer = pc.Renderer, Bounds = b, Radius = r, Subs = 1, Sheet = pc.Sheet });
                // Group objects are reused across passes. The list only grows when `_groupCount`
                // has reached its size.
                if (_groupCount == Groups.Count) Groups.Add(new Group());
                var grp = Groups[_groupCount++];
                // The frame number as hash means the group never matches its previous hash, so
                // `Volatile` particle shadows are treated as changed every pass.
                grp.Center = b.center; grp.Radius = r; grp.Hash = Time.frameCount;
                grp.Character = false; grp.Volatile = true; grp.Kind = 8; grp.Owner = null;
                grp.Start = start; grp.Count = 1;
            }
        }

        internal static void PieceGone(Piece piece)
        {
            // A ghost piece only needs to leave `Ghosts`.
            if (Ghosts.Remove(piece)) return;
            Timing.Count(Timing.Part.PieceUnloaded);
            var drop = piece.GetComponent<ItemDrop>();
            bool relevant = piece.GetComponent<Feast>() != null || (drop != null && drop.IsPiece());
            // a piece whose zdo is already dead is being destroyed, not unloaded
            var znv = piece.GetComponent<ZNetView>();
            bool dead = znv != null && znv.GetZDO() == null;
            // The flag is saved and restored in `finally`, so nested removals during unregistering
            // cannot clear an outer caller's state. Relevant pieces, such as Feasts and placed
            // drops, set it as well as destroyed ones.
            bool prev = s_removing;
            s_removing = relevant || dead || prev;
            try
            {
                if (relevant && drop != null) DropRemoved(drop);
                UnregisterPiece(piece);
                var stand = piece.GetComponentInChildren<ItemStand>(true);
                if (stand) UnregisterStand(stand);
                Notify(ChangeKind.Broken, null, piece.transform.position, piece, default(Bounds));
            }
            finally
            {
                s_removing = prev;
                if (relevant || dead)
                {
                    // Destroyed or relevant pieces wake the cache two frames later.
                    if (Instance != null) Instance.WakeAt(Time.frameCount + 2);
                }
            }
        }

        /// <summary>
        /// The default 0.15 s settle delays a dirty light's rebuild after an ordinary change.
        /// </summary>
        internal static void PieceChanged(Vector3 position, UnityEngine.Object who) { PieceChanged(position, SettleSeconds, who); }

        internal static void PieceChanged(Vector3 position, float settle, UnityEngine.Object who)
        {
            var tm = Timing.Start();
            PieceChangedCore(position, settle, who);
            Timing.Stop(Timing.Part.Changed, tm);
        }

        internal static void PartsSwapped(UnityEngine.Component who)
        {
            // Builds a world-space box from every mesh filter under `who`, whether active or not.
            if (Instance == null || who == null) return;
            var box = new Bounds(); bool any = false;
            who.GetComponentsInChildren(true, SwappedFilters);
            foreach (var f in SwappedFilters)
            {
                if (f == null || f.sharedMesh == null) continue;
                var b = f.sharedMesh.bounds;
                var mtx = f.transform.localToWorldMatrix;
                for (int k = 0; k < 8; k++)
                {
                    var corner = mtx.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) * 2 - 1, (k & 2) - 1, (k & 4) / 2 - 1)));
                    if (!any) { box = new Bounds(corner, Vector3.zero); any = true; }
                    else box.Encapsulate(corner);
                }
            }
            SwappedFilters.Clear();
            if (!any) return;
            var home = who.transform.root;
            bool relevant = home.GetComponent<ItemDrop>() != null;
            // Renderers under the swapped object's root become `SwappedParts`. Stand and drop
            // visuals are skipped unless the root is itself an ItemDrop. The set stays filled only
            // while `Notify` runs.
            home.GetComponentsInChildren(true, SwappedRenderers);
            SwappedParts.Clear();
            foreach (var r in SwappedRenderers)
                if (relevant || (!StandVisuals.Contains(r) && !DropVisuals.Contains(r)))
                    SwappedParts.Add(r);
            SwappedRenderers.Clear();
            try { Notify(ChangeKind.Swapped, home, who.transform.position, who, box); }
            finally { SwappedParts.Clear(); }
        }

        private static void RemoveSwapped(Tracked t) => RemoveParts(t, SwappedParts);

        private static void RemoveParts(Tracked t, HashSet<Renderer> parts)
        {
            for (int i = t.Explicit.Count - 1; i >= 0; i--)
                if (parts.Contains(t.Explicit[i])) { t.Explicit.RemoveAt(i); t.ExplicitSub.RemoveAt(i); }
            for (int i = t.Direct.Count - 1; i >= 0; i--)
                if (parts.Contains(t.Direct[i])) { t.Direct.RemoveAt(i); t.DirectSub.RemoveAt(i); }
            t.Sheets.RemoveAll(r => parts.Contains(r));
        }

        private static void PatchPrep(Prep pr)
        {
            if (s_change == ChangeKind.Placed) { if (!pr.Roots.Contains(s_changeRoot)) pr.Roots.Add(s_changeRoot); return; }
            if (s_change == ChangeKind.Machine) { RemoveParts(pr.Tracked, MachineHidden); return; }
            if (s_change != ChangeKind.Swapped) return;
            RemoveSwapped(pr.Tracked);
            var srcDrop = s_changeRoot.GetComponent<ItemDrop>();
            if (srcDrop != null)
            {
                // A swapped drop contributes its renderers directly, and only when the drop is
                // placed.
                if (Drops.TryGetValue(srcDrop, out var drop) && drop.Placed)
                    foreach (var r in drop.Renderers)
                        if (r != null) AddStaticItemRenderer(pr.Tracked, r);
                return;
            }
            int at = pr.Roots.IndexOf(s_changeRoot);
            // A root that is missing, or that sits before `Next` and has therefore already been
            // walked, is appended so the prep visits it again.
            if (at < 0 || at < pr.Next) pr.Roots.Add(s_changeRoot);
        }

        private static bool PatchLists(Tracked t)
        {
            if (!t.DoorPrepared) return false;
            if (s_change == ChangeKind.Placed) { t.AddedRoots.Add(s_changeRoot); return true; }
            if (s_change == ChangeKind.Broken) { t.ProxiesStale = true; return true; }
            if (s_change == ChangeKind.Machine) return true;
            if (s_change != ChangeKind.Swapped) return false;
            return Resort(t, s_changeRoot);
        }

        private static bool Resort(Tracked t, Transform root)
        {
            // A swap inside the light's own object is not patched and leads to a rebuild. An
            // unplaced or unknown drop does the same.
            if (root == t.Light.transform.root) return false;
            var drop = root.GetComponent<ItemDrop>();
            DropCaster d = null;
            if (drop != null)
            {
                if (!Drops.TryGetValue(drop, out d) || !d.Placed) return false;
            }
            RemoveSwapped(t);
            if (d != null)
            {
                foreach (var r in d.Renderers)
                    if (r != null) AddStaticItemRenderer(t, r);
            }
            else if (!t.AddedRoots.Contains(root))
                t.AddedRoots.Add(root);
            return true;
        }

        private static void PieceChangedCore(Vector3 position, float settle, UnityEngine.Object who)
        {
            var cache = Instance;
            if (cache == null) return;
            // For a swap the box comes from `PartsSwapped`. Otherwise it is the union of the
            // piece's shadow-casting renderer bounds, with `position` used when none qualify.
            var bounds = new Bounds(); bool have = false;
            if (s_change == ChangeKind.Swapped) { bounds = s_changeBounds; have = true; }
            else if (who is UnityEngine.Component c)
            {  // shrink the repaint box to what the piece actually draws
                ChangedPieceRenderers.Clear();
                c.GetComponentsInChildren(true, ChangedPieceRenderers);
                bool built = false;
                foreach (var r in ChangedPieceRenderers)
                {
                    if (r == null) continue;
                    built = true;
                    if (!CastsHere(r)) continue;
                    if (!have) { bounds = r.bounds; have = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                ChangedPieceRenderers.Clear();
                // A component with no renderers at all is ignored, except when it is being broken.
                if (!have && !built && s_change != ChangeKind.Broken) return;
            }
            NoteChange(have ? bounds.center : position, (have ? bounds.extents.magnitude : 0f) + 4f);
            bool changed = false;
            foreach (var t in cache._slots)
            {
                if (t == null || t.Light == null) continue;
                // Swaps use their exact box, so they get no 4 m margin. Other changes test the
                // light's range plus 4 m against the point of the box closest to the light.
                float range = Range(t) + (s_change == ChangeKind.Swapped ? 0f : 4f);
                var closest = have ? bounds.ClosestPoint(t.Center) : position;
                if ((t.Center - closest).sqrMagnitude >= range * range) continue;
                if (s_preps.TryGetValue(t, out var pr)) PatchPrep(pr);
                else if (s_change == ChangeKind.Placed) s_searches.Remove(t);
                // The fast path needs a ready light that is not mid-face and not dirty, or a
                // visible patch while the player is interacting. It re-renders only the cube faces
                // the change's sphere overlaps, instead of the whole light.
                if (Interacting ? PatchVisible(cache, t) : t.Ready && t.Face < 0 && !t.Dirty)
                {
                    var at = have ? bounds.center : position;
                    // The radius is the box's half-diagonal plus 5 cm, or 1 m around the bare
                    // position.
                    float radius = have ? bounds.extents.magnitude + 0.05f : 1f;
                    int faces = FacesFor(at - t.Center, radius);
                    if (faces == 0) continue;
                    if ((faces & ~t.DoorFaces) != 0) Timing.Count(Timing.Part.DoorFacesQueued);
                    t.DoorFaces |= faces;
                    Timing.Count(Timing.Part.ByPiece);
                    // Faces are queued even when patching fails, and the failed patch then forces
                    // the lists to be rebuilt before those faces draw.
                    if (!PatchLists(t)) t.DoorPrepared = false;
                    if (Interacting) Interacted(t, at, radius);
                    changed = true;
                }
                else
                {
                    // Only the first change sets `DirtyAt`, so a stream of changes cannot keep
                    // pushing the rebuild back.
                    if (!t.Dirty) { t.Dirty = true; t.DirtyAt = Time.time + settle; }
                    if (Interacting)
                        Interacted(t, have ? bounds.center : position, have ? bounds.extents.magnitude + 0.05f : 1f);
                    t.SizeOnly = false;
                    changed = true;
                }
            }
            if (changed && Interacting) StrongestNow();
            if (changed) cache.WakeRenders();
        }

        private static bool IsSconce(Light light)
        {  // wall-mounted lights, by their piece's name
            if (light == null) return false;
            var np = light.GetComponentInParent<Piece>();
            string n = (np != null ? np.name : light.transform.root.name).ToLowerInvariant();
            return n.Contains("sconce") || n.Contains("walltorch") || n.Contains("wall_torch") ||
                   n.Contains("walllantern") || n.Contains("wall_lantern") ||
                   n.Contains("walllight") || n.Contains("wall_light");
        }

        private void UploadDynPhysical()
        {
            if (!_dynPhysicalDirty) return;
            _dynPhysicalDirty = false;
            Shader.SetGlobalFloatArray(DynPhysicalId, _dynPhysicalUniform);
        }

        private void ResetDynPool()
        {
            for (int i = 0; i < MaxSlots; i++) { _dynPhysical[i] = -1; _dynPhysicalUniform[i] = -1f; }
            for (int i = 0; i < NearMax; i++) _dynNearOwners[i] = -1;
            for (int i = 0; i < FarMax; i++) _dynFarOwners[i] = -1;
            _dynPhysicalDirty = false;
            Shader.SetGlobalFloatArray(DynPhysicalId, _dynPhysicalUniform);
        }

        private void FreeDynSlot(int sl)
        {
            // The unsigned cast rejects negative slots as well as those at or past `MaxSlots`.
            // Slots below `_near` use the near pool.
            if ((uint)sl >= MaxSlots) return;
            int cube = _dynPhysical[sl];
            if (cube < 0) return;
            var owners = sl < _near ? _dynNearOwners : _dynFarOwners;
            owners[cube] = -1; _dynPhysical[sl] = -1; _dynPhysicalUniform[sl] = -1f; _dynPhysicalDirty = true;
        }

        private bool EvictFurther(int sl, Vector3 cam)
        {
            // Nothing is evicted while a frame is pending.
            if (_framePending) return false;
            var source = _slots[sl];
            if (source == null) return false;
            float dsq = (source.Center - cam).sqrMagnitude;
            bool near = sl < _near;
            var owners = near ? _dynNearOwners : _dynFarOwners;
            int cap = near ? _dynNearCapacity : _dynFarCapacity;
            int victim = -1; float worst = dsq * 1.5625f;
            for (int i = 0; i < cap; i++)
            {
                int id = owners[i]; if (id < 0 || id == sl) continue;
                var owner = _slots[id]; float od = owner != null ? (owner.Center - cam).sqrMagnitude : float.MaxValue;
                if (od <= worst) continue;
                worst = od; victim = id;
            }
            if (victim < 0) return false;
            _dynFacesLast[victim] = 0; _dynActive[victim] = 0f; _nativeMovingActive[victim] = 0f;
            // Zeroed hashes mismatch, so when the evicted light claims a cube again it renders all
            // six faces.
            for (int f = 0; f < 6; f++) _faceHash[victim * 6 + f] = 0;  // next claim re-renders its faces
            FreeDynSlot(victim);
            return true;
        }

        private float FarMovingCutoff(Vector3 cam)
        {
            int cap = _farMovingCap, n = 0;
            for (int i = _near; i < UltraStart && i < _slots.Length; i++)
            {
                var t = _slots[i]; if (t == null || !t.Ready || t.Tiny) continue;
                _farMovingDist[n++] = (t.Center - cam).sqrMagnitude;
            }
            if (n <= cap) return float.MaxValue;
            if (cap <= 0) return -1f;
            Array.Sort(_farMovingDist, 0, n);
            return _farMovingDist[cap - 1];
        }

        private bool EnsureDynSlot(int sl)
        {
            if (_dynPhysical[sl] >= 0) return true;
            bool near = sl < _near; var owners = near ? _dynNearOwners : _dynFarOwners;
            int cap = near ? _dynNearCapacity : _dynFarCapacity, c = -1;
            for (int i = 0; i < cap; i++) if (owners[i] < 0) { c = i; break; }
            if (c < 0) return false;
            owners[c] = sl; _dynPhysical[sl] = c; _dynPhysicalUniform[sl] = c; _dynPhysicalDirty = true;
            return true;
        }

        private void DynTarget(int sl, out RenderTexture maps, out int cube)
        {
            // The cube index is only meaningful after `EnsureDynSlot` has succeeded for this slot.
            maps = sl < _near ? _dynMaps : _farDynMaps;
            cube = _dynPhysical[sl];
        }

        internal void InvalidateMovingFaces()
        {
            // `int.MinValue` matches no real face hash, so every moving face redraws on its next
            // pass.
            for (int i = 0; i < _faceHash.Length; i++) _faceHash[i] = int.MinValue;
        }

        private static bool IsClothRenderer(Renderer r)
        {
            if (!ClothRenderers.TryGetValue(r, out bool cloth))
            {
                r.GetSharedMaterials(ClothMats);
                foreach (var m in ClothMats)
                    if (m != null && m.shader != null && m.shader.name == "Custom/Vegetation" &&
                        m.HasProperty("_PushClothMode") && m.GetFloat("_PushClothMode") > 0.5f)
                    { cloth = true; break; }
                if (ClothRenderers.Count > SearchHits) ClothRenderers.Clear();
                ClothRenderers[r] = cloth;
            }
            return cloth;
        }

        private static bool ItemCut(Material m)
        {  // the shaders whose ShadowCaster actually alpha-tests
            var sh = m.shader.name;
            return (sh == "Custom/Creature" || sh == "Custom/Piece") && m.GetFloat("_Cutoff") > 0f;
        }

        private static Material ClipMaterial(Material orig, Shader shader, bool item = false)
        {      // a look-alike of orig, memoised — the copies must batch
            // The key includes the shader and the item flag, so one original can have several
            // copies. A destroyed copy compares equal to null and is rebuilt.
            if (!ClipMaterials.TryGetValue((orig, shader, item), out var m) || m == null)
            {
                m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                var tex = orig.HasProperty("_MainTex") ? orig.mainTexture : null;
                if (tex != null) { m.mainTexture = tex; m.mainTextureScale = orig.mainTextureScale; m.mainTextureOffset = orig.mainTextureOffset; }
                m.SetFloat("_Cutoff", orig.HasProperty("_Cutoff") ? orig.GetFloat("_Cutoff") : 0.5f);
                // Clipping turns on only when there is a texture to test against and a `_Cutoff`
                // property, and, for items, the original's shader actually alpha-tests. Without
                // clipping the cutoff is forced to 0, so the 0.5 default is never used.
                bool cut = tex != null && orig.HasProperty("_Cutoff") && (!item || ItemCut(orig));
                m.SetFloat("_WireClip", cut ? 1f : 0f);
                if (!cut) m.SetFloat("_Cutoff", 0f);
                ClipMaterials[(orig, shader, item)] = m;
            }
            return m;
        }

        private static Material ItemDraw(Renderer r, int sub, Material plain)
        {       // the drop's own shader, its ShadowCaster clipped with the texture
            // Cached per renderer is an array indexed by submesh, or null when no material needs a
            // cut copy. A null array or slot falls back to `plain`. The cache is cleared after
            // 8192 renderers.
            if (!ItemCutsOf.TryGetValue(r, out var arr))
            {
                if (ItemCutsOf.Count > 8192) ItemCutsOf.Clear();
                r.GetSharedMaterials(ItemMats);
                for (int i = 0; i < ItemMats.Count; i++)
                {
                    var cut = ItemCutOf(ItemMats[i]);
                    if (cut == null) continue;
                    if (arr == null) arr = new Material[ItemMats.Count];
                    arr[i] = cut;
                }
                ItemMats.Clear(); ItemCutsOf[r] = arr;
            }
            return arr != null && sub < arr.Length && arr[sub] != null ? arr[sub] : plain;
        }

        private static Material ItemCutOf(Material orig)
        {
            if (orig == null || DistanceShader == null) return null;
            // The condition returns a cached "no copy" null, or a live copy. A copy that has since
            // been destroyed is still stored but compares equal to null, so it falls through and
            // is rebuilt.
            if (ItemCuts.TryGetValue(orig, out var m) && (object)m == null || m != null) return m;
            m = null;
            var tex = orig.HasProperty("_MainTex") ? orig.mainTexture : null;
            if (tex != null && orig.HasProperty("_Cutoff") && ItemCut(orig))
            {
                m = new Material(DistanceShader)
                {
                    hideFlags = HideFlags.HideAndDontSave, mainTexture = tex,
                    mainTextureScale = orig.mainTextureScale, mainTextureOffset = orig.mainTextureOffset
                };
                m.EnableKeyword("WIRE_CUT");
                m.SetFloat("_Cutoff", orig.GetFloat("_Cutoff"));
            }
            // Null is stored too, so materials that need no copy are not examined again.
            ItemCuts[orig] = m;
            return m;
        }

        private static bool SupportsShadowmap()
        {
            // The format query runs once, and the nullable keeps its answer.
            if (_supportsShadowmap == null)
                _supportsShadowmap = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Shadowmap);
            return _supportsShadowmap.Value;
        }

        private static void UploadArrayIfChanged(int shaderId, float[] values, float[] previous, ref bool uploaded)
        {
            // The first call always uploads. After that, the values are uploaded and snapshotted
            // into `previous` only when some element differs.
            bool changed = !uploaded;
            if (!changed)
                for (int i = 0; i < values.Length; i++)
                    if (values[i] != previous[i]) { changed = true; break; }
            if (!changed) return;
            Array.Copy(values, previous, values.Length);
            Shader.SetGlobalFloatArray(shaderId, values);
            uploaded = true;
        }

        private void UploadDynActive()
        {
            UploadArrayIfChanged(DynActiveId, _dynActive, _uploadedDynActive, ref _hasUploadedDynActive);
            // The face mask of a slot whose active value is not above 0.5 is forced to 0, so
            // shaders never see stale faces for inactive slots.
            for (int i = 0; i < MaxSlots; i++) _dynFaceMask[i] = _dynActive[i] > 0.5f ? _dynFacesLast[i] : 0f;
            UploadArrayIfChanged(DynFaceMaskId, _dynFaceMask, _uploadedDynFaceMask, ref _hasUploadedDynFaceMask);
        }

        private void UploadNativeMovingActive()
        {
            UploadArrayIfChanged(NativeMovingActiveId, _nativeMovingActive,
                _uploadedNativeMovingActive, ref _hasUploadedNativeMovingActive);
        }

        private void UploadNativeMovingRanges()
        {
            UploadArrayIfChanged(NativeMovingRangesId, _nativeMovingInvRanges,
                _uploadedNativeMovingRanges, ref _hasUploadedNativeMovingRanges);
        }

        private void ReleaseNativeMovingResources()
        {
            if (_nativeMovingNear != null) { _nativeMovingNear.Release(); Destroy(_nativeMovingNear); }
            if (_nativeMovingFar != null) { _nativeMovingFar.Release(); Destroy(_nativeMovingFar); }
            if (_nativeMovingFlat != null) { _nativeMovingFlat.Release(); Destroy(_nativeMovingFlat); }
            if (_nativeMovingCopyMat != null) Destroy(_nativeMovingCopyMat);
            _nativeMovingNear = _nativeMovingFar = _nativeMovingFlat = null;
            _nativeMovingCopyMat = null;
            Array.Clear(_nativeMovingActive, 0, MaxSlots);
            UploadNativeMovingActive();
        }
    }
}
