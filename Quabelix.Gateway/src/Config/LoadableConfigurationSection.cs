using System.Configuration;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Quabelix.Gateway.Config
{
    /// <summary>Enables loading the configuration section from another configuration, instead of from the default configuration.</summary>
    public abstract class LoadableConfigurationSection : ConfigurationSection
    {
        private readonly Configuration config;

        protected LoadableConfigurationSection(Configuration config)
        {
            this.config = config;
        }

        public abstract string SectionName { get; }

        protected override void Init()
        {
            // We must call this first in order to load the defaults, otherwise we'll get a null reference exception.
            base.Init();

            var section = config.Sections[SectionName];

            if (section != null)
            {
                // Mono gives no raw XML for a section; it is then read from the configuration file itself.
                var rawXml = section.SectionInformation.GetRawXml() ?? XDocument.Load(config.FilePath).Root.Element(SectionName)?.ToString();

                using (var stringReader = new StringReader(rawXml))
                using (var reader = new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit })
                {
                    DeserializeSection(reader);
                }
            }
        }
    }
}
