/*
 * Drives LauncherForm through its private methods and fields by reflection, pumping the message
 * loop by hand so its async work finishes on the test thread. Each test gets a new TestServer, and
 * Dispose deletes the whole temporary root, so no install record, game folder or registry value
 * carries over to the next test. Publish sets what the server offers, Start and Installed bring
 * the form to a known state, and State reads back its state and status as one string for the
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LinnenbachLauncher.Tests
{
    // Runs the form's own methods against a local server, with the launcher's folders,
    // the desktop and Mono's registry moved to a temporary folder.
    public class LauncherFormTests : IDisposable
    {
        /// <summary>
        /// The folder name includes the process id, so two test processes never share folders.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "linnenbach-tests-" + Process.GetCurrentProcess().Id);
        private const string RuntimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
        private readonly TestServer server;

        static LauncherFormTests()
        {
            // These are set in the static constructor so they are in place before the first test
            // instance touches a folder or the registry.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "desktop"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public LauncherFormTests()
        {
            server = new TestServer();
        }

        public void Dispose()
        {
            server.Dispose();
            // Deleting the root removes installed.json, the game folder, the settings, the
            // shortcuts and the registry key at once.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        private static string GameDir
        { get { return Path.Combine(Updater.AppDir, "Spiel"); } }

        private static string InstalledJson
        { get { return Path.Combine(Updater.AppDir, "installed.json"); } }

        // Serves a game version: pairs of path and content.
        private void Publish(string version, params string[] files)
        {
            // Every version uses Linnenbach.exe as its program. Publishing again replaces the
            // manifest but leaves earlier file contents on the server.
            var m = new Manifest { Version = version, Exe = "Linnenbach.exe", Files = new List<ManifestFile>() };
            for (int i = 0; i < files.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(files[i + 1]);
                server.Files["files/" + files[i]] = data;
                // The hash uses the same lower-case hex form as the updater's own hash, so a
                // correct download matches it.
                string sha = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                m.Files.Add(new ManifestFile { Path = files[i], Size = data.Length, Sha256 = sha });
            }
            // Example: Publish("1.0.0", "Linnenbach.exe", "spiel") gives one 5-byte file and a
            // total of 5, which the form shows as 0.0 GB.
            m.TotalSize = m.Files.Sum(f => f.Size);
            server.Files["manifest.json"] = Encoding.UTF8.GetBytes(Json.Write(m));
        }

        private static LauncherForm Start()
        {
            var form = new LauncherForm();
            Assert.NotEqual(IntPtr.Zero, form.Handle); // progress reports need the window
            // Every form starts from a finished Check, so assertions see its first result.
            Run(form, "Check");
            return form;
        }

        private static object Call(LauncherForm form, string method, params object[] args)
        {
            // DeclaredOnly limits the lookup to methods LauncherForm declares itself, so a name
            // such as OnPaint finds its override. A wrong name gives null and then a
            // NullReferenceException.
            return typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Invoke(form, args);
        }

        private static void Run(LauncherForm form, string method, params object[] args)
        {
            var task = Call(form, method, args) as Task;
            // A void method returns null and counts as done at once. A faulted task also counts as
            // completed, so failures show only in the form's state.
            Pump(() => task == null || task.IsCompleted);
        }

        // Paints the form once, which lays out its buttons, then uses the mouse at a point or a button.
        private static void Mouse(LauncherForm form, string handler, object at, MouseButtons button = MouseButtons.Left)
        {
            using (var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            using (var g = Graphics.FromImage(bitmap))
                Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));
            // A Point is used as given; a field name is read as a Rectangle and clicked 5 pixels
            // inside its top-left corner.
            var p = at as Point? ?? Field<Rectangle>(form, (string)at).Location + new Size(5, 5);
            Call(form, handler, form, new MouseEventArgs(button, 1, p.X, p.Y, 0));
        }

        private static void Executable(string path, string script)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is written as a shell script, so starting this path as a program runs these
            // commands on a Unix host.
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        private static string WaitForText(string path)
        {
            // The started process writes its output later, so the test waits for a non-empty file
            // rather than reading one that has no text yet.
            Pump(() => File.Exists(path) && new FileInfo(path).Length > 0);
            return File.ReadAllText(path).Trim();
        }

        private static void SetRuntime(bool installed)
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                hklm.DeleteSubKeyTree(RuntimeKey, false);
                if (installed)
                    using (var key = hklm.CreateSubKey(RuntimeKey))
                        key.SetValue("Installed", 1);
            }
        }

        private static T Field<T>(LauncherForm form, string name)
        {
            return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string State(LauncherForm form)
        {
            return Field<object>(form, "state") + ": " + Field<string>(form, "status");
        }

        // Runs the form's pending work on this thread, as its message loop would.
        private static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // A 20-second limit fails a hung test instead of blocking the whole run, and the 5
                // ms sleep keeps the loop from spinning.
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private static void Settle(LauncherForm form)
        {
            // This is used after actions started without Run, and waits until the form has left
            // its Working and Checking states.
            Pump(() => !new[] { "Working", "Checking" }.Contains(Field<object>(form, "state").ToString()));
        }

        // Answers the next message box as a user would.
        private static void Answer(DialogResult answer)
        {
            // The timer must start before the action that opens the box, because the box blocks
            // until it is answered; the timer's ticks keep arriving inside the box's modal loop.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, __) =>
            {
                // The last open modal form is taken as the box. Until one appears, a tick does
                // nothing and the next tick tries again.
                var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (box == null) return;
                timer.Dispose();
                box.DialogResult = answer;
            };
            timer.Start();
        }

        private LauncherForm Installed(params string[] files)
        {
            Publish("1.0.0", files);
            var form = Start();
            Run(form, "RunUpdate", false);
            Assert.Equal("Ready: Version 1.0.0 · bereit", State(form));
            // The request log is cleared so later assertions count only the requests made after
            // the install.
            server.Requests.Clear();
            return form;
        }

        [Fact]
        public void CheckOffersInstallAndShowsNewsWhereThereAreAny()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel");
            server.Files["news.json"] = Encoding.UTF8.GetBytes("[{\"Version\":\"1.0.0\",\"Date\":\"2026-12-01\",\"Notes\":[\"Neue Säge\"]}]");
            var form = Start();
            // Nothing is installed yet, so the form offers an install.
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
            Assert.Equal("Neue Säge", Field<List<NewsItem>>(form, "news").Single().Notes.Single());
            // Without news.json the server answers 404, and Check still reaches the same result,
            // with an empty news list.
            server.Files.Remove("news.json");
            Run(form, "Check");
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
            Assert.Empty(Field<List<NewsItem>>(form, "news"));
        }

        [Fact]
        public void CheckTellsReadyFromChangedFilesAndNewVersion()
        {
            var form = Installed("Linnenbach.exe", "spiel");
            Run(form, "Check");
            Assert.Equal("Ready: Version 1.0.0 · aktuell", State(form));
            // The same version with different content is still offered as an update, but worded
            // without a version arrow.
            Publish("1.0.0", "Linnenbach.exe", "spiel2");
            Run(form, "Check");
            Assert.Equal("NeedUpdate: Update für Version 1.0.0 verfügbar", State(form));
            Publish("1.1.0", "Linnenbach.exe", "spiel");
            Run(form, "Check");
            Assert.Equal("NeedUpdate: Update 1.0.0 → 1.1.0 verfügbar", State(form));
        }

        [Fact]
        public void CheckWithoutServerIsOfflineUnlessInstalled()
        {
            var form = Installed("Linnenbach.exe", "spiel");
            // Closing the listener makes every request fail, as when the server can't be reached.
            server.Dispose();
            Run(form, "Check");
            Assert.Equal("Ready: Offline · Version 1.0.0", State(form));
            // With the game folder gone there is nothing to fall back on, so the form reports
            // itself offline.
            Directory.Delete(GameDir, true);
            Run(form, "Check");
            Assert.Equal("Offline: Keine Verbindung zum Update-Server", State(form));
        }

        [Fact]
        public void InstallPutsEveryFileInPlaceAndRemembersTheFolder()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel", "Daten/welt.dat", "wald");
            var form = Start();
            // The answer is arranged in advance because the click opens a box that waits for a
            // Yes.
            Answer(DialogResult.Yes);
            // The method is called directly and then settled, because the work it starts goes on
            // after the call returns.
            Call(form, "PrimaryClick");
            Settle(form);
            Assert.Equal("Ready: Version 1.0.0 · bereit", State(form));
            Assert.Equal("wald", File.ReadAllText(Path.Combine(GameDir, "Daten", "welt.dat")));
            Assert.Equal("1.0.0", new Updater("", GameDir).Installed().Version);
            Assert.Contains("Spiel", File.ReadAllText(Path.Combine(Updater.AppDir, "settings.json")));
        }

        [Fact]
        public void UpdateDownloadsOnlyTheChangedFile()
        {
            var form = Installed("Linnenbach.exe", "spiel", "Daten/version.txt", "1.0.0");
            // Both contents of version.txt are 5 bytes long, so the file passes the size check and
            // is caught only by its hash.
            Publish("1.1.0", "Linnenbach.exe", "spiel", "Daten/version.txt", "1.1.0");
            Run(form, "Check");
            server.Requests.Clear();
            Run(form, "RunUpdate", false);
            Assert.Equal("Ready: Version 1.1.0 · bereit", State(form));
            Assert.Equal(new[] { "files/Daten/version.txt" }, server.Requests);
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(GameDir, "Daten", "version.txt")));
        }

        [Fact]
        public void CancelledInstallGoesOnWhereItStopped()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel", "Daten/a.dat", "a", "Daten/b.dat", "b");
            var form = Start();
            // OnRequest runs on the server thread before the reply, so cancelling here stops the
            // install once a.dat is done and b.dat has been requested.
            server.OnRequest = path =>
            {
                if (path == "files/Daten/b.dat") Field<CancellationTokenSource>(form, "cts").Cancel();
            };
            Run(form, "RunUpdate", false);
            Assert.Equal("NeedInstall: Abgebrochen – beim nächsten Mal geht es dort weiter", State(form));
            Assert.False(File.Exists(InstalledJson));
            // Only Linnenbach.exe and a.dat remain, because the .part file for b.dat was deleted
            // on the way out.
            Assert.Equal(2, Directory.GetFiles(GameDir, "*", SearchOption.AllDirectories).Length);

            server.OnRequest = _ => { };
            server.Requests.Clear();
            Run(form, "RunUpdate", false);
            Assert.Equal("Ready: Version 1.0.0 · bereit", State(form));
            // With no install record, the two files already present are hashed and match, so only
            // b.dat is fetched.
            Assert.Equal(new[] { "files/Daten/b.dat" }, server.Requests);
        }

        [Fact]
        public void RepairRestoresOnlyTheDamagedFileThatAnUpdateTrusts()
        {
            var form = Installed("Linnenbach.exe", "spiel", "Daten/a.dat", "aaaa");
            // The new content has the same length as the original, so an update sees a present,
            // recorded file and neither hashes nor fetches it.
            File.WriteAllText(Path.Combine(GameDir, "Daten", "a.dat"), "xxxx");
            Run(form, "RunUpdate", false);
            Assert.Empty(server.Requests); // an update trusts unchanged files of the right size
            // Repair hashes every present file, finds the one that doesn't match and fetches only
            // that one.
            Mouse(form, "OnDown", "repairRect");
            Settle(form);
            Assert.Equal("Ready: Version 1.0.0 · bereit", State(form));
            Assert.Equal(new[] { "files/Daten/a.dat" }, server.Requests);
            Assert.Equal("aaaa", File.ReadAllText(Path.Combine(GameDir, "Daten", "a.dat")));
        }

        [Fact]
        public void DamagedDownloadEndsInAnErrorNamingTheFile()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel", "Daten/a.dat", "aaaa");
            // Same length, different bytes: the size check passes and the hash check rejects the
            // file.
            server.Files["files/Daten/a.dat"] = Encoding.UTF8.GetBytes("bbbb");
            var form = Start();
            Run(form, "RunUpdate", false);
            Assert.Equal("Error: Die Datei Daten/a.dat wurde fehlerhaft heruntergeladen.", State(form));
            // The verified move never happened and the .part file was removed, so nothing is left
            // behind.
            Assert.False(File.Exists(Path.Combine(GameDir, "Daten", "a.dat")));
            Assert.False(File.Exists(InstalledJson));
        }

        [Fact]
        public void PlayStartsTheGameInItsFolder()
        {
            // An empty exe is published and then replaced with a script that records its working
            // directory.
            var form = Installed("Linnenbach.exe", "");
            Executable(Path.Combine(GameDir, "Linnenbach.exe"), "pwd > started.txt");
            SetRuntime(true);
            Mouse(form, "OnDown", "playRect");
            Assert.Equal(GameDir, WaitForText(Path.Combine(GameDir, "started.txt")));
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
        }

        [Fact]
        public void RuntimeCheckTellsInstalledFromMissing()
        {
            SetRuntime(false);
            Assert.False(Prerequisites.RuntimeInstalled());
            SetRuntime(true);
            Assert.True(Prerequisites.RuntimeInstalled());
        }

        [Fact]
        public void FolderShowsTheInstallFolder()
        {
            var form = Installed("Linnenbach.exe", "spiel");
            string bin = Path.Combine(Root, "bin"), opened = Path.Combine(Root, "opened.txt");
            Executable(Path.Combine(bin, "explorer.exe"), "echo \"$*\" > \"" + opened + "\"");
            // An explorer.exe script placed first on PATH records the arguments it is started
            // with; ':' is the Unix path separator.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Mouse(form, "OnDown", "folderRect");
            Assert.Equal(GameDir, WaitForText(opened));
        }

        [Fact]
        public void UninstallRemovesTheGameAndShortcutsAndChecksAgain()
        {
            var form = Installed("Linnenbach.exe", "spiel");
            string link = Path.Combine(Root, "desktop", "Linnenbach City.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // An empty file is enough, because the shortcut is only checked for existence and then
            // deleted.
            File.WriteAllText(link, "");
            Answer(DialogResult.Yes);
            Mouse(form, "OnDown", "uninstallRect");
            Settle(form);
            // The form offers an install again, so it ran a new check after removing everything.
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
            Assert.False(Directory.Exists(GameDir));
            Assert.False(File.Exists(InstalledJson));
            Assert.False(File.Exists(link));
        }

        [Fact]
        public void SelfUpdateKeepsTheLauncherWithoutANewerWholeOne()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel");
            server.Files["launcher/new.exe"] = new byte[] { 1, 2, 3 };
            server.Files["launcher/launcher.json"] = Encoding.UTF8.GetBytes("{\"Version\":\"1.0.0\",\"Url\":\"launcher/new.exe\"}");
            var form = Start();
            Assert.DoesNotContain("launcher/new.exe", server.Requests);
            // A newer launcher whose listed Sha256 the downloaded bytes don't have is fetched but
            // never written next to the launcher.
            server.Files["launcher/launcher.json"] = Encoding.UTF8.GetBytes("{\"Version\":\"9.0.0\",\"Url\":\"launcher/new.exe\",\"Sha256\":\"00\"}");
            Run(form, "Check");
            Assert.Contains("launcher/new.exe", server.Requests);
            Assert.False(File.Exists(Application.ExecutablePath + ".new"));
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
            server.Files["launcher/launcher.json"] = Encoding.UTF8.GetBytes("{\"Version\":\"9.0.0\",\"Url\":\"launcher/new.exe\"}");
            Directory.CreateDirectory(Application.ExecutablePath + ".new"); // a launcher taken without a hash fails here, before it replaces the test host
            Run(form, "Check");
            Directory.Delete(Application.ExecutablePath + ".new");
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
        }

        [Fact]
        public void WindowDragsHighlightsMinimizesAndCloseCancelsWork()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel");
            var form = Start();
            Mouse(form, "OnMove", "playRect", MouseButtons.None);
            Assert.Equal("play", Field<string>(form, "hover"));
            var at = form.Location;
            Mouse(form, "OnDown", new Point(300, 10));
            Mouse(form, "OnMove", new Point(340, 30));
            // A press followed by a move 40 by 20 pixels further drags the window by the same
            // amount.
            Assert.Equal(at + new Size(40, 20), form.Location);
            Mouse(form, "OnDown", "minRect");
            Assert.Equal(FormWindowState.Minimized, form.WindowState);

            var gate = new ManualResetEvent(false);
            // The gate holds the server thread on the first file request, which keeps the install
            // busy until the close click.
            server.OnRequest = path => { if (path.StartsWith("files/")) gate.WaitOne(); };
            // The method is called without Run, so the test can act while the install is still
            // waiting on the server.
            Call(form, "RunUpdate", false);
            Pump(() => server.Requests.Contains("files/Linnenbach.exe"));
            Mouse(form, "OnDown", "closeRect");
            gate.Set();
            Settle(form);
            Assert.Equal("NeedInstall: Abgebrochen – beim nächsten Mal geht es dort weiter", State(form));
            Assert.True(form.IsDisposed);
        }
    }
}
