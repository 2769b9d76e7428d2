/*
 * Adapts the asynchronous service interface to synchronous hooks: each async method runs its hook
 * on the calling thread and returns an already completed task.
 */
using System.Threading.Tasks;

namespace Quabelix.Gateway.Service
{
  public abstract class AbstractService : Quabelix.AppServices.IService
  {
    public virtual string ServiceName => null;

    /// <summary>
    /// Not virtual, so subclasses can change initialisation only by overriding Init.
    /// </summary>
    public Task InitAsync()
    {
      Init();
      return Task.CompletedTask;
    }

    public virtual Task StartAsync()
    {
      Start();
      return Task.CompletedTask;
    }

    public virtual Task StopAsync()
    {
      Stop();
      return Task.CompletedTask;
    }

    public virtual void Init() { }
    public virtual void Start() { }
    public virtual void Stop() {}
  }
}
