/*
 * Registers the MCU signalling components with the Castle Windsor container: an API handler
 * factory, typed factories that create call legs and offer/answer helpers on demand, and the MCU
 * API controllers.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.Gateway.Core.Web;
using Quabelix.McuApi;
using Quabelix.Web.AspNetCore.CastleWindsor;

namespace Quabelix.Gateway.Signalling.Mcu
{
  /// <summary>
  /// The Castle Windsor installer for the Mcu signalling module.
  /// </summary>
  public class WindsorInstaller : IWindsorInstaller
  {
    /// <summary>
    /// Performs the installation in the <see cref="IWindsorContainer"/>.
    /// </summary>
    /// <param name="container">The container.</param>
    /// <param name="store">The configuration store.</param>
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      // A single handler factory instance is shared for the container's lifetime.
      container.Register(
                  Component.For<IMcuApiHandlerFactory>().ImplementedBy<McuApiHandlerFactory>().LifestyleSingleton()
                );

      // AsFactory lets Windsor supply the factory. Each call to it creates a new transient
      // McuCallLeg, with dependencies the caller does not pass resolved by the container.
      container.Register(
                  Component.For<IMcuCallLegFactory>().AsFactory(),
                  Component.For<IInternalMcuCallLeg>().ImplementedBy<McuCallLeg>()
                           .LifestyleTransient()
                );

      // Transient, so each Create yields a new OfferAnswer with fresh SRTP keys; McuCallLeg
      // releases each one through the factory after use.
      container.Register(
                  Component.For<IOfferAnswerFactory>().AsFactory(),
                  Component.For<IOfferAnswer>().ImplementedBy<OfferAnswer>()
                           .LifestyleTransient()
                );

      // Every class in this assembly deriving from McuApiController is registered, with one
      // instance per ASP.NET Core request.
      container.Register(
                  Classes.FromThisAssembly().BasedOn<McuApiController>().Configure(x => x.LifestylePerAspNetCoreRequest())
                );
    }
  }
}
