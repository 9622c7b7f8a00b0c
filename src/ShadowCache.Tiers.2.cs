using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro;

internal sealed partial class ShadowCache : MonoBehaviour
{
    private readonly float[] _dynActive = new float[MaxSlots];
    private readonly int[] _dynPhysical = new int[MaxSlots];
    private readonly int[] _dynNearOwners = new int[32];
    private readonly int[] _dynFarOwners = new int[64];
    private readonly float[] _dynPhysicalUniform = new float[MaxSlots];
    private readonly List<int> _movingDenied = new(8);
    private readonly float[] _farMovingDist = new float[MaxSlots];
    private readonly int[] _dynFacesLast = new int[MaxSlots];
    private readonly RectInt[] _dynRect = new RectInt[MaxSlots * 6];
    private readonly RectInt[] _nativeMovingTouched = new RectInt[MaxSlots * 6];
    private Tracked[] _slots = new Tracked[0];
    private readonly Vector4[] _slotData = new Vector4[MaxSlots];
    private readonly Tracked[] _stageOwner = new Tracked[2];
    private readonly int[] _nativeFaceMasks = new int[MaxSlots];
    private readonly Tracked[] _nativeOwners = new Tracked[MaxSlots];
    private readonly float[] _nativeActive = new float[MaxSlots];
    private readonly float[] _nativeInvRanges = new float[MaxSlots];
    private readonly float[] _nativeMovingActive = new float[MaxSlots];
    private readonly float[] _nativeMovingInvRanges = new float[MaxSlots];
    private readonly float[] _uploadedDynActive = new float[MaxSlots];
    private readonly float[] _uploadedNativeMovingActive = new float[MaxSlots];
    private readonly float[] _uploadedNativeMovingRanges = new float[MaxSlots];
    private readonly float[] _uploadedNativeStaticActive = new float[MaxSlots];
    private readonly float[] _uploadedNativeStaticRanges = new float[MaxSlots];
    private readonly float[] _dynFaceMask = new float[MaxSlots];
    private readonly float[] _uploadedDynFaceMask = new float[MaxSlots];
    private Renderer[] _ghostRenderers = new Renderer[0];
    private readonly int[] _pickupInvalidFaces = new int[MaxSlots];
    private int _nearMovingCap = 32;
    private int _farMovingCap = 8;
    private int _fitKey = int.MinValue;
    private readonly Vector4[] _lightNow = new Vector4[MaxSlots];
    private readonly int[] _faceLp = new int[MaxSlots * 6];
    private readonly int[] _faceStable = new int[MaxSlots * 6];
    private readonly RectInt[] _dynVolRect = new RectInt[MaxSlots * 6];
    private readonly int[] _faceHash = new int[MaxSlots * 6];
    private readonly List<int>[] _groupsBySlot = new List<int>[MaxSlots];

    // ----- resolution tiers ---------------------------------------------
    // Built only when the lighting shader has the _WireTieredShader property.
    // Tier 0 shares the near textures; a tier at the far resolution shares the
    // far ones.
    private readonly RenderTexture[] _pool = new RenderTexture[4];
    private readonly List<bool>[] _poolUsed = { new(), new(), new(), new() };
    private readonly float[] _mapTier = new float[MaxSlots], _mapCube = new float[MaxSlots];
    private readonly RenderTexture[] _tierFace = new RenderTexture[4],
                                     _tierBack = new RenderTexture[4],
                                     _tierFlatFront = new RenderTexture[4],
                                     _tierFlatBack = new RenderTexture[4];
    private readonly int[] _waiting = new int[4];

    /// <summary>
    /// True when the tiered path can be used: native-only, not failed before, and the
    /// lighting shader carries the tiered property.
    /// </summary>
    private bool WantTiered(bool nativeOnly)
    {
        // FindPropertyIndex returns -1 when the shader lacks the property.
        return nativeOnly && !_tiersFailed && LightingShader != null
            && LightingShader.FindPropertyIndex("_WireTieredShader") >= 0;
    }

