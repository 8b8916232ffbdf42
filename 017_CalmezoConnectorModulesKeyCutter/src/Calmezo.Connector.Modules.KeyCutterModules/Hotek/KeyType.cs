/*
 * Key command kinds, each valued as the ASCII code of a single-letter command.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.Hotek
{
    public enum KeyType
    {
        CheckOut = 0x42,
        CheckInAndDeletePreviousKeys = 0x49,
        CheckInWithKeyDuplicity = 0x47
    }

}
