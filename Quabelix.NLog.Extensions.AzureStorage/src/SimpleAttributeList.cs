/*
 * Configuration items that pair a name with an NLog layout, plus a list of them filled from nested
 * "attribute" elements; they only hold configured values.
 */
using System.Collections.Generic;
using NLog.Config;

namespace Quabelix.NLog.Extensions.AzureStorage
{
    [NLogConfigurationItem]
    [ThreadAgnostic]
    [ThreadSafe]
    public class SimpleAttribute
    {
        /// <summary>
        /// Starts with nulls; NLog then sets Name and Layout from the configuration.
        /// </summary>
        public SimpleAttribute() : this(null, null)
        {
        }

        public SimpleAttribute(string name, global::NLog.Layouts.Layout layout)
        {
            Name = name;
            Layout = layout;
        }

        [RequiredParameter]
        public string Name { get; set; }

        [RequiredParameter]
        public global::NLog.Layouts.Layout Layout { get; set; }

        /// <summary>
        /// Defaults to false, as a bool property does.
        /// </summary>
        public bool IncludeEmptyValue { get; set; }
    }

    [NLogConfigurationItem]
    [ThreadAgnostic]
    [ThreadSafe]
    public class SimpleAttributeList
    {
        /// <summary>
        /// Each nested "attribute" element becomes a SimpleAttribute added to this list.
        /// </summary>
        [ArrayParameter(typeof(SimpleAttribute), "attribute")]
        public IList<SimpleAttribute> Attributes { get; } = new List<SimpleAttribute>();
    }
}
