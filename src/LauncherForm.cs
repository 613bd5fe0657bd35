/*
 * Runs a borderless WinForms launcher that checks a server for a newer launcher and game build,
 * then installs, updates, repairs, starts or uninstalls the game, painting its whole interface by
 * hand. The constructor loads settings and builds the Updater. Check runs once the window is shown
 * and sets a State plus a status text, which every repaint reads. OnPaint also recomputes the
 * clickable rectangles that OnDown and OnMove hit-test, so input only reaches regions drawn at
 * least once. Checks resume on the UI thread after each await, while the file work of an update
 * runs on a pool thread and reports back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LinnenbachLauncher
{
    // Frameless, custom-drawn launcher window.
    public class LauncherForm : Form
    {
        /// <summary>
        /// Palette shared by OnPaint and its helpers; Bg is also the form's back colour and the
        /// colour the cover image fades into.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(8, 12, 9);
        private static readonly Color Card = Color.FromArgb(20, 29, 23);
        private static readonly Color Neon = Color.FromArgb(43, 243, 122);
        private static readonly Color Moss = Color.FromArgb(156, 204, 101);
        private static readonly Color TextC = Color.FromArgb(234, 241, 235);
        private static readonly Color Muted = Color.FromArgb(148, 163, 153);
        /// <summary>
        /// Moss at alpha 40, used for the one-pixel frame around the client area.
        /// </summary>
        private static readonly Color Line = Color.FromArgb(40, 156, 204, 101);

        /// <summary>
        /// Decides both the primary button's label in DrawBottom and what a click on it does in
        /// PrimaryClick; Working and Checking disable that button.
        /// </summary>
        private enum State { Checking, Offline, NeedInstall, NeedUpdate, Ready, Working, Error }

        /// <summary>
        /// Three-part version such as 1.4.2, compared in SelfUpdate against the server's launcher
        /// version and printed at bottom left.
        /// </summary>
        private readonly string version =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        private readonly Image background;
        private Settings settings;
        private Updater updater;
        /// <summary>
        /// Server manifest, null until a Check succeeds; RunUpdate and the repair link do nothing
        /// without it.
        /// </summary>
        private Manifest latest;
        /// <summary>
        /// Manifest read from disk by the Updater; Uninstall sets it to null, which is why Play
        /// reads it with ?.
        /// </summary>
        private Manifest installed;
        private List<NewsItem> news = new List<NewsItem>();
        private State state = State.Checking;
        private string status = "Suche nach Updates …";
        /// <summary>
        /// Latest report from updater.Update: written on the pool thread, read in DrawBottom and
        /// set back to null when a run ends.
        /// </summary>
        private Progress progress;
        /// <summary>
        /// Replaced by each Check and RunUpdate; the close and cancel buttons cancel only the most
        /// recently created source.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Assigned while painting and empty until the first OnPaint, so a click before that hits
        /// nothing.
        /// </summary>
        private Rectangle playRect, closeRect, minRect, repairRect, folderRect, uninstallRect, cancelRect;
        /// <summary>
        /// Client position where a title-bar drag began; Point.Empty means no drag is active.
        /// </summary>
        private Point drag;
        /// <summary>
        /// Key of the hovered control, compared by OnPaint to pick highlight colours.
        /// </summary>
        private string hover;

        public LauncherForm()
        {
            Text = "Linnenbach City";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1080, 640);
            // Every Invalidate repaints the full window, and double buffering keeps that from
            // flickering.
            DoubleBuffered = true;
            BackColor = Bg;
            Font = new Font("Segoe UI", 10f);
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.ico"))
                Icon = new Icon(s);
            // GDI+ reads the image's stream as long as the image lives, so it stays open.
            background = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("background.jpg"));

            // Settings are loaded first because the Updater is built for the install folder they
            // name.
            settings = LoadSettings();
            updater = new Updater(Program.ServerUrl(), settings.InstallDir);
            installed = updater.Installed();

            MouseMove += OnMove;
            MouseDown += OnDown;
            // Releasing any mouse button ends a drag.
            MouseUp += (_, __) => drag = Point.Empty;
            // Check starts only after the window is visible, so the checking status is painted
            // before the network calls begin.
            Shown += async (_, __) => await Check();
        }

        // --- settings ---

        private static string SettingsPath
        { get { return Path.Combine(Updater.AppDir, "settings.json"); } }

        /// <summary>
        /// Any exception, an absent file or an empty InstallDir falls through to the default folder
        /// "Spiel" under AppDir.
        /// </summary>
        private static Settings LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var s = Json.Read<Settings>(File.ReadAllText(SettingsPath));
                    if (!string.IsNullOrEmpty(s.InstallDir)) return s;
                }
            }
            catch { }
            return new Settings { InstallDir = Path.Combine(Updater.AppDir, "Spiel") };
        }

        /// <summary>
        /// WriteAllText does not create missing folders, so AppDir is created first.
        /// </summary>
        private void SaveSettings()
        {
            Directory.CreateDirectory(Updater.AppDir);
            File.WriteAllText(SettingsPath, Json.Write(settings));
        }

        // --- update flow ---

        private async Task Check()
        {
            state = State.Checking;
            status = "Suche nach Updates …";
            Invalidate();
            // A fresh token, so that closing the window during the check cancels its network
            // calls.
            cts = new CancellationTokenSource();
            try
            {
                // The launcher updates itself first so it can fix itself too.
                await SelfUpdate(cts.Token);
                latest = await updater.Latest(cts.Token);
                // News is optional: a failed download or parse leaves an empty list, and OnPaint
                // then shows a short description instead.
                try { news = Json.Read<List<NewsItem>>(await updater.GetText("news.json", cts.Token)); }
                catch { news = new List<NewsItem>(); }
                // Order matters: a missing install beats any comparison, then the version strings
                // are compared, then per-file contents through SameFiles.
                if (!updater.IsInstalled(installed))
                {
                    state = State.NeedInstall;
                    // TotalSize is in bytes divided by 1e9, so 3,400,000,000 bytes is shown as 3.4
                    // GB.
                    status = "Version " + latest.Version + " · " + (latest.TotalSize / 1e9).ToString("0.0") + " GB";
                }
                else if (installed.Version != latest.Version)
                {
                    state = State.NeedUpdate;
                    status = "Update " + installed.Version + " → " + latest.Version + " verfügbar";
                }
                else if (!Updater.SameFiles(installed, latest))
                {
                    // Same version number but changed contents.
                    state = State.NeedUpdate;
                    status = "Update für Version " + latest.Version + " verfügbar";
                }
                else
                {
                    state = State.Ready;
                    status = "Version " + installed.Version + " · aktuell";
                }
            }
            catch (Exception)
            {
                // Every failure, including one from SelfUpdate, lands here: an existing install
                // stays playable offline, otherwise the button offers a retry through Check.
                state = updater.IsInstalled(installed) ? State.Ready : State.Offline;
                status = updater.IsInstalled(installed)
                    ? "Offline · Version " + installed.Version
                    : "Keine Verbindung zum Update-Server";
            }
            Invalidate();
        }

        /// <summary>
        /// Replaces the running executable with a newer build from the server and restarts it;
        /// returns quietly when launcher.json can't be read, lacks a version or is not newer.
        /// </summary>
        private async Task SelfUpdate(CancellationToken ct)
        {
            LauncherInfo info;
            try { info = Json.Read<LauncherInfo>(await updater.GetText("launcher/launcher.json", ct)); }
            catch { return; }
            if (info == null || info.Version == null) return;
            // System.Version compares numerically, so 1.10.0 counts as newer than 1.9.0; a
            // malformed string throws and ends Check in its offline branch.
            if (new Version(info.Version) <= new Version(version)) return;
            status = "Launcher wird aktualisiert (" + info.Version + ") …";
            Invalidate();
            string exe = Application.ExecutablePath;
            string fresh = exe + ".new";
            using (var http = new HttpClient())
            {
                // info.Url is relative to the update server's base address.
                byte[] data = await http.GetByteArrayAsync(updater.BaseUrl + "/" + info.Url);
                using (var sha = SHA256.Create())
                {
                    // Lower-case hex without dashes, the form in which the expected hash is
                    // compared.
                    string got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                    if (got != info.Sha256)
                        return; // missing or wrong hash: try next start
                }
                File.WriteAllBytes(fresh, data);
            }
            // Removes the previous run's backup so the rename below finds the name free;
            // File.Delete does not throw when the file is absent.
            File.Delete(exe + ".old");
            File.Move(exe, exe + ".old"); // running files can be renamed, not deleted
            try { File.Move(fresh, exe); }
            catch { File.Move(exe + ".old", exe); return; } // keep the old launcher: try next start
            // The new launcher starts before this process exits, and Exit ends the process before
            // the rest of Check runs.
            Process.Start(exe);
            Environment.Exit(0);
        }

        /// <summary>
        /// Installs or updates to latest, or with repair set, as the Prüfen link does, passes
        /// repair to updater.Update; a cancel falls back to the state that offers the same action
        /// again.
        /// </summary>
        private async Task RunUpdate(bool repair)
        {
            if (latest == null) return;
            state = State.Working;
            cts = new CancellationTokenSource();
            try
            {
                // Progress arrives on the pool thread; storing it and posting Invalidate through
                // BeginInvoke lets the UI thread do the repaint.
                await Task.Run(() => updater.Update(latest, repair, p =>
                {
                    progress = p;
                    BeginInvoke((Action)Invalidate);
                }, cts.Token));
                // Re-read from disk so Play and the status text use the manifest the update just
                // wrote.
                installed = updater.Installed();
                progress = null;
                state = State.Ready;
                status = "Version " + installed.Version + " · bereit";
            }
            catch (OperationCanceledException)
            {
                progress = null;
                state = updater.IsInstalled(installed) ? State.NeedUpdate : State.NeedInstall;
                status = "Abgebrochen – beim nächsten Mal geht es dort weiter";
            }
            catch (Exception ex)
            {
                progress = null;
                state = State.Error;
                status = ex.Message;
            }
            Invalidate();
        }

        /// <summary>
        /// Uses a default exe name when no manifest is loaded and does nothing if the file is
        /// missing; EnsureRuntime runs before the game starts in its install folder.
        /// </summary>
        private void Play()
        {
            string exe = Path.Combine(settings.InstallDir, installed?.Exe ?? "Linnenbach.exe");
            if (!File.Exists(exe)) return;
            Prerequisites.EnsureRuntime(this);
            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = settings.InstallDir,
                UseShellExecute = true
            });
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// RunUpdate and Check are started without being awaited, so the click handler returns at
        /// once while they update state and repaint.
        /// </summary>
        private void PrimaryClick()
        {
            switch (state)
            {
                case State.NeedInstall:
                    // Installing starts only once a folder has been confirmed.
                    if (ChooseFolder()) RunUpdate(false);
                    break;
                case State.NeedUpdate: RunUpdate(false); break;
                case State.Ready: Play(); break;
                case State.Offline:
                case State.Error: Check(); break;
            }
        }

        /// <summary>
        /// Yes keeps the current folder, No installs into a "Linnenbach City" subfolder of the
        /// picked path, and Cancel or a cancelled picker returns false.
        /// </summary>
        private bool ChooseFolder()
        {
            var r = MessageBox.Show(this,
                "Linnenbach City wird installiert nach:\n\n" + settings.InstallDir +
                "\n\nBenötigt etwa " + (latest.TotalSize / 1e9).ToString("0.0") + " GB.\n\n" +
                "Ja = hier installieren · Nein = anderen Ordner wählen",
                "Installieren", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.No)
            {
                using (var dlg = new FolderBrowserDialog { Description = "Ordner für Linnenbach City", ShowNewFolderButton = true })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    settings.InstallDir = Path.Combine(dlg.SelectedPath, "Linnenbach City");
                }
            }
            SaveSettings();
            // The previous Updater was constructed with the old folder, so a new one is built for
            // the confirmed one.
            updater = new Updater(Program.ServerUrl(), settings.InstallDir);
            return true;
        }

        /// <summary>
        /// Deletes the install folder and installed.json, removes shortcuts and checks again; on an
        /// error the message is shown, but the state is still reset and Check still runs.
        /// </summary>
        private void Uninstall()
        {
            if (MessageBox.Show(this,
                    "Linnenbach City wirklich deinstallieren? Spielstände bleiben erhalten.",
                    "Deinstallieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            try
            {
                if (Directory.Exists(settings.InstallDir)) Directory.Delete(settings.InstallDir, true);
                File.Delete(Path.Combine(Updater.AppDir, "installed.json"));
                Shortcuts.Remove();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Deinstallieren"); }
            installed = null;
            Check();
        }

        // --- input ---

        private void OnDown(object s, MouseEventArgs e)
        {
            // Rectangles are tested in a fixed order and the first hit wins; a click that hits
            // nothing in the top 44 pixels starts a drag.
            Point p = e.Location;
            // Closing cancels any running check or update first.
            if (closeRect.Contains(p)) { if (cts != null) cts.Cancel(); Close(); return; }
            if (minRect.Contains(p)) { WindowState = FormWindowState.Minimized; return; }
            // Same state test as DrawBottom's enabled flag, so a greyed-out button ignores clicks.
            if (playRect.Contains(p) && state != State.Working && state != State.Checking) { PrimaryClick(); return; }
            if (cancelRect.Contains(p) && state == State.Working) { if (cts != null) cts.Cancel(); return; }
            if (repairRect.Contains(p) && state == State.Ready && latest != null) { RunUpdate(true); return; }
            if (folderRect.Contains(p) && Directory.Exists(settings.InstallDir))
            {
                Process.Start("explorer.exe", settings.InstallDir);
                return;
            }
            if (uninstallRect.Contains(p) && state != State.Working && updater.IsInstalled(installed))
            {
                Uninstall();
                return;
            }
            if (p.Y < 44) drag = p;
        }

        private void OnMove(object s, MouseEventArgs e)
        {
            if (drag != Point.Empty && e.Button == MouseButtons.Left)
            {
                // Shifts the form by the mouse's offset from the grab point, which keeps that
                // point under the cursor as client coordinates move with the window.
                Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y);
                return;
            }
            // Uses the same rectangles as OnDown, and the first match in this order names the
            // hover key.
            string h = playRect.Contains(e.Location) ? "play"
                : closeRect.Contains(e.Location) ? "close"
                : minRect.Contains(e.Location) ? "min"
                : repairRect.Contains(e.Location) ? "repair"
                : folderRect.Contains(e.Location) ? "folder"
                : uninstallRect.Contains(e.Location) ? "uninstall"
                : cancelRect.Contains(e.Location) ? "cancel" : null;
            // Repaints only when the hover target changes, not on every mouse move.
            if (h != hover)
            {
                hover = h;
                Cursor = h != null ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        // --- drawing ---

        private static GraphicsPath Round(RectangleF r, float rad)
        {
            // Four quarter arcs clockwise from top-left, joined by the path's straight edges; with
            // rad equal to half the height, as in the 8-pixel bar with rad 4, the ends become
            // semicircles.
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int W = ClientSize.Width, H = ClientSize.Height;

            // Right two thirds: cover image + fade into background.
            var imgRect = new Rectangle(W / 3, 0, W - W / 3, H);
            // Cover fit: the larger ratio fills the area and the overflow is cropped centrally. A
            // 1920x1080 image in 720x640 gives scale max(0.375, 0.593) = 0.593, so a 1215x1080
            // source strip is drawn.
            float scale = Math.Max((float)imgRect.Width / background.Width, (float)imgRect.Height / background.Height);
            float cw = imgRect.Width / scale, ch = imgRect.Height / scale;
            g.DrawImage(background, imgRect, new RectangleF((background.Width - cw) / 2, (background.Height - ch) / 2, cw, ch), GraphicsUnit.Pixel);
            // Horizontal fade from opaque Bg to transparent over the image's first 460 pixels,
            // softening its left edge against the text column.
            using (var fade = new LinearGradientBrush(new Rectangle(W / 3 - 4, 0, 464, H), Bg, Color.FromArgb(0, Bg), 0f) { WrapMode = WrapMode.TileFlipX })
                g.FillRectangle(fade, W / 3, 0, 460, H);
            // Bottom fade up to alpha 235 behind the status text, progress bar and links.
            using (var vf = new LinearGradientBrush(new Rectangle(0, H - 260, W, 260), Color.FromArgb(0, Bg), Color.FromArgb(235, Bg), 90f))
                g.FillRectangle(vf, 0, H - 259, W, 260);
            // Solid left third, overlapping the image's left edge by one pixel.
            g.FillRectangle(new SolidBrush(Bg), 0, 0, W / 3 + 1, H);

            // Title bar buttons.
            minRect = new Rectangle(W - 92, 8, 38, 30);
            closeRect = new Rectangle(W - 48, 8, 38, 30);
            using (var hb = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            {
                if (hover == "min") g.FillRectangle(hb, minRect);
                if (hover == "close") g.FillRectangle(new SolidBrush(Color.FromArgb(180, 200, 50, 50)), closeRect);
            }
            using (var pen = new Pen(TextC, 1.5f))
            {
                // Minimise is a horizontal dash; close is two diagonals inset 13 by 9 pixels from
                // its rectangle.
                g.DrawLine(pen, minRect.X + 13, minRect.Y + 16, minRect.Right - 13, minRect.Y + 16);
                g.DrawLine(pen, closeRect.X + 13, closeRect.Y + 9, closeRect.Right - 13, closeRect.Bottom - 9);
                g.DrawLine(pen, closeRect.Right - 13, closeRect.Y + 9, closeRect.X + 13, closeRect.Bottom - 9);
            }

            // Logo lockup (drawn with code).
            DrawLogo(g, 44, 58);

            // News begins at y 262, below the logo block drawn from y 58.
            float ny = 262;
            using (var hfont = new Font("Segoe UI Semibold", 11f))
            using (var lab = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (var body = new Font("Segoe UI", 9.5f))
            {
                g.DrawString("NEUIGKEITEN", lab, new SolidBrush(Neon), 46, ny); ny += 26;
                // At most three entries with up to four notes each, stopping once text reaches 190
                // pixels above the bottom so the links below stay clear.
                foreach (var n in news.Take(3))
                {
                    DateTime d;
                    // Dates that parse are shown as dd.MM.yyyy; anything else is printed as given.
                    g.DrawString("Version " + n.Version + "  ·  " + (DateTime.TryParse(n.Date, out d) ? d.ToString("dd.MM.yyyy") : n.Date), hfont, new SolidBrush(TextC), 46, ny);
                    ny += 24;
                    foreach (var note in (n.Notes ?? new List<string>()).Take(4))
                    {
                        var rect = new RectangleF(62, ny, W / 3 - 90, 60);
                        // Measuring with the wrap width gives the note's real height, so
                        // multi-line notes push the next one down; the 60-pixel box clips longer
                        // notes.
                        SizeF used = g.MeasureString(note, body, (int)rect.Width);
                        g.FillEllipse(new SolidBrush(Moss), 48, ny + 7, 5, 5);
                        g.DrawString(note, body, new SolidBrush(Muted), rect);
                        ny += used.Height + 2;
                        if (ny > H - 190) break;
                    }
                    ny += 10;
                    if (ny > H - 190) break;
                }
                if (news.Count == 0)
                {
                    g.DrawString("Holzfäller-Open-World im echten Linnenbach.\nFäll Bäume, bau deinen Holzhof aus und\nbeliefere das Dorf.", body, new SolidBrush(Muted), 46, ny);
                }

                // Secondary actions above the version line at the bottom left.
                folderRect = new Rectangle(46, H - 52, 64, 22);
                repairRect = new Rectangle(122, H - 52, 64, 22);
                uninstallRect = new Rectangle(198, H - 52, 110, 22);
                // Prüfen and Deinstallieren only highlight when a game is installed, while Ordner
                // highlights regardless.
                bool canSecondary = updater.IsInstalled(installed);
                g.DrawString("Ordner", body, new SolidBrush(hover == "folder" ? Neon : Muted), folderRect.X, folderRect.Y);
                g.DrawString("Prüfen", body, new SolidBrush(hover == "repair" && canSecondary ? Neon : Muted), repairRect.X, repairRect.Y);
                g.DrawString("Deinstallieren", body, new SolidBrush(hover == "uninstall" && canSecondary ? Neon : Muted), uninstallRect.X, uninstallRect.Y);
                g.DrawString("Launcher " + version, body, new SolidBrush(Color.FromArgb(90, 104, 94)), 46, H - 24);
            }

            // Bottom bar: progress / status + primary button.
            DrawBottom(g, W, H);

            using (var border = new Pen(Line)) g.DrawRectangle(border, 0, 0, W - 1, H - 1);
        }

        /// <summary>
        /// Draws the scaled heartbeat line with glow, the spaced title words centred on its
        /// midpoint, two rules beside CITY and a BETA pill.
        /// </summary>
        private void DrawLogo(Graphics g, float x, float y)
        {
            // Heartbeat line (SVG viewBox 620x84 at scale 0.52).
            var pts = new[] { (10, 72), (70, 62), (104, 66), (138, 48), (164, 56), (190, 42), (206, 48), (206, 30), (216, 30), (216, 26), (221, 6), (226, 26), (226, 30), (236, 30), (236, 48), (262, 36), (276, 50), (300, 34), (324, 48), (348, 40), (378, 52), (410, 44), (444, 58), (492, 50), (540, 62), (610, 70) };
            float s = 0.52f;
            var p = pts.Select(t => new PointF(x + t.Item1 * s, y + t.Item2 * s)).ToArray();
            // Widths 14.4, 10.4 and 6.4 pixels for i = 3 down to 1; the alpha-28 strokes stack, so
            // the glow is densest close to the line.
            for (int i = 3; i >= 1; i--)
                using (var glow = new Pen(Color.FromArgb(28, Neon), 2.4f + i * 4) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(glow, p);
            using (var line = new Pen(Neon, 2.4f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(line, p);

            using (var big = new Font("Segoe UI", 28f, FontStyle.Bold))
            using (var small = new Font("Segoe UI Semibold", 12f))
            {
                // Centre the words on the middle of the svg width (620px).
                float cx = x + 310 * s;
                DrawSpaced(g, "LINNENBACH", big, Brushes.White, cx, y + 48, 5.5f);
                using (var ln = new Pen(Neon, 1.6f))
                {
                    // The rules span 118–222 and 398–502 of the 620-unit width, mirror images
                    // about the centre 310.
                    g.DrawLine(ln, x + 118 * s, y + 116, x + 222 * s, y + 116);
                    g.DrawLine(ln, x + 398 * s, y + 116, x + 502 * s, y + 116);
                }
                DrawSpaced(g, "CITY", small, new SolidBrush(Neon), cx, y + 104, 12f);
                using (var beta = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                {
                    // Radius 11 on a 22-pixel height gives the badge fully round ends.
                    var badge = new RectangleF(x + 2, y + 146, 56, 22);
                    using (var bp = Round(badge, 11f))
                        g.FillPath(new SolidBrush(Color.FromArgb(40, Neon)), bp);
                    g.DrawString("BETA", beta, new SolidBrush(Neon), badge, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }
            }
        }

        // Letter-spaced caps, centred: GDI+ has no tracking.
        private static void DrawSpaced(Graphics g, string text, Font f, Brush b, float centreX, float y, float spacing)
        {
            // Each letter is measured alone with GenericTypographic, which drops GDI+'s default
            // padding, so the widths add up to the real run length.
            float[] widths = text.Select(c => g.MeasureString(c.ToString(), f, PointF.Empty, StringFormat.GenericTypographic).Width).ToArray();
            // Spacing goes only between letters: "LINNENBACH" has 9 gaps at 5.5, adding 49.5
            // pixels.
            float total = widths.Sum() + spacing * (text.Length - 1);
            float x = centreX - total / 2;
            for (int i = 0; i < text.Length; i++)
            {
                g.DrawString(text[i].ToString(), f, b, x, y, StringFormat.GenericTypographic);
                x += widths[i] + spacing;
            }
        }

        /// <summary>
        /// Places the button at the right edge first, then fits status, detail and bar between one
        /// third plus 40 and 30 pixels before the button.
        /// </summary>
        private void DrawBottom(Graphics g, int W, int H)
        {
            float left = W / 3 + 40;
            float right = W - 44;

            // Button (anchored far right with breathing room).
            string label = state == State.NeedInstall ? "INSTALLIEREN" :
                           state == State.NeedUpdate ? "UPDATEN" :
                           state == State.Ready ? "SPIELEN" :
                           state == State.Working ? "BITTE WARTEN" :
                           state == State.Checking ? "…" : "ERNEUT VERSUCHEN";
            // With W 1080 the button spans x 776 to 1036, the text starts at 400 and the bar gap
            // is 346 pixels.
            playRect = new Rectangle((int)right - 260, H - 104, 260, 64);
            bool enabled = state != State.Working && state != State.Checking;
            using (var p = Round(playRect, 14f))
            using (var b = new LinearGradientBrush(playRect,
                       enabled ? (hover == "play" ? Color.FromArgb(90, 255, 160) : Neon) : Color.FromArgb(60, 80, 66),
                       enabled ? Color.FromArgb(27, 180, 90) : Color.FromArgb(40, 54, 44), 45f))
                g.FillPath(b, p);
            using (var f = new Font("Segoe UI", 15f, FontStyle.Bold))
                g.DrawString(label, f, new SolidBrush(enabled ? Color.FromArgb(7, 18, 11) : Muted), playRect,
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

            // Status and progress bar fill the gap between the logo and the button.
            float gap = playRect.X - left - 30;
            using (var boldStatus = new Font("Segoe UI Semibold", 11f))
            using (var small = new Font("Segoe UI", 9.5f))
            {
                // Status + detail above the progress bar.
                string line = status, detail = "";
                float pct = 0f;
                if (state == State.Working && progress != null)
                {
                    // A zero Total gives 0% instead of NaN from 0/0.
                    pct = progress.Total > 0 ? (float)progress.Done / progress.Total : 0;
                    line = progress.Phase == "Download"
                        ? "Lädt herunter … " + (pct * 100).ToString("0") + "%"
                        : progress.Phase + " … " + (pct * 100).ToString("0") + "%";
                    // Counts are bytes shown in MB of 1e6.
                    detail = (progress.Done / 1e6).ToString("0") + " von " +
                             (progress.Total / 1e6).ToString("0") + " MB";
                    if (progress.Phase == "Download" && progress.BytesPerSecond > 0)
                    {
                        // Remaining bytes over the current rate: 500 MB left at 10 MB/s shows
                        // 0:00:50.
                        double eta = (progress.Total - progress.Done) / progress.BytesPerSecond;
                        detail += "  ·  " + (progress.BytesPerSecond / 1e6).ToString("0.0") + " MB/s  ·  noch " +
                                  TimeSpan.FromSeconds(eta).ToString(@"h\:mm\:ss");
                    }
                }
                g.DrawString(line, boldStatus, new SolidBrush(state == State.Error ? Color.FromArgb(255, 122, 111) : TextC), left, H - 106);
                if (detail != "")
                    g.DrawString(detail, small, new SolidBrush(Muted), left, H - 80);

                var bar = new RectangleF(left, H - 52, gap, 8);
                using (var p = Round(bar, 4f)) g.FillPath(new SolidBrush(Color.FromArgb(30, 255, 255, 255)), p);
                if (pct > 0)
                {
                    // At least 8 pixels wide, so a tiny percentage still shows a round dot; 25% of
                    // a 346-pixel bar is 86.5 pixels.
                    var fill = new RectangleF(bar.X, bar.Y, Math.Max(8f, bar.Width * pct), bar.Height);
                    using (var p = Round(fill, 4f))
                    using (var bb = new LinearGradientBrush(fill, Neon, Color.FromArgb(217, 154, 58), 0f))
                        g.FillPath(bb, p);
                }
                // Cancel sits above the bar's right end and is emptied outside Working, so OnDown
                // finds no stale target.
                cancelRect = state == State.Working ? new Rectangle((int)(left + gap) - 70, H - 106, 70, 22) : Rectangle.Empty;
                if (state == State.Working)
                    g.DrawString("Abbrechen", small, new SolidBrush(hover == "cancel" ? Neon : Muted), cancelRect.X, cancelRect.Y);
            }
        }
    }
}
