/*
 * Finds or swaps the MVC feature provider for one feature type on an ApplicationPartManager.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApplicationParts;

namespace Quabelix.Web.AspNetCore
{
    public static class ApplicationPartManagerExtensions
    {
        public static IApplicationFeatureProvider<TFeature> GetFeatureProvider<TFeature>(this ApplicationPartManager partManager)
        {
            // Single throws when no provider, or more than one provider, handles TFeature.
            return partManager.FeatureProviders.OfType<IApplicationFeatureProvider<TFeature>>().Single();
        }

        public static void ReplaceFeatureProvider<TFeature>(this ApplicationPartManager partManager, IApplicationFeatureProvider<TFeature> featureProvider)
        {
            // ToList copies the matches first, so removing from FeatureProviders does not change
            // the sequence being enumerated; afterwards the given provider is the only one for
            // TFeature, added at the end of the list.
            foreach (var replaced in partManager.FeatureProviders.OfType<IApplicationFeatureProvider<TFeature>>().ToList())
            {
                partManager.FeatureProviders.Remove(replaced);
            }

            partManager.FeatureProviders.Add(featureProvider);
        }
    }
}
