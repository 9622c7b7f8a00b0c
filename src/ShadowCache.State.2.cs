/*
 * Holds the shared static state of ShadowCache. It keeps registries of tracked lights, machines,
 * swinging doors, item drops and item stands, with a small record class for each kind. Scratch
 * lists, per-face arrays and cached shader property IDs are allocated once and reused. Reflection
 * accessors read private fields of game types. Four Harmony patches at the end hook Smelter.Awake,
 * Turret.Awake, Container.UpdateUseVisual and Smelter.SetAnimation, and each forwards the instance
 * to a static ShadowCache method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// Record for one registered machine. Owner is typed as Component, so one record shape can
        /// stand for a smelter, a windmill or a turret, with only the matching reference filled.
        /// </summary>
        private sealed class Machine
        {
            internal Component Owner;
            internal Smelter Smelter;
            internal Windmill Windmill;
            internal Transform Turret;
            /// <summary>
            /// Turret rotation from an earlier observation, kept so a later one can be compared
            /// with it.
            /// </summary>
            internal Quaternion LastTurn;
            /// <summary>
            /// Center and Radius below give one bounding sphere for this machine's renderers.
            /// </summary>
            internal Renderer[] Renderers;
            internal Vector3 Center;
            internal float Radius;
            internal bool Active;
            internal float Until;
            internal int StillHash;
            /// <summary>
            /// Cached caster geometry for the machine at rest, paired with RestVisibility.
            /// </summary>
            internal Caster[] RestGeometry;
            internal int RestVisibility;
        }

        /// <summary>
        /// Index list to be sorted by BudgetNearer. The capacity of 32 is preallocated so that up
        /// to 32 entries add without growing.
        /// </summary>
        private static readonly List<int> BudgetOrder = new List<int>(32);
        /// <summary>
        /// Sorts slot indices by squared distance from s_budgetCam to each slot's Center, nearest
        /// first. Squared lengths keep the same order as true distances and avoid a square root.
        /// The delegate is static and reads its inputs from static fields, so s_budgetSlots and
        /// s_budgetCam must be set before any Sort call uses it.
        /// </summary>
        private static readonly Comparison<int> BudgetNearer = (a, b) =>
        {
            var p = s_budgetSlots[a].Center - s_budgetCam;
            var dA = p.sqrMagnitude;
            return dA.CompareTo((s_budgetSlots[b].Center - s_budgetCam).sqrMagnitude);
        };
        /// <summary>
        /// Machines is the list used for iteration, and MachineBySmelter is the lookup from a
        /// smelter to its record. Both should gain and lose the same entries.
        /// </summary>
        private static readonly List<Machine> Machines = new List<Machine>();
        private static readonly Dictionary<Smelter, Machine> MachineBySmelter = new Dictionary<Smelter, Machine>();
        /// <summary>
        /// Renderers of machines in this set are treated apart from the normal caster gathering.
        /// </summary>
        private static readonly HashSet<Renderer> MachineHidden = new HashSet<Renderer>();
        /// <summary>
        /// Field accessors resolved by name once, during static initialization. They read
        /// Windmill's private propeller and bom transforms without repeating the reflection on each
        /// frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Windmill, Transform> Propeller = AccessTools.FieldRefAccess<Windmill, Transform>("m_propeller");
        private static readonly AccessTools.FieldRef<Windmill, Transform> Bom = AccessTools.FieldRefAccess<Windmill, Transform>("m_bom");
        private static readonly FieldInfo GrindstoneField = AccessTools.Field(typeof(Windmill), "m_grindstone");

        /// <summary>
        /// Lights is the list used for iteration, and ByLight finds the record for a given Light. A
        /// light with a record appears in both.
        /// </summary>
        private static readonly List<Tracked> Lights = new List<Tracked>();
        private static readonly Dictionary<Light, Tracked> ByLight = new Dictionary<Light, Tracked>();
        private static readonly AccessTools.FieldRef<LightLod, bool> ShadowLod = AccessTools.FieldRefAccess<LightLod, bool>("m_shadowLod");
        /// <summary>
        /// Per-light state. It covers the light's saved shadow settings, its assigned slot and
        /// cube, the casters gathered around it, and timing and tier values.
        /// </summary>
        private sealed class Tracked
        {
            internal Light Light;
            internal LightLod Lod;
            internal float StagedNativeRange;
            internal bool StagedNativeReady;
            internal Vector3 PublishedCenterBeforeStage;
            internal Tracked PromotionTo;
            internal Tracked PromotionFrom;
            /// <summary>
            /// Explicit and ExplicitSub are parallel lists that pair each explicit renderer with an
            /// int taken from the same position.
            /// </summary>
            internal readonly List<UnityEngine.Renderer> Explicit = new List<UnityEngine.Renderer>();
            internal readonly List<UnityEngine.Renderer> Sheets = new List<UnityEngine.Renderer>();
            /// <summary>
            /// The mesh and matrix lists are parallel by index: ProxyMatrices[i] places
            /// ProxyMeshes[i], and StructMatrices[i] places StructMeshes[i].
            /// </summary>
            internal readonly List<Mesh> ProxyMeshes = new List<Mesh>();
            internal readonly List<Matrix4x4> ProxyMatrices = new List<Matrix4x4>();
            internal readonly List<Mesh> StructMeshes = new List<Mesh>();
            internal readonly List<Matrix4x4> StructMatrices = new List<Matrix4x4>();
            internal readonly List<int> ExplicitSub = new List<int>();
            /// <summary>
            /// Face, RenderCube and Slot start at -1, which lies outside any array index, until a
            /// real value is assigned.
            /// </summary>
            internal int Face = -1;
            internal readonly List<UnityEngine.Renderer> Hide = new List<UnityEngine.Renderer>();
            internal readonly List<UnityEngine.Renderer> Show = new List<UnityEngine.Renderer>();
            internal int RenderCube = -1;
            /// <summary>
            /// AnimatorModes stores one culling mode per entry in Animators, at the same index.
            /// </summary>
            internal readonly List<Animator> Animators = new List<Animator>();
            internal readonly List<AnimatorCullingMode> AnimatorModes = new List<AnimatorCullingMode>();
            internal int Slot = -1;
            internal float Reach;
            internal float Priority;
            internal bool Tiny;
            internal bool Item;
            internal ItemStand Stand;
            internal bool Instant;
            internal Rigidbody Body;
            internal bool Rolling;
            internal bool Staged;
            internal int NearProxies;
            internal Vector3 Center;
            internal bool Dirty;
            internal float DirtyAt;
            internal int DoorFaces;
            internal bool DoorPrepared;
            internal bool Ready;
            internal float Fade;
            /// <summary>
            /// LitAt starts ten seconds before time zero, so at startup the light counts as last
            /// lit long ago. ReleasedFrame starts at -1, before the first frame.
            /// </summary>
            internal float LitAt = -10f;
            internal int ReleasedFrame = -1;
            /// <summary>
            /// Light settings captured from the Light and its LightLod, held so they can be written
            /// back later.
            /// </summary>
            internal LightShadows OriginalShadows;
            internal bool OriginalShadowLod;
            internal bool Suppressed;
            internal bool Sconce;
            internal bool FakeFlame;
            internal float OriginalShadowStrength;
            internal float OriginalShadowNearPlane;
            internal float NativeCacheRange = 1f;
            internal Vector3 RootPos;
            internal Quaternion RootRot;
            internal int WantTier;
            internal int RenderTier;
            internal float RenderRange;
        }

        /// <summary>
        /// Shader property names are turned into integer IDs once, during static initialization.
        /// Later calls then set values by ID instead of hashing the strings again.
        /// </summary>
        private static readonly int MapsId = Shader.PropertyToID("_WireShadowMaps");
        private static readonly int LightsId = Shader.PropertyToID("_WireShadowLights");
        private static readonly int CountId = Shader.PropertyToID("_WireShadowCount");
        private static readonly int CenterId = Shader.PropertyToID("_WireLightCenter");
        private static readonly int FarDynMapsId = Shader.PropertyToID("_WireFarDynMaps");
        private static readonly int DynPhysicalId = Shader.PropertyToID("_WireDynPhysicalSlot");
        /// <summary>
        /// Same nearest-first ordering as BudgetNearer, but it reads s_sortSlots and s_sortCam.
        /// Those two fields must be set before sorting with it.
        /// </summary>
        private static readonly Comparison<int> NearerFirst = (a, b) =>
        {
            var p = s_sortSlots[a].Center - s_sortCam;
            var dA = p.sqrMagnitude;
            return dA.CompareTo((s_sortSlots[b].Center - s_sortCam).sqrMagnitude);
        };
        private static readonly int DynMapsId = Shader.PropertyToID("_WireDynMaps");
        private static readonly int DynActiveId = Shader.PropertyToID("_WireDynActive");
        /// <summary>
        /// Cache of one bool per renderer, so each renderer is classified only once.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> ClothRenderers = new Dictionary<Renderer, bool>();
        private static readonly List<Material> ClothMats = new List<Material>();
        /// <summary>
        /// Derived materials keyed by source material, shader and a flag. One source material can
        /// therefore have up to two variants per shader.
        /// </summary>
        private static readonly Dictionary<(Material, Shader, bool), Material> ClipMaterials = new Dictionary<(Material, Shader, bool), Material>();
        private static readonly int NearCutId = Shader.PropertyToID("_WireNearCut");
        private static readonly int NativeMovingNearId = Shader.PropertyToID("_WireNativeMovingNearMaps");
        private static readonly int NativeMovingFarId = Shader.PropertyToID("_WireNativeMovingFarMaps");
        private static readonly int NativeMovingSourceId = Shader.PropertyToID("_WireNativeMovingSource");
        private static readonly int NativeMovingActiveId = Shader.PropertyToID("_WireNativeMovingActive");
        private static readonly int NativeMovingRangesId = Shader.PropertyToID("_WireNativeMovingInvRanges");
        private static readonly int DynFaceMaskId = Shader.PropertyToID("_WireDynFaceMask");
        private static readonly int NativeNearId = Shader.PropertyToID("_WireNativeNearMaps");
        private static readonly int NativeFarId = Shader.PropertyToID("_WireNativeFarMaps");
        private static readonly int NativeSourceId = Shader.PropertyToID("_WireNativeDepthSource");
        private static readonly int NativeInvRangeId = Shader.PropertyToID("_WireNativeInvRange");
        private static readonly int NativeActiveId = Shader.PropertyToID("_WireNativeActive");
        private static readonly int NativeRangesId = Shader.PropertyToID("_WireNativeInvRanges");
        private static readonly int FrontId = Shader.PropertyToID("_WireFront");
        private static readonly int BackId = Shader.PropertyToID("_WireBack");
        private static readonly int FarMapsId = Shader.PropertyToID("_WireFarMaps");
        private static readonly int NearCountId = Shader.PropertyToID("_WireNearCount");
        private static readonly List<Light> PieceLights = new List<Light>();
        private static readonly List<Light> GoneLights = new List<Light>();
        /// <summary>
        /// Reads LightLod's private base range by name. BaseRange below resolves the same field.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightLod, float> LodBaseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");
        private static readonly List<Swing> Swings = new List<Swing>();
        private static readonly HashSet<Renderer> SwingHidden = new HashSet<Renderer>();
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly Dictionary<ItemDrop, DropCaster> Drops = new Dictionary<ItemDrop, DropCaster>();
        private static readonly List<DropCaster> PendingDrops = new List<DropCaster>();
        private static readonly HashSet<Renderer> DropVisuals = new HashSet<Renderer>();
        private static readonly List<DropCaster> PlacedDrops = new List<DropCaster>();
        private static readonly List<ItemDrop> LostDrops = new List<ItemDrop>();
        /// <summary>
        /// Frame markers start at -100, well before frame zero, so no drop or stand change counts
        /// as recent at startup.
        /// </summary>
        private static int _dropChangedFrame = -100;
        internal static readonly List<ItemDrop> Items = new List<ItemDrop>();
        private static readonly List<StandCaster> Stands = new List<StandCaster>();
        private static readonly List<StandCaster> PendingStands = new List<StandCaster>();
        private static readonly HashSet<Renderer> StandVisuals = new HashSet<Renderer>();
        private static int _standChangedFrame = -100;
        private static readonly HashSet<Piece> Ghosts = new HashSet<Piece>();
        /// <summary>
        /// Preallocated scratch collections, reused from call to call instead of being allocated
        /// each time.
        /// </summary>
        private static readonly List<Renderer> ChangedPieceRenderers = new List<Renderer>(16);
        private static readonly List<Character> GoneCharacterScratch = new List<Character>(16);
        /// <summary>
        /// Six planes, one for each side of a camera frustum, the count GeometryUtility fills.
        /// </summary>
        private static readonly Plane[] ReassignFrustum = new Plane[6];

        private static readonly AccessTools.FieldRef<LightFlicker, Vector3> FlickerBase =
            AccessTools.FieldRefAccess<LightFlicker, Vector3>("m_basePosition");
        private static readonly List<LODGroup> s_lodGroups = new List<LODGroup>();
        /// <summary>
        /// ProxyHits and Hits are not readonly, so the arrays can be replaced with larger ones when
        /// a query needs more room.
        /// </summary>
        private static Collider[] ProxyHits = new Collider[64];
        private static readonly List<Collider> PieceColliders = new List<Collider>();
        private static readonly AccessTools.FieldRef<LightLod, float> BaseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");
        /// <summary>
        /// Four tier property IDs, addressed by tier index 0 to 3.
        /// </summary>
        private static readonly int[] TierIds = { Shader.PropertyToID("_WireTier0"), Shader.PropertyToID("_WireTier1"),
            Shader.PropertyToID("_WireTier2"), Shader.PropertyToID("_WireTier3") };
        private static readonly int MapTierId = Shader.PropertyToID("_WireMapTier");
        private static readonly int MapCubeId = Shader.PropertyToID("_WireMapCube");
        private static readonly int TierResId = Shader.PropertyToID("_WireTierRes");
        private static readonly int TieredId = Shader.PropertyToID("_WireTiered");
        private static readonly int LightNowId = Shader.PropertyToID("_WireLightNow");

        /// <summary>
        /// Number of dynamic slots. Per-slot arrays use DynCap entries, and per-face arrays use
        /// DynCap × 6 = 576, one for each cube face of each slot.
        /// </summary>
        private const int DynCap = 96;

        private static readonly List<int> DynCandidates = new List<int>();
        private static readonly int[] DynFaces = new int[DynCap];
        private static readonly int[] DynDraw = new int[DynCap];
        /// <summary>
        /// Per-face entries are indexed by slot × 6 + face. For example, slot 2, face 3 uses entry
        /// 15.
        /// </summary>
        private static readonly int[] DynFaceHash = new int[576];
        private static readonly int[] DynFaceLp = new int[576];
        /// <summary>
        /// The six-entry arrays hold values for the current light's faces, in the same face order
        /// as the 576-entry arrays.
        /// </summary>
        private static readonly int[] FaceHashNow = new int[6];
        private static readonly int[] StableHashNow = new int[6];
        private static readonly int[] DynFaceStable = new int[576];
        private static readonly int[] DynPartial = new int[DynCap];
        private static readonly Vector3[] DynOrigin = new Vector3[DynCap];
        /// <summary>
        /// FaceForward and FaceUp pair by index to give one view direction and one up vector per
        /// cube face, in the order +X, −X, +Y, −Y, +Z, −Z. FaceViewBasis is built from them once,
        /// at type initialization.
        /// </summary>
        private static readonly Vector3[] FaceForward = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        private static readonly Vector3[] FaceUp = { Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down };
        private static readonly Matrix4x4[] FaceViewBasis = BuildFaceViews();

        private static readonly Color Empty = new Color(60000f, 0f, 0f, 0f);
        private static readonly Dictionary<Character, Renderer[]> CharacterRenderers = new Dictionary<Character, Renderer[]>();
        private static readonly int FaceVPId = Shader.PropertyToID("_WireFaceVP");
        private static readonly int FaceMaskId = Shader.PropertyToID("_WireFaceMask");
        private static readonly int SliceBaseId = Shader.PropertyToID("_WireSliceBase");

        private static int s_gsPass = -2;
        /// <summary>
        /// One view-projection matrix per cube face.
        /// </summary>
        private static readonly Matrix4x4[] GsVP = new Matrix4x4[6];
        private static readonly Dictionary<int, int> GsMask = new Dictionary<int, int>();
        private static readonly List<int> GsOrder = new List<int>();
        private static readonly List<int> FaceRenderers = new List<int>();
        private static readonly List<RectInt> FaceRects = new List<RectInt>();
        private static readonly List<int> LightCasters = new List<int>();
        private static readonly List<int> LightCasterFaces = new List<int>();
        private static readonly int[] FaceKindsNow = new int[6];
        private static readonly int[] DynFaceKinds = new int[576];
        private static readonly int[] DynFaceReasons = new int[576];
        /// <summary>
        /// One shadow caster: a renderer with its bounds, a sub-part count, and a radius used for
        /// face tests.
        /// </summary>
        private struct Caster
        {
            internal UnityEngine.Renderer Renderer;
            internal Bounds Bounds;
            internal int Subs;
            internal float Radius;
            /// <summary>
            /// Selects faces by calling FacesFor with the vector from the light position lp to the
            /// bounds center, together with Radius.
            /// </summary>
            internal int Faces(Vector3 lp) => FacesFor(Bounds.center - lp, Radius);
        }

        /// <summary>
        /// A cluster of casters with a shared bounding sphere and hash. Start and Count describe a
        /// run of entries.
        /// </summary>
        private sealed class Group
        {
            internal Vector3 Center;
            internal float Radius;
            internal int Hash;
            internal bool Character;
            internal bool Volatile;
            internal int Kind;
            internal UnityEngine.Object Owner;
            internal int Start;
            internal int Count;
        }

        /// <summary>
        /// A door whose animation is being followed. Until and Ending mark when the swing stops
        /// being followed.
        /// </summary>
        private sealed class Swing
        {
            internal Door Door;
            internal Animator Animator;
            internal Renderer[] Renderers;
            internal Vector3 Center;
            internal float Radius;
            internal float Until;
            internal bool Ending;
        }

        /// <summary>
        /// Per-drop state. The Static and Current pose pairs let motion be detected. The Geometry
        /// fields record the pose, scale, hash and visibility that CachedGeometry was built for.
        /// </summary>
        private sealed class DropCaster
        {
            internal ItemDrop Item;
            internal Rigidbody Body;
            internal Renderer[] Renderers;
            internal Vector3 StaticPosition;
            internal Quaternion StaticRotation;
            internal Vector3 CurrentPosition;
            internal Quaternion CurrentRotation;
            internal float LastMotion;
            internal bool Stable;
            internal bool CanCacheGeometry;
            internal Caster[] CachedGeometry;
            internal Vector3 GeometryPosition;
            internal Vector3 GeometryScale;
            internal Quaternion GeometryRotation;
            internal int GeometryHash;
            internal int GeometryVisibility;
            internal bool Mounted;
            internal bool Placed;
            internal Vector3 PlacedCenter;
            internal float PlacedRadius;
            internal bool Handoff;
        }

        /// <summary>
        /// Per-stand state. Version and ChangedFrame record when the stand's cached Geometry was
        /// last refreshed.
        /// </summary>
        private sealed class StandCaster
        {
            internal ItemStand Stand;
            internal Renderer[] Renderers;
            internal Caster[] Geometry;
            internal Vector3 Center;
            internal float Radius;
            internal int Version;
            internal bool Handoff;
            internal int ChangedFrame;
        }

        private static readonly List<Caster> Casters = new List<Caster>();
        private static readonly List<Group> Groups = new List<Group>();
        /// <summary>
        /// Grid of 256 buckets. Array elements start as null, so a bucket list exists only once it
        /// is created. MovingGridTouched is there to record used buckets, MovingGridOverflow holds
        /// leftover entries, and MovingGridQuery holds query results.
        /// </summary>
        private static readonly List<int>[] MovingGrid = new List<int>[256];
        private static readonly List<int> MovingGridTouched = new List<int>(64);
        private static readonly List<int> MovingGridOverflow = new List<int>(16);
        private static readonly List<int> MovingGridQuery = new List<int>(128);
        private static readonly Dictionary<Renderer, int> SubCounts = new Dictionary<Renderer, int>();
        private static readonly List<Vector4> GatherLights = new List<Vector4>(64);
        private static float _arrivalStreamUntil = -10f;
        private static float _fillUntil = -10f;

        private static readonly Plane[] FillFrustum = new Plane[6];
        private static float _spawnedAt = -10f;
        private static readonly List<Renderer> ChangedForceOff = new List<Renderer>();
        private static readonly List<Renderer> ChangedShadowMode = new List<Renderer>();
        private static readonly List<ShadowCastingMode> PriorShadowModes = new List<ShadowCastingMode>();
        private static readonly List<Renderer> Renderers = new List<Renderer>();
        private static readonly Plane[] Frustum = new Plane[6];
        private static readonly HashSet<Transform> Roots = new HashSet<Transform>();
        private static Collider[] Hits = new Collider[2048];
        /// <summary>
        /// Per-material and per-mesh bool caches, so each material or mesh is classified only once.
        /// </summary>
        private static readonly Dictionary<Material, bool> TagCache = new Dictionary<Material, bool>();
        private static readonly Dictionary<Mesh, bool> SheetCache = new Dictionary<Mesh, bool>();
        private static readonly Dictionary<Material, bool> CasterCache = new Dictionary<Material, bool>();
        private static readonly List<Material> Materials = new List<Material>();
    }

    /// <summary>
    /// A postfix runs after Smelter.Awake, so the smelter has finished its own setup before it is
    /// registered.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "Awake")]
    static class MachineAwake
    {
        static void Postfix(Smelter __instance)
        {
            ShadowCache.RegisterMachine(__instance);
        }
    }

    /// <summary>
    /// Registers each turret after its Awake has run.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "Awake")]
    static class TurretAwake
    {
        static void Postfix(Turret __instance)
        {
            ShadowCache.RegisterTurret(__instance);
        }
    }
    /// <summary>
    /// Reports the container as changed only when its open visual actually switched. Calls that
    /// leave it in the same state send no notification.
    /// </summary>
    [HarmonyPatch(typeof(Container), "UpdateUseVisual")]
    static class ContainerVisual
    {
        /// <summary>
        /// Harmony passes __state from this prefix to the postfix. A missing m_open counts as
        /// closed.
        /// </summary>
        static void Prefix(Container __instance, out bool __state)
        {
            __state = __instance.m_open != null && __instance.m_open.activeSelf;
        }
        static void Postfix(Container __instance, bool __state)
        {
            // The radius passed is 0. If m_open is null, nothing is reported.
            if (__instance.m_open != null && __instance.m_open.activeSelf != __state)
                ShadowCache.PieceChanged(__instance.transform.position, 0f, __instance);
        }
    }
    /// <summary>
    /// Forwards the active flag given to SetAnimation after the original method has run.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "SetAnimation")]
    static class MachineAnim
    {
        static void Postfix(Smelter __instance, bool active)
        {
            ShadowCache.MachineAnimation(__instance, active);
        }
    }
}
