/*
 * Collects steps that each wrap the next delegate; Build returns the composed delegate, and Add
 * returns the builder for chaining.
 */
using System;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsRosterProcessorBuilder<TDelegate>
        where TDelegate : Delegate
    {
        ITeamsRosterProcessorBuilder<TDelegate> Add(Func<TDelegate, TDelegate> stepFunc);

        TDelegate Build();
    }
}
