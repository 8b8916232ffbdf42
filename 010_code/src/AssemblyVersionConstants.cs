class AssemblyVersionConstants
{
    public const string ManualVersion = "0.1.77";
    /// <summary>
    /// FullVersion is ManualVersion with AppVersionTimestamp appended as fourth part.
    /// </summary>
    public const string FullVersion = "0.1.77.22658";
    private const string AppVersionTimestamp = "22658";
}
