/*
 * Moves data between managed objects and unmanaged HGlobal memory. SafeAllocHGlobal allocates into
 * SafeAllocHGlobalHandle, which records the size so PtrToStructureSafe can refuse to read a
 * structure larger than the block. MarshalStructureToHGlobalCopy returns a raw pointer that the
 * caller must release with FreeHGlobalStructure using the same T.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Quabelix.Security.Cryptography
{
    abstract class MarshalHelpers
    {
        public static SafeAllocHGlobalHandle SafeAllocHGlobal(int numBytes)
        {
            // The allocation sits in the finally block of a constrained region, so no asynchronous
            // abort can fall between AllocHGlobal and the handle taking ownership, which would
            // leak the block.
            RuntimeHelpers.PrepareConstrainedRegions();

            SafeAllocHGlobalHandle memHandle;
            try
            {
            }
            finally
            {
                memHandle = new SafeAllocHGlobalHandle(Marshal.AllocHGlobal(numBytes), numBytes);
            }

            return memHandle;
        }

        public static IntPtr MarshalStructureToHGlobalCopy<T>(T value)
        {
            IntPtr memHandle = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            try
            {
                // fDeleteOld is false because the block is new and holds no earlier structure to
                // destroy.
                Marshal.StructureToPtr(value, memHandle, false);
                return memHandle;
            }
            catch
            {
                // On a marshaling failure the block is freed before rethrowing, so nothing leaks;
                // on success the caller owns it.
                Marshal.FreeHGlobal(memHandle);
                throw;
            }
        }

        public static void FreeHGlobalStructure<T>(IntPtr ptr)
        {
            if (ptr != IntPtr.Zero)
            {
                // Frees memory the structure's fields point to, such as marshaled strings, before
                // freeing the block; a zero pointer is ignored.
                Marshal.DestroyStructure<T>(ptr);
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static T PtrToStructureSafe<T>(IntPtr ptr, int unmanagedMemoryRegionNumBytes)
        {
            // For example, an 8-byte region with a 16-byte T throws rather than reading past the
            // block.
            if (unmanagedMemoryRegionNumBytes < Marshal.SizeOf<T>())
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to marshal from unmanaged memory to a managed object. Unmanaged memory region is smaller than Sizeof({0}).", typeof(T)));
            return Marshal.PtrToStructure<T>(ptr);
        }

        public static T PtrToStructureSafe<T>(SafeAllocHGlobalHandle memHandle)
        {
            bool release = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Adding a reference stops the handle from being released while reading; release
                // runs only if AddRef succeeded.
                memHandle.DangerousAddRef(ref release);
                return PtrToStructureSafe<T>(memHandle.DangerousGetHandle(), memHandle.AllocSize);
            }
            finally
            {
                if (release)
                    memHandle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// A safe handle class comprising a section of unmanaged memory allocated using the <see cref="Marshal.AllocHGlobal(int)" /> method
    /// </summary>
    [SecurityCritical]
    public class SafeAllocHGlobalHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal SafeAllocHGlobalHandle(IntPtr handle, int allocSize) : base(true)
        {
            SetHandle(handle);
            AllocSize = allocSize;
        }

        /// <summary>
        /// Parameterless constructor for interop marshaling to create the handle with no memory
        /// attached.
        /// </summary>
        private SafeAllocHGlobalHandle() : base(true)
        {
        }

        /// <summary>
        /// Byte count given at construction; PtrToStructureSafe checks it against the structure's
        /// size.
        /// </summary>
        public int AllocSize { get; }

        /// <summary>
        /// Each access returns a new zero handle; zero counts as invalid, so ReleaseHandle is never
        /// called for it.
        /// </summary>
        internal static SafeAllocHGlobalHandle InvalidHandle =>
            new SafeAllocHGlobalHandle(IntPtr.Zero, 0);

        /// <summary>
        /// Performs the actual resource release
        /// </summary>
        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
