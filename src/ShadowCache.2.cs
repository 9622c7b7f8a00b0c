using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        internal static ShadowCache Instance;
        internal static Shader DistanceShader;

        const int NearMax = 32;
        const int     FarMax = 64;
        const int    MaxSlots = NearMax + FarMax;
        const float SettleSeconds   = 0.15f;
        const float UrgentMargin    = 12f;   // replace now if this much closer
        const float MovedDistance   = 0.25f;
        // Throughput cap for cubes still taking their first render. Without it
        // a busy area renders dozens per frame and the game stutters; capped,
        // they appear within a second anyway.
        const int LoadingFacesPerFrame = 6;
        // Hysteresis against churn at the near boundary.
        const float KeepMargin = 15f;
        const float SwapMargin = 10f;
        const float NearSwapMargin = 2.5f;
        RenderTexture _dynMaps;
        RenderTexture _dynFace;
        Camera _dynCamera;
        RenderTexture _farDynMaps;
        const int InitialMovingCubes = 4;
        const int NativeDepthBits = 16;
        int _dynNearCapacity, _dynFarCapacity;
        bool _dynPhysicalDirty;
        static bool _shrinkPools;
        float _nextIdleCheck;
        int _idleChecks;
        static Vector3 s_sortCam;
        static Tracked[] s_sortSlots;

        RenderTexture _maps, _face;
        RenderTexture _farMaps, _farFace;
        RenderTexture _faceBack, _farFaceBack, _flatFront, _flatBack, _farFlatFront, _farFlatBack;
        RenderTexture _stage, _farStage;
        bool _active;
        Material _combine, _frontMat, _backMat;
        CommandBuffer _staticCb, _combineCb;
        // Push cast along the face normal for the cloth table cloths that
        // overhang their rims, which would show four straight shadow edges.
        const float ClothPush = 0.15f;
        static MaterialPropertyBlock _proxyProps;
        static MaterialPropertyBlock _structProps;
        internal static Shader FrontShader, BackShader, CombineShader, NativeCopyShader;
        RenderTexture _nativeNearMaps, _nativeFarMaps;
        RenderTexture _nativeNearStage, _nativeFarStage;
        RenderTexture _nativeNearFlat, _nativeFarFlat;
        Material _nativeCopyMat;
        CommandBuffer _nativeCopyCb;
        bool _nativeFailed, _nativeReportedReady;
        RenderTexture _nativeMovingNear, _nativeMovingFar;
        RenderTexture _nativeMovingFlat;
        Material _nativeMovingCopyMat;
        bool _nativeMovingFailed;
        static bool? _supportsShadowmap;
        bool _hasUploadedDynActive;
        bool _hasUploadedNativeMovingActive, _hasUploadedNativeMovingRanges;
        bool _hasUploadedNativeStaticActive, _hasUploadedNativeStaticRanges;
        bool _hasUploadedDynFaceMask;
        int _farResolution;
        Camera _camera;
        int _resolution, _ultra, _near;
        bool _rendering;
        static int GameLimit => LightLod.m_shadowLimit;
        static bool GameOff => GameLimit == 0;
        static bool GameLimited => GameLimit > 0;

        const float VanillaShadowDistance = 20f;

        static bool BeyondGame(Tracked t, Vector3 player, float margin)
        {
            // With the game's limit off (0) or not positive, no light counts as beyond the game's
            // range.
            if (!GameLimited || t.Light == null) return false;
            // A light with no LightLod uses the default 20 m. The margin lets callers widen the
            // range so a light near the edge does not flip back and forth.
            float distance = t.Lod != null ? t.Lod.m_shadowDistance : VanillaShadowDistance;
            return Vector3.Distance(t.Light.transform.position, player) >= distance + margin;
        }

        static Vector3 s_budgetCam;
        static Tracked[] s_budgetSlots;

        // Keeps the candidates within the game's own shadow limit, counted in
        // faces, nearest first. A candidate with no faces to draw always passes.
        void HoldToGameBudget(List<int> candidates, int[] draw, Vector3 cam)
        {
            if (!GameLimited || candidates.Count == 0) return;
            // The game's limit counts lights, so it becomes a face budget of six faces per light:
            // a limit of 4 allows 24 faces.
            int limit = GameLimit * 6;
            int used = 0;
            BudgetOrder.Clear();
            BudgetOrder.AddRange(candidates);
            s_budgetCam = cam;
            s_budgetSlots = _slots;
            BudgetOrder.Sort(BudgetNearer);
            candidates.Clear();
            foreach (int d in BudgetOrder)
            {
                int f = 0;
                // Counts the set bits of the face mask by clearing the lowest one each pass: a
                // mask of 0b101011 gives four faces.
                for (int m = draw[d]; m != 0; m &= m - 1) f++;
                // A candidate that would overflow the budget is skipped, but the loop goes on, so
                // a nearer large cube can be dropped while a farther cube with fewer faces still
                // fits.
                if (f <= 0 || used + f <= limit) { used += f; candidates.Add(d); }
            }
        }

        // ===================================================================
        // Machines move only while they work. Each gets one group spanning
        // its animated parts; at rest its geometry is cached and it hashes as
        // still. After work stops it counts as moving for MachineSettle.
        const float MachineSettle = 2.5f;
        internal static void RegisterMachine(Smelter smelter)
        {
            // Each smelter is registered once; repeated calls are ignored.
            if (smelter == null || ZNetView.m_forceDisableInit || MachineBySmelter.ContainsKey(smelter)) return;
            // Only eitr refineries, spinning wheels and smelters with a windmill become machines.
            bool workbench = smelter.name.IndexOf("eitrrefinery", StringComparison.OrdinalIgnoreCase) >= 0 ||
                smelter.name.IndexOf("spinningwheel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                smelter.m_windmill != null || smelter.GetComponent<Windmill>() != null;
            if (!workbench) return;
            var roots = new List<Transform>();
            if (smelter.m_animators != null)
                foreach (var a in smelter.m_animators) if (a != null) roots.Add(a.transform);
            var wm = smelter.m_windmill != null ? smelter.m_windmill : smelter.GetComponent<Windmill>();
            if (wm != null)
            {
                if (Propeller(wm) != null) roots.Add(Propeller(wm));
                if (Bom(wm) != null) roots.Add(Bom(wm));
                if (GrindstoneField?.GetValue(wm) is Transform g && g != null) roots.Add(g);
            }
            AddMachine(smelter, roots, smelter, wm, null);
        }

        // Turrets register their body, neck and armed and unarmed models; a
        // turn of the body counts as movement.
        internal static void RegisterTurret(Turret turret)
        {
            if (turret == null || ZNetView.m_forceDisableInit) return;
            // Turrets have no lookup map, so duplicates are found by scanning the list.
            if (Machines.Exists(m => m.Owner == turret)) return;
            var roots = new List<Transform>();
            foreach (var g in new[] { turret.m_turretBody, turret.m_turretNeck,
                turret.m_turretBodyArmed, turret.m_turretBodyUnarmed })
                if (g != null) roots.Add(g.transform);
            // Only the body's rotation is watched for turning.
            AddMachine(turret, roots, null, null, turret.m_turretBody != null ? turret.m_turretBody.transform : null);
        }

        static void AddMachine(Component owner, List<Transform> roots, Smelter smelter, Windmill wm, Transform turret)
        {
            var renderers = new List<Renderer>();
            foreach (var root in roots)
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && r.shadowCastingMode != ShadowCastingMode.Off &&
                        !SeeThrough(r) && !renderers.Contains(r))
                        renderers.Add(r);
            // With nothing to cast, the machine is not recorded, so a later call may register it
            // again.
            if (renderers.Count == 0) return;
            // The bounds start from the first renderer so the world origin is not included.
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            var machine = new Machine
            {
                Owner = owner, Smelter = smelter, Windmill = wm, Turret = turret,
                LastTurn = turret != null ? turret.rotation : Quaternion.identity,
                Renderers = renderers.ToArray(), Center = b.center,
                Radius = b.extents.magnitude + 0.5f, StillHash = Quantize(b.center, 100f) * 13 + 7,
            };
            Machines.Add(machine);
            if (smelter != null) MachineBySmelter[smelter] = machine;
            foreach (var r in machine.Renderers) MachineHidden.Add(r);
            PieceChanged(machine.Center, owner);
        }

        static void CacheRestMachineGeometry(Machine m)
        {
            var casters = new Caster[m.Renderers.Length];
            for (int k = 0; k < casters.Length; k++)
            {
                var r = m.Renderers[k];
                // A destroyed renderer drops the cache, and the machine falls back to drawing its
                // renderers directly.
                if (r == null) { m.RestGeometry = null; return; }
                if (!SubCounts.TryGetValue(r, out int subs))
                {
                    // The submesh-count cache is cleared once it passes 8192 entries so it cannot
                    // grow without bound.
                    if (SubCounts.Count > 8192) SubCounts.Clear();
                    var smr = r as SkinnedMeshRenderer;
                    subs = smr != null && smr.sharedMesh != null ? smr.sharedMesh.subMeshCount
                        : r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 1;
                    SubCounts[r] = subs;
                }
                var b = r.bounds;
                casters[k] = new Caster { Renderer = r, Bounds = b, Radius = b.extents.magnitude, Subs = subs };
            }
            // The visibility mask is stored with the geometry so a change in visibility rebuilds
            // it.
            m.RestVisibility = DropGeometryVisibility(m.Renderers);
            m.RestGeometry = casters;
        }

        // Called as a smelter starts or stops working; after it stops it
        // counts as moving for MachineSettle seconds.
        internal static void MachineAnimation(Smelter smelter, bool active)
        {
            if (smelter == null || !MachineBySmelter.TryGetValue(smelter, out var m)) return;
            // The settle timer starts only when work goes from active to stopped.
            if (m.Active && !active) m.Until = Time.time + MachineSettle;
            // When work starts, the cached rest geometry no longer matches and is dropped.
            if (active && !m.Active) m.RestGeometry = null;
            m.Active = active;
        }

        void AddMachineGroups(Vector3 cam, float far)
        {
            // The loop runs backwards because it removes entries as it goes.
            for (int i = Machines.Count - 1; i >= 0; i--)
            {
                var m = Machines[i];
                if (m.Owner == null) {
                    // Unity's == null is true for a destroyed smelter, and the removal would then
                    // be skipped. ReferenceEquals still removes the stale key.
                    if (!ReferenceEquals(m.Smelter, null)) MachineBySmelter.Remove(m.Smelter);
                    foreach (var r in m.Renderers) MachineHidden.Remove(r);
                    Machines.RemoveAt(i); continue;
                }
                // Squared distances: a machine is skipped only when its whole radius lies past
                // far.
                if ((m.Center - cam).sqrMagnitude > (far + m.Radius) * (far + m.Radius)) continue;
                // A turn of more than 0.05 degrees keeps the turret moving for ItemSettle, 0.3 s.
                if (m.Turret != null && Quaternion.Angle(m.Turret.rotation, m.LastTurn) > 0.05f)
                { m.LastTurn = m.Turret.rotation; m.Until = Time.time + ItemSettle; }
                // A windmill that is producing power counts as moving even when the smelter is not
                // working.
                if (m.Active || Time.time < m.Until || (m.Windmill != null && m.Windmill.GetPowerOutput() > 0f))
                {
                    m.RestGeometry = null;
                    // Time.frameCount as the hash changes every frame, so a moving machine is
                    // redrawn every frame.
                    AddGroup(m.Center, m.Radius, Time.frameCount, false, m.Renderers, false, KindMachine);
                    continue;
                }
                int mask = DropGeometryVisibility(m.Renderers);
                if (m.RestGeometry == null || m.RestVisibility != mask) CacheRestMachineGeometry(m);
                if (m.RestGeometry != null)
                    AddCachedCasterGroup(m.Center, m.Radius, m.StillHash ^ m.RestVisibility, m.RestGeometry, KindMachine);
                else
                    AddGroup(m.Center, m.Radius, m.StillHash ^ mask, false, m.Renderers, false, KindMachine);
            }
        }

        // Wall-mounted lights, recognised by their piece or root name.
        static bool IsSconce(Light light)
        {
            if (light == null) return false;
            var p = light.GetComponentInParent<Piece>();
            // Matches on the piece name, or on the root name when there is no piece, ignoring
            // case.
            var id = (p != null ? p.name : light.transform.root.name).ToLowerInvariant();
            return id.Contains("sconce") || id.Contains("walltorch") || id.Contains("wall_torch") ||
                   id.Contains("walllantern") || id.Contains("wall_lantern") ||
                   id.Contains("walllight") || id.Contains("wall_light");
        }

        void UploadDynPhysical()
        {
            if (!_dynPhysicalDirty) return;
            _dynPhysicalDirty = false;
            Shader.SetGlobalFloatArray(DynPhysicalId, _dynPhysicalUniform);
        }

        void ResetDynPool()
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                _dynPhysical[i] = -1;
                _dynPhysicalUniform[i] = -1;
            }
            for (int i = 0; i < NearMax; i++) _dynNearOwners[i] = -1;
            for (int i = 0; i < FarMax; i++) _dynFarOwners[i] = -1;
            _dynPhysicalDirty = false;
            Shader.SetGlobalFloatArray(DynPhysicalId, _dynPhysicalUniform);
        }

        void FreeDynSlot(int sl)
        {
            if (sl < 0 || sl >= MaxSlots) return;
            int p = _dynPhysical[sl];
            if (p < 0) return;
            (sl < _near ? _dynNearOwners : _dynFarOwners)[p] = -1;
            _dynPhysical[sl] = -1;
            _dynPhysicalUniform[sl] = -1;
            _dynPhysicalDirty = true;
        }

        bool GrowDynPool(bool near, int required)
        {
            int current = near ? _dynNearCapacity : _dynFarCapacity;
            // Capacity doubles, or jumps straight to what is required if that is larger, then is
            // clamped to the pool's cap. At 4 cubes, needing 5, with a near cap of 32, it grows to
            // 8.
            int max = Mathf.Min(near ? Mathf.Min(_near, _nearMovingCap) : Mathf.Min(Mathf.Max(1, _slots.Length - _near), _farMovingCap), Mathf.Max(required, current * 2));
            // Already at the cap: the caller must cope without a new cube.
            if (max <= current) return false;
            // In the native-only build the sparse arrays are not sized by capacity, so only the
            // counter changes.
            if (_builtNativeOnly) {
                if (near) _dynNearCapacity = max;
                else _dynFarCapacity = max;
                Plugin.Note("[sparse-moving] " + (near ? "near" : "far") + " moving pool grew to " + max + " cubes.");
                return true;
            }
            var oldMaps = near ? _dynMaps : _farDynMaps;
            // A cube array holds six layers per cube.
            var grown = new RenderTexture(oldMaps.width, oldMaps.height, 0, RenderTextureFormat.RGHalf)
            { dimension = TextureDimension.CubeArray, volumeDepth = 6 * max,
              useMipMap = false, filterMode = FilterMode.Point,
              name = near ? "WireDynShadowMapsSparse" : "WireFarDynShadowMapsSparse" };
            if (!grown.Create()) { grown.Release(); Destroy(grown); Plugin.Log.LogWarning("Could not grow sparse moving-shadow pool."); return false; }
            var owners = near ? _dynNearOwners : _dynFarOwners;
            // Physical indices are kept, so owners and _dynPhysical stay valid after the swap.
            // Only cubes that drew faces last frame are copied; the rest render afresh.
            for (int i = 0; i < current; i++)
            {
                int sl = owners[i];
                if (sl < 0 || _dynFacesLast[sl] == 0) continue;
                for (int f = 0; f < 6; f++)
                    Graphics.CopyTexture(oldMaps, i * 6 + f, 0, grown, i * 6 + f, 0);
            }
            if (near) { _dynMaps = grown; _dynNearCapacity = max; Shader.SetGlobalTexture(DynMapsId, grown); }
            else { _farDynMaps = grown; _dynFarCapacity = max; Shader.SetGlobalTexture(FarDynMapsId, grown); }
            // The old array is freed only after the new one is bound globally, so shaders never
            // see a released texture.
            oldMaps.Release();
            Destroy(oldMaps);
            Plugin.Note("[sparse-moving] " + (near ? "near" : "far") + " moving pool grew to " + max + " cubes.");
            return true;
        }

        void ShrinkMovingPools()
        {
            if (_dynMaps == null || _farDynMaps == null) return;
            int initialNear = InitialNear, initialFar = InitialFar;
            if (_dynNearCapacity <= initialNear && _dynFarCapacity <= initialFar) return;
            // The native-only build keeps one-cube textures, while the capacity counters below
            // still go back to their initial sizes.
            int nearCapacity = _builtNativeOnly ? 1 : initialNear;
            int farCapacity = _builtNativeOnly ? 1 : initialFar;
            var nearReplacement = new RenderTexture(_dynMaps.width, _dynMaps.height, 0, RenderTextureFormat.RGHalf)
            { dimension = TextureDimension.CubeArray, volumeDepth = 6 * nearCapacity,
              useMipMap = false, filterMode = FilterMode.Point, name = "WireDynShadowMaps" };
            var farReplacement = new RenderTexture(_farDynMaps.width, _farDynMaps.height, 0, RenderTextureFormat.RGHalf)
            { dimension = TextureDimension.CubeArray, volumeDepth = 6 * farCapacity,
              useMipMap = false, filterMode = FilterMode.Point, name = "WireFarDynShadowMaps" };
            // If either replacement fails, both are discarded and the pools stay as they are.
            if (!nearReplacement.Create() || !farReplacement.Create())
            { nearReplacement.Release(); Destroy(nearReplacement); farReplacement.Release(); Destroy(farReplacement); return; }
            // The pending frame buffer is dropped because the textures it would draw into are
            // about to be destroyed.
            _framePending = false; _frameCb?.Clear();
            int oldNear = _dynNearCapacity, oldFar = _dynFarCapacity;
            // All moving state is cleared so every moving cube re-renders into the new, empty
            // arrays.
            for (int i = 0; i < MaxSlots; i++) { _dynActive[i] = 0; _dynFacesLast[i] = 0; _pickupInvalidFaces[i] = 0; }
            System.Array.Clear(_faceHash, 0, _faceHash.Length);
            ResetDynPool();
            ReleaseNativeMovingResources();
            _dynMaps.Release(); Destroy(_dynMaps);
            _farDynMaps.Release(); Destroy(_farDynMaps);
            _dynMaps = nearReplacement;
            _farDynMaps = farReplacement;
            _dynNearCapacity = initialNear; _dynFarCapacity = initialFar;
            Shader.SetGlobalTexture(DynMapsId, nearReplacement);
            Shader.SetGlobalTexture(FarDynMapsId, farReplacement);
            UploadDynActive();
            Plugin.Note("[sparse-moving] pools shrunk: near " + oldNear + " -> " + initialNear + ", far " + oldFar + " -> " + initialFar + " cubes.");
        }

        /// <summary>
        /// The initial pool is 4 cubes, limited by the pool's caps and never less than 1.
        /// </summary>
        int InitialNear => Mathf.Max(1, Mathf.Min(InitialMovingCubes, Mathf.Min(_near, _nearMovingCap)));
        int InitialFar => Mathf.Max(1, Mathf.Min(InitialMovingCubes, Mathf.Min(Mathf.Max(1, _slots.Length - _near), _farMovingCap)));
        void ShrinkWhenIdle()
        {
            if (Time.time < _nextIdleCheck) return;
            // Idle checks run every SwapMargin seconds, that is 10 s.
            _nextIdleCheck = Time.time + SwapMargin;
            // A pending frame or pools already at their initial size restart the idle count.
            if (_framePending || (_dynNearCapacity <= InitialNear && _dynFarCapacity <= InitialFar)) { _idleChecks = 0; return; }
            int occupied = 0, farOccupied = 0;
            for (int i = 0; i < _dynNearCapacity; i++) if (_dynNearOwners[i] >= 0) occupied++;
            for (int i = 0; i < _dynFarCapacity; i++) if (_dynFarOwners[i] >= 0) farOccupied++;
            if (occupied > InitialNear || farOccupied > InitialFar) { _idleChecks = 0; return; }
            // The pools shrink only after three checks in a row find them idle, about 20 to 30
            // seconds of low use.
            if (++_idleChecks < 3) return;
            _idleChecks = 0; ShrinkMovingPools();
        }

        bool EvictFurther(int sl, Vector3 cam)
        {
            // Cube ownership stays fixed while a frame's commands are still pending.
            if (_framePending) return false;
            var incoming = _slots[sl];
            if (incoming == null) return false;
            float incomingDist = (incoming.Center - cam).sqrMagnitude;
            bool near = sl < _near;
            int[] owners = near ? _dynNearOwners : _dynFarOwners;
            int capacity = near ? _dynNearCapacity : _dynFarCapacity;
            // Squared distances, and 1.5625 is 1.25 squared, so only an occupant more than 25%
            // farther than the incoming light is evicted. An incoming light at 8 m can only push
            // out an occupant beyond 10 m.
            int victim = -1; float victimDist = incomingDist * 1.5625f;
            for (int i = 0; i < capacity; i++)
            {
                int s = owners[i];
                if (s < 0 || s == sl) continue;
                var occupant = _slots[s];
                // An occupant whose slot is empty counts as infinitely far, so it is the first to
                // be evicted.
                float dist = occupant != null ? (occupant.Center - cam).sqrMagnitude : float.MaxValue;
                if (dist > victimDist) { victimDist = dist; victim = s; }
            }
            if (victim < 0) return false;
            _dynFacesLast[victim] = 0;
            _dynActive[victim] = 0;
            _nativeMovingActive[victim] = 0;
            for (int f = 0; f < 6; f++) _faceHash[victim * 6 + f] = 0;
            FreeDynSlot(victim);
            return true;
        }

        float FarMovingCutoff(Vector3 cam)
        {
            int cap = _farMovingCap;
            int count = 0;
            for (int s = _near; s < UltraStart && s < _slots.Length; s++)
            {
                var w = _slots[s];
                if (w == null || !w.Ready || w.Tiny) continue;
                _farMovingDist[count++] = (w.Center - cam).sqrMagnitude;
            }
            // With no more ready, non-tiny far lights than the cap, there is no cutoff. A cap of 0
            // gives -1, which no squared distance is below.
            if (count <= cap) return float.MaxValue;
            if (cap <= 0) return -1f;
            Array.Sort(_farMovingDist, 0, count);
            // This is the squared distance of the cap-th nearest light: with a cap of 3 and
            // distances 4, 9, 16 and 25 it is 16.
            return _farMovingDist[cap - 1];
        }

        void ReserveNewMovingCubes(int requestedNear, int requestedFar)
        {
            if (requestedNear > 0)
            {
                int free = 0;
                for (int i = 0; i < _dynNearCapacity; i++) if (_dynNearOwners[i] < 0) free++;
                // Requests only the shortfall. With 4 cubes, 1 free and 3 wanted it asks for 6,
                // and the doubling in GrowDynPool makes that 8.
                if (requestedNear > free) GrowDynPool(true, _dynNearCapacity + requestedNear - free);
            }
            if (requestedFar > 0)
            {
                int free = 0;
                for (int i = 0; i < _dynFarCapacity; i++) if (_dynFarOwners[i] < 0) free++;
                if (requestedFar > free) GrowDynPool(false, _dynFarCapacity + requestedFar - free);
            }
        }

        bool EnsureDynSlot(int sl)
        {
            if (_dynPhysical[sl] >= 0) return true;
            bool near = sl < _near;
            var owners = near ? _dynNearOwners : _dynFarOwners;
            int capacity = near ? _dynNearCapacity : _dynFarCapacity;
            int free = -1;
            for (int i = 0; i < capacity; i++) if (owners[i] < 0) { free = i; break; }
            if (free < 0)
            {
                if (!GrowDynPool(near, capacity + 1)) return false;
                // Growth keeps the existing indices, so the first new cube sits at the old
                // capacity.
                free = capacity;
            }
            owners[free] = sl;
            _dynPhysical[sl] = free;
            _dynPhysicalUniform[sl] = free;
            _dynPhysicalDirty = true;
            return true;
        }

        void DynTarget(int sl, out RenderTexture maps, out int cube)
        {
            maps = sl < _near ? _dynMaps : _farDynMaps;
            cube = _dynPhysical[sl];
        }

        internal void InvalidateMovingFaces()
        {
            for (int i = 0; i < _faceHash.Length; i++) _faceHash[i] = int.MinValue;
        }

        const float SwingSeconds = 0.4f;
        GameObject _ghost;
        Vector3 _ghostLocalCenter;
        Vector3 _ghostCenter;
        float _ghostRadius;
        int _ghostHash;
        bool _ghostActive;

        const float ItemRadius = 0.8f;
        const float VramShare = 0.2f;
        int _fitRes, _fitSlots, _fitNearMoving, _fitFarMoving;
        bool _builtNativeOnly;
        RenderTexture _movScratch;
        int _movRes;
        bool _batchingReassign;
        const float OffscreenWeight = 3f;
        const float ScreenWeight = 4f;
        const float TierMargin = 4f;
        const float TinyRank = 1000f;
        const float ItemSettle = 0.3f;
        const float TurnDot = 0.9f;
        Vector3 _lastForward;
        float _nextTurnReassign;
        Vector3 _lastReassignEye;
        const float MovedReassign = 2f;
        const int MaxPromotions = 3;
        CommandBuffer _frameCb;
        bool _framePending;
        bool _benchmarkSkipMovingGpu;
        static bool s_benchVanillaShadows;
        Material _distMaterial;
        const int VolatileBit = 64;
        internal const int KindCharacter = 1;
        internal const int KindSwing = 2;
        internal const int KindMachine = 4;
        internal const int KindDrop = 8;
        internal const int KindGhost = 16;
        internal const int KindStand = 32;
        static int _groupCount;
        static bool _benchSampling;
        static long _benchGatherTicks, _benchHashTicks;
        static int _benchSamples, _benchGroups, _benchCandidates, _benchFaces;
        static int _benchCharacterFaces, _benchSwingFaces, _benchMachineFaces, _benchDropFaces, _benchGhostFaces, _benchStandFaces;
        static int _benchChangedHashFaces, _benchNewFaces, _benchMovingLightFaces, _benchPickupFaces;
        static int _benchCoarseExtraFaceLinks, _benchPreciseAddedFaceLinks;
        static int _benchPartialFaces, _benchFullFaces, _benchDraws;
        const int MovingGridWidth = 16;
        const float MovingGridSize = 24f;
        const float MovingGridHalf = 192f;
        static float MovingGridX, MovingGridZ, MovingGridMaxRadius;
        const float DimEdge = 1f;
        const float FillSeconds = 8f;
        const int FillFacesPerFrame = 3;
        static bool _teleporting, _reassignSoon;
        static int OverflowReports;
        internal static int StaticLayerMask;
        static Mesh _cube;
        internal static Shader LightingShader;
        internal const int TierCount = 4;
        bool _tiered;
        long _poolBudget;
        bool _tiersFailed;
    }
}
