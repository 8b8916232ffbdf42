using System.Diagnostics;

namespace Calmezo.Connector.Modules.PrintingModule
{
    /// <summary>
    /// Class implemented for handling simple operations with processes.
    /// </summary>
    public sealed class ProcessRunner
    {
        /// <summary>
        /// Starts the specified executable file.
        /// </summary>
        /// <param name="path">Path to executable file.</param>
        /// <param name="argument">Parameters for executable.</param>
        /// <returns>Handle to newly started process.</returns>
        public static Process Start(string path, params string[] argument)
        {
            string arg = string.Empty;

            // Parameters are joined with single spaces and never quoted, so a value containing
            // spaces arrives as several arguments.
            foreach (string parameter in argument)
            {
                arg += parameter + " ";
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = arg,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true
            };

            // May return null when no new process starts.
            return Process.Start(startInfo);
        }
    }
}
