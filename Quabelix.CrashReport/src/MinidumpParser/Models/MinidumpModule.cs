namespace Quabelix.MinidumpParser.Models
{
    public class MinidumpModule
    {
        public MinidumpModule(ulong baseOfImage, uint sizeOfImage, string modulePath)
        {
            BaseOfImage = baseOfImage;
            SizeOfImage = sizeOfImage;
            ModulePath = modulePath;
        }

        public ulong BaseOfImage { get; }

        public uint SizeOfImage { get; }

        /// <summary>The module's full path as the crashed process loaded it, e.g. C:\Windows\System32\ntdll.dll.</summary>
        public string ModulePath { get; }

        public string ModuleName => ModulePath.Substring(ModulePath.LastIndexOf('\\') + 1);
    }
}
