/*
 * Four severity levels with values 0 to 3, from Information lowest to Fatal highest.
 */
namespace Calmezo.Connector
{
    public enum ExceptionSeverity
    {
        Information,
        Warning,
        Error,
        Fatal
    }
}
