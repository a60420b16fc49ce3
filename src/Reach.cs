using UnityEngine;

namespace Mariee
{
    /// Checks for what stands between her and a player. Walls and heavy props block;
    /// players, enemies, loose bodies, light props and props someone is holding do not.
    internal static class Reach
    {
        // Props lighter than this do not block.
        internal const float HeavyMass = 4f;

        // A camera further than this from the player's body is not taken as the eye.
        internal const float MaxEyeDistance = 3f;

        // How long the player has to be there before it counts at all.
        internal const float UnreachableTime = 3f;

        /// <summary>
        /// Zero means not yet looked up.
        /// </summary>
        private static int mask;

        private static int Mask
        {
            get
            {
                if (mask == 0)
                    mask = LayerMask.GetMask("Default", "PhysGrabObject",
                        "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
                return mask;
            }
        }

        /// Where the player's eyes are: above the tumble body while tumbling, the camera for the
        /// local player, the synced camera position for others, otherwise standing or crouching
        /// head height.
        internal static Vector3 Eye(PlayerAvatar p)
        {
            // While tumbling, the eye is taken 0.2 m above the tumble body.
            if (p.tumble && p.tumble.isTumbling)
                return p.tumble.transform.position + Vector3.up * 0.2f;
            if (p.isLocal)
            {
                Camera cam = Camera.main;
                if (cam) return cam.transform.position;
                if (p.localCamera) return p.localCamera.transform.position;
            }
            else if (p.clientCameraPosition != Vector3.zero)
                return p.clientCameraPosition;
            // With no camera to go by, head height is 1.5 m, or 0.9 m crouching.
            return p.transform.position + Vector3.up * (p.isCrouching ? 0.9f : 1.5f);
        }

        /// Three aims on the player: the eye, the trunk and just above the feet.
        internal static Vector3[] Points(PlayerAvatar p)
        {
            Vector3 body = p.tumble && p.tumble.isTumbling
                ? p.tumble.transform.position - Vector3.up * 0.2f
                : p.transform.position;
            Vector3 eye = Eye(p);
            // An eye lower than 0.3 m above the body, or more than 3 m from it, is replaced by a
            // point 1.5 m above the body.
            if (eye.y < body.y + 0.3f || (eye - body).magnitude > MaxEyeDistance)
                eye = body + Vector3.up * 1.5f;
            // The same shared array comes back on every call, so the next call to Points
            // overwrites what a caller still holds.
            pts[0] = eye;
            pts[1] = Vector3.Lerp(body, eye, 0.55f);
            pts[2] = body + Vector3.up * 0.25f;
            return pts;
        }

        /// Something solid lies between the two points: a wall, or a heavy prop that nobody is
        /// holding and that `ignore` does not pass over.
        internal static bool Solid(Vector3 a, Vector3 b, System.Func<PhysGrabObject, bool> ignore = null)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Points less than 2 cm apart count as clear.
            if (len < 0.02f) return false;

            // Back faces count too, so a ray that starts inside a mesh still finds its wall.
            int n;
            // This is a global physics setting. The finally block puts it back even if the raycast
            // throws.
            bool backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                // At most 32 hits are kept, in no set order, so every hit is checked rather than
                // only the nearest.
                n = Physics.RaycastNonAlloc(a, d / len, hits, len, Mask,
                    QueryTriggerInteraction.Ignore);
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (!c) continue;
                if (c.GetComponentInParent<EnemyRigidbody>()) continue;     // her own body is not her wall
                if (c.GetComponentInParent<PlayerAvatar>()) continue;       // a player is where she would be going
                PhysGrabObject grab = c.GetComponentInParent<PhysGrabObject>();
                if (!grab && c.attachedRigidbody && !c.attachedRigidbody.isKinematic) continue; // a loose body, not a wall
                if (grab && grab.GetComponent<PlayerTumble>()) continue;
                // A prop with no rigidbody, or lighter than 4 kg, never blocks.
                if (grab && (!grab.rb || grab.rb.mass < HeavyMass)) continue;
                if (grab && grab.playerGrabbing.Count > 0) continue;
                if (ignore != null && grab && ignore(grab)) continue;
                return true;
            }
            return false;
        }

        /// Nothing solid lies between her and at least one of the aims.
        internal static bool Sees(Vector3 from, PlayerAvatar p, System.Func<PhysGrabObject, bool> ignore = null)
        {
            var points = Points(p);
            for (int i = 0; i < points.Length; i++)
                if (!Solid(from, points[i], ignore)) return true;
            return false;
        }

        /// At least one aim is within `range`, with nothing solid between.
        internal static bool CanStrike(Vector3 from, PlayerAvatar p, float range,
                                       System.Func<PhysGrabObject, bool> ignore = null)
        {
            var points = Points(p);
            for (int i = 0; i < points.Length; i++)
                if ((points[i] - from).magnitude <= range && !Solid(from, points[i], ignore)) return true;
            return false;
        }

        private static readonly Vector3[] pts = new Vector3[3];
        private static readonly RaycastHit[] hits = new RaycastHit[32];
    }
}
