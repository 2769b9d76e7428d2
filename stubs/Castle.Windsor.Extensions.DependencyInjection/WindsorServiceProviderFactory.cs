// Stand-in for Castle.Windsor.Extensions.DependencyInjection (not served): a Castle Windsor container
// as the generic host's service provider. Every Microsoft registration is registered into Windsor, so
// Windsor builds them with dependencies that only Windsor knows and the reverse; for a single resolve
// the last registration of a service wins; enumerables hold Windsor's registrations too.
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.MicroKernel.Lifestyle;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using Microsoft.Extensions.DependencyInjection;
using ServiceDescriptor = Microsoft.Extensions.DependencyInjection.ServiceDescriptor;

namespace Castle.Windsor.Extensions.DependencyInjection
{
    public class WindsorServiceProviderFactory : IServiceProviderFactory<IWindsorContainer>
    {
        public IWindsorContainer CreateBuilder(IServiceCollection services)
        {
            var container = new WindsorContainer();
            container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel, true));
            var provider = new WindsorServiceProvider(container);
            container.Register(
                Component.For<IServiceProvider, ISupportRequiredService>().Instance(provider),
                Component.For<IServiceScopeFactory>().Instance(new WindsorServiceScopeFactory(container)));

            var lastOfService = services
                .Select((descriptor, index) => (descriptor, index))
                .GroupBy(entry => entry.descriptor.ServiceType)
                .ToDictionary(group => group.Key, group => group.Last().index);
            for (var index = 0; index < services.Count; index++)
            {
                container.Register(ToRegistration(services[index], provider, lastOfService[services[index].ServiceType] == index));
            }

            return container;
        }

        public IServiceProvider CreateServiceProvider(IWindsorContainer container)
        {
            return container.Resolve<IServiceProvider>();
        }

        private static IRegistration ToRegistration(ServiceDescriptor descriptor, IServiceProvider provider, bool isDefault)
        {
            var registration = Component.For(descriptor.ServiceType).Named(Guid.NewGuid().ToString("N"));
            if (descriptor.ImplementationInstance != null)
            {
                registration = registration.Instance(descriptor.ImplementationInstance);
            }
            else if (descriptor.ImplementationFactory != null)
            {
                registration = registration.UsingFactoryMethod(_ => descriptor.ImplementationFactory(provider));
            }
            else
            {
                registration = registration.ImplementedBy(descriptor.ImplementationType).PropertiesIgnore(_ => true);
            }

            if (isDefault)
            {
                registration = registration.IsDefault();
            }

            switch (descriptor.Lifetime)
            {
                case ServiceLifetime.Singleton:
                    return registration.LifestyleSingleton();
                case ServiceLifetime.Scoped:
                    return registration.LifestyleScoped();
                default:
                    return registration.LifestyleTransient();
            }
        }
    }

    internal class WindsorServiceProvider : IServiceProvider, ISupportRequiredService, IDisposable
    {
        private readonly IWindsorContainer container;

        public WindsorServiceProvider(IWindsorContainer container)
        {
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                return container.ResolveAll(serviceType.GetGenericArguments()[0]);
            }

            return container.Kernel.HasComponent(serviceType) ? container.Resolve(serviceType) : null;
        }

        public object GetRequiredService(Type serviceType)
        {
            // A service Windsor lacks is resolved anyway so that Windsor throws
            // ComponentNotFoundException, where Microsoft's GetRequiredService throws
            // InvalidOperationException.
            return GetService(serviceType) ?? container.Resolve(serviceType);
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }

    internal class WindsorServiceScopeFactory : IServiceScopeFactory
    {
        private readonly IWindsorContainer container;

        public WindsorServiceScopeFactory(IWindsorContainer container)
        {
            this.container = container;
        }

        public IServiceScope CreateScope()
        {
            return new WindsorServiceScope(container);
        }

        private sealed class WindsorServiceScope : IServiceScope
        {
            private readonly IDisposable scope;

            public WindsorServiceScope(IWindsorContainer container)
            {
                scope = container.BeginScope();
                // The scope's ServiceProvider is the one root provider registered in
                // CreateBuilder, not a provider bound to this scope; scoped services resolve
                // through Windsor's ambient scope begun here, unlike Microsoft's container, where
                // each scope has a provider of its own.
                ServiceProvider = container.Resolve<IServiceProvider>();
            }

            public IServiceProvider ServiceProvider { get; }

            public void Dispose()
            {
                scope.Dispose();
            }
        }
    }
}
