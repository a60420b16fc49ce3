/*
 * Tests for how the Bride hunts and for the bouquet: throws that see through no wall, picking it
 * up, throwing it on, taking it back, immunity, slack in the catch delay, landing and bouncing,
 * what blocks her reach, sight that shrinks with pose, giving up, and the timing of wail, rush and
 * pursuit. Game.Hall and Game.Chosen prepare a hall or a chosen P1, and config text in sections
 * overrides settings. Private fields and methods of MarieeAI are reached through Game.Get and
 * Game.Call. Throw RPCs are fed straight into the PhotonView with Receive.
 */
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class ChaseTests
    {
        [Fact]
        public void SheThrowsAtThePlayerSheSeesNotThroughAWall()
        {
            Game g = Game.Hall();
            // At x 6 P1 stands beyond the hall's wall, which the reach test below finds between x
            // 2 and 4 at z 21. She keeps seeking and throws nothing.
            g.Run("move P1 6 0 21", "wait 2.5");
            Assert.Equal(MarieeAI.State.Seek, Game.Bride.state);
            Assert.DoesNotContain("Throws her bouquet", g.Log);
            // Once P1 steps into her line of sight, the throw comes within 1.5 s.
            string log = g.Run("move P1 0 0 21", "wait 1.5");
            Assert.Contains("[Mariee] Throws her bouquet at P1", log);
            Assert.Contains("[Mariee] P1 touched the bouquet: chosen.", log);
            Assert.Contains("[ui] You touched the bouquet... the Bride is coming for you. [G] to throw it", log);
            Assert.Equal(MarieeAI.Bq.Held, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
        }

        [Fact]
        public void ABouquetOnTheFloorIsTouchedByWalkingToItOrTakenBack()
        {
            // An idle time of 2 s and a slow Bride keep her from reaching the bouquet herself.
            Game g = Game.Chosen("[Bouquet]\nIdleTime = 2\n[Bride]\nSpeed = 0.3\n");
            // P1 looks at a spot on the floor in front of him and presses G, so after 1.5 s the
            // bouquet lies there.
            g.Run("player P2 -1 0 10", "wait 1", "look P1 0 0 17", "key G", "wait 1.5");
            Assert.Equal(MarieeAI.Bq.Lying, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
            Vector3 lying = Game.Get<Vector3>(Game.Bride, "bqPos");
            Assert.True(lying.y < 0.01f && lying.z < 21f, "it lies on the floor in front of P1");
            // Walking P2 to 0.9 m beside the lying bouquet is enough for P2 to touch it.
            Assert.Contains("P2 touched the bouquet: chosen.", g.Run($"move P2 {lying.x + 0.9f} 0 {lying.z}", "wait 0.1"));
            // P2 throws it down the corridor, where nobody comes.
            g.Run("wait 1.1");
            // Thrown down the corridor from z 15, it lands where nobody stands.
            Game.Bride.GetComponent<PhotonView>().Receive("MarieeThrowRPC", PhotonNetwork.LocalPlayer, new Vector3(0f, 1.5f, 15f), new Vector3(0f, -0.3f, -1f));
            // With IdleTime 2, it still lies there at 1.9 s and is taken back by 2.1 s.
            Assert.DoesNotContain("she takes it back", g.Run("wait 1.9"));
            Assert.Contains("Nobody touched the bouquet: she takes it back.", g.Run("wait 0.2"));
            Assert.Equal(MarieeAI.Bq.Bride, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
        }

        [Fact]
        public void TheChosenThrowsItOnAfterTheCatchDelayAndCannotBeChosenAgainAtOnce()
        {
            Game g = Game.Chosen();
            // Half a second after the catch, G does nothing. A second after, the throw goes
            // through: the catch delay lies between the two.
            g.Run("player P2 -1 0 16", "look P1 -1 2 16", "key G", "wait 0.5");
            Assert.DoesNotContain("P1 throws the bouquet.", g.Log);
            string log = g.Run("wait 0.5", "key G", "wait 1");
            Assert.Contains("P1 throws the bouquet.", log);
            Assert.Contains("P2 touched the bouquet: chosen.", log);
            // Thrown straight back, it passes through P1 for the immunity's time.
            MarieeAI ai = Game.Bride;
            // Immune is a private method, called through reflection. P1 is immune right after
            // passing the bouquet on and no longer immune 10 s later.
            Assert.True(Game.Call<bool>(ai, "Immune", Game.Player("P1")));
            g.Run("wait 10");
            Assert.False(Game.Call<bool>(ai, "Immune", Game.Player("P1")));
        }

        [Fact]
        public void OnTheMasterTheThrowAllowsATenthOfASecondOfSlack()
        {
            Game g = Game.Chosen("[Bouquet]\nCatchDelay = 2\n");
            MarieeAI ai = Game.Bride;
            float caught = Game.Get<float>(ai, "catchTime");
            PhotonView view = ai.GetComponent<PhotonView>();
            // With CatchDelay 2, the first throw comes 1.85 s after the catch, 0.15 s early. That
            // is more than the 0.1 s of slack, so she keeps holding it.
            g.Run("wait " + (caught + 1.85f - Time.time).ToString(System.Globalization.CultureInfo.InvariantCulture));
            view.Receive("MarieeThrowRPC", PhotonNetwork.LocalPlayer, Vector3.up, Vector3.forward);
            Assert.Equal(MarieeAI.Bq.Held, Game.Get<MarieeAI.Bq>(ai, "bq"));
            g.Run("wait 0.1");
            // At 1.95 s the throw is only 0.05 s early, within the slack, so the bouquet flies.
            view.Receive("MarieeThrowRPC", PhotonNetwork.LocalPlayer, Vector3.up, Vector3.forward);
            Assert.Equal(MarieeAI.Bq.Flying, Game.Get<MarieeAI.Bq>(ai, "bq"));
        }

        [Fact]
        public void AFlatSurfaceCatchesTheBouquetAndAWallBouncesIt()
        {
            Game.Chosen();
            MarieeAI ai = Game.Bride;
            // Launched straight down at 5 m/s from 1 m up, it reaches the floor within 20 steps of
            // 0.02 s (0.4 s) and comes to rest at y 0.
            Game.Call<object>(ai, "Launch", new Vector3(0f, 1f, 19f), new Vector3(0f, -5f, 0f));
            for (int i = 0; i < 20; i++) Game.Call<object>(ai, "BouquetTick", 0.02f);
            Assert.Equal(MarieeAI.Bq.Lying, Game.Get<MarieeAI.Bq>(ai, "bq"));
            Assert.Equal(0f, Game.Get<Vector3>(ai, "bqPos").y, 3);
            // Launched at 10 m/s towards the wall at x 2.5, it hits within three steps. Bouncing
            // at 35% of its speed sends it back at about -3.5, below -3.
            Game.Call<object>(ai, "Launch", new Vector3(2.5f, 1.5f, 22f), new Vector3(10f, 0f, 0f));
            for (int i = 0; i < 3; i++) Game.Call<object>(ai, "BouquetTick", 0.02f);
            Assert.Equal(MarieeAI.Bq.Flying, Game.Get<MarieeAI.Bq>(ai, "bq"));
            Assert.True(Game.Get<Vector3>(ai, "bqVel").x < -3f, "it bounced back off the wall at 35% of its speed");
        }

        [Fact]
        public void WallsAndHeavyLooseBlockHerReachButNotHeldOrLightPropsPlayersOrHerself()
        {
            Game g = Game.Hall();
            g.Run("player P2 0 0 18.5");
            // Two points 4 m apart at z 19. P2, standing between them at z 18.5, does not block
            // the reach.
            Vector3 a = new Vector3(-2f, 1f, 19f), b = new Vector3(2f, 1f, 19f);
            Assert.False(Reach.Solid(a, b), "P2 stands between");
            Assert.True(Reach.Solid(new Vector3(2f, 1f, 21f), new Vector3(4f, 1f, 21f)), "the hall's wall");
            var prop = new GameObject("Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            prop.transform.position = new Vector3(0f, 1f, 19f);
            prop.AddComponent<BoxCollider>();
            Rigidbody rb = prop.AddComponent<Rigidbody>();
            PhysGrabObject grab = prop.AddComponent<PhysGrabObject>();
            // A loose object blocks only at HeavyMass or above; one unit lighter does not. The
            // predicate passed to Solid can exclude a given object.
            rb.mass = Reach.HeavyMass;
            Assert.True(Reach.Solid(a, b));
            Assert.False(Reach.Solid(a, b, p => p == grab));
            var holder = new GameObject("Hand").AddComponent<PhysGrabber>();
            // An object being held does not block while the grab lasts.
            holder.grabbedObject = grab;
            grab.playerGrabbing.Add(holder);
            Assert.False(Reach.Solid(a, b));
            U.BreakGrabs(grab);
            Assert.True(Reach.Solid(a, b));
            rb.mass = Reach.HeavyMass - 1f;
            Assert.False(Reach.Solid(a, b));
            Object.Destroy(prop);
            Game.Bride.GetComponent<Enemy>().EnemyTeleported(new Vector3(0f, 0f, 19f));
            // The wait lets the teleport take effect before her own body is checked.
            g.Run("wait 0.05");
            Assert.False(Reach.Solid(a, b), "her own body");
        }

        /// <summary>
        /// Steps the game in 0.02 s increments, at most 2000 of them (40 s), until she reaches the
        /// state. It then asserts she got there and returns the time.
        /// </summary>
        private static float Until(Game g, MarieeAI ai, MarieeAI.State s)
        {
            for (int i = 0; i < 2000 && ai.state != s; i++) g.Host.Wait(0.02f);
            Assert.Equal(s, ai.state);
            return Time.time;
        }

        /// <summary>
        /// Each pair shows a pose seen at one spot and unseen at the other, so a lower pose must
        /// come nearer before she perceives it.
        /// </summary>
        [Theory]
        [InlineData(5f, "stand", true)]
        [InlineData(5f, "crouch", false)]
        [InlineData(15f, "crouch", true)]
        [InlineData(15f, "crawl", false)]
        [InlineData(20f, "crawl", true)]
        public void HerSightIsHalvedForCrouchingAndQuarteredForCrawling(float z, string pose, bool seen)
        {
            Game g = Game.Hall();
            g.Run("move P1 0 0 " + z, "pose P1 " + pose);
            Assert.Equal(seen, Game.Call<bool>(Game.Bride, "Perceives", Game.Player("P1")));
        }

        [Fact]
        public void SheGoesWhereSheLastSawAHiddenChosenThenGivesUp()
        {
            // The slow Bride cannot reach P1 before he hides behind the wall at x 6.
            Game g = Game.Chosen("[Bride]\nSpeed = 0.3\n");
            Vector3 seen = Game.Player("P1").transform.position;
            float before = Vector3.Distance(Game.Bride.transform.position, seen);
            g.Run("move P1 6 0 21");
            // She has not given up at 3.9 s but has by 10.4 s, and has meanwhile closed in on
            // where she last saw P1.
            Assert.DoesNotContain("gives up", g.Run("wait 3.9"));
            string log = g.Run("wait 6.5");
            Assert.Contains("Lost P1 (hidden): gives up.", log);
            Assert.True(Vector3.Distance(Game.Bride.transform.position, seen) < before - 0.5f, "she went towards where she last saw P1");
            // After giving up she vanishes. The despawn timer, checked shortly after, has run down
            // by less than 5 s of its 60.
            Assert.Contains("Vanished for 60 s.", log + g.Run("wait 1.5"));
            EnemyParent ep = Game.Bride.GetComponentInParent<EnemyParent>(true);
            Assert.False(ep.Spawned);
            Assert.InRange(ep.DespawnedTimer, 55f, 60f);
        }

        [Fact]
        public void SheGivesUpAChaseThatLastsTooLong()
        {
            Game g = Game.Chosen("[Bride]\nSpeed = 0.3\n[Wail]\nRange = 2\n[Pursuit]\nGiveUpAfter = 10\n");
            g.Run("move P1 0 0 12");
            // The time left is taken from her pursuit clock, so a step 0.1 s short stays silent
            // and one 0.1 s past reports giving up.
            float left = 10f - Game.Get<float>(Game.Bride, "pursuitTime");
            Assert.DoesNotContain("Gives up the chase.", g.Run("wait " + (left - 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Contains("Gives up the chase.", g.Run("wait 0.2"));
        }

        [Fact]
        public void InSightAndRangeSheWailsRushesThenPursuesAndWailsAgainOnlyAfterTheCooldown()
        {
            Game g = Game.Chosen("[Bride]\nSpeed = 0.3\n[Wail]\nRushTime = 1\n");
            MarieeAI ai = Game.Bride;
            g.Run("move P1 0 0 15");
            float wail = Until(g, ai, MarieeAI.State.Wail);
            float rush = Until(g, ai, MarieeAI.State.Rush);
            Assert.Contains("[sound] wail at", g.Log);
            // The precision argument 1 compares to one decimal. Wail to rush takes 2 s, and rush
            // to pursuit takes the RushTime of 1 s.
            Assert.Equal(2f, rush - wail, 1);
            Vector3 from = ai.transform.position;
            float pursue = Until(g, ai, MarieeAI.State.Pursue);
            Assert.Equal(1f, pursue - rush, 1);
            // At speed 0.3 she covers between 2.5 and 3.6 m while rushing.
            Assert.InRange(Vector3.Distance(from, ai.transform.position), 2.5f, 3.6f);
            g.Run("move P1 0 0 12");
            // She wails again only 15 s after the pursuit began, even though P1 moved closer.
            Assert.Equal(15f, Until(g, ai, MarieeAI.State.Wail) - pursue, 1);
        }

        [Fact]
        public void OutOfHerSightButInWailRangeSheWailsAtMostOnce()
        {
            Game g = Game.Chosen("[Bride]\nSpeed = 0.3\n");
            g.Run("move P1 0 0 5", "wait 6", "pose P1 crawl");
            // Crawling 9.7 m from her along z, P1 is out of her sight but within wail range, so
            // over 5 s she wails once or not at all.
            g.Run("move P1 0 0 " + (Game.Bride.transform.position.z - 9.7f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.InRange(Regex.Matches(g.Run("wait 5"), @"\[sound\] wail").Count, 0, 1);
        }
    }
}
