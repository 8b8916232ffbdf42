namespace Calmezo.Connector.Modules.CardReaderModules.Payworks
{
    //
    // Summary:
    //     The credit card types available in Calmezo.
    public enum CalmezoCreditCardTypes
    {
        //
        // Summary:
        //     Visa.
        Visa = 0,
        //
        // Summary:
        //     MasterCard.
        MasterCard = 1,
        //
        // Summary:
        //     Maestro.
        Maestro = 2,
        //
        // Summary:
        //     American Express (Amex).
        Amex = 3,
        //
        // Summary:
        //     Discover.
        Discover = 4,
        //
        // Summary:
        //     Diners Club.
        DinersClub = 5,
        //
        // Summary:
        //     Unknown Credit Card Types.
        Unknown = 6,
    }

    /// <summary>
    /// Unknown is 0, so an unassigned field reads as Unknown, never as Succeeded or Failed. The
    /// explicit numbers keep each value fixed.
    /// </summary>
    public enum PaymentTransactionState
    {
        Unknown = 0,
        Succeeded = 1,
        Failed = 2
    }
}
