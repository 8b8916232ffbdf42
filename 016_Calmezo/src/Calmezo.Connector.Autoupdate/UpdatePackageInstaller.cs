using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Calmezo.Connector.IO;

namespace Calmezo.Connector.Autoupdate {

	/// <summary>
	/// Installs an update package: extracts it into a temporary directory, reads the version from
	/// the watcher executable, then moves it to "v_&lt;version&gt;" under the application root.
	/// InstallStarted is raised first, InstallErrorOccurred on any exception, and InstallEnded
	/// always last.
	/// </summary>
	public class UpdatePackageInstaller {

		private const string VersionDirectoryPrefix = "v_";
		private const string BackupDirectoryNameSuffix = "_backup";

		public event EventHandler InstallStarted;
		public event EventHandler<UpdatePackageInstallResultEventArgs> InstallEnded;
		public event EventHandler<ExceptionEventArgs> InstallErrorOccurred;

		public UpdatePackageInstaller(string applicationRootDirectoryPath) {
			if(applicationRootDirectoryPath.IsEmptyOrWhitespace()) {
				throw new ArgumentException("Path must be defined.", nameof(applicationRootDirectoryPath));
			}
			this.ApplicationRootDirectoryPath = applicationRootDirectoryPath;
		}

		public string ApplicationRootDirectoryPath { get; }

		/// <summary>
		/// Exceptions inside the try, including cancellation, are not rethrown; they are reported
		/// through the result's ThrownException and the events. Succeeded is set to true only after
		/// the final move.
		/// </summary>
		public UpdatePackageInstallResult Install(string filePath, CancellationToken cancelToken) {
			var result = new UpdatePackageInstallResult();
			Exception ex = null;

			try {
				OnInstallStarted(EventArgs.Empty);
				cancelToken.ThrowIfCancellationRequested();

				string installTempDirPath = IOHelper.GetTempPath("Calmezo.Connector", "Install");
				cancelToken.ThrowIfCancellationRequested();

				// This assures that the temp dir exists and is empty. Next code works with an assumption that the install dir is empty.
				IOHelper.EnsureEmptyDirectory(installTempDirPath);
				cancelToken.ThrowIfCancellationRequested();
				
				using(ZipArchive archive = ZipFile.Open(filePath, ZipArchiveMode.Read)) {
					ZipFileExtensions.ExtractToDirectory(archive, installTempDirPath);
				}
				cancelToken.ThrowIfCancellationRequested();

				Version pkgVersion = FindUpdateVersion(installTempDirPath);
				
				// A package without the watcher executable gives an unsuccessful result with no
				// exception. The extracted files stay in the temp directory until the next install
				// empties it.
				if(pkgVersion == null) {
					result.Succeeded = false;
					return result;
				}
				result.PackageVersion = pkgVersion;
				
				// Get the installation directory path and ensure it doesn't exist. If exists, make a backup of it.
				string installDirName = $"{VersionDirectoryPrefix}{pkgVersion}";
				string installDirPath = Path.Combine(ApplicationRootDirectoryPath, installDirName);
				result.VersionDirectoryPath = installDirPath;
				PrepareTargetDirPath(installDirPath);

				// Finally move the installation directory to the target location.
				IOHelper.MoveDirectory(installTempDirPath, installDirPath);
				result.Succeeded = true;
			}
			catch(Exception x) {
				// Store the exception
				Helpers.StoreException(ref ex, x);
				
				OnInstallErrorOccurred(new ExceptionEventArgs(x));
			}
			finally {
				// Save the exception into the result object
				result.ThrownException = ex;

				OnInstallEnded(new UpdatePackageInstallResultEventArgs(result));
			}
			return result;
		}
		
		
		protected virtual void OnInstallStarted(EventArgs args) {
			InstallStarted.Raise(this, args);
		}

		protected virtual void OnInstallEnded(UpdatePackageInstallResultEventArgs args) {
			InstallEnded.Raise(this, args);
		}

		protected virtual void OnInstallErrorOccurred(ExceptionEventArgs args) {
			InstallErrorOccurred.Raise(this, args);
		}


		/// <summary>
		/// This method assures that installation can be achieved.
		///<para>
		/// If the installation directory already exists, it will be renamed to a name with suffix "_backup" followed by a number.
		///</para>
		/// </summary>
		private void PrepareTargetDirPath(string dirPath) {

			// The parent is created first so that both the backup move and the final move have an
			// existing destination parent.
			string targetDirParentPath = Path.GetDirectoryName(dirPath);
			IOHelper.EnsureExistingDirectory(targetDirParentPath);
			
			if(Directory.Exists(dirPath)) {
				string targetDirName = Path.GetFileName(dirPath);
				
				// Try to find a valid name for the directory to back it up
				for(int i = 0; i < int.MaxValue; i++) {
					string backupDirName = $"{targetDirName}{BackupDirectoryNameSuffix}{i}";
					string backupDirPath = Path.Combine(targetDirParentPath, backupDirName);

					if(Directory.Exists(backupDirPath)) {
						continue;
					}
					Directory.Move(dirPath, backupDirPath);
					break;
				}
			}
		}

		/// <summary>
		/// Finds the version of watcher package that should be installed.
		/// <para>
		/// The version is based on the product version from the package's App entry point assembly.
		/// </para>
		/// </summary>
		private Version FindUpdateVersion(string dirPath) {

			string executableFilePath = Path.Combine(
				dirPath,
				"CalmezoConnectorWatcher.exe"
			);
			if(!File.Exists(executableFilePath)) {
				return null;
			}
			var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(executableFilePath);
			
			// Inspite of AssemblyVersion, FileVersion or ProductVersion,
			// ProductVersion gives the best results.
			string versionString = versionInfo.ProductVersion;

			if(!executableFilePath.IsEmptyOrWhitespace()) {
				return versionString.ToVersion();
			}
			return null;
		}
	}
}
