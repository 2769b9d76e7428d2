/*
 * Adds a participant's display name, primary identity ID and participant ID to a logging operation
 * as three keys, and returns the same operation for chaining.
 */
using System;
using Quabelix.TeamsSDK.Graph.Call.Resources;
using Quabelix.Logging;

namespace Quabelix.TeamsSDK
{
    public static class LoggingExtensions
    {
        /// <summary>Adds an identifying key-value pairs describing participant to the operation.</summary>
        /// <param name="loggingOperation">Logging operation.</param>
        /// <param name="participant">Participant.</param>
        /// <param name="keyPrefix">Optional prefix for added keys (for disambiguation etc.).</param>
        /// <returns>The fluent instance for method chaining.</returns>
        public static ILoggingOperation AddParticipant(
            this ILoggingOperation loggingOperation,
            Participant participant,
            string keyPrefix = "")
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(nameof(loggingOperation));
            }

            if (participant == null)
            {
                throw new ArgumentNullException(nameof(participant));
            }

            // A non-empty prefix gets a hyphen separator: prefix "Caller" yields keys such as
            // "Caller-ParticipantId", while the default empty prefix leaves plain "ParticipantId".
            if (!string.IsNullOrEmpty(keyPrefix))
            {
                keyPrefix += "-";
            }

            // Set returns the operation, so the three calls chain and the result is what the
            // caller continues with.
            return loggingOperation
                .Set(keyPrefix + "ParticipantDisplayName", participant.DisplayName)
                .Set(keyPrefix + "ParticipantPrimaryIdentityId", participant.GetPrimaryIdentityId())
                .Set(keyPrefix + "ParticipantId", participant.Id);
        }
    }
}
