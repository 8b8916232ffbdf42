/*
 * Downloads one package file for a version from the URL ApiClient builds and reports the outcome
 * through events. Download failures do not leave Download: they are reported through
 * DownloadErrorOccurred and the method returns null. DownloadEnded is raised afterwards in every
 * case, carrying the success flag, the path and the recorded exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using log4net;
using Calmezo.Connector.IO;

namespace Calmezo.Connector.Autoupdate
{
    public class UpdatePackageDownloader
    {
        public UpdatePackageDownloader(string targetDirectoryPath)
        {
            if (targetDirectoryPath.IsEmptyOrWhitespace())
            {
                throw new ArgumentException("Path must be defined.", nameof(targetDirectoryPath));
            }

            TargetDirectoryPath = targetDirectoryPath;
        }

        public event EventHandler DownloadStarted;
        public event EventHandler<UpdatePackageDownloadEndedEventArgs> DownloadEnded;
        public event EventHandler<ExceptionEventArgs> DownloadErrorOccurred;
        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        public string TargetDirectoryPath { get; private set; }

        public string Download(string version, CancellationToken cancelToken)
        {
            string packageFilePath = null;
            Exception thrownException = null;
            try
            {
                try
                {
                    OnDownloadStarted(EventArgs.Empty);
                    // Anything thrown here, including exceptions from DownloadStarted handlers, is
                    // recorded and reported as an error.
                    packageFilePath = DownloadCore(version, cancelToken);
                }
                catch (Exception ex)
                {
                    Helpers.StoreException(ref thrownException, ex);
                    OnErrorOccurred(new ExceptionEventArgs(ex));
                }
            }
            catch (Exception ex)
            {
                // Catches what the inner catch itself throws, such as an exception from a
                // DownloadErrorOccurred handler, so that exception is still passed to
                // DownloadEnded.
                Helpers.StoreException(ref thrownException, ex);
            }
            finally
            {
                // Succeeded depends only on the path and is true for any non-blank path. Because
                // this runs in finally, an exception from a DownloadEnded handler leaves Download.
                OnDownloadEnded(new UpdatePackageDownloadEndedEventArgs(
                    !packageFilePath.IsEmptyOrWhitespace(),
                    packageFilePath, thrownException));
            }

            return packageFilePath;
        }

        protected virtual void OnDownloadStarted(EventArgs args)
        {
            DownloadStarted.Raise(this, args);
        }

        protected virtual void OnDownloadEnded(UpdatePackageDownloadEndedEventArgs args)
        {
            DownloadEnded.Raise(this, args);
        }

        protected virtual void OnErrorOccurred(ExceptionEventArgs args)
        {
            DownloadErrorOccurred.Raise(this, args);
        }

        protected virtual void OnDownloadProgressChanged(DownloadProgressChangedEventArgs args)
        {
            DownloadProgressChanged.IfDefined(h => h(this, args));
        }

        private string DownloadCore(string version, CancellationToken cancelToken)
        {
            var apiClient = ApiClient.Create();
            var downloadUrl = apiClient.GetAppPackageDataDownloadUrl(version);
            var wasCompleted = false;
            var filePath = PrepareTargetFilePath(version);
            // The registration is disposed together with the client, so cancelToken calls
            // CancelAsync on this client only while the download is in progress.
            using (var wc = new WebClient())
            using (cancelToken.Register(wc.CancelAsync))
            {
                // wasCompleted becomes true only when the completion reports neither cancellation
                // nor an error. A cancelled or failed download instead makes Wait throw an
                // AggregateException, which Download catches.
                AsyncCompletedEventHandler downloadCompletedHandler = (sender, e) =>
                {
                    if (!e.Cancelled && (e.Error == null))
                    {
                        wasCompleted = true;
                    }
                };
                try
                {
                    wc.DownloadFileCompleted += downloadCompletedHandler;
                    wc.DownloadProgressChanged += DownloadClientDownloadProgressChanged;
                    // Wait blocks the calling thread, the installer's worker task, until the
                    // download ends.
                    wc.DownloadFileTaskAsync(downloadUrl, filePath).Wait();
                }
                finally
                {
                    wc.DownloadFileCompleted -= downloadCompletedHandler;
                    wc.DownloadProgressChanged -= DownloadClientDownloadProgressChanged;
                }
            }

            return wasCompleted ? filePath : null;
        }

        private void DownloadClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            OnDownloadProgressChanged(e);
        }

        private string PrepareTargetFilePath(string version)
        {
            // Only the last path segment of version names the file. For example, "1.2.3" gives
            // "1.2.3" and "a/b" gives "b". A version ending in a separator gives an empty name, so
            // "UpdatePackage.zip" is used.
            var fileName = Path.GetFileName(version);
            if (fileName.IsEmptyOrWhitespace())
            {
                fileName = "UpdatePackage.zip";
            }

            var filePath = Path.Combine(TargetDirectoryPath, fileName);
            IOHelper.EnsureDirectoryForFile(filePath);
            IOHelper.DeleteFileIfExists(filePath);
            return filePath;
        }
    }
}
