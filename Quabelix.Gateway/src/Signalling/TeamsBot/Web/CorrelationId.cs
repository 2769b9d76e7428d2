using System;
using System.Runtime.Remoting.Messaging;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
    class CorrelationId : ICorrelationId
    {
        public string LogicalDataName => logicalDataName.Value;

        public string SetCurrentId(string value)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Reusing an existing holder mutates the object shared with every logical context that
            // copied it, so later reads in those contexts also see the new ID.
            if (CallContext.LogicalGetData(LogicalDataName) is Holder holder)
            {
                try
                {
                    holder.Id = value;
                }
                catch (AppDomainUnloadedException)
                {
                    // A holder from an unloaded AppDomain can no longer be reached, so a fresh one
                    // replaces it.
                    CallContext.LogicalSetData(LogicalDataName, new Holder { Id = value });
                }
            }
            else
            {
                CallContext.LogicalSetData(LogicalDataName, new Holder { Id = value });
            }

            return value;
        }

        public string GetCurrentId()
        {
            if (CallContext.LogicalGetData(LogicalDataName) is Holder holder)
            {
                try
                {
                    return holder.Id;
                }
                catch (AppDomainUnloadedException)
                {
                    // The slot is freed so later reads return null instead of hitting the unloaded
                    // holder again.
                    CallContext.FreeNamedDataSlot(LogicalDataName);
                    return null;
                }
            }

            return null;
        }

        private readonly Lazy<string> logicalDataName = new Lazy<string>(() => typeof(CorrelationId).FullName);

        /// <summary>
        /// Deriving from MarshalByRefObject lets the holder be reached by reference across
        /// AppDomain boundaries.
        /// </summary>
        class Holder : MarshalByRefObject
        {
            public string Id { get; set; }
        }
    }
}
