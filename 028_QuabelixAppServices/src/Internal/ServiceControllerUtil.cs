/*
 * Keeps a boolean flag for each service type in a component model's extended properties, under a
 * string key built from that type, and decides whether a model qualifies for the flag.
 */
using System;
using System.Globalization;
using System.Linq;
using Castle.Core;
using Castle.Core.Configuration;

namespace Quabelix.AppServices.Internal
{
    internal static class ServiceControllerUtil
    {
        public static bool ComponentModelImplementsServiceInterface(ComponentModel model, Type serviceType)
        {
            // Both the implementation and at least one registered service must be assignable, so a
            // component registered only as IFoo yields false even when its implementation class is
            // also an IService.
            return serviceType.IsAssignableFrom(model.Implementation) && model.Services.Any(serviceType.IsAssignableFrom);
        }

        public static bool IsService(ComponentModel model, Type serviceType)
        {
            // A missing entry reads as null and so as false.
            return (bool?)model.ExtendedProperties[GetIsServiceKey(serviceType)] ?? false;
        }

        public static void SetIsService(ComponentModel model, Type serviceType, bool isService)
        {
            model.ExtendedProperties[GetIsServiceKey(serviceType)] = isService;
        }

        private static string GetServiceConfigKeyPrefix(Type serviceType)
        {
            return string.Format(CultureInfo.InvariantCulture, "ServiceController<{0}>", serviceType);
        }

        private static string GetIsServiceKey(Type serviceType)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.IsService", GetServiceConfigKeyPrefix(serviceType));
        }
    }
}
