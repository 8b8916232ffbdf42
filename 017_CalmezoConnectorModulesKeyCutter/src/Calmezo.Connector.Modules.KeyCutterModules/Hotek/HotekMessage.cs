/*
 * Builds one Hotek key request as text and as bytes. The constructor only stores values. ToString
 * lays out the addresses, the key type and the non-blank fields in a fixed order. GetData frames
 * that text with STX and ETX and encodes it as ISO-8859-1, one byte per character, so characters
 * outside Latin-1, for example in a guest name, become '?'. Subclasses choose the concrete values.
 */
using System;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// A message of the Hotek lock system V2 communication protocol:
    /// STX, destination and source address, command code, fields each led by its <see cref="MessageFields"/> code
    /// and closed by a delimiter, ETX.
    /// </summary>
    public abstract class HotekMessage
    {
        /// <summary>
        /// Ten digits: two-digit year, month, day, hour and minute, with seconds dropped.
        /// </summary>
        private const string DateTimeFormat = "yyMMddHHmm";

        protected HotekMessage(string destinationAddress, string sourceAddress, KeyType keyType, string roomNumber,
            string guestName, string guestEmail, DateTime checkInTime, DateTime checkOutTime, int numberOfCards,
            string commonDoor, string guestId, string extraSector)
        {
            DestinationAddress = destinationAddress;
            SourceAddress = sourceAddress;
            KeyType = keyType;
            RoomNumber = roomNumber;
            GuestName = guestName;
            GuestEmail = guestEmail;
            CheckInTime = checkInTime;
            CheckOutTime = checkOutTime;
            NumberOfCards = numberOfCards;
            CommonDoor = commonDoor;
            GuestId = guestId;
            ExtraSector = extraSector;
        }

        public string DestinationAddress { get; }
        public string SourceAddress { get; }
        public KeyType KeyType { get; }
        public string RoomNumber { get; }
        public string GuestName { get; }
        public string GuestEmail { get; }
        public DateTime CheckInTime { get; }
        public DateTime CheckOutTime { get; }
        public int NumberOfCards { get; }
        public string CommonDoor { get; }
        public string GuestId { get; }
        public string ExtraSector { get; }

        /// <summary>
        /// Gets the message framed by STX and ETX, encoded as the lock software reads it.
        /// </summary>
        public byte[] GetData() =>
            Encoding.GetEncoding("ISO-8859-1").GetBytes($"{(char)ControlCharacters.STX}{this}{(char)ControlCharacters.ETX}");

        public override string ToString()
        {
            // The header carries no field codes: both addresses are appended exactly as given,
            // with no padding or separator, and the KeyType value is written as a single
            // character.
            var message = new StringBuilder()
                .Append(DestinationAddress).Append(SourceAddress).Append((char)KeyType)
                .Append((char)MessageFields.Delimeter);

            // The order of these calls is the order on the wire. GuestEmail goes last even though
            // the constructor takes it earlier.
            AppendField(message, MessageFields.Room, RoomNumber);
            AppendField(message, MessageFields.GuestName, GuestName);
            AppendField(message, MessageFields.CheckInTime, CheckInTime.ToString(DateTimeFormat));
            AppendField(message, MessageFields.CheckOutTime, CheckOutTime.ToString(DateTimeFormat));
            // The two times and NumberOfCards always format to non-blank text (0 gives "0"), so
            // these three fields are always written.
            AppendField(message, MessageFields.NumberOfCards, NumberOfCards.ToString());
            AppendField(message, MessageFields.AccessList, CommonDoor);
            AppendField(message, MessageFields.GuestId, GuestId);
            AppendField(message, MessageFields.ExtraSectorData, ExtraSector);
            AppendField(message, MessageFields.GuestEmail, GuestEmail);

            return message.ToString();
        }

        private static void AppendField(StringBuilder message, MessageFields field, string value)
        {
            // A blank value drops the whole field, code and delimiter included, so the receiver
            // sees the field as absent rather than empty.
            if (value.IsEmptyOrWhitespace())
            {
                return;
            }

            // For example, a room value "101" is written as the Room code character, then "101",
            // then the delimiter character.
            message.Append((char)field).Append(value).Append((char)MessageFields.Delimeter);
        }
    }
}
