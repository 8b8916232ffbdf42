/*
 * The key type values N and D used within the Fias namespace.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.Fias
{
    public enum KeyType
    {
        N,
        D
    }
}
