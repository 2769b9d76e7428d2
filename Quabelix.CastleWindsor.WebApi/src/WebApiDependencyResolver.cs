using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;
using Castle.Windsor;
using IDependencyResolver = System.Web.Http.Dependencies.IDependencyResolver;

namespace Quabelix.CastleWindsor.WebApi
{
  /// <summary>
  /// Root resolver only hands out scopes; all resolving happens inside a WebApiDependencyScope so
  /// instances can be released per request.
  /// </summary>
  public class WebApiDependencyResolver : IDependencyResolver
  {
    private IKernel Kernel { get; }

    public WebApiDependencyResolver(IKernel kernel)
    {
      this.Kernel = kernel;
    }

    public WebApiDependencyResolver(IWindsorContainer container)
      : this(container.Kernel)
    {
    }

    ~WebApiDependencyResolver()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    public IDependencyScope BeginScope()
    {
      return new WebApiDependencyScope(this.Kernel);
    }

    public object GetService(Type serviceType)
    {
      // Returning null lets Web API fall back to its own default services for anything asked of
      // the root.
      return null;
    }

    public IEnumerable<object> GetServices(Type serviceType)
    {
      return Enumerable.Empty<object>();
    }

    protected virtual void Dispose(bool disposing)
    {
    }
  }
}
