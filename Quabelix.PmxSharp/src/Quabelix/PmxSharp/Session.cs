/*
 * A plain session with nothing beyond BaseSession, exposed only as ISession.
 */
using System;

namespace Quabelix.PmxSharp
{
	internal class Session : BaseSession, ISession
	{
		public Session(Participant participant, IntPtr handle, Action<IntPtr> disposingCallback)
			: base(participant, handle, disposingCallback)
		{ }
	}
}
