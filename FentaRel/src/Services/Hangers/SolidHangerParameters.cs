/*
 * Finds, reads and binds the shared rod-length parameter, recognizing it only by two fixed GUIDs.
 * ResolveRodLengthDefinition prefers SpoolRodLengthGuid and requires any definition it finds to
 * have the Length data type. It refuses when neither GUID is present but a shared parameter with a
 * known rod-length name exists. RodLength reads values through the resolved GUID. BindRodLength
 * either binds the catalog definition to Generic Models or widens an existing instance binding to
 * include them, then restores values that changed. Every refusal is raised through Need as an
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    public static class SolidHangerParameters
    {
        public static readonly Guid SpoolRodLengthGuid = new Guid("9c2b1a01-4a8e-4c11-9a6c-fa2e0011aa07");
        public static readonly Guid ShapeForgeRodLengthGuid = new Guid("af000001-f16e-4e00-9000-000000000004");
        private static void Need(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }

        /// <summary>Identify hanger length by its GUID, then adopt only the reviewed sibling GUID in a clean project.</summary>
        public static SharedParameterElement ResolveRodLengthDefinition(Document doc)
        {
            var byHero = SharedParameterElement.Lookup(doc, SpoolRodLengthGuid);
            var bySibling = SharedParameterElement.Lookup(doc, ShapeForgeRodLengthGuid);
            foreach (var known in new[] { byHero, bySibling }.Where(x => x != null))
                Need(known.GetDefinition().GetDataType() == SpecTypeId.Length,
                    "A known FentaRel rod-length GUID has a non-Length data type. Existing project "
                    + "definitions were preserved.");
            // When both GUIDs are present, SpoolRodLengthGuid wins.
            var existing = byHero ?? bySibling;
            // Null is returned only when neither GUID exists and no shared parameter carries
            // either known name. A known name under another GUID is refused.
            if (existing == null)
                Need(!new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>().Any(x => x.Name == "FF_RodLength"
                        || x.Name == "FentaRel_RodLength"),
                    "The project has an unrecognized rod-length shared parameter GUID. Review its "
                    + "definition before adding solid catalog supports.");
            return existing;
        }

        internal static Parameter RodLength(Element element)
        {
            var definition = ResolveRodLengthDefinition(element.Document);
            // Null when no definition resolves or the element lacks the parameter.
            return definition == null ? null : element.get_Parameter(definition.GuidValue);
        }

        internal static void BindRodLength(Document doc, ExternalDefinition source)
        {
            // Only a Length source with ShapeForgeRodLengthGuid is accepted. When the project
            // already has a definition, that existing one (possibly the Spool GUID) is bound
            // instead of source.
            Need(source.GUID == ShapeForgeRodLengthGuid && source.GetDataType() == SpecTypeId.Length,
                "The catalog changed its reviewed rod-length definition.");
            var existing = ResolveRodLengthDefinition(doc);
            if (existing == null)
            {
                var categorySet = doc.Application.Create.NewCategorySet();
                categorySet.Insert(doc.Settings.Categories[BuiltInCategory.OST_GenericModel]);
                Need(doc.ParameterBindings.Insert(source, doc.Application.Create.NewInstanceBinding(categorySet),
                    GroupTypeId.Data), "The catalog rod-length parameter could not be bound.");
                return;
            }
            var definition = existing.GetDefinition();
            var current = doc.ParameterBindings[definition];
            // A type binding is refused rather than converted.
            Need(current == null || current is InstanceBinding, "The project rod-length field is type-bound. "
                + "Preserve that definition and use a reviewed instance Length field for the solid hanger catalog.");
            var genericModels = doc.Settings.Categories[BuiltInCategory.OST_GenericModel];
            var existingInstance = current as InstanceBinding;
            // Nothing is changed when the instance binding already covers Generic Models.
            if (existingInstance != null && existingInstance.Categories.Contains(genericModels)) return;

            var categories = doc.Application.Create.NewCategorySet();
            var oldInstance = current as InstanceBinding;
            // Existing categories are copied, so widening never drops one.
            if (oldInstance != null) foreach (Category oldCategory in oldInstance.Categories) categories.Insert(oldCategory);
            categories.Insert(genericModels);
            var preservedValues = new Dictionary<ElementId, double>();
            // Values are captured by GUID from every non-type element before rebinding.
            if (current != null)
                foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    var old = element.get_Parameter(existing.GuidValue);
                    if (old != null && old.StorageType == StorageType.Double && old.HasValue) preservedValues[element.Id] = old.AsDouble();
                }
            var widened = doc.Application.Create.NewInstanceBinding(categories);
            // Insert adds a binding for an unbound definition. ReInsert replaces the existing one.
            Need(current == null
                ? doc.ParameterBindings.Insert(definition, widened, definition.GetGroupTypeId())
                : doc.ParameterBindings.ReInsert(definition, widened, definition.GetGroupTypeId()),
                "The existing project rod-length binding could not be widened without replacing it.");
            // Regenerates before the values are read back, so the check sees the new binding.
            doc.Regenerate();
            foreach (var value in preservedValues)
            {
                var restored = doc.GetElement(value.Key)?.get_Parameter(existing.GuidValue);
                Need(restored != null && restored.StorageType == StorageType.Double,
                    "Widening the rod-length binding removed an existing value.");
                // Only values differing by more than 1e-12 are rewritten. A differing read-only
                // value is refused.
                if (Math.Abs(restored.AsDouble() - value.Value) > 1e-12)
                {
                    Need(!restored.IsReadOnly, "An existing read-only rod value could not be preserved.");
                    restored.Set(value.Value);
                }
            }
        }
    }

}
