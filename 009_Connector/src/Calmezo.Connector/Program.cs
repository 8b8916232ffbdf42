/*
 * Starts the connector process. It configures log4net and the settings, then loads module
 * assemblies from the executable's folder before plugin discovery. It then starts the broker and
 * an update check, and finally blocks forever serving the watcher's named pipe. Plugin discovery
 * errors are logged as warnings and do not stop start-up.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Linq;
using Calmezo.Connector.IO;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Autoupdate;
using Calmezo.Connector.MainApp.IPC;
using Calmezo.Connector.Modularity;
using log4net;
using log4net.Config;

namespace Calmezo.Connector
{
    /// <summary>
    /// The start of CalmezoConnector.exe: settings, logging, plugins, the broker, the auto update, the watcher's pipe.
    /// </summary>
    internal static class Program
    {
        public const string RestartApplicationMessage = "RestartApplication";

        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            ConnectorSettings.Instance.LoadOrReset();

            var plugins = new PluginManager();
            // This runs before discovery, which is given no paths, so the module DLLs are already
            // loaded into the process when discovery runs.
            LoadModuleAssemblies();
            plugins.DiscoverAndLoadAllPlugins(out var errors);
            errors.Each(e => Log.LogWarning("Plugin discovery failed.", e.Message));
            Log.LogInfo($"Plugins loaded: {plugins.GetLoadedPlugins().Select(p => p.GetType().Name).MkString(", ")}.");

            var broker = new Broker { Plugins = plugins };
            broker.Init();

            var updates = new AutoUpdateManager();
            updates.Installer.DownloadDirectoryPath = IOHelper.GetTempPath("Calmezo.Connector", "Download");
            updates.FeedDownloader.RequestCheckForUpdate();

            // This call never returns, so the process ends only through Environment.Exit or an
            // unhandled exception.
            ListenToWatcher();
        }

        private static void LoadModuleAssemblies()
        {
            var directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Only DLLs beside the entry executable match, for example
            // Calmezo.Connector.Modules.KeyCutterModules.dll; subfolders are not searched.
            foreach (var file in Directory.GetFiles(directory, "Calmezo.Connector.Modules.*.dll"))
            {
                Assembly.LoadFrom(file);
            }
        }

        /// <summary>
        /// Serves the watcher's pipe: on <see cref="RestartApplicationMessage"/> the program ends with exit code 1,
        /// which the watcher answers by starting the newest installed version.
        /// </summary>
        private static void ListenToWatcher()
        {
            while (true)
            {
                // The limit is one server instance. Each pass accepts one watcher connection,
                // reads one line and disposes the pipe before a new one is opened for the next
                // connection.
                using (var pipe = new NamedPipeServerStream(IpcClientConnector.DefaultNamedPipeName, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    // ReadLine returns null when the watcher disconnects without sending a line.
                    // Any text other than RestartApplicationMessage is only logged.
                    var message = new StreamReader(pipe).ReadLine();
                    Log.LogInfo("Message from the watcher.", message);

                    if (message.SafeEquals(RestartApplicationMessage))
                    {
                        Environment.Exit(1);
                    }
                }
            }
        }
    }
}
