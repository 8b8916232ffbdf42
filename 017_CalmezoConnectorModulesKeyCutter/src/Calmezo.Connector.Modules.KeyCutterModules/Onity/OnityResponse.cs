/*
 * Pulls the status code out of an Onity reply and interprets it. The code is the text between the
 * first and second SEP bytes, read until ETX or a zero byte. IsEmpty and IsSuccessful drive
 * Connection's read loop, and Response maps the code to readable text for error messages.
 */
using System.Collections.Generic;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.Onity
{
    public sealed class OnityResponse
    {
        /// <summary>
        /// A public instance field, so each response builds its own lookup table.
        /// </summary>
        public readonly Dictionary<string, string> StatusMessages = new Dictionary<string, string>
        {
            { "CN", "Success" },
            { "CN1", "Success" },
            { "ES", "Syntax error" },
            { "NC", "No communication" },
            { "NF", "No files" },
            { "OV", "Overflow" },
            { "EP", "Error in magnetic track" },
            { "EF", "Magnetic format error" },
            { "EN", "Level error" },
            { "ET", "Stuck card" },
            { "TD", "Unknown card" },
            { "ED", "Timeout error" },
            { "EA", "Requested copy corresponds to a room checked-out" },
            { "OS", "Room out of service" },
            { "EO", "Requested room" },
            { "EE", "Task cancelled" }
        };

        public OnityResponse(byte[] bytes)
        {
            this.ResponseCode = ParseResponse(bytes);
        }

        public string ResponseCode { get; }

        public bool IsEmpty => this.ResponseCode.IsEmptyOrWhitespace();

        /// <summary>
        /// The match is a substring test, so "CN", "CN1" and any other code containing CN count as
        /// success.
        /// </summary>
        public bool IsSuccessful => !IsEmpty && this.ResponseCode.Contains("CN");

        /// <summary>
        /// The lookup is exact, so a successful code missing from the table, such as CN2, still
        /// reads "Unknown status".
        /// </summary>
        public string Response => this.StatusMessages.TryGetValue(this.ResponseCode, out string message) ? message : "Unknown status";

        private string ParseResponse(byte[] bytes)
        {
            // Starting at 1 means the first SEP raises the count to 2, and bytes are collected
            // only until the next SEP. For example, STX SEP C N 1 SEP … ETX yields "CN1".
            int separatorCount = 1;
            int ETX = (int)ControlCharacter.ETX;
            int SEP = (int)ControlCharacter.SEP;

            string response = string.Empty;

            foreach (byte b in bytes)
            {
                // A zero byte ends parsing so the unused tail of the receive buffer is ignored.
                if (b == ETX || b == 0)
                {
                    break;
                }

                if (b == SEP)
                {
                    separatorCount++;
                }
                else if (separatorCount.Equals(2))
                {
                    // Each byte is decoded as ASCII on its own, so a byte above 127 becomes '?'.
                    response += Encoding.ASCII.GetString(new[] { b });
                }
            }

            return response;
        }
    }
}
