using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Receive statistics as the native engine reports them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct StatsRX
	{
	}

	public delegate void RxStatsCallback(ref StatsRX stats);
}
