/*
 * Keeps a per-service-type flag on each component model in its ExtendedProperties, under a key
 * built from the type's full name, such as "ServiceStarter<System.IDisposable>.IsService"; a flag
 * that was never set reads as false. It also checks whether a model's implementation and at least
 * one of its services can be assigned to that type.
 */
using System;
using System.Globalization;
using System.Linq;
using Castle.Core;

namespace Quabelix.CastleWindsor.ServiceStarter
{
    internal static class ServiceStarterUtil
    {
        public static bool ComponentModelImplementsServiceInterface(ComponentModel model, Type serviceType)
        {
            return serviceType.IsAssignableFrom(model.Implementation) && model.Services.Any(serviceType.IsAssignableFrom);
        }

        public static bool IsService(ComponentModel model, Type serviceType)
        {
            return (bool?)model.ExtendedProperties[GetIsServiceKey(serviceType)] ?? false;
        }

        public static void SetIsService(ComponentModel model, Type serviceType, bool isService)
        {
            model.ExtendedProperties[GetIsServiceKey(serviceType)] = isService;
        }

        private static string GetIsServiceKey(Type serviceType)
        {
            return string.Format(CultureInfo.InvariantCulture, "ServiceStarter<{0}>.IsService", serviceType);
        }
    }
}
