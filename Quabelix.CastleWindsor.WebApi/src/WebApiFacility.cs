using System.Web.Http;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.Registration;

namespace Quabelix.CastleWindsor.WebApi
{
  public class WebApiFacility : AbstractFacility
  {
    private WebApiDependencyResolver webApiDependencyResolver;

    protected override void Init()
    {
      // One resolver is shared by every configuration this facility produces.
      this.webApiDependencyResolver = new WebApiDependencyResolver(this.Kernel);

      this.Kernel.Register
          (
           Component
             .For<HttpConfiguration>()
             .UsingFactoryMethod
             (
              kernel =>
                {
                  var configuration = new HttpConfiguration
                                      {
                                        DependencyResolver = this.webApiDependencyResolver
                                      };

                  return configuration;
                },
              true
             )
             .LifestyleTransient()
          );
    }
  }
}
