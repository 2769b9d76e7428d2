/*
 * Node health probe: says whether an incoming call can be accepted, sets the node status to
 * Active, WaitingForTermination or Terminating, and returns instance properties.
 */
namespace Quabelix.Gateway.Signalling.HealthProbe
{
    public interface IHealthProbeService
    {
        bool CanHandleIncomingCall();

        void ChangeNodeStatus(NodeStatusType statusType);

        InstanceParametersModel GetInstanceProperties();
    }

    public enum NodeStatusType
    {
        Active = 0,
        WaitingForTermination = 1,
        Terminating = 2,
    }
}
