/*
 * Adds sun contact shadows by recording a compute pass into a command buffer that runs on the sun
 * after its screen-space shadow mask is built. Apply turns the feature on or off when settings
 * change: it checks the kernels and hooks Frame into every camera's pre-render. For the main
 * camera only, Frame sizes the output texture, picks a trace kernel from the sun's elevation and
 * fills the shader parameters. It then calls BuildDispatches, which splits the screen around the
 * sun's projected point into wave dispatches that Add stores. The command buffer, material,
 * texture and attached sun are static state that all three share and reuse across frames.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro;

// Screen-space contact shadows for the sun.  A compute pass traces the depth
// buffer in waves that radiate from the sun's screen position.  The result, a
// single-channel texture at screen resolution, is blitted over the sun's
// screen-space shadow mask.  That darkens fine contact the shadow map misses.
internal static class ContactShadows
{
    /// <summary>
    /// All of these must hold. Apply compares this value with s_on, so a change in any of them
    /// switches the feature at the next Apply.
    /// </summary>
    private static bool Wanted =>
        Plugin.ContactShadowsOn != null && Plugin.ContactShadowsOn.Value && Plugin.UseShader.Value && Compute != null && ApplyShader != null && ApplyShader.isSupported && SystemInfo.supportsComputeShaders;

    internal static ComputeShader Compute;
    internal static Shader ApplyShader;

    /// <summary>
    /// Works only when Wanted and s_on differ. If a kernel check fails, s_on stays false, so a
    /// later call made while the feature is still wanted repeats the checks and the warning.
    /// </summary>
    internal static void Apply()
    {
        if (Wanted == s_on)
            return;
        s_on = Wanted;
        if (s_on)
        {
            // The material is made once and kept when the feature turns off. The hide flags keep
            // it out of scene saving and unloading.
            if (s_apply == null)
            {
                Material m = new(ApplyShader);
                m.hideFlags = HideFlags.HideAndDontSave;
                s_apply = m;
            }
            // HasKernel is checked first, so FindKernel is only asked for names that exist.
            bool all = Compute.HasKernel("Clear");
            foreach (string n in Names)
                all = all && Compute.HasKernel(n);
            if (!all)
            {
                s_on = false;
                Plugin.Log.LogWarning("Contact shadows: shader not available, staying off.");
                return;
            }
            s_clear = Compute.FindKernel("Clear");
            all = Compute.IsSupported(s_clear);
            for (int i = 0; i < Names.Length; i++)
            {
                s_trace[i] = Compute.FindKernel(Names[i]);
                all = all && Compute.IsSupported(s_trace[i]);
            }
            if (!all)
            {
                s_on = false;
                Plugin.Log.LogWarning("Contact shadows: shader not supported here, staying off.");
                return;
            }
            // Hooked only after every check passes.
            Camera.onPreRender += Frame;
        }
        else
        {
            Camera.onPreRender -= Frame;
            Detach();
            // The command buffer and material are kept for reuse; only the texture is freed here.
            if (s_rt != null)
            {
                s_rt.Release();
                UnityEngine.Object.Destroy(s_rt);
                s_rt = null;
            }
        }
    }

    private static void Detach()
    {
        // Clearing s_sun lets Frame attach the buffer again once the conditions return.
        if (s_sun != null && s_cb != null)
            s_sun.RemoveCommandBuffer(LightEvent.AfterScreenspaceMask, s_cb);
        s_sun = null;
    }

    private static void Frame(Camera cam)
    {
        Camera main = Utils.GetMainCamera();
        // The event fires for every rendering camera, and only the main one gets contact shadows.
        if (cam != main)
            return;
        
        Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        // The deferred path is required because the trace reads GBuffer2 and the resolved depth,
        // and the buffer hooks the sun's screen-space mask step.
        if (!Plugin.CachedShadows || sun == null || !sun.isActiveAndEnabled || sun.shadows == LightShadows.None ||
            cam.actualRenderingPath != RenderingPath.DeferredShading)
        {
            Detach();
            return;
        }
        if (s_cb == null)
            s_cb = new CommandBuffer { name = "Wire's Shadows: contact shadows" };
        // A different sun object gets the buffer moved to it. The buffer stays attached across
        // frames and is refilled every frame.
        if (sun != s_sun)
        {
            Detach();
            s_sun = sun;
            sun.AddCommandBuffer(LightEvent.AfterScreenspaceMask, s_cb);
        }
        int w = cam.pixelWidth;
        int h = cam.pixelHeight;
        // Recreated on any resolution change. Random write lets the compute kernels write the
        // texture, and R8 holds one value per pixel.
        if (s_rt == null || s_rt.width != w || s_rt.height != h)
        {
            if (s_rt != null)
            {
                s_rt.Release();
                UnityEngine.Object.Destroy(s_rt);
            }
            s_rt = new RenderTexture(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear)
            {
                name = "Wire contact shadows",
                enableRandomWrite = true,
                filterMode = FilterMode.Point
            };
            s_rt.Create();
        }
        
        // Points toward the sun. With w = 0, the projection gives the sun as a point at infinity
        // in clip space.
        Vector3 ld = -sun.transform.forward;
        Vector4 lp = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true) * cam.worldToCameraMatrix * new Vector4(ld.x, ld.y, ld.z, 0.0f);
        bool rev = SystemInfo.usesReversedZBuffer;
        float sin = Mathf.Max(ld.y, 0.01f);
        // ld.y is the sine of the sun's elevation, so len is Reach[0] times the cotangent of the
        // elevation, clamped to 60..188. At 45 degrees len is 60, which picks CSMain. At 30
        // degrees it is about 104, which picks CSMid. At 10 degrees it is about 340 and clamps to
        // 188, which picks CSLong. Below the horizon ld.y is floored at 0.01, so len also clamps
        // to 188.
        float len = Mathf.Clamp(Reach[0] * Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - sin * sin)) / sin, Reach[0], Reach[Reach.Length - 1]);
        // The clamp makes the loop stop at the last entry at the latest.
        int variant = 0;
        for (; Reach[variant] < len; variant++)
        {
        }
        ComputeShader cs = Compute;
        s_cb.Clear();
        // The Clear dispatch covers the whole screen from offset 0,0. Wave[2] and Wave[3] keep the
        // screen size for the trace dispatches, which change only the offset.
        Wave[0] = 0;
        Wave[1] = 0;
        Wave[2] = w;
        Wave[3] = h;
        s_cb.SetComputeIntParams(cs, WaveId, Wave);

        s_cb.SetComputeTextureParam(cs, s_clear, OutId, s_rt);
        // Group counts are the ceilings of w/8 and h/8, so a screen 1921 pixels wide gets 241
        // groups.
        s_cb.DispatchCompute(cs, s_clear, (w + 7) / 8, (h + 7) / 8, 1);
        s_cb.SetComputeFloatParam(cs, LengthId, len);
        s_cb.SetComputeTextureParam(cs, s_trace[variant], DepthId, BuiltinRenderTextureType.ResolvedDepth);
        s_cb.SetComputeTextureParam(cs, s_trace[variant], OutId, s_rt);
        // The two depth values swap places when the platform uses reversed Z.
        s_cb.SetComputeVectorParam(cs, DepthValuesId, new Vector4(rev ? 0.0f : 1.0f, rev ? 1.0f : 0.0f, 0.0f, 0.0f));
        s_cb.SetComputeTextureParam(cs, s_trace[variant], NormalId, BuiltinRenderTextureType.GBuffer2);
        s_cb.SetComputeVectorParam(cs, SunId, new Vector4(ld.x, ld.y, ld.z, QualitySettings.shadowDistance));
        float near = cam.nearClipPlane;
        float far = cam.farClipPlane;
        // These are the z and w terms of Unity's _ZBufferParams, so linear eye depth is 1 / (z * d
        // + w). With near 0.1, far 1000 and no reversed Z they are -9.999 and 10, so depth 0 gives
        // 0.1 and depth 1 gives 1000. With reversed Z they are 9.999 and 0.001, so depth 1 gives
        // 0.1 and depth 0 gives 1000.
        float linear_z_factor_1 = rev ? -1.0f + far / near : 1.0f - far / near;
        float linear_z_factor_0 = rev ? 1.0f : far / near;
        s_cb.SetComputeVectorParam(cs, EyeId, new Vector4(linear_z_factor_1 / far, linear_z_factor_0 / far, 0.0f, 0.0f));
        Transform ct = cam.transform;
        Matrix4x4 pj = cam.projectionMatrix;
        // dx and dy are the view-ray step per pixel at one unit along forward, because the screen
        // spans 2 / m00 across at that distance. ray0 passes through the center of pixel 0,0, so
        // pixel x,y uses ray0 + x * dx + y * dy.
        Vector3 dx = ct.right * (2.0f / (pj.m00 * w));
        Vector3 dy = ct.up * (2.0f / (pj.m11 * h));
        Vector3 ray0 = ct.forward + (dx * (1.0f - w) + dy * (1.0f - h)) * 0.5f;
        s_cb.SetComputeVectorParam(cs, Ray0Id, ray0);
        s_cb.SetComputeVectorParam(cs, RayXId, dx);
        s_cb.SetComputeVectorParam(cs, RayYId, dy);
        // Must run before LightId is set, because it computes s_light.
        BuildDispatches(lp, w, h);
        s_cb.SetComputeVectorParam(cs, LightId, s_light);
        // One trace dispatch per entry that BuildDispatches produced, each with its own pixel
        // offset from the light.
        for (int i = 0; i < s_count; i++)
        {
            Wave[0] = s_offset[i * 2];
            Wave[1] = s_offset[i * 2 + 1];
            s_cb.SetComputeIntParams(cs, WaveId, Wave);
            s_cb.DispatchCompute(cs, s_trace[variant], s_waves[i * 3], s_waves[i * 3 + 1], s_waves[i * 3 + 2]);
        }
        s_apply.SetFloat(SunStrengthId, sun.shadowStrength);
        // At this light event CurrentActive is the sun's screen-space shadow mask. The material
        // blends the trace result into it using the shadow strength set just above.
        s_cb.Blit(s_rt, BuiltinRenderTextureType.CurrentActive, s_apply);
    }

    // Splits the screen around the light's projected position into up to eight
    // dispatches, one or two per quadrant, each marching away from the light.
    private static void BuildDispatches(Vector4 lp, int width, int height)
    {
        s_count = 0;
        // lp.w is kept at least 0.000128 away from zero with its sign preserved, so the division
        // below stays finite when the sun lies in the camera plane.
        float lw = lp.w;
        float minW = 0.000128f;
        if (lw >= 0.0f && lw < minW)
            lw = minW;
        else if (lw < 0.0f && lw > -minW)
            lw = -minW;
        // s_light holds the light's pixel position with y counted down from the top, its clip
        // depth (0 when w is exactly zero), and +1 when w is positive or -1 otherwise.
        s_light = new Vector4((lp.x / lw * 0.5f + 0.5f) * width, (lp.y / lw * -0.5f + 0.5f) * height, lp.w == 0.0f ? 0.0f : lp.z / lp.w, lp.w > 0.0f ? 1.0f : -1.0f);
        int lx = (int)(s_light.x + 0.5f);
        int ly = (int)(s_light.y + 0.5f);
        int[] bb = s_bb;
        int[] cur = s_cur;
        int[] nxt = s_nxt;
        // bb is the screen rectangle relative to the light pixel, as min x, min y, max x, max y
        // with y pointing up. For 1920x1080 with the light at 960,540 it is -960, -540, 960, 540.
        bb[0] = 0 - lx;
        bb[1] = -(height - ly);
        bb[2] = width - lx;
        bb[3] = -(0 - ly);
        // Bit 0 of i picks the side right of the light and bit 1 the side above it. Extents are
        // counted in 64-pixel waves. The maximum rounds up and adds one extra wave, along y for
        // quadrants 0 and 3 and along x for 1 and 2. In the centered example, quadrant 0 gets 15
        // by 10 waves at offset -15, 0.
        for (int i = 0; i < 4; i++)
        {
            bool diagonal = i == 0 || i == 3;
            int minX = Mathf.Max(0, (i & 1) != 0 ? bb[0] : -bb[2]) / WaveSize;
            int minY = Mathf.Max(0, (i & 2) != 0 ? bb[1] : -bb[3]) / WaveSize;
            int maxX = Mathf.Max(0, ((i & 1) != 0 ? bb[2] : -bb[0]) + WaveSize * (diagonal ? 1 : 2) - 1) / WaveSize;
            int maxY = Mathf.Max(0, ((i & 2) != 0 ? bb[3] : -bb[1]) + WaveSize * (diagonal ? 2 : 1) - 1) / WaveSize;
            // A quadrant with no screen area on either axis is skipped.
            if (maxX - minX <= 0 || maxY - minY <= 0)
                continue;
            int shiftX = i == 2 || i == 3 ? 1 : 0;
            int shiftY = i == 1 || i == 3 ? 1 : 0;
            // cur holds the three group counts, then the x and y offsets in waves.
            cur[0] = WaveSize;
            cur[1] = maxX - minX;
            cur[2] = maxY - minY;
            cur[3] = ((i & 1) != 0 ? minX : -maxX) + shiftX;
            cur[4] = ((i & 2) != 0 ? -maxY : minY) + shiftY;
            bool addCur = true;
            bool addNxt = false;
            // split measures, in waves, how much longer the quadrant runs along one axis than the
            // other; when it is positive the rectangle is cut in two. Take 1920x1080 with the
            // light at 100,100: bb is -100, -980, 1820, 100, and quadrant 0 is 2 by 17 waves at
            // -2, 0 with a split of 14. cur keeps 2 by 3 waves at -2, 0, while nxt takes 3 by 14
            // waves at -3, 3, one wave wider and shifted one wave left.
            int split = bb[0] - bb[1];
            if (i == 1)
                split = bb[2] + bb[1];
            if (i == 2)
                split = -bb[0] - bb[3];
            if (i == 3)
                split = -bb[2] + bb[3];
            split = (split + WaveSize - 1) / WaveSize;
            if (split > 0)
            {
                Array.Copy(cur, nxt, 5);
                addNxt = true;
                if (i == 0)
                {
                    nxt[2] = Mathf.Min(cur[2], split);
                    cur[2] -= nxt[2];
                    nxt[4] = cur[4] + cur[2];
                    nxt[3]--;
                    nxt[1]++;
                }
                if (i == 1)
                {
                    nxt[1] = Mathf.Min(cur[1], split);
                    cur[1] -= nxt[1];
                    nxt[3] = cur[3] + cur[1];
                    nxt[2]++;
                }
                if (i == 2)
                {
                    nxt[1] = Mathf.Min(cur[1], split);
                    cur[1] -= nxt[1];
                    cur[3] += nxt[1];
                    nxt[2]++;
                    nxt[4]--;
                }
                if (i == 3)
                {
                    nxt[2] = Mathf.Min(cur[2], split);
                    cur[2] -= nxt[2];
                    cur[4] += nxt[2];
                    nxt[1]++;
                }
                // Either part that the cut leaves empty is dropped.
                if (nxt[1] <= 0 || nxt[2] <= 0)
                    addNxt = false;
                if (cur[1] <= 0 || cur[2] <= 0)
                    addCur = false;
            }
            if (addCur)
                Add(cur);
            if (addNxt)
                Add(nxt);
        }
    }

    private static void Add(int[] dispatch)
    {
        // Dispatches beyond eight are dropped, which matches the array sizes.
        if (s_count >= 8)
            return;
        s_waves[s_count * 3] = dispatch[0];
        s_waves[s_count * 3 + 1] = dispatch[1];
        s_waves[s_count * 3 + 2] = dispatch[2];
        // Offsets are stored in pixels, as waves times 64.
        s_offset[s_count * 2] = dispatch[3] * WaveSize;
        s_offset[s_count * 2 + 1] = dispatch[4] * WaveSize;
        s_count++;
    }

    /// <summary>
    /// Stays -1 until Apply finds the Clear kernel.
    /// </summary>
    private static int s_clear = -1;
    /// <summary>
    /// Ascending thresholds for len. Entry n selects Names[n], whose kernel index Apply stores in
    /// s_trace[n].
    /// </summary>
    private static readonly int[] Reach = { 60, 124, 188 };
    private static readonly string[] Names = { "CSMain", "CSMid", "CSLong" };
    private static readonly int[] s_trace = new int[3];

    private static readonly int DepthId = Shader.PropertyToID("_WireContactDepth"), OutId = Shader.PropertyToID("_WireContactOut");
    private static readonly int LightId = Shader.PropertyToID("_WireContactLight");
    private static readonly int WaveId = Shader.PropertyToID("_WireContactWave"), DepthValuesId = Shader.PropertyToID("_WireContactDepthValues");
    private static readonly int NormalId = Shader.PropertyToID("_WireContactNormal"), SunId = Shader.PropertyToID("_WireContactSun"), EyeId = Shader.PropertyToID("_WireContactEye");
    private static readonly int LengthId = Shader.PropertyToID("_WireContactLength");
    private static readonly int Ray0Id = Shader.PropertyToID("_WireContactRay0"), RayXId = Shader.PropertyToID("_WireContactRayX"), RayYId = Shader.PropertyToID("_WireContactRayY");
    private static readonly int SunStrengthId = Shader.PropertyToID("_WireSunShadowStrength");

    private static Material s_apply;
    private static CommandBuffer s_cb;
    private static Light s_sun;
    private static RenderTexture s_rt;
    private static bool s_on;
    /// <summary>
    /// Clear uses offset 0,0, and each trace dispatch overwrites the first two entries.
    /// </summary>
    private static readonly int[] Wave = new int[4];
    /// <summary>
    /// Room for at most eight dispatches, each with three group counts and two pixel offsets.
    /// s_count says how many are filled.
    /// </summary>
    private static readonly int[] s_waves = new int[8 * 3];
    private static readonly int[] s_offset = new int[8 * 2];
    /// <summary>
    /// Scratch arrays reused every frame, so BuildDispatches allocates nothing.
    /// </summary>
    private static readonly int[] s_bb = new int[4], s_cur = new int[5], s_nxt = new int[5];
    private static Vector4 s_light;
    private static int s_count;
    private const int WaveSize = 64;
}
