/*
 * The key type codes CN and CC for this protocol.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.IndustryStandardProtocol
{
    public enum KeyType
    {
        CN,
        CC
    }
}
