using Newtonsoft.Json;

namespace Calmezo.Connector.Modules.KeyCutterModules.Testing
{
    /// <summary>
    /// Settings for making Send Access Token To Key Cutter fail with a chosen message.
    /// </summary>
    public sealed class KeyCutterTestingData
    {
        /// <summary>
        /// Flag which determines whether error should occurred at Send Access Token To Key Cutter.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Error message which should be thrown inside Send Access Token To Key Cutter.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

}
