/*
 * Event data that holds a Microsoft Graph ResultInfo, set once in the constructor and read-only
 * for handlers afterwards.
 */
using System;
using Microsoft.Graph;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public sealed class GraphCallDisconnectingEventArgs : EventArgs
    {
        public GraphCallDisconnectingEventArgs(ResultInfo resultInfo)
        {
            ResultInfo = resultInfo;
        }

        public ResultInfo ResultInfo { get; }
    }
}
