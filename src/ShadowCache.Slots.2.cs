/*
 * Keeps a fixed array of cube-map shadow slots filled with the best-ranked lights, and builds the
 * GPU textures and cameras those slots render into. EnsureResources sizes every texture from the
 * shadow quality and video memory (through FitToMemory and Need) and rebuilds only when a setting
 * changes. Reassign calls it on each pass, then drops dead lights, hands carried lights to the
 * moving-light path, ranks the rest by Reach and Priority, and fills slots through FindSlot. A
 * large light in a distant slot moves to a near one in two steps: BeginNearPromotion places a
 * candidate copy in the near slot, and CompleteNearPromotion later moves the original into it.
 * OnDestroy gives back every slot, light setting and texture.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro;

/// <summary>
/// Keeps cube-map shadow slots for the lights in the world.
///
/// Each affordable shadow-casting light occupies one cube-map slot. Lights carried
/// by a character never hold a slot; they are handed to the moving-light path.
/// </summary>
internal sealed partial class ShadowCache : MonoBehaviour
{
    /// <summary>
    /// Slots are released and each tracked light is unsuppressed before the GPU textures and
    /// cameras are freed, and Instance is cleared last.
    /// </summary>
    private void OnDestroy()
    {
        _active = false;
        ReleaseAll();
        foreach (var t in Lights) Unsuppress(t);
        ReleaseNativeResources();
        _nativeCopyCb?.Release();
        ReleaseNativeMovingResources();
        ReleaseTiers();
        if (_movScratch != null) _movScratch.Release();
        if (_nativeCopyMat != null) Destroy(_nativeCopyMat);
        if (_maps != null) _maps.Release(); if (_face != null) _face.Release(); if (_farMaps != null) _farMaps.Release(); if (_farFace != null) _farFace.Release(); ReleaseFaces();
        if (_dynMaps != null) _dynMaps.Release(); if (_dynFace != null) _dynFace.Release(); if (_farDynMaps != null) _farDynMaps.Release();
        _frameCb?.Release();
        Stands.Clear(); PendingStands.Clear(); StandVisuals.Clear();
        Drops.Clear(); PendingDrops.Clear(); DropVisuals.Clear(); PlacedDrops.Clear(); LostDrops.Clear();
        if (_camera != null) Destroy(_camera.gameObject);
        if (_dynCamera != null) Destroy(_dynCamera.gameObject);
        Instance = null;
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, so dead characters show up as null keys. They
    /// are collected into a scratch list first because removing from a dictionary while enumerating
    /// it throws.
    /// </summary>
    private void ForgetGoneCharacters()
    {
        if (CharacterRenderers.Count == 0) return;
        GoneCharacterScratch.Clear();
        foreach (var kv in CharacterRenderers)
            if (kv.Key == null) GoneCharacterScratch.Add(kv.Key);
        foreach (var c in GoneCharacterScratch) CharacterRenderers.Remove(c);
    }

    /// <summary>
    /// Estimates the bytes the shadow textures need: per-cube storage for near, distant and moving
    /// maps plus fixed per-resolution terms, with smaller factors in depth-only mode. For example,
    /// res 1024, 12 slots, 8 distant at 256 px and 14 moving, not depth-only, gives about 288 + 12
    /// + 504 + 82 + 5 MB, roughly 891 MB.
    /// </summary>
    private static long Need(int res, int slots, int far, int farRes,
                             int moving, bool nativeOnly)
    {
        long area = (long)res * res, farArea = (long)farRes * farRes;
        return nativeOnly
            ? (long)slots * 6 * area * 2 + far * 6 * farArea * 2 +
              (long)moving * 6 * area * 2 + area * 94 + farArea * 66
            : (long)slots * 6 * area * 4 + far * 6 * farArea * 4 +
              (long)moving * 6 * area * 6 + area * 82 + farArea * 78;
    }

    /// <summary>
    /// Depth-only mode needs no earlier native failure, both shaders, a combine shader with at
    /// least four passes, and shadow-map support.
    /// </summary>
    private bool WantNativeOnly() => !_nativeFailed && !_nativeMovingFailed &&
        NativeCopyShader != null && CombineShader != null && CombineShader.passCount >= 4 && SupportsShadowmap();

    /// <summary>
    /// Each cube takes six array layers, and at least one cube is made even for a count of zero.
    /// The texture is returned whether or not Create succeeded, so callers check IsCreated.
    /// </summary>
    private static RenderTexture CubeArray(int res, int cubes,
                                           RenderTextureFormat format, string name)
    {
        var rt = new RenderTexture(res, res, 0, format)
        { dimension = TextureDimension.CubeArray, volumeDepth = 6 * Mathf.Max(1, cubes), useMipMap = false, filterMode = FilterMode.Point, name = name };
        rt.Create(); return rt;
    }

    /// <summary>
    /// Shrinks the requested resolution and slot count until the estimate fits the video-memory
    /// share. It also stores the near and distant moving-shadow caps in fields that EnsureResources
    /// reads.
    /// </summary>
    private void FitToMemory(ref int res, ref int slots, int far, int farRes, bool nativeOnly)
    {
        int mb = SystemInfo.graphicsMemorySize;
        // The result is cached on a key built from memory size, resolution, slots, distant count
        // and mode, so the loop runs again only when one of them changes. farRes is not in the
        // key. At the call in EnsureResources it is always res / 4.
        int key = ((((((mb * 31) + res) * 31 + slots) * 31 + far) * 2) + (nativeOnly ? 1 : 0));
        if (key != _fitKey)
        {
            _fitKey = key;
            int r = res, s = slots;
            // Near moving shadows start at one per near slot, and distant ones are clamped to
            // 1..8.
            int nearMoving = slots, farMoving = Mathf.Min(8, Mathf.Max(1, far));
            // The megabyte share is shifted left by 20 to give bytes, and the cast to long comes
            // first so the shift cannot overflow an int.
            var budget = (long)(mb * VramShare) << 20;
            // With unknown memory (0) nothing is shrunk. Otherwise the cheapest cuts come first:
            // near moving caps drop by 2 down to 6, distant moving caps drop to 2, slots drop by 4
            // down to 12, the resolution halves down to 512, and slots drop one at a time down to
            // 8. After that the loop stops even if the budget is still exceeded.
            if (mb > 0) while (Need(r, s, far, farRes, nearMoving + farMoving, nativeOnly) > budget)
            {
                if (nearMoving > 6) nearMoving = Mathf.Max(6, nearMoving - 2);
                else if (farMoving > 2) farMoving--;
                else if (s > 12) { s = Mathf.Max(12, s - 4); nearMoving = Mathf.Min(nearMoving, s); }
                else if (r > 512) r /= 2;
                else if (s > 8) { s--; nearMoving = Mathf.Min(nearMoving, s); }
                else break;
            }
            _fitRes = r; _fitSlots = s; _fitNearMoving = nearMoving; _fitFarMoving = farMoving;
            Plugin.Log.LogInfo($"Video memory {mb} MB: shadow maps up to ~{Need(r, s, far, farRes, nearMoving + farMoving, nativeOnly) >> 20} MB ({s} near lights at {r} px, moving shadows for {nearMoving} near and {farMoving} distant lights{(nativeOnly ? ", depth only" : ", depth and colour copies")}).");
        }
        // Always applies the cached fit, even on a key hit.
        res = _fitRes; slots = _fitSlots; _nearMovingCap = _fitNearMoving; _farMovingCap = _fitFarMoving;
    }

    /// <summary>
    /// Returns true at once when the built textures already match the wanted sizes, counts and
    /// modes. Otherwise it releases every slot and rebuilds. It returns false as soon as any
    /// texture fails to create, and Reassign then turns caching off.
    /// </summary>
    private bool EnsureResources()
    {
        // Low shadow quality gives 512 px near maps, and any other setting gives 1024.
        var sq = QualitySettings.shadowResolution == ShadowResolution.Low ? 512 : 1024;
        int res = sq;
        int slots = SlotCount;
        int far = FarCount;
        int ultra = UltraCount;
        // The distant copy keeps whole-scene visibility with a short fixed cost.
        // With a high nearby resolution it should be correspondingly sharper.
        int farRes = sq / 4;
        bool wantNativeOnly = WantNativeOnly();
        bool wantTiered = WantTiered(wantNativeOnly);
        // Distant and ultra slots are passed as one distant count. Only the near resolution and
        // the near slot count are shrunk to fit.
        FitToMemory(ref res, ref slots, far + ultra, farRes, wantNativeOnly);
        int movRes = res;
        // Every size, count and mode that shapes a texture is compared here. A change to any of
        // them forces a full rebuild.
        if (_maps != null && _resolution == res && _farResolution == farRes && _near == slots &&
            _slots.Length == slots + far + ultra && _ultra == ultra && _dynMaps != null &&
            _farDynMaps != null && _movRes == movRes && _builtNativeOnly == wantNativeOnly && _tiered == wantTiered) return true;
        if (_maps != null && _builtNativeOnly != wantNativeOnly)
            Plugin.Log.LogWarning($"Shadow maps: {(wantNativeOnly ? "depth only" : "native depth unavailable, keeping colour copies too")}; rebuilding them.");
        // _movRes is set once every texture below is made, so a failed build is tried again.
        _builtNativeOnly = wantNativeOnly; _movRes = 0;
        int dynFull = wantNativeOnly ? 16 : res;
        int farDynRes = wantNativeOnly ? 16 : farRes;
        ReleaseAll();
        ReleaseNativeResources();
        if (_maps != null) { _maps.Release(); Destroy(_maps); }
        if (_face != null) { _face.Release(); Destroy(_face); }
        if (_farMaps != null) { _farMaps.Release(); Destroy(_farMaps); }
        if (_farFace != null) { _farFace.Release(); Destroy(_farFace); }
        _resolution = res;
        _farResolution = farRes;
        _near = slots;
        _ultra = ultra;
        int totalFar = far + ultra;
        // Near slots are indices [0, slots). The distant and ultra slots follow them in one array.
        _slots = new Tracked[slots + totalFar];
        // Both moving-shadow capacities are at least 1 and never exceed the slots they serve.
        _dynNearCapacity = Mathf.Max(1, Mathf.Min(slots, _nearMovingCap));
        _dynFarCapacity = Mathf.Max(1, Mathf.Min(totalFar, _farMovingCap));
        ResetDynPool();
        _farMaps = new RenderTexture(farDynRes, farDynRes, 0, RenderTextureFormat.RHalf)
        { dimension = TextureDimension.CubeArray, volumeDepth = 6 * (wantNativeOnly ? 1 : Mathf.Max(1, totalFar)), useMipMap = false, filterMode = FilterMode.Point, name = "WireFarShadowMaps" };
        // Each face target is a single cube with a 16-bit depth buffer. The arrays hold no depth
        // and only receive copies.
        _farFace = new RenderTexture(farRes, farRes, 16, RenderTextureFormat.RHalf)
        { dimension = TextureDimension.Cube, useMipMap = false, filterMode = FilterMode.Point, name = "WireFarShadowFace" };
        if (!_farMaps.Create() || !_farFace.Create())
        {
            Plugin.Log.LogError("Couldn't create the distant shadow textures.");
            return false;
        }
        Shader.SetGlobalTexture(FarMapsId, _farMaps);
        Shader.SetGlobalFloat("_WireNearRes", res);
        Shader.SetGlobalFloat("_WireFarRes", farRes);
        Shader.SetGlobalFloat("_WireDynRes", movRes);
        _maps = new RenderTexture(dynFull, dynFull, 0, RenderTextureFormat.RHalf)
        { dimension = TextureDimension.CubeArray, volumeDepth = 6 * (wantNativeOnly ? 1 : slots), useMipMap = false, filterMode = FilterMode.Point, name = "WireShadowMaps" };
        _face = new RenderTexture(res, res, 16, RenderTextureFormat.RHalf)
        { dimension = TextureDimension.Cube, useMipMap = false, filterMode = FilterMode.Point, name = "WireShadowFace" };
        if (!_maps.Create() || !_face.Create())
        {
            Plugin.Log.LogError("Couldn't create the shadow cache textures.");
            return false;
        }
        Shader.SetGlobalTexture(MapsId, _maps);
        ReleaseFaces();
        _faceBack = FaceRT(res, 16, true, "WireShadowFaceBack");
        _farFaceBack = FaceRT(farRes, 16, true, "WireFarShadowFaceBack");
        _flatFront = FaceRT(res, 0, false, "WireShadowFlatFront");
        _flatBack = FaceRT(res, 0, false, "WireShadowFlatBack");
        _farFlatFront = FaceRT(farRes, 0, false, "WireFarShadowFlatFront");
        _farFlatBack = FaceRT(farRes, 0, false, "WireFarShadowFlatBack");
        _stage = StageRT(dynFull, "WireShadowStage");
        _farStage = StageRT(farDynRes, "WireFarShadowStage");
        _tiered = false;
        if (wantTiered)
        {
            // When tiers are wanted, the tier pools get whatever the memory share leaves after the
            // moving maps and the fixed terms. At 1024 px, free = 262,144 and full = 16,384, so 52
            // × (free + full) adds about 13.8 MB. With unknown memory the budget is effectively
            // unlimited, and a negative remainder is clamped to 0.
            long nb = (long)res * res, free = nb / 4, full = nb / 64;
            long moving = Need(res, 0, 0, farRes,
                _fitNearMoving + _fitFarMoving, true) +
                52L * (free + full);
            int mb = SystemInfo.graphicsMemorySize;
            long budget = mb > 0 ? ((long)(mb * VramShare) << 20) - moving : long.MaxValue >> 2;
            _tiered = SetUpTiers(Math.Max(budget, 0));
            if (!_tiered)
            {
                ReleaseTiers();
                // A failed tier setup is recorded in _tiersFailed and falls back to the plain near
                // and distant pools.
                _tiersFailed = true;
                Plugin.Log.LogWarning("Couldn't make the sized shadow map pools; using the near/far ones.");
            }
        }
        else ReleaseTiers();
        ReleaseNativeMovingResources();
        // The moving-shadow textures are remade on every rebuild, because their capacity follows
        // the near and distant counts just computed.
        if (_dynMaps != null) { _dynMaps.Release(); Destroy(_dynMaps); } if (_farDynMaps != null) { _farDynMaps.Release(); Destroy(_farDynMaps); }
        if (_dynFace != null) { _dynFace.Release(); Destroy(_dynFace); _dynFace = null; }
        if (_movScratch != null) { _movScratch.Release(); Destroy(_movScratch); _movScratch = null; }
        // In depth-only mode the moving arrays shrink to a single 16 px cube, and moving depth
        // goes through _movScratch at the full moving resolution instead.
        var dynRes = wantNativeOnly ? 16 : movRes;
        _dynMaps = new RenderTexture(dynRes, dynRes, 0, RenderTextureFormat.RGHalf)
        { dimension = TextureDimension.CubeArray, volumeDepth = 6 * (wantNativeOnly ? 1 : _dynNearCapacity),
          useMipMap = false, filterMode = FilterMode.Point, name = "WireDynShadowMaps" };
        _farDynMaps = new RenderTexture(dynRes, dynRes, 0, RenderTextureFormat.RGHalf)
        { dimension = TextureDimension.CubeArray, volumeDepth = 6 * (wantNativeOnly ? 1 : _dynFarCapacity),
          useMipMap = false, filterMode = FilterMode.Point, name = "WireFarDynShadowMaps" };
        // The distant moving array is created and bound before the near one. A failure of either
        // one leaves _movRes at 0, so the next call rebuilds.
        if (!_farDynMaps.Create())
        {
            Plugin.Log.LogError($"Couldn't create distant moving-shadow maps at {movRes} px.");
            return false;
        }
        Shader.SetGlobalTexture(FarDynMapsId, _farDynMaps);
        if (wantNativeOnly) _movScratch = CubeArray(movRes, 1, RenderTextureFormat.RGHalf, "WireMovingScratch");
        if (!_dynMaps.Create() || (_dynFace != null && !_dynFace.IsCreated()) ||
            (wantNativeOnly && !_movScratch.IsCreated()))
        {
            Plugin.Log.LogError($"Couldn't create moving-shadow maps at {movRes} px.");
            return false;
        }
        Shader.SetGlobalTexture(DynMapsId, _dynMaps);
        _movRes = movRes;
        // Slot contents were all released above, so per-slot moving activity from the old layout
        // is cleared.
        System.Array.Clear(_dynActive, 0, _dynActive.Length);
        System.Array.Clear(_dynFacesLast, 0, _dynFacesLast.Length);

        // The static shadow camera is made once, hidden, kept across scene loads and left disabled
        // so it renders only when called. It draws with the distance replacement shader and clears
        // red to 60000.
        if (_camera == null)
        {
            var go = new GameObject("WireShadowCamera") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _camera = go.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(60000f, 0f, 0f, 0f);
            _camera.renderingPath = RenderingPath.Forward;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;
            _camera.SetReplacementShader(DistanceShader, "RenderType");
            // The command buffer runs after this camera's opaque pass. Its contents are filled
            // elsewhere.
            _staticCb = new CommandBuffer { name = "WireUntaggedCasters" };
            _camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, _staticCb);
        }
        // The layer mask is recomputed on every call and also published in StaticLayerMask.
        _camera.cullingMask = StaticLayerMask = StaticMask();

        // The moving camera copies the static camera's settings but clears both red and green to
        // 60000, to match the two-channel moving arrays.
        if (_dynCamera == null)
        {
            var go = new GameObject("WireDynShadowCamera") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _dynCamera = go.AddComponent<Camera>();
            _dynCamera.CopyFrom(_camera);
            _dynCamera.backgroundColor = new Color(60000f, 60000f, 0f, 0f);
            _dynCamera.enabled = false;
            _dynCamera.SetReplacementShader(DistanceShader, "RenderType");
        }
        _dynCamera.cullingMask = MovingMask();
        return true;
    }

    /// <summary>
    /// A layer name missing from the project gives -1 and is skipped, so the mask holds only the
    /// layers that exist.
    /// </summary>
    private static int MovingMask()
    {
        var layers = new[] { "character", "character_net", "character_ghost", "character_noenv", "item", "ragdoll" };
        var mask = 0;
        foreach (var name in layers) { var l = LayerMask.NameToLayer(name); if (l >= 0) mask |= 1 << l; }
        return mask;
    }

    private static int StaticMask()
    {
        var layers = new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "blocker" };
        var mask = 0;
        foreach (var name in layers) { var l = LayerMask.NameToLayer(name); if (l >= 0) mask |= 1 << l; }
        return mask;
    }

    /// <summary>
    /// Picks which lights own a cache slot. Near lights win slots; distant lights may
    /// take an ultra slot while one is free.
    /// </summary>
    private void Reassign()
    {
        // If the feature is off, the shader is missing or resources can't be built, caching goes
        // inactive and every slot is released.
        if (!Plugin.CachedShadows || !Plugin.UseShader.Value || DistanceShader == null ||
            GameOff || !EnsureResources())
        {
            SetActive(false); ReleaseAll(); return;
        }
        SetActive(true);
        var cam = Utils.GetMainCamera();
        var player = Player.m_localPlayer;
        if (cam == null) return;
        // The batching flag stays set for the whole pass, and UpdateGlobals runs in finally so it
        // pushes globals once, even if an exception is thrown. WakeRenders runs only after a
        // normal exit.
        _batchingReassign = true;
        try
        {
        // Reach is measured from the player, or from the camera when there is none. Priority is
        // measured from the camera.
        var player3 = player != null ? player.transform.position : cam.transform.position;
        var eye = cam.transform.position;
        _lastForward = cam.transform.forward;
        _lastReassignEye = cam.transform.position;
        const float nearReach = 60f;
        var keepDistance = Mathf.Max(nearReach, 150f);
        GeometryUtility.CalculateFrustumPlanes(cam, ReassignFrustum);
        var changed = false;
        // Slots whose Light was destroyed are released before the list is pruned.
        for (var i = 0; i < _slots.Length; i++)
        {
            var tracked = _slots[i];
            if (tracked == null || tracked.Light != null) continue;
            Release(tracked);
            changed = true;
        }
        // RemoveAll always runs. Forget is called when it removed anything or when a slot was
        // released above.
        if (Lights.RemoveAll(t => t.Light == null) > 0 | changed) Forget();
        // The loop walks backwards because RemoveAt shifts the later entries.
        for (var i = Lights.Count - 1; i >= 0; --i)
        {
            var tracked = Lights[i];
            var light = tracked.Light;
            if (light == null) continue;
            // Carried lights never hold a map slot.
            if (light.GetComponentInParent<Character>() != null)
            {
                Release(tracked); Unsuppress(tracked);
                ByLight.Remove(light); Lights.RemoveAt(i);
                MovingLight(light, true, "carried");
                continue;
            }
            var tiny = LooseItemGlow(light);
            if (tracked.Tiny != tiny) tracked.Tiny = tiny;
            // A light placed on a stand has settled; its shadow is cached again.
            if (tracked.Body != null &&
                (light.GetComponentInParent<ItemStand>() != null ||
                 light.GetComponentInParent<ArmorStand>() != null))
            {
                tracked.Body = null;
                if (tracked.Rolling) { tracked.Rolling = false; MovingLight(light, false, "settled"); }
            }
        }
        // Every light is ranked before sorting. WantTier stays 0 unless tiered pools exist.
        foreach (var tracked in Lights)
        {
            if (_active && !tracked.Suppressed) Suppress(tracked);
            tracked.Reach = Reach(tracked, player3);
            tracked.Priority = Priority(tracked, eye);
            tracked.WantTier = _tiered ? WantTier(tracked, cam) : 0;
        }
        // The sort is ascending, so the lowest rank, the most wanted light, is placed first.
        Lights.Sort((a, b) => a.Priority.CompareTo(b.Priority));

        // Free idle moving-shadow slots and drop lights that went out of reach.
        for (var i = 0; i < _slots.Length; i++)
        {
            // A moving-shadow slot is freed only when no frame is pending, a physical slot is
            // mapped, no faces were drawn last frame and activity has run out.
            if (!_framePending && _dynPhysical[i] >= 0 && _dynFacesLast[i] == 0 && _dynActive[i] <= 0f)
                FreeDynSlot(i);
            if (_slots[i] == null) continue;
            // Ultra slots are kept out to 150 plus KeepMargin, and every other slot only out to 60
            // plus KeepMargin.
            if (_slots[i].Reach > (i >= UltraStart ? keepDistance : nearReach) + KeepMargin ||
                BeyondGame(_slots[i], player3, KeepMargin)) Release(_slots[i]);
        }
        // Near slots already holding a promotion candidate count against the limit of three
        // promotions.
        var nearReady = 0;
        for (var i = 0; i < _near; i++)
            if (_slots[i] != null && _slots[i].PromotionFrom != null) nearReady++;
        var farEnd = _slots.Length;
        var ultraStart = UltraStart;
        foreach (var tracked in Lights)
        {
            // While a promotion is pending, the candidate copies the original's rank. The
            // reservation is cancelled if the original now sits in a near slot, became tiny or
            // left near reach.
            if (tracked.PromotionTo != null)
            {
                var reserve = tracked.PromotionTo;
                if (tracked.Slot < _near || tracked.Tiny || tracked.Reach > nearReach)
                {
                    // The visited light left the near set before its candidate
                    // could render. Cancel the reservation.
                    Release(reserve);
                    continue;
                }
                reserve.Priority = tracked.Priority;
                reserve.Reach = tracked.Reach;
                continue;
            }
            if (BeyondGame(tracked, player3, 0f)) continue;
            if (tracked.Reach > nearReach)
            {
                // A distant light may take an ultra slot.
                if (tracked.Slot < 0 && tracked.Reach <= keepDistance && _ultra > 0)
                {
                    var ultraSlot = FindSlot(ultraStart, farEnd, tracked.Priority, true);
                    if (ultraSlot >= 0) Take(tracked, ultraSlot);
                }
                continue;
            }
            var large = !tracked.Tiny;
            int from;
            if (tracked.Slot >= 0)
            {
                // A large light holding a distant slot may move to a near one,
                // at most three at a time.
                if (nearReady >= 3 || tracked.Slot < _near || !large) continue;
                var nearFrom = FindSlot(0, _near, tracked.Priority, true);
                if (nearFrom < 0) continue;
                if (KeepReadyVisibleSlot(tracked))
                {
                    // Keep distant coverage intact until the appended full map has
                    // actually been rendered and its staging pass has completed.
                    BeginNearPromotion(tracked, nearFrom);
                    nearReady++;
                    continue;
                }
                Release(tracked);
                nearReady++;
                from = nearFrom;
            }
            else if (tracked.Tiny) from = Mathf.Max(FindSlot(_near, ultraStart, tracked.Priority, false),
                                               FindSlot(0, _near, tracked.Priority, false));
            else if (large) { from = FindSlot(0, _near, tracked.Priority, true); if (from < 0) from = FindSlot(_near, ultraStart, tracked.Priority, true); }
            else { from = FindSlot(_near, ultraStart, tracked.Priority, true); if (from < 0) from = FindSlot(0, _near, tracked.Priority, false); }
            // A light that still has no slot falls back to an ultra slot.
            if (from < 0 && tracked.Slot < 0 && _ultra > 0)
                from = FindSlot(ultraStart, farEnd, tracked.Priority, true);
            if (from >= 0)
            {
                // A light released this same frame counts toward the near batch.
                var stolen = tracked.ReleasedFrame == Time.frameCount;
                Take(tracked, from);
                if (stolen && from < _near && nearReady < 3) nearReady++;
            }
        }
        // A map is redrawn when the wanted tier is below its pool's tier or at least two above it.
        // For a map in tier 1, WantTier 0 or 3 marks it dirty, and WantTier 1 or 2 keeps it.
        if (_tiered)
        {
            // Re-render ready maps whose pool size no longer suits the light.
            foreach (var t in _slots)
                if (t != null && t.Ready && !t.Dirty && t.Face < 0 && t.PromotionTo == null &&
                    t.PromotionFrom == null && _mapTier[t.Slot] >= 0 && (t.WantTier < (int)_mapTier[t.Slot] || t.WantTier >= (int)_mapTier[t.Slot] + 2))
                { t.Dirty = true; t.DirtyAt = Time.time; }
            SizePoolsForWaiting();
        }
        }
        finally
        {
            _batchingReassign = false;
            UpdateGlobals();
        }
        WakeRenders();
    }

    // A ready slot whose light is close and inside the view is kept.
    private static bool KeepReadyVisibleSlot(Tracked t)
    {
        if (t == null || !t.Ready || t.Light == null || !t.Light.isActiveAndEnabled || t.Reach > 75f) return false;
        float range = Range(t);
        if (range <= 0f) return false;
        return GeometryUtility.TestPlanesAABB(ReassignFrustum,
            new Bounds(t.Light.transform.position, Vector3.one * (range * 2f)));
    }

    // Try to preserve a visited distant light. The pool can still change it
    // while its reserved pass renders; CompleteNearPromotion handles every reject.
    private void BeginNearPromotion(Tracked original, int nearSlot)
    {
        // Does nothing if a promotion is already pending or the near slot is taken. The original
        // keeps its distant slot and map the whole time.
        if (original.PromotionTo != null || _slots[nearSlot] != null) return;
        // The candidate copies the light's cached state and starts dirty so it gets rendered.
        // PromotionFrom and PromotionTo link the pair for the checks below.
        var candidate = new Tracked
        {
            Light = original.Light,
            Lod = original.Lod,
            Slot = nearSlot,
            Reach = original.Reach,
            Priority = original.Priority,
            Tiny = original.Tiny,
            Item = original.Item,
            Stand = original.Stand,
            LitAt = original.LitAt,
            Body = original.Body,
            OriginalShadows = original.OriginalShadows,
            OriginalShadowLod = original.OriginalShadowLod,
            OriginalShadowStrength = original.OriginalShadowStrength,
            OriginalShadowNearPlane = original.OriginalShadowNearPlane,
            Sconce = original.Sconce,
            FakeFlame = original.FakeFlame,
            WantTier = original.WantTier,
            PromotionFrom = original,
            Dirty = true,
            DirtyAt = Time.time
        };
        original.PromotionTo = candidate;
        _slots[nearSlot] = candidate;
        WakeRenders();
    }

    // Replace the distant occupant only after the full candidate is rendered,
    // staged and proven valid.
    private void CompleteNearPromotion(Tracked candidate)
    {
        var original = candidate.PromotionFrom;
        var targetSlot = candidate.Slot;
        // Every link between the pair and both slot indices must still hold. If any check fails,
        // only the candidate is released and the original stays where it was.
        if (original == null || original.Light == null ||
            !ReferenceEquals(original.PromotionTo, candidate) ||
            original.Slot < _near || original.Slot >= _slots.Length ||
            targetSlot < 0 || targetSlot >= _near ||
            !ReferenceEquals(_slots[targetSlot], candidate) ||
            !ReferenceEquals(_slots[original.Slot], original))
        {
            Release(candidate);
            return;
        }
        var old = original.Slot;
        // Pending work on either map carries over, so the moved light is redrawn if either one
        // still had faces or doors outstanding.
        var dirty = original.Dirty || original.Face >= 0 || original.DoorFaces != 0 || candidate.Dirty || candidate.DoorFaces != 0;
        AbortStage(original);
        // The distant slot's per-slot state is zeroed and its map freed before the original takes
        // over the near slot that holds the candidate's rendered map.
        _slots[old] = null;
        _dynActive[old] = 0f;
        _dynFacesLast[old] = 0;
        _nativeMovingActive[old] = 0f;
        _pickupInvalidFaces[old] = 0;
        FreeDynSlot(old);
        _nativeFaceMasks[old] = 0;
        _nativeOwners[old] = null;
        FreeSlotMap(old);
        // Native ownership of the near slot passes from the candidate to the original.
        if (ReferenceEquals(_nativeOwners[targetSlot], candidate)) _nativeOwners[targetSlot] = original;
        _slots[targetSlot] = original;
        original.Slot = targetSlot;
        original.Center = candidate.Center;
        original.RootPos = candidate.RootPos;
        original.RootRot = candidate.RootRot;
        original.NativeCacheRange = candidate.NativeCacheRange;
        original.Ready = true;
        original.Face = -1;
        original.Staged = false;
        original.DoorFaces = 0;
        original.DoorPrepared = false;
        original.Dirty = dirty;
        original.DirtyAt = Time.time;
        original.PromotionTo = null;
        candidate.PromotionFrom = null;
        // The candidate is detached and marked slotless, so nothing refers to it afterwards.
        candidate.Slot = -1;
        UploadDynActive();
        UploadNativeMovingActive();
        UpdateGlobals();
    }

    /// <summary>First free slot in [from, to), else the worst-ranked one that may be evicted.</summary>
    private int FindSlot(int from, int to, float priority, bool evict)
    {
        // Returns the first empty slot at once. Otherwise, with evict set, it picks the occupant
        // with the largest rank above the caller's rank plus a margin, skips slots that
        // KeepReadyVisibleSlot protects, and releases that occupant. For example, a caller at 10
        // in the near range has a threshold of 12.5. Occupants at 11, 13 and 15 end with 15
        // chosen. Without evict, a full range gives -1.
        int worst = -1;
        // The whole near range uses a wider margin.
        var worstPriority = priority + ((from == 0 && to == _near) ? 2.5f : SwapMargin);
        for (var i = from; i < to; i++)
        {
            if (_slots[i] == null) return i;
            if (evict && !KeepReadyVisibleSlot(_slots[i]) && _slots[i].Priority > worstPriority)
            { worst = i; worstPriority = _slots[i].Priority; }
        }
        if (worst >= 0) Release(_slots[worst]);
        return worst;
    }

    /// <summary>
    /// Reach is the distance minus half the light's range. A light 40 m away with range 20 has
    /// reach 30. An inactive light gets MaxValue, which lies beyond every threshold.
    /// </summary>
    private static float Reach(Tracked t, Vector3 at)
    {
        if (t.Light == null || !t.Light.gameObject.activeInHierarchy) return float.MaxValue;
        return Vector3.Distance(t.Light.transform.position, at) - Range(t) * 0.5f;
    }

    /// <summary>
    /// Lower values rank higher. An inactive light gets MaxValue. A large light lit under two
    /// seconds ago gets -1000 and goes ahead of everything.
    /// </summary>
    private static float Priority(Tracked t, Vector3 eye)
    {
        if (t.Light == null || !t.Light.gameObject.activeInHierarchy) return float.MaxValue;
        // Freshly lit: rank it first.
        if (Time.time - t.LitAt < 2f && !t.Tiny) return -1000f;
        var position = t.Light.transform.position;
        var range = Range(t);
        var distance = Vector3.Distance(position, eye);
        // For example, distance 30 and range 10 give front 20 and rank 8.4 + 8.4 = 16.8. Out of
        // view this becomes 16.8 × 3 + 2 = 52.4. In view with intensity 1.5, coverage is 1/3, so
        // the rank becomes 16.8 − 1.33 ≈ 15.47.
        var front = Mathf.Max(0f, distance - range);
        // Rank by distance to the nearest edge of the light's range and to its centre.
        float rank = 0.42f * front + 0.28f * distance;
        // The frustum planes were extracted for the current camera during this
        // Reassign pass; the test is local to each light and allocates nothing.
        if (!GeometryUtility.TestPlanesAABB(ReassignFrustum, new Bounds(position, Vector3.one * (range * 2f))))
        { rank = rank * 3f + 2f; }
        else
        {
            // In view: lights that cover more of the view and are brighter rank higher.
            var coverage = distance <= range ? 1f : Mathf.Clamp01(range / distance);
            var lum = Mathf.Clamp01(t.Light.intensity / 1.5f);
            rank -= 4f * coverage * (0.5f + 0.5f * lum);
        }
        // A tiny decorative light never preempts a large casting source by merely
        // being close to the viewer.
        return t.Tiny ? rank + TinyRank : rank;
    }

    /// <summary>
    /// Does nothing if the light is already suppressed, gone, or while vanilla-shadow benchmarking
    /// is on. ShadowLod returns a ref, so the assignment writes the LOD's shadow flag directly, and
    /// the light's own Unity shadows are switched off.
    /// </summary>
    private static void Suppress(Tracked t)
    {
        if (t.Suppressed || t.Light == null || s_benchVanillaShadows) return;
        t.Suppressed = true;
        if (t.Lod != null) ShadowLod(t.Lod) = false;
        t.Light.shadows = LightShadows.None;
    }
}
