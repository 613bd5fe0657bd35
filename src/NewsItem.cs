/*
 * One news entry: a version, its date text and its release notes.
 */
using System.Collections.Generic;

namespace LinnenbachLauncher
{
    public class NewsItem
    {
        public string Version { get; set; }
        public string Date { get; set; }
        public List<string> Notes { get; set; }
    }
}
