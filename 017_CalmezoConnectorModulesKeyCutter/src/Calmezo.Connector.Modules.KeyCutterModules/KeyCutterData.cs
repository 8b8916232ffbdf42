
namespace Calmezo.Connector.Modules.KeyCutterModules
{
    /// <summary>
    /// Represents key cutting specific details required by the key cutter plugin.
    /// </summary>
    public class KeyCutterData
    {
        /// <summary>
        /// Gets or sets mobile key type.
        /// </summary>
        public CalmezoMobileKeyType? MobileKeyType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether encoder keys are used.
        /// </summary>
        public bool? EncoderKeys { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether duplicate keys are allowed.
        /// </summary>
        public bool? DuplicateKeyAllowed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether white spaces should be removed.
        /// </summary>
        public bool? RemoveWhiteSpaces { get; set; }

        /// <summary>
        /// Gets or sets the user group configured in VingCard Dashboard (VISIONLINE).
        /// </summary>
        public string UserGroup { get; set; }

        /// <summary>
        /// Gets or sets the user type configured in VingCard Dashboard (VISIONLINE).
        /// </summary>
        public string UserType { get; set; }

        /// <summary>
        /// Gets or sets the workstation identifier.
        /// </summary>
        public string WorkstationId { get; set; }
    }
}
