/*
 * Process entry point. Main optionally launches a debugger for "/debug" and configures log4net
 * from the application configuration. It exits with code 1 when another instance from the same
 * installation tree is running; otherwise it blocks on MainAppManager's watch-or-start task and
 * returns its result. The static Default instance also supplies the logger, the assembly version
 * and the start directory to MainAppManager.
 */
namespace Calmezo.Connector
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Threading.Tasks;

    using Calmezo.Connector.Collections;
    using Calmezo.Connector.Linq;

    using log4net;
    using log4net.Config;

    internal class Program
    {
        internal static readonly Program Default = new Program();

        public ILog Log
        {
            get
            {
                // A logger is fetched on each access, keyed by the runtime type.
                return LogManager.GetLogger(this.GetType());
            }
        }

        public static int Main(string[] args)
        {
            if (CmdHelper.HasFlag("/debug"))
            {
                if (!Debugger.IsAttached)
                {
                    Debugger.Launch();
                }
            }

            InitializeLogging();

            return Default.Run(args);
        }

        /// <summary>
        /// Reads the assembly file version attribute; a version string that Version.TryParse
        /// rejects yields null.
        /// </summary>
        public Version FindCurrentVersion()
        {
            var versionAttribute = this.GetType().Assembly.GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().FirstOrDefault();
            return versionAttribute.IfDefined(v => {
                Version.TryParse(v.Version, out var version);
                return version;
            });
        }

        /// <summary>
        /// Directory of the entry assembly's file.
        /// </summary>
        public string GetStartDirPath()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            return entryAssembly.IfDefined(a => Path.GetDirectoryName(entryAssembly.Location));
        }

        private static void InitializeLogging()
        {
            XmlConfigurator.Configure();
        }

        private int Run(string[] args)
        {
            if (this.IsAlreadyRunning())
            {
                // Environment.Exit ends the process at once with code 1, so Run does not go on to
                // start anything.
                Environment.Exit(1);
            }

            // Blocking on Result keeps Main alive until supervision ends; a faulted task surfaces
            // as an AggregateException.
            return this.WatchOrStartMainApp(args).Result;
        }

        private Task<int> WatchOrStartMainApp(string[] args)
        {
            return this.mainApp.WatchOrStartMainAppAsync(args);
        }

        /// <summary>
        /// Joins a WMI process query with the local process list to get executable paths, then
        /// keeps processes with this process's name whose path lies under the parent of the start
        /// directory, compared case-insensitively. This process matches the filter itself, so more
        /// than one match means another instance. Any failure is logged and treated as not running.
        /// </summary>
        private bool IsAlreadyRunning()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
                using (var mgmtCollection = searcher.Get())
                {
                    var startDirPath = this.GetStartDirPath();
                    // Going up one level makes sibling version folders count, so a process running
                    // from root\v_1 and one running from root\v_2 are treated as the same
                    // installation.
                    string parentDirectory = Path.GetFullPath(Path.Combine(startDirPath, "..\\"));

                    Process currentProcess = Process.GetCurrentProcess();

                    var processesInfo = from mo in mgmtCollection.Cast<ManagementObject>()
                        join p in Process.GetProcesses() on (uint)mo["ProcessId"] equals (uint)p.Id
                        select new
                        {
                            Process = p,
                            Path = (string)mo["ExecutablePath"]
                        };

                    var filtered = processesInfo
                        .Where(p => p.Path.NonEmpty()
                                    && p.Path.ToLowerInvariant().Contains(parentDirectory.ToLowerInvariant())
                                    && p.Process.ProcessName.ToLowerInvariant().SafeEquals(currentProcess.ProcessName.ToLowerInvariant()))
                        .ToList();

                    return filtered.IsMultiple();
                }
            }
            catch (Exception e)
            {
                Program.Default.Log.LogError(e);
            }

            return false;
        }

        private readonly MainAppManager mainApp = new MainAppManager();
    }
}
