/*
 * Builds the fixed-size 583-byte check-in request that asks an encoder to make key cards. The
 * common header comes first, followed by a one-byte mode. Next comes a block of records, each
 * prefixed by the record separator and a field letter. A trailer holding the encoder address sits
 * at a fixed offset 512 bytes past the mode byte. The stream is pre-sized, so any gap between the
 * records and the trailer stays zero-filled.
 */
using System;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision.Messages
{
    public class CheckInMessage : VisionMessage
    {
        private static readonly string DateTimeFormat = "yyyyMMddHHmm";

        private static readonly int EncodeRemotely = 4;
        private static readonly byte CardCopyField = 0x43; // 'C'
        private static readonly byte RoomNameField = 0x52; // 'R'
        private static readonly byte UserTypeField = 0x54; // 'T'
        private static readonly byte LastNameField = 0x4E; // 'N'
        private static readonly byte FirstNameField = 0x46; // 'F'
        private static readonly byte UserGroupField = 0x55; // 'U'
        private static readonly byte CheckInTimeField = 0x44; // 'D'
        private static readonly byte CheckOutTimeField = 0x4F; // 'O'

        private static readonly byte CheckOutOldCheckInNew = 0x49; // 'I'
        private static readonly byte CheckInWithDuplicate = 0x41; // 'A'

        public CheckInMessage(
            KeyType keyType,
            string encoderAddress,
            string firstName,
            string lastName,
            string userGroup,
            string roomNumber,
            string userType,
            int cardCount,
            DateTime arrival,
            DateTime departure)
        {
            this.KeyType = keyType;
            EncoderAddress = encoderAddress;
            FirstName = firstName;
            LastName = lastName;
            UserGroup = userGroup;
            RoomNumber = roomNumber;
            UserType = userType;
            CardCount = cardCount;
            Arrival = arrival;
            Departure = departure;
        }

        public override int MessageSize => 583;
        
        public KeyType KeyType { get; }
        
        public string EncoderAddress { get; }
        
        public string FirstName { get; }
        
        public string LastName { get; }
        
        public string UserGroup { get; }
        
        public string RoomNumber { get; }

        public string UserType { get; }

        public int CardCount { get; }

        public DateTime Arrival { get; }

        public DateTime Departure { get; }

        public override System.IO.MemoryStream GetValue()
        {
            var message = CreateHeader(EncodeRemotely, this.MessageSize);
            // A KeyType of Duplicate writes CheckInWithDuplicate, and every other value, including
            // New, writes CheckOutOldCheckInNew.
            message.Write(this.KeyType.SafeEquals(KeyType.Duplicate).Match(t => CheckInWithDuplicate, f => CheckOutOldCheckInNew));

            // Remembered so that the trailer lands exactly 512 bytes after the mode byte, however
            // long the records are. The records and their terminator must fit in those 512 bytes,
            // or the trailer overwrites their end.
            var startPosition = message.Position;
            message.Write(RecordSeparator).Write(RoomNameField).Write(RoomNumber);
            message.Write(RecordSeparator).Write(UserTypeField).Write(UserType);
            // The first-name record is left out entirely when the first name is not defined, while
            // every other record is always written.
            FirstName.IfDefined(n => message.Write(RecordSeparator).Write(FirstNameField).Write(n));
            message.Write(RecordSeparator).Write(LastNameField).Write(LastName);
            message.Write(RecordSeparator).Write(UserGroupField).Write(UserGroup);
            // The yyyyMMddHHmm format gives twelve digits, so a time of 14:30 ends in 1430, and no
            // time zone conversion happens here.
            message.Write(RecordSeparator).Write(CheckInTimeField).Write(Arrival.ToString(DateTimeFormat));
            message.Write(RecordSeparator).Write(CheckOutTimeField).Write(Departure.ToString(DateTimeFormat));
            // A card count of 2 is written as the text 2.
            message.Write(RecordSeparator).Write(CardCopyField).Write(CardCount.ToString());
            message.Write(0);

            message.Position = startPosition + 512;
            message
                .Write(EncoderAddress)
                .Write(0)
                .Write("00")
                .Write(0)
                .Write(0);

            // This leaves the position at the end of the 583 bytes, so a caller reading the stream
            // must rewind first, whereas ToArray, as GetStringValue uses it, ignores the position.
            message.Position = MessageSize;
            return message;
        }
    }
}
