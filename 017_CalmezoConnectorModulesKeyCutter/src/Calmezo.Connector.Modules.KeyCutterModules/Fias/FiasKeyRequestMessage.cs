using System;
using Calmezo.Connector.Modularity.Fias;

namespace Calmezo.Connector.Modules.KeyCutterModules.Fias
{
    /// <summary>
    /// Fias key request message.
    /// </summary>
    public class FiasKeyRequestMessage : FiasMessage
    {
        /// <summary>
        /// Creates a new instance of the <see cref="FiasKeyRequestMessage"/> class.
        /// </summary>
        /// <param name="keyType">The type of the key</param>
        /// <param name="quantity">Number of requested keys.</param>
        /// <param name="keyCoder">Key coder.</param>
        /// <param name="roomNumber">Room number.</param>
        /// <param name="guestName">Guest name.</param>
        /// <param name="reservationNumber">Reservation number.</param>
        /// <param name="workstationId">Workstation identifier.</param>
        /// <param name="keyOptions">Key options.</param>
        /// <param name="departure">Departure date.</param>
        /// <param name="arrival">Arrival date.</param>
        public FiasKeyRequestMessage(
            KeyType keyType,
            int quantity,
            string keyCoder,
            string roomNumber,
            string guestName,
            string reservationNumber,
            string workstationId,
            KeyOption keyOptions,
            DateTime departure,
            DateTime arrival)
        {
            this.KeyType = keyType;
            this.Quantity = quantity;
            this.KeyCoder = keyCoder;
            this.RoomNumber = roomNumber;
            this.GuestName = guestName;
            this.ReservationNumber = reservationNumber;
            this.WorkstationId = workstationId;
            this.KeyOptions = keyOptions;
            this.Departure = departure;
            this.Arrival = arrival;
        }

        /// <summary>
        /// The type of the key.
        /// </summary>
        public KeyType KeyType { get; }

        /// <summary>
        /// Number of requested keys.
        /// </summary>
        public int Quantity { get; }

        /// <summary>
        /// Key coder.
        /// </summary>
        public string KeyCoder { get; }

        /// <summary>
        /// Room number.
        /// </summary>
        public string RoomNumber { get; }

        /// <summary>
        /// Guest name.
        /// </summary>
        public string GuestName { get; }

        /// <summary>
        /// Reservation number.
        /// </summary>
        public string ReservationNumber { get; }

        /// <summary>
        /// Workstation identifier.
        /// </summary>
        public string WorkstationId { get; }

        /// <summary>
        /// Key options.
        /// </summary>
        public KeyOption KeyOptions { get; }

        /// <summary>
        /// Departure date.
        /// </summary>
        public DateTime Departure { get; }

        /// <summary>
        /// Arrival date.
        /// </summary>
        public DateTime Arrival { get; }

        /// <inheritdoc />
        /// <remarks>
        /// Key request is coded as: STX KR|K#|G#|KC|KT|RN|WS|GD|DT|GA|DA|TI|GN| ETX CR.
        /// </remarks>
        public override string ToString()
        {
            // Local clock. The DA and TI fields carry the time of formatting, so every call can
            // produce different text.
            var currentTime = DateTime.Now;
            // Each field is its two-letter code followed by its value and "|", framed by STX at
            // the start and ETX plus CR at the end. Example: Quantity 2, KeyType N and room "101"
            // give "K#2|", "KTN|" and "RN101|". A departure at 14:30 gives "DT14:30". Null strings
            // other than ReservationNumber give an empty value; a null ReservationNumber sends the
            // fixed literal instead.
            return string.Format(
                "{0}KR|K#{1}|G#{2}|KC{3}|KT{4}|RN{5}|WS{6}|GD{7}|DT{8}|GA{9}|DA{10}|TI{11}|GN{12}|{13}{14}",
                '\u0002',
                this.Quantity,
                this.ReservationNumber ?? "123456789",
                this.KeyCoder,
                this.KeyType,
                this.RoomNumber,
                this.WorkstationId,
                this.Departure.ToString("yyMMdd"),
                this.Departure.ToString("HH:mm"),
                this.Arrival.ToString("yyMMdd"),
                currentTime.ToString("yyMMdd"),
                currentTime.ToString("HHmmss"),
                this.GuestName,
                '\u0003',
                '\r');
        }
    }
}
