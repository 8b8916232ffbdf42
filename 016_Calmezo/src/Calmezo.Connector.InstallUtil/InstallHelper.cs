using System.IO;

namespace Calmezo.Connector.InstallUtil
{
    public static class InstallHelper
    {
        /// <summary>
        /// The file whose presence in the application root tells that an installation is running.
        /// </summary>
        public const string InstallingFlagFileName = "Installing.flag";

        /// <summary>
        /// True while the flag file exists in the given root.
        /// </summary>
        public static bool IsInstallingFlagOn(string appRootDirectoryPath) =>
            File.Exists(Path.Combine(appRootDirectoryPath, InstallingFlagFileName));
    }
}
