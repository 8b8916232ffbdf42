/// <summary>
/// Holds version strings; FullVersion joins both parts, giving "0.1.122.6838".
/// </summary>
internal class AssemblyVersionConstants
{
    public const string ManualVersion = "0.1.122";
    private const string AppVersionTimestamp = "6838";
    public const string FullVersion = ManualVersion + "." + AppVersionTimestamp;
}
