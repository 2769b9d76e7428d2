/*
 * Contract for an uploader that declares which file extensions it accepts.
 */
using System.Threading.Tasks;

namespace Quabelix.CrashReport
{
    public interface IFileUploader
    {
        bool IsExtensionSupported(string extension);
        Task<bool> UploadAsync(string path);
    }
}
