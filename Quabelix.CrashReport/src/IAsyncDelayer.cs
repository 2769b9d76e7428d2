/*
 * Abstraction for an asynchronous wait, measured in whole seconds.
 */
using System.Threading.Tasks;

namespace Quabelix.CrashReport
{
    public interface IAsyncDelayer
    {
        Task DelayAsync(int seconds);
    }
}
