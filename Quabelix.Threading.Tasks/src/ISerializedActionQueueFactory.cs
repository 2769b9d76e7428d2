/*
 * Declares a factory that produces ISerializedActionQueue instances.
 */
namespace Quabelix.Threading.Tasks
{
    public interface ISerializedActionQueueFactory
    {
        ISerializedActionQueue Create();
    }
}
