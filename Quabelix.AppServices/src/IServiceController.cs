/*
 * Starts and stops a whole set of services, and is disposable when finished.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Quabelix.AppServices {
  [PublicAPI]
  public interface IServiceController : IDisposable {
    Task StartServicesAsync();
    Task StopServicesAsync();
  }
}
