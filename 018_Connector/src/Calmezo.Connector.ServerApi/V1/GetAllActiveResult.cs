/*
 * The result of the getAllActive call: the common status fields plus the active device commands.
 */
using Calmezo.Connector.ServerApi.V1.Commands;

namespace Calmezo.Connector.ServerApi.V1
{
    public sealed class GetAllActiveResult : ResultBase
    {
        public DeviceCommand[] Commands { get; set; }
    }
}
