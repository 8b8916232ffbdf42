/*
 * Contract for turning one message string into another formatted string.
 */
namespace Calmezo.Connector.Modules.KeyCutterModules.IndustryStandardProtocol.Formaters
{
    public interface IMessageFormatter
    {
        string Format(string message);
    }
}
