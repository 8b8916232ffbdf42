/*
 * The result of commands/update, carrying only the common status fields.
 */
namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class UpdateCommandResult : ResultBase
    {
    }
}
