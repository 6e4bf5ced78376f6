using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Hangers
{
    // ===================================================================
    // SolidHangerSearchView
    // ===================================================================
    // One 3D view showing only structure, foundations, links and site.
    // It hides every other category that can be hidden, has no view
    // template and its section box is switched off.
    // ===================================================================
    internal static class SolidHangerSearchView
    {
        // A stable prefix marks the views this class creates and reuses.
        internal const string NamePrefix = "FentaRel structure search";

        static readonly BuiltInCategory[] Shown =
        {
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_RvtLinks,
            BuiltInCategory.OST_Site,
        };

        /// <summary>
        /// Weakly keyed per document, so a closed document drops its remembered view id without
        /// explicit cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<Document, Holder> Known = new();

        internal static int CreatedCount { get; private set; }

        // Setting FENTAREL_HANGER_SEARCH_VIEW to "0" turns the search view off.
        internal static bool Enabled
        {
            get
            {
                return !string.Equals(
                    Environment.GetEnvironmentVariable("FENTAREL_HANGER_SEARCH_VIEW"),
                    "0",
                    StringComparison.Ordinal);
            }
        }

        // A valid, non-template 3D view whose name starts with the prefix.
        internal static bool IsOurs(View3D view)
        {
            try
            {
                return view != null
                    && view.IsValidObject
                    && !view.IsTemplate
                    && (view.Name ?? "").StartsWith(NamePrefix, StringComparison.Ordinal);
            }
            catch (RegenerationFailedException)
            {
                // Regeneration failures must reach the caller so the surrounding transaction can
                // handle them; other errors just mean "not ours".
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Returns a usable search view: the one remembered for the document,
        // else the first existing one, else a new one when the document can
        // be modified. RegenerationFailedException is re-thrown; any other
        // exception is logged and null is returned.
        internal static View3D Get(Document doc, View3D like, Func<View3D, bool> usable)
        {
            if (doc == null || usable == null || !Enabled) return null;

            try
            {
                var holder = Known.GetOrCreateValue(doc);
                // InvalidElementId means nothing is remembered yet; the id may also point at a
                // deleted or replaced element, so the cast can yield null.
                var remembered = holder.Id == ElementId.InvalidElementId
                    ? null
                    : doc.GetElement(holder.Id) as View3D;
                // The remembered view is trusted only if it still carries the prefix and passes
                // the caller's check; a renamed or template view falls through to the search.
                if (IsOurs(remembered) && usable(remembered))
                {
                    return remembered;
                }

                // Ordering by id makes the choice among several matching views repeatable, so the
                // oldest usable one wins on every call.
                remembered = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(IsOurs)
                    .OrderBy(v => v.Id.Value)
                    .FirstOrDefault(usable);

                // A view is created only inside an open transaction on an editable document;
                // otherwise null is returned rather than failing.
                if (remembered == null && doc.IsModifiable && !doc.IsReadOnly)
                {
                    remembered = Create(doc, like);
                    // Even a brand new view is verified.
                    if (remembered != null && !usable(remembered)) remembered = null;
                }

                // The result is stored even when null, so a stale id is cleared and the next call
                // searches again instead of retrying a dead element.
                holder.Id = remembered?.Id ?? ElementId.InvalidElementId;
                return remembered;
            }
            catch (RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Logging must never turn a soft fallback into a failure, so its own errors are
                // swallowed.
                try { HangerTrace.Log("Structure search view unavailable, another 3D view is used: " + ex.Message); } catch { }
                return null;
            }
        }

        static View3D Create(Document doc, View3D like)
        {
            var type = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) return null;

            // The first 3D view family type is used; without one, no view can be made and null is
            // returned.
            var created = View3D.CreateIsometric(doc, type.Id);
            try
            {
                // The view needs its own visibility settings, not a template's.
                if (created.ViewTemplateId != ElementId.InvalidElementId)
                {
                    created.ViewTemplateId = ElementId.InvalidElementId;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // Named before the categories are hidden, so a later failure still leaves a view that
            // IsOurs recognises.
            created.Name = FreeName(doc);
            if (like != null && like.IsValidObject)
            {
                // Phase settings follow the caller's view so the search sees the same phase state
                // as the view it stands in for.
                CopyId(like, created, BuiltInParameter.VIEW_PHASE_FILTER);
                CopyId(like, created, BuiltInParameter.VIEW_PHASE);
                try { if (like.DetailLevel != ViewDetailLevel.Undefined) created.DetailLevel = like.DetailLevel; }
                catch (Exception) { }
                try { created.PartsVisibility = like.PartsVisibility; }
                catch (Exception) { }
            }
            try { if (created.IsSectionBoxActive) created.IsSectionBoxActive = false; }
            catch (Exception) { }

            // Category ids are compared as long values of the built-in enum; the shown categories
            // and any the view cannot hide stay visible.
            var shown = new HashSet<long>(Shown.Select(c => (long)c));
            int hidden = 0;
            var common = (CategoryNameMap)doc.Settings.Categories;
            foreach (Category category in common)
            {
                try
                {
                    if (shown.Contains(category.Id.Value) || !created.CanCategoryBeHidden(category.Id))
                    {
                        continue;
                    }
                    created.SetCategoryHidden(category.Id, true);
                    hidden++;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            }
            CreatedCount++;
            try { HangerTrace.Log("Structure search view made: \"" + created.Name + "\", " + hidden + " categories hidden, structure and links shown."); }
            catch { }
            return created;
        }

        // Copies an element id parameter from one view to another when the
        // target can be set and differs.
        static void CopyId(View from, View to, BuiltInParameter parameter)
        {
            try
            {
                var source = from.get_Parameter(parameter);
                var target = to.get_Parameter(parameter);
                if (source == null || target == null || target.IsReadOnly
                    || source.StorageType != StorageType.ElementId) return;
                var id = source.AsElementId();
                if (id != null && id != ElementId.InvalidElementId
                    && target.AsElementId() != id)
                {
                    target.Set(id);
                }
            }
            catch (RegenerationFailedException)
            {
                throw;
            }
            catch (Exception) { }
        }

        // The plain prefix when it is free and the document is not
        // workshared, otherwise the prefix with a random suffix.
        static string FreeName(Document doc)
        {
            var taken = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            // In a workshared document a fixed name could collide with views made by other users,
            // so a random suffix is always added there.
            if (!doc.IsWorkshared && !taken.Contains(NamePrefix)) return NamePrefix;
            for (int i = 0; i < 50; i++)
            {
                // Six hex digits give about 16.7 million names, e.g. "FentaRel structure search
                // 3fa9c1"; the name check is case-insensitive like view names.
                var candidate = NamePrefix + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
                if (!taken.Contains(candidate)) return candidate;
            }
            // After 50 clashes the full 32 digit suffix is used without checking.
            return NamePrefix + " " + Guid.NewGuid().ToString("N");
        }

        sealed class Holder
        {
            internal ElementId Id = ElementId.InvalidElementId;
        }
    }

    // ===================================================================
    // SolidHangerSizeText
    // ===================================================================
    // Human facing size text for a solid clevis hanger.
    // ===================================================================
    internal static class SolidHangerSizeText
    {
        // "1 1/4\"" style, shortest exact fraction down to sixteenths,
        // decimal when the value is not on a sixteenth.
        internal static string Nominal(double inches)
        {
            if (double.IsNaN(inches) || double.IsInfinity(inches) || inches <= 0)
            {
                return "";
            }
            var inv = CultureInfo.InvariantCulture;
            // Rounded to the nearest sixteenth; 1.25 gives 20, which passes the 0.0001 tolerance
            // and becomes whole 1, num 4.
            double sixteenths = Math.Round(inches * 16.0);
            // Values off a sixteenth, below 1/32 or very large print as up to four decimals, e.g.
            // 0.3 gives 0.3".
            if (inches > 1000000 || sixteenths < 1
                || Math.Abs(inches - sixteenths / 16.0) > 0.0001)
            {
                return inches.ToString("0.####", inv) + "\"";
            }
            long whole = (long)sixteenths / 16;
            long num = (long)sixteenths % 16;
            long den = 16;
            if (num == 0) return whole.ToString(inv) + "\"";
            // Halving reduces the fraction: 4/16 becomes 1/4, so 1.25 prints as 1 1/4". num is 1
            // to 15 here, so the loop ends.
            while (num % 2 == 0) { num /= 2; den /= 2; }
            return (whole > 0 ? whole.ToString(inv) + " " : "") + num.ToString(inv) + "/" + den.ToString(inv) + "\"";
        }

        // "3/4\"" or "4\" (3\" ins.)" for a solid clevis hanger. The
        // optional parenthetical is the insulation value.
        internal static string HangerSize(double nominalInches, double insulationInches)
        {
            var size = Nominal(nominalInches);
            if (size.Length == 0) return "";
            // Insulation that is unreadable or below a millionth is left out, keeping the plain
            // size.
            if (double.IsNaN(insulationInches) || double.IsInfinity(insulationInches)
                || insulationInches < 0.000001)
            {
                return size;
            }
            return size + " (" + Nominal(insulationInches) + " ins.)";
        }

        // The type name: hanger kind, optional shield and the size text.
        internal static string TypeName(bool spring, bool shield, string size)
        {
            // Trim drops the trailing space when size is empty.
            return ("FentaRel "
                + (spring ? "Spring Clevis Hanger" : "Clevis Hanger")
                + (shield ? " with Shield" : "")
                + " " + size).Trim();
        }
    }
}
