namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    /// <summary>
    /// Field tags are ASCII letters, apart from '2'. Records are delimited by '|'.
    /// </summary>
    public enum MessageFields
    {
        Delimeter = 0x7C, //'|'
        Text = 0x54, //'T'
        Room = 0x52, //'R'
        AccessList = 0x41, //'A'
        CheckInTime = 0x44, //'D'
        CheckOutTime = 0x4F, //'O'
        GuestName = 0x4E, //'N'
        GuestId = 0x47, //'G'
        NumberOfCards = 0x43, //'C'
        ExtraSectorData = 0x32, //'2'
        Params = 0x50, //'P'
        RepresentingInfo = 0x4D, //'M'
        GuestEmail = 0x45 //'E'
    }
}
