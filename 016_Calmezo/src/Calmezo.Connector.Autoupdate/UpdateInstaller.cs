/*
 * Runs package downloads and installs on a background task and republishes each step as events.
 * RequestDownloadAndInstall stores the wanted version and starts a task only when no task is
 * stored or the stored one has ended. The task loops, taking the latest stored version on each
 * turn. It downloads that version with UpdatePackageDownloader into DownloadDirectoryPath and, if
 * a file arrives, installs it with UpdatePackageInstaller into the application root. Download and
 * install errors are raised both as their own events and as ErrorOccured. A cancelled token source
 * is replaced on the next start, so CancelAsync does not block later requests.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Calmezo.Connector.Threading;

namespace Calmezo.Connector.Autoupdate
{
    public class UpdateInstaller
    {
        protected readonly ReaderWriterLockSlim Locker = new ReaderWriterLockSlim(
            LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Shared by the running task; once it has been cancelled, DownloadAndInstallAsync swaps in
        /// a new source before creating the next task.
        /// </summary>
        private CancellationTokenSource workerCancellationSource = new CancellationTokenSource();
        private Task worker;
        /// <summary>
        /// The latest version asked for. The worker loop consumes and clears it, so a request made
        /// while a task runs is picked up by that task instead of starting another.
        /// </summary>
        private string requestedVersion;
        public event EventHandler IsRunningChanged;
        public event EventHandler<ExceptionEventArgs> ErrorOccured;
        public event EventHandler DownloadStarted;
        public event EventHandler<UpdatePackageDownloadEndedEventArgs> DownloadEnded;
        public event EventHandler<ExceptionEventArgs> DownloadErrorOccurred;
        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        public event EventHandler InstallStarted;
        public event EventHandler<UpdatePackageInstallResultEventArgs> InstallEnded;
        public event EventHandler<ExceptionEventArgs> InstallErrorOccurred;

        public string DownloadDirectoryPath { get; set; }
        public string ApplicationRootDirectoryPath { get; set; }

        public bool IsRunning => Worker.IfDefined(w => w.IsNotEnded());

        protected Task Worker
        {
            get { return worker; }
            // Assigning a task first requests cancellation of the stored task if that task has not
            // ended.
            private set
            {
                Locker.Write(() =>
                {
                    CancelWorkerIfCan();
                    worker = value;
                });
            }
        }

        public void RequestDownloadAndInstall(string version)
        {
            // Stored before the check so a running task sees it. For example, while 1.2 installs,
            // a request for 1.3 starts no new task, and the loop reads 1.3 when it next checks the
            // field.
            requestedVersion = version;
            Locker.Read(() =>
            {
                var worker = this.worker;
                if (worker == null || worker.IsEnded())
                {
                    DownloadAndInstallAsync(version);
                }
            });
        }

        public void CancelAsync()
        {
            CancelWorkerIfCan();
        }

        protected virtual void OnIsRunningChangedEvent(EventArgs args)
        {
            IsRunningChanged.Raise(this, args);
        }

        protected virtual void OnIsRunningChangedEventAsync(EventArgs args)
        {
            IsRunningChanged.RaiseAsync(this, args);
        }

        protected virtual void OnErrorOccured(ExceptionEventArgs args)
        {
            ErrorOccured.Raise(this, args);
        }

        protected virtual void OnDownloadStarted(EventArgs args)
        {
            DownloadStarted.Raise(this, args);
        }

        protected virtual void OnDownloadEnded(UpdatePackageDownloadEndedEventArgs args)
        {
            DownloadEnded.Raise(this, args);
        }

        protected virtual void OnDownloadErrorOccurred(ExceptionEventArgs args)
        {
            DownloadErrorOccurred.Raise(this, args);
        }

        protected virtual void OnDownloadProgressChanged(DownloadProgressChangedEventArgs args)
        {
            DownloadProgressChanged.IfDefined(p => p(this, args));
        }

        protected virtual void OnInstallStarted(EventArgs args)
        {
            InstallStarted.Raise(this, args);
        }

        protected virtual void OnInstallEnded(UpdatePackageInstallResultEventArgs args)
        {
            InstallEnded.Raise(this, args);
        }

        protected virtual void OnInstallErrorOccurred(ExceptionEventArgs args)
        {
            InstallErrorOccurred.Raise(this, args);
        }

        private Task DownloadAndInstallAsync(string version)
        {
            // A cancelled source stays cancelled, so a fresh one is needed; otherwise the new task
            // would start with a cancelled token.
            if (workerCancellationSource.IsCancellationRequested)
            {
                workerCancellationSource = new CancellationTokenSource();
            }

            var ct = workerCancellationSource.Token;
            // Giving ct to the Task constructor lets the task be cancelled before it starts, and
            // the same token reaches the download and install calls.
            var task = new Task(() => DownloadAndInstallWorker(ct), ct);
            Helpers.CriticalAction(() =>
            {
                Worker = task;
                task.Start();
            });

            return task;
        }

        private void DownloadAndInstallWorker(CancellationToken cancelToken)
        {
            try
            {
                OnIsRunningChangedEventAsync(EventArgs.Empty);
                string requestedVersion;
                // Loops until the stored version is blank. Each turn reads the field once into a
                // local, so the value tested is the value installed.
                while (!(requestedVersion = this.requestedVersion).IsEmptyOrWhitespace())
                {
                    // Clears the field only if it still holds the version just read. For example,
                    // if 1.2 is read and 1.3 arrives before this line, the exchange leaves 1.3 in
                    // place and it runs on the next turn.
                    Interlocked.CompareExchange(ref this.requestedVersion, null, requestedVersion);
                    try
                    {
                        DownloadAndInstallCore(requestedVersion, cancelToken);
                    }
                    catch (Exception ex)
                    {
                        // A failure for one version is reported and the loop goes on; for example,
                        // the ArgumentException thrown for a blank DownloadDirectoryPath ends up
                        // here.
                        OnErrorOccured(new ExceptionEventArgs(ex));
                    }
                }
            }
            finally
            {
                // Set directly rather than through Worker, so ending the task neither takes the
                // lock nor cancels anything. RequestDownloadAndInstall then sees no task and
                // starts a new one.
                worker = null;
                OnIsRunningChangedEventAsync(EventArgs.Empty);
            }
        }

        private void DownloadAndInstallCore(string version, CancellationToken cancelToken)
        {
            var packageFilePath = DownloadCore(version, cancelToken);
            // UpdatePackageDownloader returns null when a download fails or is cancelled, so
            // installation runs only for a file that arrived.
            if (!packageFilePath.IsEmptyOrWhitespace())
            {
                InstallCore(packageFilePath, cancelToken);
            }
        }

        private void InstallCore(string filePath, CancellationToken cancelToken)
        {
            var applicationRootDirectory = GetApplicationRootDirectory();
            // A new installer is created per package, and its handlers are removed in finally so
            // its events stop calling into this object.
            var installer = new UpdatePackageInstaller(applicationRootDirectory);
            try
            {
                installer.InstallStarted += Installer_InstallStarted;
                installer.InstallEnded += Installer_InstallEnded;
                installer.InstallErrorOccurred += Installer_InstallErrorOccurred;
                installer.Install(filePath, cancelToken);
            }
            finally
            {
                installer.InstallStarted -= Installer_InstallStarted;
                installer.InstallEnded -= Installer_InstallEnded;
                installer.InstallErrorOccurred -= Installer_InstallErrorOccurred;
            }
        }

        /// <summary>
        /// Install errors, like download errors, are raised twice: first as the specific event,
        /// then as the general ErrorOccured.
        /// </summary>
        private void Installer_InstallErrorOccurred(object sender, ExceptionEventArgs e)
        {
            OnInstallErrorOccurred(e);
            OnErrorOccured(e);
        }

        private void Installer_InstallEnded(object sender, UpdatePackageInstallResultEventArgs e)
        {
            OnInstallEnded(e);
        }

        private void Installer_InstallStarted(object sender, EventArgs e)
        {
            OnInstallStarted(e);
        }

        private string GetApplicationRootDirectory()
        {
            // An explicit ApplicationRootDirectoryPath takes priority; when it is blank,
            // InstallationDirectory tries the /appRootDir argument and then the entry assembly
            // location.
            var rootDir = ApplicationRootDirectoryPath;
            if (!rootDir.IsEmptyOrWhitespace())
            {
                return rootDir;
            }
            
            return InstallationDirectory.GetApplicationRootDirectory();
        }

        private string DownloadCore(string version, CancellationToken cancelToken)
        {
            // The constructor throws ArgumentException for a blank DownloadDirectoryPath before
            // any event is raised.
            var downloader = new UpdatePackageDownloader(DownloadDirectoryPath);
            try
            {
                downloader.DownloadErrorOccurred += Downloader_ErrorOccurred;
                downloader.DownloadStarted += Downloader_DownloadStarted;
                downloader.DownloadEnded += Downloader_DownloadEnded;
                downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
                return downloader.Download(version, cancelToken);
            }
            finally
            {
                downloader.DownloadErrorOccurred -= Downloader_ErrorOccurred;
                downloader.DownloadStarted -= Downloader_DownloadStarted;
                downloader.DownloadEnded -= Downloader_DownloadEnded;
                downloader.DownloadProgressChanged -= Downloader_DownloadProgressChanged;
            }
        }

        private void Downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            OnDownloadProgressChanged(e);
        }

        private void Downloader_DownloadEnded(object sender, UpdatePackageDownloadEndedEventArgs e)
        {
            OnDownloadEnded(e);
        }

        private void Downloader_ErrorOccurred(object sender, ExceptionEventArgs e)
        {
            OnDownloadErrorOccurred(e);
            OnErrorOccured(e);
        }

        private void Downloader_DownloadStarted(object sender, EventArgs e)
        {
            OnDownloadStarted(e);
        }

        /// <summary>
        /// Returns true only when it requested cancellation; a missing or ended task gives false.
        /// The unlocked test is a fast path and is repeated under the read lock.
        /// </summary>
        private bool CancelWorkerIfCan()
        {
            if ((worker == null) || worker.IsEnded())
            {
                return false;
            }

            return Locker.Read(() =>
            {
                if ((worker == null) || worker.IsEnded())
                {
                    return false;
                }

                workerCancellationSource.Cancel();
                return true;
            });
        }
    }
}
