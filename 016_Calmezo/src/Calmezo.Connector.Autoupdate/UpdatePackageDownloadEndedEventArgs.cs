/*
 * Event data given to DownloadEnded handlers: whether a file path came back, that path, and any
 * exception recorded, all fixed at construction.
 */
using System;

namespace Calmezo.Connector.Autoupdate
{
    public class UpdatePackageDownloadEndedEventArgs : EventArgs
    {
        public UpdatePackageDownloadEndedEventArgs(bool succeeded, string packageFilePath,
            Exception thrownException)
        {
            Succeeded = succeeded;
            PackageFilePath = packageFilePath;
            ThrownException = thrownException;
        }

        public bool Succeeded { get; }
        public string PackageFilePath { get; }
        public Exception ThrownException { get; }
    }
}
