/*
 * Checks the plug-in's start: where it is loaded from, what it logs, the Radio piece it registers
 * with Jotunn and the managers it creates. The other tests give the start a replaced, broken or
 * missing Localization.json. They check the text it translates or the line it logs, and that the
 * start still finishes.
 */
using System.IO;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ValheimRadioMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartRegistersTheRadioPieceAndCreatesItsParts()
        {
            string dir = Host.Start();

            Assert.Equal(Path.Combine(dir, "ValheimRadioMod.dll"), Host.Plugin.Info.Location);
            Assert.Contains("ValheimRadioMod has landed", Host.Log.ToString());
            Assert.Contains("Mouse scroll patch applied", Host.Log.ToString());
            // Start without prepare writes no Audio folder, which gives the not-found line.
            Assert.Contains("Audio folder not found", Host.Log.ToString());
            var piece = PieceManager.Instance.GetPiece("Radio");
            // Usage must hold exactly one entry, Furniture.
            Assert.Equal(("Hammer", "Misc", "Furniture"), (piece.Config.PieceTable, piece.Config.Category, Assert.Single(piece.Config.Usage)));
            var wood = Assert.Single(piece.Config.Requirements);
            // The piece costs 5 Wood, with no extra per level, and the wood is recovered.
            Assert.Equal(("Wood", 5, 0, true), (wood.Item, wood.Amount, wood.AmountPerLevel, wood.Recover));
            Assert.NotNull(piece.Config.Icon);
            Assert.True(piece.PiecePrefab.GetComponent<ZNetView>().m_persistent);
            Assert.NotNull(piece.PiecePrefab.GetComponent<RadioBehaviour>());
            Assert.Equal("Radio", piece.PiecePrefab.GetComponent<Piece>().m_name);
            Assert.True(AudioManager.Instance != null);
            Assert.True(GroupSelectionUI.Instance != null);
        }

        [Fact]
        public void ShippedLocalizationTranslatesRadioKeys()
        {
            Host.Start();

            // The shipped file gives both keys, and Localize replaces each $-prefixed key in the
            // string.
            Assert.Equal("Hold E: on", Localization.instance.Localize("$radio_e_hold: $radio_on"));
        }

        [Fact]
        public void EveryLanguageOfTheFileIsAdded()
        {
            Host.Start(dir => File.WriteAllText(Path.Combine(dir, "Localization.json"),
                "{\"English\": {\"radio_on\": \"on\"}, \"Deutsch\": {\"radio_on\": \"an\"}}"));
            try
            {
                Localization.instance.SetLanguage("Deutsch");
                Assert.Equal("an", Localization.instance.Localize("$radio_on"));
                Assert.Contains("Loaded localization for Deutsch", Host.Log.ToString());
            }
            finally
            {
                // The language is shared by all tests, so it is set back to English even when an
                // assertion fails.
                Localization.instance.SetLanguage("English");
            }
        }

        [Theory]
        [InlineData(null, "[Warning:   Jotunn] Localization.json not found")]
        [InlineData("{\"English\": ", "[Error  :   Jotunn] Failed to load Localization.json")]
        public void MissingOrBrokenLocalizationIsLoggedAndTheStartGoesOn(string content, string logged)
        {
            Host.Start(dir =>
            {
                string path = Path.Combine(dir, "Localization.json");
                // null deletes the file, and the other case writes truncated JSON.
                if (content == null) File.Delete(path);
                else File.WriteAllText(path, content);
            });

            Assert.Contains(logged, Host.Log.ToString());
            // In either case the piece and the audio manager are still created.
            Assert.NotNull(PieceManager.Instance.GetPiece("Radio"));
            Assert.True(AudioManager.Instance != null);
        }
    }
}
