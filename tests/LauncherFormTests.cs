using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "linnenbach-tests-" + Process.GetCurrentProcess().Id);
        private const string RuntimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
        private readonly TestServer server;

        static LauncherFormTests()
        {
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
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        private static string GameDir
        { get { return Path.Combine(Updater.AppDir, "Spiel"); } }

        private static string InstalledJson
        { get { return Path.Combine(Updater.AppDir, "installed.json"); } }

        // Serves a game version: pairs of path and content.
        private Manifest Publish(string version, params string[] files)
        {
            var m = new Manifest { Version = version, Exe = "Linnenbach.exe", Files = new List<ManifestFile>() };
            for (int i = 0; i < files.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(files[i + 1]);
                server.Files["files/" + files[i]] = data;
                string sha = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                m.Files.Add(new ManifestFile { Path = files[i], Size = data.Length, Sha256 = sha });
            }
            m.TotalSize = m.Files.Sum(f => f.Size);
            server.Files["manifest.json"] = Encoding.UTF8.GetBytes(Json.Write(m));
            return m;
        }

        private static LauncherForm Start()
        {
            var form = new LauncherForm();
            Assert.NotEqual(IntPtr.Zero, form.Handle); // progress reports need the window
            Run(form, "Check");
            return form;
        }

        private static void Run(LauncherForm form, string method, params object[] args)
        {
            var task = typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args) as Task;
            Pump(() => task == null || task.IsCompleted);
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
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        // Answers the next message box as a user would.
        private static void Answer(DialogResult answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, __) =>
            {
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
            server.Requests.Clear();
            return form;
        }

        [Fact]
        public void CheckOffersInstallAndShowsNews()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel");
            server.Files["news.json"] = Encoding.UTF8.GetBytes("[{\"Version\":\"1.0.0\",\"Date\":\"2026-12-01\",\"Notes\":[\"Neue Säge\"]}]");
            var form = Start();
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
            var news = Field<List<NewsItem>>(form, "news");
            Assert.Equal("Neue Säge", news.Single().Notes.Single());
        }

        [Fact]
        public void CheckWithoutNewsShowsNone()
        {
            Publish("1.0.0", "Linnenbach.exe", "spiel");
            var form = Start();
            Assert.Equal("NeedInstall: Version 1.0.0 · 0.0 GB", State(form));
            Assert.Empty(Field<List<NewsItem>>(form, "news"));
        }

        [Fact]
        public void CheckTellsReadyFromChangedFilesAndNewVersion()
        {
            var form = Installed("Linnenbach.exe", "spiel");
            Run(form, "Check");
            Assert.Equal("Ready: Version 1.0.0 · aktuell", State(form));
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
            server.Dispose();
            Run(form, "Check");
            Assert.Equal("Ready: Offline · Version 1.0.0", State(form));
            Directory.Delete(GameDir, true);
            Run(form, "Check");
            Assert.Equal("Offline: Keine Verbindung zum Update-Server", State(form));
        }
    }
}
