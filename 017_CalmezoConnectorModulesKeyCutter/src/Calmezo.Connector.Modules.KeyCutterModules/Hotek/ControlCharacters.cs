/*
 * Start-of-text and end-of-text framing bytes, valued as their ASCII codes.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    public enum ControlCharacters
    {
        STX = 0x02,
        ETX = 0x03
    }
}
