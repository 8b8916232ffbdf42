/*
 * Three outcomes: authorization denied, authorization granted, or proceeding despite errors.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.Fias
{
    public enum KeyOption
    {
        AuthorizationDenied,
        AuthorizationGranted,
        DespiteErrors,
    }
}
