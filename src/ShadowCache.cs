/*
 * Caches point-light shadow cubes and the moving machines that cast into them. KeepMap moves a
 * released slot's cube into a kept list, and ReuseKept hands it back only if the light rests where
 * it did with the same range and no change noted since reaches it. Terrain edits are noted in a
 * ring of changes and dirty the slots they touch after a settle delay. Machines are registered
 * with their shadow-casting renderers, and each frame AddMachineGroups adds either a cached rest
 * group or a per-frame group for each one. For a spinning or animated machine, a pair per light
 * counts caster pixels in a GPU buffer that is read back asynchronously. A pair is judged hidden
 * from that light only after a full turn passes with nothing seen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Seconds a cached zone readiness answer is reused, and also how long a waiting light
        /// holds off before asking again.
        /// </summary>
        private const float AreaRecheck = 0.25f;
        /// <summary>
        /// A light waiting on its area longer than this many seconds renders anyway, so a zone that
        /// never finishes cannot block it forever.
        /// </summary>
        private const float AreaGiveUp = 15f;

        /// <summary>
        /// Total changes ever noted. The low bits index the s_changes ring through Length - 1, so
        /// the ring length must be a power of two for the wrap to work.
        /// </summary>
        private static int s_changeCount;

        /// <summary>
        /// Seconds a terrain-dirtied map waits before it becomes due, measured from the edit.
        /// </summary>
        private const float TerrainSettle = 0.5f;
        /// <summary>
        /// Grace after a machine stops before its rest pose may be cached.
        /// </summary>
        private const float MachineSettle = 2.5f;

        /// <summary>
        /// Capacity of the seen buffer, one uint per pair. s_pairNext hands out indexes that were
        /// never used, and freed ones come back through s_pairFree.
        /// </summary>
        private const int MaxPairs = 1024;
        private static int s_pairNext;
        private static ComputeBuffer s_seenBuf;
        /// <summary>
        /// Set while a seen-buffer readback is in flight, so only one request is ever outstanding.
        /// </summary>
        private static bool s_seenPending;

        internal static Shader FrontBackShader;
        private Material _frontBackMat;

        private const float WallDepth = 0.4f;
        private RenderTexture _movRipple;

        private Matrix4x4 _receiverVP;
        private Matrix4x4 _receiverInverse;
        private Vector3 _receiverEye;
        private bool _receiverValid;
        internal static ShadowCache Instance;

        internal static Shader DistanceShader;
        private const int NearMax = 32;
        private const int FarMax = 64;
        private const int MaxSlots = NearMax + FarMax;
        private const float SettleSeconds = 0.15f;
        private const float UrgentMargin = 12f;
        private const float MovedDistance = 0.25f;
        private const int LoadingFacesPerFrame = 6;
        private const float KeepMargin = 15f;
        private const float SwapMargin = 10f;
        private const float NearSwapMargin = 2.5f;

        private RenderTexture _dynMaps, _farDynMaps;

        private const int NativeDepthBits = 16;
        private int _dynNearCapacity, _dynFarCapacity;
        private bool _dynPhysicalDirty;

        private static Vector3 s_sortCam;
        private static Tracked[] s_sortSlots;

        private bool _active;
        private Material _combine;
        private const float ClothPush = 0.15f;
        private static MaterialPropertyBlock _proxyProps, _structProps;

        internal static Shader CombineShader;
        internal static Shader NativeCopyShader;
        private CommandBuffer _nativeCopyCb;
        private RenderTexture _nativeMovingNear, _nativeMovingFar, _nativeMovingFlat;
        private Material _nativeMovingCopyMat;
        private bool _nativeMovingFailed;
        private static bool? _supportsShadowmap;
        private bool _hasUploadedDynActive, _hasUploadedNativeMovingActive;
        private bool _hasUploadedNativeMovingRanges, _hasUploadedDynFaceMask;
        private int _resolution;
        private bool _rendering;
        private int _ultra, _near;
        private const float VramShare = 0.2f;

        private long _heldFixed;
        private int _fitRes, _fitSlots, _fitNearMoving, _fitFarMoving;
        private long _fitBudget;
        private RenderTexture _movScratch;
        private int _movRes;
        private static bool s_unsupportedLogged;

        private const int SearchHits = 4096;
        private static int s_searchFlightCount;
        private static Unity.Collections.NativeArray<OverlapSphereCommand> s_searchCmds;
        private static Unity.Collections.NativeArray<ColliderHit> s_searchHits;
        private static Unity.Jobs.JobHandle s_searchJob;
        private static bool s_searchPending;
        private static long s_prepUntil;
        private const float SettleChecks = 5f;

        private const float PlacementSeconds = 3f;

        private static int s_interaction;

        private static bool s_removing;
        private static Vector3 s_lastChange;

        private static bool s_strongestPending;
        private static int s_removedFrame;
        private static bool s_strongestThisFrame;
        private static Tracked s_strongest;

        private const float SwingSeconds = 0.4f;
        private const float ItemRadius = 0.8f;

        private static ChangeKind s_change;
        private static Transform s_changeRoot;

        private static Bounds s_changeBounds;

        internal const int ScratchCubes = 4;
        private int _slotUsed;

        private static int s_entryCount, s_sortedCount;
        private static ComputeBuffer s_entryBuf;
        private const int VolatileBit = 64;

        /// <summary>
        /// Each kind is a distinct bit, so kinds can be OR-ed into masks.
        /// </summary>
        internal const int KindCharacter = 1, KindSwing = 2, KindMachine = 4,
            KindDrop = 8, KindGhost = 16, KindStand = 32;

        private static int _groupCount;

        private static bool _benchSampling;
        private static long _benchGatherTicks;
        private static long _benchHashTicks;
        private static int _benchSamples, _benchGroups, _benchCandidates;
        private static int _benchFaces, _benchCharacterFaces, _benchSwingFaces;
        private static int _benchMachineFaces, _benchDropFaces, _benchGhostFaces, _benchStandFaces;
        private static int _benchChangedHashFaces, _benchNewFaces;
        private static int _benchMovingLightFaces, _benchPickupFaces;
        private static long _benchCpuTicks;
        private static int _benchCoarseExtraFaceLinks, _benchPreciseAddedFaceLinks;
        private static int _benchPartialFaces, _benchFullFaces;
        private static int _benchDraws;
        internal static double LastCpuMs;

        private const int MovingGridWidth = 16;
        private const float MovingGridSize = 24f;
        /// <summary>
        /// Half the grid's world width: 16 cells of 24 units give 384, so 192.
        /// </summary>
        private const float MovingGridHalf = MovingGridWidth * MovingGridSize * .5f;
        private static float MovingGridX, MovingGridZ, MovingGridMaxRadius;
        private static float _firstSettleQueued = -1f, _lastSettleQueued = -1f;

        private CommandBuffer _frameCb;   // one cb for the frame's global state
        private bool _framePending;
        private bool _benchmarkSkipMovingGpu;

        private Material _distMaterial;

        internal static Shader LitParticlesShader;
        private static Shader s_gameLitParticles;
        private ComputeBuffer _lPosBuf, _lColorBuf;
        private bool _lBound;
        private const float FacingValue = 0.5f;

        private int _wakeAtFrame;
        private static bool _renderingNow;

        private const float FillSeconds = 8f;
        private const int FillFacesPerFrame = 1;
        private const int LesserEvery = 3;
        private static bool _finishNow;
        private static bool _finishWhileScreen;
        private static bool _teleporting;
        private static bool _reassignSoon;
        private static int s_facesThisFrame;
        private CommandBuffer _faceCb;

        private static int OverflowReports;
        internal static int StaticLayerMask;
        private static Mesh _cube;

        private bool _batchingReassign;

        private const float OffscreenWeight = 3f;
        private const float ScreenWeight = 4f;
        private const float TinyRank = 1000f;
        private const float ItemSettle = 0.3f;

        private const float TurnDot = 0.9f;
        private Vector3 _lastForward;
        private float _nextTurnReassign;
        private Vector3 _lastReassignEye;
        private const float MovedReassign = 2f;
        private const int MaxPromotions = 3;
        private const float NearPromotionStableSeconds = 1.25f;

        internal static Shader TiledShader;
        internal static ComputeShader TiledCompute;

        private const int TileSize = 16;
        private const int PerTile = 64;
        private const int MaxTiled = 256;

        private const int LutSize = 256;

        private ComputeBuffer _tPosBuf;
        private ComputeBuffer _tColorBuf;
        private ComputeBuffer _tRectBuf;
        private ComputeBuffer _tTileBuf;
        private ComputeBuffer _tCapture;
        private ComputeBuffer _tDummy;
        private Material _tMat;
        private CommandBuffer _tCb;
        private CommandBuffer _tCaptureOn, _tCaptureOff;
        private Camera _tCam;
        private Camera _capCam;
        private Texture2D _tLut;
        private bool _tHaveLut;
        private bool _tReading;
        private bool _tAddedDepth;
        private const string CaptureKeyword = "WIRE_CAPTURE";

        internal static Shader LightingShader;

        private bool _tChecked;
        private float _tNextRead;

        private int _tTilesX, _tTilesY;
        private int _tCount;

        internal const int TierCount = 4;

        private bool _tiered;
        private long _poolBudget;
        private bool _tiersFailed;

        /// <summary>
        /// The one-pass path needs a supported front/back shader and a combine shader with at least
        /// six passes.
        /// </summary>
        private static bool OnePass => FrontBackShader != null && FrontBackShader.isSupported
            && CombineShader != null && CombineShader.passCount >= 6;

        /// <summary>
        /// Returns true outright when the scene or zone system is missing, so nothing blocks
        /// outside a loaded world. A zone's answer is reused for AreaRecheck seconds, so a zone
        /// checked at 10.0 is reused at 10.2 and checked again at 10.3. The cache is wiped whole
        /// once it holds more than 256 zones.
        /// </summary>
        private static bool AreaLoaded(Vector3 p)
        {
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return true;
            Vector2s z = ZoneSystem.GetZone(p);
            float now = Time.time;
            if (Areas.TryGetValue(z, out AreaState s) && now - s.At < AreaRecheck)
                return s.Ready;
            if (Areas.Count > 256) Areas.Clear();
            bool ready = AreaReady(z);
            Areas[z] = new AreaState { Ready = ready, At = now };
            return ready;
        }

        /// <summary>
        /// A loaded zone counts as ready only when every recorded object in it with a valid prefab
        /// already has a live instance. The shared AreaObjects list is cleared both before and
        /// after the scan, so no entries leak between calls.
        /// </summary>
        private static bool AreaReady(Vector2s zone)
        {
            ZNetScene scene = ZNetScene.instance;
            if (ZDOMan.instance == null) return true;
            if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;

            AreaObjects.Clear();
            ZDOMan.instance.FindSectorObjects(zone,
                new SimulationDistance(1, 0, false),
                AreaObjects);
            bool ready = true;
            foreach (ZDO z in AreaObjects)
            {
                if (PrefabValid(scene, z) && scene.FindInstance(z) == null)
                {
                    ready = false;
                    break;
                }
            }
            AreaObjects.Clear();
            return ready;
        }

        /// <summary>
        /// WaitSince is -1 while a light is not waiting. Suppose the area is first unready at 20.0:
        /// the call returns false with WaitUntil at 20.25, and again on each retry, until 35.0,
        /// when AreaGiveUp lets it render. Any ready answer resets the wait.
        /// </summary>
        private static bool ReadyToRender(Tracked t)
        {
            if (t.Light == null) return true;
            if (AreaLoaded(t.Light.transform.position))
            { t.WaitSince = -1f; return true; }
            if (t.WaitSince < 0f) t.WaitSince = Time.time;
            if (Time.time - t.WaitSince >= AreaGiveUp)
            { t.WaitSince = -1f; return true; }
            // a settled light has no other schedule to lean on - the area
            // can finish arriving without it moving, so ask again later
            t.WaitUntil = Time.time + AreaRecheck;
            return false;
        }

        /// <summary>
        /// Once more changes arrive than the ring holds, the oldest entries are overwritten.
        /// ReuseKept detects that case by comparing counts against the ring length.
        /// </summary>
        private static void NoteChange(Vector3 center, float radius)
        {
            s_changes[unchecked(s_changeCount & (s_changes.Length - 1))] =
                new Change { Center = center, Radius = radius };
            s_changeCount++;
        }

        /// <summary>
        /// A map is kept only for a ready, clean, unstaged, non-tiny, non-movable light without
        /// door faces that still owns its entry in ByLight. Any older kept cube for the light is
        /// freed first. The slot's tier and cube are then set to -1, so the cube belongs to the
        /// kept entry alone. KeptChange records the change count so later edits can be checked
        /// against it.
        /// </summary>
        private bool KeepMap(Tracked t)
        {
            int slot = t.Slot;
            if (slot < 0 || slot >= MaxSlots || _mapTier[slot] < 0f
                || t.Light == null || !t.Ready || t.Dirty || t.Staged
                || t.DoorFaces != 0 || t.Tiny || Movable(t)
                || !ByLight.TryGetValue(t.Light, out Tracked owner) || owner != t)
                return false;
            DropKept(t);
            t.KeptTier = (int)_mapTier[slot];
            t.KeptCube = (int)_mapCube[slot];
            t.KeptChange = s_changeCount;
            _mapTier[slot] = _mapCube[slot] = -1f;
            _kept.Add(t);
            return true;
        }

        /// <summary>
        /// Reuse needs three things: no ring overwrite since the map was kept, an unchanged resting
        /// position, and the same range (at least 1) within .01. Every change since then is then
        /// tested for sphere overlap. With range 10, a change of radius 3 at distance 12 gives a
        /// reach of 13, and 144 &lt;= 169, so the kept cube is freed and the call returns false.
        /// </summary>
        private bool ReuseKept(Tracked t, int slot)
        {
            if (t.KeptCube < 0) return false;
            float range = Range(t);
            bool exact = s_changeCount - t.KeptChange <= s_changes.Length
                && t.Light != null && RestingPosition(t.Light).Equals(t.CacheCenter)
                && Mathf.Abs(Mathf.Max(1f, range) - t.NativeCacheRange) < .01f;
            for (int i = t.KeptChange; exact && i < s_changeCount; i++)
            {
                Change c = s_changes[i & (s_changes.Length - 1)];
                float reach = range + c.Radius;
                if ((c.Center - t.CacheCenter).sqrMagnitude <= reach * reach) exact = false;
            }
            if (!exact) { DropKept(t); return false; }
            t.Center = t.CacheCenter;
            _mapTier[slot] = t.KeptTier;
            _mapCube[slot] = t.KeptCube;
            t.KeptTier = t.KeptCube = -1;
            _kept.Remove(t);
            return true;
        }

        /// <summary>
        /// Returns the kept cube to the pool. Calling it with null or with nothing kept is a no-op.
        /// </summary>
        private void DropKept(Tracked t)
        {
            if (t == null || t.KeptCube < 0) return;
            FreeCube(t.KeptTier, t.KeptCube);
            t.KeptTier = t.KeptCube = -1;
            _kept.Remove(t);
        }

        /// <summary>
        /// Frees every kept cube and clears the list, leaving no light with a kept map.
        /// </summary>
        private void DropAllKept()
        {
            foreach (var t in _kept) { FreeCube(t.KeptTier, t.KeptCube); t.KeptTier = t.KeptCube = -1; }
            _kept.Clear();
        }

        /// <summary>
        /// Takes the first kept cube of the tier without freeing it, so ownership passes straight
        /// to the caller and that light loses its kept map. Returns -1 when none match.
        /// </summary>
        private int TakeKeptCube(int tier)
        {
            for (int i = 0; i < _kept.Count; i++)
            {
                Tracked t = _kept[i];
                if (t.KeptTier != tier) continue;
                int c = t.KeptCube;
                t.KeptTier = t.KeptCube = -1;
                _kept.RemoveAt(i);
                return c;
            }
            return -1;
        }

        /// <summary>
        /// Does nothing unless an instance is active. The change is recorded for kept maps first.
        /// Then every slot whose light sphere overlaps the edit sphere has any staged face aborted
        /// and is marked fully dirty, due TerrainSettle seconds from now.
        /// </summary>
        internal static void TerrainChanged(Vector3 pos, float radius)
        {
            ShadowCache c = Instance;
            if (c == null || !c._active) return;
            NoteChange(pos, radius);
            foreach (Tracked t in c._slots)
            {
                if (t == null || t.Light == null) continue;
                float reach = Range(t) + radius;
                if ((t.Center - pos).sqrMagnitude > reach * reach) continue;
                if (t.Face >= 0) { c.AbortStage(t); t.Face = -1; }
                t.Dirty = true;
                t.DirtyAt = Time.time + TerrainSettle;
                t.SizeOnly = false;
            }
            c.WakeRenders();
        }

        /// <summary>
        /// Only smelters named as a refinery or spinning wheel, or with a windmill, are tracked.
        /// Duplicates and forced-disabled init are skipped. Animator transforms and the windmill's
        /// moving parts form the roots to search.
        /// </summary>
        internal static void RegisterMachine(Smelter smelter)
        {
            if (smelter == null || ZNetView.m_forceDisableInit
                || MachineBySmelter.ContainsKey(smelter)) return;

            string name = smelter.name;

            if (name.IndexOf("eitrrefinery", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("spinningwheel", StringComparison.OrdinalIgnoreCase) < 0
                && smelter.m_windmill == null
                && smelter.GetComponent<Windmill>() == null) return;

            var roots = new List<Transform>();
            if (smelter.m_animators != null)
                foreach (Animator a in smelter.m_animators)
                    if (a != null)
                        roots.Add(a.transform);

            var wm = smelter.m_windmill != null ? smelter.m_windmill
                : smelter.GetComponent<Windmill>();
            if (wm != null)
            {
                if (Propeller(wm) != null) roots.Add(Propeller(wm));
                if (Bom(wm) != null) roots.Add(Bom(wm));
                if (GrindstoneField?.GetValue(wm) is Transform gt && gt != null)
                    roots.Add(gt);
            }

            // The spin source is the propeller's rotation when a windmill exists, otherwise the
            // first non-null animator.
            Machine m = AddMachine(smelter, roots, smelter, wm, null);
            if (m != null)
            {
                m.Spin = wm != null ? Propeller(wm) : null;
                if (m.Spin != null)
                    m.LastSpin = m.Spin.rotation;
                else if (smelter.m_animators != null)
                    foreach (Animator a in smelter.m_animators)
                        if (a != null) { m.Anim = a; break; }
            }
        }

        /// <summary>
        /// Duplicates are found by a linear scan of Machines. The body transform is passed as the
        /// turret so that its rotation can be watched.
        /// </summary>
        internal static void RegisterTurret(Turret turret)
        {
            if (turret == null || ZNetView.m_forceDisableInit
                || Machines.Exists(m => m.Owner == turret)) return;

            var roots = new List<Transform>();
            foreach (GameObject g in new[] { turret.m_turretBody, turret.m_turretNeck,
                turret.m_turretBodyArmed, turret.m_turretBodyUnarmed })
                if (g != null) roots.Add(g.transform);
            AddMachine(turret, roots, null, null,
                turret.m_turretBody ? turret.m_turretBody.transform : null);
        }

        /// <summary>
        /// Gathers shadow-casting, non-particle, non-see-through renderers under the roots, each
        /// listed only once. With none, nothing is registered and null is returned. Radius is the
        /// union bounds' extent length plus 0.5, so extents of (1,2,2) give 3.5.
        /// </summary>
        private static Machine AddMachine(Component owner, List<Transform> roots,
            Smelter smelter, Windmill wm, Transform turret)
        {
            var rs = new List<Renderer>();
            foreach (Transform root in roots)
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer)
                        && r.shadowCastingMode != ShadowCastingMode.Off
                        && !SeeThrough(r) && !rs.Contains(r)) rs.Add(r);
            if (rs.Count == 0) return null;

            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) b.Encapsulate(r.bounds);
            var m = new Machine
            {
                Owner = owner, Smelter = smelter, Windmill = wm,
                Turret = turret,
                LastTurn = turret != null ? turret.rotation : Quaternion.identity,
                Renderers = rs.ToArray(), Center = b.center,
                Radius = b.extents.magnitude + .5f,
                StillHash = Quantize(b.center, 100f) * 13 + 7
            };

            // Lookups by owner and smelter and the MachineHidden set are filled here.
            // AddMachineGroups removes them all when the owner dies.
            Timing.Count(Timing.Part.MachineRegistered);
            Machines.Add(m);
            MachineByOwner[owner] = m;
            if (smelter != null) MachineBySmelter[smelter] = m;
            foreach (Renderer r in m.Renderers) MachineHidden.Add(r);
            Notify(ChangeKind.Machine, null, m.Center, owner, default);
            return m;
        }

        /// <summary>
        /// Snapshots each renderer's bounds, radius and submesh count for reuse while the machine
        /// rests. If any renderer has been destroyed, RestGeometry is left null and the caller
        /// falls back to AddGroup.
        /// </summary>
        private static void CacheRestMachineGeometry(Machine m)
        {
            var casters = new Caster[m.Renderers.Length];
            for (int i = 0; i < casters.Length; i++)
            {
                Renderer r = m.Renderers[i];
                if (r == null) { m.RestGeometry = null; return; }
                if (!SubCounts.TryGetValue(r, out int subs))
                {
                    // model data does not change while in the scene. The cap is
                    // only a simple reclaim valve for destroyed placements.
                    if (SubCounts.Count > 8192) SubCounts.Clear();
                    // A skinned renderer uses its shared mesh, others their MeshFilter, and
                    // anything else counts as one submesh.
                    subs = r is SkinnedMeshRenderer smr && smr.sharedMesh != null
                        ? smr.sharedMesh.subMeshCount
                        : r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1;
                    SubCounts[r] = subs;
                }
                Bounds b = r.bounds;
                casters[i] = new Caster
                {
                    Renderer = r, Bounds = b, Radius = b.extents.magnitude, Subs = subs
                };
            }
            m.RestVisibility = DropGeometryVisibility(m.Renderers);
            m.RestGeometry = casters;
        }

        internal static void MachineAnimation(Smelter smelter, bool active)
        {
            if (smelter == null || !MachineBySmelter.TryGetValue(smelter, out Machine m)) return;
            // a grace after a stop: the wheel's clip holds its last angle
            // for a moment, and the rest mesh must not be stamped while
            // it is still turning
            if (m.Active && !active) m.Until = Time.time + MachineSettle;
            // A start discards the rest snapshot, since the pose is about to change.
            if (active && !m.Active) m.RestGeometry = null;
            m.Active = active;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. A machine whose owner is destroyed is
        /// unregistered, and its pairs are marked done with their indexes freed.
        /// </summary>
        private void AddMachineGroups(Vector3 cam, float far)
        {
            for (int i = Machines.Count - 1; i >= 0; i--)
            {
                Machine m = Machines[i];
                if (m.Owner == null)
                {
                    // ReferenceEquals is used because Unity's == reports a destroyed smelter as
                    // null, which would leave its key in the map.
                    if (!ReferenceEquals(m.Smelter, null)) MachineBySmelter.Remove(m.Smelter);
                    foreach (Renderer r in m.Renderers) MachineHidden.Remove(r);
                    MachineByOwner.Remove(m.Owner);
                    if (Pairs.TryGetValue(m, out var ps))
                    {
                        foreach (Pair p in ps.Values) { p.State = 2; s_pairFree.Push(p.Index); }
                        Pairs.Remove(m);
                    }
                    Machines.RemoveAt(i);
                    continue;
                }
                // Machines beyond far plus their own radius from the camera add no group this
                // frame.
                if ((m.Center - cam).sqrMagnitude > (far + m.Radius) * (far + m.Radius)) continue;

                // A turret turning more than 0.05 degrees restarts its settle timer, so it keeps
                // being drawn as moving.
                if (m.Turret != null && Quaternion.Angle(m.Turret.rotation, m.LastTurn) > 0.05f)
                {
                    m.LastTurn = m.Turret.rotation;
                    m.Until = Time.time + ItemSettle;
                }
                // A machine is at rest when it is inactive, its grace has run out and no windmill
                // produces power. XOR-ing in the visibility hash keeps the group hash stable until
                // visibility changes, and a visibility change also rebuilds the snapshot.
                if (!m.Active && Time.time >= m.Until
                    && !(m.Windmill != null && m.Windmill.GetPowerOutput() > 0f))
                {
                    int hash = DropGeometryVisibility(m.Renderers);
                    if (m.RestGeometry == null || m.RestVisibility != hash) CacheRestMachineGeometry(m);
                    int firstRest = _groupCount;
                    if (m.RestGeometry != null)
                        AddCachedCasterGroup(m.Center, m.Radius, m.StillHash ^ m.RestVisibility,
                            m.RestGeometry, KindMachine);
                    else
                        AddGroup(m.Center, m.Radius, m.StillHash ^ hash, false,
                            m.Renderers, false, KindMachine);
                    TagMachine(m, firstRest);
                    continue;
                }

                m.RestGeometry = null;
                // Turns counts whole revolutions. A propeller that turned 36 degrees since last
                // frame adds 0.1. For an animator, the forward change in normalized time is added
                // instead.
                if (m.Spin != null)
                {
                    m.Turns += Quaternion.Angle(m.Spin.rotation, m.LastSpin) / 360f;
                    m.LastSpin = m.Spin.rotation;
                }
                else if (m.Anim != null)
                {
                    float now = m.Anim.GetCurrentAnimatorStateInfo(0).normalizedTime;
                    if (m.LastLoop >= 0f) m.Turns += Mathf.Max(0f, now - m.LastLoop);
                    m.LastLoop = now;
                }

                int firstAbsorber = _groupCount;
                // The frame number as hash makes the moving group differ every frame.
                AddGroup(m.Center, m.Radius, Time.frameCount, false, m.Renderers,
                    false, KindMachine);
                TagMachine(m, firstAbsorber);
            }
        }

        /// <summary>
        /// Tags only a group that was actually added. The map is grown to a power of two at least
        /// the caster count, and each caster in the group points to its machine so that CountIndex
        /// can find the pair.
        /// </summary>
        private static void TagMachine(Machine m, int groupBefore)
        {
            if (_groupCount <= groupBefore) return;
            Group g = Groups[_groupCount - 1];
            g.Owner = m.Owner;
            if (s_casterMachine.Length < Casters.Count)
                Array.Resize(ref s_casterMachine,
                    Mathf.NextPowerOfTwo(Casters.Count));
            for (int k = g.Start; k < g.Start + g.Count; k++) s_casterMachine[k] = m;
        }

        /// <summary>
        /// Only spinning or animated machines take part. When the light's MapStamp changes,
        /// counting restarts: Start is set to the current turns, the GPU counter is zeroed and the
        /// pair is queued. True comes only after a readback sets State 1.
        /// </summary>
        private static bool MachineHiddenFrom(Object owner, Tracked t)
        {
            if (!(owner is Component c) || !MachineByOwner.TryGetValue(c, out Machine m)
                || m.Spin == null && m.Anim == null) return false;
            if (!Pairs.TryGetValue(m, out var per))
                Pairs[m] = per = new Dictionary<Tracked, Pair>();
            if (!per.TryGetValue(t, out Pair p))
            {
                // out of pairs: the spin stays visible rather than
                // getting a shadow the age-out can no longer clear
                if (s_pairFree.Count == 0 && s_pairNext >= MaxPairs) return false;
                per[t] = p = new Pair { Machine = m, Index = s_pairFree.Count > 0
                    ? s_pairFree.Pop() : s_pairNext++, Stamp = int.MinValue };
            }
            if (p.Stamp != t.MapStamp)
            {
                p.Stamp = t.MapStamp;
                p.Start = p.Asked = m.Turns;
                p.State = 0;
                EnsureSeenBuffer();
                s_seenBuf.SetData(s_zero, 0, p.Index, 1);
                if (!s_counting.Contains(p)) s_counting.Add(p);
            }
            return p.State == 1;
        }

        // the pair index to add to a compare result, 0 = caster not counted
        private static int CountIndex(int k, Tracked t)
        {
            // Returns 0 unless a pair for this light is still counting. Adding 1 to the index
            // keeps 0 free to mean not counted.
            Machine m = k < s_casterMachine.Length ? s_casterMachine[k] : null;
            if (m == null || !Pairs.TryGetValue(m, out var per)
                || !per.TryGetValue(t, out Pair p) || p.State != 0) return 0;
            return p.Index + 1;
        }

        /// <summary>
        /// Returns -1 when nothing is counting, so CountEnd leaves the command buffer alone.
        /// Otherwise it binds the seen buffer at write slot 1 and returns 0 as the index currently
        /// set.
        /// </summary>
        private int CountBegin(Tracked t)
        {
            if (s_counting.Count == 0 || s_seenBuf == null) return -1;
            _frameCb.SetRandomWriteTarget(1, s_seenBuf);
            _frameCb.SetGlobalFloat(CountSlotId, t.Slot);
            return 0;
        }

        /// <summary>
        /// Emits a SetGlobalFloat only when the index differs from the last one set, and returns
        /// the new current value.
        /// </summary>
        private int CountFor(int k, Tracked t, int counted)
        {
            int i = CountIndex(k, t);
            if (i != counted) _frameCb.SetGlobalFloat(CountIndexId, i);
            return i;
        }

        /// <summary>
        /// Resets the index to 0 before unbinding, so later draws count nothing.
        /// </summary>
        private void CountEnd(int counted)
        {
            if (counted < 0) return;
            if (counted != 0) _frameCb.SetGlobalFloat(CountIndexId, 0);
            _frameCb.ClearRandomWriteTargets();
        }

        private static void EnsureSeenBuffer()
        {
            if (s_seenBuf == null) s_seenBuf = new ComputeBuffer(MaxPairs, 4);
        }

        /// <summary>
        /// Asked captures each pair's turns before the request, so a result is judged only on turns
        /// completed by then.
        /// </summary>
        private static void SeenRead()
        {
            if (s_counting.Count == 0 || s_seenPending || s_seenBuf == null) return;
            foreach (Pair p in s_counting) p.Asked = p.Machine.Turns;
            s_seenPending = true;
            AsyncGPUReadback.Request(s_seenBuf, SeenBack);
        }

        /// <summary>
        /// A nonzero entry means the machine was seen and the pair is done (State 2). Otherwise,
        /// with Start 3.2 and Asked 4.3, 1.1 turns passed unseen and the pair becomes hidden (State
        /// 1). On an error, every pair keeps counting until the next request.
        /// </summary>
        private static void SeenBack(AsyncGPUReadbackRequest req)
        {
            s_seenPending = false;
            if (req.hasError) return;
            Unity.Collections.NativeArray<uint> seen = req.GetData<uint>(0);
            for (int i = s_counting.Count - 1; i >= 0; i--)
            {
                Pair p = s_counting[i];
                if (p.State != 0) { s_counting.RemoveAt(i); continue; }
                if (seen[p.Index] != 0) p.State = 2;
                else if (p.Asked - p.Start >= 1f) p.State = 1;
                if (p.State != 0) s_counting.RemoveAt(i);
            }
        }

        /// <summary>
        /// Frees the buffer and forgets all pairs, so indexes start again from 0.
        /// </summary>
        private static void SeenRelease()
        {
            s_seenBuf?.Release();
            s_seenBuf = null;
            s_seenPending = false;
            s_counting.Clear();
            Pairs.Clear();
            s_pairFree.Clear();
            s_pairNext = 0;
        }
    }
}
