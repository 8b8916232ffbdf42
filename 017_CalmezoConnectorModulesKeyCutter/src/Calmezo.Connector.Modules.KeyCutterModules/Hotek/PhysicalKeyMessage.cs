using System;

namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// A Hotek message sent to create a new physical key in the Hotek Atlas system.
    /// </summary>
    public sealed class PhysicalKeyMessage : HotekMessage
    {
        /// <summary>
        /// Creates a new instance of the <see cref="PhysicalKeyMessage"/> class.
        /// </summary>
        /// <param name="destinationAddress">The device ID for the encoder generated in the Hotek Atlas MK settings.</param>
        /// <param name="sourceAddress">Source address from the Hotek Atlas MK settings. Typically <c>"01"</c>.</param>
        /// <param name="keyType">The key type for this message.</param>
        /// <param name="roomNumber">
        /// The new physical key will open a space of this space name in the Hotek lock system.
        /// </param>
        /// <param name="guestName">Guest name shown in the Hotek Atlas MK settings.</param>
        /// <param name="checkInTime">The physical key will be valid from the check in time.</param>
        /// <param name="checkOutTime">The physical key will be valid until the check out time.</param>
        /// <param name="numberOfCards">The number of physical keys that should be created.</param>
        /// <param name="commonDoor">Specified common door.</param>
        /// <param name="guestId">Guest id on encoder. <see cref="string.Empty"/> will have the encoder autogenerate one.</param>
        /// <param name="extraSector">Extra sector.</param>
        public PhysicalKeyMessage(string destinationAddress, string sourceAddress, KeyType keyType, string roomNumber,
            string guestName, DateTime checkInTime, DateTime checkOutTime, int numberOfCards, string commonDoor,
            string guestId, string extraSector) : base(destinationAddress, sourceAddress, keyType, roomNumber, guestName,
            null, checkInTime, checkOutTime, numberOfCards, commonDoor, guestId, extraSector)
        {
        }
    }
}
