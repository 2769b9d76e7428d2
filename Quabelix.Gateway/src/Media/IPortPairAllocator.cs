/*
 * Allocates port pairs, each identified by its base port, and frees them by that base.
 */
namespace Quabelix.Gateway.Media
{
    public interface IPortPairAllocator
    {
        ushort AllocatePortPair();

        void FreePortPair(ushort portPairBase);
    }
}
