/*
 * Handle for one pooled unmanaged block. It records the address, requested size, bucket index and
 * byte capacity, and disposing it hands it back to its pool. The pool clones handles on return and
 * clears pointer and size through the public setters.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.Util.Mem
{
    public sealed class NativeMemoryPoolObject : INativeMemoryPoolObject
    {
        private readonly INativeMemoryPool memoryPool;

        public NativeMemoryPoolObject(INativeMemoryPool memoryPool, IntPtr memoryPointer, int size, int bucketId, int capacity)
        {
            this.memoryPool = memoryPool;
            this.MemoryPointer = memoryPointer;
            this.Size = size;
            this.BucketId = bucketId; // Store bucket Id to make the Dispose faster (no need to obtain it).
            this.Capacity = capacity; // Not requested size but a power of two.
        }

        public IntPtr MemoryPointer { get; set; }

        public int Size { get; set; }

        public int BucketId { get; }

        public int Capacity { get; }

        /// <summary>
        /// Copies only Size bytes, the requested length, rather than the full Capacity.
        /// </summary>
        public byte[] Read()
        {
            var buffer = new byte[this.Size];
            Marshal.Copy(this.MemoryPointer, buffer, 0, this.Size);
            return buffer;
        }

        /// <summary>
        /// Disposing frees no memory; it returns the block to its pool for reuse.
        /// </summary>
        public void Dispose() => this.memoryPool.Return(this);

        /// <summary>
        /// The clone shares the same native block rather than copying its contents.
        /// </summary>
        public NativeMemoryPoolObject Clone()
            => new NativeMemoryPoolObject(
                this.memoryPool,
                this.MemoryPointer,
                this.Size,
                this.BucketId,
                this.Capacity);
    }
}
