/*
 * Two-value choice between issuing a new key and a duplicate.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules
{
    public enum CalmezoKeyMode
    {
        New,
        Duplicate
    }
}
