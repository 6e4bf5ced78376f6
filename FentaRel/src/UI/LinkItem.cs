/*
 * Pairs a Revit ElementId with a display name, so list controls show the name through ToString
 * while keeping the id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.UI;

internal sealed class LinkItem
{
    public ElementId Id { get; }
    public string Display { get; }
    public LinkItem(ElementId id, string name)
    {
        Id = id;
        Display = name;
    }
    public override string ToString() => Display;
}
