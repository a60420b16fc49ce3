using UnityEngine;

namespace Mariee
{
    /// Bone layout of the Mariee meshes.
    /// Child is the piece, Parent is what it is attached to. Rotate a bone around its own
    /// pivot and its children move with it.
    /// A piece with no parent is placed by its pivot alone.
    ///
    ///   Pivots[i] is the joint in Parts[i]'s own local space, so with every rotation at 0
    ///             the model stands exactly as it was built
    internal static class ModelLayout
    {
        /// The head hangs under the body, the jaw and the veil under the head. Each arm is an
        /// upper arm, a forearm and a hand, one under the other. The chapel props have no parent.
        /// Order matters: a child is reached through the parents above it.
        public static readonly string[] Parts = new string[]
        {
            "body", "head", "jaw", "veil",
            "upperarm_l", "forearm_l", "hand_l",
            "upperarm_r", "forearm_r", "hand_r",
            "bouquet", "carpet", "pew", "altar", "arch", "candle", "organ", "petals", "bind",
        };

        /// <summary>
        /// Parents[i] is the parent of Parts[i], so Parts, Parents and Pivots must keep the same
        /// length and order, and an empty string marks a piece with no parent. Every parent comes
        /// before its children in Parts. For example, hand_l hangs from forearm_l, which hangs from
        /// upperarm_l, which hangs from body. Turning the shoulder pivot at (-0.165, 1.405, 0)
        /// therefore swings the elbow at (-0.175, 1.135, 0) and the wrist with it. The pieces with
        /// no parent other than body are exactly the ones listed in Detached.
        /// </summary>
        public static readonly string[] Parents = new string[]
        {
            "",             // body
            "body",         // head
            "head",         // jaw
            "head",         // veil
            "body",         // upperarm_l
            "upperarm_l",   // forearm_l
            "forearm_l",    // hand_l
            "body",         // upperarm_r
            "upperarm_r",   // forearm_r
            "forearm_r",    // hand_r
            "",             // bouquet
            "",             // carpet
            "",             // pew
            "",             // altar
            "",             // arch
            "",             // candle
            "",             // organ
            "",             // petals
            "",             // bind
        };

        /// In the model's own local space.
        public static readonly Vector3[] Pivots = new Vector3[]
        {
            new Vector3( 0.00f,  1.00f,  0.00f),  // body
            new Vector3( 0.00f,  1.50f,  0.00f),  // head
            new Vector3( 0.00f,  1.53f,  0.03f),  // jaw
            new Vector3( 0.00f,  1.64f, -0.02f),  // veil
            new Vector3(-0.165f, 1.405f, 0.00f),  // upperarm_l (shoulder)
            new Vector3(-0.175f, 1.135f, 0.00f),  // forearm_l  (elbow)
            new Vector3(-0.18f,  0.885f, 0.00f),  // hand_l     (wrist)
            new Vector3( 0.165f, 1.405f, 0.00f),  // upperarm_r (shoulder)
            new Vector3( 0.175f, 1.135f, 0.00f),  // forearm_r  (elbow)
            new Vector3( 0.18f,  0.885f, 0.00f),  // hand_r     (wrist)
            new Vector3( 0f,    0f,    0f),  // bouquet
            new Vector3( 0f,    0f,    0f),  // carpet
            new Vector3( 0f,    0f,    0f),  // pew
            new Vector3( 0f,    0f,    0f),  // altar
            new Vector3( 0f,    0f,    0f),  // arch
            new Vector3( 0f,    0f,    0f),  // candle
            new Vector3( 0f,    0f,    0f),  // organ
            new Vector3( 0f,    0f,    0f),  // petals
            new Vector3( 0f,    0f,    0f),  // bind
        };

        /// Parts that are not part of her body (the chapel scenery and her props). They are
        /// placed by their pivot and never moved by the skeleton.
        public static readonly string[] Detached = new string[]
        {
            "bouquet", "carpet", "pew", "altar", "arch", "candle", "organ", "petals", "bind",
        };
    }
}
