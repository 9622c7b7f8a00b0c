/*
 * Keeps each light's cached shadow cube in step with the world and draws moving shadows into a
 * shared scratch texture. Stand, piece and effect events enter through static hooks. RefreshStand
 * and UnregisterStand rebuild a stand's caster record and call QueueStaticItemChange, which marks
 * the touched faces on every cached light in reach or flags that light dirty. UpdateStandHandoffs
 * later releases those stands once the lights have settled. For moving shadows, AddEntry collects
 * one entry per caster per light, and FlushBatch draws them six at a time through the pass that
 * Batching detects, filling s_sorted for UploadEntries to send to the GPU. A 16 by 16 grid around
 * the camera narrows which moving groups a light must test, and benchmark counters are reset and
 * then summarised around a sampling window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    /// <summary>
    /// Cached shadow cubes for lights: a change in the world marks only the faces it touches,
    /// and moving casters are drawn into a scratch texture, batched per caster where possible.
    /// </summary>
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds a stand's caster record from the item it now shows and invalidates the shadow
        /// faces around both the old and the new item. Repeated calls for the same stand reuse the
        /// one entry in Stands, which is found by reference.
        /// </summary>
        internal static void RefreshStand(ItemStand stand)
        {
            if (stand == null) return;
            StandCaster entry = Stands.Find(s => s.Stand == stand);
            // A first refresh creates the entry with the stand's instance id as its version, and
            // the increment further down then gives every refresh a different version.
            if (entry == null)
                Stands.Add(entry = new StandCaster { Stand = stand, Version = stand.GetInstanceID() });

            // The old sphere is saved before anything is overwritten, so the faces the previous
            // item covered can still be invalidated after the new item is read.
            Vector3 oldCenter = entry.Center; float oldRadius = entry.Radius;
            // Only an item that actually had casters counts; an empty stand left no shadow to
            // clear.
            bool hadGeometry = entry.Geometry != null && entry.Geometry.Length > 0;
            // The previous item's renderers leave StandVisuals before the new set is added, so a
            // swapped item leaves no stale entries behind.
            if (entry.Renderers != null) foreach (Renderer old in entry.Renderers) StandVisuals.Remove(old);
            GameObject item = ItemStandVisual.CurrentItem(stand);
            if (item == null)
            {
                // No item shown: nothing on the stand casts.
                entry.Renderers = new Renderer[0];
                entry.Geometry = new Caster[0];
                // The half-metre sphere around the stand's position is the same fallback used
                // further down when the item has no renderers.
                entry.Center = stand.transform.position; entry.Radius = .5f;
            }
            else
            {
                // Particle, trail and line renderers, and those SeeThrough accepts, are left out;
                // the true argument includes inactive children.
                entry.Renderers = Array.FindAll(item.GetComponentsInChildren<Renderer>(true),
                    r => r != null && !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer) && !SeeThrough(r));
                // The union starts from the first renderer's box rather than the default box,
                // which would otherwise pull it toward the world origin.
                Bounds bounds = default; bool anyBounds = false;
                var geometry = new List<Caster>(entry.Renderers.Length);
                foreach (Renderer r in entry.Renderers)
                {
                    StandVisuals.Add(r);
                    if (anyBounds) bounds.Encapsulate(r.bounds); else { bounds = r.bounds; anyBounds = true; }
                    // The submesh count comes from the skinned mesh, else from the MeshFilter's
                    // mesh, else it is one, so every renderer draws at least submesh zero.
                    int subs = r is SkinnedMeshRenderer sm && sm.sharedMesh != null ? sm.sharedMesh.subMeshCount :
                               r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1;
                    Bounds cb = r.bounds;
                    geometry.Add(new Caster { Renderer = r, Bounds = cb, Radius = cb.extents.magnitude, Subs = subs, Item = true });
                }
                entry.Geometry = geometry.ToArray();
                entry.Center = anyBounds ? bounds.center : stand.transform.position;
                // Example: an item whose combined extents are (0.3, 0.4, 0) has extents magnitude
                // 0.5, so its radius is 0.5 + 0.5 = 1.0.
                entry.Radius = anyBounds ? bounds.extents.magnitude + .5f : .5f;
            }
            entry.Version++;
            // The frame is kept on the entry for UpdateStandHandoffs, which only acts on a later
            // frame, and also in _standChangedFrame.
            entry.ChangedFrame = _standChangedFrame = Time.frameCount;
            // The old sphere is invalidated first and then the new one, because removing an item
            // and showing another each change faces, possibly on different lights.
            if (hadGeometry) QueueStaticItemChange(oldCenter, oldRadius);
            if (entry.Geometry.Length > 0)
            {
                // The new item changes the faces it reaches too, and the stand waits for its handoff.
                QueueStaticItemChange(entry.Center, entry.Radius);
                entry.Handoff = true;
            }
            else entry.Handoff = false;

            // A stand with geometry joins PendingStands only once, guarded by Contains; an emptied
            // stand leaves the list at once.
            if (entry.Handoff)
            {
                if (!PendingStands.Contains(entry)) PendingStands.Add(entry);
            }
            else PendingStands.Remove(entry);
        }
        /// <summary>
        /// Walks Stands backwards so that RemoveAt does not skip the next entry. Every entry for
        /// the stand is removed, and each entry's last sphere is invalidated so its shadow leaves
        /// the cached cubes.
        /// </summary>
        static void UnregisterStand(ItemStand stand)
        {
            for (int i = Stands.Count - 1; i >= 0; i--)
            {
                StandCaster entry = Stands[i];
                if (entry.Stand != stand) continue;
                if (entry.Renderers != null) foreach (Renderer r in entry.Renderers) StandVisuals.Remove(r);
                QueueStaticItemChange(entry.Center, entry.Radius);
                PendingStands.Remove(entry);
                Stands.RemoveAt(i);
                _standChangedFrame = Time.frameCount;
            }
        }

        // An item appeared at or left a stand: every cached light whose range reaches it either
        // patches the faces it touches or is marked for a rebuild.
        static void QueueStaticItemChange(Vector3 center, float radius)
        {
            ShadowCache cache = Instance;
            // While the cache is missing or inactive nothing is queued, so changes made during
            // that time reach no light.
            if (cache == null || !cache._active) return;
            NoteChange(center, radius);
            foreach (var t in cache._slots)
            {
                if (t == null || t.Light == null) continue;
                // A light counts as touched when its range plus the item radius reaches the item
                // centre, compared with squared distances. Example: range 10 and radius 1 accept
                // centres up to 11 m away, a squared distance of 121.
                float reach = Range(t) + radius;
                if ((t.Center - center).sqrMagnitude > reach * reach) continue;
                // The face mask comes from FacesFor, given the offset from the light to the item
                // and the item radius.
                var seen  = FacesFor(center - t.Center, radius);
                // A visible patch or a settled cube takes the touched faces; a cube being staged
                // is aborted and rebuilt, like any other that is not ready.
                if (Interacting && PatchVisible(cache, t)) { t.DoorFaces |= seen; Timing.Count(Timing.Part.ByStand); }
                else if (t.Face >= 0) { cache.AbortStage(t); t.Face = -1; t.Dirty = true; }
                else if (t.Ready && !t.Dirty) { t.DoorFaces |= seen; Timing.Count(Timing.Part.ByStand); }
                else t.Dirty = true;
                // DirtyAt is refreshed on every change that leaves the light dirty, including one
                // that was already dirty.
                if (t.Dirty) t.DirtyAt = Time.time;
                // DoorPrepared is cleared for every light in reach, whichever branch was taken.
                t.DoorPrepared = false;
                // While interacting, each light in reach is reported to Interacted, and
                // StrongestNow runs once after all slots have been visited.
                if (Interacting) Interacted(t, center, radius);
            }
            if (Interacting) StrongestNow();
            // WakeRenders runs even when no light was in reach.
            cache.WakeRenders();
        }

        // A stand's handoff ends after the frame it changed, once no cached light in reach is
        // still dirty, staging or patching faces.
        void UpdateStandHandoffs()
        {
            // Backwards iteration lets finished entries be removed in place.
            for (int i = PendingStands.Count - 1; i >= 0; i--)
            {
                StandCaster e = PendingStands[i];
                // Entries whose handoff was already cleared are dropped without any checks.
                if (!e.Handoff)
                {
                    PendingStands.RemoveAt(i);
                    continue;
                }
                // An entry is never released in the frame it changed, even when no light is dirty
                // yet.
                if (Time.frameCount <= e.ChangedFrame) continue;
                bool waiting = false;
                foreach (var t in _slots)
                {
                    if (t == null || t.Light == null) continue;
                    float reach = Range(t) + e.Radius;
                    if ((t.Center - e.Center).sqrMagnitude > reach * reach) continue;
                    // A single light in reach that is dirty, mid-stage (Face >= 0) or still
                    // holding touched faces keeps the stand waiting until a later call.
                    if (t.Dirty || t.Face >= 0 || t.DoorFaces != 0) { waiting = true; break; }
                }
                if (waiting) continue;
                e.Handoff = false;
                PendingStands.RemoveAt(i);
            }
        }

        // A piece coming into the world registers itself, its stand, and tells the cache it was placed.
        internal static void PieceAwake(Piece piece)
        {
            // Created with initialization disabled: only remembered as a ghost.
            if (ZNetView.m_forceDisableInit) { Ghosts.Add(piece); return; }
            Timing.Count(Timing.Part.PieceLoaded);
            RegisterPiece(piece);
            // A stand inside the piece, searched including inactive children, is refreshed before
            // the Placed notification goes out.
            if (piece.GetComponentInChildren<ItemStand>(true) is ItemStand stand) RefreshStand(stand);
            Notify(ChangeKind.Placed, piece.transform.root, piece.transform.position, piece);
            // PlacedNow runs only while s_interaction is positive.
            if (s_interaction > 0) PlacedNow(piece);
        }
        // Carries what kind of change, which root and which bounds through PieceChanged.
        static void Notify(ChangeKind kind, Transform root, Vector3 position, UnityEngine.Object who, Bounds bounds = default)
        {
            // Recorded first and held across the whole notification, so its consumers can read it.
            s_change = kind;
            s_changeRoot = root;
            s_changeBounds = bounds;
            // The finally block resets the kind and the root even if PieceChanged throws;
            // s_changeBounds is not reset and keeps its value until the next Notify.
            try { PieceChanged(position, who); }
            finally { s_change = ChangeKind.Other; s_changeRoot = null; }
        }

        // Renderers of effects created by a play, gathered when the play is made so the gather walks nothing.
        internal static void EffectsCreated(GameObject[] made)
        {
            if (made == null) return;
            // Once Effects holds more than 512 entries, destroyed renderers are pruned before more
            // are added; live ones stay, so the list can still grow.
            if (Effects.Count > 512) Effects.RemoveAll(r => r == null);
            foreach (GameObject effect in made)
            {
                if (effect == null) continue;

                // A persistent network object is not a passing effect.
                var nv = effect.GetComponent<ZNetView>();
                if (nv != null && nv.m_persistent) continue;

                // The list overload refills EffectScratch on every effect, replacing its previous
                // contents, and includes inactive children.
                effect.GetComponentsInChildren(true, EffectScratch);
                Effects.AddRange(EffectScratch);
                foreach (Renderer effectRenderer in EffectScratch)
                {
                    // A renderer becomes a ParticleCaster only if it is a particle renderer with a
                    // ParticleSystem and a material for which SheetMaterial returns a sheet.
                    if (effectRenderer is ParticleSystemRenderer pr && pr.GetComponent<ParticleSystem>() is { } ps
                        && pr.sharedMaterial is Material mat && SheetMaterial(mat) is Material sheet)
                    {
                        if (Particles.Count > 512) Particles.RemoveAll(p => p.Renderer == null);
                        Particles.Add(new ParticleCaster { Renderer = pr, Ps = ps, Sheet = sheet });
                    }
                }
            }
            // Clearing at the end means the scratch list holds no renderer references between
            // calls.
            EffectScratch.Clear();
        }

        bool Batching
        {
            get
            {
                // Looked up once: a geometry-shader pass draws every light's moving shadows of a caster in one call.
                if (s_batchPass == -2)
                {
                    if (_distMaterial == null && DistanceShader != null)
                        _distMaterial = new Material(DistanceShader) { hideFlags = HideFlags.HideAndDontSave };
                    s_batchPass = _distMaterial != null && SystemInfo.supportsGeometryShaders ? _distMaterial.FindPass("WIREGSBATCH") : -1;
                    Plugin.Note("[moving] " + (s_batchPass >= 0 ? "every light's moving shadows in one draw per object" : "one light at a time"));
                }
                // Even when the pass exists, batching also needs a scratch array with more than
                // six slices; otherwise Batching reports false.
                return s_batchPass >= 0 && _movScratch != null && _movScratch.volumeDepth > 6;
            }
        }

        // When batching, a face's slice is looked up through the rect worklist's own numbering.
        int FaceSlice(int rectBase, int f) { if (!Batching) return f; return _faceSlot[rectBase + f]; }

        // One entry per caster per light; FlushBatch draws them up to six at a time.
        static void AddEntry(int caster, Matrix4x4 vp, Vector4 center, Vector4 extra)
        {
            // The entry array doubles when it is full, so appends cost amortised constant time.
            if (s_entryCount == s_entries.Length) Array.Resize(ref s_entries, s_entries.Length * 2);
            s_entries[s_entryCount] = new Entry { Vp = vp, Center = center, Extra = extra };
            // A caster's first entry creates its index list and records the caster in
            // s_casterOrder, so FlushBatch visits casters in first-seen order.
            if (!s_byCaster.TryGetValue(caster, out var list)) { s_byCaster[caster] = list = new List<int>(8); s_casterOrder.Add(caster); }
            list.Add(s_entryCount++);
        }

        // Draws a particle caster's sheet into one slice of the maps, when the sheet shader has a shadow pass.
        void SheetFace(Caster c, RenderTexture maps, int slice, Matrix4x4 view, Matrix4x4 proj)
        {
            if (s_sheetPass < 0) return;
            // Targets mip 0 and the given depth slice of maps.
            _frameCb.SetRenderTarget(new RenderTargetIdentifier(maps, 0, CubemapFace.Unknown, slice));
            _frameCb.SetViewProjectionMatrices(view, proj);
            _frameCb.DrawRenderer(c.Renderer, c.Sheet, 0, s_sheetPass);
        }

        // Draws the gathered entries per caster into the whole scratch array, six entries per draw,
        // then the rippled casters and the queued per-face jobs.
        void FlushBatch()
        {
            if (s_casterOrder.Count > 0)
            {
                // Depth slice -1 binds every slice of the scratch array, so one draw can reach all
                // of them.
                _frameCb.SetRenderTarget(new RenderTargetIdentifier(_movScratch, 0, CubemapFace.Unknown, -1));
                bool counting = s_counting.Count > 0 && s_seenBuf != null;
                // When counting, s_seenBuf is bound as random-write target 1 for all the batched
                // draws and is unbound after the last caster.
                if (counting) _frameCb.SetRandomWriteTarget(1, s_seenBuf);
                foreach (int caster in s_casterOrder)
                {
                    List<int> list = s_byCaster[caster];
                    Caster c = Casters[caster];
                    // Example: a caster with 14 entries is drawn in three rounds of 6, 6 and 2.
                    // Each round sets the start to where its entries begin in s_sorted and the
                    // count to how many there are.
                    for (int first = 0; first < list.Count; first += 6)
                    {
                        int count = Mathf.Min(6, list.Count - first);
                        // s_sorted grows to the next power of two that fits and keeps accumulating
                        // across casters until UploadEntries resets the count.
                        if (s_sortedCount + count > s_sorted.Length) Array.Resize(ref s_sorted, Mathf.NextPowerOfTwo(s_sortedCount + count));
                        _frameCb.SetGlobalFloat(EntryStartId, s_sortedCount);
                        _frameCb.SetGlobalFloat(EntryCountId, count);
                        for (int i = 0; i < count; i++) s_sorted[s_sortedCount++] = s_entries[list[first + i]];
                        // Every submesh whose bit is clear in Rippled is drawn with the batch
                        // pass; item casters use the material that ItemDraw returns for that
                        // submesh.
                        for (int sub = 0; sub < c.Subs; sub++)
                            if ((c.Rippled & 1 << sub) == 0)
                                _frameCb.DrawRenderer(c.Renderer, c.Item ? ItemDraw(c.Renderer, sub, _distMaterial) : _distMaterial, sub, s_batchPass);
                        if (_benchSampling) _benchDraws++;
                    }
                    list.Clear();
                }
                if (counting) _frameCb.ClearRandomWriteTargets();
            }
            // Clearing the dictionary drops the per-caster lists as well, so the next frame's
            // first entry for each caster allocates a new list.
            s_byCaster.Clear();
            s_casterOrder.Clear();
            s_entryCount = 0;
            // The batched draws come first, then the rippled casters, then the queued per-face
            // jobs into _movScratch; _slotUsed returns to zero at the end.
            DrawRippledMoving();
            foreach (Job job in s_jobs) QueueNativeMovingFace(job.Tracked, _movScratch, job.Slice, job.Cube, job.Face, job.Touched);
            s_jobs.Clear();
            _slotUsed = 0;
        }

        // Sends the sorted entries to the GPU, growing the buffer to a power of two when needed.
        static void UploadEntries()
        {
            if (s_sortedCount == 0) return;
            // The buffer is replaced only when it is too small, sized to at least 256 entries and
            // rounded up to a power of two; for example, 300 entries give 512.
            if (s_entryBuf == null || s_entryBuf.count < s_sortedCount)
            {
                s_entryBuf?.Release();
                s_entryBuf = new ComputeBuffer(Mathf.NextPowerOfTwo(Mathf.Max(256, s_sortedCount)), 96); // one matrix and two vectors per entry
            }
            s_entryBuf.SetData(s_sorted, 0, 0, s_sortedCount);
            Shader.SetGlobalBuffer(EntriesId, s_entryBuf);
            // Resetting the count makes the next flush fill s_sorted from the front again.
            s_sortedCount = 0;
        }

        /// <summary>
        /// Switches sampling on and zeroes every counter that EndBenchmarkSampling reports, so each
        /// window starts from nothing.
        /// </summary>
        internal static void BeginBenchmarkSampling()
        {
            _benchSampling = true;
            _benchGatherTicks = _benchHashTicks = 0L;
            _benchSamples = _benchGroups = _benchCandidates = _benchFaces = 0;
            _benchCharacterFaces = _benchSwingFaces = _benchMachineFaces = _benchDropFaces = _benchGhostFaces = _benchStandFaces = 0;
            _benchChangedHashFaces = _benchNewFaces = _benchMovingLightFaces = _benchPickupFaces = 0;
            _benchCoarseExtraFaceLinks = _benchPreciseAddedFaceLinks = 0;
            _benchDraws = _benchFullFaces = _benchPartialFaces = 0;
            _benchCpuTicks = 0L;
        }

        /// <summary>
        /// Averages the timings and the per-frame counts over the samples and returns them as one
        /// line; the face-overlap, trigger and link counts are reported as totals. LastCpuMs keeps
        /// the mod's CPU time per frame.
        /// </summary>
        internal static string EndBenchmarkSampling()
        {
            _benchSampling = false;
            // Example: at 10,000,000 ticks per second, 25,000 ticks convert to 2.5 ms.
            double ms = 1000.0 / Stopwatch.Frequency;
            // At least one sample is assumed, so an empty window divides by one instead of zero.
            int samples = Math.Max(1, _benchSamples);
            LastCpuMs = _benchCpuTicks * ms / samples;
            var inst = Instance;
            int nearCap = inst != null ? inst._dynNearCapacity : 0, farCap = inst != null ? inst._dynFarCapacity : 0;
            return
                $"CPU gather {_benchGatherTicks * ms / samples:F3}ms/frame, "
                + $"face grouping {_benchHashTicks * ms / samples:F3}ms/frame, "
                + $"groups {(double)_benchGroups / samples:F1}, updated cubes {(double)_benchCandidates / samples:F2}, "
                + $"dirty faces planned {(double)_benchFaces / samples:F2}/frame; "
                + $"dirty face overlaps character/swing/machine/drop/ghost/stand "
                + $"{_benchCharacterFaces}/{_benchSwingFaces}/{_benchMachineFaces}/{_benchDropFaces}/{_benchGhostFaces}/{_benchStandFaces}; "
                + $"hash/new/light/pickup face triggers {_benchChangedHashFaces}/{_benchNewFaces}/{_benchMovingLightFaces}/{_benchPickupFaces}; "
                + $"group-face links avoided/added vs coarse {_benchCoarseExtraFaceLinks}/{_benchPreciseAddedFaceLinks}; "
                + $"sparse capacities near/far {nearCap}/{farCap}; "
                + $"faces redrawn in part/whole {_benchPartialFaces}/{_benchFullFaces}" + $", caster draws {(double)_benchDraws / samples:F1}/frame" + $", mod CPU {_benchCpuTicks * 1000.0 / Stopwatch.Frequency / samples:F2} ms/frame";
        }

        /// <summary>
        /// Sorts moving groups into a 16 by 16 grid whose corner lies MovingGridHalf before the
        /// camera in x and z; groups larger than a cell, or outside the grid, go to
        /// MovingGridOverflow.
        /// </summary>
        static void BuildMovingGroupGrid(Vector3 cameraPosition)
        {
            // Only worth building when there are many moving groups; a few are scanned directly.
            if (_groupCount <= 64) return;
            // Only the cells filled last time are cleared, by way of MovingGridTouched, instead of
            // all 256.
            foreach (int id in MovingGridTouched) MovingGrid[id].Clear();
            MovingGridTouched.Clear();
            MovingGridOverflow.Clear();
            MovingGridX = cameraPosition.x - MovingGridHalf;
            MovingGridZ = cameraPosition.z - MovingGridHalf;
            MovingGridMaxRadius = 0f;
            for (int index = 0; index < _groupCount; index++)
            {
                Group g = Groups[index];
                bool oversized = g.Radius > MovingGridSize;
                // MovingGridMaxRadius counts only gridded groups, because every query returns the
                // overflow groups anyway.
                if (!oversized) MovingGridMaxRadius = Mathf.Max(MovingGridMaxRadius, g.Radius);
                // Example: with MovingGridX at 0 and a cell size of 8, a centre at x = 20 falls in
                // column 2.
                int x = Mathf.FloorToInt((g.Center.x - MovingGridX) / MovingGridSize);
                int z = Mathf.FloorToInt((g.Center.z - MovingGridZ) / MovingGridSize);
                if (oversized || x < 0 || x >= MovingGridWidth || z < 0 || z >= MovingGridWidth) { MovingGridOverflow.Add(index); continue; }
                int id = z * MovingGridWidth + x;
                var list = MovingGrid[id] ?? (MovingGrid[id] = new List<int>(8));
                // A cell joins MovingGridTouched when its list gets its first entry, so it is
                // listed only once.
                if (list.Count == 0) MovingGridTouched.Add(id);
                list.Add(index);
            }
        }

        // Expanding the query by the largest grid group radius keeps it conservative.  A query
        // covering the whole grid, or returning most groups anyway, falls back to the complete scan.
        static List<int> MovingGroupCandidates(Vector3 lightPosition, float range)
        {
            // The cells spanned by the light's range plus the largest gridded radius are taken. A
            // span of 256 cells or more returns null, telling the caller to scan every group, and
            // the long product cannot overflow for huge ranges.
            float reach = range + MovingGridMaxRadius;
            int x0 = Mathf.FloorToInt((lightPosition.x - reach - MovingGridX) / MovingGridSize);
            int x1 = Mathf.FloorToInt((lightPosition.x + reach - MovingGridX) / MovingGridSize);
            int z0 = Mathf.FloorToInt((lightPosition.z - reach - MovingGridZ) / MovingGridSize);
            int z1 = Mathf.FloorToInt((lightPosition.z + reach - MovingGridZ) / MovingGridSize);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) >= 256) return null;
            MovingGridQuery.Clear();
            // Clamping comes after the size test, so a query that reaches past the grid still
            // collects the cells it does cover.
            x0 = Mathf.Max(0, x0); x1 = Mathf.Min(15, x1); z0 = Mathf.Max(0, z0); z1 = Mathf.Min(15, z1);
            for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
                if (MovingGrid[z * MovingGridWidth + x] is List<int> ids) MovingGridQuery.AddRange(ids);
            MovingGridQuery.AddRange(MovingGridOverflow);
            // Example: with 100 groups, 75 or more candidates return null.
            if (MovingGridQuery.Count >= _groupCount * 3 / 4) return null;
            // Each group sits in exactly one cell or in overflow, so the sorted list holds
            // ascending indices without duplicates.
            MovingGridQuery.Sort();
            return MovingGridQuery;
        }

        // A key for which of a drop's renderers are currently shown.
        static int DropGeometryVisibility(Renderer[] renderers)
        {
            int key = 17;
            // Folds one bit per renderer into a rolling key in array order, so hiding, disabling
            // or destroying any renderer changes the key. Example: two shown renderers give
            // (17*31+1)*31+1 = 16369.
            foreach (Renderer r in renderers) key = key * 31 + (r != null && r.enabled && r.gameObject.activeInHierarchy ? 1 : 0);
            return key;
        }

        // Records the renderers under the item a drop shows, with the pose and visibility they
        // were read at, so the gather can advertise the geometry without reading the world.
        static void CacheDropGeometry(DropCaster d, Transform tr, Vector3 pos)
        {
            var casters = new Caster[d.Renderers.Length];
            for (int q = 0; q < casters.Length; q++)
            {
                Renderer r = d.Renderers[q];
                if (r == null) { d.CachedGeometry = null; return; }   // a renderer is gone: nothing is cached
                // SubCounts remembers submesh counts per renderer and is emptied all at once when
                // it grows past 8192 entries.
                if (!SubCounts.TryGetValue(r, out int subs))
                {
                    if (SubCounts.Count > 8192) SubCounts.Clear();
                    // Only the MeshFilter is read here, so a renderer without one counts as a
                    // single submesh.
                    subs = r.GetComponent<MeshFilter>() is { } mf && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1;
                    SubCounts[r] = subs;
                }
                Bounds b = r.bounds;
                casters[q] = new Caster { Renderer = r, Bounds = b, Radius = b.extents.magnitude, Subs = subs, Item = true };
            }
            d.CachedGeometry = casters;
            // The pose read here and the visibility key are stored together with the casters.
            d.GeometryPosition = pos; d.GeometryRotation = tr.rotation; d.GeometryScale = tr.lossyScale;
            d.GeometryVisibility = DropGeometryVisibility(d.Renderers);
            // The hash mixes the quantised position and rotation with the visibility key, so a
            // change in any of them usually gives a different hash.
            d.GeometryHash = (Quantize(pos, 200f) * 7 + Quantize(tr.eulerAngles, 2f)) ^ d.GeometryVisibility;
        }

        // Adds a group from a caster array owned elsewhere, copying its shown casters into Casters.
        static void AddCachedCasterGroup(Vector3 center, float radius, int hash, Caster[] geometry, int kind = 0)
        {
            // Groups that no light reaches are skipped before anything is copied.
            if (!LitByAny(center, radius)) return;
            int start = Casters.Count;
            foreach (Caster c in geometry)
                if (c.Renderer != null && c.Renderer.enabled && c.Renderer.gameObject.activeInHierarchy) Casters.Add(c);
            // When none of the casters is shown, no group is added.
            if (Casters.Count == start) return;
            // Group objects are reused from earlier frames; a new one is allocated only when
            // _groupCount reaches the list size.
            if (_groupCount == Groups.Count) Groups.Add(new Group());
            var g = Groups[_groupCount++];
            g.Center = center; g.Radius = radius; g.Hash = hash; g.Character = false;
            // Volatile is set only when the hash equals the current frame number.
            g.Volatile = hash == Time.frameCount; g.Kind = kind; g.Owner = null; g.Start = start; g.Count = Casters.Count - start;
        }
        static bool Within(Group g, Vector3 lp, float range)
        {
            // Character groups are tested by their centre alone; all other groups by the range
            // plus their radius.
            float reach = g.Character ? range : range + g.Radius;
            return (g.Center - lp).sqrMagnitude <= reach * reach;
        }

        // A moving sphere's shadow is bounded by the sphere and its extrusion away from the light
        // out to the light's range.  Only the tested box is inflated; a caster outside the range
        // keeps the sphere-only test.
        static bool ShadowOnScreen(Plane[] view, Vector3 center, float radius, Vector3 lp, float range)
        {
            Vector3 to = center - lp;
            float distance = to.magnitude;
            Bounds b = new Bounds(center, Vector3.one * (2f * radius));
            // Example: radius 1, range 10 and distance 5 give r = 2, a box of side 4 centred 10 m
            // from the light in the same direction. Distances up to 0.01 skip the extrusion,
            // avoiding a division by near zero.
            if (distance > .01f && distance < range)
            {
                float r = radius * range / Mathf.Max(distance, radius);
                b.Encapsulate(new Bounds(lp + to * (range / distance), Vector3.one * (2f * r)));
            }
            return GeometryUtility.TestPlanesAABB(view, b);
        }

        // How many frames apart a faint share is redrawn: the larger the share, the rarer.
        static int FaintEvery(float share)
        {
            // Example: a share of 0.6 is redrawn every second frame and a share of 0.9 every
            // fourth.
            if (share < .5f) return 1;
            if (share < .7f) return 2;
            if (share < .85f) return 3;
            return 4;
        }

        static void FlushSettled()
        {
            // && binds tighter than ||, so an empty queue always returns. Otherwise the flush
            // waits while the last drop was queued within ItemSettle, unless the first has already
            // waited 3 s.
            if (SettleQueue.Count == 0 || Time.time - _lastSettleQueued < ItemSettle && Time.time - _firstSettleQueued < 3f) return;
            foreach (var d in SettleQueue)
            {
                if (d.Item == null || !d.Stable || d.Placed || d.Mounted || d.Body == null) continue;
                // A drop whose body is still awake is marked unstable, its motion time is reset
                // and it is not placed, although the whole queue is still cleared.
                if (!d.Body.IsSleeping()) { d.Stable = false; d.LastMotion = Time.time; continue; }
                d.Loose = true;
                // Loose is set before PlaceDrop and BridgeDrop run.
                PlaceDrop(d); BridgeDrop(d);
            }
            SettleQueue.Clear();
        }

        // Items that had drifted out of range come back once they are within 90 m of the camera;
        // gone ones are dropped.
        static void ReviewFarItems(Vector3 cam)
        {
            float r2 = 90f * 90f;
            for (int i = FarItems.Count - 1; i >= 0; i--)
            {
                var d = FarItems[i];
                // Live items still farther than 90 m stay in FarItems; null ones and nearby ones
                // leave it, and only the live ones go back to Items.
                if (d != null && (d.transform.position - cam).sqrMagnitude > r2) continue;
                if (d != null) Items.Add(d);
                // Because the loop runs backwards, the element moved into slot i has already been
                // checked.
                FarItems[i] = FarItems[FarItems.Count - 1];   // swap-remove keeps this method allocation-free
                FarItems.RemoveAt(FarItems.Count - 1);
            }
        }
    }
}
