/*
 * Carries retry settings as read-only values set once by the constructor: a retry count, a base
 * delay, a cap on the delay, an Azure.Core RetryMode and a network timeout.
 */
using Azure.Core;
using System;

namespace Quabelix.Azure.Core
{
    public class RetryOptions
    {
        public RetryOptions(int maxRetries, TimeSpan delay, TimeSpan maxDelay, RetryMode mode, TimeSpan networkTimeout)
        {
            MaxRetries = maxRetries;
            Delay = delay;
            MaxDelay = maxDelay;
            Mode = mode;
            NetworkTimeout = networkTimeout;
        }

        public int MaxRetries { get; }

        public TimeSpan Delay { get; }

        public TimeSpan MaxDelay { get; }

        public RetryMode Mode { get; }

        public TimeSpan NetworkTimeout { get; }
    }
}
