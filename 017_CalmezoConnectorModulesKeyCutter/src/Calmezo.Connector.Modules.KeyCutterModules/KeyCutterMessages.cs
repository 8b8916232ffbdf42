/*
 * Holds fixed user-facing texts for key cutter outcomes as shared, read-only instances. A caller
 * picks a message and calls Get, optionally passing a detail such as the missing item or an error
 * reason. The texts are plain English sentences, and each is formatted only when Get is called.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules
{
    /// <summary>
    /// A user-facing key cutter message; a detail, where given, follows the text.
    /// </summary>
    public sealed class KeyCutterMessage
    {
        /// <summary>
        /// The text is stored as given, with no null check.
        /// </summary>
        public KeyCutterMessage(string text)
        {
            Text = text;
        }

        public string Text { get; }

        /// <summary>
        /// The detail is joined after a single space. A blank detail returns Text unchanged, and
        /// the detail itself is not trimmed.
        /// </summary>
        public string Get(string detail = null) => detail.IsEmptyOrWhitespace() ? Text : $"{Text} {detail}";
    }

    /// <summary>
    /// The user-facing messages of the key cutter plugins.
    /// </summary>
    public static class KeyCutterMessages
    {
        /// <summary>
        /// Being static readonly, each message is one shared instance created when the class is
        /// first used. The fields cannot be reassigned, and KeyCutterMessage exposes no setter, so
        /// the texts cannot change at run time.
        /// </summary>
        public static readonly KeyCutterMessage KeyCreatedSuccessMessage = new KeyCutterMessage("Key created.");
        public static readonly KeyCutterMessage CannotReachLockSoftwareErrorMessage = new KeyCutterMessage("Cannot reach the lock software.");
        public static readonly KeyCutterMessage OperationCancelledErrorMessage = new KeyCutterMessage("The operation was cancelled.");
        public static readonly KeyCutterMessage LockSoftwareProblemErrorMessage = new KeyCutterMessage("The lock software reported a problem.");
        public static readonly KeyCutterMessage EncoderDoesNotExistErrorMessage = new KeyCutterMessage("The encoder does not exist in the lock software.");
        public static readonly KeyCutterMessage SpaceBusyErrorMessage = new KeyCutterMessage("The space is busy.");
        public static readonly KeyCutterMessage DeviceBusyErrorMessage = new KeyCutterMessage("The encoder is busy.");
        public static readonly KeyCutterMessage MaxCardsMadeErrorMessage = new KeyCutterMessage("The maximum number of keys has been made.");
        public static readonly KeyCutterMessage CodeSentIsInUseErrorMessage = new KeyCutterMessage("The code sent is already in use.");
        public static readonly KeyCutterMessage TimeoutErrorMessage = new KeyCutterMessage("The lock software did not answer in time.");
        public static readonly KeyCutterMessage SpaceEmptyErrorMessage = new KeyCutterMessage("The space is empty.");
        public static readonly KeyCutterMessage SpaceDoesNotExistInLockSoftwareErrorMessage = new KeyCutterMessage("The space does not exist in the lock software.");
        public static readonly KeyCutterMessage CheckInTimeErrorErrorMessage = new KeyCutterMessage("The check-in time is invalid.");
        public static readonly KeyCutterMessage CheckOutTimeErrorErrorMessage = new KeyCutterMessage("The check-out time is invalid.");
        public static readonly KeyCutterMessage VisionUserTypeJsonIncorrectErrorMessage = new KeyCutterMessage("The Vision user type is incorrect.");
        public static readonly KeyCutterMessage VisionUserGroupJsonIncorrectErrorMessage = new KeyCutterMessage("The Vision user group is incorrect.");
        /// <summary>
        /// This is the only text that ends in a colon. For example, Get("room number") gives
        /// "Missing information: room number".
        /// </summary>
        public static readonly KeyCutterMessage MissingInformationErrorMessage = new KeyCutterMessage("Missing information:");
        public static readonly KeyCutterMessage LockSoftwareCannotCommunicateToEncoderErrorMessage = new KeyCutterMessage("The lock software cannot communicate with the encoder.");
        public static readonly KeyCutterMessage DateInvalidErrorMessage = new KeyCutterMessage("The date is invalid.");
        public static readonly KeyCutterMessage HotekClientNotConnectedErrorMessage = new KeyCutterMessage("The Hotek client is not connected.");
        public static readonly KeyCutterMessage BadCardErrorMessage = new KeyCutterMessage("Bad card.");
        public static readonly KeyCutterMessage HotekFailedToSendEmailErrorMessage = new KeyCutterMessage("Hotek failed to send the mobile key email.");
    }
}
