// Stand-in for the Visual C++ 2015-2022 runtime installer, served as redist/vc_redist.x64.exe.
// It sets the registry value that the launcher checks (Mono keeps a registry of its own).
using System;
using Microsoft.Win32;

public static class VcRedist
{
    public static void Main(string[] args)
    {
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = hklm.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            key.SetValue("Installed", 1);
        Console.WriteLine("Visual C++ runtime (x64) installed: " + string.Join(" ", args));
    }
}
