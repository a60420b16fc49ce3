using UnityEngine;

namespace Mariee
{
    /// On her body: passes to her brain each hit by a grab object that is heavy and fast enough.
    internal class HeavyImpact : MonoBehaviour
    {
        internal static float MinMass = 2f;
        internal static float MinSpeed = 4f;

        public IHeavyHit ai;

        private void OnCollisionEnter(Collision c)
        {
            Rigidbody rb = c.rigidbody;
            PhysGrabObject by = rb ? rb.GetComponent<PhysGrabObject>() : null;
            if (ai == null || !by || rb.mass < MinMass) return;
            float speed = c.relativeVelocity.magnitude;
            if (speed >= MinSpeed) ai.HeavyHit(by, speed, c.contactCount > 0 ? c.GetContact(0).point : rb.position);
        }
    }
}
