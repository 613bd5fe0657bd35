/*
 * Brings the install folder in line with the server's manifest and downloads only what differs.
 * Update sorts the manifest's files first. Missing files, and files of the wrong length, are
 * fetched straight away. The remaining files are hashed unless the last install record lists them
 * unchanged, and any file whose hash doesn't match joins the fetch list. Each download goes into a
 * .part file, which replaces the real file only once its size and SHA-256 match. The install
 * record is kept in the app data folder and is written only after every file is in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LinnenbachLauncher
{
    // Talks to the update server and brings the install folder to its manifest.
    public class Updater
    {
        public static string AppDir
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Linnenbach City"); } }

        /// <summary>
        /// One client is shared by every instance for all requests.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        private readonly string installDir;

        public Updater(string baseUrl, string installDir)
        {
            BaseUrl = baseUrl;
            this.installDir = installDir;
        }

        public string BaseUrl { get; private set; }

        private static string InstalledPath
        { get { return Path.Combine(AppDir, "installed.json"); } }

        public Manifest Installed()
        {
            // With no record yet, for example on a first or interrupted install, this returns
            // null, and IsInstalled and Lists treat null as nothing installed.
            return File.Exists(InstalledPath) ? Json.Read<Manifest>(File.ReadAllText(InstalledPath)) : null;
        }

        public async Task<Manifest> Latest(CancellationToken ct)
        {
            return Json.Read<Manifest>(await GetText("manifest.json", ct));
        }

        public async Task<string> GetText(string path, CancellationToken ct)
        {
            using (var r = await http.GetAsync(BaseUrl + "/" + path, ct))
            {
                // A 404 or any other failure status throws here instead of returning an error page
                // as text.
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsStringAsync();
            }
        }

        public bool IsInstalled(Manifest m)
        {
            return m != null && File.Exists(Path.Combine(installDir, m.Exe));
        }

        public static bool SameFiles(Manifest a, Manifest b)
        {
            // The counts must match as well, because finding each file of a in b would still let b
            // carry extra files.
            return a.Files.Count == b.Files.Count && a.Files.All(f => Lists(b, f));
        }

        private static bool Lists(Manifest m, ManifestFile f)
        {
            return m != null && m.Files.Any(o => o.Path == f.Path && o.Size == f.Size && o.Sha256 == f.Sha256);
        }

        public async Task Update(Manifest latest, bool repair, Action<Progress> report, CancellationToken ct)
        {
            var old = Installed();
            // Example: an update that changes Daten/version.txt from "1.0.0" to "1.1.0" keeps its
            // size at 5 bytes, so the file counts as present. Its new hash isn't in the old
            // record, so it is hashed, fails to match and is fetched. The unchanged exe is
            // skipped.
            var present = latest.Files.Where(HasSize).ToList();
            // An update trusts present files that are unchanged; the rest are hashed.
            var check = present.Where(f => repair || !Lists(old, f)).ToList();
            var hashing = new Progress { Phase = "Prüfe Dateien", Total = check.Sum(f => f.Size) };
            var clock = Stopwatch.StartNew();
            var fetch = latest.Files.Except(present).ToList();
            foreach (var f in check)
            {
                using (var from = File.OpenRead(Target(f)))
                    if (await Copy(from, Stream.Null, hashing, clock, report, ct) != f.Sha256) fetch.Add(f);
            }

            var download = new Progress { Phase = "Download", Total = fetch.Sum(f => f.Size) };
            // The clock restarts for the download phase so time spent hashing doesn't lower the
            // rate.
            clock.Restart();
            foreach (var f in fetch)
                await Download(f, download, clock, report, ct);
            Directory.CreateDirectory(AppDir);
            // Because this step comes last, a cancelled or failed run leaves no record. The next
            // run then hashes the files already fetched instead of trusting them or fetching them
            // again.
            File.WriteAllText(InstalledPath, Json.Write(latest));
        }

        private async Task Download(ManifestFile f, Progress p, Stopwatch clock, Action<Progress> report, CancellationToken ct)
        {
            string target = Target(f), part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try
            {
                using (var r = await http.GetAsync(BaseUrl + "/files/" + f.Path, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    r.EnsureSuccessStatusCode();
                    string sha;
                    using (var from = await r.Content.ReadAsStreamAsync())
                    using (var to = File.Create(part))
                        sha = await Copy(from, to, p, clock, report, ct);
                    if (new FileInfo(part).Length != f.Size || sha != f.Sha256)
                        throw new InvalidDataException("Die Datei " + f.Path + " wurde fehlerhaft heruntergeladen.");
                }
                // The old file stays in place until the new one has been verified.
                File.Delete(target);
                File.Move(part, target);
            }
            finally
            {
                // After a successful move there is no .part file left and this does nothing; after
                // a failure or cancellation it removes the partial download.
                File.Delete(part);
            }
        }

        // Copies and hashes a stream, reporting its bytes; returns the SHA-256 as lower-case hex.
        private static async Task<string> Copy(Stream from, Stream to, Progress p, Stopwatch clock, Action<Progress> report, CancellationToken ct)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await from.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    // This is checked for every block, so cancellation stops the copy even while
                    // reads keep returning data.
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    to.Write(buffer, 0, n);
                    p.Done += n;
                    // Done adds up across all files in the phase. For example, 163840 bytes after
                    // 2 seconds gives 81920 bytes per second; the 0.001 floor avoids dividing by
                    // zero at the start.
                    p.BytesPerSecond = p.Done / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    report(p);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private string Target(ManifestFile f)
        {
            return Path.Combine(installDir, f.Path);
        }

        private bool HasSize(ManifestFile f)
        {
            var info = new FileInfo(Target(f));
            // Only the length is compared here; the content is left to the hash check.
            return info.Exists && info.Length == f.Size;
        }
    }
}
