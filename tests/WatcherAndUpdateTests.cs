/*
 * Runs the real watcher and main program under Mono in a temporary application root, and runs the
 * update installer against a local package store. WatcherTests lays out root/v_{version} from the
 * test output folder and writes Connector.settings pointing at a PlatformStandin. It then finds
 * running programs by scanning /proc command lines for the root path, and kills them on dispose.
 * AutoUpdateTests emits small watcher assemblies with chosen versions, zips them into a store, and
 * checks which package the installer unpacks and how it keeps the folder it replaces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Calmezo.Connector.Autoupdate;
using Calmezo.Connector.MainApp.IPC;
using Calmezo.Standins;
using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// The watcher and the main program run under Mono in an application root laid out as the installer lays it
    /// (root/v_{version}/ with both programs), signed in to the platform stand-in.
    /// </summary>
    [Collection("Connector settings")]
    public class WatcherTests : IDisposable
    {
        /// <summary>
        /// The installed folder is v_0.1.122.6838, which matches the product version that the last
        /// test requires of the built watcher.
        /// </summary>
        const string Version = "0.1.122.6838";
        /// <summary>
        /// A fresh root per test instance keeps the /proc matching limited to the processes this
        /// test started.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "calmezo-" + Guid.NewGuid().ToString("N"));
        readonly PlatformStandin platform = new PlatformStandin(Ports.Free(), "connector-token") { Output = l => { } };

        /// <summary>
        /// The settings are written into the root, where the programs started from v_{version} are
        /// expected to find them, with the platform reached through localhost on the server's port.
        /// </summary>
        public WatcherTests()
        {
            platform.Start();
            Install(Version);
            var settings = new ConnectorSettings();
            settings.Reset();
            settings.ConnectorToken = "connector-token";
            settings.PlatformAddress = $"http://localhost:{new Uri(platform.Address).Port}";
            settings.Save(Path.Combine(root, "Connector.settings"));
        }

        public void Dispose()
        {
            // This kills every main program and watcher whose command line names this root. A
            // process that has already exited throws, and that exception is ignored.
            foreach (var pid in MainPrograms().Concat(Processes("CalmezoConnectorWatcher.exe")).Select(p => p.Item1))
            {
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }

            platform.Dispose();
        }

        /// <summary>
        /// Every file beside the test assembly, including both programs, is copied into the version
        /// folder.
        /// </summary>
        void Install(string version)
        {
            var directory = Path.Combine(root, "v_" + version);
            Directory.CreateDirectory(directory);
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(typeof(WatcherTests).Assembly.Location)))
            {
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
            }
        }

        /// <summary>Processes (pid, command line) of this root running the given program.</summary>
        Tuple<int, string>[] Processes(string program) => Directory.GetDirectories("/proc")
            .Select(d => int.TryParse(Path.GetFileName(d), out var pid) ? pid : -1).Where(pid => pid > 0)
            .Select(pid => { try { return Tuple.Create(pid, File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ')); } catch (Exception) { return null; } })
            .Where(p => p != null && p.Item2.Contains(root) && p.Item2.Contains(program))
            .ToArray();

        Tuple<int, string>[] MainPrograms() => Processes("CalmezoConnector.exe");

        /// <summary>
        /// The watcher is started from its version folder. Its redirected output must be read, so
        /// the tests call BeginOutputReadLine right after starting it.
        /// </summary>
        Process StartWatcher() => Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(root, "v_" + Version, "CalmezoConnectorWatcher.exe")}\"")
        {
            UseShellExecute = false, WorkingDirectory = Path.Combine(root, "v_" + Version), RedirectStandardOutput = true, RedirectStandardError = true
        });

        /// <summary>
        /// Polls the condition for up to 30 seconds.
        /// </summary>
        static bool Eventually(Func<bool> condition) => Helpers.BusyWait(TimeSpan.FromSeconds(30), condition, 100);

        /// <summary>
        /// Asks the running main program, over the IPC channel, to restart the application.
        /// </summary>
        static void RequestRestart()
        {
            using (var ipc = new IpcClientConnector())
            {
                ipc.Connect();
                ipc.SendMessage("RestartApplication");
            }
        }

        [Fact]
        public void StartsTheMainProgramAndRestartsTheNewestVersionWhenAskedOverThePipe()
        {
            var watcher = StartWatcher();
            watcher.BeginOutputReadLine();
            // The main program is ready once exactly one instance runs and it has signed in to the
            // platform.
            Assert.True(Eventually(() => MainPrograms().Length == 1 && platform.AccessToken != null));
            var first = MainPrograms().Single();
            // The watcher starts the main program from the same version folder and passes its own
            // process id.
            Assert.Contains($"v_{Version}/CalmezoConnector.exe /appWatcherPid {watcher.Id}", first.Item2);

            // A newer version folder is installed while the programs run, so the restart must pick
            // it.
            Install("0.1.122.9999");
            RequestRestart();

            Assert.True(Eventually(() => MainPrograms().Any(p => p.Item2.Contains("v_0.1.122.9999/CalmezoConnector.exe"))));
            // The first instance must be gone, not left running beside the new one.
            Assert.DoesNotContain(MainPrograms(), p => p.Item1 == first.Item1);
            // The newer version's program is not in the watcher's folder: it hands over and ends.
            Assert.True(watcher.WaitForExit(30000));
            Assert.Equal(0, watcher.ExitCode);
        }

        [Fact]
        public void InstallingFlagStopsTheRestart()
        {
            var watcher = StartWatcher();
            watcher.BeginOutputReadLine();
            Assert.True(Eventually(() => MainPrograms().Length == 1 && platform.AccessToken != null));

            // With Installing.flag present in the root, the restart is abandoned.
            File.WriteAllText(Path.Combine(root, "Installing.flag"), "");
            RequestRestart();

            Assert.True(watcher.WaitForExit(30000));
            // The watcher exits with 1 and leaves no main program behind.
            Assert.Equal(1, watcher.ExitCode);
            Assert.Empty(MainPrograms());
        }
    }

    public class AutoUpdateTests
    {
        /// <summary>
        /// Writes an executable with no code, whose assembly version, informational version and
        /// version resource all equal the given version, so FileVersionInfo reads that version from
        /// the saved file.
        /// </summary>
        static string EmitWatcher(string directory, string version)
        {
            var name = new AssemblyName("CalmezoConnectorWatcher") { Version = new Version(version) };
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, directory);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            assembly.DefineDynamicModule("CalmezoConnectorWatcher.exe", "CalmezoConnectorWatcher.exe");
            assembly.DefineVersionInfoResource();
            assembly.Save("CalmezoConnectorWatcher.exe");
            return Path.Combine(directory, "CalmezoConnectorWatcher.exe");
        }

        [Fact]
        public void DownloadsTheNewestPackageAndInstallsItBesideABackupOfTheOldFolder()
        {
            var temp = Path.Combine(Path.GetTempPath(), "calmezo-" + Guid.NewGuid().ToString("N"));
            var root = Path.Combine(temp, "root");
            var store = Path.Combine(temp, "store");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(store);
            foreach (var version in new[] { "0.1.122.7000", "0.1.123.1" })
            {
                var build = Path.Combine(temp, version);
                Directory.CreateDirectory(build);
                EmitWatcher(build, version);
                ZipFile.CreateFromDirectory(build, Path.Combine(store, version + ".zip"));
            }

            // A folder for the newest version already exists in the root, so installing must first
            // move it aside.
            Directory.CreateDirectory(Path.Combine(root, "v_0.1.123.1"));
            File.WriteAllText(Path.Combine(root, "v_0.1.123.1", "old.txt"), "an earlier copy");

            using (var standin = new UpdateStoreStandin(Ports.Free(), store) { Output = l => { } })
            {
                standin.Start();
                var updates = new AutoUpdateManager();
                updates.Installer.ApplicationRootDirectoryPath = root;
                updates.Installer.DownloadDirectoryPath = Path.Combine(temp, "download");
                UpdatePackageInstallResult result = null;
                updates.Installer.InstallEnded += (s, e) => result = e.Result;

                // A download from a store that never answers is cancelled; the next update still runs.
                var silentStore = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                // This listener accepts connections but never answers, so a download from it hangs
                // until it is cancelled.
                silentStore.Start();
                // DefaultPlatformAddress is static, so this redirects the installer's downloads.
                ApiClient.DefaultPlatformAddress = $"http://127.0.0.1:{((System.Net.IPEndPoint)silentStore.LocalEndpoint).Port}";
                updates.Installer.RequestDownloadAndInstall("0.1.123.1");
                // Pending turns true once the installer has connected, so the cancel below hits a
                // download in progress.
                Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(10), () => silentStore.Pending(), 20));
                // The cancelled install must stop running before the real update, or the two could
                // overlap.
                updates.Installer.CancelAsync();
                Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(10), () => !updates.Installer.IsRunning, 20));
                silentStore.Stop();

                // The update check goes to the store server, which offers both packages.
                ApiClient.DefaultPlatformAddress = standin.Address;
                updates.FeedDownloader.RequestCheckForUpdate();

                // InstallEnded sets result, and the exception text is shown if the install failed.
                Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(30), () => result != null, 50));
                Assert.True(result.Succeeded, result.ThrownException?.ToString());
                Assert.Equal(new Version("0.1.123.1"), result.PackageVersion);
                Assert.True(File.Exists(Path.Combine(root, "v_0.1.123.1", "CalmezoConnectorWatcher.exe")));
                // The existing folder is kept as _backup0 with its files, while the older
                // 0.1.122.7000 package is never installed.
                Assert.True(File.Exists(Path.Combine(root, "v_0.1.123.1_backup0", "old.txt")));
                Assert.False(Directory.Exists(Path.Combine(root, "v_0.1.122.7000")));
            }

            // The installer names a package's folder by its watcher's product version: the built one must read as a version.
            var built = Path.Combine(Path.GetDirectoryName(typeof(AutoUpdateTests).Assembly.Location), "CalmezoConnectorWatcher.exe");
            // ToVersion must read the built watcher's product version as a Version, because that
            // is how the installer names a package's folder.
            Assert.Equal(new Version("0.1.122.6838"), FileVersionInfo.GetVersionInfo(built).ProductVersion.ToVersion());
        }
    }
}
