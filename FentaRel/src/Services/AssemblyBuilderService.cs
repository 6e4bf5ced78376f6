/*
 * Resolves assembly steps to loaded family types and places them in Revit. GetSymbolsForCategory
 * filters the document's family types by Revit category, then by lowercase name keywords. Plan
 * uses it to pick a reducer type and returns a new step list with reducers inserted between
 * neighbours whose sizes differ. Place walks that planned list and creates one family instance per
 * resolvable step at evenly spaced points. It then joins close, facing connectors on consecutive
 * placed instances and builds a text summary. Plan writes nothing to the model, while Place must
 * be called inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Turns an <see cref="EquipmentAssembly"/> into real Revit family instances:
    /// resolves each step to a loaded <see cref="FamilySymbol"/> and lays the parts
    /// out along a line with proper clearance.
    /// MVP scope is deliberately narrow — Plan, Place, and report unmet steps.
    /// </summary>
    public class AssemblyBuilderService
    {
        /// <summary>
        /// Document used for every type lookup and every instance creation; it is fixed at
        /// construction.
        /// </summary>
        private readonly Document _doc;

        public AssemblyBuilderService(Document doc) => _doc = doc;

        /// <summary>
        /// Loaded family types that could satisfy this component category,
        /// matched by family/type name keywords within the Revit categories
        /// that suit the component.
        /// </summary>
        public List<FamilySymbol> GetSymbolsForCategory(AssemblyCategory category)
        {
            var targetBics = GetBuiltInCategoriesFor(category);
            var keywords = GetKeywordsFor(category);

            // Collects every family type in the document and keeps only those whose category id
            // equals one of the target built-in categories. Types with no category are dropped
            // before the id is read.
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(fs => fs.Category != null &&
                             targetBics.Any(b => (int)b == fs.Category.Id.Value))
                .ToList();

            // With no keywords (e.g. straight pipe) just return everything in
            // the right categories.
            if (keywords.Count == 0) return all;

            // Matching is a substring test on family name, a space, then type name, all
            // lowercased, so case is ignored. A single hit on any keyword is enough: a family
            // "Flanged Ball Valve" matches BallValve through "ball valve". The short Elbow90
            // keyword "90" accepts any name containing those two digits.
            return all.Where(fs =>
            {
                string haystack = ((fs.Family?.Name ?? "") + " " + (fs.Name ?? "")).ToLowerInvariant();
                return keywords.Any(k => haystack.Contains(k));
            }).ToList();
        }

        /// <summary>
        /// Maps a component category to the Revit categories its families may live in. Valves,
        /// gauges, strainers and connectors are searched in both accessories and fittings.
        /// Categories not listed fall to the default, which searches equipment, accessories and
        /// fittings together.
        /// </summary>
        private static List<BuiltInCategory> GetBuiltInCategoriesFor(AssemblyCategory c)
        {
            switch (c)
            {
                case AssemblyCategory.Pump:
                    return new() { BuiltInCategory.OST_MechanicalEquipment };
                case AssemblyCategory.Strainer:
                case AssemblyCategory.BallValve:
                case AssemblyCategory.ButterflyValve:
                case AssemblyCategory.CheckValve:
                case AssemblyCategory.FlexConnector:
                case AssemblyCategory.PressureGauge:
                case AssemblyCategory.TempGauge:
                    return new() { BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting };
                case AssemblyCategory.Reducer:
                case AssemblyCategory.Elbow90:
                case AssemblyCategory.Tee:
                    return new() { BuiltInCategory.OST_PipeFitting };
                case AssemblyCategory.StraightPipe:
                    return new() { BuiltInCategory.OST_PipeCurves };
                default:
                    return new()
                    {
                        BuiltInCategory.OST_MechanicalEquipment,
                        BuiltInCategory.OST_PipeAccessory,
                        BuiltInCategory.OST_PipeFitting
                    };
            }
        }

        /// <summary>
        /// Lowercase name fragments per component category. An empty list turns off name filtering
        /// in GetSymbolsForCategory, which is what StraightPipe and any unlisted category get.
        /// </summary>
        private static List<string> GetKeywordsFor(AssemblyCategory c)
        {
            switch (c)
            {
                case AssemblyCategory.Pump:
                    return new List<string> { "pump" };
                case AssemblyCategory.Strainer:
                    return new List<string> { "strainer", "suction diffuser" };
                case AssemblyCategory.BallValve:
                    return new List<string> { "ball valve", "ballvalve" };
                case AssemblyCategory.ButterflyValve:
                    return new List<string> { "butterfly" };
                case AssemblyCategory.CheckValve:
                    return new List<string> { "check valve", "checkvalve", "check_valve" };
                case AssemblyCategory.FlexConnector:
                    return new List<string> { "flex", "braided", "expansion joint", "doublesphere", "metraflex" };
                case AssemblyCategory.PressureGauge:
                    return new List<string> { "pressure gauge", "pressure gage", "gauge_pressure" };
                case AssemblyCategory.TempGauge:
                    return new List<string> { "temp gauge", "temp gage", "thermometer" };
                case AssemblyCategory.Reducer:
                    return new List<string> { "reducer", "transition" };
                case AssemblyCategory.Elbow90:
                    return new List<string> { "elbow", "90" };
                case AssemblyCategory.Tee:
                    return new List<string> { "tee" };
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Pure planning: given the chosen component steps, insert reducer
        /// steps anywhere two neighbors' sizes don't match. No Revit writes —
        /// safe to unit-test and to re-run after swapping a family.
        /// </summary>
        public EquipmentAssembly Plan(EquipmentAssembly input)
        {
            // The input's step list is only read; the result is a new assembly that copies the
            // name and flow direction and builds its own step list.
            var planned = new EquipmentAssembly
            {
                Name = input.Name,
                FlowDirection = input.FlowDirection
            };
            // Looked up once for the whole plan; every inserted reducer takes the first match in
            // the list, whatever that type's own sizes are.
            var reducerTypes = GetSymbolsForCategory(AssemblyCategory.Reducer);

            for (int i = 0; i < input.Steps.Count; i++)
            {
                planned.Steps.Add(input.Steps[i]);

                // The last step has no downstream neighbour, so only the boundaries between steps
                // are checked.
                if (i < input.Steps.Count - 1)
                {
                    double down = input.Steps[i].DownstreamSizeFt;
                    double up = input.Steps[i + 1].UpstreamSizeFt;
                    // Tolerance is 1/384 ft, i.e. 1/32 inch. The test is a negated <=, so a NaN
                    // size also counts as a mismatch. Example: a 6" outlet (0.5 ft) feeding a 4"
                    // inlet (0.3333 ft) differs by about 0.167 ft, so a step labelled "Reducer 6"
                    // → 4"" goes between them.
                    if (!(Math.Abs(down - up) <= 1.0 / 384.0))
                    {
                        var reducerType = reducerTypes.FirstOrDefault();
                        // With no reducer family loaded, the step is still inserted with a null
                        // type id and the warning flag set. Place counts it as a size-mismatch
                        // warning and leaves its slot empty.
                        planned.Steps.Add(new AssemblyStep
                        {
                            Category = AssemblyCategory.Reducer,
                            DisplayName = $"Reducer {SizeLabel(down)} → {SizeLabel(up)}",
                            FamilySymbolId = reducerType?.Id,
                            UpstreamSizeFt = down,
                            DownstreamSizeFt = up,
                            IsAutoReducer = true,
                            HasSizeMismatchWarning = reducerType == null
                        });
                    }
                }
            }
            return planned;
        }

        /// <summary>
        /// Places the planned steps in a line centered on <paramref name="centerPoint"/>
        /// (horizontal at the click elevation), then connects touching ends.
        /// Must run inside a transaction.
        /// </summary>
        public AssemblyPlacementResult Place(EquipmentAssembly assembly, XYZ centerPoint)
        {
            var result = new AssemblyPlacementResult();
            if (assembly?.Steps == null || assembly.Steps.Count == 0)
            {
                result.Summary = "Empty assembly — nothing to place.";
                return result;
            }

            // Even gaps — proper clearance between parts for connections and access.
            const double gapFt = 1.5;
            // Slots are 1.5 ft apart and the line is centred on the click point. With 4 steps the
            // span is 4.5 ft, so start sits 2.25 ft back along the direction and the slots fall at
            // -2.25, -0.75, 0.75 and 2.25 ft from the centre.
            double totalSpan = gapFt * (assembly.Steps.Count - 1);
            // A null flow direction falls back to the X axis.
            XYZ dir = (assembly.FlowDirection ?? XYZ.BasisX).Normalize();
            XYZ start = centerPoint - dir.Multiply(totalSpan / 2.0);

            var placed = new List<Element>();
            for (int i = 0; i < assembly.Steps.Count; i++)
            {
                var step = assembly.Steps[i];
                // The slot position is computed before any skip, so a skipped step still leaves
                // its 1.5 ft slot empty and later parts keep their places.
                XYZ at = start + dir.Multiply(gapFt * i);

                if (step.HasSizeMismatchWarning)
                {
                    result.SizeMismatchWarnings++;
                    continue;
                }
                // Steps without a chosen type are skipped silently; they show only as a shortfall
                // in the summary's placed count.
                if (step.FamilySymbolId == null || step.FamilySymbolId == ElementId.InvalidElementId)
                    continue;

                var symbol = _doc.GetElement(step.FamilySymbolId) as FamilySymbol;
                if (symbol == null) continue;
                // Inactive types are activated before an instance of them is created.
                if (!symbol.IsActive) symbol.Activate();

                try
                {
                    // This overload takes only the point, the type and the structural type. An
                    // exception here only drops this one part from the placed list.
                    var fi = _doc.Create.NewFamilyInstance(
                        at, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    if (fi != null)
                    {
                        placed.Add(fi);
                        result.PlacedElementIds.Add(fi.Id);
                    }
                }
                catch
                {
                    // A part that won't place (e.g. level mismatch) is reported, not fatal.
                }
            }

            // Only instances that were actually created are passed on. Connection attempts
            // therefore run between consecutive placed parts, which may sit two or more slots
            // apart when steps between them were skipped.
            result.ConnectionsMade = ConnectAdjacent(placed);
            result.Summary = BuildSummary(assembly, result);
            return result;
        }

        /// <summary>
        /// Walk adjacent placed parts and join their facing (anti-parallel) ends.
        /// </summary>
        private int ConnectAdjacent(List<Element> placed)
        {
            // For each consecutive pair, picks the closest pair of free end connectors that face
            // each other and have compatible shapes, then joins them. The return value counts only
            // successful joins.
            int made = 0;
            for (int i = 0; i < placed.Count - 1; i++)
            {
                var aConns = ConnectorHelper.GetEndConnectors(placed[i]);
                var bConns = ConnectorHelper.GetEndConnectors(placed[i + 1]);

                Connector bestA = null, bestB = null;
                double bestDist = double.MaxValue;

                foreach (var a in aConns)
                {
                    if (a.IsConnected) continue;
                    foreach (var b in bConns)
                    {
                        if (b.IsConnected) continue;
                        if (!ConnectorHelper.IsAntiParallelTo(a, b, 0.01)) continue;
                        if (!ConnectorHelper.IsShapeCompatible(a, b)) continue;
                        double d = ConnectorHelper.DistanceToSafe(a, b);
                        // A NaN distance is never chosen, so a connector pair whose distance
                        // cannot be measured is ignored.
                        if (!double.IsNaN(d) && d < bestDist)
                        {
                            bestDist = d;
                            bestA = a;
                            bestB = b;
                        }
                    }
                }

                // Only join if the two bodies are essentially already abutting.
                if (bestA != null && bestB != null && bestDist <= 2.0 / 24.0)
                {
                    // A join is tried only when the closest pair lies within 2/24 ft, i.e. 1 inch.
                    // A join that throws is skipped and not counted.
                    try
                    {
                        bestA.ConnectTo(bestB);
                        made++;
                    }
                    catch { }
                }
            }
            return made;
        }

        /// <summary>
        /// Feet rounded to the nearest 1/4" and rendered as an inch string
        /// (0.5 ft → "6", 0.75 ft → "9", 0.6041… ft → "7.25").
        /// </summary>
        public static string SizeLabel(double feet)
        {
            // Multiplying by 48 counts quarter inches; rounding and dividing by 4 snaps to the
            // nearest 1/4 inch. Example: 0.6041 ft × 48 = 28.997, which rounds to 29 and gives
            // 7.25, not whole, so it prints with decimals. 0.5 ft gives 24, then 6, which prints
            // as a whole number.
            double qIn = Math.Round(feet * 12.0 * 4.0) / 4.0;
            return Math.Abs(qIn - Math.Round(qIn)) < 0.001
                ? $"{(int)Math.Round(qIn)}\""
                : $"{qIn:0.##}\"";
        }

        private static string BuildSummary(EquipmentAssembly assembly, AssemblyPlacementResult r)
        {
            var sb = new System.Text.StringBuilder();
            // The denominator is the planned step count with auto reducers included, so unresolved
            // and warning steps appear as the shortfall.
            sb.AppendLine($"Placed: {r.PlacedElementIds.Count} of {assembly.Steps.Count} step(s)");
            sb.AppendLine($"Connections made: {r.ConnectionsMade}");
            if (r.SizeMismatchWarnings > 0)
                sb.AppendLine($"Size-mismatch warnings (gaps): {r.SizeMismatchWarnings}");
            return sb.ToString();
        }
    }
}
