/*
 * Retry settings for Azure calls, with defaults that NLog config can override, converted into a
 * RetryOptions object with delays in milliseconds and the timeout in seconds.
 */
using System;
using Azure.Core;
using NLog.Config;
using Quabelix.Azure.Core;

namespace Quabelix.NLog.Extensions.AzureStorage.Config
{
    [NLogConfigurationItem]
    public class RetryOptionsConfig
    {
        public Quabelix.Azure.Core.RetryOptions GetRetryOptions()
        {
            // Arguments are positional, so their order must match the constructor. Example:
            // defaults give 3 retries, 0.8 s delay, 60 s maximum delay, exponential mode and a 100
            // s network timeout.
            return new Quabelix.Azure.Core.RetryOptions(
                MaxRetries,
                TimeSpan.FromMilliseconds(DelayMilliseconds),
                TimeSpan.FromMilliseconds(MaxDelayMilliseconds),
                Mode,
                TimeSpan.FromSeconds(NetworkTimeoutSeconds)
            );
        }

        public int MaxRetries { get; set; } = 3;
        public int DelayMilliseconds { get; set; } = 800;
        public int MaxDelayMilliseconds { get; set; } = 60000;
        public RetryMode Mode { get; set; } = RetryMode.Exponential;
        public int NetworkTimeoutSeconds { get; set; } = 100;
    }
}
