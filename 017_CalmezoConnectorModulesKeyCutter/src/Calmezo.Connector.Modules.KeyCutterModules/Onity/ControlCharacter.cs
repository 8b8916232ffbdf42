/*
 * Named control bytes with the same values as the other protocol's set.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.Onity
{
    public enum ControlCharacter
    {
        STX = 0x02,
        ETX = 0x03,
        ACK = 0x06,
        NAK = 0x0F,
        ENQ = 0x05,
        LRC = 0x0D,
        SEP = 0xB3,
    }
}
