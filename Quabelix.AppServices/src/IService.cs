/*
 * Contract for a service: a name and asynchronous init, start and stop.
 */
using System.Threading.Tasks;

namespace Quabelix.AppServices {
  public interface IService {
    string ServiceName { get; }
    Task InitAsync();
    Task StartAsync();
    Task StopAsync();
  }
}
