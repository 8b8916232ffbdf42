/*
 * The shape of a socket message: the common result fields plus an untyped Events array, filled by
 * SocketApiClient.ParseWsResult.
 */
namespace Calmezo.Connector.ServerApi.V1.Result
{
    public class WsResult : ResultBase
    {
        public object[] Events { get; set; }
    }
}
