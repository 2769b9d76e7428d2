// Stand-in for the communications SDK's resource events: a resource's old and new state, and the
// resources added to or removed from a collection.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Graph.Communications.Resources
{
    public delegate void ResourceEventHandler<in TSender, TResource>(TSender sender, ResourceEventArgs<TResource> e);

    public delegate void CollectionEventHandler<in TSender, TResource>(TSender sender, CollectionEventArgs<TResource> e);

    public class ResourceEventArgs<TResource>
    {
        public ResourceEventArgs(TResource oldResource, TResource newResource)
        {
            OldResource = oldResource;
            NewResource = newResource;
        }

        public TResource OldResource { get; }

        public TResource NewResource { get; }
    }

    public class CollectionEventArgs<TResource>
    {
        public CollectionEventArgs(IEnumerable<TResource> addedResources, IEnumerable<TResource> removedResources)
        {
            AddedResources = addedResources.ToList();
            RemovedResources = removedResources.ToList();
        }

        public IReadOnlyList<TResource> AddedResources { get; }

        public IReadOnlyList<TResource> RemovedResources { get; }
    }
}
