// Stand-in for the Revit API: finds the host's external services.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExternalService
{
    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, MultiServerService> Services = new Dictionary<ExternalServiceId, MultiServerService>
        {
            [ExternalServices.BuiltInExternalServices.DirectContext3DService] =
                new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService)
        };

        /// <summary>
        /// Only the DirectContext3D service is known here, so any other id gives null, while Revit
        /// provides many more services.
        /// </summary>
        public static MultiServerService GetService(ExternalServiceId serviceId) =>
            Services.TryGetValue(serviceId, out var service) ? service : null;
    }
}
