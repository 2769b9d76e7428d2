/*
 * Builds a chain of delegates in the style of a middleware pipeline. Each added function wraps the
 * next step, and the end step goes last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	public class TeamsRosterProcessorBuilder<TDelegate> : ITeamsRosterProcessorBuilder<TDelegate> where TDelegate : Delegate
	{
		private readonly TDelegate endStep;
		private readonly IList<Func<TDelegate, TDelegate>> components = new List<Func<TDelegate, TDelegate>>();

		public TeamsRosterProcessorBuilder(TDelegate endStep)
		{
			this.endStep = endStep;
		}

		public ITeamsRosterProcessorBuilder<TDelegate> Add(Func<TDelegate, TDelegate> stepFunc)
		{
			components.Add(stepFunc);
			return this;
		}

		/// <summary>
		/// Wraps from the last added function backwards, so the first one added is outermost. For
		/// example, Add(A).Add(B) gives A(B(endStep)). With nothing added, endStep is returned as
		/// is. Every call applies the functions again.
		/// </summary>
		public TDelegate Build()
		{
			TDelegate step = endStep;
			foreach (var component in components.Reverse())
			{
				step = component(step);
			}
			return step;
		}
	}
}
