/*
 * Drives the Bride's ceremony, stun, bouquet and death rules through the Game harness and checks
 * what the log, player health and the Bride's state show afterwards. Each test builds a scene with
 * Game.Caught, Game.Chosen, Game.Hall or a bare Game, optionally passing config text such as a
 * [Ceremony] section. It then issues text commands (wait, hit, move, look, key, hurt) through Run
 * and inspects the log that Run returns. A few tests skip the commands and reach in directly,
 * either with an RPC through the Bride's PhotonView or with a private method through Game.Call.
 */
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class CeremonyTests
    {
        /// <summary>
        /// Invariant formatting keeps a dot as the decimal separator, so the numbers in command
        /// text read the same on any machine culture.
        /// </summary>
        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

        [Fact]
        public void SheTakesTheChosenToHerChapelWalksTheAisleAndKissesInFiveParts()
        {
            Game g = Game.Caught("[Ceremony]\nKissDamage = 12\nVanishAfter = 5\n");
            MarieeAI ai = Game.Bride;
            PlayerAvatar p1 = Game.Player("P1");
            Assert.Equal(90, p1.playerHealth.health);
            Assert.True(p1.tumble.isTumbling);
            Assert.True(Vector3.Distance(p1.tumble.transform.position, Chapel.Root.transform.TransformPoint(new Vector3(0.3f, 1f, 7.55f))) < 0.5f,
                "held at the foot of the aisle");
            float start = Chapel.Root.transform.InverseTransformPoint(ai.transform.position).z;
            var drained = new List<int>();
            // The loop steps 0.02 s at a time until the log reports the end, and it records each
            // drop in health. The victim must stay tumbling, that is held, at every step.
            for (int health = p1.playerHealth.health; !g.Log.Contains("The ceremony is over."); g.Host.Wait(0.02f))
            {
                if (p1.playerHealth.health != health) drained.Add(health - p1.playerHealth.health);
                health = p1.playerHealth.health;
                Assert.True(p1.tumble.isTumbling);
            }
            // The five drains add up to 12, the KissDamage set above, so the kiss's damage arrives
            // in five uneven parts.
            Assert.Equal(new[] { 2, 2, 3, 2, 3 }, drained);
            // The Bride's chapel-local z falls by about 6, so she walks about 6 units along the
            // chapel's negative z.
            Assert.InRange(start - Chapel.Root.transform.InverseTransformPoint(ai.transform.position).z, 5.8f, 6.4f);
            Assert.Contains("[sound] sob_", g.Log.Substring(g.Log.IndexOf("Takes P1")));
            Assert.Contains("[sound] kiss at", g.Log);
            // "Vanished for 5 s." reflects the VanishAfter = 5 set above; after a further 5 s she
            // spawns again.
            Assert.Contains("Vanished for 5 s.", g.Run("wait 1.5"));
            Assert.Contains("Spawned at", g.Run("wait 5"));
        }

        [Fact]
        public void TheKissNeverTakesTheVictimBelowOneHealth()
        {
            Game g = Game.Caught();
            PlayerAvatar p1 = Game.Player("P1");
            p1.playerHealth.health = 6;
            Game.Bride.GetComponent<PhotonView>().Receive("MarieeKissRPC", PhotonNetwork.LocalPlayer, U.Id(p1), 8);
            Assert.Equal(1, p1.playerHealth.health);
            // A kiss of 8 on 6 health stops at 1, and a second kiss leaves it at 1.
            Game.Bride.GetComponent<PhotonView>().Receive("MarieeKissRPC", PhotonNetwork.LocalPlayer, U.Id(p1), 8);
            Assert.Equal(1, p1.playerHealth.health);
        }

        [Theory]
        [InlineData(2.1f, false)]
        [InlineData(1.9f, true)]
        public void ATeammateWithinRescueRangeFreesTheVictim(float distance, bool freed)
        {
            Game g = Game.Caught();
            Vector3 body = Game.Player("P1").tumble.transform.position;
            string log = g.Run($"player P2 {F(body.x + distance)} {F(body.y - 0.9f)} {F(body.z)}", "wait 0.02");
            Assert.Equal(freed, log.Contains("The victim was rescued."));
            Assert.Equal(freed, log.Contains("[ui] P1 is free!"));
            Assert.Equal(freed ? MarieeAI.State.Leave : MarieeAI.State.Ceremony, Game.Bride.state);
        }

        [Fact]
        public void AHeavyHitDuringTheCeremonyFreesTheVictim()
        {
            Game g = Game.Caught();
            // Hit arguments are mass then speed, the same order the stun message prints them.
            string log = g.Run("hit 5 6", "wait 0.02");
            Assert.Contains("Hit by Prop during the ceremony: the victim is free.", log);
            Assert.Contains("[ui] P1 is free!", log);
            Assert.Equal(MarieeAI.State.Leave, Game.Bride.state);
        }

        [Theory]
        [InlineData(2f, 4f, true)]
        [InlineData(1.9f, 6f, false)]
        [InlineData(5f, 3.9f, false)]
        public void AHeavyFastHitStunsHer(float mass, float speed, bool stuns)
        {
            Game g = Game.Hall();
            // The first hit, made straight after the hall is set up, never stuns; only the repeat
            // 2.1 s later can.
            Assert.DoesNotContain("Stunned by", g.Run($"hit {F(mass)} {F(speed)}", "wait 2.1"));
            Assert.Equal(stuns, g.Run($"hit {F(mass)} {F(speed)}").Contains($"Stunned by Prop ({mass:0.0} kg at {speed:0.0} m/s)."));
            g.Run("wait 0.1");
            Assert.Equal(stuns, Game.Bride.state == MarieeAI.State.Stunned);
            if (!stuns) return;
            // The stun runs from 4.9 s to 5.1 s after the hit: the Bride is still stunned at 0.1 +
            // 4.8 s and is free at 0.2 s more.
            g.Run("wait 4.8");
            Assert.Equal(MarieeAI.State.Stunned, Game.Bride.state);
            g.Run("wait 0.2");
            Assert.NotEqual(MarieeAI.State.Stunned, Game.Bride.state);
        }

        [Fact]
        public void NoStunWhileSheLeaves()
        {
            Game g = Game.Chosen();
            g.Run("move P1 0 0 -1", "wait 1.6");
            Assert.Equal(MarieeAI.State.Leave, Game.Bride.state);
            // A 5 kg hit at 6 m/s clears both stun limits, yet it has no effect while she leaves.
            Assert.DoesNotContain("Stunned by", g.Run("hit 5 6", "wait 0.1"));
        }

        [Theory]
        [InlineData("move P1 0 0 -1", "wait 0")]
        [InlineData("look P1 0 1.5 30", "key G")]
        public void TheBouquetInTheTruckOrAnExtractionPointPurifiesHer(string command, string then)
        {
            Game g = Game.Chosen();
            string log = g.Run("wait 1", command, then, "wait 1.4");
            bool held = command.StartsWith("move");
            // Holding the bouquet there takes between 1.4 and 1.6 s to count.
            if (held) Assert.DoesNotContain("The bouquet is safe", log);
            log += g.Run("wait " + (held ? "0.2" : "0.6"));
            Assert.Contains("The bouquet is safe: she vanishes.", log);
            Assert.Contains("[ui] The bouquet is safe: the Bride fades away...", log);
            // No vanish time is configured here, and the vanish lasts 120 s.
            Assert.Contains("Vanished for 120 s.", g.Run("wait 1.5"));
        }

        [Fact]
        public void TheBouquetThrownOnAnotherMonsterMarriesThemOnceALevel()
        {
            Game g = Game.Chosen();
            string log = g.Run("enemy Huntsman -1 0 16", "look P1 -1 1.5 16", "wait 1", "key G", "wait 1");
            Assert.Contains("Married Huntsman: both vanish.", log);
            Assert.Contains("[ui] The Bride married Huntsman! They vanish for a while.", log);
            EnemyParent huntsman = EnemyDirector.instance.enemiesSpawned.Find(e => e && e.enemyName == "Huntsman");
            Assert.False(huntsman.Spawned);
            // About 1 s has passed since the wedding, so the Huntsman's 120 s despawn timer has
            // dropped below 120.
            Assert.InRange(huntsman.DespawnedTimer, 119f, 120f);
            Assert.Equal(MarieeAI.State.Leave, Game.Bride.state);
            huntsman.Spawn();
            MarieeAI ai = Game.Bride;
            // After the Huntsman respawns, a second bouquet launched straight at him marries no
            // one, so the wedding happens once per level.
            Game.Call<object>(ai, "Launch", new Vector3(-1f, 1f, 17f), Vector3.back);
            Assert.DoesNotContain("Married", g.Run("wait 1"));
        }

        [Fact]
        public void KilledSheDropsHerOrbAtHerBody()
        {
            Game g = Game.Hall("[Bride]\nHealth = 100\n");
            g.Run("wait 2.1");
            Assert.Contains("[sound] hurt at", g.Run("hurt 60"));
            Vector3 centre = Game.Bride.GetComponent<Enemy>().CenterTransform.position;
            string log = g.Run("hurt 60");
            Assert.Contains("[sound] death at", log);
            // The orb's spot is read before the killing hit, so it must match the body's centre as
            // it was then.
            Assert.Contains("[orb] tier 2 at " + centre, log);
            Assert.True(Game.Bride.transform.parent.parent.Find("Particles").GetComponent<ParticleSystem>().isPlaying);
            Assert.False(Game.Bride.GetComponentInParent<EnemyParent>(true).Spawned);
        }

        [Theory]
        [InlineData(0f, true)]
        [InlineData(2f, false)]
        public void KilledOverAPitHerOrbAppearsOnTheFloorBesideIt(float height, bool rescued)
        {
            Game g = new Game();
            g.Run("player P1 0 0 -2", "level", "wait 2", "push -9 0 21", $"push -11 {F(height)} 21");
            string log = g.Run("hurt 1000");
            // With the body at height 0, the orb moves to the pit's edge; at height 2 it stays at
            // the body, raised by 0.9.
            Assert.Equal(rescued, log.Contains("Killed over a pit: its orb appears on the edge, at (-8.8, 0.6, 21.0)"));
            Assert.Contains(rescued ? "[orb] tier 2 at (-8.80, 0.60, 21.00)" : "[orb] tier 2 at " + new Vector3(-11f, height + 0.9f, 21f), log);
        }
    }
}
