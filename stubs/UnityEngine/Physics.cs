// Stand-in for the engine's physics queries: rays against the live box and sphere colliders (axis-aligned, no
// rotation or scale), the built-in layers, and rigid bodies as markers of moving objects. No simulation runs.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }

        public Rigidbody? attachedRigidbody => GetComponent<Rigidbody>();

        /// <summary>Distance along the unit direction to the first point of the surface, and the normal there.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; }

        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.position + center;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = default;
            for (int i = 0; i < 3; i++)
            {
                float lo = c[i] - size[i] * 0.5f, hi = c[i] + size[i] * 0.5f;
                if (MathF.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < lo || origin[i] > hi) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo - origin[i]) / dir[i], t2 = (hi - origin[i]) / dir[i];
                if (MathF.Min(t1, t2) > near)
                {
                    near = MathF.Min(t1, t2);
                    normal = default;
                    normal[i] = -MathF.Sign(dir[i]);
                }
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            distance = near;
            return near >= 0f && near <= far;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; }

        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.position + center, oc = origin - c;
            float b = Vector3.Dot(oc, dir), disc = b * b - Vector3.Dot(oc, oc) + radius * radius;
            distance = disc < 0f ? -1f : -b - MathF.Sqrt(disc);
            normal = (origin + dir * distance - c).normalized;
            return distance >= 0f;
        }
    }

    public sealed class Rigidbody : Component { }

    public static class Physics
    {
        /// <summary>The nearest hit within maxDistance among the live colliders on the layers of layerMask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            hitInfo = default;
            // This stub tests every live collider because it has no enabled or active state.
            // Unity's Raycast skips disabled colliders and the colliders of inactive objects.
            foreach (var col in Object.Live.OfType<Collider>())
            {
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (col.Cast(origin, dir, out float d, out Vector3 n) && d <= maxDistance &&
                    (hitInfo.collider is null || d < hitInfo.distance))
                    hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = col };
            }
            return hitInfo.collider is not null;
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName) =>
            string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}
