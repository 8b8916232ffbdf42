/*
 * Builds the byte frame for one Onity key-cutting request. The constructor captures the quantity,
 * encoder address, room number and a checkout time formatted as eight digits. GetValue puts these
 * fields between STX and ETX with SEP separators, appends the LRC character and encodes the result
 * for the socket.
 */
using System;
using System.Linq;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.Onity
{
    public sealed class OnityMessage
    {
        /// <summary>
        /// Casting to char makes string interpolation insert the raw control character, not the
        /// enum name.
        /// </summary>
        private const char STX = (char)ControlCharacter.STX;
        private const char ETX = (char)ControlCharacter.ETX;
        private const char LRC = (char)ControlCharacter.LRC;
        private const char SEP = (char)ControlCharacter.SEP;

        public string EncoderAddress { get; }
        public string RoomNumber { get; }
        public string CheckoutTime { get; }
        public DateTime Timestamp { get; }
        public int Quantity { get; }

        public OnityMessage(DateTime checkoutTime, string encoderAddress, string roomNumber, int quantity)
        {
            // Records the local creation time. It is not part of the bytes GetValue produces.
            this.Timestamp = DateTime.Now;
            // The format is hour, day, month and two-digit year, so minutes are not sent.
            this.CheckoutTime = checkoutTime.ToString("HHddMMyy");
            this.EncoderAddress = encoderAddress;
            this.RoomNumber = roomNumber;
            this.Quantity = quantity;
        }

        public byte[] GetValue()
        {
            // The field order and the single-space placeholders fix the position of each value
            // within the frame.
            string message =
                $"{STX}{SEP}CN{Quantity}{SEP}{EncoderAddress}{SEP}E{SEP}{RoomNumber}{SEP} {SEP} {SEP} {SEP} {SEP} {SEP} {SEP}{CheckoutTime}{SEP} {SEP} {SEP} {SEP}{ETX}{LRC}";

            byte[] bytes = Encoding.UTF8.GetBytes(message);
            // UTF-8 writes SEP (179) as the pair 194, 179. Dropping every 194 byte leaves the
            // single byte 179.
            return bytes.Where(b => b != 194).ToArray();
        }
    }
}
