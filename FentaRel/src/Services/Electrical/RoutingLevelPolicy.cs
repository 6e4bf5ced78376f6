/*
 * Chooses the reference level and absolute elevations for routing. Every invalid input becomes an
 * InvalidOperationException whose text is shown to the user. Resolve takes the level id from the
 * active view or from an explicit request and looks it up among the supplied levels.
 * ValidateContext checks that the document and view still match the ones the panel was prepared
 * for. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Electrical;

internal static class RoutingLevelPolicy
{
    internal sealed class LevelChoice { public long Id; public double ProjectElevation; }

    internal static LevelChoice Resolve(IReadOnlyList<LevelChoice> levels, long? activeLevelId, string mode, long requestedId)
    {
        if (mode != "active-view" && mode != "explicit") throw new InvalidOperationException("Choose the active plan level or an explicit reference level.");
        // In active-view mode a missing view level becomes 0, so the id check below rejects it.
        var id = mode == "active-view" ? activeLevelId ?? 0 : requestedId;
        if (id <= 0) throw new InvalidOperationException(mode == "active-view"
            ? "This view has no associated plan level. Choose a reference level before drawing."
            : "Choose a valid reference level before drawing.");
        // A null level list yields null here. SingleOrDefault throws if two levels share the id.
        var selected = levels?.SingleOrDefault(l => l.Id == id);
        if (selected is null || !Finite(selected.ProjectElevation)) throw new InvalidOperationException("The reference level is no longer available. Refresh the routing panel.");
        return selected;
    }

    internal static void ValidateContext(string expectedDocument, long? expectedView,
        string actualDocument, long actualView, bool followsView)
    {
        if (string.IsNullOrEmpty(expectedDocument) || expectedDocument != actualDocument)
            throw new InvalidOperationException("The active model changed. Refresh Multi-System Routing before continuing.");
        // The view is compared only for view-following routes; a null expected view then never
        // matches.
        if (followsView && expectedView != actualView)
            throw new InvalidOperationException("The active plan view changed. Review its reference level before drawing.");
    }

    internal static double AbsoluteElevation(double projectElevation, double offset)
    {
        var absolute = projectElevation + offset;
        // The sum is checked too, because two finite values can overflow, e.g. 1e308 + 1e308 is
        // infinity.
        if (!Finite(projectElevation) || !Finite(offset) || !Finite(absolute)) throw new InvalidOperationException("Enter a finite elevation offset for every routing row.");
        return absolute;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
