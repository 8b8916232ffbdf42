/// <summary>
/// Holds version strings; the full version appends a fixed build number to ManualVersion.
/// </summary>
internal class AssemblyVersionConstants
{
	public const string ManualVersion = "0.1.77";
	public const string FullVersion = ManualVersion + "." + AppVersionTimestamp;
	private const string AppVersionTimestamp = "22658";
}
