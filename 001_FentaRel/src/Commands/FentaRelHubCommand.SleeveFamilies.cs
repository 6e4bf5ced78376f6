using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ================= SLEEVE FAMILIES =================

        /// <summary>
        /// "Generate Round Sleeve" / "Generate Rect Sleeve": loads FentaRel_Sleeve_RD.rfa or
        /// FentaRel_Sleeve_SQ.rfa from the bundle (payload shape "round", else rectangular).
        /// </summary>
        private static JObject SleevesGenerateFamily(UIApplication uiapp, Document doc, JObject p)
            => LoadBundledSleeveFamily(doc, IsRoundPayload(p) ? "FentaRel_Sleeve_RD" : "FentaRel_Sleeve_SQ", "Sleeves");

        /// <summary>Loads the round (pipe) or rectangular (duct) sleeve tag family from the bundle's Tags folder.</summary>
        private static JObject SleevesGenerateTagFamily(UIApplication uiapp, Document doc, JObject p)
            => LoadBundledSleeveFamily(doc, IsRoundPayload(p) ? "FentaRel_PipeSleeveTag" : "FentaRel_DuctSleeveTag", Path.Combine("Sleeves", "Tags"));

        private static bool IsRoundPayload(JObject p)
            => string.Equals((string)p?["shape"] ?? "round", "round", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Searches the user data folder, the bundle's R&lt;version&gt; folder and the bundle folder
        /// (Families\&lt;sub&gt;) in that order, as the sleeve service does, and loads the first copy
        /// this document can load. A family already in the project is left as it is.
        /// </summary>
        private static JObject LoadBundledSleeveFamily(Document doc, string familyName, string sub)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            bool Loaded() => new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Any(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
            if (Loaded()) return new JObject { ["ok"] = true, ["family"] = familyName, ["alreadyLoaded"] = true };

            string bundleDir = Path.Combine(Path.GetDirectoryName(typeof(FentaRelHubCommand).Assembly.Location) ?? "", "Families", sub);
            string version = doc.Application?.VersionNumber ?? "";
            var dirs = new[] { Path.Combine(App.UserDataDir, "Families", sub), string.IsNullOrEmpty(version) ? null : Path.Combine(bundleDir, "R" + version), bundleDir };
            foreach (var dir in dirs.Where(d => d != null))
            {
                var rfa = Path.Combine(dir, familyName + ".rfa");
                if (!File.Exists(rfa) || !FentaRel.Helpers.ElementHelper.RfaLoadableIn(rfa, doc)) continue;
                using (var tx = new Transaction(doc, "Load " + familyName))
                {
                    tx.Start();
                    if (doc.LoadFamily(rfa, out _)) { tx.Commit(); return new JObject { ["ok"] = true, ["family"] = familyName, ["path"] = rfa }; }
                    tx.RollBack();
                }
            }
            return new JObject { ["ok"] = false, ["error"] = familyName + ".rfa was not found in the add-in's Families\\" + sub + " folders." };
        }
    }
}
