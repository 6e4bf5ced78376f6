using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>The project's loadable families a header's family step can place.</summary>
        private static JObject EquipmentHeaderListRfaFamilies(Document doc, JObject payload)
        {
            return new JObject { ["items"] = KitHubActions.LoadRfaFamilyNames(doc) };
        }

        /// <summary>
        /// Library .rfa files whose name contains the hint, for a family step whose family is not
        /// loaded yet.
        /// </summary>
        private static JObject EquipmentHeaderListRfaCandidates(Document doc, JObject payload)
        {
            var items = new JArray();
            string hint = (string)payload?["hint"];
            if (doc == null || string.IsNullOrWhiteSpace(hint)) return new JObject { ["items"] = items };
            try
            {
                foreach (string path in new FamilyLibraryService(doc).FindAllRfaByNameContains(hint))
                    items.Add(new JObject { ["name"] = System.IO.Path.GetFileNameWithoutExtension(path), ["path"] = path });
            }
            catch { }
            return new JObject { ["items"] = items };
        }
    }
}
