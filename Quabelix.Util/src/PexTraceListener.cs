/*
 * Trace listener that turns any failed assertion into immediate process termination, first passing
 * the message to an optional callback. Ordinary Write and WriteLine output is discarded.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Quabelix.Util
{
    [ExcludeFromCodeCoverage]
    public class PexTraceListener : TraceListener
    {
        private readonly Action<string> preExitAction;

        public PexTraceListener(Action<string> preExitAction)
        {
            this.preExitAction = preExitAction;
        }

        public override void Fail(string message)
        {
            this.preExitAction?.Invoke(message);

            Environment.FailFast(message);
        }

        public override void Fail(string message, string detailMessage)
        {
            // The callback receives message and detail on separate lines, while FailFast gets them
            // joined as "message (detail)".
            this.preExitAction?.Invoke(message + Environment.NewLine + detailMessage);

            // Manual log flushing needed as the following call terminates process.
            Environment.FailFast(message + " (" + detailMessage + ")");
        }

        public override void Write(string message) { }
        public override void WriteLine(string message) { }
    }
}
