using System;

namespace Quabelix.Util.Mem
{
    public interface INativeMemoryPool : IDisposable
    {
        INativeMemoryPoolObject Rent(int size);

        /// <summary>
        /// Identical to Rent(size) and copies data (of size bytes) from source pointer to pool object pointer
        /// </summary>
        INativeMemoryPoolObject RentWithData(IntPtr source, int size);

        void Return(INativeMemoryPoolObject memoryPoolObject);
    }
}
