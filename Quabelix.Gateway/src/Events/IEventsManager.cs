/*
 * Declares asynchronous call lifecycle notifications: start and heartbeat carry both addresses and
 * a start time, while stop needs only the call id.
 */
using System.Threading.Tasks;

namespace Quabelix.Events
{
    public interface IEventsManager
    {
        Task SendStartCallEventAsync(string callId, string sourceAddress, string targetAddress, double startTime);

        Task SendCallHeartBeatEventAsync(string callId, string sourceAddress, string targetAddress, double startTime);

        Task SendStopCallEventAsync(string callId);
    }
}
