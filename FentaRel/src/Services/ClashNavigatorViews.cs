/*
 * Finds or creates a 3D view named after the signed-in user's Autodesk account. The name comes
 * from ClashNavigatorViewNames and must pass Revit's NamingUtils check. A view with that exact
 * name is reused only if it is a non-template isometric View3D; any other holder of the name
 * throws. Otherwise a new isometric view is created and named, and its view template is cleared.
 * Creating a view changes the document, so callers need an open transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services;

/// <summary>Finds or creates one per-account 3D view for Clash Detect.</summary>
internal static class ClashNavigatorViews
{
    /// <summary>Reuses a matching per-account view or creates a new 3D view.</summary>
    public static View3D GetOrCreate(Document doc, string baseName, out bool created)
    {
        created = false;
        var name = ClashNavigatorViewNames.ForAutodeskId(baseName, doc.Application.LoginUserId);
        if (!NamingUtils.IsValidName(name))
            throw new InvalidOperationException("Revit does not allow the generated Clash Detect view name.");

        // Matching ignores case, so a view whose name differs only in capitalization is found and
        // rejected instead of slipping past.
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (!string.Equals(existing.Name, name, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Another view uses the Autodesk account view name with different capitalization. " +
                    "Rename that view before opening Clash Detect.");
            // Sheets, plans, templates and perspective views with this name are never reused.
            if (existing is View3D v3 && !v3.IsTemplate && !v3.IsPerspective) return v3;
            throw new InvalidOperationException(
                $"The name '{name}' is already used by another view or template. " +
                "Rename that view before opening Clash Detect.");
        }

        var vft = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == ViewFamily.ThreeDimensional)
            .ToList();
        // A type without a default template is preferred; if none exists, any 3D type is used.
        var vft3d = vft.FirstOrDefault(t => t.DefaultTemplateId == ElementId.InvalidElementId)
                    ?? vft.FirstOrDefault();
        if (vft3d is null) throw new InvalidOperationException("No 3D view family type found.");

        var view = View3D.CreateIsometric(doc, vft3d.Id);
        view.Name = name;
        try
        {
            // A template can still arrive from the chosen type, so it is cleared, and a failure
            // here is ignored.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
                view.ViewTemplateId = ElementId.InvalidElementId;
        }
        catch { /* clearing the template can be unsupported — non-fatal */ }
        // If naming the view throws, the method exits before this line and created stays false.
        created = true;
        return view;
    }
}
