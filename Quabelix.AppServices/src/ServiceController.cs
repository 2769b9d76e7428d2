/*
 * Drives each object the resolver supplies through init, start, stop and release. Starting
 * resolves the objects and gives each a state record. It then awaits InitAsync on all of them
 * before StartAsync on any, both in resolve order. Stopping awaits StopAsync in reverse order,
 * only on objects whose start ran without throwing, and then releases all of them to the resolver,
 * also in reverse. A one-slot semaphore serializes the two calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.AppServices {
  public sealed class ServiceController : IServiceController {
    private readonly IServiceObjectResolver resolver;
    /// <summary>
    /// Set before resolving and never cleared, so a second StartServicesAsync throws even if the
    /// first one failed.
    /// </summary>
    private bool starting;
    /// <summary>
    /// Never cleared, so after any stop call StartServicesAsync throws.
    /// </summary>
    private bool stopping;
    private object[] resolvedServiceInstances;
    private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Keyed by the object itself, so an instance resolved twice shares one record and runs each
    /// step only once.
    /// </summary>
    private Dictionary<object, ServiceObjectState> ServiceObjectStateMap { get; } = new Dictionary<object, ServiceObjectState>();

    public ServiceController(IServiceObjectResolver resolver) {
      this.resolver = resolver;
    }

    public async Task StartServicesAsync() {
      await semaphoreSlim.WaitAsync().ConfigureAwait(false);
      try {
        EnsureNotStarting(nameof(StartServicesAsync));
        EnsureNotStopping(nameof(StartServicesAsync));
        starting = true;
        // Each returned object must implement IService, or the casts in the later steps throw.
        resolvedServiceInstances = resolver.ResolveServiceObjects();
        foreach (var instance in resolvedServiceInstances) {
          ServiceObjectStateMap[instance] = new ServiceObjectState();
        }
        await InitServiceObjectsAsync().ConfigureAwait(false);
        await StartServiceObjectsAsync().ConfigureAwait(false);
      } finally {
        semaphoreSlim.Release();
      }
    }

    public async Task StopServicesAsync() {
      await semaphoreSlim.WaitAsync().ConfigureAwait(false);
      try {
        stopping = true;
        // Null if start never got as far as resolving, and then this call only sets the stopping
        // flag.
        if (resolvedServiceInstances != null) {
          await StopServiceObjectsAsync().ConfigureAwait(false);
          DisposeServiceObjects();
        }
      } finally {
        semaphoreSlim.Release();
      }
    }

    public void Dispose() {
      semaphoreSlim.Dispose();
    }

    private async Task InitServiceObjectsAsync() {
      foreach (var instance in resolvedServiceInstances) {
        var state = ServiceObjectStateMap[instance];
        var service = (IService)instance;
        if (state.TrySetInitMethodInvoked()) {
          await service.InitAsync().ConfigureAwait(false);
        }
      }
    }

    private async Task StartServiceObjectsAsync() {
      foreach (var instance in resolvedServiceInstances) {
        var state = ServiceObjectStateMap[instance];
        var service = (IService)instance;
        if (state.TrySetStartMethodInvoked()) {
          try {
            await service.StartAsync().ConfigureAwait(false);
          } catch (Exception) {
            state.SetStartMethodFailed();
            throw;
          }
        }
      }
    }

    private async Task StopServiceObjectsAsync() {
      var lastResolvedServiceInstances = resolvedServiceInstances.Reverse();
      foreach (var instance in lastResolvedServiceInstances) {
        var state = ServiceObjectStateMap[instance];
        var service = (IService)instance;
        // Returns false only if StartAsync was already called, so a never-started object gets the
        // flag set here and is skipped. Example: with A, B, C resolved and B throwing on start, C
        // is skipped as never started, B is skipped as failed, and only A is stopped.
        if (!state.TrySetStartMethodInvoked()) {
          if (state.GetStartMethodFailed()) {
            continue;
          }
          if (state.TrySetStopMethodInvoked()) {
            // If StopAsync throws, the earlier-resolved objects are not stopped and no object is
            // released.
            await service.StopAsync().ConfigureAwait(false);
          }
        }
      }
    }

    private void DisposeServiceObjects() {
      // Releases every object once, whether or not it was started, and a repeated stop releases
      // nothing again.
      var lastResolvedServiceInstances = resolvedServiceInstances.Reverse();
      foreach (var instance in lastResolvedServiceInstances) {
        var state = ServiceObjectStateMap[instance];
        if (state.TrySetDisposeMethodInvoked()) {
          resolver.ReleaseServiceObject(instance);
        }
      }
    }

    private void EnsureNotStarting(string methodName) {
      if (starting) {
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called before starting", methodName));
      }
    }

    private void EnsureNotStopping(string methodName) {
      if (stopping) {
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called before stopping", methodName));
      }
    }

    private class ServiceObjectState {
      private bool initMethodInvoked;
      private bool startMethodInvoked;
      private bool stopMethodInvoked;
      private bool disposeMethodInvoked;
      private bool startMethodFailed;

      public bool TrySetInitMethodInvoked() {
        return TrySetStateBool(ref initMethodInvoked);
      }

      public bool TrySetStartMethodInvoked() {
        return TrySetStateBool(ref startMethodInvoked);
      }

      public bool TrySetStopMethodInvoked() {
        return TrySetStateBool(ref stopMethodInvoked);
      }

      public bool TrySetDisposeMethodInvoked() {
        return TrySetStateBool(ref disposeMethodInvoked);
      }

      public void SetStartMethodFailed() {
        startMethodFailed = true;
      }

      public bool GetStartMethodFailed() {
        return startMethodFailed;
      }

      /// <summary>
      /// True only on the first call for a flag, which stays set afterwards.
      /// </summary>
      private static bool TrySetStateBool(ref bool stateBool) {
        var oldValue = stateBool;
        if (!oldValue) {
          stateBool = true;
        }
        return !oldValue;
      }
    }
  }
}
