/*
 * Byte values used to frame Onity messages and to parse replies.
 */
namespace Calmezo.Connector.Modules.KeyCutterOnityModule
{
    public enum ControlCharacter
    {
        STX = 2,
        ETX = 3,
        ACK = 6,
        NAK = 15,
        ENQ = 5,
        LRC = 13,
        SEP = 179,
    }
}