    /// <summary>Create the pools; true when they are usable.</summary>
    private bool SetUpTiers(long budget)
    {
        // Releasing first allows setup to run again without leaking earlier pools.
        ReleaseTiers();
        _poolBudget = budget;
        for (int t = 0; t < 4; t++)
        {
            // Tier 0 reuses the near textures instead of allocating copies.
            if (t == 0) { _tierFace[t] = _face; _tierBack[t] = _faceBack; _tierFlatFront[t] = _flatFront; _tierFlatBack[t] = _flatBack; }
            else if (TierRes(t) == _farResolution) { _tierFace[t] = _farFace; _tierBack[t] = _farFaceBack; _tierFlatFront[t] = _farFlatFront; _tierFlatBack[t] = _farFlatBack; }
            else
            {
                int res = TierRes(t);
                _tierFace[t] = new RenderTexture(res, res, 16, RenderTextureFormat.RHalf)
                {
                    dimension = TextureDimension.Cube, useMipMap = false, filterMode = FilterMode.Point, name = "WireTierFace" + t,
                };
                _tierFace[t].Create();
                _tierBack[t] = FaceRT(res, 16, true, "WireTierFaceBack" + t);
                _tierFlatFront[t] = FaceRT(res, 0, false, "WireTierFlatFront" + t);
                _tierFlatBack[t] = FaceRT(res, 0, false, "WireTierFlatBack" + t);
            }
            _poolUsed[t].Clear();
            if (!GrowPool(t, 1, true)) return false;
        }
        // -1 means no map. The tables are floats because they are uploaded with
        // SetGlobalFloatArray.
        for (int s = 0; s < MaxSlots; s++) { _mapTier[s] = -1f; _mapCube[s] = -1f; }
        Shader.SetGlobalVector(TierResId, new Vector4(TierRes(0), TierRes(1), TierRes(2), TierRes(3)));
        Shader.SetGlobalFloat(TieredId, 1f);
        Plugin.Log.LogInfo("Shadow maps sized by screen: " + TierRes(0) + "/" + TierRes(1) + "/" + TierRes(2) + "/" + TierRes(3)
                        + " px, up to " + (_poolBudget >> 20) + " MB for them.");
        return true;
    }

    /// <summary>Destroy the pools and fall back to the single far-sized stores.</summary>
    private void ReleaseTiers()
    {
        for (int t = 0; t < 4; t++)
        {
            if (_pool[t] != null) { _pool[t].Release(); Destroy(_pool[t]); _pool[t] = null; }
            _poolUsed[t].Clear();
            // Tiers that share the near or far stores must not release them. Those textures belong
            // to the single-size path.
            if (_tierFace[t] != null && _tierFace[t] != _face && _tierFace[t] != _farFace)
            {
                _tierFace[t].Release(); _tierBack[t].Release(); _tierFlatFront[t].Release(); _tierFlatBack[t].Release();
                Destroy(_tierFace[t]); Destroy(_tierBack[t]); Destroy(_tierFlatFront[t]); Destroy(_tierFlatBack[t]);
            }
            _tierFace[t] = _tierBack[t] = _tierFlatFront[t] = _tierFlatBack[t] = null;
        }
        for (int s = 0; s < MaxSlots; s++) { _mapTier[s] = -1f; _mapCube[s] = -1f; }
        Shader.SetGlobalFloat(TieredId, 0f);
    }

    private long PoolBytes()
    {
        long b = 0;
        // Counts every allocated cube, free or not, since each one takes memory.
        for (int t = 0; t < 4; t++) b += _poolUsed[t].Count * CubeBytes(t);
        return b;
    }

    /// <summary>Grow one tier's cube array to at least this many cubes; false if the budget
    /// forbids it or the texture cannot be created. Used cubes are copied over, so growing
    /// never orphans a map.</summary>
    private bool GrowPool(int tier, int cubes, bool force = false)
    {
        int have = _poolUsed[tier].Count;
        if (cubes <= have) return true;
        // force skips the budget so that setup always gives each tier a bound texture of at least
        // one cube.
        if (!force && PoolBytes() + (long)(cubes - have) * CubeBytes(tier) > _poolBudget) return false;
        int res = TierRes(tier);
        var np = new RenderTexture(res, res, 16, RenderTextureFormat.Shadowmap)
        {
            dimension = TextureDimension.CubeArray, volumeDepth = 6 * cubes,
            useMipMap = false, filterMode = FilterMode.Bilinear, name = "WireShadowPool" + res,
        };
        if (!np.Create()) { np.Release(); Destroy(np); return false; }
        var old = _pool[tier];
        if (old != null)
        {
            // Only used cubes are copied. Free layers in the new array hold no defined content.
            for (int i = 0; i < have; i++) if (_poolUsed[tier][i])
                for (int f = 0; f < 6; f++)
                    Graphics.CopyTexture(old, i * 6 + f, 0, np, i * 6 + f, 0);
            old.Release();
            Destroy(old);
        }
        _pool[tier] = np;
        while (_poolUsed[tier].Count < cubes) _poolUsed[tier].Add(false);
        // The new array replaces the old one, so the shader binding must be set again.
        Shader.SetGlobalTexture(TierIds[tier], np);
        Plugin.Note("[tiers] " + res + " px pool: " + cubes + " cubes, all pools " + (PoolBytes() >> 20) + " MB");
        return true;
    }

