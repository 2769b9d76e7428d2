/*
 * Hands out a new SerializedActionQueue, backed by an ActionBlock, on each Create call.
 */
using Quabelix.Threading.Tasks;

namespace Quabelix.Util
{
    public class DefaultSerializedActionQueueFactory : ISerializedActionQueueFactory
    {
        public ISerializedActionQueue Create() => new SerializedActionQueue();
    }
}
