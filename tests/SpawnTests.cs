/*
 * Tests for when and where the Bride spawns: a quiet path point on a level draw, her two-second
 * rise before seeking, the set difficulty tier of her orb, a bonus copy about four seconds into a
 * level, a pool weight of zero, the debug spawn key, and how TryQuietPoint picks points and falls
 * back.
 */
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class SpawnTests
    {
        [Fact]
        public void LevelDrawsHerAtAQuietPointSheRisesThenSeeksWithTheSetTier()
        {
            var g = new Game("[Spawn]\nDifficultyTier = 3\n");
            g.Run("player P1 0 0 -2", "level", "wait 0.1");
            // Game.At reads the position logged after the given prefix.
            Vector3 at = Game.At(g.Log, "Spawned at ");
            Assert.True(Vector3.Distance(at, new Vector3(0f, 0f, -2f)) >= Plugin.MinPlayerDistance);
            // She stands 0.1 m above a path point that is not in the truck.
            Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && Vector3.Distance(p.transform.position + Vector3.up * 0.1f, at) < 0.01f);
            // She is still rising at 1.8 s and seeking by 2.0 s.
            g.Run("wait 1.8");
            Assert.Equal(MarieeAI.State.Spawn, Game.Bride.state);
            g.Run("wait 0.2");
            Assert.Equal(MarieeAI.State.Seek, Game.Bride.state);
            // Enough damage kills her, and the orb she drops carries tier 3.
            Assert.Contains("[orb] tier 3 at", g.Run("hurt 1000"));
        }

        [Theory]
        [InlineData(100, true)]
        [InlineData(0, false)]
        public void BonusCopyComesFourSecondsInAwayFromThePlayers(int chance, bool copy)
        {
            // With PoolWeight 0 the normal draw never picks her, so only the bonus roll can bring
            // her.
            var g = new Game("[Spawn]\nPoolWeight = 0\nBonusChance = " + chance + "\n");
            g.Run("player P1 0 0 -2");
            // A second level in the same game waits and rolls anew.
            for (int level = 0; level < 2; level++)
            {
                g.Run("level", "wait 3.9");
                Assert.Null(Game.Bride);
                // Nothing comes by 3.9 s. By 4.4 s a copy appears only when the chance is 100.
                Assert.Equal(copy, g.Run("wait 0.5").Contains("Bonus copy spawned at"));
                Assert.Equal(copy, Game.Bride != null);
                if (copy) Assert.True(Vector3.Distance(Game.At(g.Log, "Bonus copy spawned at "), new Vector3(0f, 0f, -2f)) >= Plugin.MinPlayerDistance);
            }
        }

        [Fact]
        public void PoolWeightZeroNeverDrawsHer()
        {
            var g = new Game("[Spawn]\nPoolWeight = 0\n");
            g.Run("player P1 0 0 -2");
            for (int level = 0; level < 200; level++) Assert.DoesNotContain("Spawned at", g.Run("level", "wait 0.02"));
        }

        [Fact]
        public void SpawnKeySpawnsHerAheadFacingThePlayerThenBringsHer()
        {
            var g = new Game("[Debug]\nEnableSpawnKey = true\n[Spawn]\nPoolWeight = 0\n");
            Assert.Contains("[Debug] Spawn key only works inside a level.", g.Run("player P1 0 0 21", "key F3", "wait 0.1"));
            g.Run("level", "wait 1", "look P1 0 1 30");
            // P1 at z 21 looks along z, and she appears 4 m ahead at z 25, 0.1 m above the floor,
            // facing back towards him.
            Assert.Contains("[Debug] Mariee spawned at (0.00, 0.10, 25.00).", g.Run("key F3", "wait 0.1"));
            Assert.True(Vector3.Dot(Game.Bride.transform.forward, Vector3.back) > 0.99f);
            g.Run("wait 1", "move P1 6 0 21", "look P1 12 1 21");
            // A second press moves the Bride already there to 4 m ahead of P1's new gaze, at (10,
            // 0.1, 21), instead of spawning another.
            Assert.Contains("[Debug] Mariee brought to (10.00, 0.10, 21.00).", g.Run("key F3", "wait 0.1"));
            Assert.Equal(new Vector3(10f, 0.1f, 21f), Game.Bride.transform.position);
        }

        [Fact]
        public void SpawnKeyOffDoesNothing()
        {
            var g = new Game("[Spawn]\nPoolWeight = 0\n");
            Assert.DoesNotContain("[Debug]", g.Run("player P1 0 0 21", "level", "key F3", "wait 0.5"));
            Assert.Null(Game.Bride);
        }

        [Fact]
        public void QuietPointKeepsAwayFromPlayersHonoursTheDistanceAndFallsBack()
        {
            // Three path points at x 0, 20 and 40, with P1 on the first and P2 on the last.
            var g = new Game(level: "module A 0 0 0\npoint 0 0 0\npoint 20 0 0\npoint 40 0 0\ntruck 60 1.5 0 4 3 6\n");
            g.Run("player P1 0 0 0", "player P2 40 0 0", "level");
            for (int i = 0; i < 20; i++)
            {
                // Twenty repeats show that the point at x 20, away from both players, is picked
                // every time.
                Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 p));
                Assert.Equal(new Vector3(20f, 0.1f, 0f), p);
                // Only the noisy points lie 15 to 25 m from the quiet one: one of them, in the end.
                Assert.True(Plugin.TryQuietPoint(new Vector3(20f, 0f, 0f), 15f, 25f, out p));
                Assert.Contains(p.x, new[] { 0f, 40f });
            }
            // No point lies 35 to 45 m from x 20, so it returns false.
            Assert.False(Plugin.TryQuietPoint(new Vector3(20f, 0f, 0f), 35f, 45f, out _));
        }
    }
}
