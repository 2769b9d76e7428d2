/*
 * Creates a media call from the caller's and callee's endpoint configs plus a call-wide media
 * config. The router supplies TCallAnswer as the type of that config.
 */
namespace Quabelix.Calling
{
    public interface IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TMediaCallConfig>
    {
        IMediaCall<TMediaEndpoint> CreateMediaCall(
            TMediaEndpointConfig callerMediaEndpointConfig,
            TMediaEndpointConfig calleeMediaEndpointConfig,
            TMediaCallConfig mediaCallConfig);
    }
}
