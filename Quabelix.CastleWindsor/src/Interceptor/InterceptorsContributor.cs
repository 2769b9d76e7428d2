/*
 * Adds the given interceptors to every component model that a supplied predicate accepts. When the
 * contributor is added to the kernel's model builder, ProcessModel runs once per built model.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.ModelBuilder;
using System;

namespace Quabelix.CastleWindsor.Interceptor
{
    public class InterceptorsContributor : IContributeComponentModelConstruction
    {
        private readonly Predicate<ComponentModel> predicate;

        private readonly InterceptorReference[] interceptors;

        public InterceptorsContributor(Predicate<ComponentModel> predicate, InterceptorReference[] interceptors)
        {
            this.predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
            this.interceptors = interceptors ?? throw new ArgumentNullException(nameof(interceptors));
        }

        /// <inheritdoc />
        public void ProcessModel(IKernel kernel, ComponentModel model)
        {
            if (!predicate(model))
            {
                return;
            }

            foreach (var interceptor in interceptors)
            {
                model.Interceptors.AddIfNotInCollection(interceptor);
            }
        }
    }
}
