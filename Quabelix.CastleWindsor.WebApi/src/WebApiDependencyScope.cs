using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;

namespace Quabelix.CastleWindsor.WebApi
{
  public class WebApiDependencyScope : IDependencyScope
  {
    private bool disposed;
    private List<object> ResolvedInstances { get; } = new List<object>();

    private IKernel Kernel { get; }
    private IDisposable Scope { get; }

    public WebApiDependencyScope(IKernel kernel)
    {
      this.Kernel = kernel;
      // The kernel scope is opened here and only closed in Dispose, so each scope must be
      // disposed.
      this.Scope = kernel.BeginScope();
    }

    ~WebApiDependencyScope()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    public object GetService(Type serviceType)
    {
      if (!this.Kernel.HasComponent(serviceType))
      {
        return null;
      }

      var instance = this.Kernel.Resolve(serviceType);
      // Every resolved instance is tracked so it can be released to the kernel when the scope
      // ends.
      this.ResolvedInstances.Add(instance);

      return instance;
    }

    public IEnumerable<object> GetServices(Type serviceType)
    {
      // The sequence is materialised and stored rather than kept lazy.
      var instances = this.Kernel.ResolveAll(serviceType).Cast<object>();
      this.ResolvedInstances.AddRange(instances);

      return instances.ToList();
    }

    protected virtual void Dispose(bool disposing)
    {
      if (this.disposed)
      {
        return;
      }

      // Set before releasing so a second Dispose call returns at once, even if a release throws.
      this.disposed = true;

      try
      {
        foreach (var resolvedInstance in this.ResolvedInstances)
        {
          this.Kernel.ReleaseComponent(resolvedInstance);
        }
      }
      finally
      {
        // In finally so the kernel scope always closes, even when a release fails.
        this.Scope.Dispose();
      }
    }
  }
}
