// A stand-in for Unity's API, written for this game: colliders as axis-aligned boxes, bodies that
// fall and come to rest on the top beneath their centre, the character controller, raycasts and triggers.
// Rotations of bodies are not simulated and there are no side collisions between bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                Rigidbody body = GetComponentInParent<Rigidbody>();
                return body != null ? body : null;
            }
        }

        /// <summary>The world-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Takes part in physics: enabled on an active object and not on a body with collisions off.</summary>
        internal bool Live
        {
            get
            {
                if (!Alive(this) || !enabled || !gameObject.activeInHierarchy) return false;
                Rigidbody body = attachedRigidbody;
                return body == null || body.detectCollisions;
            }
        }

        /// <summary>The world box of a local box, through the transform's position, rotation and scale.</summary>
        internal Bounds WorldBox(Vector3 localCenter, Vector3 localSize)
        {
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = localCenter + new Vector3(
                    (i & 1) == 0 ? -localSize.x : localSize.x,
                    (i & 2) == 0 ? -localSize.y : localSize.y,
                    (i & 4) == 0 ? -localSize.z : localSize.z) * 0.5f;
                Vector3 p = transform.TransformPoint(corner);
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBox(center, size);
    }

    /// <summary>Its box is the bounds of its mesh, or of the MeshFilter's mesh beside it.</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds
        {
            get
            {
                Mesh mesh = sharedMesh != null ? sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? WorldBox(mesh.bounds.center, mesh.bounds.size) : base.bounds;
            }
        }
    }

    /// <summary>
    /// An upright capsule whose feet are at the object's position plus center minus half the height.
    /// Move stops it on the tops beneath (its round bottom rides up edges within stepOffset), blocks it
    /// on sides higher than that, and sets isGrounded when the move ends standing on a top.
    /// </summary>
    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }

        public override Bounds bounds => new Bounds(transform.position + center, new Vector3(radius * 2f, height, radius * 2f));

        public void Move(Vector3 motion)
        {
            Collider[] solids = Physics.Solids().Where(c => c != this && !Physics.Ignored(c, this)).ToArray();
            Vector3 pos = transform.position;
            Vector3 alongX = pos + new Vector3(motion.x, 0f, 0f);
            if (!Blocked(pos, alongX, solids)) pos = alongX;
            Vector3 alongZ = pos + new Vector3(0f, 0f, motion.z);
            if (!Blocked(pos, alongZ, solids)) pos = alongZ;

            float feet = pos.y + center.y - height * 0.5f;
            float ground = float.NegativeInfinity;
            foreach (Collider c in solids)
            {
                Bounds b = c.bounds;
                if (b.max.y > feet + stepOffset + 1e-4f) continue;
                float dx = Math.Max(0f, Math.Max(b.min.x - pos.x, pos.x - b.max.x));
                float dz = Math.Max(0f, Math.Max(b.min.z - pos.z, pos.z - b.max.z));
                float d2 = dx * dx + dz * dz;
                if (d2 >= radius * radius) continue;
                ground = Math.Max(ground, b.max.y - (radius - MathF.Sqrt(radius * radius - d2)));
            }

            float newFeet = feet + motion.y;
            isGrounded = newFeet <= ground + 1e-4f;
            if (isGrounded) newFeet = ground;
            pos.y += newFeet - feet;
            transform.position = pos;
        }

        private bool Blocked(Vector3 from, Vector3 to, Collider[] solids)
        {
            foreach (Collider c in solids)
            {
                Bounds b = c.bounds;
                if (Overlaps(to, b) && !Overlaps(from, b)) return true;
            }
            return false;
        }

        private bool Overlaps(Vector3 pos, Bounds b)
        {
            float feet = pos.y + center.y - height * 0.5f;
            return pos.x - radius < b.max.x && pos.x + radius > b.min.x && pos.z - radius < b.max.z && pos.z + radius > b.min.z
                && feet + stepOffset < b.max.y && feet + height > b.min.y;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxDepenetrationVelocity { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly Dictionary<Collider, HashSet<Collider>> triggerContents = new Dictionary<Collider, HashSet<Collider>>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) ignoredPairs.Add((a, b));
            else { ignoredPairs.Remove((a, b)); ignoredPairs.Remove((b, a)); }
        }

        internal static bool Ignored(Collider a, Collider b) => ignoredPairs.Contains((a, b)) || ignoredPairs.Contains((b, a));

        /// <summary>Nothing is cached here: colliders always read their transforms, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, DefaultRaycastLayers);

        /// <summary>The nearest collider the ray enters within maxDistance; one that the ray starts inside is not hit.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = float.PositiveInfinity;
            foreach (Collider c in Colliders())
            {
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (b.Contains(ray.origin)) continue;
                float? entry = Entry(ray, b);
                if (entry is float t && t <= maxDistance && t < best)
                {
                    best = t;
                    hitInfo = new RaycastHit { collider = c };
                }
            }
            return hitInfo.collider != null;
        }

        private static float? Entry(Ray ray, Bounds b)
        {
            float near = 0f, far = float.PositiveInfinity;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return null;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far ? near : null;
        }

        internal static IEnumerable<Collider> Colliders() =>
            Host.Objects.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<Collider>()).ToArray();

        /// <summary>Colliders that bodies and the character stand on.</summary>
        internal static IEnumerable<Collider> Solids() => Colliders().Where(c => c.Live && !c.isTrigger);

        /// <summary>One physics step: bodies fall and land, then triggers report who came in and who left.</summary>
        internal static void Step(float deltaTime)
        {
            foreach (Rigidbody body in Host.Objects.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<Rigidbody>()).ToArray())
                if (!body.isKinematic && Object.Alive(body)) MoveBody(body, deltaTime);
            UpdateTriggers();
        }

        private static void MoveBody(Rigidbody body, float deltaTime)
        {
            Vector3 velocity = body.linearVelocity;
            if (body.useGravity) velocity += gravity * deltaTime;
            velocity *= 1f / (1f + deltaTime * body.linearDamping);
            Vector3 step = velocity * deltaTime;

            Collider[] own = body.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger).ToArray();
            if (own.Length > 0 && step.y < 0f)
            {
                Bounds before = own[0].bounds;
                foreach (Collider c in own) before = Union(before, c.bounds);
                float bottom = before.min.y, landed = float.NegativeInfinity;
                foreach (Collider c in Solids())
                {
                    if (c.transform.IsChildOf(body.transform) || own.Any(o => Ignored(o, c))) continue;
                    Bounds b = c.bounds;
                    // Only a top under the body's centre holds it; off an edge it slips down past.
                    float x = before.center.x + step.x, z = before.center.z + step.z;
                    bool over = x > b.min.x && x < b.max.x && z > b.min.z && z < b.max.z;
                    if (over && b.max.y <= bottom + 1e-4f && b.max.y > bottom + step.y) landed = Math.Max(landed, b.max.y);
                }
                if (landed > float.NegativeInfinity)
                {
                    // Comes to rest on the top it reached.
                    step.y = landed - bottom;
                    velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            body.transform.position += step;
            body.linearVelocity = velocity;
        }

        private static Bounds Union(Bounds a, Bounds b)
        {
            Vector3 min = new Vector3(Math.Min(a.min.x, b.min.x), Math.Min(a.min.y, b.min.y), Math.Min(a.min.z, b.min.z));
            Vector3 max = new Vector3(Math.Max(a.max.x, b.max.x), Math.Max(a.max.y, b.max.y), Math.Max(a.max.z, b.max.z));
            return new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// A pair reports only when one side moves as a body or a character; a collider that is switched
        /// off, deactivated, destroyed or left without a body, but has not moved out, leaves without a report.
        /// </summary>
        private static void UpdateTriggers()
        {
            Collider[] all = Colliders().Where(c => c.Live).ToArray();
            foreach (Collider trigger in triggerContents.Keys.ToArray())
                if (!trigger.Live || !trigger.isTrigger) triggerContents.Remove(trigger);

            foreach (Collider trigger in all.Where(c => c.isTrigger))
            {
                var now = new HashSet<Collider>(all.Where(other => other != trigger && other.gameObject != trigger.gameObject
                    && (Moves(other) || Moves(trigger)) && trigger.bounds.Intersects(other.bounds)));
                triggerContents.TryGetValue(trigger, out HashSet<Collider> before);
                triggerContents[trigger] = now;
                foreach (Collider other in now)
                    if (before == null || !before.Contains(other)) Report("OnTriggerEnter", trigger, other);
                if (before == null) continue;
                foreach (Collider other in before)
                    if (!now.Contains(other) && other.Live && !trigger.bounds.Intersects(other.bounds)) Report("OnTriggerExit", trigger, other);
            }
        }

        private static bool Moves(Collider c) => c is CharacterController || c.attachedRigidbody != null;

        private static void Report(string message, Collider trigger, Collider other)
        {
            Host.SendToObject(trigger.gameObject, message, other);
            Host.SendToObject(other.gameObject, message, trigger);
        }

        internal static void Reset()
        {
            ignoredPairs.Clear();
            triggerContents.Clear();
        }
    }
}
