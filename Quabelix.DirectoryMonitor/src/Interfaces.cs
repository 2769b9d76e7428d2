/*
 * The callback receives each dequeued path; the handler receives each detected created file.
 */
using System.Threading.Tasks;

namespace Quabelix.DirectoryMonitor
{
    public interface IDirectoryEventCallback
    {
        Task HandleAsync(string path);
    }

    public interface IDirectoryEventHandler
    {
        void Created(string path);
    }
}
