/*
 * Three mobile key kinds, one per supported lock system.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules
{
    public enum CalmezoMobileKeyType
    {
        Salto,
        Onity,
        Hotek
    }
}
