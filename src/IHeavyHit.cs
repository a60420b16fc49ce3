using UnityEngine;

namespace Mariee
{
    /// Something that reacts to a heavy prop hitting it.
    internal interface IHeavyHit
    {
        /// <summary>
        /// `by` is the prop that struck it, and `point` is where it struck.
        /// </summary>
        void HeavyHit(PhysGrabObject by, float speed, Vector3 point);
    }
}
