using System;

namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// A Hotek message sent to create a new mobile key in the Hotek Atlas system and send it to the specified guest's email.
    /// </summary>
    public sealed class MobileKeyMessage : HotekMessage
    {
        /// <summary>
        /// Creates a new instance of the <see cref="MobileKeyMessage"/> class.
        /// </summary>
        /// <param name="sourceAddress">Source address from the Hotek Atlas MK settings. Typically <c>"01"</c>.</param>
        /// <param name="keyType">The key type for this message.</param>
        /// <param name="roomNumber">
        /// The new mobile key will open a space of this space name in the Hotek lock system.
        /// </param>
        /// <param name="guestName">Guest name shown in the Hotek Atlas MK settings.</param>
        /// <param name="guestEmail">The email where this mobile key should be sent to.</param>
        /// <param name="checkInTime">The mobile key will be valid from the check in time.</param>
        /// <param name="checkOutTime">The mobile key will be valid until the check out time.</param>
        /// <param name="numberOfCards">The number of mobile keys that should be created.</param>
        /// <param name="commonDoor">Specified common door.</param>
        /// <param name="guestId">Guest Id. <see cref="string.Empty"/> will have the encoder autogenerate one.</param>
        /// <param name="extraSector">Extra sector.</param>
        public MobileKeyMessage(string sourceAddress, KeyType keyType, string roomNumber, string guestName,
            string guestEmail, DateTime checkInTime, DateTime checkOutTime, int numberOfCards, string commonDoor,
            string guestId, string extraSector) : base("96", sourceAddress, keyType, roomNumber, guestName, guestEmail,
            checkInTime, checkOutTime, numberOfCards, commonDoor, guestId, extraSector)
        {
            // The mobile key is delivered to this address, so a null, empty or whitespace email is
            // rejected. The message reads "Missing information: guestEmail". The base constructor
            // runs before this check, so its own failures surface first.
            if (guestEmail.IsEmptyOrWhitespace())
            {
                throw new ConnectorException(KeyCutterMessages.MissingInformationErrorMessage.Get(nameof(guestEmail)));
            }
        }
    }
}
