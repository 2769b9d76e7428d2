/*
 * Holds an app ID and password after checking them. An empty Guid, a null password or a password
 * not made read-only all throw.
 */
using System;
using System.Security;

namespace Quabelix.Gateway.Config
{
    public sealed class MsaAppCredential
    {
        public MsaAppCredential(Guid microsoftAppId, SecureString microsoftAppPassword)
        {
            if (microsoftAppId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(microsoftAppId));
            }

            if (microsoftAppPassword == null)
            {
                throw new ArgumentNullException(nameof(microsoftAppPassword));
            }

            // A read-only SecureString cannot be modified by holders of this object; the password
            // is stored by reference, not copied.
            if (!microsoftAppPassword.IsReadOnly())
            {
                throw new ArgumentException("App password must be read-only", nameof(microsoftAppPassword));
            }

            MicrosoftAppId = microsoftAppId;
            MicrosoftAppPassword = microsoftAppPassword;
        }

        public Guid MicrosoftAppId { get; }

        public SecureString MicrosoftAppPassword { get; }
    }
}
