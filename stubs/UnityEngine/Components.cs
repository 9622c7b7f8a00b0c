/*
 * Stand-in for the Unity engine: the built-in components the plugin and the game read (camera,
 * light, renderers, meshes, colliders, rigidbody, animator, LOD group, particle system, canvas
 * group). Their figures are computed from the scene; the command buffers on cameras and lights
 * are run each frame, not drawn. Not the engine.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Soft }
    /// <summary>
    /// Forward and other paths are absent here and DeferredShading is 1, whereas in Unity
    /// DeferredShading is 3.
    /// </summary>
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, DeferredShading }
    public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum AnimatorCullingMode { AlwaysAnimate }

    /// <summary>Command buffers kept per event, as cameras and lights hold them.</summary>
    internal sealed class Attached<TEvent>
    {
        internal readonly List<(TEvent evt, CommandBuffer buffer)> list = new();
        internal void Add(TEvent evt, CommandBuffer buffer) => list.Add((evt, buffer));
        internal void Remove(TEvent evt, CommandBuffer buffer) => list.RemoveAll(e => Equals(e.evt, evt) && e.buffer == buffer);
        internal CommandBuffer[] Get(TEvent evt) => list.Where(e => Equals(e.evt, evt)).Select(e => e.buffer).ToArray();
        internal void Run() { foreach (var (_, b) in list.ToList()) b.Execute(); }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        /// <summary>The first enabled camera.</summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.depth).FirstOrDefault();

        private Matrix4x4? _projection, _worldToCamera;
        private Attached<CameraEvent> _buffers = new();

        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Settable here, with 1920 by 1080 as the default, whereas Unity's pixelWidth and
        /// pixelHeight are read-only and come from the screen or target texture.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public float aspect => (float)pixelWidth / pixelHeight;
        public bool allowHDR { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.DeferredShading;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;

        /// <summary>From the field of view and clip planes, unless set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }
        /// <summary>From the transform (OpenGL convention: the camera looks down -z), unless set.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => _worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => _worldToCamera = value;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add(evt, buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Remove(evt, buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.Get(evt);
        /// <summary>Every event with its buffers, for the host to show.</summary>
        public IEnumerable<(CameraEvent evt, CommandBuffer buffer)> commandBuffers => _buffers.list.ToList();
        internal void RunBuffers() => _buffers.Run();
        /// <summary>A copy holds no command buffers, as they aren't part of the object.</summary>
        internal override Component CopyForClone() { var copy = (Camera)base.CopyForClone(); copy._buffers = new(); return copy; }
    }

    public sealed class Light : Behaviour
    {
        private Attached<LightEvent> _buffers = new();
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public Texture cookie { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Add(evt, buffer);
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Remove(evt, buffer);
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => _buffers.Get(evt);
        public IEnumerable<(LightEvent evt, CommandBuffer buffer)> commandBuffers => _buffers.list.ToList();
        internal void RunBuffers() => _buffers.Run();
        /// <summary>A copy holds no command buffers, as they aren't part of the object.</summary>
        internal override Component CopyForClone() { var copy = (Light)base.CopyForClone(); copy._buffers = new(); return copy; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        /// <summary>
        /// Unlike vertices here, and unlike Unity, which hands out copies, normals and triangles
        /// give out and keep the caller's array itself.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        /// <summary>
        /// Settable here, whereas Unity's isReadable is read-only.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>The eight corners of a box of that size around the origin.</summary>
        public static Mesh Box(Vector3 size)
        {
            // Unity's Mesh has no such method; the box gets eight vertices, normals pointing out
            // from the centre and bounds, but no triangles.
            var h = size * 0.5f;
            var m = new Mesh { name = "Box" };
            var corners = new List<Vector3>();
            for (var i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            m.vertices = corners.ToArray();
            m.normals = corners.Select(c => c.normalized).ToArray();
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Bounds? _bounds;
        private Material[] _materials = new Material[0];
        private Dictionary<string, float> _block = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>
        /// Always false here, whereas Unity reports true for renderers that static batching has
        /// combined.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_materials); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); foreach (var (k, v) in _block) properties.SetFloat(k, v); }
        /// <summary>A copy has its own property block.</summary>
        internal override Component CopyForClone() { var copy = (Renderer)base.CopyForClone(); copy._block = new(_block); return copy; }

        /// <summary>The mesh's bounds carried into the world, unless set.</summary>
        public Bounds bounds { get => _bounds ?? WorldBounds(LocalMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero), transform.localToWorldMatrix); set => _bounds = value; }
        internal virtual Mesh LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>In view of some enabled camera.</summary>
        public bool isVisible
        {
            // Decided here by testing the world bounds against each enabled camera's frustum when
            // read, whereas Unity reports whether the renderer was drawn.
            get
            {
                if (!enabled || forceRenderingOff || !gameObject.activeInHierarchy || shadowCastingMode == ShadowCastingMode.ShadowsOnly) return false;
                var planes = new Plane[6];
                foreach (var cam in FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled))
                {
                    GeometryUtility.CalculateFrustumPlanes(cam, planes);
                    if (GeometryUtility.TestPlanesAABB(planes, bounds)) return true;
                }
                return false;
            }
        }

        internal static Bounds WorldBounds(Bounds local, Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (var i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
            return b;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh LocalMesh => sharedMesh;
    }
    public class ParticleSystemRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds Local => new(Vector3.zero, Vector3.zero);
        /// <summary>
        /// ClosestPoint uses this axis-aligned box, so spheres, capsules and meshes give points on
        /// their box, whereas Unity follows the collider's real shape.
        /// </summary>
        public Bounds bounds => Renderer.WorldBounds(Local, transform.localToWorldMatrix);
        /// <summary>The nearest point of the collider's bounds.</summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new(center, Vector3.one * (2f * radius));
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds Local => new(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Bounds Local => sharedMesh?.bounds ?? base.Local;
    }

    /// <summary>
    /// Falls asleep once its pose has stayed still for SleepDelay seconds (the physics engine's
    /// wake counter), or at once through Sleep; moving it wakes it.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        internal const float SleepDelay = 0.4f;
        private bool _slept;
        private float _stillSince;
        private Vector3 _position;
        private Quaternion _rotation;
        public bool isKinematic { get; set; }
        public bool IsSleeping()
        {
            var p = transform.position;
            var r = transform.rotation;
            if (!p.Equals(_position) || !r.Equals(_rotation)) { _position = p; _rotation = r; _slept = false; _stillSince = Time.time; }
            return _slept || Time.time - _stillSince >= SleepDelay;
        }
        public void Sleep() { IsSleeping(); _slept = true; }
        internal override void Added() { _position = transform.position; _rotation = transform.rotation; _stillSince = Time.time; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    /// <summary>
    /// Integer parameters as set; a change starts a 0.25 s transition into a state one second long.
    /// The first state plays from when the animator was added, without a transition.
    /// </summary>
    public class Animator : Behaviour
    {
        private Dictionary<string, int> _ints = new();
        private float _changed = float.NegativeInfinity;
        private float _entered;
        public AnimatorCullingMode cullingMode { get; set; }
        public int GetInteger(string name) => _ints.TryGetValue(name, out var v) ? v : 0;
        public void SetInteger(string name, int value)
        {
            if (GetInteger(name) != value) _changed = _entered = Time.time;
            _ints[name] = value;
        }
        public bool IsInTransition(int layerIndex) => Time.time - _changed < 0.25f;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { normalizedTime = Time.time - _entered };
        internal override void Added() => _entered = Time.time;
        /// <summary>A copy has its own parameters.</summary>
        internal override Component CopyForClone() { var copy = (Animator)base.CopyForClone(); copy._ints = new(_ints); return copy; }
    }
    public sealed class Animation : Behaviour { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    /// <summary>While playing, particles come at the emission rate up to the maximum; after Stop they die out over their lifetime.</summary>
    public sealed class ParticleSystem : Component
    {
        private float _started = float.NaN, _stopped = float.NaN;
        public float emissionRate { get; set; } = 200f;
        public float lifetime { get; set; } = 1f;
        public int maxParticles { get; set; } = 1000;
        public bool isPlaying => !float.IsNaN(_started) && float.IsNaN(_stopped);
        public void Play() { if (!isPlaying) { _started = Time.time; _stopped = float.NaN; } }
        public void Stop() { if (isPlaying) _stopped = Time.time; }
        public int particleCount
        {
            get
            {
                if (float.IsNaN(_started) || !gameObject.activeInHierarchy) return 0;
                var end = float.IsNaN(_stopped) ? Time.time : _stopped;
                var alive = Mathf.Min(end - _started, lifetime) * emissionRate;
                if (!float.IsNaN(_stopped)) alive *= Mathf.Clamp01(1f - (Time.time - _stopped) / lifetime);
                return Mathf.Min(maxParticles, Mathf.CeilToInt(alive));
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
