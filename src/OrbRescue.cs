using UnityEngine;
using UnityEngine.AI;

namespace Mariee
{
    // The death reward comes out at "Enemy.CustomValuableSpawnTransform" when the enemy dies.
    // Point that at a transform that follows her body, or, while she is over a pit, sits on the
    // floor nearest where she last stood, so the orb always comes out somewhere the game can reach.
    internal class OrbRescue : MonoBehaviour
    {
        private Enemy enemy;
        private Transform spot;
        private Vector3 safeFloor;              // last floor position she was genuinely over
        private Vector3 rescue;                 // where the orb comes out while she is over a pit
        private bool haveSafe;
        private bool overVoid, warned;

        private const float CheckEvery = 0.1f;
        private float timer;
        private const float SpotHeight = 0.6f;  // waist height on the floor

        internal static void Attach(Enemy e)
        {
            // At most one per enemy. A second component would find the first one's spot already
            // set and only log.
            if (e == null || e.GetComponent<OrbRescue>()) return;
            e.gameObject.AddComponent<OrbRescue>().enemy = e;
        }

        private Transform Body
        {
            get
            {
                // Falls back from the centre transform to the rigidbody, then to the enemy root,
                // so Body never returns null while enemy exists.
                if (enemy.CenterTransform) return enemy.CenterTransform;
                if (enemy.HasRigidbody && enemy.Rigidbody) return enemy.Rigidbody.transform;
                return enemy.transform;
            }
        }

        /// <summary>
        /// Reset on every enable, so a respawned enemy does not carry a floor from her last life,
        /// and the first LateUpdate checks straight away.
        /// </summary>
        private void OnEnable()
        {
            haveSafe = false;
            overVoid = false;
            timer = 0f;
        }

        /// If she is dead over a pit when this object is switched off, report where her orb goes.
        private void OnDisable()
        {
            if (overVoid && enemy && enemy.HasHealth && enemy.Health && enemy.Health.dead
                && SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.Log.LogInfo("[Mariee] Killed over a pit: its orb appears on the edge, at " + rescue.ToString("F1"));
            }
        }

        private void OnDestroy()
        {
            // Only hand the spot back if it is still the one we gave her.
            if (enemy && spot && enemy.CustomValuableSpawnTransform == spot) enemy.CustomValuableSpawnTransform = null;
            // The spot is a root object of its own, not a child of the enemy, so it has to be
            // destroyed by hand.
            if (spot) Destroy(spot.gameObject);
        }

        private void LateUpdate()
        {
            if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Once she is dead the spot stops moving, and it stays where the orb should come out.
            if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;

            if (!spot) spot = new GameObject("Mariee orb spot").transform;

            // Only ever a spot we gave her. If something else set it first, leave it alone.
            if (enemy.CustomValuableSpawnTransform != spot)
            {
                if (enemy.CustomValuableSpawnTransform && !warned)
                {
                    warned = true;
                    Plugin.Log.LogInfo("[Mariee] Orb spot already set by something else: left alone.");
                }
                // Never overwrite a spawn transform that this component did not create.
                if (enemy.CustomValuableSpawnTransform) return;
                enemy.CustomValuableSpawnTransform = spot;
            }

            Vector3 pos = Body.position;

            // The navmesh is checked every 0.1 s, but the spot follows her body every frame.
            if ((timer -= Time.deltaTime) <= 0f)
            {
                timer = CheckEvery;
                bool was = overVoid;
                if (OverFloor(pos, out Vector3 floor))
                {
                    safeFloor = floor;
                    haveSafe = true;
                    overVoid = false;
                }
                else
                {
                    // She counts as over a pit only if she once had floor and is now less than 1.5
                    // m above it. With the last floor at y = 0, a body at y = 1.2 is over a pit; a
                    // body at y = 2 is only airborne and the spot follows her.
                    overVoid = haveSafe && pos.y < safeFloor.y + 1.5f;
                }

                // The rescue point is worked out once, when she first goes over the pit, and then
                // held until she is over floor again.
                if (overVoid && !was) rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
            }

            spot.position = overVoid ? rescue : pos;
        }

        /// Move in from the nearest edge: 1.2 m along the edge normal, one way or the other,
        /// onto floor at about the same height. Otherwise the floor she last stood on.
        private static Vector3 AwayFromEdge(Vector3 f)
        {
            if (!NavMesh.FindClosestEdge(f, out NavMeshHit edge, NavMesh.AllAreas)) return f;
            // More than 1.2 m from any edge, the last floor is already well inside, so it is used
            // as it is.
            if (edge.distance > 1.2f) return f;

            // Only the horizontal part of the normal is kept. A nearly vertical normal gives no
            // direction, so the last floor is kept.
            Vector3 inward = edge.normal;
            inward.y = 0f;
            if (inward.sqrMagnitude < 0.01f) return f;
            inward.Normalize();

            // Both directions along the normal are tried, since it is not known which side of the
            // edge the floor lies on.
            float[] sides = { 1.0f, -1.0f };
            foreach (float k in sides)
            {
                // A candidate is accepted only if there is navmesh within 0.5 m of it, it is
                // within SpotHeight (0.6 m) of the last floor's height, and it lies more than 0.9
                // m from the edge.
                if (NavMesh.SamplePosition(edge.position + inward * (1.2f * k), out NavMeshHit m, 0.5f, NavMesh.AllAreas)
                    && Mathf.Abs(m.position.y - f.y) < SpotHeight
                    && (m.position - edge.position).magnitude > 0.9f)
                    return m.position;
            }
            return f;
        }

        private static bool OverFloor(Vector3 p, out Vector3 floor)
        {
            floor = p;
            if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                return false;
            Vector3 d = hit.position - p;
            // Navmesh counts as floor under her only within 0.75 m sideways, at most 0.5 m above
            // her and at most 2.5 m below.
            if (new Vector2(d.x, d.z).magnitude > 0.75f || d.y > 0.5f || d.y < -2.5f)
                return false;
            floor = hit.position;
            return true;
        }
    }
}
