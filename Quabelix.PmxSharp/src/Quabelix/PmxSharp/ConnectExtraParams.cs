/*
 * Optional extra settings of an audio or video connection, passed to the native engine by
 * reference (null for none).
 */
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	[StructLayout(LayoutKind.Sequential)]
	public class AudioConnectExtraParams
	{
	}

	[StructLayout(LayoutKind.Sequential)]
	public class VideoConnectExtraParams
	{
	}
}
