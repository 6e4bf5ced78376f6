/*
 * Manages a single tagged reference point marking a DirectShape hanger's rod top, keyed by the
 * external geometry id TagText. Set replaces the point, Find returns its Reference, and Locate
 * turns that Reference back into a coordinate by matching it among the shape's geometry points.
 * RegenerationFailedException is always rethrown; other failures give null, or a message from Set.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Hangers
{
    internal static class SolidHangerRodReference
    {
        internal const string Name = "Rod";
        internal const string TagText = "FentaRel.HangerRod";

        internal static Reference Find(DirectShape shape)
        {
            if (shape == null || !shape.IsValidObject) return null;
            try
            {
                var id = new ExternalGeometryId(TagText);
                return shape.HasExternallyTaggedReference(id) ? shape.GetExternallyTaggedReference(id) : null;
            }
            catch (RegenerationFailedException) { throw; }
            catch { return null; }
        }

        internal static XYZ Locate(DirectShape shape, Reference reference)
        {
            if (shape == null || reference == null) return null;
            try
            {
                var doc = shape.Document;
                // References are compared through their stable representation strings in this
                // document, not as objects.
                string stable = reference.ConvertToStableRepresentation(doc);
                // ComputeReferences fills point.Reference so it can be compared, and
                // IncludeNonVisibleObjects lets a non-visible reference point appear in the
                // geometry.
                using (var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true })
                {
                    var geometry = shape.get_Geometry(options);
                    if (geometry == null) return null;
                    foreach (GeometryObject obj in geometry)
                    {
                        if (obj is Point point && point.Reference != null
                            && point.Reference.ConvertToStableRepresentation(doc) == stable) return point.Coord;
                    }
                }
            }
            catch (RegenerationFailedException) { throw; }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null on success, otherwise a message. The shape is modified, so an open
        /// transaction is needed. Any existing point under the id is removed first, leaving one
        /// point per shape.
        /// </summary>
        internal static string Set(DirectShape shape, XYZ rodTop)
        {
            if (shape == null || rodTop == null) return "The hanger or its rod position is missing.";
            try
            {
                var id = new ExternalGeometryId(TagText);
                if (shape.HasExternallyTaggedReference(id)) shape.RemoveReferenceObject(id);
                using (var options = new DirectShapeReferenceOptions { Name = Name })
                {
                    options.SetExternalGeometryId(id);
                    shape.AddReferencePoint(rodTop, options);
                }
                return null;
            }
            catch (RegenerationFailedException) { throw; }
            catch (System.Exception ex) { return "The rod reference could not be set: " + ex.Message; }
        }
    }
}