    /// <summary>Per tier: cubes the waiting dirty lights need that are not allocated yet,
    /// grown up front.</summary>
    private void SizePoolsForWaiting()
    {
        Array.Clear(_waiting, 0, 4);
        foreach (var t in _slots)
        {
            if (t == null || t.Light == null) continue;
            if (!t.Dirty || t.RenderCube >= 0) continue;
            // Clamped so that an out-of-range wanted tier still counts toward a real pool.
            _waiting[Mathf.Clamp(t.WantTier, 0, 3)]++;
        }
        for (int tier = 0; tier < 4; tier++)
        {
            if (_waiting[tier] == 0) continue;
            int used = 0;
            foreach (var u in _poolUsed[tier]) if (u) used++;
            // Cubes already allocated but free count toward the total, so a tier grows only when
            // used plus waiting exceeds it.
            int want = used + _waiting[tier];
            // The result is ignored. When the budget refuses, AllocCube falls back to smaller
            // tiers later.
            if (want > _poolUsed[tier].Count) GrowPool(tier, want);
        }
    }

    /// <summary>A free cube in this tier, growing the tier if it must; -1 when even one more cube
    /// would not fit the budget.</summary>
    private int AllocCube(int tier)
    {
        var used = _poolUsed[tier];
        for (int i = 0; i < used.Count; i++) if (!used[i]) { used[i] = true; return i; }
        int have = used.Count;
        // First tries to double the tier (3 cubes become 6, 0 becomes 1), then just one more cube
        // if doubling breaks the budget.
        if (!GrowPool(tier, Mathf.Max(have + 1, have * 2)) && !GrowPool(tier, have + 1)) return -1;
        // Valid index because GrowPool pads the used list with false up to the new count.
        used[have] = true;
        return have;
    }

    private void FreeCube(int tier, int cube)
    {
        // Out-of-range values, including the -1 of an empty map, are ignored.
        if (tier < 0 || tier >= 4 || cube < 0 || cube >= _poolUsed[tier].Count) return;
        _poolUsed[tier][cube] = false;
    }

