/*
 * Collects the design MEP elements of the six listed categories, leaving out fabrication parts,
 * then groups them or looks them up by family and type, and converts them to fabrication parts.
 * Service buttons are addressed by one integer that packs palette and button, and GetButton
 * decodes it again. Conversion runs one of two ways. ConvertElements sends each matched element
 * through FabConversionPipeline. ConvertServiceGroup first builds a symbol-to-part-type map with
 * ResolveTypeMap and then TryApplyTypeMap, hands the remaining ids to
 * DesignToFabricationConverter, and reports what survived. The document is the only shared state,
 * and every change it makes needs the caller's open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Models;
using FentaRel.Services.Logging;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services
{
    /// <summary>
    /// Parts Mapper: finds the generic (design) MEP parts of a model, reads the loaded fabrication
    /// services and their buttons, and converts mapped family/type pairs to fabrication parts,
    /// either element by element through the conversion pipeline or a whole service group at once
    /// through Revit's design-to-fabrication converter.
    /// </summary>
    public class FabricationMapperService
    {
        /// <summary>
        /// Every collector, lookup and conversion reads or writes this document; the class keeps no
        /// other state between calls.
        /// </summary>
        private readonly Document _doc;

        public FabricationMapperService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>The design MEP categories that convert to fabrication parts.</summary>
        public static readonly BuiltInCategory[] MepCategories =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory
        };

        // Palette and button are packed as palette * 100000 + button, as PartMapping packs them.
        private const int PaletteStride = 100000;

        // ------------------------------------------------------------------
        // Names and keys
        // ------------------------------------------------------------------

        /// <summary>The family|type key a mapping is claimed by.</summary>
        public static string MappingKey(PartMapping m) => (m?.FamilyName ?? "") + "|" + (m?.TypeName ?? "");

        /// <summary>
        /// These three pass-throughs return an empty string for a null element, so the grouping and
        /// mapping keys built from them never contain null.
        /// </summary>
        public static string GetFamilyNamePublic(Element e) => e == null ? "" : SelectionIntakeStage.GetFamilyName(e);

        public static string GetTypeNamePublic(Element e) => e == null ? "" : SelectionIntakeStage.GetTypeName(e);

        public static string GetSizeDescription(Element e) => e == null ? "" : AdjacencyDetectorService.GetSizeDescription(e);

        // ------------------------------------------------------------------
        // Services and buttons
        // ------------------------------------------------------------------

        /// <summary>Loaded fabrication services by id.</summary>
        public Dictionary<int, string> GetAvailableServices() => new ITMService(_doc).GetAllServices();

        /// <summary>Every button of a service, keyed palette * 100000 + button.</summary>
        public Dictionary<int, string> GetServiceItems(int serviceId)
        {
            // A service that is not loaded gives an empty dictionary rather than null.
            var items = new Dictionary<int, string>();
            var service = GetService(serviceId);
            if (service == null) return items;
            // A palette whose button count cannot be read is skipped whole, while a button that
            // throws is skipped alone; palette 2, button 7 is stored under 2 * 100000 + 7 =
            // 200007.
            for (int p = 0; p < service.PaletteCount; p++)
            {
                int count;
                try { count = service.GetButtonCount(p); }
                catch { continue; }
                for (int b = 0; b < count; b++)
                {
                    try
                    {
                        var button = service.GetButton(p, b);
                        // A button with no name gets a label made from its palette and button
                        // index instead.
                        if (button != null) items[p * PaletteStride + b] = button.Name ?? $"Item p{p}/b{b}";
                    }
                    catch { }
                }
            }
            return items;
        }

        public FabricationServiceButton GetButton(int serviceId, int buttonKey)
        {
            // Negative keys give null without touching the configuration.
            if (buttonKey < 0) return null;
            // Decoding reverses the packing, so 200007 / 100000 = 2 is the palette and 200007 %
            // 100000 = 7 is the button; any exception, such as an index out of range, also yields
            // null.
            try { return GetService(serviceId)?.GetButton(buttonKey / PaletteStride, buttonKey % PaletteStride); }
            catch { return null; }
        }

        public FabricationServiceButton GetButton(PartMapping m)
        {
            // A mapping whose button address cannot be read gives null; otherwise the address is
            // packed and passed to the key overload so both paths decode the same way.
            if (m == null || !m.TryGetButtonAddress(out int palette, out int button)) return null;
            return GetButton(m.ServiceId, palette * PaletteStride + button);
        }

        private FabricationService GetService(int serviceId)
        {
            // A missing configuration, an unknown service id or an exception all come back as
            // null, which callers treat as "not loaded".
            try { return FabricationConfiguration.GetFabricationConfiguration(_doc)?.GetService(serviceId); }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // Scanning
        // ------------------------------------------------------------------

        /// <summary>The design MEP parts of the model, grouped by category, family, type, system and size.</summary>
        public IList<GenericPartGroup> ScanGenericParts(Action<int, string, string> progress)
        {
            // The query is materialised once so the total is known for progress reporting.
            var elements = DesignElements().ToList();
            var groups = new Dictionary<string, GenericPartGroup>(StringComparer.Ordinal);
            for (int i = 0; i < elements.Count; i++)
            {
                var e = elements[i];
                // Progress is reported every 200 elements as i * 100 / total, so element 400 of
                // 1000 reports 40.
                if (progress != null && i % 200 == 0)
                    progress(elements.Count == 0 ? 100 : i * 100 / elements.Count, "Scanning parts…", $"{i}/{elements.Count}");
                var group = new GenericPartGroup
                {
                    Category = e.Category?.Name ?? "",
                    FamilyName = GetFamilyNamePublic(e),
                    TypeName = GetTypeNamePublic(e),
                    SystemType = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString() ?? "",
                    SizeDescription = GetSizeDescription(e)
                };
                // The five fields joined by "|" form an ordinal, case-sensitive key, so names
                // differing only in case make separate groups; the first group object made for a
                // key is kept and later elements only add their ids.
                string key = group.Category + "|" + group.FamilyName + "|" + group.TypeName + "|" + group.SystemType + "|" + group.SizeDescription;
                if (!groups.TryGetValue(key, out var existing)) groups[key] = existing = group;
                existing.ElementIds.Add(e.Id);
            }
            progress?.Invoke(100, "Scan complete", $"{groups.Count} group(s)");
            // OrderBy is stable, so groups tied on category, family and type stay in first-seen
            // order.
            return groups.Values.OrderBy(g => g.Category).ThenBy(g => g.FamilyName).ThenBy(g => g.TypeName).ToList();
        }

        /// <summary>Design parts of the given family and type (either may be empty, not both); at most max.</summary>
        public IList<ElementId> FindElementsByFamilyType(string family, string type, int max)
        {
            // Both names empty would match everything, so an empty list is returned instead; names
            // compare case-insensitively and a negative max takes nothing.
            if (string.IsNullOrEmpty(family) && string.IsNullOrEmpty(type)) return new List<ElementId>();
            return DesignElements()
                .Where(e => (string.IsNullOrEmpty(family) || string.Equals(GetFamilyNamePublic(e), family, StringComparison.OrdinalIgnoreCase))
                         && (string.IsNullOrEmpty(type) || string.Equals(GetTypeNamePublic(e), type, StringComparison.OrdinalIgnoreCase)))
                .Take(Math.Max(0, max)).Select(e => e.Id).ToList();
        }

        private IEnumerable<Element> DesignElements()
        {
            // The query is lazy and runs again on each enumeration; fabrication parts are filtered
            // out so parts that are already converted never count as design parts.
            return new FilteredElementCollector(_doc)
                .WherePasses(new ElementMulticategoryFilter(MepCategories.ToList()))
                .WhereElementIsNotElementType()
                .Where(e => !(e is FabricationPart));
        }

        // ------------------------------------------------------------------
        // Element-by-element conversion
        // ------------------------------------------------------------------

        /// <summary>
        /// Converts every design part matching each mapping through the conversion pipeline, within
        /// the caller's transaction. scopedIds, when given, limits the parts to those ids.
        /// </summary>
        public ConversionResult ConvertElements(IList<PartMapping> mappings, PipelineSettings settings, ICollection<long> scopedIds = null)
        {
            // A null mapping list gives an empty result.
            var result = new ConversionResult();
            if (mappings == null) return result;
            var pipeline = new FabConversionPipeline(_doc);
            // The element list is taken once before any conversion, so elements made during the
            // loop are never matched.
            var elements = DesignElements().ToList();
            foreach (var mapping in mappings)
            {
                if (mapping == null) continue;
                // An earlier mapping's conversion may have deleted some of the listed parts.
                var matched = elements.Where(e => e.IsValidObject && (scopedIds == null || scopedIds.Contains(e.Id.Value))
                    && string.Equals(GetFamilyNamePublic(e), mapping.FamilyName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(GetTypeNamePublic(e), mapping.TypeName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matched.Count == 0)
                {
                    // A mapping that matches nothing is recorded as a warning, not as an error,
                    // and counts as neither converted nor failed.
                    result.AddWarning(mapping, "No element of this family and type was found.");
                    continue;
                }
                foreach (var e in matched)
                {
                    // A null settings object is replaced by a fresh default for each element.
                    var ctx = new FabConversionContext
                    {
                        SourceElementId = e.Id,
                        Mapping = mapping,
                        TargetServiceId = mapping.ServiceId,
                        TargetSpecName = mapping.TargetSpecName,
                        Settings = settings ?? new PipelineSettings()
                    };
                    // Only the context's WasCommitted flag decides whether the element counts as
                    // converted or failed.
                    pipeline.Run(ctx);
                    if (ctx.WasCommitted)
                    {
                        result.TotalConverted++;
                    }
                    else
                    {
                        result.TotalFailed++;
                        // The reason reported is the first warning not tagged "[info]", or "not
                        // converted." when there is none.
                        result.AddError(mapping, "Element " + e.Id.Value + ": " + (ctx.Warnings.FirstOrDefault(w => !w.StartsWith("[info]", StringComparison.Ordinal)) ?? "not converted."));
                        ConversionFailureLogger.Log(ctx);
                        // LogPath is overwritten after each failure, so it ends up holding the
                        // session log path current at the last failure.
                        result.LogPath = ConversionFailureLogger.CurrentSessionLogPath;
                    }
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Type maps and service-group conversion
        // ------------------------------------------------------------------

        /// <summary>
        /// For a mapping with a button: the fabrication part type of that button (first unrestricted
        /// condition) for every symbol of the mapping's family and type.
        /// </summary>
        internal TypeMapResolution ResolveTypeMap(PartMapping m)
        {
            var resolution = new TypeMapResolution();
            var button = GetButton(m);
            // A missing or invalid button ends the resolution with Success false and no symbols
            // mapped.
            if (button == null || !button.IsValidObject)
            {
                resolution.Error = "The mapped button is not in the loaded service.";
                return resolution;
            }
            resolution.Button = button;
            resolution.Condition = FirstUnrestrictedCondition(button, out string warning);
            resolution.ConditionWarning = warning;
            // Every loaded symbol whose family and type names match case-insensitively is
            // collected, since the type map is keyed by symbol.
            var symbols = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => string.Equals(s.FamilyName, m.FamilyName, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(s.Name, m.TypeName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (symbols.Count == 0)
            {
                resolution.Error = "No loaded family type " + m.FamilyName + " / " + m.TypeName + ".";
                return resolution;
            }
            // Lookup can return null when no part type exists yet; that symbol is then stored as
            // InvalidElementId while Success is still set, and TryApplyTypeMap fills in the real
            // id later.
            ElementId partType = FabricationPartType.Lookup(_doc, button, resolution.Condition);
            foreach (var symbol in symbols)
                resolution.SymbolToPartType[symbol.Id] = partType ?? ElementId.InvalidElementId;
            resolution.Success = true;
            return resolution;
        }

        /// <summary>Makes the fabrication part type the resolution needs; false with the reason when Revit refuses.</summary>
        internal bool TryApplyTypeMap(TypeMapResolution resolution, out string error)
        {
            error = null;
            // A null or failed resolution returns false, using the resolution's own error when
            // there is one.
            if (resolution == null || !resolution.Success) { error = resolution?.Error ?? "No type map."; return false; }
            try
            {
                // An existing part type for the button and condition is reused; one is created
                // only when Lookup finds none, which changes the document.
                ElementId partType = FabricationPartType.Lookup(_doc, resolution.Button, resolution.Condition);
                if (partType == null || partType == ElementId.InvalidElementId)
                    partType = FabricationPartType.Create(_doc, resolution.Button, resolution.Condition)?.Id;
                if (partType == null || partType == ElementId.InvalidElementId)
                {
                    error = "Revit made no fabrication part type for the button.";
                    return false;
                }
                // Keys are copied to a list first because assigning values while enumerating the
                // dictionary's key collection would throw; this replaces any InvalidElementId
                // placeholders.
                foreach (var symbol in resolution.SymbolToPartType.Keys.ToList())
                    resolution.SymbolToPartType[symbol] = partType;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from Lookup or Create becomes the returned reason instead of
                // propagating.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Converts the requested elements claimed by this group's mappings to the service with
        /// Revit's design-to-fabrication converter, inside the caller's transaction. Mappings with a
        /// button convert through their type map; a mapping whose type map fails is withheld and
        /// reported.
        /// </summary>
        public GroupConvertOutcome ConvertServiceGroup(int serviceId, IList<PartMapping> mappings, HashSet<long> requested,
            PipelineSettings settings, IDictionary<long, string> claims)
        {
            var outcome = new GroupConvertOutcome();
            // Mapping keys compare case-insensitively, matching how they are compared when
            // elements are withheld.
            var keys = new HashSet<string>((mappings ?? new List<PartMapping>()).Where(m => m != null).Select(MappingKey), StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<ElementId>();
            foreach (long id in requested ?? new HashSet<long>())
            {
                var e = _doc.GetElement(new ElementId(id));
                if (e == null) continue;
                // A claim recorded for the id wins over the element's own names; with no claim, an
                // element of family "Duct" and type "Std" is keyed "Duct|Std".
                string key = claims != null && claims.TryGetValue(id, out var claimed) ? claimed : MappingKey(new PartMapping { FamilyName = GetFamilyNamePublic(e), TypeName = GetTypeNamePublic(e) });
                // A null claim value leaves the element out.
                if (key != null && keys.Contains(key)) ids.Add(e.Id);
            }

            var typeMap = new Dictionary<ElementId, ElementId>();
            foreach (var m in mappings ?? new List<PartMapping>())
            {
                // Mappings without a button add nothing to the type map, but their elements still
                // convert.
                if (m == null || !m.HasButton) continue;
                var resolution = ResolveTypeMap(m);
                string error = null;
                if (resolution.Success && TryApplyTypeMap(resolution, out error))
                {
                    // When two mappings cover the same symbol, the later mapping's part type
                    // overwrites the earlier one.
                    foreach (var kv in resolution.SymbolToPartType) typeMap[kv.Key] = kv.Value;
                    if (!string.IsNullOrEmpty(resolution.ConditionWarning)) outcome.Result.AddWarning(m, resolution.ConditionWarning);
                }
                else
                {
                    outcome.Result.AddError(m, resolution.Error ?? error);
                    // Elements of a mapping without a type map stay design.
                    string key = MappingKey(m);
                    // Each id's key is rebuilt exactly as above, so only elements claimed by the
                    // failed mapping are withheld.
                    ids.RemoveWhere(id => string.Equals(claims != null && claims.TryGetValue(id.Value, out var k) ? k
                        : MappingKey(new PartMapping { FamilyName = GetFamilyNamePublic(_doc.GetElement(id)), TypeName = GetTypeNamePublic(_doc.GetElement(id)) }), key, StringComparison.OrdinalIgnoreCase));
                }
            }
            // With nothing left to convert, the converter never runs and the outcome carries only
            // the recorded errors and warnings.
            if (ids.Count == 0) return outcome;

            var converter = new DesignToFabricationConverter(_doc);
            // The symbol map is set only when at least one mapping resolved.
            if (typeMap.Count > 0) converter.SetMapForFamilySymbolToFabricationPartType(typeMap);
            // A non-success converter result is recorded by name, but the outcome is still filled,
            // because some parts may have converted.
            var converterResult = converter.Convert(ids, serviceId);
            outcome.ConverterResult = converterResult;
            if (converterResult != DesignToFabricationConverterResult.Success)
                outcome.PartialFailureCodes.Add(converterResult.ToString());
            outcome.ConvertedPartIds.AddRange(converter.GetConvertedFabricationParts().Select(id => id.Value));
            outcome.OpenConnectorIds.AddRange(converter.GetPartsWithOpenConnectors().Select(id => id.Value));
            // Converted counts source elements that no longer exist after conversion: with 5 ids
            // of which 4 are gone, it is 4 and 1 id is a survivor.
            outcome.Result.TotalConverted = ids.Count(id => _doc.GetElement(id) == null);
            outcome.SurvivorSourceIds.AddRange(ids.Where(id => _doc.GetElement(id) != null).Select(id => id.Value));
            // Source elements consumed with nothing made in their place are undone.
            outcome.ShouldRollBack = outcome.ConvertedPartIds.Count == 0 && outcome.Result.TotalConverted > 0;
            return outcome;
        }

        private static int FirstUnrestrictedCondition(FabricationServiceButton button, out string warning)
        {
            warning = null;
            int count = 0;
            // An unreadable condition count is treated as 0.
            try { count = button.ConditionCount; } catch { }
            for (int i = 0; i < count; i++)
            {
                // The first condition index that reports itself unrestricted is returned, and a
                // condition that throws is passed over.
                try { if (button.IsUnrestrictedCondition(i)) return i; }
                catch { }
            }
            // Condition 0 is the fallback; the warning is raised only when more than one condition
            // existed, so a button with 0 or 1 conditions gives no warning.
            if (count > 1) warning = "Button " + button.Name + " has no unrestricted size condition; its first condition is used.";
            return 0;
        }
    }
}
