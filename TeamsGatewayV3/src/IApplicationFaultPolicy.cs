/*
 * Contract for installing a fault policy and handling fatal exceptions.
 */
using System;

namespace TeamsGatewayV3
{
    public interface IApplicationFaultPolicy
    {
        void Install();
        void HandleFatalException(string message, Exception exception);
    }
}
