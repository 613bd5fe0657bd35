/*
 * Looks in the registry for the 64-bit Visual C++ runtime. If it is missing and the user says Yes,
 * the installer is downloaded from the update server into the temp folder and run quietly.
 * EnsureRuntime calls RuntimeInstalled first, so nothing is asked or fetched when the key already
 * reports the runtime as installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LinnenbachLauncher
{
    public static class Prerequisites
    {
        // Visual C++ 2015-2022 runtime (x64).
        public static bool RuntimeInstalled()
        {
            // The 64-bit registry view is opened so the key is found in the same place whether the
            // process runs as 32-bit or 64-bit.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                return key != null && Equals(key.GetValue("Installed"), 1);
        }

        public static void EnsureRuntime(IWin32Window owner)
        {
            if (RuntimeInstalled()) return;
            if (MessageBox.Show(owner,
                    "Linnenbach City braucht die Visual C++ Laufzeitumgebung (x64). Jetzt installieren?",
                    "Laufzeitumgebung", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                string setup = Path.Combine(Path.GetTempPath(), "vc_redist.x64.exe");
                using (var web = new WebClient())
                    web.DownloadFile(Program.ServerUrl() + "/redist/vc_redist.x64.exe", setup);
                using (var p = Process.Start(setup, "/install /quiet /norestart"))
                    p.WaitForExit();
            }
            catch (Exception ex)
            {
                // Errors are shown rather than thrown, so the caller carries on whether or not the
                // install worked.
                MessageBox.Show(owner, "Die Laufzeitumgebung konnte nicht installiert werden:\n" + ex.Message, "Laufzeitumgebung");
            }
        }
    }
}
