/*
 * Drives periodic update checks and installs the newest version in the feed. A System.Timers.Timer
 * ticks and asks UpdateFeedDownloader for the feed. A downloaded feed is stored in FeedDocument,
 * and its setter raises FeedDocumentChanged. The manager handles that event itself: it compares
 * the highest parsable package version with the newest installed one and asks UpdateInstaller to
 * fetch and install it. Disposing the current timer from outside builds a replacement, while
 * Dispose unhooks it first so it stays gone.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using log4net;
using Calmezo.Connector.Autoupdate.Api.V1.GetVersions;
using Timer = System.Timers.Timer;

namespace Calmezo.Connector.Autoupdate
{
    public class AutoUpdateManager : IDisposable
    {
        /// <summary>
        /// Used only for the first timer; each later timer copies the interval of the timer it
        /// replaces.
        /// </summary>
        public static readonly TimeSpan DefaultPollingInterval = 5.Minutes();

        protected readonly ReaderWriterLockSlim Locker = new ReaderWriterLockSlim(
            LockRecursionPolicy.SupportsRecursion);

        private readonly UpdateFeedDownloader feedDownloader = new UpdateFeedDownloader();

        private AppPackages feedDocument;
        private readonly UpdateInstaller installer = new UpdateInstaller();
        private Timer pollingTimer;

        public AutoUpdateManager()
        {
            // Feed results arrive on the timer's thread-pool thread, because the downloader
            // fetches synchronously inside the Elapsed handler.
            feedDownloader.FeedDocumentDownloaded += FeedDownloader_FeedDocumentDownloaded;
            feedDownloader.DownloadErrorOccured += FeedDownloader_DownloadErrorOccured;

            RecreatePollingTimer();

            // Because the manager subscribes to its own change event, every FeedDocument
            // assignment triggers InstallNewestVersionIfCan, whether it comes from the feed or
            // from a caller.
            FeedDocumentChanged += AutoUpdateManager_FeedDocumentChanged;
        }

        public event EventHandler FeedDocumentChanged;
        public Timer PollingTimer => pollingTimer;
        public UpdateFeedDownloader FeedDownloader => feedDownloader;
        public UpdateInstaller Installer => installer;

        public ILog Log => LogManager.GetLogger(GetType());

        public AppPackages FeedDocument
        {
            get { return feedDocument; }
            set
            {
                feedDocument = value;
                // Raised on every assignment, even when the same document is set again.
                OnFeedDocumentChanged(EventArgs.Empty);
            }
        }

        void IDisposable.Dispose()
        {
            Dispose();
        }

        public bool InstallNewestVersionIfCan()
        {
            var feedDocument = FeedDocument;
            if (!Check.IsNull(feedDocument))
            {
                // Packages whose Version string ToVersion turns into null are dropped. The rest
                // are keyed by the parsed value and sorted highest first, so the first entry is
                // the newest package.
                var newestPackages = feedDocument.Packages
                    .Where(p => VersionHelper.ToVersion(p.Version) != null)
                    .ToDictionary(p => VersionHelper.ToVersion(p.Version))
                    .OrderByDescending(g => g.Key);
                var newestPackageData = newestPackages
                    .Where(g => g.Key != null)
                    .Select(g => new {Package = g.Value, Version = g.Key})
                    .FirstOrDefault();
                if (newestPackageData != null)
                {
                    var installedVersion = VersionHelper.FindNewestInstalledVersion();
                    // Nothing is requested when the installed version is equal or newer; when no
                    // installed version is found (null), the newest package is requested. The
                    // installer receives the package's original Version string, which it uses in
                    // the download URL and the file name.
                    if (installedVersion != null && installedVersion >= newestPackageData.Version)
                    {
                        return false;
                    }

                    //We want to upgrade
                    Installer.RequestDownloadAndInstall(newestPackageData.Package.Version);
                    return true;
                }
            }

            return false;
        }

        public void StopTasks()
        {
            PollingTimer.Stop();
            FeedDownloader.CancelAsync();
            Installer.CancelAsync();
        }

        protected virtual void OnFeedDocumentChanged(EventArgs args)
        {
            FeedDocumentChanged.Raise(this, args);
        }

        protected virtual void Dispose()
        {
            if (pollingTimer != null)
            {
                // Unhooked before disposing so that PollingTimer_Disposed does not build a
                // replacement.
                UnhookPollingTimer(pollingTimer);
                pollingTimer.Dispose();
                pollingTimer = null;
            }
        }

        private void FeedDownloader_FeedDocumentDownloaded(object sender, ValueEventArgs<AppPackages> e)
        {
            e.Value.IfDefined(v => FeedDocument = v);
        }

        private void FeedDownloader_DownloadErrorOccured(object sender, ExceptionEventArgs e)
        {
            Log.LogWarning("[Update manager] Feed downloading failed.", e.Exception.ToString());
        }

        /// <summary>
        /// Synchronized locks on this instance, so Disposed callbacks from different threads
        /// replace the timer one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RecreatePollingTimer()
        {
            var interval = DefaultPollingInterval.TotalMilliseconds;
            var oldTimer = pollingTimer;
            if (oldTimer != null)
            {
                // The old timer is unhooked before Dispose so that its Disposed event does not
                // re-enter this method. Its interval is carried over, so an Interval set through
                // PollingTimer survives recreation.
                interval = oldTimer.Interval;

                UnhookPollingTimer(oldTimer);
                oldTimer.Dispose();
            }

            var newTimer = new Timer(interval);
            HookPollingTimer(newTimer);
            pollingTimer = newTimer;
            newTimer.Enabled = true;
        }

        private void HookPollingTimer(Timer timer)
        {
            Check.ThrowIfArgIsNull(timer, nameof(timer));
            timer.Disposed += PollingTimer_Disposed;
            timer.Elapsed += PollingTimer_Elapsed;
        }

        private void UnhookPollingTimer(Timer timer)
        {
            Check.ThrowIfArgIsNull(timer, nameof(timer));
            timer.Disposed -= PollingTimer_Disposed;
            timer.Elapsed -= PollingTimer_Elapsed;
        }

        private void PollingTimer_Disposed(object sender, EventArgs e)
        {
            var timer = sender as Timer;
            if (Check.IsNull(timer))
            {
                return;
            }

            // A disposed timer that is no longer current only needs its handlers removed, yet a
            // new timer is still built. Example: a caller who disposes PollingTimer gets a fresh,
            // enabled timer with the same Interval, so polling continues.
            if (timer != pollingTimer)
            {
                UnhookPollingTimer(timer);
            }

            RecreatePollingTimer();
        }

        private void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            (sender as Timer).IfDefined(t =>
            {
                // A tick from a timer that has been replaced removes that timer's handlers but
                // still requests one check.
                if (t != pollingTimer)
                {
                    UnhookPollingTimer(t);
                }

                FeedDownloader.RequestCheckForUpdate();
            });
        }

        private void AutoUpdateManager_FeedDocumentChanged(object sender, EventArgs e)
        {
            InstallNewestVersionIfCan();
        }
    }
}