    /// <summary>The tier wanted now, from the light's projected width on screen now.</summary>
    private int WantTier(Tracked t, Camera cam)
    {
        if (cam == null || t.Light == null) return 0;
        float range = Range(t);
        float d = Vector3.Distance(t.Light.transform.position, cam.transform.position);
        // Inside the range, d - range would be zero or negative and the width would be
        // meaningless.
        if (d <= range) return 0; // camera is in the cube: keep it detailed
        // Projected width in pixels of a sphere of this range seen from distance d. For example,
        // range 2, d 12, a 1080 px tall view and a 60° field of view give 2 * 1080 / (10 * tan
        // 30°), about 374 px.
        float pixels = range * cam.pixelHeight / ((d - range) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
        int tier = 0;
        while (tier < 3 && TierRes(tier + 1) >= pixels) tier++;
        return tier;
    }

    /// <summary>Start a (re)render: the tier wanted, else the next smaller tier with a free
    /// cube. When the wanted tier is full, oversized maps are retagged to re-render.</summary>
    private bool StartTierRender(Tracked t)
    {
        for (int tier = Mathf.Clamp(t.WantTier, 0, 3); tier < 4; tier++)
        {
            int c = AllocCube(tier);
            if (c >= 0) { t.RenderTier = tier; t.RenderCube = c; t.RenderRange = Mathf.Max(1f, Range(t)); return true; }
            // Runs only on the first, wanted tier. Retagged maps are re-rendered later; this call
            // still goes on to smaller tiers.
            if (tier == t.WantTier) ShrinkOversized();
        }
        return false;
    }

    /// <summary>Retag ready maps larger than their wire needs so they re-render; the old
    /// map stays until the replacement is published.</summary>
    private void ShrinkOversized()
    {
        foreach (var t in _slots)
        {
            if (t == null || !t.Ready || t.Dirty || t.Face >= 0 || t.Slot < 0) continue;
            // Here a tier index below the wanted one means a finer map than the light's screen
            // size needs.
            if (_mapTier[t.Slot] >= 0f && (int)_mapTier[t.Slot] < t.WantTier)
            {
                t.Dirty = true;
                t.DirtyAt = Time.time;
            }
        }
    }

    /// <summary>Swap in the cube just rendered as this slot's map, freeing the old one.</summary>
    private void PublishTierMap(Tracked t)
    {
        int s = t.Slot;
        if (s < 0 || t.RenderCube < 0) return;
        // The old cube is freed only now, so the previous map stays readable until the new one
        // replaces it.
        if (_mapTier[s] >= 0f) FreeCube((int)_mapTier[s], (int)_mapCube[s]);
        _mapTier[s] = t.RenderTier;
        _mapCube[s] = t.RenderCube;
        t.NativeCacheRange = t.RenderRange;
        // -1 marks no render in flight, so DropTierRender cannot free this cube a second time.
        t.RenderCube = -1;
    }

    private void DropTierRender(Tracked t)
    {
        if (t.RenderCube >= 0) FreeCube(t.RenderTier, t.RenderCube);
        t.RenderCube = -1;
    }

    /// <summary>Give up a slot's map and its pool cube.</summary>
    private void FreeSlotMap(int sl)
    {
        if (sl < 0 || sl >= MaxSlots) return;
        if (_mapTier[sl] >= 0f) FreeCube((int)_mapTier[sl], (int)_mapCube[sl]);
        _mapTier[sl] = _mapCube[sl] = -1f;
    }

    /// <summary>Convert one face from the tier's flat front/back textures into its layer
    /// of the pool cube.</summary>
    private void TierFace(Tracked t, int face, bool rendering)
    {
        // While rendering, the in-flight cube and tier are written. Otherwise the slot's published
        // map is used.
        int tier = rendering ? t.RenderTier : (int)_mapTier[t.Slot];
        int cube = rendering ? t.RenderCube : (int)_mapCube[t.Slot];
        if (tier < 0 || cube < 0) return;
        if (_combine == null)
            _combine = new Material(CombineShader) { hideFlags = HideFlags.HideAndDontSave };
        _nativeCopyCb ??= new CommandBuffer { name = "Wire's Shadows native depth conversion" };
        _nativeCopyCb.Clear();
        _nativeCopyCb.SetRenderTarget(new RenderTargetIdentifier(_pool[tier], 0, CubemapFace.Unknown, cube * 6 + face));
        // The in-flight range and the cached range can differ, so each conversion uses the one
        // that belongs to its cube.
        _nativeCopyCb.SetGlobalFloat(NativeInvRangeId, 1f / (rendering ? t.RenderRange : t.NativeCacheRange));
        _nativeCopyCb.SetGlobalTexture(FrontId, _tierFlatFront[tier]);
        _nativeCopyCb.SetGlobalTexture(BackId, _tierFlatBack[tier]);
        _nativeCopyCb.DrawProcedural(Matrix4x4.identity, _combine, 3, MeshTopology.Triangles, 3);
        Graphics.ExecuteCommandBuffer(_nativeCopyCb);
    }

    /// <summary>Upload per-slot inverse ranges and the pool tables for the tiered shader.</summary>
    private void UploadTierMaps()
    {
        for (int i = 0; i < MaxSlots; i++)
        {
            Tracked t = i < _slots.Length ? _slots[i] : null;
            bool live = t != null && t.Ready && t.Light != null && _mapTier[i] >= 0f;
            // Every slot's active flag is zero on this path. A slot without a live map is marked
            // by an inverse range of 0.
            _nativeActive[i] = 0f;
            _nativeInvRanges[i] = live ? 1f / t.NativeCacheRange : 0f;
        }
        Shader.SetGlobalFloatArray(MapTierId, _mapTier);
        Shader.SetGlobalFloatArray(MapCubeId, _mapCube);
        Shader.SetGlobalFloatArray(NativeActiveId, _nativeActive);
        Shader.SetGlobalFloatArray(NativeRangesId, _nativeInvRanges);
    }
}
