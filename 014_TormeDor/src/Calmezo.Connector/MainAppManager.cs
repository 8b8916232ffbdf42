/*
 * Launches the main application executable as a child process and supervises it until it exits.
 * Entry goes through WatchOrStartMainAppAsync, which first tries to attach to a running process
 * whose id arrives as "/mainAppPid" and otherwise launches the exe for the current version.
 * Supervision uses ProcessWatcher: each report of a long hang sends a close request over IPC, and
 * after more than ten reports in a row the process is also killed. When the watched process exits
 * with a nonzero code, the newest installed version is launched and watched in turn, unless an
 * installing flag is set.
 */
namespace Calmezo.Connector
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;

    using Calmezo.Connector.MainApp;
    using Calmezo.Connector.MainApp.IPC;

    public class MainAppManager
    {
        /// <summary>
        /// Runs on the thread pool; the task's result is the exit code that Program returns from
        /// Main.
        /// </summary>
        public Task<int> WatchOrStartMainAppAsync(string[] args)
        {
            Program.Default.Log.LogDebug("WatchOrStartMainAppAsync()");

            return Task.Run(() =>
                {
                    // Null means there is no live process to attach to, so a fresh one is started
                    // instead.
                    int? exitCode = this.TryWatchMainApp(args);
                    if (exitCode.HasValue)
                    {
                        return exitCode.Value;
                    }

                    return this.StartCurrentMainApp(args);
                });
        }

        public int StartCurrentMainApp(string[] args)
        {
            string exeFilePath = this.GetCurrentMainAppExeFilePath();

            return this.StartMainApp(exeFilePath, args);
        }

        public int StartNewestMainApp(string[] args)
        {
            string exeFilePath = this.GetNewestMainAppExeFilePath();

            return this.StartMainApp(exeFilePath, args);
        }

        /// <summary>
        /// Throws MainApplicationExeFileNotFoundException when the exe is missing. The child is
        /// watched only when its directory equals this process's start directory; for example, an
        /// exe in a sibling "v_2" folder while this process runs from "v_1" returns 0 right after
        /// launch without waiting.
        /// </summary>
        public int StartMainApp(string exeFilePath, string[] args)
        {
            if (!File.Exists(exeFilePath))
            {
                throw new MainApplicationExeFileNotFoundException(exeFilePath);
            }

            string pid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString() ?? "";
            // The child gets this process's id as its watcher, and "/mainAppPid" is removed so the
            // child does not receive the id this watcher was told to attach to.
            string[] mainAppArgs = CmdHelper.ReplaceOrAddValue(args, "/appWatcherPid", pid);
            mainAppArgs = CmdHelper.RemoveValue(mainAppArgs, "/mainAppPid");
            string arguments = CmdHelper.ToString(mainAppArgs);
            System.Diagnostics.Process proc = System.Diagnostics.Process.Start(exeFilePath, arguments);

            // Both kinds of trailing separator are trimmed so that "dir\" and "dir" compare equal.
            string expectedParentPath = Path.GetDirectoryName(exeFilePath).RemoveTrailingChars(Path.DirectorySeparatorChar)
                .RemoveTrailingChars(Path.AltDirectorySeparatorChar);
            string actualParentPath = Program.Default.GetStartDirPath().RemoveTrailingChars(Path.DirectorySeparatorChar)
                .RemoveTrailingChars(Path.AltDirectorySeparatorChar);

            if (expectedParentPath.InvariantlyEquals(actualParentPath))
            {
                return this.WatchApp(proc, args);
            }

            return 0;
        }

        /// <summary>
        /// Non-throwing wrapper: returns false and hands back the exception; on success the out
        /// value is null.
        /// </summary>
        public bool TryRequestCloseApplication(out Exception thrownException)
        {
            thrownException = null;
            try
            {
                this.RequestCloseApplication();
                return true;
            }
            catch (Exception e)
            {
                thrownException = e;
                return false;
            }
        }

        public void RequestCloseApplication()
        {
            // Sends a single "RestartApplication" message and disposes the connector; connection
            // errors reported through ErrorOccured are logged.
            using (IPCConnectorBase ipcConnector = new IpcClientConnector())
            {
                ipcConnector.ErrorOccured += (s, e) => Program.Default.Log.Error(e.Exception.Message, e.Exception);
                ipcConnector.Connect();
                ipcConnector.SendMessage("RestartApplication");
            }
        }

        /// <summary>
        /// Returns null when the argument is missing or not an integer, when the process lookup
        /// throws (logged), or when the process has already exited; otherwise it blocks in
        /// WatchApp.
        /// </summary>
        private int? TryWatchMainApp(string[] args)
        {
            string pidString = CmdHelper.GetValue("/mainAppPid");
            int pid;
            if (!int.TryParse(pidString, out pid))
            {
                return null;
            }

            Process proc;
            try
            {
                proc = Process.GetProcessById(pid);
            }
            catch (Exception e)
            {
                Program.Default.Log.LogError(e, "[Watcher] Watching of main app failed");
                proc = null;
            }

            if (proc == null || proc.HasExited)
            {
                return null;
            }

            return this.WatchApp(proc, args);
        }

        /// <summary>
        /// Blocks until proc exits, then decides between returning its exit code and restarting.
        /// The counter is shared by both handlers and counts consecutive hang reports; a
        /// responding-again report resets it to 0.
        /// </summary>
        private int WatchApp(Process proc, string[] args)
        {
            // Lets the Process object raise its Exited event.
            proc.EnableRaisingEvents = true;

            int exitCode;
            using (ProcessWatcher watcher = new ProcessWatcher())
            {
                int notRespondingCounter = 0;
                watcher.ProcessWasNotRespondingTooLong += (sender, eventArgs) =>
                    {
                        if (!proc.HasExited)
                        {
                            notRespondingCounter++;

                            // With the limit of 10, the eleventh consecutive report triggers a
                            // kill. ProcessWatcher reports about once per minute of continuous
                            // hang, so the kill comes after roughly eleven minutes unresponsive.
                            if (notRespondingCounter > MainAppManager.MaxNotRespondingCounter)
                            {
                                try
                                {
                                    proc.Kill();
                                }
                                catch (Exception killingException)
                                {
                                    // A kill that fails because the process already ended returns
                                    // without sending a close request.
                                    if (proc.HasExited)
                                    {
                                        return;
                                    }

                                    Program.Default.Log.LogError(killingException,
                                        "[Watcher] Killing app failed.");
                                }
                            }

                            // The close request is sent on every report, including right after a
                            // kill attempt.
                            Exception thrownException;
                            this.TryRequestCloseApplication(out thrownException);
                            thrownException.IfDefined(
                                e => Program.Default.Log.LogError(e, "[Watcher] Closing of application failed."));
                        }
                    };

                watcher.ProcessIsRespondingAgain += (sender, eventArgs) =>
                    {
                        notRespondingCounter = 0;
                    };

                watcher.Watch(proc);
                // Waits for exit; leaving the using block then disposes the watcher and stops its
                // timer.
                proc.WaitForExit();
            }

            exitCode = proc.ExitCode;
            // Exit code 1 restarts without logging a warning, any other nonzero code logs one
            // first, and 0 returns at once.
            if (exitCode.SafeEquals(1))
            {
                // The restart goes through StartNewestMainApp, StartMainApp and then WatchApp
                // again, so this call returns only after the restarted app has finished or was not
                // watched; a skipped restart keeps the original code.
                return this.RestartNewestMainApp(args) ?? exitCode;
            }

            if (exitCode == 0)
            {
                return exitCode;
            }

            Program.Default.Log.LogWarning($"[Watcher] MainApp exited with code '{exitCode}'.");
            return this.RestartNewestMainApp(args) ?? exitCode;
        }

        /// <summary>
        /// Null when installation is in progress, so the caller falls back to the exit code it
        /// already has.
        /// </summary>
        private int? RestartNewestMainApp(string[] args)
        {
            if (this.IsInstallingFlagOn())
            {
                return null;
            }

            return this.StartNewestMainApp(args);
        }

        /// <summary>
        /// The flag is looked up in the parent of the start directory; a failing check is logged
        /// and counts as off, so the restart goes ahead.
        /// </summary>
        private bool IsInstallingFlagOn()
        {
            var startDirPath = Program.Default.GetStartDirPath();
            string appRootDirectoryPath = Path.GetDirectoryName(startDirPath);

            try
            {
                return InstallUtil.InstallHelper.IsInstallingFlagOn(appRootDirectoryPath);
            }
            catch (Exception e)
            {
                Program.Default.Log.LogError(e, "[Watcher] Installing flag on failed.");
                return false;
            }
        }

        /// <summary>
        /// Prefers the versioned path built from this assembly's file version and falls back to
        /// CalmezoConnector.exe next to the entry assembly when no such path can be built.
        /// </summary>
        private string GetCurrentMainAppExeFilePath()
        {
            string exeFilePath = this.GetExplicitMainAppExeFilePath();
            if (exeFilePath.IsEmptyOrWhitespace())
            {
                exeFilePath = this.GetImplicitMainAppExeFilePath();
            }

            return exeFilePath;
        }

        /// <summary>
        /// Falls back to the current exe path, with a warning, when no installed version is found
        /// or no path can be built for it.
        /// </summary>
        private string GetNewestMainAppExeFilePath()
        {
            Version installVersion = Autoupdate.VersionHelper.FindNewestInstalledVersion();

            if (installVersion == null)
            {
                Program.Default.Log.LogWarning("No installed version found.");
                return this.GetCurrentMainAppExeFilePath();
            }

            string exeFilePath = this.GetMainAppExeFilePath(installVersion);

            if (exeFilePath.IsEmptyOrWhitespace())
            {
                Program.Default.Log.LogWarning($"Main app exe file was not found for newest version '{installVersion}'.");
                return this.GetCurrentMainAppExeFilePath();
            }

            return exeFilePath;
        }

        private string GetImplicitMainAppExeFilePath()
        {
            const string mainFileName = "CalmezoConnector.exe";

            var startDirPath = Program.Default.GetStartDirPath();
            return Path.Combine(startDirPath, mainFileName);
        }

        private string GetExplicitMainAppExeFilePath()
        {
            return Program.Default.FindCurrentVersion().IfDefined(v => this.GetMainAppExeFilePath(v));
        }

        private string GetMainAppExeFilePath(Version version)
        {
            Check.ThrowIfArgIsNull(version, nameof(version));

            string instDir = Autoupdate.InstallationDirectory.GetApplicationRootDirectory();
            if (!instDir.IsEmptyOrWhitespace())
            {
                const string mainFileName = "CalmezoConnector.exe";
                return Path.Combine(Path.Combine(instDir, $"v_{version}"), mainFileName);
            }

            return null;
        }

        /// <summary>
        /// Number of consecutive hang reports tolerated before the watched process is killed.
        /// </summary>
        private const int MaxNotRespondingCounter = 10;
    }
}
