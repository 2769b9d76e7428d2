/*
 * Contract for creating a new native memory pool on each call.
 */
namespace Quabelix.Util.Mem
{
    public interface INativeMemoryPoolFactory
    {
        INativeMemoryPool Create();
    }
}
