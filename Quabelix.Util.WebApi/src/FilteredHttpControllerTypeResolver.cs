using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;

namespace Quabelix.Util.WebApi
{
    /// <summary>
    /// Narrows the controllers Web API can route to: only types the inner resolver finds and the
    /// predicate accepts are exposed.
    /// </summary>
    public class FilteredHttpControllerTypeResolver : DefaultHttpControllerTypeResolver
    {
        private readonly IHttpControllerTypeResolver innerResolver;
        private readonly Predicate<Type> controllerFilterPredicate;

        public FilteredHttpControllerTypeResolver(IHttpControllerTypeResolver innerResolver, Predicate<Type> controllerFilterPredicate)
        {
            this.innerResolver = innerResolver;
            this.controllerFilterPredicate = controllerFilterPredicate;
        }
        public override ICollection<Type> GetControllerTypes(IAssembliesResolver assembliesResolver)
        {
            var controllerTypes = innerResolver.GetControllerTypes(assembliesResolver);
            // Filters lazily over the inner result, then copies to a new list so the predicate
            // runs once per type per call.
            return controllerTypes.Where(x => controllerFilterPredicate(x)).ToList();
        }
    }
}
