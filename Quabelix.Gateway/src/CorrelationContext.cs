using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace Quabelix.Gateway
{
    /// <summary>
    /// CorrelationContext is a wrapper around a <see cref="Guid">primary correlation ID</see>
    /// as well as a string collection of additional correlation IDs.
    /// This is meant to be passed around to classes connecting subsequent API calls or performing
    /// a logical and/or temporal chain of actions, to make it possible to trace this back later on,
    /// despite their locality or time difference.
    /// </summary>
    public sealed class CorrelationContext
    {
        /// <summary>
        /// This is a thread-safe string representation of the <see cref="CorrelationIdList"/>. It includes a list
        /// of all correlation IDs, primary and additional, separated by commas. This string
        /// is lazily initialized, so that its value becomes dynamic, despite the get-only accessor.
        /// Lazily initialized multiple times upon addition of new correlation ID.
        /// </summary>
        private Lazy<string> correlationIdsStringLazy;

        /// <summary>
        /// This is a thread-safe string representation of the <see cref="AdditionalCorrelationIdList"/>. It includes a list
        /// of all additional correlation IDs, separated by commas. This string
        /// is lazily initialized, so that its value becomes dynamic, despite the get-only accessor.
        /// Lazily initialized multiple times upon addition of new correlation ID.
        /// </summary>
        private Lazy<string> additionalCorrelationIdsStringLazy;

        /// <summary>
        /// Thread-safe dictionary of additional correlation identifiers.
        /// If there is a need to enumerate this dictionary, it is <b>critically important</b>
        /// to acquire a snapshot of this collection into a sequence to safeguard against
        /// <see cref="InvalidOperationException">InvalidOperationException</see> that could
        /// be thrown if one enumerates the collection while it is being modified concurrently.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> additionalCorrelationIds = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Primary correlation identifier, a GUID, part of this
        /// <see cref="CorrelationContext">CorrelationContext</see>.
        /// </summary>
        public Guid PrimaryCorrelationId { get; }

        /// <summary>
        /// This is a thread-safe copy-on-use list of additional correlation identifiers.
        /// The way it's designed, this can be never null.
        /// It includes all additional correlation IDs, but the primary correlation ID
        /// is not a part of this list.
        /// </summary>
        public IImmutableList<string> AdditionalCorrelationIdList => additionalCorrelationIds.Select(x => x.Key).ToImmutableList();

        /// <summary>
        /// This is a thread-safe copy-on-use list of all correlation identifiers, both primary and additional ones.
        /// The way it's designed, this can be never null and never empty.
        /// It includes both primary and additional correlation IDs.
        /// </summary>
        public IImmutableList<string> CorrelationIdList
        {
            get
            {
                // The primary ID always goes first, so the list is never empty. For example, one
                // added ID gives the form "primary,added" in CorrelationIdString.
                var builder = ImmutableList.CreateBuilder<string>();
                builder.Add(PrimaryCorrelationId.ToString());
                // Select over a ConcurrentDictionary enumerates safely during concurrent writes,
                // but it may or may not include keys added mid-enumeration, and the order is not
                // the insertion order.
                builder.AddRange(additionalCorrelationIds.Select(x => x.Key));
                return builder.ToImmutable();
            }
        }

        /// <summary>
        /// This is a thread-safe string representation of the current <see cref="PrimaryCorrelationId"/>
        /// and the current <see cref="AdditionalCorrelationIdList"/>.
        /// It includes both primary and additional correlation IDs.
        /// </summary>
        public string CorrelationIdString => correlationIdsStringLazy.Value;

        /// <summary>
        /// This is a thread-safe string representation of the current <see cref="AdditionalCorrelationIdList"/>.
        /// It includes all additional correlation IDs.
        /// </summary>
        public string AdditionalCorrelationIdString => additionalCorrelationIdsStringLazy.Value;

        /// <summary>
        /// Creates a new instance of the correlation context with a given primary
        /// correlation identifier.
        /// </summary>
        /// <param name="primaryCorrelationId">The primary correlation identifier to assign.
        /// The value must be non-empty, i.e., it must not equal to <see cref="Guid.Empty" />.
        /// If empty value is provided, <see cref="ArgumentNullException" /> exception
        /// will be thrown.</param>
        /// <exception cref="ArgumentNullException"><paramref name="primaryCorrelationId" /> is empty.</exception>
        public CorrelationContext(Guid primaryCorrelationId)
        {
            // Guid.Empty is rejected because an all-zero primary ID could not tell one chain of
            // operations apart from another in the logs.
            if (primaryCorrelationId == default(Guid))
            {
                // Callers catching ArgumentException also catch this, because
                // ArgumentNullException derives from it.
                throw new ArgumentNullException(nameof(primaryCorrelationId));
            }
            PrimaryCorrelationId = primaryCorrelationId;
            // The Lazy fields must be created before the constructor returns, or reading
            // CorrelationIdString on a new context would dereference null.
            UpdateLazyProperties();
        }

        /// <summary>
        /// Creates a new instance of the correlation context by setting the primary
        /// correlation identifier to a random GUID.
        /// </summary>
        public CorrelationContext() : this(Guid.NewGuid())
        {
        }

        /// <summary>
        /// Adds a new additional correlation id to the context.
        /// </summary>
        /// <param name="correlationId">The GUID correlation identifier to add. If the correlation
        /// identifier already exists in the list, it won't be added the second time.</param>
        public void AddCorrelationId(Guid correlationId)
        {
            AddCorrelationId(correlationId.ToString());
        }

        /// <summary>
        /// Adds a new additional correlation id to the context.
        /// </summary>
        /// <param name="correlationId">The string correlation identifier to add. If the correlation
        /// identifier already exists in the list, it won't be added the second time. Do nothing
        /// if the correlationId is null or empty.</param>
        public void AddCorrelationId(string correlationId)
        {
            if (string.IsNullOrEmpty(correlationId))
            {
                return;
            }
            // TryAdd returns false for a duplicate, so the cached strings are rebuilt only when
            // the set has actually grown. Keys compare ordinally and case-sensitively, so "ABC"
            // and "abc" count as two IDs.
            if(additionalCorrelationIds.TryAdd(correlationId, null))
            {
                // Two threads adding at once may each replace the Lazy fields. Each new Lazy reads
                // the dictionary only when first evaluated, so whichever instance wins still sees
                // every key added before that read.
                UpdateLazyProperties();
            }
        }

        /// <summary>
        /// This shows the primary ID and all additional IDs, comma-joined inside brackets.
        /// </summary>
        public override string ToString() => $"{nameof(CorrelationContext)}[{CorrelationIdString}]";

        /// <summary>
        /// Updates <see cref="correlationIdsStringLazy"/> and <see cref="additionalCorrelationIdsStringLazy"/> to correctly reflect current <see cref="CorrelationIdList"/> and <see cref="AdditionalCorrelationIdList"/> against.
        /// </summary>
        private void UpdateLazyProperties()
        {
            // The strings are built on first read and not in this method, so repeated additions
            // cost nothing until someone formats the context. A Lazy that has already been
            // evaluated keeps its value until the next successful add replaces it.
            correlationIdsStringLazy = new Lazy<string>(() => string.Join(",", CorrelationIdList.Select(x => x.ToString())));
            // With no additional IDs this evaluates to an empty string, not null.
            additionalCorrelationIdsStringLazy = new Lazy<string>(() => string.Join(",", AdditionalCorrelationIdList.Select(x => x.ToString())));
        }
    }
}
