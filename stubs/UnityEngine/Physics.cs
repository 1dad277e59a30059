// Stand-in for the Unity engine's physics and navigation (no Unity engine can be had here): ray
// and line casts against box colliders with layer masks, trigger events by overlap each fixed step,
// and a flat navigation mesh that is walkable everywhere with straight paths.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        internal virtual bool Raycast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        internal virtual bool Contains(Vector3 point, float margin) => false;
        internal virtual Vector3 Center => transform.position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Vector3 Center => transform.TransformPoint(center);

        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformVector(ray.direction);
            Vector3 half = size / 2;
            float tMin = 0, tMax = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float oi = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float di = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float hi = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                if (Math.Abs(di) < 1e-8f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax) return false;
            }
            // A ray that starts inside the box leaves tMin at zero, so it hits at its own origin
            // at distance 0, unlike Unity, which does not report a collider that the ray starts
            // inside.
            Vector3 local = o + d * tMin + center;
            hit.point = transform.TransformPoint(local);
            hit.distance = Vector3.Distance(ray.origin, hit.point);
            hit.collider = this;
            return hit.distance <= maxDistance;
        }

        internal override bool Contains(Vector3 point, float margin)
        {
            Vector3 p = transform.InverseTransformPoint(point) - center;
            Vector3 half = size / 2;
            return Math.Abs(p.x) <= half.x + margin && Math.Abs(p.y) <= half.y + margin && Math.Abs(p.z) <= half.z + margin;
        }
    }

    /// <summary>
    /// SphereCollider does not override Raycast in this stub, so rays and line casts never hit
    /// spheres, unlike Unity, where a sphere collider can be struck by a ray.
    /// </summary>
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override bool Contains(Vector3 point, float margin) => Vector3.Distance(point, Center) <= radius + margin;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity is only stored here: nothing moves the body, unlike Unity, whose physics step
        /// moves a non-kinematic rigidbody by its velocity.
        /// </summary>
        public Vector3 velocity;
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        private static IEnumerable<Collider> Colliders() =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Live);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in Colliders())
            {
                // The query argument is ignored and triggers are always skipped, unlike Unity,
                // where Collide hits triggers and UseGlobal follows Physics.queriesHitTriggers.
                if (c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Raycast(ray, maxDistance, out var hit) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, query);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask);

        /// <summary>Sends OnTriggerEnter/Exit for enabled triggers overlapping other colliders.</summary>
        internal static void SimulateTriggers()
        {
            Collider[] all = Colliders().ToArray();
            var now = new HashSet<(Collider, Collider)>();
            // Pairs are found without any Rigidbody and no OnTriggerStay is sent, unlike Unity,
            // which needs a rigidbody on one side and sends Stay each step.
            foreach (Collider trigger in all.Where(c => c.isTrigger))
                foreach (Collider other in all)
                    if (other != trigger && other.gameObject != trigger.gameObject && !now.Contains((other, trigger)) && Overlap(trigger, other))
                        now.Add((trigger, other));
            foreach (var pair in now.Where(p => !touching.Contains(p)).ToArray())
            {
                Messages.SendToObject(pair.Item1.gameObject, "OnTriggerEnter", pair.Item2);
                Messages.SendToObject(pair.Item2.gameObject, "OnTriggerEnter", pair.Item1);
            }
            foreach (var pair in touching.Where(p => !now.Contains(p)).ToArray())
            {
                if (!pair.Item1 || !pair.Item2) continue;
                Messages.SendToObject(pair.Item1.gameObject, "OnTriggerExit", pair.Item2);
                Messages.SendToObject(pair.Item2.gameObject, "OnTriggerExit", pair.Item1);
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        /// <summary>
        /// Overlap tests only whether a center lies inside the other shape, so two boxes that
        /// overlap at their edges give no event here, unlike Unity's full shape test.
        /// </summary>
        private static bool Overlap(Collider a, Collider b)
        {
            float margin = a is SphereCollider sa ? sa.radius : 0;
            if (a is SphereCollider && b is SphereCollider sb) return a.Contains(b.Center, sb.radius);
            if (b.Contains(a.Center, margin)) return true;
            return a.Contains(b.Center, 0);
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners()
        {
            corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    /// <summary>Flat and walkable everywhere: a point is on the mesh, and a path is a straight line.</summary>
    public static class NavMesh
    {
        /// <summary>
        /// Every point counts as on the mesh whatever maxDistance is, unlike Unity, which returns
        /// false when no mesh lies within that distance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        private Vector3 destination;
        private bool hasDestination;

        public NavMeshPath path
        {
            get
            {
                var p = new NavMeshPath();
                if (hasDestination) NavMesh.CalculatePath(transform.position, destination, -1, p);
                return p;
            }
        }
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 pathEndPosition => hasDestination ? destination : transform.position;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasDestination = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasDestination = false;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(transform.position, targetPosition, -1, path);

        private void Update()
        {
            // The agent glides straight at constant speed with no acceleration, turning or
            // stopping distance, unlike Unity's agent.
            if (hasDestination) transform.position = Vector3.MoveTowards(transform.position, destination, speed * Time.deltaTime);
        }
    }
}
