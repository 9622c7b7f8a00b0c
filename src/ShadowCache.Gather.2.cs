/*
 * Renders cube shadow maps for tracked lights a little at a time, from a coroutine that picks one
 * light per step and draws one cube face, or a whole cube when the player is close to a light
 * during loading. Before a cube's first face, FindCasters builds that light's lists: renderers to
 * hide, shadows-only renderers to switch on, renderer and submesh pairs to draw explicitly, thin
 * sheets, and collider proxies. DrawFace draws a front pass and a back pass with replacement
 * shaders, copies both into flat textures and hands them to the tiered, native-only or combine
 * path. Static timers set by Loading and Spawned control how many faces may be drawn in one frame.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Loops until no light is dirty. Each pass picks one light, advances it by a face, a door
        /// face or a full cube, and then either carries on in the same frame or yields, depending
        /// on the burst budget.
        /// </summary>
        private IEnumerator RenderDirty()
        {
            _rendering = true;
            // Counts faces drawn since the last yield and is reset to zero at every yield.
            int burst = 0;
            for (; ; )
            {
                // A cube already between faces goes first. Otherwise lights in view come
                // first, then the nearest to the camera, with already cached lights last.
                Tracked pick = null;
                // The fill window is open only for 8 seconds after Spawned or after a teleport
                // ends. Outside it, cam stays null and picking uses Priority alone.
                bool fill = Time.time < _fillUntil;
                Camera cam = fill ? Utils.GetMainCamera() : null;
                if (cam != null)
                {
                    // FillFrustum is a shared static that InView reads, so the planes must be
                    // computed before any InView call in the loop below.
                    GeometryUtility.CalculateFrustumPlanes(cam, FillFrustum);
                }
                bool pickInView = false;
                float pickScore = float.MaxValue;
                foreach (Tracked x in _slots)
                {
                    if (x == null || x.Light == null)
                    {
                        continue;
                    }
                    // A cube already part way through is taken at once, so its remaining faces
                    // finish before any other light starts.
                    if (x.Face >= 0)
                    {
                        pick = x;
                        pickInView = cam != null && !x.Ready && InView(x);
                        break;
                    }
                    // A light qualifies if it is dirty and due (DirtyAt has passed, or loading
                    // ignores the delay), or if it is ready and clean with door faces still
                    // pending.
                    if ((x.DoorFaces != 0 && (x.Ready && !x.Dirty || x.Dirty && (Time.time >= x.DirtyAt || Loading()))) || (x.Dirty && (Time.time >= x.DirtyAt || Loading())))
                    {
                        if (cam == null)
                        {
                            // No camera: fall back to priority order.
                            if (pick == null || x.Priority < pick.Priority)
                            {
                                pick = x;
                            }
                        }
                        else
                        {
                            bool inView = !x.Ready && InView(x);
                            // The bands outweigh distance. An unready, in-view light at 12 m
                            // scores 12, an unready off-view light at 5 m scores 1000005, and a
                            // ready light at 3 m scores 2000003.
                            float score = (x.Ready ? 2000000f : inView ? 0f : 1000000f) + Vector3.Distance(x.Light.transform.position, cam.transform.position);
                            if (score < pickScore)
                            {
                                pick = x;
                                pickScore = score;
                                pickInView = inView;
                            }
                        }
                    }
                }
                // When no light is due but some are still dirty and waiting on DirtyAt, it yields
                // a frame and rescans. The coroutine ends only when no light is dirty.
                if (pick == null)
                {
                    burst = 0;
                    bool more = false;
                    foreach (Tracked x in _slots)
                    {
                        if (x != null && x.Dirty)
                        {
                            more = true;
                        }
                    }
                    if (!more)
                    {
                        break;
                    }
                    // Nothing is due yet, but dirty lights are still pending.
                    yield return null;
                    continue;
                }
                // Door-only work draws a single face and always ends the frame.
                if (pick.DoorFaces != 0 && pick.Ready && !pick.Dirty && pick.Face < 0)
                {
                    RenderDoorFace(pick);
                    burst = 0;
                    yield return null;
                    continue;
                }
                Camera mainCam = Utils.GetMainCamera();
                // During loading, an unready light whose camera distance is under its range plus
                // UrgentMargin gets all six faces now. Adding 5 to burst charges for the extra
                // faces: 0+5=5, then ++burst makes 6, which fails the loading check, so the frame
                // ends.
                if (Loading() && pick.Face < 0 && !pick.Ready && mainCam != null && Vector3.Distance(pick.Light.transform.position, mainCam.transform.position) < Range(pick) + UrgentMargin)
                {
                    RenderNow(pick);
                    burst += 5;
                }
                else
                {
                    RenderFace(pick);
                }
                // Every check that runs increments burst. Loading allows 6 steps per frame, a fill
                // with an in-view pick allows 3, and a pending promotion allows 2. Once a larger
                // budget runs out, the later checks see a burst already past their limit.
                if (Loading())
                {
                    if (++burst < 6)
                    {
                        continue;
                    }
                }
                if (fill && pickInView && ++burst < 3)
                {
                    continue;
                }
                if (pick.PromotionFrom != null && ++burst < 2)
                {
                    continue;
                }
                burst = 0;
                yield return null;
            }
            // Cleared only when the loop leaves through its break.
            _rendering = false;
        }


        /// <summary>
        /// Draws the lowest pending face in the DoorFaces bit mask and clears that bit, gathering
        /// casters once per mask cycle. It needs a nonzero mask, which RenderDirty checks first.
        /// For a mask of 20 (bits 2 and 4), face 2 is drawn and the mask becomes 16, then face 4 is
        /// drawn, the mask reaches 0 and DoorPrepared resets.
        /// </summary>
        private void RenderDoorFace(Tracked t)
        {
            if (!t.DoorPrepared)
            {
                t.Center = RestingPosition(t.Light);
                t.RootPos = t.Light.transform.root.position;
                t.RootRot = t.Light.transform.root.rotation;
                FindCasters(t);
                t.DoorPrepared = true;
            }
            int face = 0;
            while ((t.DoorFaces & (1 << face)) == 0)
            {
                face++;
            }
            // DrawFace reads t.Face. Putting it back to -1 afterwards stops RenderDirty treating
            // the light as a cube in progress.
            t.Face = face;
            DrawFace(t);
            t.Face = -1;
            t.DoorFaces &= ~(1 << face);
            if (t.DoorFaces == 0)
            {
                t.DoorPrepared = false;
            }
        }

        /// <summary>
        /// Sets Dirty first so that RenderFace starts a fresh cube when Face is negative. The loop
        /// stops when Face is negative after a call, which includes an early return from RenderFace
        /// that leaves it at -1, or when the light is destroyed.
        /// </summary>
        private void RenderNow(Tracked t)
        {
            t.Dirty = true;
            do
            {
                RenderFace(t);
            } while (t.Face >= 0 && t.Light != null);
        }

        /// <summary>
        /// Tests an axis-aligned box of side twice the range, centred on the light's current
        /// position, so the box encloses the light's reach. It relies on FillFrustum having been
        /// filled this frame.
        /// </summary>
        private static bool InView(Tracked t)
        {
            return GeometryUtility.TestPlanesAABB(FillFrustum, new Bounds(t.Light.transform.position, Vector3.one * (Range(t) * 2f)));
        }
        /// <summary>
        /// True while teleporting and for 2.5 seconds after Loading notices the arrival.
        /// </summary>
        private static bool TeleportStreaming()
        {
            Player player = Player.m_localPlayer;
            return (player != null && player.IsTeleporting()) || Time.time < _arrivalStreamUntil;
        }

        /// <summary>
        /// Reports loading when there is no local player, during a teleport, and for 1.5 seconds
        /// after Spawned. The end of a teleport is detected only inside this call: the first call
        /// after it opens the arrival and fill windows, sets _spawnedAt to -10 so the spawn window
        /// is already over, and returns false.
        /// </summary>
        private static bool Loading()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return true;
            }
            if (player.IsTeleporting())
            {
                _teleporting = true;
                return true;
            }
            if (_teleporting)
            {
                _teleporting = false;
                _spawnedAt = -10f;
                _arrivalStreamUntil = Time.time + 2.5f;
                _fillUntil = Time.time + 8f;
                _reassignSoon = true;
                return false;
            }
            return Time.time - _spawnedAt < 1.5f;
        }
        /// <summary>
        /// Opens a 1.5 second loading window and an 8 second fill window, and reassigns slots when
        /// an instance exists.
        /// </summary>
        internal static void Spawned()
        {
            _spawnedAt = Time.time;
            _fillUntil = Time.time + 8f;
            if (Instance != null)
            {
                Instance.Reassign();
            }
        }

        /// <summary>
        /// Advances a light by one face. When Face is negative, it first starts a new cube: it
        /// drops pending door work, checks the staging or tier limits, snapshots the pose and
        /// gathers casters. After the sixth face it calls FinishMap.
        /// </summary>
        private void RenderFace(Tracked t)
        {
            if (t.Face < 0)
            {
                t.DoorFaces = 0;
                t.DoorPrepared = false;
                // Slots below _near use the near stage and textures, and the rest use the far
                // ones.
                int stageFar = t.Slot < _near ? 0 : 1;
                // Outside tiered mode, only one ready light can re-render through each stage at a
                // time. Others retry 0.025 seconds later.
                if (!_tiered && t.Ready && _stageOwner[stageFar] != null && _stageOwner[stageFar] != t)
                {
                    // Another light owns this stage; retry shortly.
                    t.DirtyAt = Time.time + 0.025f;
                    return;
                }
                if (_tiered && !StartTierRender(t))
                {
                    // If the tier render cannot start, the attempt is put off by MovedDistance
                    // added to the current time.
                    t.DirtyAt = Time.time + MovedDistance;
                    return;
                }
                // Dirty is cleared when the cube starts, not when it finishes.
                t.Dirty = false;
                t.Face = 0;
                // Staged records whether the light already had a map when this cube began, and its
                // previous centre is kept alongside.
                t.Staged = t.Ready;
                t.StagedNativeReady = false;
                if (t.Staged)
                {
                    t.PublishedCenterBeforeStage = t.Center;
                }
                if (t.Staged && !_tiered)
                {
                    _stageOwner[stageFar] = t;
                }
                // All six faces are drawn from this snapshot centre, not from the light's live
                // position.
                t.Center = RestingPosition(t.Light);
                t.RootPos = t.Light.transform.root.position;
                t.RootRot = t.Light.transform.root.rotation;
                FindCasters(t);
            }

            DrawFace(t);

            if (++t.Face >= 6)
            {
                FinishMap(t);
            }
        }

        private void DrawFace(Tracked t)
        {
            // In tiered mode, a light with no lazy cube and no slot tier (slot or tier negative)
            // has nowhere to draw, so nothing is rendered.
            if (_tiered && t.RenderCube < 0 && (t.Slot < 0 || _mapTier[t.Slot] < 0f))
            {
                return;
            }

            _camera.transform.position = t.Center;
            _camera.nearClipPlane = 0.05f;
            // The camera clips at 0.05. The larger near distance goes to shaders through the
            // NearCut global, which is reset to zero after both passes.
            Shader.SetGlobalFloat(NearCutId, NearPlane(t));
            _camera.farClipPlane = Mathf.Max(1f, Range(t));
            Shader.SetGlobalVector(CenterId, t.Center);
            // These static scratch lists are shared by every DrawFace call and are restored and
            // reused each face.
            ChangedForceOff.Clear();
            ChangedShadowMode.Clear();
            PriorShadowModes.Clear();

            // Only renderers that were visible get recorded, so the restore step never switches on
            // a renderer that was already forced off.
            foreach (Renderer r in t.Hide)
            {
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    ChangedForceOff.Add(r);
                }
            }
            // ShadowsOnly renderers are switched to On so the camera draws them. Their old modes
            // are stored at matching indexes for the restore.
            foreach (Renderer r in t.Show)
            {
                if (r != null && r.shadowCastingMode != ShadowCastingMode.On)
                {
                    ChangedShadowMode.Add(r);
                    PriorShadowModes.Add(r.shadowCastingMode);
                    r.shadowCastingMode = ShadowCastingMode.On;
                }
            }

            bool near = t.Slot < _near;
            bool lazyTier = t.RenderCube >= 0;
            // A lazy cube uses its own RenderTier. Otherwise the slot's float tier is truncated to
            // an index into the tier arrays.
            int tier = !_tiered ? -1 : lazyTier ? t.RenderTier : (int)_mapTier[t.Slot];
            RenderTexture target = _tiered ? _tierFace[tier] : (near ? _face : _farFace);
            RenderTexture backTarget = _tiered ? _tierBack[tier] : (near ? _faceBack : _farFaceBack);
            float prevLodBias = QualitySettings.lodBias;
            // The very high bias keeps the most detailed LOD at any distance. The previous bias is
            // restored once both passes are done.
            QualitySettings.lodBias = 10000f;
            _camera.SetReplacementShader(FrontShader, "RenderType");
            DrawUntagged(t, ref _frontMat, FrontShader, true);
            // Each pass draws only the face bit 1 << Face. rendered stays true only if both the
            // front pass and the back pass succeed.
            bool rendered = _camera.RenderToCubemap(target, 1 << t.Face);
            _camera.SetReplacementShader(BackShader, "RenderType");
            DrawUntagged(t, ref _backMat, BackShader, false);
            rendered &= _camera.RenderToCubemap(backTarget, 1 << t.Face);
            QualitySettings.lodBias = prevLodBias;
            Shader.SetGlobalFloat(NearCutId, 0f);

            _staticCb.Clear();

            foreach (Renderer r in ChangedForceOff)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            for (int i = 0; i < ChangedShadowMode.Count; i++)
            {
                if (ChangedShadowMode[i] != null)
                {
                    ChangedShadowMode[i].shadowCastingMode = PriorShadowModes[i];
                }
            }

            // The drawn face slice is copied into flat 2D textures, which then feed the tiered,
            // native-only or combine path.
            if (rendered)
            {
                RenderTexture frontSrc = _tiered ? _tierFlatFront[tier] : (near ? _flatFront : _farFlatFront);
                RenderTexture backSrc = _tiered ? _tierFlatBack[tier] : (near ? _flatBack : _farFlatBack);
                Graphics.CopyTexture(target, t.Face, 0, frontSrc, 0, 0);
                Graphics.CopyTexture(backTarget, t.Face, 0, backSrc, 0, 0);
                if (_tiered)
                {
                    TierFace(t, t.Face, lazyTier);
                }
                else if (_builtNativeOnly)
                {
                    CacheNativeFace(t, null, 0, near, near ? _resolution : _farResolution, frontSrc, backSrc);
                }
                else
                {
                    if (_combine == null)
                    {
                        _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
                    }
                    if (_combineCb == null)
                    {
                        _combineCb = new CommandBuffer { name = "WireShadowCombine" };
                    }
                    _combineCb.Clear();
                    RenderTexture mapsTarget = t.Staged ? (near ? _stage : _farStage) : (near ? _maps : _farMaps);
                    // A staged cube has only six layers, so its depth is the face alone. Otherwise
                    // it is the slot's cube index times six plus the face: far slot 7 with _near 4
                    // and face 2 gives (7-4)*6+2 = 20.
                    int mapDepth = t.Staged ? t.Face : (near ? t.Slot : t.Slot - _near) * 6 + t.Face;
                    _combineCb.SetRenderTarget(new RenderTargetIdentifier(mapsTarget, 0, CubemapFace.Unknown, mapDepth));
                    _combineCb.SetGlobalTexture(FrontId, frontSrc);
                    _combineCb.SetGlobalTexture(BackId, backSrc);
                    // Draws one procedural triangle of 3 vertices with the combine material,
                    // reading the front and back textures set as globals.
                    _combineCb.DrawProcedural(Matrix4x4.identity, _combine, 0, MeshTopology.Triangles, 3);
                    Graphics.ExecuteCommandBuffer(_combineCb);
                    CacheNativeFace(t, mapsTarget, mapDepth, near, mapsTarget.width, null, null);
                }
            }
        }

        /// <summary>
        /// Repeats the overlap query, doubling the buffer each time it comes back full, because a
        /// full buffer may mean results were cut off. It stops at 65536 entries. The query covers
        /// all layers and includes triggers, and a shared counter limits the log output.
        /// </summary>
        private static int CollectStaticHits(Vector3 center, float range)
        {
            for (; ; )
            {
                int n = Physics.OverlapSphereNonAlloc(center, range, Hits, ~0, QueryTriggerInteraction.Collide);
                if (n < Hits.Length)
                {
                    return n;
                }
                if (Hits.Length >= 65536)
                {
                    if (OverflowReports++ < 4)
                    {
                        Plugin.Log.LogWarning("[static-casters] collider limit 65536 reached; some geometry may be omitted.");
                    }
                    return n;
                }
                System.Array.Resize(ref Hits, Hits.Length * 2);
                if (OverflowReports++ < 8)
                {
                    Plugin.Note("[static-casters] expanded collider buffer to " + Hits.Length);
                }
            }
        }

        /// <summary>
        /// Rebuilds every caster list for a light from several sources: the global hidden sets,
        /// stands and placed drops near the light, the roots of every collider inside its range
        /// sphere, and its own root. Structural colliders are collected here and turned into
        /// proxies by FindProxies at the end.
        /// </summary>
        private static void FindCasters(Tracked t)
        {
            t.Hide.Clear();
            t.Show.Clear();
            t.Explicit.Clear();
            t.ExplicitSub.Clear();
            t.Sheets.Clear();
            Roots.Clear();
            foreach (Renderer r in SwingHidden)
            {
                if (r != null)
                {
                    t.Hide.Add(r);
                }
            }
            foreach (Renderer r in MachineHidden)
            {
                if (r != null)
                {
                    t.Hide.Add(r);
                }
            }
            foreach (Renderer r in StandVisuals)
            {
                if (r != null)
                {
                    t.Hide.Add(r);
                }
            }
            foreach (Renderer r in DropVisuals)
            {
                if (r != null)
                {
                    t.Hide.Add(r);
                }
            }
            // Stands and drops are culled sphere against sphere. An item is kept when its centre
            // lies within the light's range plus the item's radius.
            float standBaseRange = Range(t);
            foreach (StandCaster s in Stands)
            {
                if (s.Stand == null || !s.Stand.gameObject.activeInHierarchy || s.Geometry == null)
                {
                    continue;
                }
                float maxDistance = standBaseRange + s.Radius;
                Vector3 standOffset = s.Center - t.Center;
                if (standOffset.sqrMagnitude > maxDistance * maxDistance)
                {
                    continue;
                }
                // A light mounted on this stand does not take the stand's items as casters.
                if (t.Light.GetComponentInParent<ItemStand>() == s.Stand)
                {
                    continue;
                }
                foreach (Renderer g in s.Renderers)
                {
                    AddStaticItemRenderer(t, g);
                }
            }
            // The drop carrying this light is skipped, so an item's light is never shadowed by
            // that item.
            ItemDrop ownItem = t.Light.GetComponentInParent<ItemDrop>();
            foreach (DropCaster d in PlacedDrops)
            {
                if (d.Item == null || !d.Item.isActiveAndEnabled || d.Item == ownItem)
                {
                    continue;
                }
                float maxDistance = standBaseRange + d.PlacedRadius;
                Vector3 offset = d.PlacedCenter - t.Center;
                if (offset.sqrMagnitude <= maxDistance * maxDistance)
                {
                    foreach (Renderer r in d.Renderers)
                    {
                        if (r != null)
                        {
                            AddStaticItemRenderer(t, r);
                        }
                    }
                }
            }
            {
                int n = CollectStaticHits(t.Center, Range(t));
                for (int i = 0; i < n; i++)
                {
                    if (Hits[i] != null)
                    {
                        Roots.Add(Hits[i].transform.root);
                    }
                }
            }
            // The light's own root is always examined, even when no collider of it fell inside the
            // sphere.
            Roots.Add(t.Light.transform.root);
            // A light that cast its own shadows keeps its fixture. Otherwise every active renderer
            // of the fixture is hidden so it does not shadow its own light.
            Component ownPart = OwnShades(t) ? null : OwnPart(t);
            if (ownPart != null)
            {
                ownPart.GetComponentsInChildren(false, Renderers);
                foreach (Renderer r in Renderers)
                {
                    if (!r.forceRenderingOff)
                    {
                        t.Hide.Add(r);
                    }
                }
            }

            t.StructMeshes.Clear();
            t.StructMatrices.Clear();
            foreach (Transform root in Roots)
            {
                // Workbench and stonecutter pieces add their colliders as structural proxies.
                if (Structural(root.GetComponent<Piece>()))
                {
                    AddStructural(t, root);
                }
                root.GetComponentsInChildren(false, Renderers);
                bool rug = IsRug(root.name);
                bool character = root.GetComponent<Character>() != null;
                bool itemDrop = root.GetComponent<ItemDrop>() != null;
                foreach (Renderer r in Renderers)
                {
                    if (r.forceRenderingOff)
                    {
                        continue;
                    }
                    // Stand and drop visuals were already added as explicit item renderers, so
                    // they are hidden here to avoid being drawn twice.
                    if (StandVisuals.Contains(r) || DropVisuals.Contains(r) || rug || character || itemDrop || SeeThrough(r))
                    {
                        t.Hide.Add(r);
                        continue;
                    }
                    if (r.shadowCastingMode == ShadowCastingMode.Off || FarLod(r))
                    {
                        t.Hide.Add(r);
                        continue;
                    }
                    // A ShadowsOnly renderer still goes on to the sheet or static check below.
                    if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                    {
                        t.Show.Add(r);
                    }
                    // Thin meshes on static layers are hidden from the camera and kept only in
                    // Sheets.
                    if (Sheet(r) && (StaticLayerMask & (1 << r.gameObject.layer)) != 0)
                    {
                        t.Hide.Add(r);
                        t.Sheets.Add(r);
                    }
                    else
                    {
                        AddStaticRenderer(t, r);
                    }
                }
            }
            // Renderers belonging to the light's own part are removed from the results. Explicit
            // is walked backwards and ExplicitSub is removed in step, so each renderer stays
            // paired with its submesh index.
            if (ownPart != null)
            {
                Transform ownTransform = ownPart.transform;
                t.Sheets.RemoveAll(r => r != null && r.transform.IsChildOf(ownTransform));
                for (int i = t.Explicit.Count - 1; i >= 0; i--)
                {
                    Renderer r = t.Explicit[i];
                    if (r != null && r.transform.IsChildOf(ownTransform))
                    {
                        t.Explicit.RemoveAt(i);
                        t.ExplicitSub.RemoveAt(i);
                    }
                }
                t.Show.RemoveAll(r => r != null && r.transform.IsChildOf(ownTransform));
            }
            // This must run after the loop above, because FindProxies reads the StructMeshes
            // filled there.
            FindProxies(t);
        }

        /// <summary>
        /// Adds each shadow-casting submesh of an item renderer, whatever its layer or RenderType
        /// tag. The light's own root is skipped unless the light casts its own shadows.
        /// </summary>
        private static void AddStaticItemRenderer(Tracked t, Renderer r)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
            {
                return;
            }
            if (!OwnShades(t) && r.transform.root == t.Light.transform.root)
            {
                return;
            }
            r.GetSharedMaterials(Materials);
            for (int i = 0; i < Materials.Count; i++)
            {
                Material material = Materials[i];
                if (material != null && CastsShadow(material))
                {
                    t.Explicit.Add(r);
                    t.ExplicitSub.Add(i);
                }
            }
        }

        /// <summary>
        /// Only static layers count. Submeshes tagged Opaque or TransparentCutout are left to the
        /// camera's RenderType replacement pass, so only untagged casting submeshes are listed
        /// here.
        /// </summary>
        private static void AddStaticRenderer(Tracked t, Renderer r)
        {
            if ((StaticLayerMask & (1 << r.gameObject.layer)) == 0)
            {
                return;
            }
            r.GetSharedMaterials(Materials);
            for (int i = 0; i < Materials.Count; i++)
            {
                Material m = Materials[i];
                if (m == null || Tagged(m) || !CastsShadow(m))
                {
                    continue;
                }
                t.Explicit.Add(r);
                t.ExplicitSub.Add(i);
            }
        }

        /// <summary>
        /// The result is cached per material. GetTag searches fallback shaders and returns an empty
        /// string when the tag is missing.
        /// </summary>
        private static bool Tagged(Material m)
        {
            bool tagged;
            if (!TagCache.TryGetValue(m, out tagged))
            {
                string type = m.GetTag("RenderType", true, "");
                TagCache[m] = tagged = type == "Opaque" || type == "TransparentCutout";
            }
            return tagged;
        }

        /// <summary>
        /// Particle, trail and line renderers always count as see-through. Any other renderer
        /// counts only when all its materials are non-null and cast no shadow; no materials, or one
        /// null material, gives false.
        /// </summary>
        internal static bool SeeThrough(Renderer r)
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
            {
                return true;
            }
            r.GetSharedMaterials(Materials);
            if (Materials.Count == 0)
            {
                return false;
            }
            foreach (Material m in Materials)
            {
                if (m == null || CastsShadow(m))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A mesh counts as a sheet when its thinnest bound is under 3% of its largest, in mesh
        /// space, so scale is ignored. For 2×2×0.05, 0.05 &lt; 0.06 gives a sheet, while 2×2×0.1
        /// does not.
        /// </summary>
        private static bool Sheet(Renderer r)
        {
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            Mesh mesh = skinned != null ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
            {
                return false;
            }
            bool sheet;
            if (!SheetCache.TryGetValue(mesh, out sheet))
            {
                Vector3 s = mesh.bounds.size;
                SheetCache[mesh] = sheet = Mathf.Min(s.x, Mathf.Min(s.y, s.z)) < 0.03f * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            }
            return sheet;
        }

        // Casting materials sit in the opaque queues, are tagged Opaque or TransparentCutout,
        // or carry an alpha-test property.
        private static bool CastsShadow(Material m)
        {
            bool casts;
            if (!CasterCache.TryGetValue(m, out casts))
            {
                // Cached per material, so a queue change made after the first lookup is not
                // noticed.
                CasterCache[m] = casts = m.renderQueue <= 2500 || Tagged(m) || m.HasProperty("_Cutoff");
            }
            return casts;
        }

        /// <summary>
        /// The prefix check is case-sensitive, so "Rug_x" fails it. "carpet" matches in any case.
        /// </summary>
        private static bool IsRug(string name)
        {
            return name.StartsWith("rug_", StringComparison.Ordinal) || name.IndexOf("carpet", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the nearest LODGroup among the parents, inactive ones included. It returns true
        /// only when the renderer sits in LOD 1 or above and not in LOD 0. A group with fewer than
        /// two levels, or a renderer in no level, gives false.
        /// </summary>
        private static bool FarLod(Renderer r)
        {
            r.GetComponentsInParent(true, s_lodGroups);
            if (s_lodGroups.Count == 0)
            {
                return false;
            }
            LOD[] lods = s_lodGroups[0].GetLODs();
            if (lods.Length < 2)
            {
                return false;
            }
            foreach (Renderer x in lods[0].renderers)
            {
                if (x == r)
                {
                    return false;
                }
            }
            for (int i = 1; i < lods.Length; i++)
            {
                foreach (Renderer x in lods[i].renderers)
                {
                    if (x == r)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for a non-item light that originally cast shadows or had the shadow LOD flag set.
        /// </summary>
        private static bool OwnShades(Tracked t)
        {
            return !t.Item && (t.OriginalShadowLod || t.OriginalShadows != LightShadows.None);
        }

        /// <summary>
        /// Chooses the object treated as the light's own fixture: the whole root for tiny lights,
        /// otherwise the nearest Piece, otherwise the root for items, and otherwise null.
        /// </summary>
        private static Component OwnPart(Tracked t)
        {
            if (t.Tiny)
            {
                return t.Light.transform.root;
            }
            Piece piece = t.Light.GetComponentInParent<Piece>();
            if (piece != null)
            {
                return piece;
            }
            return t.Item ? t.Light.transform.root : null;
        }

        /// <summary>
        /// Lights with their own shadows use their original near plane, floored at 0.05: 0.2 stays
        /// 0.2, and 0.01 becomes 0.05.
        /// </summary>
        private static float NearPlane(Tracked t)
        {
            if (!OwnShades(t))
            {
                return 0.05f;
            }
            return Mathf.Max(0.05f, t.OriginalShadowNearPlane);
        }

        /// <summary>
        /// Works like CollectStaticHits but is limited to static layers, ignores triggers and is
        /// capped at 4096 entries.
        /// </summary>
        private static int CollectProxyHits(Vector3 center, float near)
        {
            for (; ; )
            {
                int n = Physics.OverlapSphereNonAlloc(center, near, ProxyHits, StaticLayerMask, QueryTriggerInteraction.Ignore);
                if (n < ProxyHits.Length)
                {
                    return n;
                }
                if (ProxyHits.Length >= 4096)
                {
                    if (OverflowReports++ < 8)
                    {
                        Plugin.Log.LogWarning("[near-proxies] collider limit 4096 reached.");
                    }
                    return n;
                }
                System.Array.Resize(ref ProxyHits, ProxyHits.Length * 2);
                if (OverflowReports++ < 8)
                {
                    Plugin.Note("[near-proxies] expanded collider buffer to " + ProxyHits.Length);
                }
            }
        }

        /// <summary>
        /// A box collider becomes the unit cube mesh, scaled by its size and offset by its centre
        /// in the collider's space. A mesh collider uses its own mesh, and other collider types add
        /// nothing. The cube mesh is taken once from a temporary primitive whose GameObject is then
        /// destroyed.
        /// </summary>
        private static void AddProxy(Tracked t, Collider c)
        {
            if (_cube == null)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cube = p.GetComponent<MeshFilter>().sharedMesh;
                Destroy(p);
            }
            BoxCollider b = c as BoxCollider;
            if (b != null)
            {
                t.ProxyMeshes.Add(_cube);
                t.ProxyMatrices.Add(b.transform.localToWorldMatrix * Matrix4x4.TRS(b.center, Quaternion.identity, b.size));
                return;
            }
            MeshCollider m = c as MeshCollider;
            if (m != null && m.sharedMesh != null)
            {
                t.ProxyMeshes.Add(m.sharedMesh);
                t.ProxyMatrices.Add(m.transform.localToWorldMatrix);
            }
        }

        /// <summary>
        /// Workbench and stonecutter pieces count only when none of their children has a Door.
        /// </summary>
        private static bool Structural(Piece p)
        {
            return p != null && (p.m_category == Piece.PieceCategory.BuildingWorkbench || p.m_category == Piece.PieceCategory.BuildingStonecutter) && p.GetComponentInChildren<Door>() == null;
        }

        /// <summary>
        /// Box colliders are stored with a null mesh, which FindProxies later swaps for the cube.
        /// Returns true when at least one entry was added.
        /// </summary>
        private static bool AddStructural(Tracked t, Transform root)
        {
            root.GetComponentsInChildren(false, PieceColliders);
            int before = t.StructMeshes.Count;
            foreach (Collider c in PieceColliders)
            {
                if (c.isTrigger || !c.enabled)
                {
                    continue;
                }
                BoxCollider b = c as BoxCollider;
                if (b != null)
                {
                    t.StructMeshes.Add(null);
                    t.StructMatrices.Add(b.transform.localToWorldMatrix * Matrix4x4.TRS(b.center, Quaternion.identity, b.size));
                    continue;
                }
                MeshCollider m = c as MeshCollider;
                if (m != null && m.sharedMesh != null)
                {
                    t.StructMeshes.Add(m.sharedMesh);
                    t.StructMatrices.Add(m.transform.localToWorldMatrix);
                }
            }
            return t.StructMeshes.Count > before;
        }

        /// <summary>
        /// Near proxies are gathered only when the near plane is above 0.06, that is, raised above
        /// the 0.05 default, using the near plane as the sphere radius. They come first in the
        /// lists, NearProxies marks where they end, and structural entries follow.
        /// </summary>
        private static void FindProxies(Tracked t)
        {
            t.ProxyMeshes.Clear();
            t.ProxyMatrices.Clear();
            Component ownPart = OwnPart(t);
            float near = NearPlane(t);
            if (_cube == null)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cube = p.GetComponent<MeshFilter>().sharedMesh;
                Destroy(p);
            }
            // Without an own part, the light's root is used for the exclusion test.
            Transform own = ownPart != null ? ownPart.transform : t.Light.transform.root;
            int nearCount = near > 0.06f ? CollectProxyHits(t.Center, near) : 0;
            for (int i = 0; i < nearCount; i++)
            {
                Collider c = ProxyHits[i];
                // Skip colliders that contain the light's centre.
                if (c == null || c.transform.IsChildOf(own) || c.GetComponentInParent<Door>() != null || ((c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider m && m.convex)) && (c.ClosestPoint(t.Center) - t.Center).sqrMagnitude < 1e-6f))
                {
                    continue;
                }
                AddProxy(t, c);
            }
            t.NearProxies = t.ProxyMeshes.Count;
            for (int i = 0; i < t.StructMeshes.Count; i++)
            {
                t.ProxyMeshes.Add(t.StructMeshes[i] != null ? t.StructMeshes[i] : _cube);
                t.ProxyMatrices.Add(t.StructMatrices[i]);
            }
        }

        /// <summary>
        /// The LOD base range is used when positive, otherwise Light.range. A missing tracker or
        /// light gives 0.
        /// </summary>
        private static float Range(Tracked t)
        {
            if (t == null || t.Light == null)
            {
                return 0f;
            }
            float range = t.Lod != null ? BaseRange(t.Lod) : 0f;
            return range > 0f ? range : t.Light.range;
        }

        /// <summary>
        /// An unparented light uses its world position. Otherwise the base local position is
        /// transformed through the parent.
        /// </summary>
        private static Vector3 RestingPosition(Light light)
        {
            if (light.transform.parent == null)
            {
                return light.transform.position;
            }
            return light.transform.parent.TransformPoint(BasePosition(light));
        }

        private static Vector3 BasePosition(Light light)
        {
            // When a LightFlicker is present, FlickerBase supplies the local position instead of
            // the current localPosition.
            LightFlicker flicker = light.GetComponent<LightFlicker>();
            return flicker != null ? (Vector3)FlickerBase(flicker) : light.transform.localPosition;
        }

        /// <summary>
        /// Halves the resolution for each tier, floored at 1: 1024 at tier 2 gives 256, and at tier
        /// 12 it gives 1.
        /// </summary>
        private int TierRes(int tier)
        {
            return Mathf.Max(1, _resolution >> tier);
        }

        private long CubeBytes(int tier)
        {
            long s = TierRes(tier);
            // Six faces times side squared times 2 bytes: a 1024 tier-0 cube gives 12,582,912.
            return 6L * s * s * 2L;
        }
    }
}
