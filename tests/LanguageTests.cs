/*
 * Tests for the Bride's language and sounds. Game languages are narrowed to the shipped ones, and
 * a Language setting overrides the game. Empty or unformattable text falls back to English. Her
 * sounds are logged at their events, her loops start and stop with their conditions, and a missing
 * sound file stays silent.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// Searches inactive parents as well, to find the EnemyParent's enemyName.
        /// </summary>
        private static string Name => Game.Bride.GetComponentInParent<EnemyParent>(true).enemyName;

        [Fact]
        public void SheFollowsTheGamesLanguageUnlessTheSettingSaysOtherwise()
        {
            Game g = Game.Hall();
            g.Run("lang fr");
            Assert.Contains("[ui] Tu as touché le bouquet... la Mariée vient pour toi. [G] pour le lancer", g.Run("wait 3"));
            Assert.Equal("Mariée", Name);
            // zh-TW becomes the shipped zh-Hant. The 1.1 s wait gives her name time to follow the
            // change.
            g.Run("lang zh-TW", "wait 1.1");
            Assert.Equal("新娘", Name);
            Assert.Equal("zh-Hant", Lang.Code);
            // Dutch is not shipped, so the name turns back to English.
            g.Run("lang nl", "wait 1.1");
            Assert.Equal("Bride", Name);

            // With Language = de set, the game's French is ignored.
            g = Game.Hall("[Language]\nLanguage = de\n");
            g.Run("lang fr", "wait 1.1");
            Assert.Equal("Braut", Name);
        }

        [Theory]
        [InlineData("zh-TW", "zh-Hant")]
        [InlineData("zh_CN", "zh-Hans")]
        [InlineData("es-MX", "es-419")]
        [InlineData("es-ES", "es")]
        [InlineData("pt-BR", "pt-BR")]
        [InlineData("pt-PT", "pt")]
        [InlineData("fr-CA", "fr")]
        [InlineData("nl", "en")]
        [InlineData(null, "en")]
        public void GameLanguagesComeDownToTheOnesShipped(string code, string shipped)
        {
            Assert.Equal(shipped, Lang.Normalize(code));
        }

        [Fact]
        public void WhatALanguageLacksOrCannotFormatIsEnglish()
        {
            new Game().Run("lang fr");
            // An empty translation counts as missing and gives the English text.
            Assert.Equal("E", Lang.Pick(new Dictionary<string, string> { { "en", "E" }, { "fr", "" } }));
            // The French text refers to {1} while only one argument is passed, which string.Format
            // rejects with a FormatException. M then returns the English form. Messages is shared
            // static state, so the finally block removes the test entry again.
            Lang.Messages["test"] = new Dictionary<string, string> { { "en", "E {0}" }, { "fr", "F {1}" } };
            try { Assert.Equal("E x", Lang.M("test", "x")); }
            finally { Lang.Messages.Remove("test"); }
        }

        [Fact]
        public void HerSoundsPlayAtTheirEventsAndHerLoopsFollowTheirConditions()
        {
            Game g = Game.Caught();
            AudioSource whisper = Game.Bride.GetComponentInParent<EnemyParent>().transform.Find("Enable/Visuals/BrideModel/Bride Whisper").GetComponent<AudioSource>();
            AudioSource organ = Chapel.OrganSrc;
            Assert.True(whisper.isPlaying && organ.isPlaying);
            foreach (string sound in new[] { "whisper", "sob_", "throw", "chime", "touch", "organ" })
                Assert.Contains("[sound] " + sound, g.Log);
            // The hit makes her chime and vanish, and within a second both loops stop.
            string log = g.Run("hit 5 6", "wait 0.02");
            Assert.Contains("[sound] chime", log);
            Assert.Contains("[sound] vanish", log);
            g.Run("wait 1");
            Assert.False(whisper.isPlaying || organ.isPlaying);
        }

        [Fact]
        public void AMissingSoundFileStaysSilent()
        {
            Game g = new Game();
            Sound none = Snd.Make("None", 1f, 1f, 0f, "no_such_file");
            Snd.Play(none, Vector3.zero, 1f, 1f);
            Snd.Play(Snd.Make("Wail", 1f, 1f, 0f, "wail"), Vector3.zero, 1f, 1f);
            // The missing file logs nothing, while the real "wail" logs its position.
            Assert.DoesNotContain("no_such_file", g.Log);
            Assert.Contains("[sound] wail at (0.00, 0.00, 0.00)", g.Log);
        }
    }
}
