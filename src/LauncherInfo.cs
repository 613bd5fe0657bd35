/*
 * Holds the launcher's own version, download location and expected SHA-256.
 */
namespace LinnenbachLauncher
{
    public class LauncherInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
    }
}
