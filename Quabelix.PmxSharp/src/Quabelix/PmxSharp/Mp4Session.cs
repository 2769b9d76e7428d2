/*
 * A session with no members of its own; construction and disposal come entirely from BaseSession.
 */
using System;

namespace Quabelix.PmxSharp
{
	internal class Mp4Session : BaseSession, IMp4Session
	{
		public Mp4Session(Participant participant, IntPtr handle, Action<IntPtr> disposingCallback)
			: base(participant, handle, disposingCallback)
		{ }
	}
}
