/*
 * Creates pools with byte elements, so block capacity in bytes equals the rounded request.
 */
namespace Quabelix.Util.Mem
{
    public class NativeMemoryPoolFactory : INativeMemoryPoolFactory
    {
        public INativeMemoryPool Create() => new NativeMemoryPool<byte>();
    }
}
