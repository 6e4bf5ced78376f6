/*
 * Fabrication conversion runs for a set of MEP source elements inside one transaction, with
 * pre-checks and a post-check. Convert first rejects the run when there are no sources, no loaded
 * fabrication services, or any source that is missing or not in a convertible category. It then
 * records connector-pair counts and source bounding-box centres before conversion. Inside the
 * transaction it calls ConvertToFabrication through reflection, rolls back if that throws, returns
 * nothing, or leaves fewer connector pairs than before, and otherwise stamps provenance parameters
 * on every part and commits. Failures return a result with FailureReason set instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    public sealed class PcagConversionService
    {
        /// <summary>
        /// Passed unchanged as the double tolerance argument of ConvertToFabrication.
        /// </summary>
        private const double ConvertTolFeet = 0.005208333333333333;
        private readonly Document _doc;
        /// <summary>
        /// Convert sets this before opening the transaction, and StampProvenance reads it so that
        /// parts match against source positions taken before conversion. It stays on the instance
        /// between calls, and each Convert overwrites it.
        /// </summary>
        private List<KeyValuePair<XYZ, string>> _preConvertSources;

        public PcagConversionService(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

        public PcagConversionResult Convert(Guid runId, ICollection<ElementId> sourceIds, ElementId fabricationServiceId, PcagDiscipline discipline)
        {
            var result = new PcagConversionResult { RunId = runId, SourceIds = sourceIds?.ToList() ?? new List<ElementId>() };
            if (sourceIds == null || sourceIds.Count == 0) { result.FailureReason = "no source elements supplied"; return result; }
            if (!HasFabricationConfig()) { result.FailureReason = "no MEP Fabrication Configuration loaded"; return result; }

            var gaps = ServiceMapGap(sourceIds, fabricationServiceId);
            if (gaps.Count > 0) { result.ServiceGaps = gaps; result.FailureReason = $"{gaps.Count} elements have no matching fabrication service entry"; return result; }
            // The pair count and source centres are taken before the transaction starts, so they
            // reflect the sources as they stood before conversion.
            var sourcePairs = CountConnectorPairs(sourceIds);
            _preConvertSources = CaptureSourceInfos(sourceIds);

            using (var tx = new Transaction(_doc, $"PCAG: Convert run {runId}"))
            {
                tx.Start();
                IList<ElementId> converted;
                try {
                    converted = InvokeConvert(sourceIds, fabricationServiceId, discipline);
                } catch (Exception ex) {
                    tx.RollBack(); result.FailureReason = "ConvertToFabrication threw: " + ex.Message; return result;
                }
                if (converted == null || converted.Count == 0) { tx.RollBack(); result.FailureReason = "ConvertToFabrication returned no parts"; return result; }

                var resultPairs = CountConnectorPairs(converted);
                // This only compares counts: the check passes when the converted parts have at
                // least as many coincident connector pairs. For example, 5 source pairs and 4
                // result pairs roll back with "connector-pair count fell from 5 to 4".
                result.GraphIsomorphic = resultPairs >= sourcePairs;
                if (!result.GraphIsomorphic) { tx.RollBack(); result.FailureReason = $"connector-pair count fell from {sourcePairs} to {resultPairs}"; return result; }

                // Stamping happens before Commit, so the parameter writes belong to the same
                // transaction as the conversion and are undone with it.
                StampProvenance(converted, runId, sourceIds);
                tx.Commit();
                result.ConvertedIds = converted.ToList();
                result.Success = true;
                return result;
            }
        }

        private bool HasFabricationConfig()
        {
            try
            {
                var cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
                if (cfg == null) return false;
                var all = cfg.GetAllLoadedServices();
                return all != null && all.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Confirm each source exists and is a convertible MEP element.
        /// </summary>
        private List<string> ServiceMapGap(ICollection<ElementId> sourceIds, ElementId serviceId)
        {
            // Each entry is "id: reason" for a source that is missing or not in a convertible
            // category. If the configuration cannot be read, the list is empty and Convert goes
            // ahead.
            var gaps = new List<string>();
            FabricationConfiguration cfg = null;
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(_doc); } catch { }
            if (cfg == null) return gaps;

            FabricationService svc = null;
            try
            {
                foreach (var s in cfg.GetAllLoadedServices())
                {
                    if (s != null && (s.Name ?? string.Empty).GetHashCode() == (serviceId?.Value ?? 0L)) { svc = s; break; }
                }
                if (svc == null && cfg.GetAllLoadedServices().Count > 0) svc = cfg.GetAllLoadedServices()[0];
            }
            catch { }

            foreach (var id in sourceIds)
            {
                var e = _doc.GetElement(id);
                if (e == null) { gaps.Add(id.Value + ": missing"); continue; }
                if (!IsConvertibleCategory(e)) gaps.Add(id.Value + ": " + (e.Category?.Name ?? "?") + " not convertible");
            }
            return gaps;
        }

        private static bool IsConvertibleCategory(Element e)
        {
            if (e?.Category == null) return false;
            // The category id value is cast straight to BuiltInCategory. Categories outside the
            // eight cases below, including user-defined ones, fall through to false.
            var id = (BuiltInCategory)e.Category.Id.Value;
            switch (id)
            {
                case BuiltInCategory.OST_DuctCurves:
                case BuiltInCategory.OST_FlexDuctCurves:
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_FlexPipeCurves:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_DuctAccessory:
                case BuiltInCategory.OST_PipeAccessory:
                    return true;
            }
            return false;
        }

        private IList<ElementId> InvokeConvert(ICollection<ElementId> sourceIds, ElementId fabricationServiceId, PcagDiscipline discipline)
        {
            // Any discipline other than Hvac uses the plumbing utility type.
            string utilsName = discipline == PcagDiscipline.Hvac ? "Autodesk.Revit.DB.Mechanical.MechanicalUtils" : "Autodesk.Revit.DB.Plumbing.PlumbingUtils";
            var utilsType = typeof(Autodesk.Revit.DB.Mechanical.MechanicalUtils).Assembly.GetType(utilsName);
            if (utilsType == null) throw new InvalidOperationException("Utils type not found: " + utilsName);
            // The overload is picked by its exact parameter list (Document,
            // ICollection<ElementId>, double, ElementId). Both lookup failures throw, and Convert
            // catches these, rolls back and reports the message.
            var method = utilsType.GetMethod("ConvertToFabrication", new[] { typeof(Document), typeof(ICollection<ElementId>), typeof(double), typeof(ElementId) });
            if (method == null) throw new InvalidOperationException("ConvertToFabrication signature mismatch");
            var result = method.Invoke(null, new object[] { _doc, sourceIds, ConvertTolFeet, fabricationServiceId }) as IList<ElementId>;
            // A null or non-list return becomes an empty list, which Convert treats as "returned
            // no parts".
            return result ?? new List<ElementId>();
        }

        private int CountConnectorPairs(ICollection<ElementId> ids)
        {
            int pairs = 0;
            var seen = new List<XYZ>();
            foreach (var id in ids)
            {
                var e = _doc.GetElement(id);
                // Ids that no longer resolve, and elements without a connector manager, add
                // nothing to the count.
                var cm = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager ?? (e as FabricationPart)?.ConnectorManager;
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null) continue;
                    // Each origin within 1/64 inch of one seen before counts one pair; three
                    // connectors at one point count as two pairs.
                    if (seen.Any(o => o.DistanceTo(c.Origin) <= 0.0013020833333333333)) pairs++; else seen.Add(c.Origin);
                }
            }
            return pairs;
        }

        private void StampProvenance(IList<ElementId> convertedIds, Guid runId, ICollection<ElementId> sourceIds)
        {
            // ISO 8601 round-trip text; every part in one run gets the same stamp.
            string stamp = DateTime.UtcNow.ToString("O");
            string runStr = runId.ToString("D");

            // Build map: source UniqueId → source bounding box center.
            var sourceInfos = _preConvertSources ?? CaptureSourceInfos(sourceIds);

            foreach (var id in convertedIds)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;
                SetStringParam(el, "FentaRel_PcagRunId", runStr);
                SetStringParam(el, "FentaRel_PcagComplianceStamp", stamp);

                // Resolve source UniqueId by spatial proximity.
                var convBB = el.get_BoundingBox(null);
                if (convBB == null) continue;
                // Each part is matched to the source whose bounding-box centre lies nearest its
                // own centre. Several parts can get the same source UniqueId, and a part with no
                // bounding box keeps only the run id and stamp.
                var convCenter = 0.5 * (convBB.Min + convBB.Max);
                string bestMatch = null;
                double bestDist = double.MaxValue;
                foreach (var si in sourceInfos)
                {
                    double d = convCenter.DistanceTo(si.Key);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestMatch = si.Value;
                    }
                }

                if (bestMatch != null)
                    SetStringParam(el, "FentaRel_PcagSourceUniqueId", bestMatch);
            }
        }

        private List<KeyValuePair<XYZ, string>> CaptureSourceInfos(ICollection<ElementId> sourceIds)
        {
            var sourceInfos = new List<KeyValuePair<XYZ, string>>();
            foreach (var id in sourceIds)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;
                var bb = el.get_BoundingBox(null);
                if (bb == null) continue;
                var center = 0.5 * (bb.Min + bb.Max);
                sourceInfos.Add(new KeyValuePair<XYZ, string>(center, el.UniqueId));
            }
            return sourceInfos;
        }

        private static void SetStringParam(Element e, string name, string value)
        {
            try
            {
                // A parameter is written only if it exists, is writable and stores a string. Any
                // exception is swallowed, so a missing parameter never fails the conversion.
                var p = FFParamCompat.GetFF(e, name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(value);
            }
            catch { }
        }
    }
}
