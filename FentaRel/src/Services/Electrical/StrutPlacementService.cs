/*
 * Picks a family type for struts and places instances of it along a straight segment or a polyline
 * spine, turning each about the vertical to follow the run. Symbol lookup tries the caller's
 * preferred family, then fixed name patterns on types that IsMep does not flag, and then loads a
 * family file from a list of paths. The placement methods create and modify elements, so Revit
 * requires an open transaction around them. A failure at one point skips only that point, and the
 * methods return only the count actually placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace FentaRel.Services.Electrical;

public static class StrutPlacementService
{
    /// <summary>
    /// Names are compared case-insensitively. If the preferred family exists but none of its types
    /// match preferredType, the search falls through to the generic fallbacks.
    /// </summary>
    public static FamilySymbol? ResolveStrutSymbol(Document doc, string? preferredFamily, string? preferredType)
    {
        if (doc is null) return null;
        if (!string.IsNullOrWhiteSpace(preferredFamily))
        {
            IEnumerable<FamilySymbol> cand = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => string.Equals(s.Family?.Name, preferredFamily, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(preferredType))
                cand = cand.Where(s => string.Equals(s.Name, preferredType, StringComparison.OrdinalIgnoreCase));
            FamilySymbol? hit = cand.FirstOrDefault();
            if (hit != null) return hit;
        }
        // The exact family-name match is tried before the broader substring searches below.
        FamilySymbol? named = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => !IsMep(s) &&
                string.Equals(s.Family?.Name, "Atkore_Trapeze_Hanger", StringComparison.OrdinalIgnoreCase));
        if (named != null) return named;
        FamilySymbol? atkore = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s =>
            {
                if (IsMep(s)) return false;
                string n = (s.Family?.Name ?? "").ToLowerInvariant();
                // Substring tests run on the lower-cased family name, so any casing matches.
                return n.Contains("atkore") || n.Contains("trapeze") || n.Contains("unistrut");
            });
        if (atkore != null) return atkore;
        FamilySymbol? generic = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s =>
            {
                if (IsMep(s)) return false;
                string n = (s.Family?.Name ?? "").ToLowerInvariant();
                return n.Contains("strut") || n.Contains("channel");
            });
        if (generic != null) return generic;
        // The candidate files are tried in order: the Families subfolders beside the running
        // assembly first, then fixed shared folders. The first file that exists and loads supplies
        // the result.
        string? baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        foreach (string rel in new[]
        {
            Path.Combine(baseDir, "Families", "Hangers", "Atkore_Trapeze_Hanger.rfa"),
            Path.Combine(baseDir, "Families", "Library", "Atkore_Trapeze_Hanger.rfa"),
            @"O:\Revit Development\FentaRel-Revit Family Browser\Library\03 Piping\Hangers & Supports\Atkore_Trapeze_Hanger.rfa",
            @"O:\Revit Development\FentaRel\families\Hangers\Atkore_Trapeze_Hanger.rfa",
            @"O:\Revit Development\FentaRel\families\Library\Atkore_Trapeze_Hanger.rfa"
        })
        {
            try
            {
                if (!File.Exists(rel)) continue;
                if (doc.LoadFamily(rel, out Family? fam) && fam != null)
                {
                    // Returns the first type of the loaded family. Later candidate files are not
                    // tried once a type is found.
                    ElementId? id = fam.GetFamilySymbolIds().FirstOrDefault();
                    if (id != null && id != ElementId.InvalidElementId) return doc.GetElement(id) as FamilySymbol;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Places instances at firstOffset, firstOffset + span and so on, while the position stays at
    /// or before the segment end. For example, length 10, offset 1 and span 4 give 1, 5 and 9.
    /// </summary>
    public static int PlaceAlongSegment(Document doc, FamilySymbol sym, XYZ start, XYZ end, ElementId levelId, double strutSpanFt, double firstOffsetFt)
    {
        if (doc is null || sym is null || start is null || end is null) return 0;
        if (!sym.IsActive) sym.Activate();
        double len = start.DistanceTo(end);
        if (len < 0.001) return 0;
        XYZ dir = (end - start).Normalize();
        double off = Math.Max(0, firstOffsetFt);
        // A span floor of 0.5 keeps the loop finite when strutSpanFt is zero or negative.
        double span = Math.Max(0.5, strutSpanFt);
        Level? lvl = doc.GetElement(levelId) as Level;
        int n = 0;
        while (off <= len)
        {
            XYZ pt = start + dir * off;
            try
            {
                FamilyInstance? inst;
                // Without a resolvable level, the level-less overload is used instead.
                if (lvl != null) inst = doc.Create.NewFamilyInstance(pt, sym, lvl, StructuralType.NonStructural);
                else inst = doc.Create.NewFamilyInstance(pt, sym, StructuralType.NonStructural);
                if (inst != null)
                {
                    n++;
                    // Plan angle of the run measured from +X. A run along +X needs no rotation,
                    // while a run along -X gives pi and is rotated.
                    double ang = Math.Atan2(dir.Y, dir.X);
                    if (Math.Abs(ang) > 1e-6)
                    {
                        try
                        {
                            Line axis = Line.CreateBound(pt, pt + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, inst.Id, axis, ang);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            off += span;
        }
        return n;
    }

    /// <summary>
    /// Builds cumulative distances along the spine, skipping segments shorter than 0.001. It
    /// samples positions over the total length, drops any position within 1 of an interior corner,
    /// and maps each remaining position back to its segment. Ids of the placed instances are
    /// appended to idsOut when it is given.
    /// </summary>
    public static int PlaceAlongPolyline(Document doc, FamilySymbol sym, IList<XYZ> spineVerts, ElementId levelId,
        double strutSpanFt, double firstOffsetFt, double widthFt = 0,
        string? commentsStamp = null, List<long>? idsOut = null)
    {
        if (doc is null || spineVerts is null || spineVerts.Count < 2 || sym is null) return 0;
        if (!sym.IsActive) sym.Activate();

        List<double> cum = new();
        List<XYZ> segStart = new();
        List<XYZ> segEnd = new();
        double total = 0;

        List<double> boundaryCum = new List<double>();
        for (int i = 0; i < spineVerts.Count - 1; i++)
        {
            XYZ a = spineVerts[i];
            XYZ b = spineVerts[i + 1];
            double segLen = a.DistanceTo(b);
            if (segLen < 0.001) continue;
            // Holds the start distance of every kept segment after the first, which marks the
            // interior corners.
            if (segStart.Count > 0) boundaryCum.Add(total);
            cum.Add(total);
            segStart.Add(a);
            segEnd.Add(b);
            total += segLen;
        }
        if (segStart.Count == 0 || total < 0.001) return 0;

        double span = Math.Max(0.5, strutSpanFt);
        List<double> rawPositions = new List<double>();
        double raw = Math.Max(0, firstOffsetFt);
        // The 1e-6 tolerance lets a position that falls exactly at the end survive rounding, and
        // Min clamps it to total.
        while (raw <= total + 1e-6)
        {
            rawPositions.Add(Math.Min(raw, total));
            raw += span;
        }
        if (rawPositions.Count > 0)
        {
            double last = rawPositions[rawPositions.Count - 1];
            // Adds a closing strut when the tail exceeds half a span. For example, total 12,
            // offset 1 and span 4 give 1, 5 and 9; the tail of 3 is more than 2, so max(9.5, 11.5)
            // = 11.5 is added.
            if (total - last > span * 0.5) rawPositions.Add(Math.Max(last + 0.5, total - 0.5));
        }

        Level? lvl = doc.GetElement(levelId) as Level;
        int n = 0;
        foreach (double pos in rawPositions)
        {
            // A corner at 5 skips every position between 4 and 6 exclusive.
            if (boundaryCum.Any(v => Math.Abs(pos - v) < 1.0)) continue;
            // Defaults to the last segment and picks the first segment whose end distance reaches
            // pos.
            int segIdx = segStart.Count - 1;
            for (int i = 0; i < cum.Count; i++)
            {
                double segEndPos = (i + 1 < cum.Count) ? cum[i + 1] : total;
                if (pos <= segEndPos + 1e-6) { segIdx = i; break; }
            }
            double segLen = segStart[segIdx].DistanceTo(segEnd[segIdx]);
            // Clamped so a position just past the end stays on the segment.
            double posInSeg = Math.Max(0, Math.Min(segLen, pos - cum[segIdx]));
            XYZ dir = (segEnd[segIdx] - segStart[segIdx]).Normalize();
            XYZ pt = segStart[segIdx] + dir * posInSeg;

            if (PlaceOne(doc, sym, pt, dir, lvl, widthFt, commentsStamp, idsOut))
                n++;
        }
        return n;
    }

    /// <summary>
    /// Returns false only when creating the instance fails or yields null. Rotation and parameter
    /// errors are ignored one by one, and the instance still counts.
    /// </summary>
    static bool PlaceOne(Document doc, FamilySymbol sym, XYZ pt, XYZ dir, Level? lvl, double widthFt, string? commentsStamp, List<long>? idsOut)
    {
        try
        {
            FamilyInstance? inst;
            if (lvl != null) inst = doc.Create.NewFamilyInstance(pt, sym, lvl, StructuralType.NonStructural);
            else inst = doc.Create.NewFamilyInstance(pt, sym, StructuralType.NonStructural);
            if (inst is null) return false;

            double ang = Math.Atan2(dir.Y, dir.X);
            if (Math.Abs(ang) > 1e-6)
            {
                try
                {
                    Line axis = Line.CreateBound(pt, pt + XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(doc, inst.Id, axis, ang);
                }
                catch { }
            }

            if (widthFt > 0)
            {
                try
                {
                    // The width is written to FF_StrutLength, and then also to the first writable
                    // double parameter among Width and Strut Length, so two parameters may be set.
                    Parameter? wp = FFParamCompat.GetFF(inst, "FF_StrutLength");
                    if (wp != null && !wp.IsReadOnly && wp.StorageType == StorageType.Double) wp.Set(widthFt);
                }
                catch { }
                foreach (string wn in new[] { "Width", "Strut Length" })
                {
                    try
                    {
                        Parameter? wp = FFParamCompat.GetFF(inst, wn);
                        if (wp != null && !wp.IsReadOnly && wp.StorageType == StorageType.Double) { wp.Set(widthFt); break; }
                    }
                    catch { }
                }
            }

            if (!string.IsNullOrEmpty(commentsStamp))
            {
                try
                {
                    Parameter? cp = inst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (cp != null && !cp.IsReadOnly) cp.Set(commentsStamp);
                }
                catch { }
            }

            // The id is recorded only for instances that count as placed.
            idsOut?.Add(inst.Id.Value);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Flags types whose category id is in a fixed set of six. A type with no category gives 0 and
    /// is not flagged.
    /// </summary>
    internal static bool IsMep(FamilySymbol s)
    {
        try
        {
            long cid = s.Category?.Id?.Value ?? 0;
            return cid == -2008130 || cid == -2008126 || cid == -2008150
                || cid == -2008131 || cid == -2008010 || cid == -2008049;
        }
        catch { return false; }
    }
}
