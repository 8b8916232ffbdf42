	/// <summary>
	/// Holds the connector's version strings; RestApiClient puts ManualVersion into the Client
	/// field of every request it posts.
	/// </summary>
	internal class AssemblyVersionConstants
	{
		public const string ManualVersion = "0.1.122";
		public const string FullVersion = "0.1.122.6838";
		const string AppVersionTimestamp = "6838";
	}
