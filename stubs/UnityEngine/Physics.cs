// Stand-in for the engine's physics queries: colliders as plain shapes (axis-aligned boxes, spheres, upright
// capsules) on named layers, and sphere overlaps, ray casts and sphere casts over the active ones.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        public Vector3 worldCenter => transform.position + transform.rotation * center;

        public abstract Bounds bounds { get; }

        public Vector3 ClosestPoint(Vector3 position) => Closest(position, 0f);

        // The nearest point of the shape grown by margin.
        internal abstract Vector3 Closest(Vector3 p, float margin);

        // Marches along the ray to the first point within margin of the shape (0 when the origin is inside).
        internal bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float margin, out float distance)
        {
            distance = 0f;
            float travelled = 0f;
            for (int i = 0; i < 256 && travelled <= maxDistance; i++)
            {
                Vector3 p = origin + dir * travelled;
                float gap = Vector3.Distance(Closest(p, margin), p);
                if (gap < 1e-3f)
                {
                    distance = travelled;
                    return true;
                }
                travelled += gap;
            }
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Box bounds here ignore the transform's rotation and scale, and Closest uses them too, so
        /// a turned box is queried as if unturned; in Unity, bounds are the world box enclosing the
        /// rotated, scaled collider.
        /// </summary>
        public override Bounds bounds => new Bounds(worldCenter, size);

        internal override Vector3 Closest(Vector3 p, float margin)
        {
            Bounds b = bounds;
            b.extents += Vector3.one * margin;
            return b.ClosestPoint(p);
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        public override Bounds bounds => new Bounds(worldCenter, Vector3.one * radius * 2f);

        internal override Vector3 Closest(Vector3 p, float margin) => Round(worldCenter, p, radius + margin);

        internal static Vector3 Round(Vector3 c, Vector3 p, float r)
        {
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;

        public override Bounds bounds => new Bounds(worldCenter, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));

        internal override Vector3 Closest(Vector3 p, float margin)
        {
            Vector3 c = worldCenter;
            float half = Mathf.Max(0f, height / 2f - radius);
            var axis = new Vector3(c.x, Mathf.Clamp(p.y, c.y - half, c.y + half), c.z);
            return SphereCollider.Round(axis, p, radius + margin);
        }
    }

    // A mesh is stood in for by its box; a non-convex one answers ClosestPoint from that box too.
    public class MeshCollider : BoxCollider
    {
        public bool convex;
    }

    public struct LayerMask
    {
        private static readonly string[] s_layers = new string[32];

        static LayerMask()
        {
            s_layers[0] = "Default"; s_layers[1] = "TransparentFX"; s_layers[2] = "Ignore Raycast"; s_layers[4] = "Water";
            s_layers[5] = "UI"; s_layers[9] = "character"; s_layers[10] = "piece"; s_layers[11] = "terrain";
            s_layers[12] = "item"; s_layers[14] = "character_net"; s_layers[15] = "static_solid"; s_layers[16] = "Default_small";
            s_layers[17] = "piece_nonsolid"; s_layers[18] = "character_ghost"; s_layers[19] = "hitbox";
            s_layers[20] = "character_noenv"; s_layers[28] = "vehicle";
        }

        public static int NameToLayer(string name) => System.Array.IndexOf(s_layers, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Engine.s_colliders.ToArray())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius) results[count++] = c;
            }
            return count;
        }

        /// <summary>
        /// Both casts default to every layer here, Ignore Raycast included; Unity's casts default
        /// to DefaultRaycastLayers, which leaves that layer out.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (!c.Cast(origin, dir, maxDistance, radius, out float distance)) continue;
                // A collider the sphere already touches at the origin gets distance 0 and the
                // shape's nearest point here; Unity gives such an overlap distance 0 but the zero
                // vector as point.
                results[count++] = new RaycastHit { collider = c, distance = distance, point = c.ClosestPoint(origin + dir * distance) };
            }
            return count;
        }

        /// <summary>
        /// A ray whose origin lies inside a collider hits it at distance 0 here, while Unity's ray
        /// casts report no hit for a collider that contains the origin.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, queryTriggerInteraction);
    }
}
