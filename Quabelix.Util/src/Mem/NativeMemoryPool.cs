/*
 * Pools unmanaged blocks in 32 size-class queues. Rent rounds the request up to a power of two and
 * picks a queue by its bit count. It then reuses a queued block or allocates Marshal.SizeOf<T>()
 * times that many bytes. Return enqueues a fresh clone of the handle and blanks the caller's copy.
 * Meanwhile the storage map, keyed by address, is repointed to the clone. Dispose frees the blocks
 * listed in storage, and GetMemoryDump reads them in address order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quabelix.Util.Mem
{
    public sealed class NativeMemoryPool<T> : INativeMemoryPool, INativeMemoryDiagnostic
        where T : struct
    {
        /// <summary>
        /// One queue per bit count. The highest index Rent can reach is 31, for a 2^30 rounding.
        /// </summary>
        private const int MaxBucketsNumber = 32;
        private readonly ConcurrentQueue<NativeMemoryPoolObject>[] buckets;
        /// <summary>
        /// Maps each allocated block address to the handle that currently represents it, whether
        /// that handle is rented out or waiting in a queue.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, NativeMemoryPoolObject> storage;
        private readonly IMath math;
        private bool disposed;

        public NativeMemoryPool(IMath math)
        {
            this.math = math ?? throw new ArgumentNullException(nameof(math));
            this.storage = new ConcurrentDictionary<IntPtr, NativeMemoryPoolObject>();
            this.buckets = new ConcurrentQueue<NativeMemoryPoolObject>[MaxBucketsNumber];
            for (var i = 0; i < this.buckets.Length; i++)
            {
                this.buckets[i] = new ConcurrentQueue<NativeMemoryPoolObject>();
            }
        }

        public NativeMemoryPool()
            : this(new Math())
        {
        }

        public INativeMemoryPoolObject Rent(int size)
        {
            if (size < 0)
            {
                throw new ArgumentException("Can't create array with the size less than 0.");
            }

            var calculatedSize = this.math.GetNextPowerOfTwo(size);
            // Requests above 2^30 round to a negative number and are rejected here.
            if (calculatedSize < 0)
            {
                throw new ArgumentException($"Value {size} is too big to allocate.");
            }

            // Bucket index is the bit count of the rounded size, so 100 → 128 → bucket 8.
            var bucketNumber = this.math.Log2(calculatedSize);
            var buckets = this.buckets[bucketNumber];

            if (this.disposed)
            {
                throw new InvalidOperationException($"Current instance of {this.GetType()} was disposed.");
            }

            // A reused block keeps its capacity and only the requested size changes, so a block
            // from bucket 8 serves any request from 65 to 128.
            if (buckets.TryDequeue(out NativeMemoryPoolObject poolObject))
            {
                poolObject.Size = size;
                return poolObject;
            }

            // Capacity in bytes is element size times element count; in the byte pool from the
            // factory, a request of 100 allocates 128 bytes.
            var memoryPoolObject = Marshal.SizeOf<T>();
            var allocatedMemoryPoolObject = memoryPoolObject * calculatedSize;

            return AllocateMemoryPoolObject(size, bucketNumber, allocatedMemoryPoolObject);
        }

        /// <summary>
        /// Identical to Rent(size) and copies data (of size bytes) from source pointer to pool object pointer
        /// </summary>
        public unsafe INativeMemoryPoolObject RentWithData(IntPtr source, int size)
        {
            var poolObject = Rent(size);

            // The destination size is the handle's Size, which equals size here, so exactly size
            // bytes are copied.
            Buffer.MemoryCopy(source.ToPointer(), poolObject.MemoryPointer.ToPointer(), poolObject.Size, size);

            return poolObject;
        }

        public void Return(INativeMemoryPoolObject memoryObject)
        {
            // Locking on the handle makes concurrent Return or Dispose calls on it run one at a
            // time; the second one sees a zero pointer and exits.
            lock (memoryObject)
            {
                // A zero pointer marks a handle that was already returned or was blanked by the
                // pool's Dispose, so a second return does nothing.
                if (memoryObject.MemoryPointer == IntPtr.Zero)
                {
                    return;
                }

                var innerMemoryObject = (NativeMemoryPoolObject)memoryObject;

                var buckets = this.buckets[innerMemoryObject.BucketId];
                // The clone copies pointer, size, bucket and capacity, so the queue gets its own
                // handle while the caller's reference is blanked.
                var deepCopy = innerMemoryObject.Clone();

                buckets.Enqueue(deepCopy);

                // Must run before ZeroMemoryObject, because the storage key is read from the
                // original handle's pointer.
                SwapInStorage(innerMemoryObject, deepCopy);
                ZeroMemoryObject(innerMemoryObject);
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            // ToList snapshots the map so entries can be removed during the loop. Queued clones
            // are the very instances stored here, so zeroing them also blanks the handles sitting
            // in the buckets.
            foreach (var memoryObject in this.storage.ToList())
            {
                Marshal.FreeHGlobal(memoryObject.Key);

                this.storage.TryRemove(memoryObject.Key, out var outObject);

                ZeroMemoryObject(outObject);
            }
        }

        public byte[] GetMemoryDump()
        {
            // An empty pool short-circuits to an empty array.
            if (this.storage.IsEmpty)
            {
                return Array.Empty<byte>();
            }

            var combinedBytes = Array.Empty<byte>().AsEnumerable();

            // Sorting by address fixes the order of regions in the dump for a given set of blocks.
            var storageSorted = this.storage.Select(p => p.Value)
                .OrderBy(p => p.MemoryPointer.ToInt64());

            foreach (var innerMemoryObject in storageSorted)
            {
                // Each region is emitted at full capacity, but only Size bytes are copied, so the
                // tail past the requested size stays zero.
                var memoryRegionCopy = new byte[innerMemoryObject.Capacity];

                Marshal.Copy(innerMemoryObject.MemoryPointer, memoryRegionCopy, 0, innerMemoryObject.Size);

                combinedBytes = combinedBytes.Concat(memoryRegionCopy);
            }

            return combinedBytes.ToArray();
        }

        /// <summary>
        /// The zero pointer is what Return checks to skip a handle.
        /// </summary>
        private static void ZeroMemoryObject(NativeMemoryPoolObject innerMemoryObject)
        {
            innerMemoryObject.MemoryPointer = IntPtr.Zero;
            innerMemoryObject.Size = 0;
        }

        /// <summary>
        /// Registers the new block in storage under its address so Dispose and GetMemoryDump can
        /// find it.
        /// </summary>
        private INativeMemoryPoolObject AllocateMemoryPoolObject(int size, int bucketId, int allocatedMemory)
        {
            var memoryRegion = Marshal.AllocHGlobal(allocatedMemory);

            var memoryObject = new NativeMemoryPoolObject(this, memoryRegion, size, bucketId, allocatedMemory);

            this.storage.TryAdd(memoryObject.MemoryPointer, memoryObject);

            return memoryObject;
        }

        private void SwapInStorage(NativeMemoryPoolObject from, NativeMemoryPoolObject to)
        {
            this.storage[from.MemoryPointer] = to;
        }
    }
}
