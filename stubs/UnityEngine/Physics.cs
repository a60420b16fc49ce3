// Stand-in for Unity's physics: colliders taken as their world bounds, ray and box queries with layer
// masks and trigger rules, and rigidbodies whose forces and velocities the engine step integrates.
// There is no collision solving: the host reports a hit with a Collision of its own.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, where Unity reads them from the project's
        /// settings; an unknown name gives -1 in both.
        /// </summary>
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject",
            "Enemy", "Ragdoll", "Triggers", "RoomVolume"
        };
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
        public static int NameToLayer(string name) { return string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name); }
        public static int GetMask(params string[] layers)
        {
            int m = 0;
            foreach (string n in layers)
                if (NameToLayer(n) >= 0) m |= 1 << NameToLayer(n);
            return m;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center;
        protected abstract Vector3 LocalSize { get; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }

        /// <summary>The world box around the collider's local box, as placed by its transform.</summary>
        public Bounds bounds { get { return Physics.WorldBox(transform, new Bounds(center, LocalSize)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalSize { get { return size; } }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        /// <summary>
        /// Queries see a sphere as its local box turned by the transform, so a turned sphere's
        /// bounds grow, while Unity's sphere bounds do not depend on rotation.
        /// </summary>
        protected override Vector3 LocalSize { get { return Vector3.one * (2f * radius); } }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// The capsule always lies along local Y here; Unity's CapsuleCollider can also lie along X
        /// or Z through its direction setting.
        /// </summary>
        protected override Vector3 LocalSize { get { return new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius); } }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>
        /// Velocity changes at once, even on a kinematic body, whereas Unity applies the force at
        /// the next physics step and ignores it on a kinematic body.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) { linearVelocity += Change(f, mode); }
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { angularVelocity += Change(t, mode); }

        private Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }

        /// <summary>
        /// The step applies no gravity and never turns the body by its angular velocity; Unity does
        /// both for a default rigidbody.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (isKinematic) return;
            linearVelocity *= 1f / (1f + linearDamping * dt);
            angularVelocity *= 1f / (1f + angularDamping * dt);
            if (linearVelocity != Vector3.zero) position += linearVelocity * dt;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point;
    }

    /// <summary>A hit the host reports (the stand-in solves no collisions itself).</summary>
    public class Collision
    {
        private readonly ContactPoint contact;
        public Collision(Collider other, Vector3 relativeVelocity, Vector3 point)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            contact = new ContactPoint { point = point };
        }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Rigidbody rigidbody { get { return collider ? collider.attachedRigidbody : null; } }
        /// <summary>
        /// contactCount is fixed at one and GetContact ignores its index, whereas Unity reports
        /// every contact its solver found and returns the one at the index.
        /// </summary>
        public int contactCount { get { return 1; } }
        public ContactPoint GetContact(int index) { return contact; }
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces;

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 e = local.extents;
                b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            return b;
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal counts as Collide, which matches Unity only while its global
            // queriesHitTriggers setting keeps its default of true.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (Component c in Component.Live)
                if (c is Collider col && c && col.enabled && c.gameObject.activeInHierarchy
                    && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !col.isTrigger))
                    yield return col;
        }

        private static float Axis(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        /// <summary>Where a ray enters a box; a ray that starts inside it does not hit it.</summary>
        private static bool Enter(Bounds b, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            float tmin = 0f, tmax = max;
            int face = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), lo = Axis(b.min, i), hi = Axis(b.max, i);
                if (Math.Abs(di) < 1e-8f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; face = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (face < 0) return false;
            float sign = Axis(d, face) > 0f ? -1f : 1f;
            hit.normal = face == 0 ? new Vector3(sign, 0f, 0f) : face == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            hit.distance = tmin;
            hit.point = o + d * tmin;
            return true;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            Vector3 d = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (n >= results.Length) break;
                if (!Enter(c.bounds, origin, d, maxDistance, out RaycastHit h)) continue;
                h.collider = c;
                results[n++] = h;
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            bool any = false;
            Vector3 d = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
                if (Enter(c.bounds, origin, d, maxDistance, out RaycastHit h) && (!any || h.distance < hit.distance))
                {
                    any = true;
                    hit = h;
                    hit.collider = c;
                }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q)
        {
            return Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q)
        {
            return Linecast(start, end, out RaycastHit _, layerMask, q);
        }

        /// <summary>Colliders whose world bounds meet a box turned by orientation (tested on the
        /// axes of both boxes).</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            Vector3[] ax = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            float[] h = { halfExtents.x, halfExtents.y, halfExtents.z };
            int n = 0;
            foreach (Collider c in Candidates(mask, q))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                Vector3 d = b.center - center;
                bool apart = false;
                for (int i = 0; i < 3 && !apart; i++)
                {
                    float r = 0f, rb = 0f;
                    for (int j = 0; j < 3; j++)
                    {
                        r += Math.Abs(Axis(ax[j], i)) * h[j];
                        rb += Math.Abs(Axis(ax[i], j)) * Axis(b.extents, j);
                    }
                    apart = Math.Abs(Axis(d, i)) > Axis(b.extents, i) + r || Math.Abs(Vector3.Dot(d, ax[i])) > h[i] + rb;
                }
                if (!apart) results[n++] = c;
            }
            return n;
        }
    }
}
