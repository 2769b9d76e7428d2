/*
 * Reads an internal port and a public port from configuration and combines them into a
 * PortMapping; an element left out reads as 0, because its Value stays default(int).
 */
using System.Configuration;

namespace Quabelix.Gateway.Config
{
    public sealed class PortMappingConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("internalPort")]
        public ContentConfigurationElement<int> InternalPort => (ContentConfigurationElement<int>)this["internalPort"];

        [ConfigurationProperty("publicPort")]
        public ContentConfigurationElement<int> PublicPort => (ContentConfigurationElement<int>)this["publicPort"];

        public PortMapping ReadPortMapping()
        {
            return new PortMapping(InternalPort.Value, PublicPort.Value);
        }
    }
}
