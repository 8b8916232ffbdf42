/*
 * Finds the application root. It uses the value CmdHelper returns for /appRootDir when that is not
 * blank, otherwise the parent of the entry assembly's folder.
 */
using System.IO;
using System.Reflection;

namespace Calmezo.Connector.Autoupdate
{
    public static class InstallationDirectory
    {
        public static string GetApplicationRootDirectory()
        {
            var root = GetExplicitApplicationRootDirectory();
            if (string.IsNullOrWhiteSpace(root))
            {
                root = GetImplicitApplicationRootDirectory();
            }

            return root;
        }

        public static string GetExplicitApplicationRootDirectory()
        {
            return CmdHelper.GetValue("/appRootDir");
        }

        private static string GetImplicitApplicationRootDirectory()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            if (Check.IsNull(entryAssembly))
            {
                return null;
            }

            var entryAssemblyLocation = entryAssembly.Location;
            var entryAssemblyDirectory = Path.GetDirectoryName(entryAssemblyLocation);
            // Goes up two levels from the assembly file: an entry assembly at R/bin/App.exe gives
            // R.
            return Path.GetDirectoryName(entryAssemblyDirectory);
        }
    }
}
