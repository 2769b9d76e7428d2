/*
 * Contract for the two integer operations NativeMemoryPool uses to size and bucket its blocks.
 */
namespace Quabelix.Util.Mem
{
    public interface IMath
    {
        int GetNextPowerOfTwo(int value);

        int Log2(int value);
    }
}
