/*
 * Maps a JSON response holding a "packages" array, each entry carrying changelog and version
 * strings; Required.Always makes deserialization throw when any of these properties is missing or
 * null.
 */
using System;
using Newtonsoft.Json;

namespace Calmezo.Connector.Autoupdate.Api.V1.GetVersions {
	public class AppPackage {
		[JsonProperty(PropertyName = "changelog", Required = Required.Always)]
		public string ChangeLog { get; set; }

		/// <summary>
		/// Kept as raw text; nothing here parses it into a Version.
		/// </summary>
		[JsonProperty(PropertyName = "version", Required = Required.Always)]
		public string Version { get; set; }
	}

	public class AppPackages {
		[JsonProperty(PropertyName = "packages", Required = Required.Always)]
		public AppPackage[] Packages { get; set; }
	}
}
