using System.Collections.Generic;
using NLog;
using Microsoft.Azure.Cosmos.Table;

namespace Quabelix.NLog.Extensions.AzureStorage
{
    public class DictionaryBasedTableEntity : ITableEntity
    {
        const int MaximumTableKeyLength = 255;

        readonly IDictionary<string, object> dictionary;

        public DictionaryBasedTableEntity(string partitionKey, string rowKey, IDictionary<string, object> dictionary)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
            this.dictionary = dictionary;
        }

        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public System.DateTimeOffset Timestamp { get; set; }

        public string ETag { get; set; }

        /// <summary>
        /// Copies the properties read from the entry in Azure Table Storage into the underlying dictionary.
        /// </summary>
        /// <param name="properties">A collection of entities read from the entry in Azure Table Storage</param>
        /// <param name="operationContext">Ignored by this implementation</param>
        public void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext)
        {
            foreach (var property in properties)
                dictionary[property.Key] = property.Value.PropertyAsObject;
        }

        /// <summary>
        /// Converts the values of the underlying dictionary to entity properties
        /// which will later be persisted in Azure.
        /// </summary>
        /// <param name="operationContext">Ignored by this implementation</param>
        /// <returns>A collection of entities to be entered in Azure Table Storage</returns>
        public IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext)
        {
            var properties = new Dictionary<string, EntityProperty>();
            foreach (var entry in dictionary)
            {
                var prop = EntityProperty.CreateEntityPropertyFromObject(entry.Value);
                if (prop != null)
                {
                    // If the EntityProperty can't be created from the object, it means it can't be serialized either
                    // because it's an unknown type so we skip the property then (it will only exist in the local log).
                    var propName = entry.Key;
                    if (propName.Length > MaximumTableKeyLength)
                    {
                        // In case the property name is too long, we can't save it so we skip the property.
                        continue;
                    }

                    if (!CSharpIdentifierValidator.IsValidIdentifier(propName))
                        continue;
                    properties.Add(propName, prop);
                }
            }
            return properties;
        }
    }
}
