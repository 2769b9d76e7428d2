/*
 * Waits the given number of seconds, converted to milliseconds, so 10 becomes 10000.
 */
using System.Threading.Tasks;

namespace Quabelix.CrashReport
{
	public class AsyncDelayer : IAsyncDelayer
	{
		public Task DelayAsync(int seconds)
		{
			return Task.Delay(seconds * 1000);
		}
	}
}
