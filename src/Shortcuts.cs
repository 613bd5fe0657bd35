/*
 * Deletes a "Linnenbach City.lnk" shortcut from the desktop and from the Start menu programs
 * folder, wherever one exists.
 */
using System;
using System.IO;

namespace LinnenbachLauncher
{
    public static class Shortcuts
    {
        public static void Remove()
        {
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                string dir = Environment.GetFolderPath(folder);
                string link = Path.Combine(dir, "Linnenbach City.lnk");
                // A special folder that isn't available comes back as an empty path and is
                // skipped.
                if (dir != "" && File.Exists(link)) File.Delete(link);
            }
        }
    }
}
