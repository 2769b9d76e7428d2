/*
 * Delegate type for handlers that receive an immutable list of VSR entries.
 */
using System.Collections.Immutable;

namespace Quabelix.Gateway.Media.Pmx
{
    public delegate void AppVsrSentEventHandler(IImmutableList<VsrEntry> vsrEntries);
}
