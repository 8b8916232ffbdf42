/*
 * Interprets a reply from the encoder by keeping the raw bytes as ASCII text, extracting a
 * one-character status code and mapping that code to a user-facing message. Only the code "0"
 * means success. A reply with no code, or with a code missing from the table, reports an unknown
 * status.
 */
using System.Collections.Generic;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision
{
    public sealed class VisionResponse
    {
        /// <summary>
        /// The messages are fetched once, when the type is initialised. The letter codes R, D, O, T
        /// and U match the check-in record field letters and map to errors about those fields.
        /// </summary>
        private static readonly Dictionary<string, string> StatusMessages = new Dictionary<string, string>
        {
            { "0", KeyCutterMessages.KeyCreatedSuccessMessage.Get() },
            { "1", KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("General Error.") },
            { "2", KeyCutterMessages.EncoderDoesNotExistErrorMessage.Get() },
            { "3", KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Illegal Command Code.") },
            { "4", KeyCutterMessages.SpaceBusyErrorMessage.Get() },
            { "5", KeyCutterMessages.DeviceBusyErrorMessage.Get() },
            { "6", KeyCutterMessages.MaxCardsMadeErrorMessage.Get() },
            { "7", KeyCutterMessages.CodeSentIsInUseErrorMessage.Get() },
            { "8", KeyCutterMessages.TimeoutErrorMessage.Get() },
            { "9", KeyCutterMessages.SpaceEmptyErrorMessage.Get() },
            { "R", KeyCutterMessages.SpaceDoesNotExistInLockSoftwareErrorMessage.Get() },
            { "D", KeyCutterMessages.CheckInTimeErrorErrorMessage.Get() },
            { "O", KeyCutterMessages.CheckOutTimeErrorErrorMessage.Get() },
            { "T", KeyCutterMessages.VisionUserTypeJsonIncorrectErrorMessage.Get() },
            { "U", KeyCutterMessages.VisionUserGroupJsonIncorrectErrorMessage.Get() },
            { "J", KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Error with J field.") },
            { "S", KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Error with S field.") },
            { "V", KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Error with V field.") },
        };

        public VisionResponse(byte[] bytes)
        {
            this.RawResponse = ASCIIEncoding.ASCII.GetString(bytes);
            this.ResponseCode = ParseResponse(bytes);
        }

        public string RawResponse { get; }

        public string ResponseCode { get; }

        public bool IsEmpty => this.ResponseCode.IsEmptyOrWhitespace();

        /// <summary>
        /// Success requires the code to be exactly "0".
        /// </summary>
        public bool IsSuccessful => !this.IsEmpty && this.ResponseCode.SafeEquals("0");

        /// <summary>
        /// A null code, or one not in the table, yields "Unknown status".
        /// </summary>
        public string Response => this.ResponseCode != null && StatusMessages.TryGetValue(this.ResponseCode, out var response)
            ? response
            : "Unknown status";

        private string ParseResponse(byte[] bytes)
        {
            // The code is the third byte after the first 0x02 byte, so the bytes 02 20 20 30 give
            // "0". A separator with fewer than three bytes after it is skipped, as is any later
            // one, which leaves the result null.
            var fieldSeparator = 0x02;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == fieldSeparator && i + 3 < bytes.Length)
                {
                    return ASCIIEncoding.ASCII.GetString(new byte[] { bytes[i + 3] });
                }
            }

            // Without a usable separator there is no code, so Response reports an unknown status.
            return null;
        }
    }
}
