/*
 * Abstract base for mobile-key messages that adds nothing to IndustryStandardMessage; its
 * constructor forwards every argument unchanged, with dateFormat defaulting to null.
 */
using System;
using NodaTime;

namespace Calmezo.Connector.Modules.KeyCutterModules.IndustryStandardProtocol
{
	public abstract class MobileKeyMessage : IndustryStandardMessage
	{
		public MobileKeyMessage(KeyType keyType, DateTime checkinTime, DateTime checkoutTime, string encoderAddress, string roomNumber,
			int quantity, string telephone, string email, string dateFormat = null) :
			base(keyType, checkinTime, checkoutTime, encoderAddress, roomNumber, quantity, telephone, email, dateFormat)
		{
		}
	}
}
