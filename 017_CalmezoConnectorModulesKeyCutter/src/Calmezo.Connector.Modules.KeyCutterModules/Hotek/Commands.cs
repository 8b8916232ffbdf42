namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// Commands code from Hotek for KeyCutter software.
    /// </summary>
    public enum Commands
    {
        /// <summary>
        /// Represents check out command code used by Hotek.
        /// </summary>
        CheckOut = 66,
        /// <summary>
        /// Represents guest check in command code used by Hotek.
        /// </summary>
        GuestCheckIn = 73,
    }
}
