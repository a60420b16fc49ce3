/*
 * Tests for loading the plugin: the startup log line, every config section, clamping and rewriting
 * of settings, registering the enemy, and moving old default values to new ones once.
 */
using Xunit;

namespace Mariee.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginStartsBindsEverySettingAndRegistersThePrefab()
        {
            // A Health of 5 is under the range of 10 to 3000. It is raised to 10, and the file is
            // rewritten with 10.
            var g = new Game("[Bride]\nHealth = 5\n");
            Assert.Contains("[Info: Mariee] Mariee v1.1.3 loaded: enemy prefab built and registered with REPOLib.", g.Log);
            string cfg = Game.Cfg;
            foreach (string section in new[] { "Spawn", "Debug", "Bride", "Wail", "Ceremony", "Pursuit", "Bouquet", "Counterplay", "Language", "Internal" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("## Hit points.\n# Default value: 200\n# Acceptable value range: From 10 to 3000\nHealth = 10\n", cfg);
            Assert.Contains("SpawnKey = F3", cfg);
            Assert.Equal(10, Plugin.CfgHealth.Value);
            Assert.Single(EnemyDirector.instance.enemies);
        }

        /// <summary>
        /// An old 50 with no BalanceVersion becomes 10. A value changed to 30 is kept. A 50 already
        /// marked BalanceVersion 1 is kept. Every case writes BalanceVersion 1, so the move happens
        /// only once.
        /// </summary>
        [Theory]
        [InlineData("[Ceremony]\nTouchDamage = 50\n", 10)]
        [InlineData("[Ceremony]\nTouchDamage = 30\n", 30)]
        [InlineData("[Ceremony]\nTouchDamage = 50\n[Internal]\nBalanceVersion = 1\n", 50)]
        public void OldDefaultsMoveToTheNewOnesOnce(string cfg, int touch)
        {
            new Game(cfg);
            Assert.Equal(touch, Plugin.CfgTouch.Value);
            Assert.Contains("TouchDamage = " + touch, Game.Cfg);
            Assert.Contains("BalanceVersion = 1", Game.Cfg);
        }
    }
}
