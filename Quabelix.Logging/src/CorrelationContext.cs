/*
 * Keeps one fixed primary Guid plus a growing set of extra string ids, held as keys of a
 * concurrent dictionary whose values stay null. The list properties are rebuilt on each read. The
 * two comma-joined strings come from Lazy fields that UpdateLazyProperties replaces whenever a new
 * id is accepted, so each string is computed once per change rather than once per read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace Quabelix.Logging
{
    public sealed class CorrelationContext
    {
        /// <summary>
        /// Replaced after each accepted id so the cached join never goes stale.
        /// </summary>
        private Lazy<string> correlationIdsStringLazy;

        private Lazy<string> additionalCorrelationIdsStringLazy;

        private readonly ConcurrentDictionary<string, object> additionalCorrelationIds = new ConcurrentDictionary<string, object>();

        public CorrelationContext(Guid primaryCorrelationId)
        {
            if (primaryCorrelationId == Guid.Empty)
            {
                throw new ArgumentNullException(paramName: nameof(primaryCorrelationId));
            }

            this.PrimaryCorrelationId = primaryCorrelationId;

            // Must run here, or the Lazy fields would stay null until the first add.
            this.UpdateLazyProperties();
        }

        public CorrelationContext()
            : this(Guid.NewGuid())
        {
        }

        public Guid PrimaryCorrelationId { get; }

        public IImmutableList<string> AdditionalCorrelationIdList => this.additionalCorrelationIds.Select(selector: x => x.Key).ToImmutableList();

        public IImmutableList<string> CorrelationIdList
        {
            get
            {
                var list = ImmutableList.CreateBuilder<string>();

                list.Add(item: this.PrimaryCorrelationId.ToString());

                // The primary id comes first; the extra ids follow in dictionary enumeration
                // order, which need not match insertion order.
                list.AddRange(items: this.additionalCorrelationIds.Select(selector: x => x.Key));

                return list.ToImmutable();
            }
        }

        public string CorrelationIdString => this.correlationIdsStringLazy.Value;

        public string AdditionalCorrelationIdString => this.additionalCorrelationIdsStringLazy.Value;

        public void AddCorrelationId(Guid correlationId)
        {
            this.AddCorrelationId(correlationId: correlationId.ToString());
        }

        public void AddCorrelationId(string correlationId)
        {
            // Null, empty, empty-Guid text and the primary id are ignored, matched by exact string
            // equality with Guid's default form.
            if (string.IsNullOrEmpty(value: correlationId) || correlationId == Guid.Empty.ToString() || correlationId == this.PrimaryCorrelationId.ToString())
            {
                return;
            }

            // A repeated id makes TryAdd return false, which skips the rebuild.
            if (this.additionalCorrelationIds.TryAdd(key: correlationId, value: null))
            {
                this.UpdateLazyProperties();
            }
        }

        public override string ToString()
        {
            // E.g. primary p plus an added "abc" yields "CorrelationContext[p,abc]".
            return string.Format(
                provider: CultureInfo.InvariantCulture,
                format: "{0}[{1}]",
                arg0: nameof(CorrelationContext),
                arg1: this.CorrelationIdString);
        }

        private void UpdateLazyProperties()
        {
            this.correlationIdsStringLazy = new Lazy<string>(valueFactory: ()
                => string.Join(separator: ",", values: this.CorrelationIdList));

            this.additionalCorrelationIdsStringLazy = new Lazy<string>(valueFactory: ()
                => string.Join(separator: ",", values: this.AdditionalCorrelationIdList));
        }
    }
}
