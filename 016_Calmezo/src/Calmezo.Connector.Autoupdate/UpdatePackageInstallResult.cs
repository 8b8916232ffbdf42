using System;

namespace Calmezo.Connector.Autoupdate {

	/// <summary>
	/// Which properties are filled depends on Succeeded, so check it before reading the others.
	/// </summary>
	public sealed class UpdatePackageInstallResult {

		/// <summary>
		/// The install was finished successfully.
		/// </summary>
		public bool Succeeded { get; set; }
		
		/// <summary>
		/// Location of the package installation. Only if succeeded.
		/// </summary>
		public string VersionDirectoryPath { get; set; }
		
		/// <summary>
		/// Version of the installed package. Only if succeeded.
		/// </summary>
		public Version PackageVersion { get; set; }
		
		/// <summary>
		/// Exception thrown during the installation. Only if failed.
		/// </summary>
		public Exception ThrownException { get; set; }
	}
	
	
	public class UpdatePackageInstallResultEventArgs : EventArgs {

		public UpdatePackageInstallResultEventArgs(UpdatePackageInstallResult result) {
			// Result is fixed at construction.
			this.Result = result;
		}
		public UpdatePackageInstallResult Result { get; }
	}
}
