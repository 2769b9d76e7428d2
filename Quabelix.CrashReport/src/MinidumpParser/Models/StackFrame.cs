/*
 * Pairs a code address with the module that holds it. ToString gives the offset from the module
 * base, so app.dll at base 0x10000 with address 0x10A2B gives app.dll+0xA2B, or sixteen hex digits
 * when the module is unknown.
 */
namespace Quabelix.MinidumpParser.Models
{
    public class StackFrame
    {
        public StackFrame(ulong address, MinidumpModule module)
        {
            Address = address;
            Module = module;
        }

        public ulong Address { get; }

        /// <summary>The module the address lies in, or null.</summary>
        public MinidumpModule Module { get; }

        public override string ToString()
        {
            return Module == null ? $"0x{Address:X16}" : $"{Module.ModuleName}+0x{Address - Module.BaseOfImage:X}";
        }
    }
}
