using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calmezo.Connector.Autoupdate {
	public static class VersionHelper {
		/// <summary>
		/// Tries to parse the given version string.
		/// <para>
		/// If the given field is not null, doesn't parse the given version string.
		/// </para>
		/// </summary>
		/// <param name="field">Must be non ref-null</param>
		public static Version GetOrTryParseVersion(ref Version field, string versionString) {
			// The parsed value is never stored back into field, so a null field is parsed again on
			// each call.
			Version v = field;
			if(v.IsNotNull()) {
				return v;
			}
			if(versionString.IsEmptyOrWhitespace()) {
				return null;
			}
			if(Version.TryParse(versionString, out v)) {
				return v;
			}
			return null;
		}

		/// <summary>
		/// Finds the newest (highest version), that is installed.
		/// </summary>
		public static Version FindNewestInstalledVersion() {
			// Versions compare numerically, so 1.10 beats 1.9; null when nothing is installed.
			var versions = 
				from x in FindInstalledVersions()
				orderby x descending
				select x
			;
			return versions.FirstOrDefault();
		}
		
		private static readonly string VersionDirectoryPrefix = "v_";
			
		private static IEnumerable<Version> FindInstalledVersions() {
			string rootDirPath = InstallationDirectory.GetApplicationRootDirectory();
			if(rootDirPath.IsEmptyOrWhitespace()) {
				yield break;
			}

			string[] dirPaths = Directory.GetDirectories(rootDirPath);
			foreach(string dirPath in dirPaths) {
				string dirName = Path.GetFileName(dirPath);
				// A directory v_1.2.3 yields 1.2.3; unparsable names are skipped.
				if(!dirName.InvariantlyStartsWith(VersionDirectoryPrefix)) {
					continue;
				}
				string versionString = dirName.Substring(VersionDirectoryPrefix.Length);
				Version version;
				if(Version.TryParse(
					versionString,
					out version
				)) {
					yield return version;
				}
				version = null;
			}
		}
		
		public static Version ToVersion(this string str) {
			Version version;
			// On failure TryParse leaves version null, which is returned.
			Version.TryParse(
				str,
				out version
			);
			return version;
		}
	}
}
