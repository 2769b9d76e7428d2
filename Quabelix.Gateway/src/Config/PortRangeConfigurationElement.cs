/*
 * Reads minimum and maximum port elements into a PortRange; missing elements give 0, and nothing
 * here checks that min is at most max.
 */
using System.Configuration;

namespace Quabelix.Gateway.Config
{
    public sealed class PortRangeConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("portMin")]
        public ContentConfigurationElement<int> PortMin => (ContentConfigurationElement<int>)this["portMin"];

        [ConfigurationProperty("portMax")]
        public ContentConfigurationElement<int> PortMax => (ContentConfigurationElement<int>)this["portMax"];

        public PortRange ReadPortRange()
        {
            return new PortRange(PortMin.Value, PortMax.Value);
        }
    }
}
