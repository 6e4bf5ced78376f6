/*
 * Groups a summary JSON object with the document's own model reference and the full list of model
 * references.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services;

namespace FentaRel.Services.Coordination
{
    internal sealed class ProjectCompanionSnapshot
    {
        internal JObject Summary;
        internal ModelReference Own;
        internal List<ModelReference> Models;
    }
}
