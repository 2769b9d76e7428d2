/*
 * Creates ISerializedActionQueue instances; MiniReactor asks it for one queue when it is
 * constructed.
 */
namespace Quabelix.Util
{
    public interface ISerializedActionQueueFactory
    {
        ISerializedActionQueue Create();
    }
}
