// Stand-in of the engine's physics: Rigidbody keeps mass, velocities and constraints and integrates
// AddForce/AddTorque in a simple step (gravity, drag, a ground plane at y = 0); colliders are
// spheres, boxes and capsules measured by their bounds; Physics queries test the live colliders by
// distance and bounds. There is no contact solver.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum ForceMode2D { Force, Impulse }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodySleepMode { NeverSleep, StartAwake, StartAsleep }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public bool freezeRotation;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public float maxAngularVelocity = 7f;
        public float maxDepenetrationVelocity = 10f;
        /// <summary>
        /// Kept only as a field: Step never compares motion against it, so a body sleeps only after
        /// Sleep(), while Unity puts resting bodies to sleep by itself.
        /// </summary>
        public float sleepThreshold = 0.005f;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        [NonSerialized] private Vector3 m_Velocity;
        [NonSerialized] private Vector3 m_AngularVelocity;
        [NonSerialized] private Vector3 m_Force;
        [NonSerialized] private Vector3 m_Torque;
        [NonSerialized] private bool m_Sleeping;

        public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; m_Sleeping = false; } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        private float ForceScale(ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return Time.fixedDeltaTime / Math.Max(mass, 1e-4f);
                case ForceMode.Acceleration: return Time.fixedDeltaTime;
                case ForceMode.Impulse: return 1f / Math.Max(mass, 1e-4f);
                default: return 1f;
            }
        }

        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic || !IsFinite(force)) return;
            // The change lands on velocity at once, so reading velocity right after AddForce
            // already shows it; Unity gathers forces and applies them in the next physics step.
            // Example: mass 2, fixedDeltaTime 0.02, Force (10,0,0) adds (0.1,0,0).
            m_Velocity += force * ForceScale(mode);
            m_Sleeping = false;
        }
        public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z)); }
        public void AddForce(float x, float y, float z, ForceMode mode) { AddForce(new Vector3(x, y, z), mode); }
        public void AddRelativeForce(Vector3 force) { AddForce(transform.TransformDirection(force)); }
        public void AddRelativeForce(Vector3 force, ForceMode mode) { AddForce(transform.TransformDirection(force), mode); }
        public void AddTorque(Vector3 torque) { AddTorque(torque, ForceMode.Force); }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic || !IsFinite(torque)) return;
            // Torque is scaled by mass, like linear force, and not by the inertia tensor Unity
            // uses, so inertiaTensor has no effect here.
            m_AngularVelocity += torque * ForceScale(mode);
            m_Sleeping = false;
        }
        public void AddTorque(float x, float y, float z) { AddTorque(new Vector3(x, y, z)); }
        public void AddRelativeTorque(Vector3 torque) { AddTorque(transform.TransformDirection(torque)); }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) { AddTorque(transform.TransformDirection(torque), mode); }
        public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForceAtPosition(force, position, ForceMode.Force); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = transform.position - explosionPosition;
            float dist = d.magnitude;
            if (explosionRadius > 0 && dist > explosionRadius) return;
            float falloff = explosionRadius > 0 ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = (d + Vector3.up * upwardsModifier).normalized;
            AddForce(dir * explosionForce * falloff, mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass); }
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) { return GetPointVelocity(transform.TransformPoint(relativePoint)); }
        /// <summary>
        /// Sets the transform at once with no interpolation; in Unity the move takes effect during
        /// the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        public void Sleep() { m_Sleeping = true; m_Velocity = Vector3.zero; m_AngularVelocity = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; }
        public bool IsSleeping() { return m_Sleeping; }
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; }
        /// <summary>
        /// Empty: mass stays as it was, whereas Unity derives it from the density and the
        /// colliders' volume.
        /// </summary>
        public void SetDensity(float density) { }
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Collider c = GetComponent<Collider>();
            return c != null ? c.ClosestPointOnBounds(position) : transform.position;
        }

        private static bool IsFinite(Vector3 v) { return !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)); }

        /// <summary>One integration step: gravity, drag, constraints, a floor at y = 0.</summary>
        internal void Step(float dt)
        {
            if (isKinematic || m_Sleeping || !gameObject.activeInHierarchy) return;
            if (useGravity) m_Velocity += Physics.gravity * dt;
            m_Velocity *= 1f / (1f + drag * dt);
            m_AngularVelocity *= 1f / (1f + angularDrag * dt);
            if (m_AngularVelocity.magnitude > maxAngularVelocity) m_AngularVelocity = m_AngularVelocity.normalized * maxAngularVelocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) m_Velocity.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) m_Velocity.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) m_Velocity.z = 0;
            // Spin is cleared only when all three FreezeRotation flags are set or freezeRotation
            // is true, so FreezeRotationX alone leaves angular velocity untouched; Unity freezes
            // each axis separately.
            if (freezeRotation || (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation) m_AngularVelocity = Vector3.zero;
            Vector3 p = transform.position + m_Velocity * dt;
            if (p.y < 0f && Physics.groundPlane) { p.y = 0f; if (m_Velocity.y < 0) m_Velocity.y = 0; m_Velocity.x *= 0.9f; m_Velocity.z *= 0.9f; }
            transform.position = p;
            float w = m_AngularVelocity.magnitude;
            // The transform turns about its own pivot, not about worldCenterOfMass as in Unity, so
            // a centerOfMass offset does not change the motion.
            if (w > 1e-6f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity / w) * transform.rotation;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
        public Collider thisCollider, otherCollider;
        public float separation;
    }

    public class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 relativeVelocity;
        public Vector3 impulse;
        public ContactPoint[] contacts = new ContactPoint[0];
        public int contactCount { get { return contacts.Length; } }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public ContactPoint GetContact(int index) { return contacts[index]; }
        public int GetContacts(ContactPoint[] into) { int n = Math.Min(into.Length, contacts.Length); Array.Copy(contacts, into, n); return n; }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        [NonSerialized] private bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger;
        public float contactOffset = 0.01f;
        public PhysicMaterial sharedMaterial;
        public PhysicMaterial material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public virtual Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
        public Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            // The ray is tested against the collider's axis-aligned bounds, so spheres and
            // capsules are also hit at their box corners.
            if (!bounds.IntersectRay(ray, out float d) || d > maxDistance) return false;
            // The normal is the reversed ray direction, not the surface normal Unity reports;
            // barycentric, texture and triangle fields stay default.
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(d), distance = d, normal = -ray.direction };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The transform's rotation is ignored, so a rotated box keeps the bounds of an unrotated
        /// one, whereas Unity's bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get { Vector3 s = transform.lossyScale; float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); return new Bounds(transform.TransformPoint(center), Vector3.one * r * 2f); }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f; size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds
        {
            get { Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one); return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale)); }
        }
    }

    public class WheelCollider : Collider { public float radius = 0.5f; }
    public class TerrainCollider : Collider { }
    public class CharacterController : Collider
    {
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// True whenever the transform is at or below y = 0.01, whatever the colliders; Unity sets
        /// it from the last Move.
        /// </summary>
        public bool isGrounded { get { return transform.position.y <= 0.01f; } }
        /// <summary>
        /// Never assigned, so it always reads zero; Unity reports the character's current velocity.
        /// </summary>
        public Vector3 velocity { get; private set; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point, normal, barycentricCoordinate;
        public float distance;
        public Vector2 textureCoord;
        public int triangleIndex;
        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }
        public Transform transform { get { return m_Collider != null ? m_Collider.transform : null; } }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool autoSimulation = true;
        public static bool autoSyncTransforms;
        public static float bounceThreshold = 2f;
        public static int defaultSolverIterations = 6;
        /// <summary>The host's battlefield floor: bodies stop at y = 0.</summary>
        public static bool groundPlane = true;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        private static readonly HashSet<long> s_IgnoredPairs = new HashSet<long>();
        private static readonly bool[,] s_LayerIgnore = new bool[32, 32];

        internal static void AutoStep()
        {
            if (!autoSimulation) return;
            Simulate(Time.fixedDeltaTime);
        }

        public static void Simulate(float step)
        {
            foreach (Object o in Engine.Search(typeof(Rigidbody), false)) ((Rigidbody)o).Step(step);
        }
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Object o in Engine.Search(typeof(Collider), false))
            {
                Collider c = (Collider)o;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            // Distance is measured to each collider's bounds box, not its shape. Example: a
            // SphereCollider of radius 0.5 at the origin and a query at (0.5,0.5,0) with radius
            // 0.1 give SqrDistance 0, so it counts, though the sphere's surface is about 0.207
            // away.
            foreach (Collider c in Live(layerMask, q)) if (c.bounds.SqrDistance(position) <= radius * radius) list.Add(c);
            return list.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return OverlapSphere(position, radius, layerMask, q).Length > 0; }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) { return OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            Quaternion inv = Quaternion.Inverse(orientation);
            foreach (Collider c in Live(layerMask, q))
            {
                Bounds b = c.bounds;
                // Only the query box is rotated; the collider's extents stay axis-aligned, so this
                // approximates Unity's exact oriented overlap.
                Vector3 local = inv * (b.center - center);
                Vector3 e = b.extents;
                if (Math.Abs(local.x) <= halfExtents.x + e.x && Math.Abs(local.y) <= halfExtents.y + e.y && Math.Abs(local.z) <= halfExtents.z + e.z) list.Add(c);
            }
            return list.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapBox(center, halfExtents, orientation, mask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (Collider c in Live(layerMask, q))
            {
                Vector3 p = c.bounds.center, seg = point1 - point0;
                // Only the segment point nearest the collider's bounds centre is tested, so a
                // capsule touching a long collider far from that centre can be missed, unlike
                // Unity's exact capsule test.
                float t = seg.sqrMagnitude < 1e-9f ? 0 : Mathf.Clamp01(Vector3.Dot(p - point0, seg) / seg.sqrMagnitude);
                if (c.bounds.SqrDistance(point0 + seg * t) <= radius * radius) list.Add(c);
            }
            return list.ToArray();
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapCapsule(point0, point1, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, q)) if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            // Hits come back nearest first; Unity's RaycastAll promises no order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q); }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, q); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = all.Length > 0 ? all[0] : default(RaycastHit);
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(new Ray(origin, direction), out RaycastHit h, maxDistance, layerMask, q); }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) { return Raycast(ray, out RaycastHit h, maxDistance, layerMask); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers) { return Raycast(start, end - start, (end - start).magnitude, layerMask); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers) { return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask); }
        /// <summary>
        /// The radius is ignored and a thin ray is cast, so colliders that only the sphere's width
        /// would touch are missed; SphereCastAll below does the same.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, q); }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) { return Raycast(ray, out hitInfo, maxDistance, layerMask); }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastAll(origin, direction, maxDistance, layerMask, q); }
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastAll(ray, maxDistance, layerMask, q); }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            long key = Key(a, b);
            if (ignore) s_IgnoredPairs.Add(key); else s_IgnoredPairs.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) { return a != null && b != null && s_IgnoredPairs.Contains(Key(a, b)); }
        private static long Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) | (uint)y;
        }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { s_LayerIgnore[layer1 & 31, layer2 & 31] = ignore; s_LayerIgnore[layer2 & 31, layer1 & 31] = ignore; }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return s_LayerIgnore[layer1 & 31, layer2 & 31]; }
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            // Overlap is judged from the colliders' current bounds, not the given poses, and a hit
            // always reports a fixed depth of 0.01 along the line between pa and pb, unlike
            // Unity's computed separation.
            if (a == null || b == null || !a.bounds.Intersects(b.bounds)) return false;
            direction = (pa - pb).normalized; distance = 0.01f; return true;
        }
        /// <summary>
        /// The position and rotation arguments are ignored; the point comes from the collider's
        /// current bounds.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) { return collider.ClosestPoint(point); }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor, connectedAnchor, axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true;
        public float breakForce = float.PositiveInfinity, breakTorque = float.PositiveInfinity;
        public bool enableCollision, enablePreprocessing = true;
        public float massScale = 1f, connectedMassScale = 1f;
        /// <summary>
        /// No code here reads joint settings, and current force and torque always read zero,
        /// whereas Unity reports what the joint applies.
        /// </summary>
        public Vector3 currentForce { get { return Vector3.zero; } }
        public Vector3 currentTorque { get { return Vector3.zero; } }
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
        public bool useAcceleration;
    }
    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct JointLimits { public float min, max, bounciness, bounceMinVelocity, contactDistance; }
    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }

    public class HingeJoint : Joint
    {
        public bool useSpring, useMotor, useLimits;
        public JointSpring spring;
        public JointLimits limits;
    }
    public class FixedJoint : Joint { }
    public class SpringJoint : Joint { public float spring = 10f, damper = 0.2f, minDistance, maxDistance; }
    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis = Vector3.up;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
    }
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public JointDrive xDrive, yDrive, zDrive, angularXDrive, angularYZDrive, slerpDrive;
        public RotationDriveMode rotationDriveMode;
        public Quaternion targetRotation = Quaternion.identity;
        public Vector3 targetPosition, targetVelocity, targetAngularVelocity, secondaryAxis = Vector3.up;
        public SoftJointLimit linearLimit, lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
        public SoftJointLimitSpring linearLimitSpring, angularXLimitSpring, angularYZLimitSpring;
        public bool configuredInWorldSpace, swapBodies;
        public float projectionDistance = 0.1f, projectionAngle = 180f;
    }
}
