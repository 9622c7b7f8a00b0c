/*
 * Stand-in for the Unity engine: its GPU side (shaders, materials, textures, buffers, command
 * buffers, readbacks, graphics settings, the asset bundle and the on-screen box), recorded and
 * readable, never drawn. Not the engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RFloat = 18 }
    public enum RenderTextureFormat { ARGB32, Depth, Shadowmap, RGFloat, RGHalf, RFloat, R8 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum RenderTextureSubElement { Color, Depth }
    public enum ColorSpace { Gamma, Linear }
    public enum MeshTopology { Triangles }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_found = new();
        private static readonly Dictionary<string, int> s_ids = new();
        private static readonly List<string> s_names = new();
        private static readonly Dictionary<string, object> s_globals = new();
        private static readonly HashSet<string> s_keywords = new();

        /// <summary>Passes a bundle's placeholder shader has: as many as the mod's compiled shaders use.</summary>
        internal const int CompiledPasses = 6;
        /// <summary>A bundle's placeholder stands for a compiled shader; Find's are the game's, one unnamed pass each.</summary>
        private readonly bool _compiled;
        private readonly List<string> _properties = new(), _passes = new();

        internal Shader(string name, bool compiled = false) { this.name = name; _compiled = compiled; }

        /// <summary>The one shader of that name, created the first time it is asked for.</summary>
        public static Shader Find(string name)
        {
            // An unknown name gets a new shader here, so Find never gives null; Unity's
            // Shader.Find gives null when no shader of that name is loaded.
            if (!s_found.TryGetValue(name, out var s)) s_found[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// Always true in this stub; in Unity it tells whether the shader can run on the current
        /// GPU.
        /// </summary>
        public bool isSupported => true;
        /// <summary>A game shader has one unnamed pass; a bundle's placeholder has the passes of the compiled shader.</summary>
        public int passCount => _compiled ? CompiledPasses : 1;
        /// <summary>A bundle's placeholder holds every property the project names: a stable index per name, 0, 1, 2... in the order asked; a game shader none (-1).</summary>
        public int FindPropertyIndex(string propertyName) => Named(_properties, propertyName);
        /// <summary>Likewise every named pass of a bundle's placeholder, numbered in the order asked among its passes.</summary>
        internal int FindPass(string passName) => Math.Min(Named(_passes, passName), passCount - 1);
        private int Named(List<string> names, string name)
        {
            if (!_compiled || string.IsNullOrEmpty(name)) return -1;
            int i = names.IndexOf(name);
            if (i < 0) { names.Add(name); i = names.Count - 1; }
            return i;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out var id)) { s_names.Add(name); s_ids[name] = id = s_names.Count; }
            return id;
        }
        internal static string NameOfId(int id) => id >= 1 && id <= s_names.Count ? s_names[id - 1] : "#" + id;

        /// <summary>Global shader values by property name, as stored.</summary>
        public static IReadOnlyDictionary<string, object> globals => s_globals;
        /// <summary>Enabled global keywords, sorted.</summary>
        public static IEnumerable<string> globalKeywords => s_keywords.OrderBy(k => k, StringComparer.Ordinal).ToArray();

        public static void SetGlobalFloat(int nameID, float value) => s_globals[NameOfId(nameID)] = value;
        public static void SetGlobalFloat(string name, float value) => s_globals[name] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[NameOfId(nameID)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_globals[NameOfId(nameID)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_globals[NameOfId(nameID)] = value;
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => s_globals[NameOfId(nameID)] = value;
        public static void SetGlobalFloatArray(int nameID, float[] values) => s_globals[NameOfId(nameID)] = values?.ToArray();
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_globals[NameOfId(nameID)] = values?.ToArray();

        public static float GetGlobalFloat(string name) => s_globals.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public static void EnableKeyword(string keyword) => s_keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_keywords.Remove(keyword);

        internal static void ResetGlobals() { s_globals.Clear(); s_keywords.Clear(); }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        private readonly HashSet<string> _keywords = new();
        private readonly Dictionary<string, string> _tags = new();
        private int _queue = -1;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
            _queue = source._queue;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
        }

        public Shader shader { get; set; }
        public int passCount => shader?.passCount ?? 0;
        /// <summary>The shader's pass of that name, or -1.</summary>
        public int FindPass(string passName) => shader?.FindPass(passName) ?? -1;
        /// <summary>-1 means "from the shader", which reads as 2000.</summary>
        public int renderQueue { get => _queue == -1 ? 2000 : _queue; set => _queue = value; }

        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOfId(nameID), value);
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOfId(nameID));
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        /// <summary>True when the material holds a value of that name.</summary>
        public bool HasProperty(string name) => _values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOfId(nameID));

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        /// <summary>
        /// searchFallbacks is ignored and only override tags are read; Unity also reads the tags
        /// declared in the shader before falling back to defaultValue.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => _tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only floats are stored, and nothing reads them back; in Unity the block's values reach
        /// the drawing calls it is passed to.
        /// </summary>
        private readonly Dictionary<string, float> _floats = new();
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void Clear() => _floats.Clear();
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(width, height, depth, format) { }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat)
        {
            dimension = desc.dimension; volumeDepth = desc.volumeDepth; useMipMap = desc.useMipMap;
            autoGenerateMips = desc.autoGenerateMips; enableRandomWrite = desc.enableRandomWrite;
        }

        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int volumeDepth { get; set; } = 1;
        public bool enableRandomWrite { get; set; }

        /// <summary>
        /// Create only sets a flag and Release clears it; Unity allocates and frees the texture's
        /// GPU memory.
        /// </summary>
        public bool Create() => _created = true;
        public bool IsCreated() => _created;
        public void Release() => _created = false;
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            dimension = TextureDimension.Tex2D; volumeDepth = 1; useMipMap = false; autoGenerateMips = true; mipCount = -1;
            enableRandomWrite = false;
        }
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public int mipCount { get; set; }
        public bool enableRandomWrite { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        /// <summary>
        /// The format, mipChain and linear arguments are ignored; pixels are kept as a plain array
        /// of colors.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { this.width = width; this.height = height; _pixels = new Color[Math.Max(0, width * height)]; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// An empty body: Unity's Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>A GPU buffer kept as bytes; not a UnityEngine.Object.</summary>
    public sealed class ComputeBuffer
    {
        private byte[] _data;

        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; _data = new byte[count * stride]; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => _data != null;
        public void Release() => _data = null;

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);
        /// <summary>Copies count elements; both start indices count in elements of the managed array's type.</summary>
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            int size = ElementSize(data);
            Bytes(data).Slice(managedBufferStartIndex * size, count * size).CopyTo(_data.AsSpan(computeBufferStartIndex * size));
        }

        private static int ElementSize(Array a) => RuntimeHelpers.SizeOf(a.GetType().GetElementType().TypeHandle);
        private static Span<byte> Bytes(Array a) => MemoryMarshal.CreateSpan(ref MemoryMarshal.GetArrayDataReference(a), a.Length * ElementSize(a));
    }

    public sealed class ComputeShader : Object
    {
        private readonly List<string> _kernels = new();
        internal readonly Dictionary<string, float> floats = new();

        internal ComputeShader(string name) => this.name = name;

        /// <summary>A stable index per kernel name, 0, 1, 2... in the order asked.</summary>
        public int FindKernel(string name)
        {
            int i = _kernels.IndexOf(name);
            if (i < 0) { _kernels.Add(name); i = _kernels.Count - 1; }
            return i;
        }
        /// <summary>The placeholder holds every kernel the project names.</summary>
        public bool HasKernel(string name) => true;
        /// <summary>
        /// kernelIndex is ignored; every kernel reads the one global switch.
        /// </summary>
        public bool IsSupported(int kernelIndex) => SystemInfo.supportsComputeShaders;
        public void SetFloat(string name, float val) => floats[name] = val;
    }

    public static class Graphics
    {
        internal static int textureCopies;
        /// <summary>
        /// Nothing is copied and the call only counts itself, where Unity copies the texture's
        /// pixels.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => textureCopies++;
        /// <summary>
        /// Only the buffer's readbacks are queued; Unity runs every recorded command on the GPU.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
    }

    /// <summary>Figures of a capable desktop GPU; the bools are settable for tests.</summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Fixed figures and settable switches in this stub; Unity reports the GPU it actually runs
        /// on.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in GPU";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static int graphicsMemorySize => 8192;
        public static bool supportsAsyncGPUReadback { get; set; } = true;
        public static bool supportsComputeShaders { get; set; } = true;
        public static bool supportsGeometryShaders { get; set; } = true;
        public static bool usesReversedZBuffer { get; set; } = true;
        /// <summary>
        /// Always true; Unity answers by the device's support for that format.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed to Linear; in Unity it follows the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static float shadowDistance { get; set; } = 150f;
    }

    /// <summary>
    /// The placeholder bundle is UTF-8 text, one asset a line: "shader &lt;name&gt;" or "compute &lt;name&gt;";
    /// blank lines and lines starting with '#' are skipped.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets = new();
        private AssetBundle() { }

        /// <summary>
        /// The bytes are read as the text layout above, not as Unity's binary bundle format; null
        /// or empty input gives null, as Unity gives for a bundle it cannot load.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            var bundle = new AssetBundle();
            foreach (var raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int sp = line.IndexOf(' ');
                if (sp < 0) continue;
                string kind = line.Substring(0, sp), name = line.Substring(sp + 1).Trim();
                if (kind == "shader") bundle._assets.Add(new Shader(name, true));
                else if (kind == "compute") bundle._assets.Add(new ComputeShader(name));
            }
            return bundle._assets.Count > 0 ? bundle : null;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool wordWrap { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>The text of the last Box call, kept until the next one.</summary>
        public static string lastBoxText { get; private set; }
        /// <summary>
        /// Nothing is drawn and position and style are ignored; only the text is kept for reading
        /// back.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => lastBoxText = text;
        internal static void ResetBox() => lastBoxText = null;
    }

    /// <summary>
    /// An empty class: Unity's Debug has logging and drawing methods, none of which exist here.
    /// </summary>
    public static class Debug { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor }
    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2, GBuffer2, ResolvedDepth }
    public enum BuiltinShaderMode { Disabled, UseBuiltin, UseCustom }
    public enum BuiltinShaderType { DeferredShading }
    public enum CameraEvent { BeforeDepthTexture, BeforeLighting, AfterLighting, AfterEverything }
    public enum LightEvent { BeforeShadowMap, AfterScreenspaceMask }
    public enum CullMode { Off }
    public enum GraphicsDeviceType { Direct3D11 = 2, Direct3D12 = 18, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
    public enum TextureDimension { None, Tex2D, Cube, CubeArray }

    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType _type;
        private readonly Texture _texture;
        private readonly int _mip, _depthSlice;
        private readonly CubemapFace _face;

        public RenderTargetIdentifier(Texture tex, int mipLevel, CubemapFace face, int depthSlice)
        { _type = 0; _texture = tex; _mip = mipLevel; _face = face; _depthSlice = depthSlice; }
        private RenderTargetIdentifier(BuiltinRenderTextureType type)
        { _type = type; _texture = null; _mip = 0; _face = CubemapFace.Unknown; _depthSlice = 0; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex, 0, CubemapFace.Unknown, 0);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);

        public override string ToString()
            => _texture is not null ? "texture '" + _texture.name + "'" + (_mip != 0 ? " mip " + _mip : "")
                   + (_face != CubemapFace.Unknown ? " face " + _face : "") + (_depthSlice != 0 ? " slice " + _depthSlice : "")
             : _type != 0 ? _type.ToString() : "none";
    }

    /// <summary>Records its commands by method name; executing it only queues its readbacks.</summary>
    public class CommandBuffer
    {
        private readonly List<string> _commands = new();
        private readonly List<(ComputeBuffer src, int size, Action<AsyncGPUReadbackRequest> callback)> _readbacks = new();

        public string name { get; set; }
        /// <summary>The recorded commands: the method name, and for a few what they act on.</summary>
        public IReadOnlyList<string> commands => _commands;

        private void R(string detail = null, [CallerMemberName] string method = null) => _commands.Add(detail == null ? method : method + " " + detail);

        public void Clear() { _commands.Clear(); _readbacks.Clear(); }
        public void Release() => Clear();

        /// <summary>Called by Graphics.ExecuteCommandBuffer and the frame loop: queues the readbacks, draws nothing.</summary>
        internal void Execute()
        {
            foreach (var r in _readbacks) AsyncGPUReadback.Queue(r.src, r.size, r.callback);
        }

        public void RequestAsyncReadback(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        { R(); _readbacks.Add((src, size, callback)); }

        /// <summary>
        /// Like every command method below, this records only its name (a few add a detail); the
        /// arguments are otherwise dropped and nothing reaches a GPU, unlike Unity, where each
        /// queues GPU work.
        /// </summary>
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => R();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => R();
        public void ClearRandomWriteTargets() => R();
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => R();
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, RenderTargetIdentifier dst, int dstElement, int dstMip) => R();
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            RenderTargetIdentifier dst, int dstElement, int dstMip, int dstX, int dstY) => R();
        public void DisableScissorRect() => R();
        public void EnableScissorRect(Rect scissor) => R();
        public void DisableShaderKeyword(string keyword) => R();
        public void EnableShaderKeyword(string keyword) => R();
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) => R();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) => R();
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) => R();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => R(renderer == null ? "none" : renderer.name);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) => R();
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) => R();
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) => R();
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) => R();
        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) => R();
        public void SetComputeIntParams(ComputeShader computeShader, string name, params int[] values) => R();
        public void SetComputeMatrixParam(ComputeShader computeShader, string name, Matrix4x4 val) => R();
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) => R();
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) => R();
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) => R();
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) => R();
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) => R();
        public void SetGlobalDepthBias(float bias, float slopeBias) => R();
        public void SetGlobalFloat(int nameID, float value) => R(Shader.NameOfId(nameID) + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => R();
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => R();
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value, RenderTextureSubElement element) => R();
        public void SetGlobalVector(int nameID, Vector4 value) => R();
        public void SetRandomWriteTarget(int index, ComputeBuffer buffer) => R();
        public void SetRenderTarget(RenderTargetIdentifier rt) => R();
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => R();
    }

    /// <summary>Readbacks complete on a later frame: one asked in frame N completes in EndFrame of frame N+1.</summary>
    public static class AsyncGPUReadback
    {
        private static readonly List<AsyncGPUReadbackRequest> s_queue = new();
        private static int s_frame;

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Queue(src, src != null ? src.count * src.stride : 0, callback);

        internal static AsyncGPUReadbackRequest Queue(ComputeBuffer src, int size, Action<AsyncGPUReadbackRequest> callback)
        {
            var req = new AsyncGPUReadbackRequest(new AsyncGPUReadbackRequest.State
            { size = size, callback = callback, frame = s_frame, error = src == null || !src.IsValid() });
            s_queue.Add(req);
            return req;
        }

        /// <summary>Called by the frame loop once per frame, after rendering.</summary>
        internal static void EndFrame()
        {
            var due = s_queue.Where(r => r.state.frame < s_frame).ToList();
            s_queue.RemoveAll(r => r.state.frame < s_frame);
            s_frame++;
            foreach (var r in due) { r.state.done = true; r.state.callback?.Invoke(r); }
        }

        internal static void Reset() => s_queue.Clear();
    }

    public struct AsyncGPUReadbackRequest
    {
        /// <summary>Shared by copies of the request, so done flips for all of them.</summary>
        internal sealed class State { public int size, frame; public bool done, error; public Action<AsyncGPUReadbackRequest> callback; }
        internal readonly State state;
        internal AsyncGPUReadbackRequest(State state) => this.state = state;

        public bool done => state?.done ?? false;
        public bool hasError => state?.error ?? true;
        /// <summary>All zero: nothing is drawn.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!done) throw new InvalidOperationException("The readback is not done yet.");
            // Unity's GetData gives the bytes read back from the GPU; this stub gives a fresh
            // zeroed array of size divided by the element size entries, so 64 bytes read as float
            // give 16 zeros.
            return new NativeArray<T>(state.size / Unsafe.SizeOf<T>(), Allocator.Temp);
        }
    }

    public static class GraphicsSettings
    {
        private static readonly Dictionary<BuiltinShaderType, Shader> s_shaders = new();
        private static readonly Dictionary<BuiltinShaderType, BuiltinShaderMode> s_modes = new();

        public static Shader GetCustomShader(BuiltinShaderType type) => s_shaders.TryGetValue(type, out var s) ? s : null;
        public static void SetCustomShader(BuiltinShaderType type, Shader shader) => s_shaders[type] = shader;
        public static BuiltinShaderMode GetShaderMode(BuiltinShaderType type) => s_modes.TryGetValue(type, out var m) ? m : BuiltinShaderMode.UseBuiltin;
        public static void SetShaderMode(BuiltinShaderType type, BuiltinShaderMode mode) => s_modes[type] = mode;
        public static bool lightsUseLinearIntensity { get; set; }
        public static bool lightsUseColorTemperature { get; set; }

        internal static void Reset()
        {
            s_shaders.Clear(); s_modes.Clear();
            lightsUseLinearIntensity = false; lightsUseColorTemperature = false;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, Temp, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    /// <summary>A managed array, or a view (offset, length) into one.</summary>
    public struct NativeArray<T> : IEnumerable<T> where T : struct
    {
        private T[] _array;
        private readonly int _offset, _length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        { _array = new T[length]; _offset = 0; _length = length; }
        private NativeArray(T[] array, int offset, int length) { _array = array; _offset = offset; _length = length; }

        public int Length => _length;
        public bool IsCreated => _array != null;

        public T this[int index]
        {
            get => _array[Check(index)];
            set => _array[Check(index)] = value;
        }
        private int Check(int index)
            => (uint)index < (uint)_length ? _offset + index : throw new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");

        /// <summary>A view sharing this array's storage.</summary>
        public NativeArray<T> GetSubArray(int start, int length)
            => start >= 0 && length >= 0 && start + length <= _length ? new NativeArray<T>(_array, _offset + start, length)
             : throw new ArgumentOutOfRangeException(nameof(length));

        public static void Copy(NativeArray<T> src, T[] dst, int length)
            => Array.Copy(src._array, src._offset, dst, 0, length <= src._length ? length : throw new ArgumentOutOfRangeException(nameof(length)));
        public void Dispose() => _array = null;

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < _length; i++) yield return _array[_offset + i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
