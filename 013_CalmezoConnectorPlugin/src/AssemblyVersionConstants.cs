/// <summary>
/// Version strings for the assembly, kept as compile-time constants.
/// </summary>
internal static class AssemblyVersionConstants
{
    public const string ManualVersion = "0.1.69";
    public const string FullVersion = "0.1.69.5844";

    private const string AppVersionTimestamp = "5844";
}
