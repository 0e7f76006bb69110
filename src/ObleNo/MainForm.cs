/*
 * Borderless launcher window that runs one update pass and then lets the player start the game.
 * The constructor reads key=value settings from the ini file, builds the layout (header art, news
 * browser, settings row, status console) and starts the update once the form loads. The updater
 * runs on a background thread and reports through Ui, which moves each change onto the UI thread.
 * The three settings selectors read and write through GameSettings, revert on a write error, and
 * reload whenever the window is activated or the update finishes. PLAY stays disabled until
 * Finished arrives, and a launcher self-update restarts the process instead of enabling it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VelroNo.Ui;

namespace ObleNo
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Read first; the legacy name is tried only when this file is absent, and this name is the
        /// one shown in the missing-executable message.
        /// </summary>
        internal const string ConfigName = "velrono-launcher.ini";
        private const string LegacyConfigName = "launcher.ini";

        /// <summary>
        /// Used by DragMove: a left press reported as a caption hit lets the system move this
        /// borderless window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        [DllImport("user32.dll")] private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();

        private WebBrowser _news;
        private SurgeBar _bar;
        private Label _status;
        private SurgeButton _play;
        private Updater _updater;

        private SegmentedControl _display;
        private SegmentedControl _texture;
        private SurgeSelect _resolution;
        /// <summary>
        /// Parallel to the resolution selector: item i of the selector maps to _resolutions[i].
        /// Empty until LoadResolutions runs.
        /// </summary>
        private Resolution[] _resolutions = new Resolution[0];
        private Label _settingsNote;
        private OptionsHive _hive;

        /// <summary>
        /// Defaults kept when the config file is missing or unreadable, or when it lacks a key.
        /// </summary>
        private string _updateBaseUrl = "https://velrono.example/launcher/";
        private string _newsUrl = "https://velrono.example/launcher-news";
        private string _siteUrl = "https://velrono.example/";
        private string _gameExe = "bout.exe";
        private string _gameArgs = "";
        private bool _gameRunAs = false;
        /// <summary>
        /// Copied to Updater.Threads in StartUpdate.
        /// </summary>
        private int _downloadThreads = Updater.DefaultThreads;

        public MainForm()
        {
            // Config must load before BuildUi, which navigates to the news URL and resolves the
            // game path.
            LoadConfig();
            BuildUi();
            // The update starts on Load, so the handle exists and Ui can post progress with
            // BeginInvoke.
            Load += delegate { StartUpdate(); };
        }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        private static string AppDir() { return Path.GetDirectoryName(Application.ExecutablePath); }

        private void LoadConfig()
        {
            try
            {
                string path = Path.Combine(AppDir(), ConfigName);
                // Falls back to the legacy file only when the current one is missing. If neither
                // exists, the defaults stay.
                if (!File.Exists(path)) path = Path.Combine(AppDir(), LegacyConfigName);
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Skips blank lines, '#' and ';' comments and '[section]' headers. Sections
                    // are not tracked, so a key applies whichever section it sits in.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    // Keys are matched case-insensitively; values keep their case.
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "updatebaseurl": _updateBaseUrl = val; break;
                        case "newsurl": _newsUrl = val; break;
                        case "siteurl": _siteUrl = val; break;
                        case "gameexe": _gameExe = val; break;
                        case "gameargs": _gameArgs = val; break;
                        // Only "1" or "true" in any case turns elevation on; any other value turns
                        // it off.
                        case "gamerunas": _gameRunAs = (val == "1" || val.ToLowerInvariant() == "true"); break;
                        // A non-number keeps the earlier value. When a key repeats, the later line
                        // wins.
                        case "downloadthreads": { int t; if (int.TryParse(val, out t)) _downloadThreads = t; } break;
                    }
                }
            }
            catch { /* fall back to defaults */ }
        }

        private void BuildUi()
        {
            Text = "VelroNo Launcher";
            Icon = LoadAppIcon();
            ShowInTaskbar = true;
            // There is no system frame: the header acts as the drag area and holds the window
            // buttons, and OnPaint draws a 1-pixel border inside Padding(1).
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 724);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Padding = new Padding(1);
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Bg };
            // Rows: header 202px, news takes the remaining height, settings 64px, console 104px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 202));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            Controls.Add(root);

            root.Controls.Add(BuildHeader(), 0, 0);

            var newsCard = new CardPanel { Dock = DockStyle.Fill,
                Margin = new Padding(14, 12, 14, 8), Padding = new Padding(10) };
            _news = new WebBrowser { Dock = DockStyle.Fill, IsWebBrowserContextMenuEnabled = false,
                                     AllowWebBrowserDrop = false, ScriptErrorsSuppressed = true,
                                     WebBrowserShortcutsEnabled = false };
            // Pop-up windows opened by the news page are blocked outright.
            _news.NewWindow += delegate(object s, CancelEventArgs e) { e.Cancel = true; };
            _news.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e)
            {
                // Only navigations away from the current page are checked; the first Navigate
                // passes because Url is still null. http and https links open in the default
                // browser while the news page stays put, and other schemes proceed inside the
                // control.
                if (_news.Url != null && e.Url != null && e.Url.AbsoluteUri != _news.Url.AbsoluteUri)
                {
                    if (e.Url.Scheme == "http" || e.Url.Scheme == "https")
                    {
                        e.Cancel = true;
                        OpenUrl(e.Url.AbsoluteUri);
                    }
                }
            };
            newsCard.Controls.Add(_news);
            root.Controls.Add(newsCard, 0, 1);

            root.Controls.Add(BuildSettings(), 0, 2);

            root.Controls.Add(BuildConsole(), 0, 3);

            // Runs after BuildSettings so the selectors exist.
            LoadSettings();

            // A failed or empty news URL leaves the browser blank.
            try { if (!string.IsNullOrEmpty(_newsUrl)) _news.Navigate(_newsUrl); }
            catch { }
        }

        private Control BuildSettings()
        {
            var card = new CardPanel { Dock = DockStyle.Fill,
                Margin = new Padding(14, 0, 14, 8), Padding = new Padding(14, 8, 14, 8) };

            // Three caption/control pairs in fixed widths, followed by a note column that takes
            // the remaining width.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1,
                                              BackColor = Theme.Surface };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));   // DISPLAY
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178));  // Windowed/Fullscreen
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));   // SIZE
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));  // resolution
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));   // TEXTURES
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));  // High/Low
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // note

            grid.Controls.Add(SettingsCaption("DISPLAY"), 0, 0);
            _display = new SegmentedControl { Dock = DockStyle.Fill, Items = new[] { "Windowed", "Fullscreen" },
                Font = Theme.Candy(11.25f),
                Margin = new Padding(0, 6, 14, 6) };
            // Each change is written at once through GameSettings; there is no separate save step.
            _display.SelectionChanged += delegate { OnDisplayChanged(); };
            grid.Controls.Add(_display, 1, 0);

            grid.Controls.Add(SettingsCaption("SIZE"), 2, 0);
            _resolution = new SurgeSelect { Dock = DockStyle.Fill, Font = Theme.Body(8.25f),
                Margin = new Padding(0, 6, 14, 6) };
            _resolution.SelectionChanged += delegate { OnResolutionChanged(); };
            grid.Controls.Add(_resolution, 3, 0);

            grid.Controls.Add(SettingsCaption("TEXTURES"), 4, 0);
            _texture = new SegmentedControl { Dock = DockStyle.Fill, Items = new[] { "High", "Low" },
                Font = Theme.Candy(11.25f),
                Margin = new Padding(0, 6, 14, 6) };
            _texture.SelectionChanged += delegate { OnTextureChanged(); };
            grid.Controls.Add(_texture, 5, 0);

            _settingsNote = new Label { Dock = DockStyle.Fill, ForeColor = Theme.TextMute, BackColor = Theme.Surface,
                Text = "", AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.Body(7.75f) };
            grid.Controls.Add(_settingsNote, 6, 0);

            card.Controls.Add(grid);
            return card;
        }

        private static Control SettingsCaption(string text)
        {
            return new CapsLabel { Dock = DockStyle.Fill, Text = text, ForeColor = Theme.Cyan, BackColor = Theme.Surface,
                Tracking = 2, Font = Theme.Display(8.25f, FontStyle.Bold), Margin = new Padding(0) };
        }

        // ---------------------------------------------------------------
        // Header: the artwork plus a thin titlebar with the window buttons.
        // ---------------------------------------------------------------
        private Control BuildHeader()
        {
            // TitleHeight matches the 34-pixel height of the chrome buttons. Dragging anywhere on
            // the art moves the window.
            var hero = new HeroPanel(LoadArt()) { Dock = DockStyle.Fill, Margin = new Padding(0), TitleHeight = 34 };
            hero.MouseDown += DragMove;

            var close = new ChromeButton("r") { Size = new Size(46, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, HoverBg = Color.FromArgb(225, 224, 70, 122) };
            close.Click += delegate { Close(); };
            var min = new ChromeButton("0") { Size = new Size(46, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            min.Click += delegate { WindowState = FormWindowState.Minimized; };
            // Positions are recomputed on every layout pass: close sits 1px in from the top-right
            // corner, and minimise sits directly to its left. For a hero 878px wide (the 880
            // client width less 1px padding on each side), close lands at x=831 and minimise at
            // x=785.
            hero.Layout += delegate
            {
                close.Location = new Point(hero.Width - close.Width - 1, 1);
                min.Location = new Point(close.Left - min.Width, 1);
            };
            hero.Controls.Add(min);
            hero.Controls.Add(close);
            return hero;
        }

        // ---------------------------------------------------------------
        // Console: status on top, stage and PLAY below it.
        // ---------------------------------------------------------------
        private Control BuildConsole()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(14, 0, 14, 12),
                                       Padding = new Padding(18, 12, 18, 10), Clipped = true };

            var col = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                                             BackColor = Theme.Surface };
            col.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            col.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _status = new Label { Dock = DockStyle.Fill, ForeColor = Theme.TextDim, BackColor = Theme.Surface,
                Text = "Starting...", AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.Body(8.25f) };
            col.Controls.Add(_status, 0, 0);

            // Stage: stripe mark | surge bar | PLAY.
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
                                             BackColor = Theme.Surface };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));

            var mark = new StripeMark { Dock = DockStyle.Fill, Margin = new Padding(0, 9, 8, 9) };

            _bar = new SurgeBar { Dock = DockStyle.Fill, Margin = new Padding(0, 13, 12, 13) };

            // Disabled until the update reports Finished without a self-update.
            _play = new SurgeButton { Dock = DockStyle.Fill, Text = "PLAY", PlayMark = true,
                                      Enabled = false, Font = Theme.Candy(18),
                                      Margin = new Padding(0, 0, 0, 0) };
            _play.Click += delegate { LaunchGame(); };

            row.Controls.Add(mark, 0, 0);
            row.Controls.Add(_bar, 1, 0);
            row.Controls.Add(_play, 2, 0);
            col.Controls.Add(row, 0, 1);

            card.Controls.Add(col);
            return card;
        }

        /// <summary>
        /// A relative GameExe resolves against the launcher folder, not the current directory.
        /// </summary>
        private string GameExePath()
        {
            return Path.IsPathRooted(_gameExe) ? _gameExe : Path.Combine(AppDir(), _gameExe);
        }

        /// <summary>Read the three selectors from the game's settings and repair
        /// the texture setting when it needs it.</summary>
        private void LoadSettings()
        {
            _hive = GameSettings.DetectHive(GameExePath());
            bool migrated = false;
            // Import errors are ignored and count as no migration.
            try { migrated = GameSettings.ImportLegacyOptions(); } catch { }

            // Any mode other than Windowed is shown as Fullscreen.
            _display.SetSelectedSilently(GameSettings.ReadDisplayMode() == DisplayMode.Windowed ? 0 : 1);

            bool repaired;
            string note;
            TextureQuality tex = GameSettings.NormaliseTexture(out repaired, out note);
            // A repaired texture value is written back at once; if that write fails, its error
            // replaces the note.
            if (repaired)
            {
                string werr = GameSettings.WriteTexture(tex);
                if (werr != null) note = werr;
            }
            _texture.SetSelectedSilently(tex == TextureQuality.High ? 0 : 1);

            LoadResolutions();

            // Note priority: the LocalMachine warning first, then the import message, then the
            // texture note.
            if (_hive == OptionsHive.LocalMachine)
                SettingsNote("This client is not patched for per-user settings - run the update, or these will not take effect.", Theme.Amber);
            else if (migrated)
                SettingsNote("Imported your previous settings.", Theme.TextMute);
            else
                SettingsNote(note, Theme.TextMute);
        }

        private void SettingsNote(string text, Color color)
        {
            // Guards against calls made before BuildSettings has created the label. A null text
            // clears the note.
            if (_settingsNote == null) return;
            _settingsNote.Text = text ?? "";
            _settingsNote.ForeColor = color;
        }

        /// <summary>
        /// On a write error the selector is reset from the stored mode, so the control matches what
        /// the settings hold.
        /// </summary>
        private void OnDisplayChanged()
        {
            DisplayMode mode = _display.SelectedIndex == 0 ? DisplayMode.Windowed : DisplayMode.Fullscreen;
            string err = GameSettings.WriteDisplayMode(mode);
            if (err != null)
            {
                SettingsNote(err, Theme.Amber);
                _display.SetSelectedSilently(GameSettings.ReadDisplayMode() == DisplayMode.Windowed ? 0 : 1);
            }
            else
            {
                SettingsNote(mode == DisplayMode.Windowed ? "Windowed - applies next launch." : "Fullscreen - applies next launch.", Theme.TextMute);
            }
        }

        private void LoadResolutions()
        {
            Resolution saved = GameSettings.ReadResolution();
            // Choices are built for the screen the window is on, with the saved size passed in. If
            // no choice matches it, sel stays -1.
            Rectangle screen = Screen.FromControl(this).Bounds;
            _resolutions = GameSettings.Choices(screen.Width, screen.Height, saved);

            string[] labels = new string[_resolutions.Length];
            int sel = -1;
            for (int i = 0; i < _resolutions.Length; i++)
            {
                labels[i] = _resolutions[i].Label();
                if (_resolutions[i].Same(saved)) sel = i;
            }
            _resolution.Items = labels;
            _resolution.SetSelectedSilently(sel);
        }

        private void OnResolutionChanged()
        {
            int i = _resolution.SelectedIndex;
            // Ignores a cleared selection (-1) and any index past the array.
            if (i < 0 || i >= _resolutions.Length) return;
            Resolution r = _resolutions[i];
            string err = GameSettings.WriteResolution(r);
            if (err != null)
            {
                SettingsNote(err, Theme.Amber);
                // Both paths rebuild the list, because the choices depend on the saved value.
                LoadResolutions();
                return;
            }
            LoadResolutions();
            SettingsNote(r.Width + " x " + r.Height + " - applies next launch.", Theme.TextMute);
        }

        private void OnTextureChanged()
        {
            TextureQuality q = _texture.SelectedIndex == 0 ? TextureQuality.High : TextureQuality.Low;
            string err = GameSettings.WriteTexture(q);
            if (err != null)
            {
                SettingsNote(err, Theme.Amber);
                bool repaired;
                string note;
                // After a failed write, the stored texture is read back to reset the selector; the
                // repaired flag and note are not used here.
                TextureQuality now = GameSettings.NormaliseTexture(out repaired, out note);
                _texture.SetSelectedSilently(now == TextureQuality.High ? 0 : 1);
                return;
            }
            SettingsNote(q == TextureQuality.High ? "High - switch to Low if a map fails to load."
                                                  : "Low textures - the compatible path.", Theme.TextMute);
        }

        /// <summary>
        /// Rereads all selectors each time the window is activated, so changes made while the
        /// launcher was in the background appear. The null check skips activations before the
        /// selectors exist, and errors are ignored.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (_display != null && _texture != null) { try { LoadSettings(); } catch { } }
        }

        private void DragMove(object sender, MouseEventArgs e)
        {
            // Releases the mouse capture and sends a caption press, so the system drags the window
            // as if its title bar were held.
            if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Width-1 and Height-1 keep the right and bottom border lines inside the window.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var br = new SolidBrush(Theme.Bg)) g.FillRectangle(br, rect);
            using (var pen = new Pen(Theme.Border)) g.DrawRectangle(pen, rect);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only sets the flag; the updater thread is a background thread, so it does not keep
            // the process alive after the window closes.
            if (_updater != null) _updater.Cancel = true;
            base.OnFormClosing(e);
        }

        private void StartUpdate()
        {
            _updater = new Updater(_updateBaseUrl, AppDir());
            _updater.Threads = _downloadThreads;
            // Callbacks arrive on the updater thread, so every UI change goes through Ui.
            _updater.Status = delegate(string m) { Ui(delegate { _status.Text = m; }); };
            _updater.Progress = delegate(int pct, string d)
            { Ui(delegate { _bar.Value = pct; _status.Text = d; }); };
            _updater.Finished = delegate(bool ok, string msg)
            {
                Ui(delegate
                {
                    if (ok) _bar.Value = 100;
                    // A self-update overrides the result: PLAY stays disabled and the process
                    // restarts.
                    if (_updater.SelfUpdated)
                    {
                        _status.Text = "Launcher updated - restarting...";
                        _status.ForeColor = Theme.Cyan;
                        _play.Enabled = false;
                        RestartSelf();
                        return;
                    }
                    _status.Text = msg;
                    _status.ForeColor = ok ? Theme.Green : Theme.Amber;
                    // Settings are reread because the update may have changed the client files.
                    try { LoadSettings(); } catch { }
                    _play.Enabled = true;
                    _play.Focus();
                });
            };
            // A background thread, so a download still in progress does not keep the process alive
            // after exit.
            var t = new Thread(_updater.Run) { IsBackground = true, Name = "updater" };
            t.Start();
        }

        private void LaunchGame()
        {
            string exe = GameExePath();
            try
            {
                if (!File.Exists(exe))
                {
                    MessageBox.Show(this, "Game executable not found:\n" + exe + "\n\nSet GameExe in " + ConfigName + ".",
                                    "VelroNo Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                var psi = new ProcessStartInfo { FileName = exe, Arguments = _gameArgs,
                                                 WorkingDirectory = AppDir(), UseShellExecute = _gameRunAs };
                if (_gameRunAs) psi.Verb = "runas";
                try { Process.Start(psi); }
                catch (Win32Exception) { if (_gameRunAs) throw; psi.UseShellExecute = true; Process.Start(psi); }
                // The launcher closes once the game process has started.
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not start the game:\n" + exe + "\n\n" + ex.Message,
                                "VelroNo Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts a new copy of the launcher, then exits this one 600 ms later from a UI timer. If
        /// the start throws, the player is asked to restart by hand and PLAY is enabled.
        /// </summary>
        private void RestartSelf()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Application.ExecutablePath,
                                                     WorkingDirectory = AppDir(), UseShellExecute = false });
                var t = new System.Windows.Forms.Timer { Interval = 600 };
                t.Tick += delegate { t.Stop(); Application.Exit(); };
                t.Start();
            }
            catch (Exception ex)
            {
                _status.Text = "Launcher updated - please restart it. (" + ex.Message + ")";
                _status.ForeColor = Theme.Amber;
                _play.Enabled = true;
            }
        }

        private static void OpenUrl(string url)
        {
            // Hands the link to the shell's default handler; failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void Ui(Action a)
        {
            // Before the handle exists, the action runs on the calling thread. Afterwards
            // BeginInvoke queues it without blocking the updater. Exceptions, including those from
            // a disposed form, are swallowed.
            try { if (IsHandleCreated) BeginInvoke(a); else a(); } catch { }
        }

        /// <summary>The hero artwork, from the embedded resource ending in hero.png.</summary>
        private static System.Drawing.Image LoadArt()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (n.EndsWith("hero.png", System.StringComparison.OrdinalIgnoreCase))
                    {
                        using (System.IO.Stream s = asm.GetManifestResourceStream(n))
                        {
                            // Image.FromStream needs its stream to stay open for the image's
                            // lifetime, so the resource is copied into a MemoryStream that is left
                            // undisposed.
                            var ms = new System.IO.MemoryStream();
                            s.CopyTo(ms);
                            ms.Position = 0;
                            return System.Drawing.Image.FromStream(ms);
                        }
                    }
                }
            }
            catch { }
            // Null when no resource name matches or loading fails; HeroPanel then receives null.
            return null;
        }

        /// <summary>Prefer the icon embedded from velrono.ico, falling back to
        /// the exe's associated icon, then none.</summary>
        private static System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith("velrono.ico", System.StringComparison.OrdinalIgnoreCase))
                    {
                        using (System.IO.Stream s = asm.GetManifestResourceStream(name))
                        { if (s != null) return new System.Drawing.Icon(s); }
                    }
                }
            }
            catch { }
            // Falls back to the executable's shell icon, or to no icon if that also fails.
            try { return System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }
    }
}
