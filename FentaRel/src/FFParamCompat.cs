using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

/// <summary>
/// Compat layer between the shared-param rename
/// (SHOP_* / FentaRel_* -> FF_*) and the lookup paths that still
/// resolve parameters by name. Callers use literally the same
/// <c>el.LookupParameter(name)</c> syntax; the extension tries the new
/// name first, falls back to the legacy equivalent, and returns null
/// only when neither exists on the element. Keeps the DLL
/// forward-compatible with pre-rename projects.
/// </summary>
public static class FFParamCompat
{
    /// <summary>
    /// Keys match case-insensitively, so "ff_spool" finds the same legacy name as "FF_Spool". Only
    /// the new name is a key, so passing a legacy name gets no reverse lookup. Each legacy value
    /// must be unique per key or two new names would resolve to one parameter.
    /// </summary>
    internal static readonly Dictionary<string, string> Legacy = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FF_Spool"]               = "SHOP_Spool",
        ["FF_ScheduleNumber"]      = "SHOP_ScheduleNumber",
        ["FF_Status"]              = "SHOP_Status",
        ["FF_PackageArea"]         = "SHOP_PackageArea",
        ["FF_Type"]                = "FentaRel_Type",
        ["FF_StrutLength"]         = "FentaRel_StrutLength",
        ["FF_RodLength"]           = "FentaRel_RodLength",
        ["FF_RodLength2"]          = "FentaRel_RodLength2",
        ["FF_SleeveLength"]        = "FentaRel_SleeveLength",
        ["FF_WallRating"]          = "FentaRel_WallRating",
        ["FF_CenterlineElev"]      = "FentaRel_CenterlineElev",
        ["FF_BottomElev"]          = "FentaRel_BottomElev",
        ["FF_TagText"]             = "FentaRel_TagText",
        ["FF_SleeveDiameter"]      = "FentaRel_SleeveDiameter",
        ["FF_SleeveWidth"]         = "FentaRel_SleeveWidth",
        ["FF_SleeveHeight"]        = "FentaRel_SleeveHeight",
        ["FF_AnnularSpace"]        = "FentaRel_AnnularSpace",
        ["FF_PenetrantOD"]         = "FentaRel_PenetrantOD",
        ["FF_WallMaterial"]        = "FentaRel_WallMaterial",
        ["FF_HiltiProduct"]        = "FentaRel_HiltiProduct",
        ["FF_HiltiAssembly"]       = "FentaRel_HiltiAssembly",
        ["FF_FirestopNotes"]       = "FentaRel_FirestopNotes",
        ["FF_PairID"]              = "FentaRel_PairId",
        ["FF_Insulation"]          = "FentaRel_Insulation",
        ["FF_SystemRating"]        = "FentaRel_SystemRating",
        ["FF_System"]              = "FentaRel_System",
        ["FF_PillNumber"]          = "FentaRel_Pill",
    };

    /// <summary>Tries the FF_ (new) name first, then the legacy equivalent.
    /// Returns null when neither is present.</summary>
    public static Parameter GetFF(this Element el, string name)
    {
        // Null element or empty name short-circuits to null without touching the element.
        if (el == null || string.IsNullOrEmpty(name)) return null;
        Parameter p = null;
        // An exception from the lookup is treated like a missing parameter, so the fallback still
        // runs.
        try { p = el.LookupParameter(name); } catch { }
        if (p != null) return p;
        // Names not in the table get no fallback and return null once the direct lookup misses.
        if (Legacy.TryGetValue(name, out var legacy))
            try { return el.LookupParameter(legacy); } catch { }
        // Also reached when the legacy lookup throws.
        return null;
    }
}
