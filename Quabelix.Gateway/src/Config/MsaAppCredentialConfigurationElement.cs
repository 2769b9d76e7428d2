/*
 * Holds app credentials as configuration: the ID is raw text, not yet a Guid, and the password is
 * an app secret given in plain or encrypted form.
 */
using System.Configuration;
using System.Security;

namespace Quabelix.Gateway.Config
{
    public sealed class MsaAppCredentialConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("microsoftAppId")]
        public ContentConfigurationElement<string> MicrosoftAppId => (ContentConfigurationElement<string>)this["microsoftAppId"];

        [ConfigurationProperty("microsoftAppPassword")]
        public AppSecretConfigurationElement MicrosoftAppPassword => (AppSecretConfigurationElement)this["microsoftAppPassword"];
    }
}
