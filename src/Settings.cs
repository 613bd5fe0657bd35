/*
 * Holds the folder the game is installed into.
 */
namespace LinnenbachLauncher
{
    public class Settings
    {
        public string InstallDir { get; set; }
    }
}
