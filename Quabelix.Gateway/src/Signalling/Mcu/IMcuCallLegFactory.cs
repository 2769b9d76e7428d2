/*
 * Creates an internal MCU call leg for an MCU call from remote media data and a correlation
 * context, and releases such legs.
 */
using Quabelix.Calling;
using Quabelix.McuApi;

namespace Quabelix.Gateway.Signalling.Mcu
{
    public interface IMcuCallLegFactory
    {
        IInternalMcuCallLeg Create(
            IMcuCall mcuCall,
            McuApi.Protocol.MediaData remoteMedia,
            CorrelationContext correlationContext);

        void Release(IInternalMcuCallLeg mcuCallLeg);
    }
}
