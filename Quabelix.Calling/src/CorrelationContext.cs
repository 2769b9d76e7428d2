/*
 * Holds a call's primary correlation id and a set of extra ids, and renders them as comma-joined
 * strings for log scopes. Extra ids are the keys of a concurrent dictionary whose values are
 * unused, so a repeated id is dropped. Each id that is actually added rebuilds both lazy string
 * caches, so the next read of either string property reflects the new set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace Quabelix.Calling
{
  /// <summary>
  /// API for correlating application logic performed related to all sub concerns of a call
  /// </summary>
  public sealed class CorrelationContext
  {
    /// <summary>
    /// Used as a set: every value stored is null. Enumeration order is whatever the concurrent
    /// dictionary yields, not necessarily insertion order.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> additionalCorrelationIds = new ConcurrentDictionary<string, object>();
    /// <summary>
    /// Each add that changes the set replaces these caches with new Lazy instances rather than
    /// clearing them, so a string is built only when first read.
    /// </summary>
    private Lazy<string> correlationIdsStringLazy;
    private Lazy<string> additionalCorrelationIdsStringLazy;
    
    public CorrelationContext(Guid primaryCorrelationId)
    {
      // An all-zero id is rejected; the default constructor supplies a fresh random id instead.
      if (primaryCorrelationId == Guid.Empty)
      {
        throw new ArgumentNullException(nameof(primaryCorrelationId));
      }

      PrimaryCorrelationId = primaryCorrelationId;
      // Must run before either string property is read, or those reads find null Lazy fields.
      UpdateLazyProperties();
    }

    public CorrelationContext()
      : this(Guid.NewGuid())
    {
    }

    public Guid PrimaryCorrelationId { get; }

    /// <summary>The scenario id a call's requests to the Teams calling platform carry: the primary correlation id.</summary>
    public Guid MsScenarioId => PrimaryCorrelationId;

    public IImmutableList<string> AdditionalCorrelationIdList => additionalCorrelationIds.Select(x => x.Key).ToImmutableList();

    public IImmutableList<string> CorrelationIdList
    {
      get
      {
        ImmutableList<string>.Builder correlationIds = ImmutableList.CreateBuilder<string>();
        correlationIds.Add(PrimaryCorrelationId.ToString());
        correlationIds.AddRange(additionalCorrelationIds.Select(x => x.Key));
        return correlationIds.ToImmutable();
      }
    }

    public string CorrelationIdString => this.correlationIdsStringLazy.Value;

    public string AdditionalCorrelationIdString => this.additionalCorrelationIdsStringLazy.Value;

    public void AddCorrelationId(Guid correlationId)
    {
      this.AddCorrelationId(correlationId.ToString());
    }

    public void AddCorrelationId(string correlationId)
    {
      // Matches are exact string comparisons against the default Guid text form, so a null, empty,
      // all-zero or primary id is ignored.
      if (string.IsNullOrEmpty(correlationId) || correlationId == Guid.Empty.ToString() || correlationId == PrimaryCorrelationId.ToString())
      {
        return;
      }

      // TryAdd returns false for a duplicate, which leaves the caches untouched.
      if (this.additionalCorrelationIds.TryAdd(correlationId, null))
      {
        this.UpdateLazyProperties();
      }
    }

    public override string ToString()
    {
      return string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", nameof(CorrelationContext), this.CorrelationIdString);
    }
    
    private void UpdateLazyProperties()
    {
      // With primary a and extras b and c this yields "a,b,c", while the additional string is
      // "b,c"; with no extras the additional string is empty.
      this.correlationIdsStringLazy = new Lazy<string>(() => string.Join(",", this.CorrelationIdList));
      this.additionalCorrelationIdsStringLazy = new Lazy<string>(() => string.Join(",", this.AdditionalCorrelationIdList));
    }
  }
}
