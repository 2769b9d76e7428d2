/*
 * Maps the botConfig XML section onto typed configuration elements. BotConfigSection's constructor
 * calls Init, and the Init in LoadableConfigurationSection reads the section's raw XML from the
 * given Configuration and deserializes it. After that, each property returns the child element
 * registered under the matching name. Leaf values come from ContentConfigurationElement<T>, which
 * converts an element's text to T. Collections gather those values into immutable lists, and the
 * GUID collection also parses them. AppSecretConfigurationElement chooses between an encrypted and
 * a plain secret and turns the chosen one into a SecureString.
 */
using System.Configuration;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using Quabelix.Security.Cryptography;

namespace Quabelix.Gateway.Config
{
    public sealed class AppSecretConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("plain")]
        public ContentConfigurationElement<string> Plain => (ContentConfigurationElement<string>)this["plain"];

        [ConfigurationProperty("encrypted")]
        public ContentConfigurationElement<string> Encrypted => (ContentConfigurationElement<string>)this["encrypted"];

        /// <summary>
        /// Chooses the source by precedence: a non-empty encrypted value wins, then a non-empty
        /// plain value, and otherwise an empty string is used. The return value shows which path
        /// ran: true for the encrypted value and also for the empty case, false only for the plain
        /// value. The scope is used only when converting the encrypted value.
        /// </summary>
        public bool ReadAppSecret(DataProtectionScope scope, out SecureString secureString)
        {
            bool encrypted;
            
            if (!string.IsNullOrEmpty(Encrypted.Value))
            {
                secureString = SecureStringUtil.ConvertToSecureString(Encrypted.Value, scope);
                encrypted = true;
            }
            else if (!string.IsNullOrEmpty(Plain.Value))
            {
                secureString = SecureStringUtil.DangerousSecureStringFromString(Plain.Value);
                encrypted = false;
            }
            else
            {
                secureString = SecureStringUtil.DangerousSecureStringFromString(string.Empty);
                encrypted = true;
            }

            return encrypted;
        }
    }

    /// <summary>
    /// Holds three certificate flags; a flag whose element is absent reads as false, because its
    /// Value stays default(bool).
    /// </summary>
    public sealed class CertAuthConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("enableCertAuth")]
        public ContentConfigurationElement<bool> EnableCertAuth => (ContentConfigurationElement<bool>)this["enableCertAuth"];

        [ConfigurationProperty("verifyCertUsage")]
        public ContentConfigurationElement<bool> VerifyCertUsage => (ContentConfigurationElement<bool>)this["verifyCertUsage"];

        [ConfigurationProperty("checkCertificateRevocation")]
        public ContentConfigurationElement<bool> CheckCertificateRevocation => (ContentConfigurationElement<bool>)this["checkCertificateRevocation"];
    }

    /// <summary>
    /// Holds one XML element whose text is the value, converted to T when the section is
    /// deserialized. If the element is missing, Value stays default(T): null for string, 0 for int,
    /// false for bool, so callers must read empty or zero as unset.
    /// </summary>
    public class ContentConfigurationElement<T> : ConfigurationElement
    {
        public T Value { get; private set; }

        public override bool IsReadOnly() => true;

        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
             // Reads the element's content with no namespace resolver. Text that cannot convert to
             // T, such as "abc" for an int, or child elements inside the element, make
             // ReadElementContentAs throw, and the load fails.
             Value = (T)reader.ReadElementContentAs(typeof(T), null);
        }
    }

    public sealed class BotConfigSection : LoadableConfigurationSection
    {
        /// <summary>
        /// Init runs after the base constructor has stored the Configuration, because the loading
        /// Init of LoadableConfigurationSection reads the section from it.
        /// </summary>
        public BotConfigSection(Configuration config)
            : base(config)
        {
            Init();
        }

        /// <summary>
        /// Init calls this during construction, so it returns a constant; it names the element that
        /// is looked up in the configuration and parsed.
        /// </summary>
        public override string SectionName => "botConfig";

        [ConfigurationProperty("serviceFqdn")]
        public ContentConfigurationElement<string> ServiceFqdn => (ContentConfigurationElement<string>)this["serviceFqdn"];

        [ConfigurationProperty("mcuWorkerCloudFqdns")]
        public ContentConfigurationElementCollection<string> McuWorkerCloudFqdns => (ContentConfigurationElementCollection<string>)this["mcuWorkerCloudFqdns"];

        [ConfigurationProperty("certificateThumbprint")]
        public ContentConfigurationElement<string> CertificateThumbprint => (ContentConfigurationElement<string>)this["certificateThumbprint"];

        [ConfigurationProperty("appCallControlPorts")]
        public PortMappingConfigurationElement AppCallControlPorts => (PortMappingConfigurationElement)this["appCallControlPorts"];

        [ConfigurationProperty("mcuCallControlPort")]
        public ContentConfigurationElement<int> McuCallControlPort => (ContentConfigurationElement<int>)this["mcuCallControlPort"];

        [ConfigurationProperty("lbHealthProbePort")]
        public ContentConfigurationElement<int> LBHealthProbePort => (ContentConfigurationElement<int>)this["lbHealthProbePort"];

        [ConfigurationProperty("mediaProcessorPorts")]
        public PortMappingConfigurationElement MediaProcessorPorts => (PortMappingConfigurationElement)this["mediaProcessorPorts"];

        [ConfigurationProperty("instancePublicIPAddress")]
        public ContentConfigurationElement<string> InstancePublicIPAddress => (ContentConfigurationElement<string>)this["instancePublicIPAddress"];

        [ConfigurationProperty("mediaPortRange")]
        public PortRangeConfigurationElement MediaPortRange => (PortRangeConfigurationElement)this["mediaPortRange"];

        [ConfigurationProperty("botName")]
        public ContentConfigurationElement<string> BotName => (ContentConfigurationElement<string>)this["botName"];

        [ConfigurationProperty("appCredentials")]
        public MsaAppCredentialConfigurationElement AppCredentials => (MsaAppCredentialConfigurationElement)this["appCredentials"];

        [ConfigurationProperty("enterprisePlatformPlaceCallEndpointUri")]
        public ContentConfigurationElement<string> EnterprisePlatformPlaceCallEndpointUri => (ContentConfigurationElement<string>)this["enterprisePlatformPlaceCallEndpointUri"];

        [ConfigurationProperty("authTokenResourceId")]
        public ContentConfigurationElement<string> AuthTokenResourceId => (ContentConfigurationElement<string>)this["authTokenResourceId"];
        
        [ConfigurationProperty("certificateAuthOptions")]
        public CertAuthConfigurationElement CertificateAuthOptions => (CertAuthConfigurationElement)this["certificateAuthOptions"];

        [ConfigurationProperty("maximumProcessorTime")]
        public ContentConfigurationElement<float> MaximumProcessorTime => (ContentConfigurationElement<float>)this["maximumProcessorTime"];
        
        [ConfigurationProperty("maximumNumberOfCalls")]
        public ContentConfigurationElement<int> MaximumNumberOfCalls => (ContentConfigurationElement<int>)this["maximumNumberOfCalls"];
        
        /// <summary>
        /// Entries that are not valid GUIDs are dropped without an error; the same holds for the
        /// two lists below.
        /// </summary>
        [ConfigurationProperty("teamsMeetingParticipantAppIdentityDenyList")]
        public GuidConfigurationElementCollection TeamsMeetingParticipantAppIdentityDenyList => (GuidConfigurationElementCollection)this["teamsMeetingParticipantAppIdentityDenyList"];
        
        [ConfigurationProperty("teamsMeetingParticipantAppIdentityRecordingList")]
        public GuidConfigurationElementCollection TeamsMeetingParticipantAppIdentityRecordingList => (GuidConfigurationElementCollection)this["teamsMeetingParticipantAppIdentityRecordingList"];
        
        [ConfigurationProperty("teamsMeetingParticipantAppIdentityDeduplicationList")]
        public GuidConfigurationElementCollection TeamsMeetingParticipantAppIdentityDeduplicationList => (GuidConfigurationElementCollection)this["teamsMeetingParticipantAppIdentityDeduplicationList"];
        
        /// <summary>
        /// Read as an app secret, so the connection string may be given in plain or encrypted form.
        /// </summary>
        [ConfigurationProperty("azureEventHubConnectionString")]
        public AppSecretConfigurationElement AzureEventHubConnectionString => (AppSecretConfigurationElement)this["azureEventHubConnectionString"];
    }

    public class ContentConfigurationElementCollection<T> : ConfigurationElementCollection
    {
        /// <summary>
        /// Builds a new immutable list on each access from each child's Value, in collection order.
        /// </summary>
        public System.Collections.Immutable.IImmutableList<T> Value => System.Collections.Immutable.ImmutableList.ToImmutableList(this.Cast<ContentConfigurationElement<T>>().Select(x => x.Value));

        protected override ConfigurationElement CreateNewElement()
        {
            return new ContentConfigurationElement<T>();
        }

        /// <summary>
        /// The key is the element's content, so children are identified by their value.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ContentConfigurationElement<T>)element).Value;
        }
    }

    public class GuidConfigurationElementCollection : ContentConfigurationElementCollection<string>
    {
        /// <summary>
        /// Hides the base list with a Guid list: each string goes through Guid.TryParse and
        /// failures are left out, so ["abc", "00000000-0000-0000-0000-000000000001"] yields one
        /// Guid. Code that holds the object as the base type still sees the raw strings.
        /// </summary>
        public new System.Collections.Immutable.IImmutableList<System.Guid> Value => System
            .Collections
            .Immutable
            .ImmutableList
            .ToImmutableList(base
                .Value
                .Select(x =>
                {
                    var canParse = System.Guid.TryParse(x, out var parsedValue);
                    return (canParse, parsedValue);
                })
                .Where(x => x.canParse)
                .Select(x => x.parsedValue)
                );
    }
}
