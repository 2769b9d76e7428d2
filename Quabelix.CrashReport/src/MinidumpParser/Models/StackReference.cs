namespace Quabelix.MinidumpParser.Models
{
    /// <summary>
    /// A value on the crashed thread's stack that points into a loaded module.
    /// </summary>
    public class StackReference
    {
        public StackReference(ulong stackAddress, ulong address, MinidumpModule module)
        {
            StackAddress = stackAddress;
            Address = address;
            Module = module;
        }

        public ulong StackAddress { get; }

        public ulong Address { get; }

        public MinidumpModule Module { get; }

        public string ModulePath => Module.ModulePath;

        public override string ToString()
        {
            return $"0x{Address:X16} {ModulePath}+0x{Address - Module.BaseOfImage:X} (stack 0x{StackAddress:X16})";
        }
    }
}
