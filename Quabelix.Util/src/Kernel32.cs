/*
 * Thin managed wrappers over kernel32 for creating and writing files, reading the process id and
 * last error, raising a native exception and setting the process error mode. CreateFile is the
 * only wrapper with logic of its own. It copies an optional raw security descriptor into unmanaged
 * memory and wraps it in a SECURITY_ATTRIBUTES block. It then calls the native function and frees
 * both blocks in a finally once the call returns. Most other wrappers forward their arguments to
 * the private NativeMethods declarations. GetLastError instead reads the error the marshaller
 * saved from calls declared with SetLastError.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace Quabelix.Util
{
    [ExcludeFromCodeCoverage]
    public static class Kernel32
    {
        /// <summary>
        /// A Flags enum, so modes combine with |; SYSTEM_DEFAULT is the empty set.
        /// </summary>
        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000,
        }

        /// <summary>
        /// Create or open a device or file.
        /// </summary>
        /// <param name="fileName"> filename </param>
        /// <param name="desiredAccess"> file access </param>
        /// <param name="shareMode"> file share mode </param>
        /// <param name="securityDescriptor"> security attributes - SECURITY_DESCRIPTOR. May be null </param>
        /// <param name="creationDisposition"> file mode </param>
        /// <param name="flagsAndAttributes"> file attributes </param>
        /// <returns> Windows file handle </returns>
        public static SafeFileHandle CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode, byte[] securityDescriptor, FileMode creationDisposition, FileAttributes flagsAndAttributes)
        {
            // Both pointers start at zero so the finally block can tell which blocks were actually
            // allocated.
            IntPtr pSD = IntPtr.Zero;
            IntPtr pSA = IntPtr.Zero;

            try
            {
                // With a null descriptor pSA stays zero, and the native call receives a null
                // attributes pointer.
                if (securityDescriptor != null)
                {
                    // The descriptor bytes are copied verbatim into a block of the same length,
                    // which lpSecurityDescriptor then points at.
                    pSD = Marshal.AllocHGlobal(securityDescriptor.Length);
                    Marshal.Copy(securityDescriptor, 0, pSD, securityDescriptor.Length);

                    // nLength must hold the marshalled size of the struct; bInheritHandle FALSE
                    // keeps the new handle from being inherited by child processes.
                    int sizeofSA = Marshal.SizeOf(typeof(NativeTypes.SECURITY_ATTRIBUTES));
                    NativeTypes.SECURITY_ATTRIBUTES sa = new NativeTypes.SECURITY_ATTRIBUTES
                    {
                        nLength = (uint)sizeofSA,
                        lpSecurityDescriptor = pSD,
                        bInheritHandle = NativeTypes.BOOLEAN.FALSE,
                    };

                    IntPtr saPtr = Marshal.AllocHGlobal(sizeofSA);
                    // If marshalling throws, saPtr has not yet been stored in pSA, so it is freed
                    // here and the finally block frees only pSD.
                    try
                    {
                        Marshal.StructureToPtr(sa, saPtr, false);
                    }
                    catch (Exception)
                    {
                        Marshal.FreeHGlobal(saPtr);
                        throw;
                    }

                    // Assigned only after a successful marshal, so the finally block never
                    // destroys a structure that was never written.
                    pSA = saPtr;
                }

                // No template handle is passed. On failure the returned SafeFileHandle is invalid,
                // and GetLastError gives the reason.
                return NativeMethods.CreateFile(fileName, desiredAccess, shareMode, pSA, creationDisposition, flagsAndAttributes, IntPtr.Zero);
            }
            finally
            {
                // The unmanaged blocks are needed only for the duration of the call, so they are
                // released whether CreateFile returned or threw.
                if (pSA != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pSA, typeof(NativeTypes.SECURITY_ATTRIBUTES));
                    Marshal.FreeHGlobal(pSA);
                }

                // FreeHGlobal does nothing for IntPtr.Zero, so this line is harmless when no
                // descriptor was given.
                Marshal.FreeHGlobal(pSD);
            }
        }

        /// <summary>
        /// Writes the whole array with no OVERLAPPED structure; the int result is the Win32 BOOL,
        /// nonzero on success.
        /// </summary>
        public static int WriteFile(SafeHandle fileHandle, byte[] bytes, out int numberOfBytesWritten)
        {
            return NativeMethods.WriteFile(
                fileHandle,
                bytes,
                bytes.Length,
                out numberOfBytesWritten,
                IntPtr.Zero);
        }

        public static int GetCurrentProcessId()
        {
            return NativeMethods.GetCurrentProcessId();
        }

        /// <summary>
        /// Returns the code the marshaller stored after CreateFile or WriteFile, both declared with
        /// SetLastError. A direct native GetLastError could see a value already overwritten by the
        /// runtime.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        public static void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, IntPtr lpArguments)
        {
            NativeMethods.RaiseException(dwExceptionCode, dwExceptionFlags, nNumberOfArguments, lpArguments);
        }

        /// <summary>
        /// The native call returns the error mode that was in effect before this change.
        /// </summary>
        public static ErrorModes SetErrorMode(ErrorModes uMode)
        {
            return NativeMethods.SetErrorMode(uMode);
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern int GetCurrentProcessId();

            [DllImport("kernel32.dll")]
            public static extern void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, IntPtr lpArguments);

            /// <summary>
            /// Create or open a device or file.
            /// </summary>
            /// <param name="lpFileName"> filename </param>
            /// <param name="dwDesiredAccess"> file access </param>
            /// <param name="dwShareMode"> file share mode </param>
            /// <param name="lpSecurityAttributes"> security attributes - SECURITY_ATTRIBUTES. May be null </param>
            /// <param name="dwCreationDisposition"> file mode </param>
            /// <param name="dwFlagsAndAttributes"> file attributes </param>
            /// <param name="hTemplateFile"> file template handle ( get it by CreateFile too ) </param>
            /// <returns> File handle. </returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern SafeFileHandle CreateFile(
                [MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
                [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
                [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
                IntPtr lpSecurityAttributes,
                [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
                [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
                IntPtr hTemplateFile);

            /// <summary>
            /// SizeParamIndex = 2 tells the marshaller that the buffer length comes from
            /// nNumberOfBytesToWrite.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            //// ReSharper disable once TooManyArguments
            public static extern int WriteFile(
                SafeHandle hFile,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
                byte[] lpBuffer,
                int nNumberOfBytesToWrite,
                out int lpNumberOfBytesWritten,
                IntPtr lpOverlapped);

            [DllImport("kernel32.dll")]
            public static extern ErrorModes SetErrorMode(ErrorModes uMode);
        }

        private static class NativeTypes
        {
            // https://docs.microsoft.com/en-us/windows/desktop/api/minwinbase/ns-minwinbase-_security_attributes
            public struct SECURITY_ATTRIBUTES
            {
                /// <summary>
                /// Filled by CreateFile from Marshal.SizeOf of this struct.
                /// </summary>
                public uint nLength;
                public IntPtr lpSecurityDescriptor;
                public BOOLEAN bInheritHandle;
            }

            // https://docs.microsoft.com/en-us/windows/desktop/winprog/windows-data-types#BOOLEAN
            public enum BOOLEAN : byte
            {
                FALSE = 0,
                TRUE = 1,
            }
        }
    }
}
