/*
 * Extends the MCU call leg with an Inactive event.
 */
using System;

namespace Quabelix.Gateway.Signalling.Mcu
{
    public interface IInternalMcuCallLeg : IMcuCallLeg
    {
        event EventHandler<EventArgs> Inactive;
    }
}
