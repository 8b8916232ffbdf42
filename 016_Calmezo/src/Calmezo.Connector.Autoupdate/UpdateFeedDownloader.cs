/*
 * Fetches the update feed through ApiClient on the calling thread. It reports the result through
 * FeedDocumentDownloaded, or the exception through DownloadErrorOccured. A request that arrives
 * while a check is running does not start a parallel fetch; it sets a flag that makes the running
 * loop fetch once more, so overlapping requests collapse into one further fetch.
 */
using System;
using System.Threading;
using Calmezo.Connector.Autoupdate.Api.V1.GetVersions;

namespace Calmezo.Connector.Autoupdate
{
    public class UpdateFeedDownloader
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can set and clear it atomically; 1
        /// means another check is wanted.
        /// </summary>
        private int checkForUpdateWasRequested;
        private bool isCheckingForUpdate;
        private Action cancelDownloadAction;

        public event EventHandler<ValueEventArgs<AppPackages>> FeedDocumentDownloaded;
        public event EventHandler<ExceptionEventArgs> DownloadErrorOccured;

        public void RequestCheckForUpdate()
        {
            Interlocked.Exchange(ref checkForUpdateWasRequested, 1);
            CheckForUpdateIfIsNotAlreadyChecking();
        }

        public void CancelAsync()
        {
            cancelDownloadAction.NCall();
        }

        protected virtual void OnFeedDocumentDownloaded(ValueEventArgs<AppPackages> args)
        {
            FeedDocumentDownloaded.Raise(this, args);
        }

        protected virtual void OnDownloadErrorOccured(ExceptionEventArgs args)
        {
            DownloadErrorOccured.Raise(this, args);
        }

        private bool CheckForUpdateIfIsNotAlreadyChecking()
        {
            if (isCheckingForUpdate)
            {
                return false;
            }

            var locked = false;
            try
            {
                // TryEnter does not wait: a thread that loses the race returns at once and leaves
                // its request in the flag for the thread holding the lock.
                Monitor.TryEnter(syncRoot, ref locked);
                if (!locked)
                {
                    return false;
                }

                if (isCheckingForUpdate)
                {
                    return false;
                }

                try
                {
                    isCheckingForUpdate = true;
                    // Cleared before the first fetch, so only requests made after this point cause
                    // a repeat. For example, a FeedDocumentDownloaded handler that calls
                    // RequestCheckForUpdate sets the flag and returns early, because
                    // isCheckingForUpdate is true, and the loop then fetches once more.
                    Interlocked.Exchange(ref checkForUpdateWasRequested, 0);
                    do
                    {
                        CheckForUpdate();
                    } while (Interlocked.Exchange(ref checkForUpdateWasRequested, 0) != 0);
                }
                finally
                {
                    isCheckingForUpdate = false;
                }

                return true;
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        private void CheckForUpdate()
        {
            try
            {
                var apiClient = ApiClient.Create();
                var cancelSource = new CancellationTokenSource();
                AppPackages feedDocument;
                try
                {
                    // CancelAsync can cancel only while GetVersions runs; before and after that,
                    // there is no request for it to cancel.
                    cancelDownloadAction = () => cancelSource.Cancel();
                    feedDocument = apiClient.GetVersions(cancelSource.Token);
                }
                finally
                {
                    cancelDownloadAction = null;
                }

                // Raised inside the try, so an exception from any FeedDocumentDownloaded handler,
                // including the install decision AutoUpdateManager makes there, is also reported
                // as a download error.
                OnFeedDocumentDownloaded(new ValueEventArgs<AppPackages>(feedDocument));
            }
            catch (Exception ex)
            {
                OnDownloadErrorOccured(new ExceptionEventArgs(ex));
            }
        }
    }
}
