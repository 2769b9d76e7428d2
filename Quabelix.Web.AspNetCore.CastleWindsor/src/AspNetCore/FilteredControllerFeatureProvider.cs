/*
 * Wraps MVC's controller discovery and keeps only the controllers the filter accepts, so that each
 * web server serves its own controllers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Quabelix.Web.AspNetCore
{
    public class FilteredControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
    {
        private readonly IApplicationFeatureProvider<ControllerFeature> inner;

        private readonly Predicate<Type> filter;

        public FilteredControllerFeatureProvider(IApplicationFeatureProvider<ControllerFeature> inner, Predicate<Type> filter)
        {
            // Both arguments are required, so PopulateFeature can call them without null checks.
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.filter = filter ?? throw new ArgumentNullException(nameof(filter));
        }

        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
        {
            // The inner provider fills the feature first; this method then only removes entries
            // and never adds any.
            inner.PopulateFeature(parts, feature);
            // The ToList snapshot is needed because removing from feature.Controllers while
            // enumerating it would throw. A type is dropped when the filter returns false for it.
            foreach (var controller in feature.Controllers.Where(controller => !filter(controller.AsType())).ToList())
            {
                feature.Controllers.Remove(controller);
            }
        }
    }
}
