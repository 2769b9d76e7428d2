/*
 * Handle to one rented native block, exposing its address and requested Size; disposing the handle
 * returns the block to its pool.
 */
using System;

namespace Quabelix.Util.Mem
{
    public interface INativeMemoryPoolObject : IDisposable
    {
        IntPtr MemoryPointer { get; }

        /// <summary>
        /// Requested size.
        /// </summary>
        int Size { get; }
    }
}
