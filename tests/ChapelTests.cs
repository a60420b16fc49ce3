/*
 * Tests for the chapel the Bride builds. Each test drives a Game through scripted commands, then
 * checks the log, the scene and Chapel's private static fields, which it reads through reflection.
 * The tests cover the room chosen and cleared on a level spawn, the plain hit used when no room
 * fits, candle and organ intensities with and without a ceremony, a candelabrum left out where
 * something stands, and ChapelRoom's Survey, Plan and Apply steps. Chapel's state is static, so
 * each test reads it only after its own Game has built the chapel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class ChapelTests
    {
        /// <summary>
        /// A truck module and one room whose four walls enclose about 3 by 3 m, with a single path
        /// point inside. No chapel fits in it, so the Bride falls back to plain hits.
        /// </summary>
        private const string SmallLevel = "module Truck 0 0 0\nfloor 0 -0.1 0 4 0.2 4\ntruck 0 1.5 0 3 3 3\n"
            + "module Room 0 0 20\nfloor 0 -0.1 20 3 0.2 3\nwall -1.6 1.5 20 0.2 3 3\nwall 1.6 1.5 20 0.2 3 3\n"
            + "wall 0 1.5 21.6 3 3 0.2\nwall 0 1.5 18.4 3 3 0.2\npoint 0 0 20\n";

        /// <summary>
        /// Reads the private static list "candles". GetValue gets null because the field is static;
        /// the cast throws if the field holds another type.
        /// </summary>
        private static List<Light> Candles => (List<Light>)typeof(Chapel).GetField("candles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Returns null when no object carries the name.
        /// </summary>
        private static GameObject Named(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(o => o.name == name);

        [Fact]
        public void SpawningSheBuildsHerChapelInTheBestRoomClearingItFirst()
        {
            var g = new Game();
            GameObject table = null, crate = null;
            // The player stands at z -2. The short wait after "level" lets her spawn and build the
            // chapel before the log is read.
            string log = g.Run("player P1 0 0 -2", "level", "wait 0.1");
            Assert.Contains("Chapel room chosen (1 pieces of furniture to clear, 0 fixed obstacles", log);
            Assert.Contains("Chapel built at (3.70, 0.00, 21.00) (aisle 8.0 m, half-width 2.9 m, ceiling 2.9 m, 0 props left out", log);
            Assert.Contains("Room cleared for the chapel: 1 pieces of furniture hidden, 1 loose objects set aside.", log);
            // Searches with includeInactive set to true, because the cleared Table is deactivated
            // and a plain search would not find it.
            foreach (Transform t in LevelGenerator.Instance.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Table") table = t.gameObject;
                if (t.name == "Crate") crate = t.gameObject;
            }
            Assert.False(table.activeSelf);
            // The threshold 11.8 is the chapel's x of 3.70 plus 8.1, a little more than the 8 m
            // aisle logged above.
            Assert.True(crate.transform.position.x > 3.7f + 8.1f, "the crate is out of the chapel");
            string[] pieces = Chapel.Root.GetComponentsInChildren<Transform>().Select(t => t.name).ToArray();
            // Counting every name catches a missing piece as well as a doubled one.
            foreach (var (name, count) in new[] { ("Chapel altar", 1), ("Chapel arch", 1), ("Chapel carpet", 1), ("Chapel pew", 8),
                         ("Chapel petals", 5), ("Chapel candle", 4), ("Chapel organ", 1), ("Chapel Light", 7) })
                Assert.Equal(count, pieces.Count(n => n == name));
        }

        [Fact]
        public void WithNoRoomLongAndWideEnoughHerTouchIsAPlainHit()
        {
            var g = new Game(level: SmallLevel);
            // Eight seconds give the Bride time to touch P1 more than once.
            string log = g.Run("player P1 0 0 19", "level", "wait 8");
            Assert.Contains("No room for the chapel.", log);
            Assert.Contains("No chapel: plain hit.", log);
            // Assert.False works on a Unity object through its bool conversion, which is false
            // when the object is null or destroyed.
            Assert.False(Chapel.Root);
            // Splitting the log on the message gives one more piece than it has occurrences, so
            // subtracting one counts the hits.
            int hits = log.Split("No chapel: plain hit.").Length - 1;
            // Each plain hit costs 10 of P1's 100 health, so two hits leave 80.
            Assert.Equal(100 - 10 * hits, Game.Player("P1").playerHealth.health);
        }

        [Fact]
        public void CandlesFlickerBrighterInTheCeremonyAndTheOrganPulses()
        {
            var g = new Game();
            g.Run("player P1 0 0 -2", "level", "wait 0.5");
            Light organ = (Light)typeof(Chapel).GetField("organLight", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(6, Candles.Count);
            // The first pass ticks without a ceremony at factor 1, and the second ticks in a
            // ceremony at factor 1.35.
            for (int ceremony = 0; ceremony < 2; ceremony++)
            {
                float k = ceremony == 1 ? 1.35f : 1f;
                for (int f = 0; f < 20; f++)
                {
                    Chapel.Tick(ceremony == 1);
                    for (int i = 0; i < 6; i++)
                    {
                        // The first four candles peak at 1.3 and the last two at 0.6. A flicker
                        // may fall to 82% of the peak: in a ceremony an altar candle peaks at
                        // 1.755 and must stay above 1.4391. The 1e-4 margin absorbs float
                        // rounding.
                        float top = (i < 4 ? 1.3f : 0.6f) * k;
                        Assert.InRange(Candles[i].intensity, 0.82f * top - 1e-4f, top + 1e-4f);
                    }
                    if (ceremony == 1) Assert.InRange(organ.intensity, 0.35f, 0.75f);
                    else Assert.Equal(0.2f, organ.intensity);
                    // Time moves between ticks, so each tick flickers to a new value.
                    g.Run("wait 0.1");
                }
            }
        }

        [Fact]
        public void ACandelabrumLeftOutLeavesTheAltarLightsTheirOwnBrightness()
        {
            var g = new Game();
            // Something of the room stands where the first candelabrum goes.
            var post = new GameObject("Post");
            // A 0.3 by 1.5 by 0.3 box whose centre is 0.75 m up stands on the floor where the
            // first candelabrum goes, in a chapel built at the origin facing forward.
            post.transform.position = new Vector3(1.45f, 0.75f, 0.45f);
            post.transform.localScale = new Vector3(0.3f, 1.5f, 0.3f);
            post.AddComponent<BoxCollider>();
            Chapel.Build(Vector3.zero, Vector3.forward, 8f, 2.9f, 2.9f);
            Assert.Contains("1 props left out", g.Log);
            // Six candle lights less the one left out leaves five.
            Assert.Equal(5, Candles.Count);
            Chapel.Tick(false);
            // The remaining lights keep their usual ranges and are not brightened: 0.82 × 1.3 =
            // 1.066 and 0.82 × 0.6 = 0.492, each just inside the bounds checked.
            Assert.All(Candles.Take(3), l => Assert.InRange(l.intensity, 1.06f, 1.3f));
            Assert.All(Candles.Skip(3), l => Assert.InRange(l.intensity, 0.49f, 0.6f));
        }

        [Fact]
        public void ThePickClearsPlainAndFlatDecorAndTheLoadOnItButNeverStructure()
        {
            // A 12 by 6 m room walled at z ±3. It holds a Table, a Vase standing on the table's
            // top, a flat Rug and Board, and a Pillar.
            new Game(level: "module Room 0 0 0\nfloor 0 -0.1 0 12 0.2 6\nwall 0 1.5 3 12 3 0.2\nwall 0 1.5 -3 12 3 0.2\n"
                + "prop Table 0 0.4 0 1 0.8 0.8\nprop Vase 0 0.95 0 0.2 0.3 0.2\nprop Rug 2 0.02 0 1.5 0.04 1\n"
                + "prop Board 3 0.02 1 1 0.04 0.5\nprop Pillar -2 1 0 0.4 2 0.4\npoint 0 0 0\n").Run("level");
            Vector3 altar = new Vector3(5f, 0f, 0f);
            // Survey and Plan see different counts of fixed obstacles for the same site (2 and 1),
            // so the two steps are checked separately.
            Assert.Equal(2, ChapelRoom.Survey(altar, Vector3.left, 10f, 2.9f, 2.9f, out int surveyFixed));
            Assert.Equal(2, surveyFixed);
            string[] plan = ChapelRoom.Plan(altar, Vector3.left, 10f, 2.9f, 2.9f, out int planFixed);
            Assert.Equal(1, planFixed);
            // The entries are sorted first, so the plan's order does not matter.
            Assert.Equal(new[] { "0.00,0.00,0.00:2.0", "0.00,0.00,0.00:2.1", "0.00,0.00,0.00:2.2" }, plan.OrderBy(p => p));
            // Apply returns the number of plan entries it carried out, here all three.
            Assert.Equal(3, ChapelRoom.Apply(plan));
            // Planned again for the same site, the pieces hidden by the last batch stay in the plan.
            Assert.Equal(3, ChapelRoom.Apply(ChapelRoom.Plan(altar, Vector3.left, 10f, 2.9f, 2.9f, out _)));
            // FindObjectsOfType returns only active objects, so only the Board and the Pillar are
            // still shown. The Table, the Vase and the Rug are hidden.
            Assert.Equal(new[] { "Board", "Pillar" }, UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Select(r => r.name).OrderBy(n => n));
        }
    }
}
