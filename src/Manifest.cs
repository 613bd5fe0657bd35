/*
 * Describes one game version: its program file, total byte size and every file it needs.
 */
using System.Collections.Generic;

namespace LinnenbachLauncher
{
    public class Manifest
    {
        public string Version { get; set; }
        public string Exe { get; set; }
        public long TotalSize { get; set; }
        public List<ManifestFile> Files { get; set; }
    }
}
