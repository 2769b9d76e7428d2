/*
 * Extends the call contract with an Inactive event, an acknowledgement, and delivery of event
 * lists.
 */
using System;
using System.Collections.Generic;

namespace Quabelix.McuApi
{
    public interface IInternalMcuCall : IMcuCall
    {
        event EventHandler<EventArgs> Inactive;
        void Ack ();
        void Events (List<object> events);
    }
}
