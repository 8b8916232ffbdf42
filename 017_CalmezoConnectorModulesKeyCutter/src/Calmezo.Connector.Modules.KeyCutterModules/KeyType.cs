/*
 * The choice between a new key and a duplicate, which the check-in message turns into its mode
 * byte.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules
{
    public enum KeyType
    {
        New,
        Duplicate
    }
}
