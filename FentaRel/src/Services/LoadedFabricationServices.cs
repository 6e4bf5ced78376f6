using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Centralised wrapper around Autodesk.Revit.DB.FabricationConfiguration.GetAllLoadedServices().
    ///
    /// Returns an empty list when there is no configuration or Revit returns null. If Revit
    /// throws while reading the loaded services, the failure is rethrown as an
    /// InvalidOperationException with a readable message.
    /// </summary>
    internal static class LoadedFabricationServices
    {
        /// <summary>
        /// Callers can always enumerate the result; the only failure path is the wrapped
        /// InvalidOperationException, whose message ends with Revit's own text and keeps the
        /// original as inner exception.
        /// </summary>
        internal static IList<FabricationService> Get(FabricationConfiguration configuration)
        {
            if (configuration == null) return new List<FabricationService>();
            try
            {
                // The cast gives both sides of ?? the same static type so the fallback empty list
                // compiles.
                return configuration.GetAllLoadedServices() ?? (IList<FabricationService>)new List<FabricationService>();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Revit could not read the fabrication services loaded in this project. Reopen the tool and retry. " + ex.Message, ex);
            }
        }
    }
}
