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
        // ================= SLEEVE FAMILIES =================

        /// <summary>
        /// "Generate Round Sleeve" / "Generate Rect Sleeve": loads FentaRel_Sleeve_RD.rfa or
        /// FentaRel_Sleeve_SQ.rfa from the bundle (payload shape "round", else rectangular), through
        /// the sleeve service's own folder search (user data, bundle R&lt;version&gt;, bundle).
        /// </summary>
        private static JObject SleevesGenerateFamily(UIApplication uiapp, Document doc, JObject p)
        {
            string name = IsRoundPayload(p) ? "FentaRel_Sleeve_RD" : "FentaRel_Sleeve_SQ";
            return LoadSleeveFamily(doc, name, svc =>
            {
                svc.TryAutoLoadHiltiFireSleeveFamily(name);
                return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>Loads the round (pipe) or rectangular (duct) sleeve tag family, as sleeve tagging does.</summary>
        private static JObject SleevesGenerateTagFamily(UIApplication uiapp, Document doc, JObject p)
        {
            bool round = IsRoundPayload(p);
            return LoadSleeveFamily(doc, round ? "FentaRel_PipeSleeveTag" : "FentaRel_DuctSleeveTag",
                svc => svc.EnsureSleeveTagSymbol(round) != null);
        }

        private static bool IsRoundPayload(JObject p)
            => string.Equals((string)p?["shape"] ?? "round", "round", StringComparison.OrdinalIgnoreCase);

        private static JObject LoadSleeveFamily(Document doc, string familyName, Func<SleeveService, bool> load)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            using (var tx = new Transaction(doc, "Load " + familyName))
            {
                tx.Start();
                if (load(new SleeveService(doc))) { tx.Commit(); return new JObject { ["ok"] = true, ["family"] = familyName }; }
                tx.RollBack();
            }
            return new JObject { ["ok"] = false, ["error"] = familyName + ".rfa was not found in the add-in's sleeve family folders." };
        }
    }
}
