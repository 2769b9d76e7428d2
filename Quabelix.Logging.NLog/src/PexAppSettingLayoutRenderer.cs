/*
 * Writes an application setting from ConfigurationManager.AppSettings, looked up by the key that
 * the Item layout renders for each event. If that key renders empty or the setting is missing, the
 * Default layout is rendered instead, and nothing is written when Default is unset.
 */
using System.Text;
using NLog;
using NLog.Layouts;
using NLog.Config;
using NLog.LayoutRenderers;
using System.Configuration;

namespace Quabelix.Logging.NLog
{
    [LayoutRenderer("pex-appsetting")]
    public class PexAppSettingLayoutRenderer : LayoutRenderer
    {

        [RequiredParameter]
        [DefaultParameter]
        public Layout Item { get; set; }

        public Layout Default { get; set; }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            string item = Item.Render(logEvent);

            string setting = string.IsNullOrEmpty(item)
                ? null
                : ConfigurationManager.AppSettings[item];

            string writeString = setting ?? Default?.Render(logEvent);
            builder.Append(writeString);
        }
    }
}
