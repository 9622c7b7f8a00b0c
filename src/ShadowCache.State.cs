/*
 * Holds all of ShadowCache's shared state as static fields, so every instance of the component and
 * every part of the partial class sees the same data. The state covers registries of moving
 * machines, logs, dropped items, item stands, placements and tracked lights, plus caches of
 * derived materials and meshes. It also keeps preallocated scratch buffers, shader property IDs
 * and reflection accessors into private game fields. Machine and Tracked records are linked
 * through Pair objects, which the Pairs table files first by machine and then by light. Nested
 * record types declared here carry the per-object fields that this state refers to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Per-machine record. Owner is the general component, while Smelter and Windmill are typed
        /// references next to it. Transforms appear beside a Quaternion of the same role (Turret
        /// with LastTurn, Spin with LastSpin), and the renderers and bounds (Center, Radius) sit
        /// alongside.
        /// </summary>
        private sealed class Machine
        {
            internal Component Owner;
            internal Smelter Smelter;
            internal Windmill Windmill;
            internal Transform Turret;
            internal Quaternion LastTurn;
            internal Renderer[] Renderers;
            internal float LastLoop = -1f;
            internal Vector3 Center;
            internal float Radius;
            internal bool Active;
            internal float Until;
            internal int StillHash;
            /// <summary>
            /// Caster array and visibility value kept apart from the live Renderers array above.
            /// </summary>
            internal Caster[] RestGeometry;
            internal int RestVisibility;
            internal Transform Spin;
            internal Animator Anim;
            internal Quaternion LastSpin;
            internal float Turns;
        }

        /// <summary>
        /// Links one Machine to one tracked light. Pairs stores it under Machine and then under the
        /// light, so each machine and light combination maps to a single Pair. State is a single
        /// byte rather than an enum.
        /// </summary>
        private sealed class Pair
        {
            internal Machine Machine;
            internal int Index, Stamp;
            internal float Start;
            internal float Asked;
            internal byte State;
        }

        /// <summary>
        /// Area records keyed by the game's two-component Vector2s coordinate, so at most one
        /// AreaState exists per key.
        /// </summary>
        private static readonly Dictionary<Vector2s, AreaState> Areas = new Dictionary<Vector2s, AreaState>();
        private static readonly List<ZDO> AreaObjects = new List<ZDO>();
        /// <summary>
        /// Open-instance delegate bound once at type load to ZNetScene's private IsPrefabZDOValid
        /// method. The first argument supplies the scene instance, and each call avoids the cost of
        /// a reflection invoke.
        /// </summary>
        private static readonly Func<ZNetScene, ZDO, bool> PrefabValid =
            AccessTools.MethodDelegate<Func<ZNetScene, ZDO, bool>>(AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid"));
        /// <summary>
        /// Readonly array of fixed length 256, so at most 256 Change values can be held at once.
        /// </summary>
        private static readonly Change[] s_changes = new Change[256];

        /// <summary>
        /// Two lookups reach the same Machine records: one by Smelter, one by owning component
        /// (MachineByOwner below). Machines keeps them in a list for iteration.
        /// </summary>
        private static readonly Dictionary<Smelter, Machine> MachineBySmelter = new Dictionary<Smelter, Machine>();
        private static readonly List<Machine> Machines = new List<Machine>();
        /// <summary>
        /// A HashSet, so each machine renderer is recorded at most once however often it is added.
        /// </summary>
        private static readonly HashSet<Renderer> MachineHidden = new HashSet<Renderer>();
        /// <summary>
        /// Typed ref accessors into Windmill's private fields. Reads and writes go straight to the
        /// field without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Windmill, Transform> Propeller = AccessTools.FieldRefAccess<Windmill, Transform>("m_propeller");
        private static readonly AccessTools.FieldRef<Windmill, Transform> Bom = AccessTools.FieldRefAccess<Windmill, Transform>("m_bom");
        /// <summary>
        /// Kept as a FieldInfo rather than a typed ref accessor, so its value comes back through
        /// reflection as an object.
        /// </summary>
        private static readonly System.Reflection.FieldInfo GrindstoneField = AccessTools.Field(typeof(Windmill), "m_grindstone");
        private static readonly Dictionary<Component, Machine> MachineByOwner = new Dictionary<Component, Machine>();
        /// <summary>
        /// Two-level table from machine to light to Pair. The inner dictionary must exist before a
        /// light can be added under a machine.
        /// </summary>
        private static readonly Dictionary<Machine, Dictionary<Tracked, Pair>> Pairs = new Dictionary<Machine, Dictionary<Tracked, Pair>>();
        private static readonly List<Pair> s_counting = new List<Pair>();
        /// <summary>
        /// Stack of integers, so the most recently pushed value is the first one handed back.
        /// </summary>
        private static readonly Stack<int> s_pairFree = new Stack<int>();

        /// <summary>
        /// Indexed lookup from an int to its Machine. The field is not readonly, so the array can
        /// be replaced with one of another length.
        /// </summary>
        private static Machine[] s_casterMachine = new Machine[256];
        /// <summary>
        /// One-element array whose only value is 0.
        /// </summary>
        private static readonly uint[] s_zero = new uint[1];

        /// <summary>
        /// Pairs a TreeLog with the renderers that belong to it.
        /// </summary>
        private sealed class Log
        {
            internal TreeLog TreeLog;
            internal Renderer[] Renderers;
        }

        private static readonly List<Log> Logs = new List<Log>(16);
        private static readonly HashSet<Renderer> LogHidden = new HashSet<Renderer>();
        private static readonly List<Transform> Colliderless = new List<Transform>(256);
        /// <summary>
        /// Caches a bool per int key, so the answer for a key is worked out once and then read
        /// back.
        /// </summary>
        private static readonly Dictionary<int, bool> s_colliderless = new Dictionary<int, bool>();
        private static readonly List<ParticleCaster> Particles = new List<ParticleCaster>(64);

        /// <summary>
        /// Maps a source material to a derived material, so each source gets at most one derived
        /// copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> Sheets = new Dictionary<Material, Material>();
        private static int s_sheetPass = -2;
        /// <summary>
        /// Shader property names are turned into integer IDs once at type load, so per-frame
        /// material and global property calls skip hashing the string.
        /// </summary>
        private static readonly int SheetCutId = Shader.PropertyToID("_WireSheetCut");

        private static readonly List<Renderer> ChangedPieceRenderers = new List<Renderer>(16);

        private static readonly List<Renderer> SwappedRenderers = new List<Renderer>(32);
        private static readonly HashSet<Renderer> SwappedParts = new HashSet<Renderer>();
        private static readonly List<MeshFilter> SwappedFilters = new List<MeshFilter>(16);

        private static readonly List<Tracked> Lights = new List<Tracked>();
        private static readonly Dictionary<Light, Tracked> ByLight = new Dictionary<Light, Tracked>();
        private static readonly AccessTools.FieldRef<LightLod, bool> ShadowLod = AccessTools.FieldRefAccess<LightLod, bool>("m_shadowLod");
        /// <summary>
        /// IDs for the global and per-material properties through which light lists, counts, shadow
        /// map arrays and native shadow ranges are handed to the shaders.
        /// </summary>
        private static readonly int LightsId = Shader.PropertyToID("_WireShadowLights");
        private static readonly int CountId = Shader.PropertyToID("_WireShadowCount");
        private static readonly int DynMapsId = Shader.PropertyToID("_WireDynMaps");
        private static readonly int DynActiveId = Shader.PropertyToID("_WireDynActive");
        private static readonly int CenterId = Shader.PropertyToID("_WireLightCenter");
        private static readonly int CountIndexId = Shader.PropertyToID("_WireCountIndex");
        private static readonly int CountSlotId = Shader.PropertyToID("_WireCountSlot");
        private static readonly int FarDynMapsId = Shader.PropertyToID("_WireFarDynMaps");
        private static readonly int FrontBackId = Shader.PropertyToID("_WireFrontBack");
        private static readonly int DynPhysicalId = Shader.PropertyToID("_WireDynPhysicalSlot");
        /// <summary>
        /// Per-renderer yes or no answers, so each renderer is classified once.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> ClothRenderers = new Dictionary<Renderer, bool>();
        private static readonly List<Material> ClothMats = new List<Material>();
        /// <summary>
        /// Keyed by a value tuple of source material, shader and flag, so each combination of the
        /// three yields its own cached material.
        /// </summary>
        private static readonly Dictionary<(Material, Shader, bool), Material> ClipMaterials =
            new Dictionary<(Material, Shader, bool), Material>();
        private static readonly Dictionary<Material, Material> ItemCuts = new Dictionary<Material, Material>();
        /// <summary>
        /// Keeps the material array built for each renderer, so it can be reused rather than
        /// rebuilt.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> ItemCutsOf = new Dictionary<Renderer, Material[]>();
        private static readonly List<Material> ItemMats = new List<Material>(4);
        private static readonly int NearCutId = Shader.PropertyToID("_WireNearCut");
        private static readonly int NativeMovingNearId = Shader.PropertyToID("_WireNativeMovingNearMaps");
        private static readonly int NativeMovingFarId = Shader.PropertyToID("_WireNativeMovingFarMaps");
        private static readonly int NativeMovingSourceId = Shader.PropertyToID("_WireNativeMovingSource");
        private static readonly int NativeMovingCubeId = Shader.PropertyToID("_WireNativeMovingCube");
        private static readonly int MovingFaceId = Shader.PropertyToID("_WireMovingFace");
        private static readonly int MovingCubeIndexId = Shader.PropertyToID("_WireMovingCubeIndex");
        private static readonly int MovingResId = Shader.PropertyToID("_WireMovingRes");
        private static readonly int NativeMovingActiveId = Shader.PropertyToID("_WireNativeMovingActive");
        private static readonly int NativeMovingRangesId = Shader.PropertyToID("_WireNativeMovingInvRanges");
        private static readonly int DynFaceMaskId = Shader.PropertyToID("_WireDynFaceMask");
        private static readonly int NativeInvRangeId = Shader.PropertyToID("_WireNativeInvRange");
        private static readonly int NativeActiveId = Shader.PropertyToID("_WireNativeActive");
        private static readonly int NativeRangesId = Shader.PropertyToID("_WireNativeInvRanges");
        private static readonly int NearCountId = Shader.PropertyToID("_WireNearCount");

        /// <summary>
        /// Orders slot indices by squared distance from s_sortCam to each slot's Center, nearest
        /// first. Squared lengths keep the same order as true distances without a square root. For
        /// example, centers 3 and 5 units away compare as 9 and 25. The lambda reads s_sortSlots
        /// and s_sortCam when it runs, so both must be set before any sort uses it.
        /// </summary>
        private static readonly Comparison<int> NearerFirst =
            (a, b) =>
            {
                Vector3 p = s_sortSlots[a].Center - s_sortCam, q = s_sortSlots[b].Center - s_sortCam;
                return p.sqrMagnitude.CompareTo(q.sqrMagnitude);
            };
        private static readonly Dictionary<Renderer, int> RippledMasks = new Dictionary<Renderer, int>();

        private static readonly List<Rippled> s_rippled = new List<Rippled>();
        /// <summary>
        /// Cached result per source material: the ripple material and an int stored beside it as
        /// "skinned".
        /// </summary>
        private static readonly Dictionary<Material, (Material ripple, int skinned)> RippleCache =
            new Dictionary<Material, (Material, int)>();
        private static readonly int RippleDistanceId = Shader.PropertyToID("_RippleDistance");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int RippleDepthId = Shader.PropertyToID("_WireRippleDepth");
        private static readonly int RippleParamsId = Shader.PropertyToID("_WireRippleParams");
        /// <summary>
        /// unity_LightShadowBias is Unity's built-in shader variable for the active light's shadow
        /// bias.
        /// </summary>
        private static readonly int ShadowBiasId = Shader.PropertyToID("unity_LightShadowBias");
        /// <summary>
        /// Keyed by an int, not by the Renderer object itself.
        /// </summary>
        private static readonly Dictionary<int, Mesh> WallOfRenderer = new Dictionary<int, Mesh>();
        private static readonly Dictionary<Mesh, Mesh> FlatMeshes = new Dictionary<Mesh, Mesh>();
        private static readonly int TessId = Shader.PropertyToID("_Tess");
        private static readonly int DisplacementId = Shader.PropertyToID("_Displacement");
        /// <summary>
        /// Maps a source mesh to a derived mesh, so each source mesh is processed once. FlatMeshes
        /// above works the same way.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> LoweredMeshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Dictionary lookups on Vector3 use exact component equality, so only positions with
        /// identical x, y and z share an entry. Nearly equal points stay apart.
        /// </summary>
        private static readonly Dictionary<Vector3, Vector3> s_weld = new Dictionary<Vector3, Vector3>();
        /// <summary>
        /// A single shared property block. Any values left in it from an earlier use stay until
        /// cleared or overwritten, so each use must fill it for its own renderer.
        /// </summary>
        private static readonly MaterialPropertyBlock s_ownProps = new MaterialPropertyBlock();
        private static readonly List<Rippled> s_movingParts = new List<Rippled>();
        private static readonly List<RippledFace> s_movingFaces = new List<RippledFace>();
        private static readonly HashSet<Renderer> s_effectSkip = new HashSet<Renderer>();
        private static readonly int ReceiverInverseId = Shader.PropertyToID("_WireInvRelativeVP");
        private static readonly int ReceiverEyeId = Shader.PropertyToID("_WireReceiverEye");

        /// <summary>
        /// Internal, so other classes in the assembly can read and change these item lists
        /// directly.
        /// </summary>
        internal static readonly List<ItemDrop> Items = new List<ItemDrop>();
        internal static readonly List<ItemDrop> Resting = new List<ItemDrop>();
        internal static readonly List<ItemDrop> FarItems = new List<ItemDrop>();
        /// <summary>
        /// Starts at -100, far below any frame count the game reaches, so startup never looks like
        /// a recent change. _standChangedFrame below starts the same way.
        /// </summary>
        private static int _dropChangedFrame = -100;
        private static readonly List<Swing> Swings = new List<Swing>();

        private static readonly List<Placement> Placements = new List<Placement>();

        /// <summary>
        /// Six planes, the count of a camera frustum as produced by
        /// GeometryUtility.CalculateFrustumPlanes. The other Plane[6] buffers here have the same
        /// shape.
        /// </summary>
        private static readonly Plane[] PlacementView = new Plane[6];
        /// <summary>
        /// -1 matches no real frame number, so the first frame never looks already handled.
        /// s_prepFrame and s_faceFrame start the same way.
        /// </summary>
        private static int s_viewFrame = -1;

        private static readonly Plane[] InteractView = new Plane[6];

        private static readonly List<Piece> s_newLights = new List<Piece>(4);
        private static readonly HashSet<Renderer> SwingHidden = new HashSet<Renderer>();

        private static readonly Dictionary<ItemDrop, DropCaster> Drops = new Dictionary<ItemDrop, DropCaster>();
        private static readonly List<DropCaster> PlacedDrops = new List<DropCaster>();
        private static readonly HashSet<Renderer> DropVisuals = new HashSet<Renderer>();
        private static readonly List<ItemDrop> LostDrops = new List<ItemDrop>();

        private static readonly List<Character> GoneCharacterScratch = new List<Character>(16);
        /// <summary>
        /// One Search per tracked light at most, since the light is the key.
        /// </summary>
        private static readonly Dictionary<Tracked, Search> s_searches = new Dictionary<Tracked, Search>();
        private static readonly List<Tracked> s_searchAsks = new List<Tracked>(8);
        /// <summary>
        /// Not readonly, so this buffer can be replaced with a larger array.
        /// </summary>
        private static Tracked[] s_searchFlight = new Tracked[8];
        /// <summary>
        /// Budget in Stopwatch ticks: one second's ticks divided by 2000, which is half a
        /// millisecond. With a frequency of 10,000,000 ticks per second, this gives 5000 ticks.
        /// </summary>
        private static readonly long PrepBudget = Stopwatch.Frequency / 2000L;
        private static readonly Dictionary<Tracked, Prep> s_preps = new Dictionary<Tracked, Prep>();
        private static int s_prepFrame = -1;
        /// <summary>
        /// Sorts by Priority ascending, so lower values come first.
        /// </summary>
        private static readonly Comparison<Tracked> ByPriority = (a, b) => a.Priority.CompareTo(b.Priority);
        private static readonly List<Light> PieceLights = new List<Light>();
        private static readonly List<Light> GoneLights = new List<Light>();
        /// <summary>
        /// Ref accessor to LightLod's private m_baseRange. BaseRange further down reads the same
        /// field.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightLod, float> LodBaseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");
        private static int s_pieceLayer = -1;

        private static readonly List<StandCaster> Stands = new List<StandCaster>();
        private static readonly List<StandCaster> PendingStands = new List<StandCaster>();
        private static readonly HashSet<Renderer> StandVisuals = new HashSet<Renderer>();
        private static int _standChangedFrame = -100;

        /// <summary>
        /// HashSet of pieces, so a piece appears at most once.
        /// </summary>
        private static readonly HashSet<Piece> Ghosts = new HashSet<Piece>();

        private static readonly List<Renderer> Effects = new List<Renderer>(128);
        private static readonly List<Renderer> EffectScratch = new List<Renderer>(16);
        private static int s_batchPass = -2;
        /// <summary>
        /// Two arrays of equal length 512. Neither is readonly, so both can be replaced.
        /// </summary>
        private static Entry[] s_entries = new Entry[512];
        private static Entry[] s_sorted = new Entry[512];
        /// <summary>
        /// Groups entry indices under an int key, and s_casterOrder keeps the keys in a list.
        /// </summary>
        private static readonly Dictionary<int, List<int>> s_byCaster = new Dictionary<int, List<int>>();
        private static readonly List<int> s_casterOrder = new List<int>();

        private static readonly List<Job> s_jobs = new List<Job>();
        private static readonly int EntriesId = Shader.PropertyToID("_WireEntries");
        private static readonly int EntryStartId = Shader.PropertyToID("_WireEntryStart");
        private static readonly int EntryCountId = Shader.PropertyToID("_WireEntryCount");
        private static readonly List<int> FaceRenderers = new List<int>();
        private static readonly List<RectInt> FaceRects = new List<RectInt>();
        private static readonly List<int> LightCasters = new List<int>();
        private static readonly List<int> LightCasterFaces = new List<int>();
        /// <summary>
        /// Length 6, one slot per face of a single cube.
        /// </summary>
        private static readonly int[] FaceKindsNow = new int[6];
        /// <summary>
        /// 576 is 96 slots times 6 faces, so a slot's faces sit in one block of six entries.
        /// DynFaceReasons, DynFaceHash, DynFaceLp and DynFaceStable have the same layout.
        /// </summary>
        private static readonly int[] DynFaceKinds = new int[576];
        private static readonly int[] DynFaceReasons = new int[576];

        private static readonly List<Caster> Casters = new List<Caster>();

        private static readonly List<Group> Groups = new List<Group>();

        /// <summary>
        /// Each element starts null when the array is created, so a bucket's list must be made
        /// before first use.
        /// </summary>
        private static readonly List<int>[] MovingGrid = new List<int>[256];   // 16x16 coarse buckets
        private static readonly List<int> MovingGridTouched = new List<int>(64);
        /// <summary>
        /// A separate list beside the bucket grid, with MovingGridTouched and MovingGridQuery next
        /// to it.
        /// </summary>
        private static readonly List<int> MovingGridOverflow = new List<int>(16);
        private static readonly List<int> MovingGridQuery = new List<int>(128);
        /// <summary>
        /// Keeps an int count per renderer.
        /// </summary>
        private static readonly Dictionary<Renderer, int> SubCounts = new Dictionary<Renderer, int>();

        private static readonly List<DropCaster> SettleQueue = new List<DropCaster>();

        /// <summary>
        /// Starts at -10, a time before the game clock's zero. _fillUntil and _spawnedAt start the
        /// same way.
        /// </summary>
        private static float _arrivalStreamUntil = -10f;

        private static readonly List<Fragment> Fragments = new List<Fragment>(32);

        /// <summary>
        /// LayerMask.NameToLayer returns -1 when no layer has this name, so the value is -1 if the
        /// game has no "effect" layer.
        /// </summary>
        private static readonly int EffectLayer = LayerMask.NameToLayer("effect");
        private static readonly List<Vector4> GatherLights = new List<Vector4>(64);
        private static readonly List<int> DynCandidates = new List<int>();

        /// <summary>
        /// Length 96, the slot count that the 576-entry face arrays multiply by 6. DynDraw,
        /// DynPartial, DynCharFaces and DynOrigin are also 96 long.
        /// </summary>
        private static readonly int[] DynFaces = new int[MaxSlots];
        private static readonly int[] DynDraw = new int[MaxSlots];
        private static readonly int[] DynFaceHash = new int[576];
        private static readonly int[] DynFaceLp = new int[576];
        private static readonly int[] FaceHashNow = new int[6];
        private static readonly int[] StableHashNow = new int[6];
        private static readonly int[] DynFaceStable = new int[576];
        private static readonly int[] DynPartial = new int[MaxSlots];
        private static readonly int[] DynCharFaces = new int[MaxSlots];
        private static readonly Vector3[] DynOrigin = new Vector3[MaxSlots];
        /// <summary>
        /// Axis for each cube face, in the order +X, -X, +Y, -Y, +Z, -Z, which is the order of
        /// Unity's CubemapFace values.
        /// </summary>
        private static readonly Vector3[] FaceForward =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };
        /// <summary>
        /// Up vector for each face, in the same order as FaceForward.
        /// </summary>
        private static readonly Vector3[] FaceUp =
        {
            Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down
        };
        /// <summary>
        /// Static initializers in one file run in declaration order, so FaceForward and FaceUp are
        /// already set when BuildFaceViews runs.
        /// </summary>
        private static readonly Matrix4x4[] FaceViewBasis = BuildFaceViews();
        /// <summary>
        /// Keeps each character's renderer array, so it can be reused rather than gathered again.
        /// </summary>
        private static readonly Dictionary<Character, Renderer[]> CharacterRenderers = new Dictionary<Character, Renderer[]>();
        /// <summary>
        /// Keeps a Shader for each material.
        /// </summary>
        private static readonly Dictionary<Material, Shader> s_litSwapped = new Dictionary<Material, Shader>();
        private static readonly int LitPosId = Shader.PropertyToID("_WireLitPos");
        private static readonly int LitColorId = Shader.PropertyToID("_WireLitColor");
        private static readonly int LitCountId = Shader.PropertyToID("_WireLitCount");
        private static readonly int LitTileModeId = Shader.PropertyToID("_WireLitTileMode");
        private static readonly int LitTilesXId = Shader.PropertyToID("_WireLitTilesX");
        private static readonly int LitTilesYId = Shader.PropertyToID("_WireLitTilesY");
        /// <summary>
        /// Ref accessor to EnvMan's private m_currentPSystems array of GameObjects.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, GameObject[]> CurrentPSystems = AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");
        private static readonly int LightNormalFactorId = Shader.PropertyToID("_LightNormalFactor");
        private static readonly List<Material> s_facingSet = new List<Material>();
        private static float _fillUntil = -10f;
        private static readonly Plane[] FillFrustum = new Plane[6];
        private static float _spawnedAt = -10f;
        private static int s_faceFrame = -1;
        private static readonly List<Renderer> Renderers = new List<Renderer>();
        private static readonly Plane[] Frustum = new Plane[6];
        private static readonly HashSet<Transform> Roots = new HashSet<Transform>();
        /// <summary>
        /// Not readonly, so this buffer can be replaced with a larger array. ProxyHits further
        /// down, with 64 entries, is likewise not readonly.
        /// </summary>
        private static Collider[] Hits = new Collider[2048];
        private static readonly Dictionary<Material, bool> TagCache = new Dictionary<Material, bool>();
        private static readonly Dictionary<Mesh, bool> SheetCache = new Dictionary<Mesh, bool>();
        private static readonly Dictionary<Material, bool> CasterCache = new Dictionary<Material, bool>();
        private static readonly List<Material> Materials = new List<Material>();
        /// <summary>
        /// Ref accessor to LightFlicker's private m_basePosition. FlickerBaseIntensity reaches
        /// m_baseIntensity the same way.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightFlicker, Vector3> FlickerBase = AccessTools.FieldRefAccess<LightFlicker, Vector3>("m_basePosition");
        private static readonly List<LODGroup> s_lodGroups = new List<LODGroup>();
        /// <summary>
        /// Starts with capacity for 4096 entries, so the dictionary can hold that many before it
        /// has to resize.
        /// </summary>
        private static readonly Dictionary<int, bool> FarLods = new Dictionary<int, bool>(4096);
        private static Collider[] ProxyHits = new Collider[64];
        private static readonly AccessTools.FieldRef<LightLod, float> BaseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");
        private static readonly Plane[] ReassignFrustum = new Plane[6];
        private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBaseIntensity = AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
        private static readonly int LightNowId = Shader.PropertyToID("_WireLightNow");
        private static readonly int TiledPosId = Shader.PropertyToID("_WireTiledPos");
        private static readonly int TiledCountId = Shader.PropertyToID("_WireTiledCount");
        private static readonly int TiledColorId = Shader.PropertyToID("_WireTiledColor");
        private static readonly int TileLightsId = Shader.PropertyToID("_WireTileLights");
        private static readonly int TiledRectId = Shader.PropertyToID("_WireTiledRect");
        private static readonly int WireScreenId = Shader.PropertyToID("_WireScreen");
        private static readonly int WireZId = Shader.PropertyToID("_WireZ");
        private static readonly int AttenId = Shader.PropertyToID("_WireAtten");
        private static readonly int CapturingId = Shader.PropertyToID("_WireCapturing");
        private static readonly int SrcId = Shader.PropertyToID("_WireSrc");
        private static readonly int DstId = Shader.PropertyToID("_WireDst");
        private static readonly int CamToWorldId = Shader.PropertyToID("_WireCamToWorld");
        private static readonly int InvProjId = Shader.PropertyToID("_WireInvProj");
        private static readonly int CamPosId = Shader.PropertyToID("_WireCamPos");
        /// <summary>
        /// One ID for each of four tiers, so the tier number 0 to 3 picks the property to set.
        /// </summary>
        private static readonly int[] TierIds =
        {
            Shader.PropertyToID("_WireTier0"), Shader.PropertyToID("_WireTier1"),
            Shader.PropertyToID("_WireTier2"), Shader.PropertyToID("_WireTier3")
        };
        private static readonly int MapTierId = Shader.PropertyToID("_WireMapTier");
        private static readonly int MapCubeId = Shader.PropertyToID("_WireMapCube");
        private static readonly int TierResId = Shader.PropertyToID("_WireTierRes");
        private static readonly int TieredId = Shader.PropertyToID("_WireTiered");

        private sealed partial class Tracked
        {
            /// <summary>
            /// Per-light record holding the Light itself, its LightLod and its LightFlicker.
            /// </summary>
            internal Light Light;
            internal LightLod Lod;
            internal LightFlicker Flicker;
            internal bool FlickerLooked;
            internal int KeptChange;
            internal bool StagedNativeReady;
            internal Vector3 CacheCenter;
            /// <summary>
            /// PromotionTo and PromotionFrom let one Tracked refer to another in either direction.
            /// </summary>
            internal Tracked PromotionTo;
            internal Tracked PromotionFrom;
            internal float Reach;
            internal float Priority;
            internal bool Tiny;
            internal bool Item;
            internal ItemStand Stand;
            internal bool Instant;
            internal bool Temporary;
            internal int MapStamp;
            internal Rigidbody Body;
            internal bool Rolling;
            internal bool Staged;
            internal int NearProxies;
            internal Vector3 Center;
            internal bool Dirty;
            internal float DirtyAt;
            internal int DoorFaces;
            internal bool DoorPrepared;
            internal bool ProxiesStale;
            internal float RegisteredAt;
            internal bool Interact;
            internal bool Ready;
            internal bool SizeOnly;
            internal float Fade;
            internal bool SnapOnFirstMap;
            /// <summary>
            /// Stores a shadow mode of Unity's LightShadows type, along with an LOD flag, strength
            /// and near plane value beside it.
            /// </summary>
            internal LightShadows OriginalShadows;
            internal bool OriginalShadowLod;
            internal bool Suppressed;
            internal bool Sconce;
            internal bool FakeFlame;
            internal float OriginalShadowStrength;
            internal float OriginalShadowNearPlane;
            internal Vector3 RootPos;
            internal Quaternion RootRot;
            /// <summary>
            /// Two tier fields sit side by side, one for the wanted tier and one for the rendered
            /// tier, with RenderRange next to them.
            /// </summary>
            internal int WantTier;
            internal int RenderTier;
            internal float RenderRange;
            internal float WaitUntil;
        }
    }
}
