using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public static partial class KitHubActions
    {
        /// <summary>
        /// Names of the loadable (.rfa) families in the project, sorted, for a kit's family steps.
        /// </summary>
        internal static JArray LoadRfaFamilyNames(Document doc)
        {
            var names = new JArray();
            if (doc == null) return names;
            try
            {
                foreach (string name in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => !f.IsInPlace && !string.IsNullOrEmpty(f.Name))
                    .Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                    names.Add(name);
            }
            catch { }
            return names;
        }
    }
}
