using System;

namespace Quabelix.McuApi
{
    public sealed class ResolveEventArgs : EventArgs
    {
        /// <summary>
        /// Arguments for the Resolve event; handlers return a task whose value says whether the
        /// lookup succeeded.
        /// </summary>
        public ResolveEventArgs(string tenantId, string vtcShortKey)
        {
            TenantId = tenantId;
            VtcShortKey = vtcShortKey;
        }

        public string TenantId { get; }
        public string VtcShortKey { get; }
    }
}
