/*
 * One test a job of shared/JOBS.md, each through the program as it is joined: the window built as
 * Program builds it, or the launcher run as its own process under this display.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelroNo.Ui;
using Xunit;
using static ObleNo.Tests.Parts;

namespace ObleNo.Tests
{
    public sealed class JobTests : RegistryTest
    {
        [Fact]
        public void Job01_MainStartsTheBorderlessWindowAndSetsBrowserEmulation()
        {
            using (var server = new Server { NotFound = true })
            using (var l = new Launcher())
            {
                l.Dir.Write("velrono-launcher.ini", "UpdateBaseUrl=" + server.Url);
                l.Start("");
                Assert.True(Launcher.WaitFor(() => l.Windows().Length == 1));
                string emulation = Directory.GetFiles(l.Dir["home"], "values.xml", SearchOption.AllDirectories)
                    .Single(f => f.Contains("feature_browser_emulation"));
                Assert.Contains("ObleNo.exe", File.ReadAllText(emulation));
                Assert.Contains("11001", File.ReadAllText(emulation));
                Assert.True(Launcher.WaitFor(() => server.ManifestRequests == 1));
            }
        }

        [Fact]
        public void Job01_WindowHoldsHeaderNewsSettingsAndConsole()
        {
            using (var form = new MainForm())
            {
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(new Size(880, 724), form.ClientSize);
                var parts = All(form).ToList();
                HeroPanel hero = parts.OfType<HeroPanel>().Single();
                Assert.Equal("VELRONO", hero.Title);
                Assert.Equal(new[] { "0", "r" }, hero.Controls.OfType<ChromeButton>().Select(b => b.Text).OrderBy(t => t));
                Assert.Equal(3, parts.OfType<CardPanel>().Count());
                Assert.Single(parts.OfType<WebBrowser>());
                Assert.Equal(new[] { "DISPLAY", "SIZE", "TEXTURES" }, parts.OfType<CapsLabel>().Select(c => c.Text));
                Assert.Equal(new[] { "Windowed", "Fullscreen", "High", "Low" }, parts.OfType<SegmentedControl>().SelectMany(s => s.Items));
                Assert.NotEmpty(parts.OfType<SurgeSelect>().Single().Items);
                Assert.Equal("Starting...", Part<Label>(form, "_status").Text);
                Assert.Single(parts.OfType<StripeMark>());
                Assert.Single(parts.OfType<SurgeBar>());
                SurgeButton play = parts.OfType<SurgeButton>().Single();
                Assert.Equal("PLAY", play.Text);
                Assert.False(play.Enabled);

                // Every part paints in the theme: the page, the header fallback and the PLAY slab.
                using (var shot = new Bitmap(880, 724))
                {
                    form.DrawToBitmap(shot, new Rectangle(0, 0, 880, 724));
                    Assert.Equal(Theme.Border.ToArgb(), shot.GetPixel(0, 400).ToArgb());
                    Assert.NotEqual(Theme.BgAlt.ToArgb(), shot.GetPixel(440, 150).ToArgb());
                    Assert.NotEqual(Theme.Surface.ToArgb(), shot.GetPixel(747, 690).ToArgb());
                }
            }
        }

        [Fact]
        public void Job02_SettingsFileBesideTheExeIsRead()
        {
            using (var server = new Server { Delay = 300 })
            using (var l = new Launcher())
            {
                server.Files["a.txt"] = "A";
                server.Files["b.txt"] = "B";
                l.AddGame("game.sh");
                l.Dir.Write("velrono-launcher.ini", string.Join("\n",
                    "# a comment", "; another", "[Launcher]",
                    "updatebaseurl = http://127.0.0.1:" + Server.FreePort() + "/",
                    "UPDATEBASEURL = " + server.Url,
                    "GameExe=game.sh", "GameArgs=-first", "gameargs=-windowed -lang en",
                    "GameRunAs=yes", "DownloadThreads=1", "DownloadThreads=many"));
                // The legacy file is ignored while the current one is there.
                l.Dir.Write("launcher.ini", "GameArgs=-legacy");
                l.Start("");
                Assert.True(Launcher.WaitFor(() => File.Exists(l.Dir["game-started.txt"]), l.ClickPlay));
                Assert.Equal("started with: -windowed -lang en", File.ReadAllText(l.Dir["game-started.txt"]).Trim());
                // DownloadThreads stayed 1: the two files came one after the other.
                Assert.Equal(1, server.MaxConcurrent);
            }
            using (var server = new Server { NotFound = true })
            using (var l = new Launcher())
            {
                l.Dir.Write("launcher.ini", "UpdateBaseUrl=" + server.Url);
                l.Start("");
                Assert.True(Launcher.WaitFor(() => server.ManifestRequests == 1));
            }
        }

        [Fact]
        public void Job03_WindowLoadUpdatesTheLauncherFolder()
        {
            using (var server = new Server())
            using (var l = new Launcher())
            {
                server.Files["version.txt"] = "v2";
                server.Files["data/maps.cfg"] = "map=plains";
                l.Dir.Write("velrono-launcher.ini", "UpdateBaseUrl=" + server.Url + "\nDownloadThreads=2");
                l.Dir.Write("data/maps.cfg", "map=stale");
                l.Start("");
                Assert.True(Launcher.WaitFor(() => File.Exists(l.Dir["velrono-launcher.cache"])));
                Assert.Equal("v2", File.ReadAllText(l.Dir["version.txt"]));
                Assert.Equal("map=plains", File.ReadAllText(l.Dir["data/maps.cfg"]));
                Assert.Equal(2, File.ReadAllLines(l.Dir["velrono-launcher.cache"]).Length);
            }
        }

        [Fact]
        public void Job04_SelfTestRunsOnePassWithoutAWindow()
        {
            using (var server = new Server())
            using (var l = new Launcher())
            {
                server.Files["version.txt"] = "v1";
                server.Files["data/maps.cfg"] = "map=plains";
                string output = l.Run("--selftest " + server.Url + " " + l.Dir["dest"] + " " + l.Dir["st.log"] + " 2");
                Assert.Contains("[status] Downloading 2 files (12 B) on 2 connections...", output);
                Assert.Contains("[done ok=True] Update complete - 2 file(s) downloaded.", output);
                Assert.Contains("[threads] 2", output);
                Assert.Equal(output, File.ReadAllText(l.Dir["st.log"]));
                Assert.Equal("map=plains", File.ReadAllText(l.Dir["dest/data/maps.cfg"]));
                Assert.Empty(l.Windows());
            }
        }

        [Fact]
        public void Job05_DisplayModeIsReadAndWritten()
        {
            Set(GameSettings.DisplayValue, 1);
            using (var form = new MainForm())
            {
                var display = Part<SegmentedControl>(form, "_display");
                Assert.Equal(0, display.SelectedIndex);
                Click(display, display.Width - 4);
                Assert.Equal(0, Get(GameSettings.DisplayValue));
                Assert.Equal("Fullscreen - applies next launch.", Part<Label>(form, "_settingsNote").Text);
            }
        }

        [Fact]
        public void Job06_ScreenSizeOffersTheScreensChoicesAndSavesThePick()
        {
            Set(GameSettings.WidthValue, 1024);
            Set(GameSettings.HeightValue, 768);
            using (var form = new MainForm())
            {
                var size = Part<SurgeSelect>(form, "_resolution");
                Rectangle screen = Screen.FromControl(form).Bounds;
                string[] labels = GameSettings.Choices(screen.Width, screen.Height, new Resolution(1024, 768, "")).Select(r => r.Label()).ToArray();
                Assert.Equal(labels, size.Items);
                Assert.Equal("1024 x 768", size.Items[size.SelectedIndex]);
                Pick(size, 0);
                Assert.Equal(800, Get(GameSettings.WidthValue));
                Assert.Equal(600, Get(GameSettings.HeightValue));
                Assert.Equal("800 x 600 - applies next launch.", Part<Label>(form, "_settingsNote").Text);
            }
        }

        [Fact]
        public void Job07_TexturesReplaceAutoWithLowAndSaveThePick()
        {
            Set(GameSettings.TextureValue, 0);
            using (var form = new MainForm())
            {
                var textures = Part<SegmentedControl>(form, "_texture");
                Assert.Equal(2, Get(GameSettings.TextureValue));
                Assert.Equal(1, textures.SelectedIndex);
                Assert.Equal("replacing the legacy AUTO probe with LOW", Part<Label>(form, "_settingsNote").Text);
                Click(textures, 4);
                Assert.Equal(1, Get(GameSettings.TextureValue));
                Assert.Equal("High - switch to Low if a map fails to load.", Part<Label>(form, "_settingsNote").Text);
            }
        }

        [Fact]
        public void Job08_OlderMachineSettingsAreImported()
        {
            SetMachine(GameSettings.DisplayValue, 1);
            SetMachine(GameSettings.WidthValue, 1280);
            using (var form = new MainForm())
            {
                Assert.Equal(1, Get(GameSettings.DisplayValue));
                Assert.Equal(1280, Get(GameSettings.WidthValue));
                Assert.Equal(0, Part<SegmentedControl>(form, "_display").SelectedIndex);
                Assert.Equal("Imported your previous settings.", Part<Label>(form, "_settingsNote").Text);
            }
        }

        [Fact]
        public void Job09_MachineWideClientShowsTheAmberWarning()
        {
            using (var dir = new Folder())
            using (var form = new MainForm())
            {
                string game = dir["bout.exe"];
                var bytes = new byte[0x221E4 + 4];
                bytes[0x221E4] = 0x02;
                bytes[0x221E7] = 0x80;
                File.WriteAllBytes(game, bytes);
                // GameExe as velrono-launcher.ini would give it; the window rereads on activation.
                form.GetType().GetField("_gameExe", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, game);
                Call(form, "OnActivated", System.EventArgs.Empty);
                Label note = Part<Label>(form, "_settingsNote");
                Assert.StartsWith("This client is not patched for per-user settings", note.Text);
                Assert.Equal(Theme.Amber, note.ForeColor);
            }
        }

        [Fact]
        public void Job10_ActivationRereadsAllThreeSelectors()
        {
            using (var form = new MainForm())
            {
                Assert.Equal(1, Part<SegmentedControl>(form, "_display").SelectedIndex);
                GameSettings.WriteDisplayMode(DisplayMode.Windowed);
                GameSettings.WriteTexture(TextureQuality.High);
                GameSettings.WriteResolution(new Resolution(1024, 768, ""));
                Call(form, "OnActivated", System.EventArgs.Empty);
                Assert.Equal(0, Part<SegmentedControl>(form, "_display").SelectedIndex);
                Assert.Equal(0, Part<SegmentedControl>(form, "_texture").SelectedIndex);
                var size = Part<SurgeSelect>(form, "_resolution");
                Assert.Equal("1024 x 768", size.Items[size.SelectedIndex]);
            }
        }

        [Fact]
        public void Job11_PlayStartsTheGameAndTheLauncherExits()
        {
            using (var server = new Server { NotFound = true })
            using (var l = new Launcher())
            {
                l.AddGame("game.sh");
                l.Dir.Write("velrono-launcher.ini", "UpdateBaseUrl=" + server.Url + "\nGameExe=game.sh\nGameArgs=-windowed");
                l.Start("");
                Assert.True(Launcher.WaitFor(() => File.Exists(l.Dir["game-started.txt"]), l.ClickPlay));
                Assert.Equal("started with: -windowed", File.ReadAllText(l.Dir["game-started.txt"]).Trim());
                Assert.True(Launcher.WaitFor(() => l.Exited));
            }
            using (var server = new Server { NotFound = true })
            using (var l = new Launcher())
            {
                l.Dir.Write("velrono-launcher.ini", "UpdateBaseUrl=" + server.Url + "\nGameExe=missing.exe");
                l.Start("");
                // The error box is a second window of the same title; the launcher stays.
                Assert.True(Launcher.WaitFor(() => l.Windows().Length == 2, l.ClickPlay));
                Assert.False(l.Exited);
            }
        }

        [Fact]
        public void Job13_StartSweepsLeftoverOldFiles()
        {
            using (var l = new Launcher())
            {
                l.Dir.Write("data/maps.cfg.old", "old");
                l.Dir.Write("data/maps.cfg", "new");
                l.Run("--selftest http://127.0.0.1:" + Server.FreePort() + "/ " + l.Dir["dest"]);
                Assert.False(File.Exists(l.Dir["data/maps.cfg.old"]));
                Assert.True(File.Exists(l.Dir["data/maps.cfg"]));
            }
        }

        [Fact]
        public void Job15_CloseButtonAndEscapeCloseTheLauncher()
        {
            using (var server = new Server { NotFound = true })
            {
                foreach (string input in new[] { "mousemove --window {0} 854 18 click 1", "windowfocus {0} key Escape" })
                    using (var l = new Launcher())
                    {
                        l.Dir.Write("velrono-launcher.ini", "UpdateBaseUrl=" + server.Url);
                        l.Start("");
                        Assert.True(Launcher.WaitFor(() => l.Windows().Length == 1));
                        Launcher.Xdotool(string.Format(input, l.Windows()[0]));
                        Assert.True(Launcher.WaitFor(() => l.Exited));
                    }
            }
        }
    }
}
