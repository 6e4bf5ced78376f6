/*
 * Colours fabrication parts by service within one view. For each entry of the colour map, it
 * builds an equals rule from the first part's "Fabrication Service Name" value. It creates or
 * updates a named filter limited to the supported categories the parts occupy, and gives that
 * filter a line and surface-pattern colour override on the view. When materials are requested, a
 * same-coloured material is found or created by name and set on every part, with face painting as
 * the fallback. Existing filters and materials are read once into case-insensitive name
 * dictionaries, and new ones are added so later services reuse them. Counts and per-service
 * messages accumulate in a Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;

namespace FentaRel.Services
{
    // Revit materials for services. Creates solid-colour "FF - " Materials from
    // the Fabrication colour map, makes "FF · " ParameterFilterElements that
    // match a service, and attaches filter + material to supported fabrication
    // view categories. Revit assigns fabrication material through
    // FABRICATION_MATERIAL_ID rather than the ordinary material parameter.
    // Geometry paint is retained only as a fallback for that single path.
    internal static class ServiceColorApplier
    {
        /// <summary>
        /// Builds the rule in the parameter's own storage type so the comparison matches how Revit
        /// stores the value. A null parameter yields a null StorageType and falls through, as do
        /// Double and None, so all three reach the throw; Apply catches it and records an error for
        /// that service.
        /// </summary>
        private static Autodesk.Revit.DB.FilterRule MatchValue(Autodesk.Revit.DB.Parameter parameter)
        {
            switch (parameter?.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.Integer:
                    return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(
                        parameter.Id,
                        parameter.AsInteger());
                case Autodesk.Revit.DB.StorageType.ElementId:
                    return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(
                        parameter.Id,
                        parameter.AsElementId());
                case Autodesk.Revit.DB.StorageType.String:
                    return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(
                        parameter.Id,
                        parameter.AsString());
            }

            throw new InvalidOperationException(
                "Revit did not provide a filterable fabrication service value.");
        }

        /// <summary>
        /// When Revit rejects the plain name, each rejected character becomes '-' and the id is
        /// appended. For example, if ':' were rejected, service "A:B" with id 7 would give "FF -
        /// A-B (7)". The id keeps two names that clean to the same text apart.
        /// </summary>
        internal static string MaterialName(string name, int serviceId)
        {
            string materialName = "FF - " + name;
            return Autodesk.Revit.DB.NamingUtils.IsValidName(materialName)
                ? materialName
                : $"FF - {CleanName(name)} ({serviceId})";
        }

        /// <summary>
        /// Each character is judged alone by wrapping it between two letters, so the result has the
        /// same length as the input.
        /// </summary>
        private static string CleanName(string name) => string.Concat(
            name.Select(c => Autodesk.Revit.DB.NamingUtils.IsValidName("x" + c + "x") ? c : '-'));

        // Assign a material to one fabrication part. Fabrication parts keep their
        // material on FABRICATION_MATERIAL_ID, so try that parameter first, then
        // fall back to painting the solid faces. The fallback only counts as a
        // success when at least one face was painted and no face failed.
        private static bool AssignMaterial(Document doc, FabricationPart part, ElementId material, Options options)
        {
            Parameter p = part.get_Parameter(BuiltInParameter.FABRICATION_MATERIAL_ID);
            try
            {
                // A read-only or missing parameter, a false return from Set, or either Revit
                // exception all fall through to painting.
                if (p != null && !p.IsReadOnly && p.Set(material)) return true;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
            }

            bool painted = false;
            bool allPaintsSucceeded = true;
            // A failed face does not stop the loop, so the remaining faces are still painted even
            // though the part will count as failed.
            foreach (Face face in EnumerateSolidFaces(part, options))
            {
                try
                {
                    doc.Paint(part.Id, face, material);
                    painted = true;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    allPaintsSucceeded = false;
                    continue;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    allPaintsSucceeded = false;
                    continue;
                }
            }

            // A part with no solid faces leaves painted false, so it is reported as without
            // material.
            return painted && allPaintsSucceeded;
        }

        private static IEnumerable<Face> EnumerateSolidFaces(Element e, Options opts)
        {
            GeometryElement geom = null;
            // Any failure to get geometry is treated like no geometry, and the enumeration yields
            // nothing.
            try { geom = e.get_Geometry(opts); } catch { geom = null; }
            if (geom == null) yield break;
            // Looks at top-level solids and one level of instance geometry only; solids with zero
            // faces are skipped. Faces are yielded lazily, so painting happens during the walk.
            foreach (GeometryObject g in geom)
            {
                if (g is Solid s)
                {
                    if (s.Faces != null && s.Faces.Size > 0)
                    {
                        foreach (Face f in s.Faces) yield return f;
                    }
                }
                else if (g is GeometryInstance gi)
                {
                    GeometryElement geomInst = null;
                    try { geomInst = gi.GetInstanceGeometry(); } catch { geomInst = null; }
                    if (geomInst == null) continue;
                    foreach (GeometryObject g2 in geomInst)
                    {
                        if (g2 is Solid s2)
                        {
                            if (s2.Faces != null && s2.Faces.Size > 0)
                            {
                                foreach (Face f2 in s2.Faces) yield return f2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only parts in these categories put a category on a service filter; a service whose parts
        /// lie elsewhere gets an error instead.
        /// </summary>
        private static readonly BuiltInCategory[] FabricationCategories =
        {
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationContainment,
            BuiltInCategory.OST_FabricationHangers,
        };

        /// <summary>
        /// The services of the model come from its fabrication parts, as in the Project Setup list.
        /// </summary>
        internal static Result Apply(Document doc, View view, IReadOnlyDictionary<int, System.Drawing.Color> colorMap, bool assignMaterials)
            => Apply(doc, view, new ConnectorDefaultService(doc).GetAllServices(), colorMap, assignMaterials);

        /// <summary>
        /// Runs inside the caller's transaction. Each service in the map gets its "FF · " filter
        /// with a solid colour override in the view and, when asked, its "FF - " material on every
        /// part. A service that fails is reported in Errors and the others still go on.
        /// </summary>
        internal static Result Apply(Document doc, View view, IList<(int ServiceId, FabricationService Service)> services,
            IReadOnlyDictionary<int, System.Drawing.Color> colorMap, bool assignMaterials)
        {
            var result = new Result();
            // Service ids must be distinct, since ToDictionary throws on a repeated key.
            var names = services.ToDictionary(s => s.ServiceId, s => s.Service?.Name);
            // Only parts whose service is in the map are kept; a lookup miss later returns an
            // empty sequence rather than throwing.
            var parts = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                .Where(p => colorMap.ContainsKey(p.ServiceId)).ToLookup(p => p.ServiceId);
            var filters = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>().ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material))
                .Cast<Material>().ToDictionary(m => m.Name, m => m, StringComparer.OrdinalIgnoreCase);

            // A solid fill is preferred for the surface colour; without one only the colours are set.
            ElementId solidFillId = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;
            // Fine detail is used only by the paint fallback's geometry walk.
            var options = new Options { DetailLevel = ViewDetailLevel.Fine };

            // Ordering by id makes the creation order and the error list repeatable.
            foreach (var entry in colorMap.OrderBy(e => e.Key))
            {
                int serviceId = entry.Key;
                // A missing or blank name becomes, for example, "Service 12", which then feeds
                // both the filter and material names.
                string name = names.TryGetValue(serviceId, out var n) && !string.IsNullOrWhiteSpace(n) ? n : "Service " + serviceId;
                List<FabricationPart> serviceParts = parts[serviceId].ToList();
                // No filter is made for a service without parts, since there is no value to read a
                // rule from.
                if (serviceParts.Count == 0)
                {
                    result.Errors.Add($"{name}: no fabrication parts use this service.");
                    continue;
                }

                try
                {
                    var color = new Autodesk.Revit.DB.Color(entry.Value.R, entry.Value.G, entry.Value.B);
                    // The value comes from the first part alone. The filter then matches any
                    // element in its categories holding that same value.
                    var rule = MatchValue(serviceParts[0].LookupParameter("Fabrication Service Name"));
                    // Category ids are compared by casting the enum to long against
                    // ElementId.Value; Distinct collapses the many parts down to one id per
                    // category.
                    var categories = serviceParts.Select(p => p.Category?.Id).Where(id => id != null
                        && FabricationCategories.Any(c => (long)c == id.Value)).Distinct().ToList();
                    if (categories.Count == 0)
                        throw new InvalidOperationException("its parts are in no supported fabrication category.");

                    string filterName = FilterName(name, serviceId);
                    // A same-named filter, matched in any case, is reused with its categories and
                    // rule replaced, so a rerun updates it instead of failing on the name.
                    if (filters.TryGetValue(filterName, out var filter))
                    {
                        filter.SetCategories(categories);
                        filter.SetElementFilter(new ElementParameterFilter(rule));
                    }
                    else
                    {
                        filter = ParameterFilterElement.Create(doc, filterName, categories, new ElementParameterFilter(rule));
                        filters[filterName] = filter;
                    }

                    var settings = new OverrideGraphicSettings();
                    settings.SetProjectionLineColor(color);
                    settings.SetSurfaceForegroundPatternVisible(true);
                    settings.SetSurfaceForegroundPatternColor(color);
                    // Without a solid fill pattern, the pattern colour is still set but no pattern
                    // is chosen.
                    if (solidFillId != ElementId.InvalidElementId) settings.SetSurfaceForegroundPatternId(solidFillId);
                    // AddFilter rejects a filter the view already has.
                    if (!view.GetFilters().Contains(filter.Id)) view.AddFilter(filter.Id);
                    view.SetFilterOverrides(filter.Id, settings);
                    // Counted before the material step, so a later material failure leaves this
                    // count raised and also adds an error.
                    result.FiltersApplied++;

                    if (!assignMaterials) continue;
                    string materialName = MaterialName(name, serviceId);
                    // An existing material is reused and only recoloured; MaterialsCreated counts
                    // just the new ones.
                    if (!materials.TryGetValue(materialName, out var material))
                    {
                        material = (Material)doc.GetElement(Material.Create(doc, materialName));
                        materials[materialName] = material;
                        result.MaterialsCreated++;
                    }
                    material.Color = color;
                    foreach (FabricationPart part in serviceParts)
                    {
                        // A part that fails here is only counted, not reported in Errors.
                        if (!AssignMaterial(doc, part, material.Id, options)) result.PartsWithoutMaterial++;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ArgumentException
                    || ex is Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Only these three exception types are caught; any other exception leaves
                    // Apply and reaches the caller's transaction.
                    result.Errors.Add($"{name}: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Same rule as MaterialName, with the "FF · " prefix of the service filters.
        /// </summary>
        private static string FilterName(string name, int serviceId)
        {
            string filterName = "FF · " + name;
            return Autodesk.Revit.DB.NamingUtils.IsValidName(filterName)
                ? filterName
                : $"FF · {CleanName(name)} ({serviceId})";
        }

        internal sealed class Result
        {
            /// <summary>
            /// One per service whose filter override was set on the view.
            /// </summary>
            public int FiltersApplied;
            public int MaterialsCreated;
            /// <summary>
            /// Parts where neither the material parameter nor painting every face succeeded.
            /// </summary>
            public int PartsWithoutMaterial;
            /// <summary>
            /// One message per service that had no parts or threw a caught exception.
            /// </summary>
            public readonly List<string> Errors = new List<string>();
        }
    }
}
