// Stand-in for the Unity engine: box colliders, rigidbodies and the physics queries on them.
// Written from the calls that the game's scripts make, not from the engine's own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    // Nothing is simulated: the flags are kept and nothing moves by itself.
    public class Rigidbody : Component
    {
        public bool useGravity = true;
        public bool isKinematic;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // The nearest box that the ray enters within maxDistance; a box around the origin is not hit.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask = -1)
        {
            hitInfo = default;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                Transform t = box.transform;
                Quaternion inverse = Quaternion.Inverse(t.rotation);
                Vector3 origin = Vector3.Divide(inverse * (ray.origin - t.position), t.lossyScale) - box.center;
                Vector3 direction = Vector3.Divide(inverse * ray.direction, t.lossyScale);

                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int enterAxis = 0;
                for (int axis = 0; axis < 3; axis++)
                {
                    float half = box.size[axis] / 2f, o = origin[axis], d = direction[axis];
                    if (MathF.Abs(d) < 1e-9f)
                    {
                        if (o < -half || o > half) exit = float.NegativeInfinity;
                        continue;
                    }
                    float near = Math.Min((-half - o) / d, (half - o) / d);
                    float far = Math.Max((-half - o) / d, (half - o) / d);
                    if (near > enter)
                    {
                        enter = near;
                        enterAxis = axis;
                    }
                    exit = Math.Min(exit, far);
                }

                bool nearer = hitInfo.collider == null || enter < hitInfo.distance;
                if (enter >= 0f && enter <= exit && enter <= maxDistance && nearer)
                {
                    float sign = direction[enterAxis] > 0f ? -1f : 1f;
                    Vector3 localNormal = new Vector3(enterAxis == 0 ? sign : 0f, enterAxis == 1 ? sign : 0f, enterAxis == 2 ? sign : 0f);
                    hitInfo = new RaycastHit
                    {
                        point = ray.origin + ray.direction * enter,
                        normal = (t.rotation * Vector3.Divide(localNormal, t.lossyScale)).normalized,
                        distance = enter,
                        collider = box
                    };
                }
            }
            return hitInfo.collider != null;
        }

        // Every box that the sphere touches.
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var found = new List<Collider>();
            // Only box colliders are found; Unity also returns the other collider shapes.
            foreach (BoxCollider box in Boxes(-1))
            {
                Transform t = box.transform;
                Vector3 local = t.InverseTransformPoint(position) - box.center;
                Vector3 half = box.size / 2f;
                var closest = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                if ((t.TransformPoint(closest + box.center) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(box);
                }
            }
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius) => OverlapSphere(position, radius).Length > 0;

        // A box scaled to nothing on any axis has no volume and is never hit.
        private static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            return Object.FindObjectsOfType<BoxCollider>().Where(box =>
            {
                Vector3 scale = box.transform.lossyScale;
                return (layerMask & (1 << box.gameObject.layer)) != 0 && scale.x != 0f && scale.y != 0f && scale.z != 0f;
            });
        }
    }
}
