/*
 * Starts the launcher window with visual styles and supplies the update server address from the
 * app configuration.
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace LinnenbachLauncher
{
    public static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new LauncherForm());
        }

        public static string ServerUrl()
        {
            // A missing setting gives an empty string, and trailing slashes are cut so callers can
            // append paths that start with a slash.
            return (ConfigurationManager.AppSettings["ServerUrl"] ?? "").TrimEnd('/');
        }
    }
}
