/*
 * The rules behind the three selectors: how stored values read, which sizes are offered, how the
 * texture value is repaired, when older settings are imported, and how the client's hive is found.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ObleNo.Tests
{
    public sealed class GameSettingsTests : RegistryTest
    {
        [Fact]
        public void ValuesStoredAsStringsStillRead()
        {
            Set(GameSettings.WidthValue, "1024", RegistryValueKind.String);
            Set(GameSettings.HeightValue, "768", RegistryValueKind.String);
            Resolution r = GameSettings.ReadResolution();
            Assert.Equal(1024, r.Width);
            Assert.Equal(768, r.Height);
        }

        [Fact]
        public void WriteResolutionRefusesANonPositiveSize()
        {
            Assert.Equal("not a usable screen size", GameSettings.WriteResolution(new Resolution(1024, 0, "")));
            Assert.Null(Get(GameSettings.HeightValue));
            Assert.Null(Get(GameSettings.WidthValue));
        }

        private static string[] Labels(int w, int h, int currentW, int currentH)
        {
            return GameSettings.Choices(w, h, new Resolution(currentW, currentH, "")).Select(r => r.Label()).ToArray();
        }

        [Fact]
        public void ChoicesFitTheDesktopNoteItAndTheCurrentSizeAndSort()
        {
            Assert.Equal(new[] { "800 x 600  (default)", "1024 x 768", "1280 x 720", "1366 x 768  (desktop)" }, Labels(1366, 768, 800, 600));
            Assert.Equal(new[] { "800 x 600  (default, desktop)", "1024 x 768  (current)" }, Labels(800, 600, 1024, 768));
            Assert.Equal(new[] { "800 x 600  (default)", "1000 x 700  (current)", "1024 x 768", "1100 x 800  (desktop)" }, Labels(1100, 800, 1000, 700));
            Assert.Equal(14, Labels(0, 0, 800, 600).Length);
        }

        [Theory]
        [InlineData(null, TextureQuality.Low, true, "no texture setting on this machine yet - defaulting to LOW, the compatible path")]
        [InlineData(1, TextureQuality.High, false, "keeping the existing HIGH setting")]
        [InlineData(2, TextureQuality.Low, false, "keeping the existing LOW setting")]
        [InlineData(0, TextureQuality.Low, true, "replacing the legacy AUTO probe with LOW")]
        [InlineData(7, TextureQuality.Low, true, "the stored value 7 is not a texture quality this client understands - writing LOW")]
        internal void NormaliseTextureKeepsHighAndLowAndRepairsTheRest(object stored, TextureQuality expected, bool write, string reason)
        {
            if (stored != null) Set(GameSettings.TextureValue, stored);
            bool needsWrite;
            string why;
            Assert.Equal(expected, GameSettings.NormaliseTexture(out needsWrite, out why));
            Assert.Equal(write, needsWrite);
            Assert.Equal(reason, why);
        }

        [Fact]
        public void ImportCopiesOnlyWhileTheUserKeyHasNoDisplayMode()
        {
            SetMachine(GameSettings.DisplayValue, 1);
            SetMachine(GameSettings.TextureValue, 1);
            Set(GameSettings.DisplayValue, 0);
            Assert.False(GameSettings.ImportLegacyOptions());
            Assert.Null(Get(GameSettings.TextureValue));

            Registry.CurrentUser.DeleteSubKeyTree(GameSettings.KeyPath);
            Assert.True(GameSettings.ImportLegacyOptions());
            Assert.Equal(1, Get(GameSettings.DisplayValue));
            Assert.Equal(1, Get(GameSettings.TextureValue));
        }

        [Theory]
        [InlineData(0x01, 0x221E4 + 4, OptionsHive.CurrentUser)]
        [InlineData(0x02, 0x221E4 + 4, OptionsHive.LocalMachine)]
        [InlineData(0x01, 0x221E4 + 3, OptionsHive.Unknown)]
        internal void DetectHiveReadsTheClientsKeyRoot(byte low, int length, OptionsHive expected)
        {
            using (var dir = new Folder())
            {
                var bytes = new byte[length];
                bytes[0x221E4] = low;
                bytes[length - 1] |= 0x80;
                File.WriteAllBytes(dir["bout.exe"], bytes);
                Assert.Equal(expected, GameSettings.DetectHive(dir["bout.exe"]));
            }
        }
    }
}
