/*
 * Contract for returning a byte snapshot of native memory; NativeMemoryPool implements it.
 */
namespace Quabelix.Util.Mem
{
    public interface INativeMemoryDiagnostic
    {
        byte[] GetMemoryDump();
    }
}
