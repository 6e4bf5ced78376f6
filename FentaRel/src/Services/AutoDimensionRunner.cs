/*
 * Runs one dimensioning pass over a view and reports counts and errors. Run checks its inputs and
 * the settings and works out whether MEP and sleeve work are requested. It then performs both
 * inside a single transaction, MEP first. The returned AutoDimensionResult carries per-service
 * counts, diagnostics, a sleeve note and at most one error message.
 */
using System;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    public sealed class AutoDimensionResult
    {
        public int MepCreated { get; set; }
        public int SleeveCreated { get; set; }
        /// <summary>
        /// Sum of both counts. Both are reset to zero when the commit fails, so Total is then zero
        /// as well.
        /// </summary>
        public int Total => MepCreated + SleeveCreated;
        public DimensionDiagnostics Diagnostics { get; set; }
        public string SleeveNote { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Runs MEP and sleeve dimensioning inside one Revit transaction.</summary>
    public static class AutoDimensionRunner
    {
        public static AutoDimensionResult Run(Document doc, View view, DimensionSettings settings,
            bool includeSleeves, bool sleeveWalls, bool sleeveFloors)
        {
            var result = new AutoDimensionResult();
            if (doc == null || view == null || settings == null) { result.Error = "no document or view"; return result; }
            // A non-null string from the settings check becomes the error text and stops the run
            // before any transaction starts.
            string invalid = settings.LayoutPointCompatibilityError();
            if (invalid != null) { result.Error = invalid; return result; }
            bool includeMep = settings.IncludeFabParts || settings.IncludePipes || settings.IncludeDucts
                || settings.IncludeFittings || settings.IncludeAccessories || settings.IncludeEquipment;
            // Sleeve work needs the sleeve switch plus at least one of walls or floors.
            bool includeSleeveWork = includeSleeves && (sleeveWalls || sleeveFloors);
            if (!includeMep && !includeSleeveWork) { result.Error = "nothing selected to dimension"; return result; }

            using (var tx = new Transaction(doc, "FentaRel - Place Dimensions"))
            {
                tx.Start();
                if (includeMep)
                {
                    var mepService = new DimensionService(doc, view);
                    try { result.MepCreated = mepService.CreateFabricationDimensions(settings); }
                    catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { result.Error = ex.Message; }
                    result.Diagnostics = mepService.LastDiagnostics;
                }
                if (includeSleeveWork)
                {
                    var sleeveService = new SleeveService(doc);
                    try
                    {
                        // Grid references map to "grids" and every other reference type maps to
                        // "walls". With EntireView set, the selection passed on is null.
                        result.SleeveCreated = sleeveService.DimensionSleevesInView(
                            view, settings.RefType == DimRefType.Grids ? "grids" : "walls",
                            sleeveWalls, sleeveFloors, settings.EntireView ? null : settings.SelectedIds);
                    }
                    catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                    {
                        // An earlier MEP error is kept, so the first failure is the one reported.
                        if (result.Error == null) result.Error = ex.Message;
                    }
                    result.SleeveNote = sleeveService.LastDimNote;
                }
                // Counts are trusted only after a successful commit.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    result.MepCreated = 0;
                    result.SleeveCreated = 0;
                    result.Error = "Revit did not commit the dimension run. No completed dimensions were confirmed.";
                }
            }
            return result;
        }
    }
}
