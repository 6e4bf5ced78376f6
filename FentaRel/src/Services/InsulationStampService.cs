/*
 * Writes each fabrication part's insulation specification name into its FF_Insulation text
 * parameter. The parts can come from the active view, the selection or the whole project. It first
 * binds the spool parameters through SpoolParameterService, then gathers the parts and loads the
 * fabrication configuration to look up names. It writes only values that differ from what is
 * stored and tallies the outcome in StampResult. Any failure before the part loop returns at once
 * with Error set and Ok left false.
 */
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    public class InsulationStampService
    {
        private const string ParamName = "FF_Insulation";

        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly Document                                       _doc;

        /// <summary>
        /// Both arguments are required, and a null throws ArgumentNullException.
        /// </summary>
        public InsulationStampService(
            Autodesk.Revit.ApplicationServices.Application app, Document doc)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <param name="scope">
        /// "view"      — fab parts visible / owned by the active view (the review baseline).
        /// "selection" — only the parts passed in <paramref name="selectionIds"/> (fab parts only;
        ///               anything else is ignored).
        /// "project"   — every fab part in the document.
        /// </param>
        public StampResult StampAll(
            string             scope,
            View               activeView,
            IList<ElementId>   selectionIds)
        {
            var result = new StampResult();

            // 1. Make sure the parameter exists before we even look for parts.
            try
            {
                // Binding comes first, so FF_Insulation can exist on parts before anything is
                // looked up. If binding fails, the method returns with Error set and scans
                // nothing.
                new SpoolParameterService(_app, _doc).EnsureSpoolParametersBound();
            }
            catch (Exception ex)
            {
                result.Error = "Couldn't bind FF_Insulation: " + ex.Message;
                return result;
            }

            // 2. Gather the parts in scope.
            IEnumerable<FabricationPart> parts;
            // A null scope means "view". Matching ignores case, and any unrecognised scope string
            // also falls through to "view".
            var sc = (scope ?? "view").ToLowerInvariant();
            switch (sc)
            {
                case "selection":
                    if (selectionIds == null || selectionIds.Count == 0)
                    {
                        result.Error = "Nothing selected — pick some fab parts first or choose a different scope.";
                        return result;
                    }
                    // The query is lazy, so elements are looked up while the loop runs. Ids that
                    // do not resolve to a FabricationPart are dropped without being counted.
                    parts = selectionIds
                        .Select(id => _doc.GetElement(id) as FabricationPart)
                        .Where(fp => fp != null);
                    break;

                case "project":
                    parts = new FilteredElementCollector(_doc)
                        .OfClass(typeof(FabricationPart))
                        .Cast<FabricationPart>();
                    break;

                default:    // "view"
                    if (activeView == null)
                    {
                        result.Error = "No active view — choose project / selection scope or open a view.";
                        return result;
                    }
                    // The collector is limited to elements visible in the active view.
                    parts = new FilteredElementCollector(_doc, activeView.Id)
                        .OfClass(typeof(FabricationPart))
                        .Cast<FabricationPart>();
                    break;
            }

            // 3. Load the fabrication configuration to resolve insulation-spec names.
            FabricationConfiguration config = null;
            try { config = FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch { }

            if (config == null)
            {
                result.Error = "No fabrication configuration loaded — load a CADmep DB first.";
                return result;
            }

            foreach (var fp in parts)
            {
                result.PartsScanned++;
                try
                {
                    string name = "";
                    int    catalogId = -1;
                    // If reading the specification throws, catalogId stays at -1. Any id that is
                    // not positive, or a lookup that fails, leaves the name empty, which clears
                    // the parameter.
                    try { catalogId = fp.InsulationSpecification; } catch { }
                    if (catalogId > 0)
                    {
                        try { name = config.GetInsulationSpecificationName(catalogId) ?? ""; }
                        catch { name = ""; }
                    }

                    var p = FFParamCompat.GetFF(fp, ParamName);
                    // Parts without a writable text FF_Insulation are counted as skipped, as are
                    // parts whose processing throws.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                    {
                        result.PartsSkipped++;
                        continue;
                    }

                    // Skip writes that wouldn't change anything — keeps the undo stack tidy.
                    string current = p.AsString() ?? "";
                    // Parts whose value already matches are counted only in PartsScanned, so the
                    // four tallies do not add up to every outcome.
                    if (current == name) continue;

                    p.Set(name ?? "");
                    if (string.IsNullOrEmpty(name)) result.PartsCleared++;
                    else                            result.PartsStamped++;
                }
                catch
                {
                    result.PartsSkipped++;
                }
            }

            // Error starts as an empty string, so Ok is true whenever the loop runs, even if every
            // part was skipped.
            result.Ok = string.IsNullOrEmpty(result.Error);
            return result;
        }

        public class StampResult
        {
            public bool   Ok            { get; set; }
            public int    PartsScanned  { get; set; }
            public int    PartsStamped  { get; set; }
            public int    PartsCleared  { get; set; }
            public int    PartsSkipped  { get; set; }
            public string Error         { get; set; } = "";
        }
    }
}
