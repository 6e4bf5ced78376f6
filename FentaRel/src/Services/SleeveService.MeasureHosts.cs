using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>The walls, slabs and foundations of this model and its loaded links, with what cuts them, in
        /// world coordinates. Null when one could not be measured; why then says so.</summary>
        private List<MeasureHost> MeasureHosts(out string why)
        {
            var scan = new HostMeasureScan();
            scan.made = new List<BuiltInCategory> { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation };
            scan.madeIds = new HashSet<long>(scan.made.Select(c => (long)c));
            var docs = new List<(Document doc, Transform t)> { (_doc, null) };
            foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linked = null;
                try { linked = link.GetLinkDocument(); } catch { }
                // An unloaded link has no document and nothing of it can be measured here.
                if (linked != null) docs.Add((linked, link.GetTotalTransform()));
            }
            foreach (var (doc, t) in docs)
                if (!scan.ScanDocument(doc, t))
                {
                    DiagLog("Sleeve hosts could not be measured: " + scan.why);
                    why = scan.kind ?? Unmeasured;
                    return null;
                }
            why = null;
            return scan.list;
        }

        private sealed partial class HostMeasureScan
        {
            internal string why;
            internal string kind;
            internal List<MeasureHost> list = new List<MeasureHost>();
            internal List<BuiltInCategory> made;
            internal HashSet<long> madeIds;
            internal Func<ElementId, bool> madeCategoryFilter;
        }
    }
}
