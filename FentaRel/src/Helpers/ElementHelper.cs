using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Helpers
{
    /// <summary>
    /// General element collection helpers.
    /// </summary>
    public static class ElementHelper
    {
        /// <summary>
        /// Collects all MEP curves (pipes, ducts, conduits, cable trays, fabrication parts).
        /// </summary>
        public static IList<Element> GetAllMEPCurves(Document doc)
        {
            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_FlexDuctCurves,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_CableTray,
                BuiltInCategory.OST_FabricationPipework,
                BuiltInCategory.OST_FabricationDuctwork,
                BuiltInCategory.OST_FabricationContainment
            };

            return CollectByCategories(doc, categories);
        }

        /// <summary>
        /// Collects all MEP elements: curves + equipment + fittings.
        /// </summary>
        public static IList<Element> GetAllMEPElements(Document doc)
        {
            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_FlexDuctCurves,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_CableTray,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_CableTrayFitting,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_FabricationDuctwork,
                BuiltInCategory.OST_FabricationPipework,
                BuiltInCategory.OST_FabricationContainment,
                BuiltInCategory.OST_FabricationHangers
            };

            return CollectByCategories(doc, categories);
        }

        /// <summary>
        /// Collects fabrication parts from the document.
        /// </summary>
        public static IList<FabricationPart> GetAllFabricationParts(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>()
                .ToList();
        }

        /// <summary>
        /// Collects fabrication parts visible in a specific view.
        /// </summary>
        public static IList<FabricationPart> GetFabricationPartsInView(Document doc, View view)
        {
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>()
                .ToList();
        }

        /// <summary>
        /// Collects all walls in the document.
        /// </summary>
        public static IList<Wall> GetAllWalls(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .ToList();
        }

        /// <summary>True when the family name marks the instance as a sleeve/opening
        /// (sleeve, opening, penetration or core drill).</summary>
        public static bool IsSleeve(FamilyInstance fi)
        {
            if (fi == null || fi.Symbol?.Family == null) return false;
            string fam = fi.Symbol.Family.Name.ToLower();
            return fam.Contains("sleeve") || fam.Contains("opening") || fam.Contains("penetration") || fam.Contains("core drill");
        }

        /// <summary>True when the element is a FentaRel sleeve — a sleeve family instance or a
        /// DirectShape whose comments start with "FentaRel|Sleeve|" (the stamp the sleeve service writes).</summary>
        public static bool IsSleeve(this Element e)
        {
            if (e is FamilyInstance fi) return IsSleeve(fi);
            if (e is DirectShape)
            {
                try { return (e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "")
                        .StartsWith("FentaRel|Sleeve|", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }
            return false;
        }

        /// <summary>Revit year the .rfa was saved with, read from the "Format: 20xx" text
        /// (UTF-16) in the first 4 MB of the file (0 when unreadable).</summary>
        public static int RfaFormatYear(string path)
        {
            try
            {
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    int len = (int)Math.Min(fs.Length, 4 << 20);
                    var b = new byte[len];
                    int r = 0;
                    while (r < len)
                    {
                        int k = fs.Read(b, r, len - r);
                        if (k <= 0) break;
                        r += k;
                    }
                    for (int off = 0; off <= 1 && off < r; off++)
                    {
                        string txt = System.Text.Encoding.Unicode.GetString(b, off, r - off);
                        var m = System.Text.RegularExpressions.Regex.Match(txt, @"Format: (20\d\d)");
                        if (m.Success)
                            return int.Parse(m.Groups[1].Value);
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>True when the file's save format is loadable in the host Revit
        /// (not newer than the host version). Conservative: unknown year or version → true.</summary>
        public static bool RfaLoadableIn(string path, Autodesk.Revit.DB.Document doc)
        {
            int fileYear = RfaFormatYear(path);
            if (fileYear <= 0) return true;
            if (!int.TryParse(doc?.Application?.VersionNumber, out int hostYear) || hostYear <= 0) return true;
            return fileYear <= hostYear;
        }

        /// <summary>Representative point of a sleeve — LocationPoint when there is one, else
        /// the bounding-box centre.</summary>
        public static XYZ GetSleevePoint(Element e)
        {
            try
            {
                if (e?.Location is LocationPoint lp) return lp.Point;
                var bb = e?.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>Sleeves and openings visible in a specific view.</summary>
        public static IList<FamilyInstance> GetSleevesInView(Document doc, View view)
        {
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(IsSleeve)
                .ToList();
        }

        /// <summary>Sleeve elements — family instances AND DirectShapes — visible in a view.</summary>
        public static IList<Element> GetSleeveElementsInView(Document doc, View view)
        {
            var classes = new List<Type> { typeof(FamilyInstance), typeof(DirectShape) };
            return new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticlassFilter(classes))
                .Where(e => IsSleeve(e))
                .ToList();
        }

        /// <summary>Independent tags visible in a view.</summary>
        public static IList<IndependentTag> GetTagsInView(Document doc, View view)
        {
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .ToList();
        }

        /// <summary>
        /// Gets connected elements following connectors recursively in network.
        /// </summary>
        public static HashSet<MEPCurve> GetConnectedNetwork(MEPCurve start)
        {
            var visited = new HashSet<ElementId>();
            var result = new HashSet<MEPCurve>();
            var queue = new Queue<MEPCurve>();

            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                if (!visited.Add(current.Id))
                    continue;

                result.Add(current);

                foreach (Connector conn in current.ConnectorManager.Connectors)
                {
                    if (!conn.IsConnected)
                        continue;

                    foreach (Connector connected in conn.AllRefs)
                    {
                        if (connected.Owner is MEPCurve otherCurve && !visited.Contains(otherCurve.Id))
                        {
                            queue.Enqueue(otherCurve);
                        }
                    }
                }
            }

            return result;
        }

        #region Private Methods

        private static IList<Element> CollectByCategories(Document doc, List<BuiltInCategory> categories)
        {
            var multiCategoryFilter = new ElementMulticategoryFilter(categories);

            return new FilteredElementCollector(doc)
                .WherePasses(multiCategoryFilter)
                .WhereElementIsNotElementType()
                .ToList();
        }

        #endregion
    }
}
