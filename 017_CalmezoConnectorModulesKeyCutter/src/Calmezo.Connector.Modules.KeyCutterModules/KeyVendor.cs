/*
 * Names a key cutter's vendor; Unknown comes first, so it is the default value.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules
{
    public enum KeyVendor
    {
        Unknown,
        Salto
    }
}
