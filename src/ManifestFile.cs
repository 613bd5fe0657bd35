/*
 * One manifest entry: a path under the install folder, its byte size and its SHA-256.
 */
namespace LinnenbachLauncher
{
    public class ManifestFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}
