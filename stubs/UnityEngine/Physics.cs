// Plain stand-in for Unity's physics queries: a ray cast that reports every collider the ray
// passes through, with its distance. Colliders are spheres around their transform. Not Unity's
// code; only what the plugin and the other stand-ins call.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public struct Ray
    {
        internal Vector3 m_origin;
        internal Vector3 m_direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_origin = origin;
            float length = direction.Length;
            m_direction = length > 0f ? direction * (1f / length) : direction;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        // Distance along the ray to where it enters this collider; false when it misses.
        internal virtual bool Cast(Ray ray, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    public sealed class SphereCollider : Collider
    {
        [SerializeField]
        private Vector3 m_center;
        [SerializeField]
        private float m_radius = 0.5f;

        public Vector3 center
        {
            get => m_center;
            set => m_center = value;
        }

        public float radius
        {
            get => m_radius;
            set => m_radius = value;
        }

        internal override bool Cast(Ray ray, out float distance)
        {
            Vector3 scale = transform.lossyScale;
            float r = m_radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            Vector3 toCenter = transform.TransformPoint(m_center) - ray.m_origin;
            float along = Vector3.Dot(toCenter, ray.m_direction);
            float offSquared = Vector3.Dot(toCenter, toCenter) - along * along;
            distance = along - (float)Math.Sqrt(Math.Max(0f, r * r - offSquared));
            // A ray that starts inside the sphere does not hit it, as in Unity.
            return offSquared <= r * r && distance >= 0f;
        }
    }

    public static class Physics
    {
        // Fills results with the active colliders the ray enters within maxDistance (layers and
        // triggers are not modelled); returns how many, at most results.Length.
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (GameObject go in GameObject.s_all)
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_components)
                {
                    if (count < results.Length && c is Collider collider && collider.Cast(ray, out float distance) &&
                        distance <= maxDistance)
                    {
                        results[count++] = new RaycastHit { collider = collider, distance = distance };
                    }
                }
            }
            return count;
        }
    }
}
