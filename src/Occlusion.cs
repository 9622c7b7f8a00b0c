/*
 * Hides building pieces that the graphics card finds covered on screen by switching their
 * renderers to shadows-only, and switches them back when an answer can no longer be trusted. Each
 * frame, Frame folds the last readback into renderer state through Apply, then records a command
 * buffer that builds a depth pyramid, runs the Test kernel over every registered piece's box, and
 * requests the result asynchronously. OnRead stores that result for the next Frame to apply.
 * Harmony patches queue new pieces, drop destroyed ones, and call ShowAll when doors move or
 * damage changes a model. ShowAll also discards every answer requested before the reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro;

/// <summary>
/// All state is static and shared by Frame, the readback callback and the patches, so only one
/// camera is served at a time.
/// </summary>
internal static class Occlusion
{
    internal static ComputeShader Compute;
    internal static Shader MaskShader;

    /// <summary>
    /// Tests are recorded only on frames where frameCount is divisible by this value.
    /// </summary>
    private const int TestEvery = 2;

    /// <summary>
    /// One uint per slot, bound to the Test kernel as _State and recreated with the other buffers
    /// whenever the slot capacity grows.
    /// </summary>
    private static ComputeBuffer s_stateBuf;
    private static int s_kClear;
    private static int s_count;
    /// <summary>
    /// Set whenever s_boxes changes, so the next recorded test uploads the boxes first.
    /// </summary>
    private static bool s_boxDirty = false;
    private static bool s_active;
    /// <summary>
    /// Passed to the next recorded test as _Reset and then cleared.
    /// </summary>
    private static bool s_gpuReset = true;

    private static Camera s_cam;
    private static CommandBuffer s_cb;
    private static Material s_mask;
    private static ComputeBuffer s_boxBuf;
    private static ComputeBuffer s_resBuf;

    private static RenderTexture[] s_levels;
    private static RenderTexture s_hiz;
    /// <summary>
    /// s_w and s_h are the quarter-resolution size the targets were built for; s_answerLength
    /// counts the valid words in s_answer.
    /// </summary>
    private static int s_w, s_h, s_kReduce, s_kTest, s_answerLength;

    //one Piece per index, with the same index going into the compute buffer
    private static Slot[] s_slots = new Slot[0];
    /// <summary>
    /// Two entries per slot index, min then max; a w of 1 in the min entry marks a slot with no box
    /// to test.
    /// </summary>
    private static Vector4[] s_boxes = new Vector4[0];
    private static readonly Stack<int> s_free = new();
    private static readonly Dictionary<Piece, int> s_index = new();
    private static readonly List<Piece> s_pending = new();
    private static readonly HashSet<int> s_hidden = new();

    private static readonly Plane[] s_planes = new Plane[6];

    /// <summary>
    /// Ring of 32 requests keyed by frame &amp; 31, so an answer more than 31 frames old finds
    /// another frame's entry and is dropped.
    /// </summary>
    private static readonly Sent[] s_sent = new Sent[32];
    private static uint[] s_answer = new uint[0];
    private static int s_answerFrame = -1;
    private static int s_resetFrame;

    /// <summary>
    /// Camera step lengths over the last 8 frames, newest first.
    /// </summary>
    private static readonly float[] s_moves = new float[8];
    private static Vector3 s_lastCam;
    /// <summary>
    /// The largest lateness in s_lateness, never below 1; it scales the move budget.
    /// </summary>
    private static int s_latency = 3;
    private static readonly int[] s_lateness = new int[32];
    private static int s_latenessAt;

    /// <summary>
    /// Every condition must hold; otherwise Frame tears down whatever Enable set up.
    /// </summary>
    private static bool Wanted => Plugin.OcclusionCulling != null && Plugin.OcclusionCulling.Value
                              && Plugin.UseShader.Value && Compute != null && MaskShader != null
                              && MaskShader.isSupported
                              && SystemInfo.supportsComputeShaders && SystemInfo.supportsAsyncGPUReadback;

    /// <summary>
    /// Apply runs before Record, so hide and show decisions use the answer that arrived before this
    /// frame's new request.
    /// </summary>
    internal static void Frame(Camera cam)
    {
        if (!Wanted)
        {
            if (s_active) Disable();
            return;
        }
        if (!s_active) Enable();
        if (s_cam != cam) Attach(cam);
        if (s_pending.Count > 0) RegisterPending();

        var pos = cam.transform.position;
        for (var i = s_moves.Length - 1; i > 0; i--) s_moves[i] = s_moves[i - 1];
        s_moves[0] = (pos - s_lastCam).magnitude;
        s_lastCam = pos;

        //this frame may be on the screen until the answer to a request made during the next one lands
        var peak = 0f;
        foreach (var m in s_moves) peak = Mathf.Max(peak, m);
        // Worked example: a peak step of 0.5 with latency 3 gives a move budget of 2.0.
        var move = peak * (s_latency + 1);

        //while a door is still moving, answers made meanwhile are thrown away
        if (s_doors.Count > 0)
        {
            for (var i = s_doors.Count - 1; i >= 0; i--)
            {
                var door = s_doors[i];
                var anim = door ? DoorAnimator(door) : null;
                // A door stays listed while its animator is mid-transition or its state has not
                // finished; a destroyed door or a missing animator drops it.
                if (anim != null && (anim.IsInTransition(0) || anim.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)) continue;
                s_doors.RemoveAt(i);
            }
            // Resetting on every frame while a door moves keeps any answer made during the swing
            // from hiding anything.
            if (s_doors.Count > 0) { s_resetFrame = Time.frameCount + 1; s_gpuReset = true; }
        }
        Apply(pos);

        GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
        Record(cam, move);
        s_sent[Time.frameCount & 31] = new Sent { Frame = Time.frameCount, Cam = pos, Move = move };
    }

    /// <summary>
    /// Consumes the answer OnRead stored, at most once, because the frame field is cleared right
    /// away.
    /// </summary>
    private static void Apply(Vector3 pos)
    {
        var frame = s_answerFrame;
        if (frame < 0) return;
        s_answerFrame = -1;
        var late = Time.frameCount - frame;
        s_lateness[s_latenessAt++ & 31] = late;
        // Starting at 1 keeps the budget multiplier at 2 or more even when answers come back on
        // the next frame.
        var worst = 1;
        foreach (var l in s_lateness) worst = Mathf.Max(worst, l);
        s_latency = worst;

        //made before the last reset
        if (frame < s_resetFrame) return;
        var sent = s_sent[frame & 31];
        if (sent.Frame != frame) return;
        // If the camera has gone farther than the budget that widened the test, no part of the
        // answer is trusted and everything is shown.
        if ((pos - sent.Cam).magnitude > sent.Move + 1E-3f) { ShowAll(); return; }

        // Word 1 of the answer is the entry count, clamped to what was copied; entries follow from
        // word 2.
        var length = Mathf.Min((int)s_answer[1], s_answerLength - 2);
        for (var i = 0; i < length; i++)
        {
            var w = s_answer[2 + i];
            // The low 31 bits are the slot index, and the top bit means hidden.
            var index = (int)(w & 0x7FFFFFFF);
            if (index >= s_count) continue;
            var slot = s_slots[index];
            // Skips slots freed since the test, and slots registered after it, whose index may now
            // belong to another piece.
            if (slot == null || slot.Since > frame) continue;
            if ((w & 0x80000000u) != 0) { if (!slot.Hidden) Hide(index); }
            else if (slot.Hidden) Show(index);
        }
    }

    /// <summary>
    /// Kept in a field so each readback request reuses one delegate instead of allocating a new
    /// one.
    /// </summary>
    private static readonly Action<AsyncGPUReadbackRequest> s_onRead = OnRead;

    /// <summary>
    /// Runs when the readback completes; a newer answer arriving before Apply overwrites the older
    /// one.
    /// </summary>
    private static void OnRead(AsyncGPUReadbackRequest req)
    {
        if (!s_active || req.hasError) return;
        var data = req.GetData<uint>(0);
        if (data.Length == 0) return;
        if (data.Length < 2) return;
        var n = Mathf.Min(data.Length, 2 + (int)data[1]);
        // Grows to a power of two so repeated small increases do not reallocate each time.
        if (s_answer.Length < n) s_answer = new uint[Mathf.NextPowerOfTwo(n)];
        NativeArray<uint>.Copy(data, s_answer, n);
        s_answerLength = n;
        s_answerFrame = (int)s_answer[0];
    }

    private static void Hide(int i)
    {
        var s = s_slots[i];
        // Only renderers that cast shadows normally are changed, so each keeps drawing its shadow
        // while its lit drawing stops.
        foreach (var r in s.Renderers)
            if (r != null && r.shadowCastingMode == ShadowCastingMode.On)
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        s.Hidden = true;
        s_hidden.Add(i);
    }

    private static void Show(int i)
    {
        var s = s_slots[i];
        // Restores only renderers still in ShadowsOnly, leaving a mode set elsewhere in the
        // meantime untouched.
        foreach (var r in s.Renderers)
            if (r != null && r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                r.shadowCastingMode = ShadowCastingMode.On;
        s.Hidden = false;
        s_hidden.Remove(i);
    }

    internal static void ShowAll()
    {
        // Adding 1 also discards answers to requests recorded during the current frame.
        s_resetFrame = Time.frameCount + 1;
        s_gpuReset = true;
        if (s_hidden.Count == 0) return;
        // Iterates over a copy, since Show removes from s_hidden.
        foreach (var i in new List<int>(s_hidden)) Show(i);
    }

    private static void RegisterPending()
    {
        for (var i = 0; i < s_pending.Count; i++) Register(s_pending[i]);
        s_pending.Clear();
    }

    private static void Register(Piece p)
    {
        // Duplicates, and pieces whose ZNetView is missing or invalid, are never registered.
        if (p == null || s_index.ContainsKey(p)) return;
        var view = p.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        //anything that moves or opens
        if (p.GetComponentInChildren<Door>(true) || p.GetComponentInChildren<Ship>(true)) return;
        if (p.GetComponentInChildren<Vagon>(true) || p.GetComponentInChildren<Windmill>(true)) return;
        if (p.GetComponentInChildren<Turret>(true) || p.GetComponentInChildren<Animator>(true)) return;
        var renderers = new List<Renderer>();
        foreach (var r in p.GetComponentsInChildren<MeshRenderer>(true))
            if (r.shadowCastingMode == ShadowCastingMode.On) renderers.Add(r);
        if (renderers.Count == 0) return;
        // Freed indices are reused before the count grows, so s_count is one past the highest
        // index ever used.
        var i = s_free.Count > 0 ? s_free.Pop() : s_count++;
        if (i >= s_slots.Length)
        {
            // Capacity starts at 256 and doubles, for example index 256 grows the arrays to 512
            // slots and 1024 box entries.
            var size = Mathf.NextPowerOfTwo(Mathf.Max(256, i + 1));
            Array.Resize(ref s_slots, size);
            Array.Resize(ref s_boxes, size * 2);
        }
        // Since is the next frame, so an answer to a test recorded this frame or earlier can never
        // act on this slot.
        s_slots[i] = new Slot { Piece = p, Renderers = renderers.ToArray(), Since = Time.frameCount + 1 };
        s_index[p] = i;
        SetBox(i);
    }

    private static void SetBox(int i)
    {
        var s = s_slots[i];
        var any = false;
        // The box covers only enabled renderers in active objects; if none remain, the slot is
        // flagged empty.
        var box = new Bounds();
        foreach (var r in s.Renderers)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (!any) { box = r.bounds; any = true; }
            else box.Encapsulate(r.bounds);
        }
        if (any)
        {
            var mn = box.min;
            var mx = box.max;
            s_boxes[i * 2] = new Vector4(mn.x, mn.y, mn.z, 0);
            s_boxes[i * 2 + 1] = new Vector4(mx.x, mx.y, mx.z, 0);
        }
        else s_boxes[i * 2] = new Vector4(0, 0, 0, 1);
        s_boxDirty = true;
    }

    /// <summary>
    /// Removes a destroyed piece and frees its index for reuse.
    /// </summary>
    private static void Unregister(Piece p)
    {
        if (!s_index.TryGetValue(p, out var i)) return;
        s_index.Remove(p);
        var s = s_slots[i];
        //a visible piece on screen may have been hiding others behind it
        if (!s.Hidden && s_boxes[i * 2].w < 0.5f
            && GeometryUtility.TestPlanesAABB(s_planes, new Bounds((s_boxes[i * 2] + s_boxes[i * 2 + 1]) * 0.5f, s_boxes[i * 2 + 1] - s_boxes[i * 2]))) ShowAll();
        if (s.Hidden) Show(i);
        s_slots[i] = null;
        // The box is flagged empty so the GPU stops testing the freed index.
        s_boxes[i * 2] = new Vector4(0, 0, 0, 1);
        s_boxDirty = true;
        s_free.Push(i);
    }

    private static void Enable()
    {
        s_active = true;
        s_kReduce = Compute.FindKernel("Reduce");
        s_kTest = Compute.FindKernel("Test");
        s_kClear = Compute.FindKernel("Clear");
        s_gpuReset = true;
        s_mask = new Material(MaskShader) { hideFlags = HideFlags.HideAndDontSave };
        // These values depend on whether the platform's depth buffer runs in reverse, and are set
        // once when enabling.
        s_mask.SetFloat("_WireFar", SystemInfo.usesReversedZBuffer ? 0 : 1);
        s_mask.SetFloat("_WireReversed", SystemInfo.usesReversedZBuffer ? 1 : 0);
        Compute.SetFloat("_Reversed", SystemInfo.usesReversedZBuffer ? 1 : 0);
        s_cb = new CommandBuffer { name = "Wire's Shadows occlusion" };
        //answers requested before now are ignored
        s_resetFrame = Time.frameCount + 1;
        //whatever is already here; the rest arrive through Awake
        var existing = AllPieces?.GetValue(null) as List<Piece>;
        if (existing != null) s_pending.AddRange(existing);
    }

    /// <summary>
    /// Moves the command buffer to a new camera; earlier answers describe another view, so
    /// everything is shown and reset.
    /// </summary>
    private static void Attach(Camera cam)
    {
        if (s_cam != null) s_cam.RemoveCommandBuffer(CameraEvent.AfterEverything, s_cb);
        s_cam = cam;
        s_lastCam = cam.transform.position;
        cam.AddCommandBuffer(CameraEvent.AfterEverything, s_cb);
        ShowAll();
    }

    internal static void Disable()
    {
        if (!s_active) return;
        // Shows everything first so renderers get their normal shadow mode back before the slots
        // are dropped.
        ShowAll();
        s_active = false;
        if (s_cam != null && s_cb != null) s_cam.RemoveCommandBuffer(CameraEvent.AfterEverything, s_cb);
        s_cam = null;
        s_cb?.Release();
        s_cb = null;
        s_boxBuf?.Release();
        s_boxBuf = null;
        s_resBuf?.Release();
        s_resBuf = null;
        s_stateBuf?.Release();
        s_stateBuf = null;
        ReleaseTargets();
        if (s_mask != null) UnityEngine.Object.Destroy(s_mask);
        s_mask = null;
        s_slots = new Slot[0];
        s_boxes = new Vector4[0];
        s_count = 0;
        s_free.Clear();
        s_index.Clear();
        s_pending.Clear();
        s_hidden.Clear();
        s_doors.Clear();
        s_movers.Clear();
        s_moverFrame.Clear();
        s_answerFrame = -1;
    }

    private static void ReleaseTargets()
    {
        if (s_levels != null) foreach (var l in s_levels) if (l != null) l.Release();
        s_levels = null;
        if (s_hiz != null) s_hiz.Release();
        s_hiz = null;
    }

    private static void EnsureTargets(int w, int h)
    {
        // Targets are rebuilt only when the quarter-resolution size changes.
        if (s_hiz != null && s_w == w && s_h == h) return;
        ReleaseTargets();
        s_w = w;
        s_h = h;
        var n = 1;
        while (Mathf.Max(w, h) >> n > 0) n++;
        s_levels = new RenderTexture[n];
        for (var i = 0; i < n; i++)
        {
            // Separate random-write textures let the Reduce kernel write each level; they are
            // later copied into the mips of s_hiz.
            s_levels[i] = new RenderTexture(Mathf.Max(1, w >> i), Mathf.Max(1, h >> i), 0, RenderTextureFormat.RGFloat) { enableRandomWrite = true, filterMode = FilterMode.Point, name = "Wire occlusion " + i };
            s_levels[i].Create();
        }
        s_hiz = new RenderTexture(new RenderTextureDescriptor(w, h, RenderTextureFormat.RGFloat, 0) { useMipMap = true, autoGenerateMips = false, mipCount = n })
        { filterMode = FilterMode.Point, name = "Wire occlusion pyramid" };
        s_hiz.Create();
    }

    private static void Record(Camera cam, float move)
    {
        var cb = s_cb;
        cb.Clear();
        if (s_count == 0 || Time.frameCount % TestEvery != 0) return;
        if (cam.pixelWidth <= 0 || cam.pixelHeight <= 0) return;
        // Rounds up to a quarter of the pixel size, for example 1920 by 1080 becomes 480 by 270.
        var w = Mathf.Max(1, (cam.pixelWidth + 3) / 4);
        var h = Mathf.Max(1, (cam.pixelHeight + 3) / 4);
        EnsureTargets(w, h);
        // Buffers are sized by slot capacity rather than s_count, so they are rebuilt only when
        // the slot arrays grow.
        var cap = Mathf.Max(1, s_slots.Length);
        if (s_boxBuf == null || s_boxBuf.count < cap * 2)
        {
            s_boxBuf?.Release();
            s_resBuf?.Release();
            s_stateBuf?.Release();
            s_boxBuf = new ComputeBuffer(cap * 2, 16);
            s_resBuf = new ComputeBuffer(cap + 2, 4);
            s_stateBuf = new ComputeBuffer(cap, 4);
            s_boxDirty = true;
            // New buffers lose whatever per-slot state the GPU held, so all answers so far are
            // voided.
            ShowAll();
        }
        // Uploads only the used range, two entries per slot up to s_count.
        if (s_boxDirty) { s_boxBuf.SetData(s_boxes, 0, 0, Mathf.Max(1, s_count) * 2); s_boxDirty = false; }

        //the camera target goes through the mask into the quarter-resolution first level
        cb.Blit(BuiltinRenderTextureType.CameraTarget, s_levels[0], s_mask, 1);
        //then moving things are drawn into it with the mask
        cb.SetRenderTarget(s_levels[0]);
        // Resets the matrices after the blit so DrawMovers projects its renderers with the
        // camera's view.
        cb.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);
        DrawMovers(cb);
        for (var i = 1; i < s_levels.Length; i++)
        {
            var src = s_levels[i - 1];
            var dst = s_levels[i];
            cb.SetComputeTextureParam(Compute, s_kReduce, "_Src", src);
            cb.SetComputeTextureParam(Compute, s_kReduce, "_Dst", dst);
            cb.SetComputeIntParams(Compute, "_Size", src.width, src.height, dst.width, dst.height);
            // Each Reduce pass covers the smaller level in 8 by 8 groups, for example a 240 by 135
            // level takes 30 by 17 groups.
            cb.DispatchCompute(Compute, s_kReduce, (dst.width + 7) / 8, (dst.height + 7) / 8, 1);
        }
        //each level becomes one mip of the pyramid
        for (var i = 0; i < s_levels.Length; i++)
            cb.CopyTexture(s_levels[i], 0, 0, s_hiz, 0, i);

        var proj = cam.projectionMatrix;
        var vp = GL.GetGPUProjectionMatrix(proj, false) * cam.worldToCameraMatrix;
        var near = cam.nearClipPlane;
        var far = cam.farClipPlane;
        // Depth-linearising constants in the same layout as Unity's _ZBufferParams, with the
        // reversed-Z form where the platform uses it.
        var zb = SystemInfo.usesReversedZBuffer
            ? new Vector4(-1 + far / near, 1, (-1 + far / near) / far, 1 / far)
            : new Vector4(1 - far / near, far / near, (1 - far / near) / far, far / near / far);
        cb.SetComputeTextureParam(Compute, s_kTest, "_HiZ", s_hiz);
        cb.SetComputeBufferParam(Compute, s_kTest, "_Boxes", s_boxBuf);
        cb.SetComputeBufferParam(Compute, s_kTest, "_Result", s_resBuf);
        cb.SetComputeMatrixParam(Compute, "_VP", vp);
        //widens the sample footprint to cover the move the camera made while the answer was being made
        cb.SetComputeVectorParam(Compute, "_Cam", new Vector4(proj[0, 0], proj[1, 1], move, s_count));
        cb.SetComputeVectorParam(Compute, "_ZB", zb);
        cb.SetComputeIntParams(Compute, "_HiZInfo", w, h, s_levels.Length, Time.frameCount);
        cb.SetComputeIntParam(Compute, "_Reset", s_gpuReset ? 1 : 0);
        s_gpuReset = false;
        cb.SetComputeBufferParam(Compute, s_kClear, "_Result", s_resBuf);
        // Clear runs before Test on the same result buffer, so each answer holds only this test's
        // entries.
        cb.DispatchCompute(Compute, s_kClear, 1, 1, 1);
        cb.SetComputeBufferParam(Compute, s_kTest, "_State", s_stateBuf);
        // One thread per slot in groups of 64, for example 100 slots dispatch 2 groups.
        cb.DispatchCompute(Compute, s_kTest, (s_count + 63) / 64, 1, 1);
        // Reads back the two header words plus one word per slot, as Apply expects.
        cb.RequestAsyncReadback(s_resBuf, (s_count + 2) * 4, 0, s_onRead);
    }

    //characters, ships and carts aren't registered pieces, so they are drawn here with the mask.
    //Their renderers are looked up once and again every 60 frames or so
    private static readonly Dictionary<Component, Renderer[]> s_movers = new();
    private static readonly Dictionary<Component, int> s_moverFrame = new();
    private static readonly List<Component> s_moverScratch = new(64);
    private static readonly List<Material> s_matScratch = new(4);

    /// <summary>
    /// Private fields and members of game types reached through Harmony's reflection helpers.
    /// </summary>
    private static readonly FieldInfo AllPieces = AccessTools.Field(typeof(Piece), "s_allPieces");
    private static readonly FieldInfo AllVagons = AccessTools.Field(typeof(Vagon), "m_instances");
    private static readonly AccessTools.FieldRef<Door, Animator> DoorAnimator = AccessTools.FieldRefAccess<Door, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Door, ZNetView> DoorView = AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");

    /// <summary>
    /// Collects every character, ship and cart alive this frame and draws each visible submesh of
    /// its mesh or skinned renderers with the mask shader.
    /// </summary>
    private static void DrawMovers(CommandBuffer cb)
    {
        s_moverScratch.Clear();
        foreach (var c in Character.GetAllCharacters()) if (c != null) s_moverScratch.Add(c);
        foreach (var m in Ship.Instances) if (m is Ship ship && ship != null) s_moverScratch.Add(ship);
        if (AllVagons?.GetValue(null) is List<Vagon> vagons)
            foreach (var v in vagons) if (v != null) s_moverScratch.Add(v);
        var frame = Time.frameCount;
        foreach (var owner in s_moverScratch)
        {
            if (!s_movers.TryGetValue(owner, out var renderers) || frame - s_moverFrame[owner] > 60)
            {
                renderers = owner.GetComponentsInChildren<Renderer>();
                s_movers[owner] = renderers;
                // Adding the low 4 bits of the instance id staggers refreshes; one cached at frame
                // 100 with id & 15 equal to 7 is looked up again after frame 167.
                s_moverFrame[owner] = frame + (owner.GetInstanceID() & 15);
            }
            foreach (var r in renderers)
            {
                if (r == null || !r.isVisible) continue;
                // Only mesh and skinned renderers are drawn, one draw per shared material index.
                if (r is not MeshRenderer and not SkinnedMeshRenderer) continue;
                r.GetSharedMaterials(s_matScratch);
                for (var i = 0; i < s_matScratch.Count; i++) cb.DrawRenderer(r, s_mask, i, 0);
            }
        }
        //forget whatever stopped being there and has since been destroyed for good
        if (s_movers.Count > s_moverScratch.Count * 2 + 64)
        {
            var gone = new List<Component>();
            // Unity reports destroyed components as equal to null, which is how stale keys are
            // found.
            foreach (var k in s_movers.Keys) if (k == null) gone.Add(k);
            foreach (var k in gone) { s_movers.Remove(k); s_moverFrame.Remove(k); }
        }
    }

    //doors that are still animating
    private static readonly List<Door> s_doors = new();

    [HarmonyPatch(typeof(Piece), "Awake")]
    private static class PieceAwake
    {
        /// <summary>
        /// Only queues the piece; registration waits for the next Frame, when the piece's children
        /// are in place.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            if (!s_active) return;
            s_pending.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    private static class PieceGone
    {
        /// <summary>
        /// Runs before destruction, while the piece's slot and renderers can still be restored.
        /// </summary>
        private static void Prefix(Piece __instance) { if (s_active) Unregister(__instance); }
    }

    [HarmonyPatch(typeof(Door), "SetState")]
    private static class DoorMoves
    {
        private static void Prefix(Door __instance, int state)
        {
            if (!s_active) return;
            var anim = DoorAnimator(__instance);
            var nview = DoorView(__instance);
            // Acts only on a real state change of a networked door with an animator; a repeated
            // state is ignored.
            if (anim == null || nview == null || !nview.IsValid() || anim.GetInteger("state") == state) return;
            if (!s_doors.Contains(__instance)) s_doors.Add(__instance);
            ShowAll();
        }
    }

    //damage swaps the model, which changes the piece's box
    [HarmonyPatch(typeof(WearNTear), "SetHealthVisual")]
    private static class WearChanges
    {
        /// <summary>
        /// Look packs which of the new, worn and broken models are active into bits 1, 2 and 4; the
        /// prefix saves it so the postfix can tell whether the model changed.
        /// </summary>
        private static void Prefix(WearNTear __instance, out int __state) { __state = Look(__instance); }
        private static void Postfix(WearNTear __instance, int __state)
        {
            if (!s_active || Look(__instance) == __state) return;
            if (!__instance.TryGetComponent<Piece>(out var p) || !s_index.TryGetValue(p, out var i)) return;
            SetBox(i);
            // After the box is recomputed, old answers are voided because they were made against
            // the old shape.
            ShowAll();
        }
        private static int Look(WearNTear w) =>
            (w.m_new != null && w.m_new.activeSelf ? 1 : 0) | (w.m_worn != null && w.m_worn.activeSelf ? 2 : 0) | (w.m_broken != null && w.m_broken.activeSelf ? 4 : 0);
    }

    /// <summary>
    /// What Record used for a request: its frame, the camera position, and the move budget the
    /// answer must stay within.
    /// </summary>
    private struct Sent { internal int Frame; internal Vector3 Cam; internal float Move; }

    private sealed class Slot
    {
        internal Piece Piece;
        internal Renderer[] Renderers;
        internal bool Hidden;
        //frame of submission: an answer only speaks about slots that existed when its test ran
        internal int Since;
    }
}
