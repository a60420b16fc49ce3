/*
 * Tests for where the Bride's visuals are drawn: her rise from the floor, the bouquet in her hand,
 * on the holder's camera, beside another holder, in flight and lying, and the ribbons, arm pose
 * and sinking during a ceremony.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class LookTests
    {
        private static void Near(Vector3 expected, Vector3 actual, float within = 0.001f) =>
            Assert.True(Vector3.Distance(expected, actual) <= within, expected + " expected, drawn at " + actual);

        [Fact]
        public void HerBouquetIsDrawnInHerHandOnTheHoldersCameraBesideTheHolderFlyingAndLying()
        {
            Game g = Game.Hall();
            MarieeAI ai = Game.Bride;
            g.Run("wait 0.5");
            Assert.True(ai.transform.parent.Find("Visuals/BrideModel").localPosition.y < -0.5f, "she rises from the floor");
            Transform bouquet = Game.Get<GameObject>(ai, "bouquetGo").transform;
            // The bouquet sits at a fixed offset in the local space of her right hand bone.
            Near(Game.Get<Dictionary<string, Transform>>(ai, "bones")["hand_r"].TransformPoint(new Vector3(0f, -0.085f, 0.03f)), bouquet.position);
            g.Run("wait 3");
            // Once P1 holds it, the bouquet is parented to the main camera.
            Assert.Same(Camera.main.transform, bouquet.parent);
            g.Run("player P2 -1 0 16", "look P1 -1 2 16", "wait 1", "key G", "wait 0.1");
            Assert.Null(bouquet.parent);
            Near(Game.Get<Vector3>(ai, "bqPos"), bouquet.position);
            g.Run("wait 1");
            Transform p2 = Game.Player("P2").transform;
            // Held by P2, it is drawn 1.05 m up, 0.3 m right and 0.25 m forward of P2.
            Near(p2.position + Vector3.up * 1.05f + p2.right * 0.3f + p2.forward * 0.25f, bouquet.position);
            Game.Call<object>(ai, "Land", new Vector3(0f, 0f, 19f));
            g.Run("wait 0.02");
            // Landed at floor level, it is drawn 0.09 m above the landing point.
            Near(new Vector3(0f, 0.09f, 19f), bouquet.position);
        }

        [Fact]
        public void RibbonsBindTheVictimHerPoseFollowsTheCeremonyAndSheSinksWhenSheLeaves()
        {
            Game g = Game.Caught();
            MarieeAI ai = Game.Bride;
            Dictionary<string, Transform> bones = Game.Get<Dictionary<string, Transform>>(ai, "bones");
            GameObject bind = Game.Get<GameObject>(ai, "bindGo");
            LineRenderer ribbon = Game.Get<LineRenderer>(ai, "ribbon");
            Assert.True(bind.activeSelf && ribbon.gameObject.activeSelf);
            // The ribbon runs from her left hand at point 0 to P1's tumble body at point 11,
            // within 5 cm at each end.
            Near(bones["hand_l"].position, ribbon.GetPosition(0), 0.05f);
            Near(Game.Player("P1").tumble.transform.position, ribbon.GetPosition(11), 0.05f);
            // Her right forearm is turned -70 degrees about x during the ceremony.
            Near(Quaternion.Euler(-70f, 0f, 0f) * Vector3.forward, bones["forearm_r"].localRotation * Vector3.forward);
            Vector3 body = Game.Player("P1").tumble.transform.position;
            // P2 walks up 1 m from the bound body, and within 1.4 s she leaves, hides the bindings
            // and sinks below -1.5.
            g.Run($"player P2 {body.x + 1f} 0 {body.z}", "wait 1.4");
            Assert.Equal(MarieeAI.State.Leave, ai.state);
            Assert.False(bind.activeSelf || ribbon.gameObject.activeSelf);
            Assert.True(ai.transform.parent.Find("Visuals/BrideModel").localPosition.y < -1.5f, "she sank into the floor");
        }
    }
}
