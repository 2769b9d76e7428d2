/*
 * Reads a Windows minidump (MDMP): the header's stream directory, the module list, the exception
 * stream and the stack memory of the thread that raised the exception. Without unwind data the
 * stack is not walked: every pointer-sized value on that stack that points into a loaded module is
 * a stack reference, and the stack trace is the exception address followed by those references.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quabelix.MinidumpParser.Models;

namespace Quabelix.MinidumpParser
{
    public class MinidumpParser : IMinidumpParser
    {
        /// <summary>
        /// The value is compared with the first four bytes that BinaryReader reads, in
        /// little-endian order.
        /// </summary>
        private const uint MinidumpSignature = 0x504D444D; // "MDMP"
        private const uint ThreadListStream = 3;
        private const uint ModuleListStream = 4;
        private const uint ExceptionStream = 6;
        private const uint SystemInfoStream = 7;
        private const ushort ProcessorArchitectureIntel = 0;
        /// <summary>
        /// ThreadSize and ModuleSize are the byte sizes of a MINIDUMP_THREAD and a MINIDUMP_MODULE,
        /// used as steps when walking the thread list and the module list.
        /// </summary>
        private const int ThreadSize = 48;
        private const int ModuleSize = 108;

        private readonly BinaryReader reader;

        public MinidumpParser(Stream stream)
        {
            // leaveOpen is true, so the caller keeps ownership of the stream and must dispose it.
            reader = new BinaryReader(stream, Encoding.Unicode, true);
        }

        /// <summary>
        /// All helpers share one reader position, so each one seeks to an absolute offset before
        /// reading. The exception stream is required; without a module list, no frame gets a
        /// module, and without a thread list, there are no stack references.
        /// </summary>
        public (string Code, IReadOnlyList<StackFrame> StackTrace, IReadOnlyList<StackReference> StackReferences) ReadMinidump()
        {
            Dictionary<uint, uint> streams = ReadStreamDirectory();
            if (!streams.TryGetValue(ExceptionStream, out uint exceptionRva))
            {
                throw new InvalidDataException("The minidump has no exception stream.");
            }

            List<MinidumpModule> modules = streams.TryGetValue(ModuleListStream, out uint moduleListRva) ? ReadModules(moduleListRva) : new List<MinidumpModule>();
            // When the dump has no system info stream, 8-byte pointers are assumed.
            int pointerSize = 8;
            if (streams.TryGetValue(SystemInfoStream, out uint systemInfoRva))
            {
                Seek(systemInfoRva);
                // ProcessorArchitecture is the first field of MINIDUMP_SYSTEM_INFO. Only x86 gives
                // 4-byte pointers; every other architecture is read with 8.
                pointerSize = reader.ReadUInt16() == ProcessorArchitectureIntel ? 4 : 8;
            }

            // MINIDUMP_EXCEPTION_STREAM: ThreadId, alignment, then MINIDUMP_EXCEPTION: ExceptionCode,
            // ExceptionFlags, ExceptionRecord, ExceptionAddress, ...
            Seek(exceptionRva);
            uint threadId = reader.ReadUInt32();
            // These fields skip the alignment padding, ExceptionFlags and the 64-bit
            // ExceptionRecord. MINIDUMP_EXCEPTION stores its addresses as 64-bit values even in
            // 32-bit dumps, so these fixed reads work for both pointer sizes.
            reader.ReadUInt32();
            uint code = reader.ReadUInt32();
            reader.ReadUInt32();
            reader.ReadUInt64();
            ulong exceptionAddress = reader.ReadUInt64();

            List<StackReference> stackReferences = streams.TryGetValue(ThreadListStream, out uint threadListRva)
                ? ReadStackReferences(threadListRva, threadId, pointerSize, modules)
                : new List<StackReference>();
            // The first frame is always the exception address, even when no module contains it; in
            // that case its Module is null.
            var stackTrace = new List<StackFrame> { new StackFrame(exceptionAddress, FindModule(modules, exceptionAddress)) };
            stackTrace.AddRange(stackReferences.Select(reference => new StackFrame(reference.Address, reference.Module)));

            // The code is written as eight uppercase hex digits, so 255 becomes "0x000000FF".
            return ($"0x{code:X8}", stackTrace, stackReferences);
        }

        // The header: Signature, Version, NumberOfStreams, StreamDirectoryRva; each directory entry:
        // StreamType, DataSize, Rva.
        private Dictionary<uint, uint> ReadStreamDirectory()
        {
            Seek(0);
            if (reader.ReadUInt32() != MinidumpSignature)
            {
                throw new InvalidDataException("The file is not a minidump.");
            }

            // The version field is skipped. The next read gives the directory's RVA, which is an
            // offset from the start of the file.
            reader.ReadUInt32();
            uint numberOfStreams = reader.ReadUInt32();
            Seek(reader.ReadUInt32());

            var streams = new Dictionary<uint, uint>();
            for (uint i = 0; i < numberOfStreams; i++)
            {
                uint streamType = reader.ReadUInt32();
                // DataSize is skipped; only each stream's RVA is kept. If a stream type is listed
                // twice, the later entry replaces the earlier one.
                reader.ReadUInt32();
                streams[streamType] = reader.ReadUInt32();
            }

            return streams;
        }

        // MINIDUMP_MODULE: BaseOfImage, SizeOfImage, CheckSum, TimeDateStamp, ModuleNameRva, ...
        private List<MinidumpModule> ReadModules(uint rva)
        {
            Seek(rva);
            uint numberOfModules = reader.ReadUInt32();
            var modules = new List<MinidumpModule>();
            for (uint i = 0; i < numberOfModules; i++)
            {
                // Records follow the 4-byte count, so module 2 starts at rva + 4 + 2 × 108 = rva +
                // 220. The seek is needed because reading the previous module's name moved the
                // reader.
                Seek(rva + 4 + i * ModuleSize);
                ulong baseOfImage = reader.ReadUInt64();
                uint sizeOfImage = reader.ReadUInt32();
                // This one 8-byte read skips the CheckSum and TimeDateStamp fields together.
                reader.ReadUInt64();
                uint moduleNameRva = reader.ReadUInt32();

                // MINIDUMP_STRING: length in bytes, then UTF-16 characters
                Seek(moduleNameRva);
                // The length is in bytes, not characters, so it is passed straight to ReadBytes.
                int length = reader.ReadInt32();
                modules.Add(new MinidumpModule(baseOfImage, sizeOfImage, Encoding.Unicode.GetString(reader.ReadBytes(length))));
            }

            return modules;
        }

        // MINIDUMP_THREAD: ThreadId, SuspendCount, PriorityClass, Priority, Teb, then the stack's
        // MINIDUMP_MEMORY_DESCRIPTOR: StartOfMemoryRange, DataSize, Rva.
        private List<StackReference> ReadStackReferences(uint rva, uint threadId, int pointerSize, List<MinidumpModule> modules)
        {
            Seek(rva);
            uint numberOfThreads = reader.ReadUInt32();
            var references = new List<StackReference>();
            // The loop does not stop at the first matching thread, so every thread entry with that
            // id adds references.
            for (uint i = 0; i < numberOfThreads; i++)
            {
                Seek(rva + 4 + i * ThreadSize);
                if (reader.ReadUInt32() != threadId)
                {
                    continue;
                }

                // An offset of 24 skips ThreadId, SuspendCount, PriorityClass, Priority and Teb.
                // For thread 1, the stack descriptor starts at rva + 4 + 48 + 24 = rva + 76.
                Seek(rva + 4 + i * ThreadSize + 24);
                ulong stackStart = reader.ReadUInt64();
                uint stackSize = reader.ReadUInt32();
                Seek(reader.ReadUInt32());
                byte[] stack = reader.ReadBytes((int)stackSize);

                // The stack is scanned in pointer-sized steps from offset 0, and trailing bytes
                // too short for a whole pointer are ignored. A 4096-byte stack with 8-byte
                // pointers gives 512 values.
                for (int offset = 0; offset + pointerSize <= stack.Length; offset += pointerSize)
                {
                    ulong value = pointerSize == 4 ? System.BitConverter.ToUInt32(stack, offset) : System.BitConverter.ToUInt64(stack, offset);
                    MinidumpModule module = FindModule(modules, value);
                    if (module != null)
                    {
                        // StackAddress is where the value sits in the crashed process; with
                        // stackStart 0x1000 and offset 16, it is 0x1010.
                        references.Add(new StackReference(stackStart + (ulong)offset, value, module));
                    }
                }
            }

            return references;
        }

        private static MinidumpModule FindModule(List<MinidumpModule> modules, ulong address)
        {
            // The first module whose range holds the address is returned. Comparing address − base
            // with the size, instead of computing base + size, keeps the test from overflowing
            // near the top of the address space. With base 0x10000 and size 0x2000, 0x11FFF is
            // inside and 0x12000 is not.
            return modules.FirstOrDefault(module => address >= module.BaseOfImage && address - module.BaseOfImage < module.SizeOfImage);
        }

        private void Seek(long position)
        {
            // Every RVA in a minidump is an offset from the start of the file, so all seeks are
            // made from the beginning of the stream.
            reader.BaseStream.Seek(position, SeekOrigin.Begin);
        }
    }
}
