/*
 * Supplies the service objects to run and takes each one back for release.
 */
using JetBrains.Annotations;

namespace Quabelix.AppServices {
  [PublicAPI]
  public interface IServiceObjectResolver {
    object[] ResolveServiceObjects();
    void ReleaseServiceObject(object instance);
  }
}
