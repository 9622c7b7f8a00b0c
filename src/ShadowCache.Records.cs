/*
 * Harmony patches raise a shared interaction counter in a prefix before a player places a piece or
 * uses an item stand, and lower it in a finalizer afterwards, so the counter is above zero only
 * while one of those game methods is running. A postfix on weather particle enabling passes newly
 * enabled particle systems to LitSwap and FacingApply when their flags are set. The nested classes
 * and structs are plain records that ShadowCache fills and reads. They hold per-light tracking,
 * collider searches, moving doors, recent placements, dropped and mounted items, cached caster
 * bounds and GPU job data.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro
{
    internal sealed partial class ShadowCache : MonoBehaviour
    {
        /// <summary>
        /// The Prefix counts the call in, and the Finalizer counts it out. Harmony runs a finalizer
        /// even when the patched method throws, so the counter cannot stay raised after a failed
        /// placement.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacedByPlayer
        {
            private static void Prefix() { s_interaction++; }
            /// <summary>
            /// The guard keeps the counter from going below zero. Returning __exception unchanged
            /// lets Harmony rethrow any error from the game method rather than swallow it.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (s_interaction > 0)
                    s_interaction--;
                return __exception;
            }
        }

        /// <summary>
        /// Same counting pattern as PlacedByPlayer, here around taking an item from a stand.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "Interact")]
        private static class StandTaken
        {
            private static void Prefix() { s_interaction++; }
            private static Exception Finalizer(Exception __exception)
            {
                if (s_interaction > 0)
                    s_interaction--;
                return __exception;
            }
        }

        /// <summary>
        /// Same counting pattern again, around putting an item onto a stand.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "UseItem")]
        private static class StandGiven
        {
            private static void Prefix() { s_interaction++; }
            private static Exception Finalizer(Exception __exception)
            {
                if (s_interaction > 0)
                    s_interaction--;
                return __exception;
            }
        }
        private sealed partial class Tracked
        {
            /// <summary>
            /// Index fields start at -1, which no valid index can equal, so a new record reads as
            /// not yet assigned.
            /// </summary>
            internal int KeptTier = -1;
            internal int KeptCube = -1;
            internal float NativeCacheRange = 1f;
            internal int Slot = -1;
            /// <summary>
            /// Both time stamps start well before time zero.
            /// </summary>
            internal float LitAt = -10f;
            internal int ReleasedFrame = -1;
            internal float NearEligibleSince = -1f;
            internal float LastNearPromotionAt = -100f;
            /// <summary>
            /// sbyte leaves room for -1 as a third value next to 0 and 1.
            /// </summary>
            internal sbyte CanMove = -1;
            /// <summary>
            /// Every list is created with the record, so code can add to it at once without a null
            /// check.
            /// </summary>
            internal List<Renderer> Explicit = new List<Renderer>();
            internal List<Renderer> Sheets = new List<Renderer>();
            internal List<Mesh> ProxyMeshes = new List<Mesh>();
            internal List<Matrix4x4> ProxyMatrices = new List<Matrix4x4>();
            internal List<int> ExplicitSub = new List<int>();
            internal List<Renderer> Direct = new List<Renderer>();
            internal List<int> DirectSub = new List<int>();
            internal int Face = -1;
            internal List<Transform> AddedRoots = new List<Transform>();
            internal int RenderCube = -1;
            internal float WaitSince = -1f;
            internal List<Animator> Animators = new List<Animator>();
            internal List<AnimatorCullingMode> AnimatorModes = new List<AnimatorCullingMode>();
        }

        private sealed class Search
        {
            internal Vector3 Center;
            internal float Range;
            internal Collider[] Found;
            /// <summary>
            /// Count starts at -1, which no real collider count can equal, so it is never mistaken
            /// for an empty result.
            /// </summary>
            internal int Count = -1;
        }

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

        private sealed class Placement
        {
            internal Transform Root;
            internal Renderer[] Renderers;
            internal Vector3 Center;
            internal float Radius;
            internal int Hash;
            internal int Frame;
            internal float Until;
        }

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
            internal bool Loose;
            internal Vector3 PlacedCenter;
            internal float PlacedRadius;
        }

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

        /// <summary>
        /// Cached bounds of one shadow caster, with the renderer it came from.
        /// </summary>
        private struct Caster
        {
            internal Renderer Renderer;
            internal Bounds Bounds;
            internal int Subs;
            internal float Radius;
            internal Material Sheet;
            internal int Rippled;
            internal bool Item;
            /// <summary>
            /// Sends FacesFor the vector from the light position lp to the bounds center, together
            /// with this caster's radius.
            /// </summary>
            internal int Faces(Vector3 lp)
            {
                return FacesFor(Bounds.center - lp, Radius);
            }
        }

        /// <summary>
        /// Start and Count name a range of Count items beginning at index Start.
        /// </summary>
        private sealed class Group
        {
            internal Vector3 Center;
            internal float Radius;
            internal int Hash;
            internal bool Character;
            internal bool Volatile = false;
            internal int Kind;
            internal UnityEngine.Object Owner;
            internal int Start;
            internal int Count;
        }

        private sealed class Fragment
        {
            internal Renderer[] Array;
            internal int Frame;
            internal int Id;
            internal Vector3 At;
            /// <summary>
            /// The lists start with room for 8 entries.
            /// </summary>
            internal List<Renderer> Renderers = new List<Renderer>(8);
            internal List<Rigidbody> Bodies = new List<Rigidbody>(8);
        }

        [HarmonyPatch(typeof(EnvMan), "SetParticleArrayEnabled")]
        private static class WeatherParticlesOn
        {
            /// <summary>
            /// Calls that disable particles return at once, so only systems being switched on are
            /// changed. The two flags are checked on their own, so both updates can run on the same
            /// array.
            /// </summary>
            private static void Postfix(GameObject[] psystems, bool enabled)
            {
                if (!enabled)
                    return;
                if (LitWanted)
                    LitSwap(psystems);
                if (FacingWanted)
                    FacingApply(psystems);
            }
        }

        private sealed class Prep
        {
            internal Tracked Tracked;
            internal int Next;
            internal Component Own;
            internal Vector3 Center;
            /// <summary>
            /// The roots list is sized for 256 transforms up front.
            /// </summary>
            internal List<Transform> Roots = new List<Transform>(256);
        }

        private struct AreaState
        {
            internal bool Ready;
            internal float At;
        }

        private struct Change
        {
            internal Vector3 Center;
            internal float Radius;
        }

        /// <summary>
        /// Values are numbered from 0 in the order listed, with Other as the default.
        /// </summary>
        private enum ChangeKind
        {
            Other,
            Placed,
            Broken,
            Machine,
            Swapped
        }

        private struct Entry
        {
            public Matrix4x4 Vp;
            public Vector4 Center;
            public Vector4 Extra;
        }

        private struct Job
        {
            public Tracked Tracked;
            public int Slice, Cube, Face;
            public RectInt Touched;
        }

        private struct ParticleCaster
        {
            internal ParticleSystemRenderer Renderer;
            internal ParticleSystem Ps;
            internal Material Sheet;
        }

        private struct Rippled
        {
            internal Renderer Renderer;
            internal Material Material;
            internal int Sub;
            internal int Pass;
        }

        /// <summary>
        /// Links a range of Count entries beginning at Start to one slice and face. It also holds
        /// that face's light position, near and range values and viewport rectangle.
        /// </summary>
        private struct RippledFace
        {
            internal int Slice, Face, Start, Count;
            internal Vector3 Light;
            internal float Near, Range;
            internal Rect Rect;
        }
    }
}
