/*
 * Decodes one framed reply from the Hotek lock software. The bytes between a leading STX and the
 * first ETX are read as ISO-8859-1 text and trimmed, then split on '|' into a code piece and a
 * message piece. The code is mapped through StatusMessages to a readable message. All parsing runs
 * in the constructor, so a malformed frame throws ArgumentException there and every property is
 * set once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// Response received from Hotek Locks.
    /// </summary>
    public class HotekResponse
    {
        /// <summary>
        /// Returns the status codes according to the Hotek version 2 proxy-protocol.
        /// </summary>
        public readonly Dictionary<string, Func<string, string>> StatusMessages
            = new Dictionary<string, Func<string, string>>
            {
                {"0", (string _) => KeyCutterMessages.KeyCreatedSuccessMessage.Get()},
                {"1", error => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get(error)},
                {"2", (string _) => KeyCutterMessages.EncoderDoesNotExistErrorMessage.Get()},
                {"3", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Invalid command code sent from PMS.")},
                {"4", (string _) => KeyCutterMessages.SpaceBusyErrorMessage.Get()},
                {"5", (string _) => KeyCutterMessages.DeviceBusyErrorMessage.Get()},
                {"6", (string _) => KeyCutterMessages.SpaceDoesNotExistInLockSoftwareErrorMessage.Get()},
                {"7", (string _) => KeyCutterMessages.CodeSentIsInUseErrorMessage.Get()},
                {"8", (string _) => KeyCutterMessages.LockSoftwareCannotCommunicateToEncoderErrorMessage.Get()},
                {"10", (string _) => KeyCutterMessages.DateInvalidErrorMessage.Get()},
                {"11", (string _) => KeyCutterMessages.HotekClientNotConnectedErrorMessage.Get()},
                {"12", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Wrong communication from the client end.")},
                {"13", (string _) => KeyCutterMessages.TimeoutErrorMessage.Get()},
                {"14", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Database Query Failed.")},
                {"15", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Database Update Failed.")},
                {"16", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Database other error.")},
                {"17", (string _) => KeyCutterMessages.BadCardErrorMessage.Get()},
                {"18", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("It’s Blank card.")},
                {"21", (string _) => KeyCutterMessages.HotekFailedToSendEmailErrorMessage.Get()},
                {"999", (string _) => KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Unknown error.")}
            };

        /// <summary>
        /// Creates a new instance of the <see cref="HotekResponse"/> class.
        /// </summary>
        /// <param name="data">The raw response data received from Hotek.</param>
        public HotekResponse(byte[] data)
        {
            this.ParseResponse(data);
        }

        /// <summary>
        /// The human readable response message received from the hotek lock software.
        /// </summary>
        public string StandardResponseMessage { get; private set; }

        /// <summary>
        /// The original response message sent from Hotek.
        /// </summary>
        public string HotekResponseMessage { get; private set; }

        /// <summary>
        /// The original response code sent from Hotek.
        /// </summary>
        public string HotekResponseCode { get; private set; }

        /// <summary>
        /// The original response received from Hotek.
        /// </summary>
        public string OriginalResponse { get; private set; }

        /// <summary>
        /// Is true when the message was successfully delivered to Hotek.
        /// </summary>
        public bool IsSuccessful { get; private set; }

        private void ParseResponse(byte[] data)
        {
            this.OriginalResponse = this.Parse(data);

            var splitResponse = this.OriginalResponse.Split('|');
            // The code is the first piece with its first four characters dropped; for example, a
            // first piece "XXXX13" gives the code "13".
            this.HotekResponseCode = splitResponse[0].IfDefined(c => c.SafeSubstring(4, c.Length));
            // A reply with no '|' leaves the message null, and any pieces after the second are
            // ignored.
            this.HotekResponseMessage = (splitResponse.Length > 1).Match(
                _ => splitResponse[1].IfDefined(r => r.SafeSubstring(1, r.Length)),
                _ => null);

            this.StandardResponseMessage = this.GetStandardResponse(this.HotekResponseCode, this.HotekResponseMessage);

            // A code of "0" or a blank code counts as success; the fallback delegate also makes
            // the result true when the code is not defined.
            this.IsSuccessful = this.HotekResponseCode.IfDefined(c => c.SafeEquals("0") || c.IsEmptyOrWhitespace(), () => true);
        }

        private string GetStandardResponse(string code, string message)
        {
            // Codes are matched as exact strings, so "00" or an unlisted code such as "9" gets the
            // unknown-code text. Only code "1" passes the Hotek message through; every other table
            // entry ignores it.
            var func = this.StatusMessages.TryGetValue(code, out var getter)
                ? getter
                : _ => $"Unknown Hotek response code: `{code}`.";

            return func(message);
        }

        private string Parse(byte[] data)
        {
            var pos = 0;
            // Null or empty input reports the same missing-STX error as a wrong first byte.
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException(@"No STX in message");
            }

            var currentData = data[pos++];
            if (((char)currentData).SafeNotEquals((char)ControlCharacters.STX))
            {
                throw new ArgumentException(@"No STX in message");
            }

            // The buffer is as long as the whole frame, which always leaves room. Index pos-1
            // stores the byte at pos, so the first byte after STX lands at index 0.
            var encodedData = new byte[data.Length];
            while (true)
            {
                // Running past the end of the data without meeting an ETX byte is a malformed
                // frame.
                if (pos >= data.Length)
                {
                    throw new ArgumentException(@"No ETX in message");
                }

                var exitCharacter = (char)data[pos];
                if (exitCharacter.SafeEquals((char)ControlCharacters.ETX))
                {
                    break;
                }

                // Bytes are copied unchanged; anything after the first ETX is never read.
                encodedData[pos - 1] = data[pos];
                pos++;
            }

            var encoding = Encoding.GetEncoding("ISO-8859-1");
            // When the loop stops, pos points at the ETX, so pos-1 payload bytes are decoded: for
            // STX 'A' 'B' ETX, pos is 3 and "AB" results.
            var result = encoding.GetString(encodedData, 0, pos - 1);

            // Trimming removes padding whitespace around the payload before it is split.
            return result.IfDefined(r => r.Trim());
        }
    }
}
