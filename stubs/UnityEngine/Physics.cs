/*
 * Stand-in for the Unity engine: layers and sphere overlap queries over the scene's colliders
 * (a collider is hit when its bounds reach into the sphere), and the batched query job, run at
 * once. Not the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
        };
        /// <summary>The layer's index, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
    }

    public static class Physics
    {
        /// <summary>The enabled colliders of active objects in the mask whose bounds reach into the sphere.</summary>
        internal static IEnumerable<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
            => GameObject.All.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.components.OfType<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                            && c.bounds.SqrDistance(position) <= radius * radius);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var n = 0;
            foreach (var c in Overlap(position, radius, layerMask, queryTriggerInteraction))
            {
                if (n == results.Length) break;
                results[n++] = c;
            }
            return n;
        }
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;
        public QueryParameters(int layerMask = -5, bool hitMultipleFaces = false, QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    public struct ColliderHit
    {
        private readonly Collider _collider;
        internal ColliderHit(Collider collider) => _collider = collider;
        public Collider collider => _collider;
        /// <summary>0 for an empty hit, which ends a command's results.</summary>
        public int instanceID => _collider == null ? 0 : _collider.GetInstanceID();
    }

    public struct OverlapSphereCommand
    {
        public Vector3 point;
        public float radius;
        public QueryParameters queryParameters;
        public OverlapSphereCommand(Vector3 point, float radius, QueryParameters queryParameters)
        {
            this.point = point;
            this.radius = radius;
            this.queryParameters = queryParameters;
        }

        /// <summary>Runs every command now; each writes at most maxHits results into its own run of the results.</summary>
        public static JobHandle ScheduleBatch(NativeArray<OverlapSphereCommand> commands, NativeArray<ColliderHit> results, int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            for (var i = 0; i < commands.Length; i++)
            {
                var c = commands[i];
                var k = 0;
                foreach (var hit in Physics.Overlap(c.point, c.radius, c.queryParameters.layerMask, c.queryParameters.hitTriggers).Take(maxHits))
                    results[i * maxHits + k++] = new ColliderHit(hit);
                if (k < maxHits) results[i * maxHits + k] = default;
            }
            return new JobHandle();
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>Jobs here run when scheduled, so every handle is complete.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }
}
