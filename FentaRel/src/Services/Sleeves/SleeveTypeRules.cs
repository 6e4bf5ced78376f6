/*
 * Sizing and validation rules for sleeve openings, plus the text formats used for their names,
 * tags and stored records. DamperOpeningRules turns a duct size and catalog side, top and bottom
 * allowances into a rectangular opening, and for round ducts enlarges it from a plausible measured
 * body size; WithClearance adds a fixed gap to such an opening. SleeveTypeRules formats sizes in
 * sixteenths of an inch, builds type names and grouping keys, and checks proposed sizes, edits and
 * type picks, returning null when accepted or a user-facing message otherwise. Type and occurrence
 * states are written as versioned key=value strings by Serialize and read back by the matching
 * TryParse, which rejects a record that lacks a required field.
 */
using System;
using System.Globalization;
using System.Linq;

namespace FentaRel.Services.Sleeves {

/// <summary>
/// All lengths are in feet. For a round duct only DuctWidthFt, the diameter, sets the section, yet
/// Compute still requires DuctHeightFt to be positive; the measured body sizes are optional and
/// only read for round ducts.
/// </summary>
public sealed class DamperOpeningInput {
    public DamperDuctShape Shape;
    public double DuctWidthFt, DuctHeightFt;
    public double SidesFt, TopFt, BottomFt;
    public double? MeasuredBodyWidthFt;
    public double? MeasuredBodyHeightFt;
}

public static class DamperOpeningRules {
    /// <summary>
    /// One eighth of an inch in feet; WithClearance adds it on both sides, so each dimension grows
    /// by a quarter inch.
    /// </summary>
    public const double ClearancePerSideFt = 0.125 / 12.0;
    /// <summary>
    /// Largest amount a measured round-duct body may exceed the duct size and still be used.
    /// </summary>
    public const double MaxMeasuredGrowthFt = 2.0;
    private const double Eps = 1e-6;

    /// <summary>
    /// Vertical offset of the opening centre from the duct centre: half of top minus bottom, with
    /// negatives clamped to 0. Example: top 0.5 and bottom 0.1 give +0.2; equal allowances give 0.
    /// </summary>
    public static double CentreDz(double topFt, double bottomFt)
        => (Math.Max(0, topFt) - Math.Max(0, bottomFt)) / 2.0;

    /// <summary>
    /// Throws on a null input or a duct dimension at or below 1e-6 ft, then builds the opening from
    /// allowances and, for round ducts only, lets measured body sizes enlarge it.
    /// </summary>
    public static DamperOpening Compute(DamperOpeningInput i) {
        if (i == null) throw new ArgumentNullException("i");
        if (i.DuctWidthFt <= Eps || i.DuctHeightFt <= Eps)
            throw new ArgumentOutOfRangeException("i", "duct size must be positive");
        // Negative allowances count as none.
        double S = Math.Max(0, i.SidesFt);
        double T = Math.Max(0, i.TopFt);
        double B = Math.Max(0, i.BottomFt);
        double DW = i.DuctWidthFt;
        // A round duct is sized as a square: its diameter stands for both width and height.
        double DH = i.Shape == DamperDuctShape.Round ? i.DuctWidthFt : i.DuctHeightFt;

        // Width adds the side allowance twice, height adds top and bottom once each. Example: a 1
        // x 0.5 ft duct with sides 0.1, top 0.2, bottom 0 gives 1.2 x 0.7 ft and reason
        // catalog-dims. The opening is always reported as not round, even for a round duct.
        var op = new DamperOpening {
            WidthFt = DW + 2.0 * S,
            HeightFt = DH + T + B,
            CentreDzFt = CentreDz(T, B),
            IsRound = false,
            Reason = (S > Eps || T > Eps || B > Eps) ? "catalog-dims" : "duct",
        };

        // A measured body can only enlarge a dimension, never shrink it, and width and height are
        // judged separately. Example: 1 ft round duct, no allowances, measured width 1.5 ft lies
        // within 1 to 3 ft and exceeds 1 ft, so width becomes 1.5 and the reason is the measured
        // one.
        if (i.Shape == DamperDuctShape.Round) {
            bool grown = false;
            if (TryPlausibleBody(i.MeasuredBodyWidthFt, DW, out double mw)
                && mw > op.WidthFt + Eps) {
                op.WidthFt = mw;
                grown = true;
            }
            if (TryPlausibleBody(i.MeasuredBodyHeightFt, DH, out double mh)
                && mh > op.HeightFt + Eps) {
                op.HeightFt = mh;
                grown = true;
            }
            // The reason tells where the size came from: a measured body, catalog allowances
            // larger than the duct, or neither.
            op.Reason = grown ? "round-duct-square-body(measured)"
                : (op.WidthFt > DW + Eps || op.HeightFt > DH + Eps)
                    ? "round-duct-square-body(catalog)"
                    : "round-duct-body-not-read";
        }
        return op;
    }

    /// <summary>
    /// Adds the clearance to both sides of each dimension and returns the result; applying it twice
    /// adds the gap twice.
    /// </summary>
    public static DamperOpening WithClearance(DamperOpening o) {
        o.WidthFt += ClearancePerSideFt * 2.0;
        o.HeightFt += ClearancePerSideFt * 2.0;
        return o;
    }

    /// <summary>
    /// Accepts a reading only when present, finite and between the duct size and the duct size plus
    /// MaxMeasuredGrowthFt, each bound widened by a small tolerance; value is 0 on rejection.
    /// </summary>
    private static bool TryPlausibleBody(double? measured, double duct, out double value) {
        value = 0;
        if (!measured.HasValue) return false;
        double v = measured.Value;
        if (double.IsNaN(v) || double.IsInfinity(v)) return false;
        if (v < duct - Eps) return false;
        if (v > duct + MaxMeasuredGrowthFt + Eps) return false;
        value = v;
        return true;
    }
}

/// <summary>
/// Kind and size of a sleeve type in feet. Round specs use DiameterFt and rectangular ones WidthFt
/// and HeightFt; Key, SameSize and CheckSize ignore the unused fields, and Fire only counts for
/// kinds CanBeFire allows.
/// </summary>
internal sealed class SleeveTypeSpec {
    internal SleeveTypeKind Kind;
    internal bool Round;
    internal double DiameterFt;
    internal double WidthFt;
    internal double HeightFt;
    internal double LengthFt;
    internal bool Fire;
    /// <summary>
    /// A memberwise copy is a full copy here, since every field is a value type.
    /// </summary>
    internal SleeveTypeSpec Clone() => (SleeveTypeSpec)MemberwiseClone();
}

/// <summary>
/// Stored state of a sleeve type: its spec, whether a user set the size, and the generated name.
/// </summary>
internal sealed class SleeveTypeState {
    internal SleeveTypeSpec Spec;
    internal bool UserSized;
    internal string AutoName;
}

/// <summary>
/// Stored state of one placed sleeve: the referenced type id, its own dimensions in feet, the host
/// thickness and two flags.
/// </summary>
internal sealed class SleeveOccurrenceState {
    internal string TypeUid;
    internal double DiameterFt;
    internal double WidthFt;
    internal double HeightFt;
    internal double LengthFt;
    internal double HostDepthFt;
    internal bool UserPicked;
    internal bool Apart;
}

internal static class SleeveTypeRules {
    /// <summary>
    /// Minimums are in inches; MaxSizeFt is in feet.
    /// </summary>
    internal const double MinSectionIn = 0.5;
    internal const double MinLengthIn = 0.5;
    internal const double MaxSizeFt = 20.0;
    /// <summary>
    /// SameTolFt decides that sizes are equal; FitTolFt, a 256th of an inch, is the looser
    /// tolerance for fit and record matching.
    /// </summary>
    internal const double SameTolFt = 1.0 / 1000000.0;
    internal const double FitTolFt = 1.0 / 3072.0;
    /// <summary>
    /// Quantization step used by Key, in inches.
    /// </summary>
    const double KeyStepIn = 1.0 / 256.0;
    internal const string StatusOk = "OK";
    internal const string DamperLocked = "Damper sleeve size follows the damper body. Edit the damper.";
    internal const string FootingLocked = "Footing sleeve size follows the footing. Change the footing settings and use Replace.";
    internal const string FloorLengthLocked =
        "Floor sleeve length follows the slab. Change the width, height or diameter only.";
    internal const string RoundSizes = "Round sleeves come in 1, 2, 3 and 4 inch, then even inch sizes.";
    internal const string Restored = " Previous size restored.";
    internal const string RoundOnlyDiameter = "This is a round sleeve type. Change the diameter only.";
    internal const string RectOnlyWidthHeight = "This is a rectangular sleeve type. Change the width and height only.";
    internal const string PickRectangular = "Pick a rectangular sleeve size.";
    internal const string PickFloorLength =
        "Floor sleeve length follows the slab. Pick a type with the same length.";
    internal const string PickFentaRelType = "Pick a FentaRel sleeve type.";

    static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Rounds to the nearest sixteenth, halves away from zero, and reduces the fraction. Example:
    /// 2.53 in is 40.48 sixteenths, rounded to 40, giving whole 2 and fraction 8, printed as 2
    /// 1/2". Non-finite input prints ?".
    /// </summary>
    internal static string FormatInches(double inches) {
        if (!Finite(inches)) return "?\"";
        long sixteenths = (long)Math.Round(Math.Abs(inches) * 16.0, MidpointRounding.AwayFromZero);
        // A value that rounds to zero gets no minus sign, so -0.01 prints as 0".
        string sign = inches < 0 && sixteenths > 0 ? "-" : "";
        long whole = sixteenths / 16;
        long fraction = sixteenths % 16;
        if (fraction == 0) return sign + whole.ToString(CultureInfo.InvariantCulture) + "\"";
        // Reduces by the greatest common divisor, so 12/16 becomes 3/4.
        long divisor = Gcd(fraction, 16);
        string part = (fraction / divisor).ToString(CultureInfo.InvariantCulture)
            + "/" + (16 / divisor).ToString(CultureInfo.InvariantCulture);
        return sign + (whole == 0 ? part : whole.ToString(CultureInfo.InvariantCulture) + " " + part) + "\"";
    }

    /// <summary>
    /// Euclid's algorithm; the result is made non-negative.
    /// </summary>
    static long Gcd(long a, long b) { while (b != 0) { long c = b; b = a % b; a = c; } return Math.Abs(a); }

    internal static string FormatFeetAsInches(double feet) => FormatInches(feet * 12.0);

    static string Noun(SleeveTypeKind kind, bool fire) {
        switch (kind) {
            case SleeveTypeKind.Floor:
                return fire ? "Fire Floor Sleeve" : "Floor Sleeve";
            case SleeveTypeKind.Damper:
                return "Damper Sleeve";
            case SleeveTypeKind.Footing:
                return "Footing Sleeve";
            default:
                return fire ? "Fire Sleeve" : "Sleeve";
        }
    }

    internal static bool CanBeFire(SleeveTypeKind kind) {
        return kind == SleeveTypeKind.Wall || kind == SleeveTypeKind.Floor;
    }

    /// <summary>
    /// A rating string holds entries separated by ';', each with fields separated by '|'; only the
    /// last field of an entry counts, and FR or FSR in any case marks it as fire rated. Null or
    /// empty text gives false.
    /// </summary>
    internal static bool IsFireRating(string systemRating) {
        foreach (string rating in (systemRating ?? "").Split(';')) {
            string[] fields = rating.Split('|');
            string code = fields[fields.Length - 1].Trim();
            if (code.Equals("FR", StringComparison.OrdinalIgnoreCase)
                || code.Equals("FSR", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Example: a 4-inch round wall fire spec, 1 ft long, gives 4" Round Fire Sleeve, 12" long.
    /// </summary>
    internal static string TypeName(SleeveTypeSpec s) {
        string dims = s.Round
            ? FormatFeetAsInches(s.DiameterFt) + " Round"
            : FormatFeetAsInches(s.WidthFt) + " x " + FormatFeetAsInches(s.HeightFt);
        return dims + " " + Noun(s.Kind, IsFire(s)) + ", " + FormatFeetAsInches(s.LengthFt) + " long";
    }

    /// <summary>
    /// The Fire flag is honoured only for wall and floor kinds, so a footing or damper spec is
    /// never fire rated.
    /// </summary>
    internal static bool IsFire(SleeveTypeSpec s) {
        return s != null && s.Fire && CanBeFire(s.Kind);
    }

    /// <summary>
    /// Damper specs have a fixed model; all other kinds, footing included, are named by shape and
    /// fire rating.
    /// </summary>
    internal static string Model(SleeveTypeSpec s) {
        if (s.Kind == SleeveTypeKind.Damper) return "Damper Sleeve";
        if (!IsFire(s)) return s.Round ? "Round Sleeve" : "Rectangular Sleeve";
        return s.Round ? "Round Fire Sleeve" : "Rectangular Fire Sleeve";
    }

    /// <summary>
    /// With tightDiameter the Ø sign is followed directly by the size, matching tags written
    /// without a space.
    /// </summary>
    internal static string SizeLine(SleeveTypeSpec s, bool tightDiameter = false) {
        return s.Round
            ? (tightDiameter ? "Ø" : "Ø ") + FormatFeetAsInches(s.DiameterFt)
            : FormatFeetAsInches(s.WidthFt) + " x " + FormatFeetAsInches(s.HeightFt);
    }

    /// <summary>
    /// Converts feet to a whole count of 256ths of an inch. Example: 4/12 ft is 4 in, so 1024.
    /// </summary>
    static long Q(double feet) => (long)Math.Round(feet * 12.0 / KeyStepIn, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Grouping key built from kind, shape, quantized size, length and fire flag; dimensions the
    /// shape does not use are written as 0 so stale values cannot split keys. Example: a 4-inch
    /// round wall sleeve 12 in long gives Wall|R|1024|0|0|3072.
    /// </summary>
    internal static string Key(SleeveTypeSpec s) =>
        s.Kind + "|" + (s.Round ? "R" : "S") + "|"
        + (s.Round ? Q(s.DiameterFt) : 0).ToString() + "|"
        + (s.Round ? 0 : Q(s.WidthFt)).ToString() + "|"
        + (s.Round ? 0 : Q(s.HeightFt)).ToString() + "|" + Q(s.LengthFt) + (IsFire(s) ? "|F" : "");

    /// <summary>
    /// Compares kind, shape, the dimensions the shape uses and length within tolFt; the fire flag
    /// is not compared.
    /// </summary>
    internal static bool SameSize(SleeveTypeSpec a, SleeveTypeSpec b, double tolFt = SameTolFt) {
        if (a == null || b == null || a.Kind != b.Kind || a.Round != b.Round) return false;
        bool dims = a.Round
            ? Math.Abs(a.DiameterFt - b.DiameterFt) <= tolFt
            : Math.Abs(a.WidthFt - b.WidthFt) <= tolFt && Math.Abs(a.HeightFt - b.HeightFt) <= tolFt;
        return dims && Math.Abs(a.LengthFt - b.LengthFt) <= tolFt;
    }

    /// <summary>
    /// Rounds a diameter in inches up to the next allowed size: 1, 2, 3 and 4, then even sizes
    /// only. Examples: 0.3 gives 1, 2.2 gives 3, 4.5 gives 5 and then 6, and 5 gives 6.
    /// </summary>
    internal static int SnapRoundInches(double valueIn) {
        // The tiny subtraction keeps a value like 4.0000001 at 4 rather than lifting it to 5.
        int step = (int)Math.Ceiling(valueIn - SameTolFt);
        if (step < 1) step = 1;
        if (step > 3 && (step & 1) == 1) step++;
        return step;
    }

    /// <summary>
    /// True when the diameter already sits on an allowed size, so 4 and 6 pass while 5 and 2.5
    /// fail.
    /// </summary>
    internal static bool IsStandardRound(double diameterIn) {
        return Finite(diameterIn) && diameterIn > 0
            && Math.Abs(SnapRoundInches(diameterIn) - diameterIn) < 1e-3;
    }

    /// <summary>
    /// Returns null when the spec is valid, otherwise the first failed rule's message: positive
    /// finite values, none over 20 ft, section at least half an inch, length at least half an inch.
    /// Only the dimensions the shape uses are checked.
    /// </summary>
    internal static string CheckSize(SleeveTypeSpec s) {
        if (s == null) return "Enter sizes greater than 0.";
        double[] values = s.Round
            ? new[] { s.DiameterFt, s.LengthFt }
            : new[] { s.WidthFt, s.HeightFt, s.LengthFt };
        if (values.Any(v => !Finite(v) || v <= 0)) return "Enter sizes greater than 0.";
        if (values.Any(v => v > MaxSizeFt))
            return "Keep each size under 20 ft.";
        // Lowered by a millionth of an inch so an exact half inch is not rejected after conversion
        // to feet.
        double minSection = (MinSectionIn - 1e-6) / 12.0;
        if (s.Round ? s.DiameterFt < minSection : s.WidthFt < minSection || s.HeightFt < minSection)
            return "Use at least " + FormatInches(MinSectionIn) + " across.";
        if (s.LengthFt < (MinLengthIn - 1e-6) / 12.0) return "Use a length of at least " + FormatInches(MinLengthIn) + ".";
        return null;
    }

    /// <summary>
    /// Checks only the cross-section. A non-finite value skips the maximum test and fails the
    /// minimum test, so it gets the minimum-width message, as does zero.
    /// </summary>
    internal static string CheckSection(bool round, double diameterFt, double widthFt, double heightFt) {
        double[] values = round ? new[] { diameterFt } : new[] { widthFt, heightFt };
        if (values.Any(v => Finite(v) && v > MaxSizeFt))
            return "Keep each size under 20 ft.";
        double minSection = (MinSectionIn - 1e-6) / 12.0;
        if (values.Any(v => !Finite(v) || v < minSection))
            return "Use at least " + FormatInches(MinSectionIn) + " across.";
        return null;
    }

    /// <summary>
    /// Damper and footing types cannot be edited at all, and a floor type cannot change its length;
    /// otherwise the proposed spec must pass CheckSize.
    /// </summary>
    internal static string CheckEdit(SleeveTypeSpec accepted, SleeveTypeSpec proposed) {
        if (accepted == null || proposed == null) return "Enter sizes greater than 0.";
        if (accepted.Kind == SleeveTypeKind.Damper) return DamperLocked;
        if (accepted.Kind == SleeveTypeKind.Footing) return FootingLocked;
        if (accepted.Kind == SleeveTypeKind.Floor
            && Math.Abs(accepted.LengthFt - proposed.LengthFt) > SameTolFt)
            return FloorLengthLocked;
        string reason = CheckSize(proposed);
        if (reason != null) return reason;
        // Only a changed diameter has to be standard, so an existing non-standard diameter can
        // stay while the length changes.
        if (proposed.Round && Math.Abs(accepted.DiameterFt - proposed.DiameterFt) > SameTolFt
            && !IsStandardRound(proposed.DiameterFt * 12.0)) return RoundSizes;
        return null;
    }

    /// <summary>
    /// A dimension passes if it does not shrink below the current size, when one is known, or if it
    /// meets the requirement, both within FitTolFt. Example: current 6 in, required 4 in, proposed
    /// 5 in passes on the requirement; with current 0 only the requirement applies.
    /// </summary>
    internal static bool DimensionOk(double proposedFt, double currentFt, double requiredFt) =>
        (currentFt > 0 && proposedFt >= currentFt - FitTolFt) || proposedFt >= requiredFt - FitTolFt;

    internal static string TooSmall(long sleeveId, double requiredFt) =>
        "Sleeve " + sleeveId + " needs at least " + FormatFeetAsInches(requiredFt) + " across.";
    internal static string TooShort(long sleeveId, double depthFt) =>
        "Sleeve " + sleeveId + " must be at least " + FormatFeetAsInches(depthFt) + " long to pass through.";
    internal static string NoShrink(long sleeveId) =>
        "Sleeve " + sleeveId + " cannot get smaller: its pipe or duct was not found.";
    internal static string NeedsReview(string reason) => "Needs review: " + reason;

    /// <summary>
    /// Rules for picking a new type for an existing sleeve: damper and footing sleeves are locked,
    /// the kind must match, gangs and rectangular penetrants need a rectangular type, and floor
    /// sleeves need the same length within FitTolFt. Any other kind mismatch is reported as needing
    /// a wall type.
    /// </summary>
    internal static string CheckCompat(SleeveTypeKind sleeveKind, bool gang, bool rectPenetrant,
                                       SleeveTypeSpec spec, double sleeveLengthFt) {
        if (sleeveKind == SleeveTypeKind.Damper) return DamperLocked;
        if (sleeveKind == SleeveTypeKind.Footing) return FootingLocked;
        if (spec == null) return PickFentaRelType;
        if (spec.Kind != sleeveKind)
            return sleeveKind == SleeveTypeKind.Floor ? "Pick a floor sleeve type." : "Pick a wall sleeve type.";
        if (spec.Round && (gang || rectPenetrant)) return PickRectangular;
        if (sleeveKind == SleeveTypeKind.Floor && Math.Abs(spec.LengthFt - sleeveLengthFt) > FitTolFt)
            return PickFloorLength;
        return CheckSize(spec);
    }

    /// <summary>
    /// Round specs give only a diameter. Rectangular specs keep a diameter equal to the side only
    /// when all three previous dimensions were positive and the new section is square; otherwise
    /// the diameter is 0.
    /// </summary>
    internal static void InstanceDims(SleeveTypeSpec spec, double oldD, double oldW, double oldH,
                                      out double d, out double w, out double h) {
        if (spec.Round) { d = spec.DiameterFt; w = 0; h = 0; return; }
        w = spec.WidthFt; h = spec.HeightFt;
        bool confirmedRound = oldD > 0 && oldW > 0 && oldH > 0;
        d = confirmedRound && Math.Abs(w - h) <= SameTolFt ? w : 0;
    }

    /// <summary>
    /// Keeps the previous tag's style: no space after Ø if it had none, and a diameter still shown
    /// when the old tag started with Ø and a diameter exists.
    /// </summary>
    internal static string OccurrenceSizeLine(SleeveTypeSpec spec, double diameterFt, string oldTag) {
        bool tight = TagUsesTightDiameter(oldTag);
        if (spec.Round) return SizeLine(spec, tight);
        if (diameterFt > 0 && (oldTag ?? "").StartsWith("Ø", StringComparison.Ordinal))
            return (tight ? "Ø" : "Ø ") + FormatFeetAsInches(diameterFt);
        return SizeLine(spec);
    }

    /// <summary>
    /// All four stored dimensions equal the given ones within SameTolFt; null gives false.
    /// </summary>
    internal static bool SameDims(SleeveOccurrenceState o, double d, double w, double h, double l) =>
        o != null && Math.Abs(o.DiameterFt - d) <= SameTolFt && Math.Abs(o.WidthFt - w) <= SameTolFt
        && Math.Abs(o.HeightFt - h) <= SameTolFt && Math.Abs(o.LengthFt - l) <= SameTolFt;

    /// <summary>
    /// Derives the dimensions the spec implies, using the record's own values as the previous ones,
    /// then compares each within FitTolFt.
    /// </summary>
    internal static bool RecordMatches(SleeveOccurrenceState o, SleeveTypeSpec spec) {
        if (o == null || spec == null) return false;
        double d, w, h;
        InstanceDims(spec, o.DiameterFt, o.WidthFt, o.HeightFt, out d, out w, out h);
        return Math.Abs(o.DiameterFt - d) <= FitTolFt && Math.Abs(o.WidthFt - w) <= FitTolFt
            && Math.Abs(o.HeightFt - h) <= FitTolFt && Math.Abs(o.LengthFt - spec.LengthFt) <= FitTolFt;
    }

    /// <summary>
    /// Returns the base name if free, then tries (2) up to (9999), and as a last resort adds six
    /// hex characters from a new GUID. A null lookup means every name is free.
    /// </summary>
    internal static string UniqueName(string baseName, Func<string, bool> taken) {
        if (taken == null || !taken(baseName)) return baseName;
        for (int i = 2; i < 10000; i++) {
            string candidate = baseName + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
            if (!taken(candidate)) return candidate;
        }
        return baseName + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")";
    }

    /// <summary>
    /// Lines are split on '\n'. An empty tag becomes just the size line; otherwise the first line
    /// is replaced, and the second only when an elevation line is given and a second line exists,
    /// so no line is ever added.
    /// </summary>
    internal static string ReplaceTagLines(string tagText, string sizeLine, string elevationLine) {
        var lines = (tagText ?? "").Split('\n').ToList();
        if (lines.Count == 0 || (lines.Count == 1 && lines[0].Length == 0)) return sizeLine;
        lines[0] = sizeLine;
        if (elevationLine != null && lines.Count > 1) lines[1] = elevationLine;
        return string.Join("\n", lines);
    }

    /// <summary>
    /// True when the first tag line starts with Ø and the next character is not a space.
    /// </summary>
    internal static bool TagUsesTightDiameter(string tagText) {
        string first = (tagText ?? "").Split('\n')[0];
        return first.StartsWith("Ø", StringComparison.Ordinal) && first.Length > 1 && first[1] != ' ';
    }

    /// <summary>
    /// True when the second tag line starts with B+ followed by a space.
    /// </summary>
    internal static bool TagUsesBottomElevation(string tagText) {
        string[] lines = (tagText ?? "").Split('\n');
        return lines.Length > 1 && lines[1].StartsWith("B+ ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Same crossing means the axes are parallel or opposite within a cosine of 0.98, about 11.5
    /// degrees, and the new centre lies within planeTolFt of the plane through the old centre
    /// normal to the old axis. Null arrays or a near-zero axis give false.
    /// </summary>
    internal static bool SameCrossing(double[] oldCenter, double[] oldAxis, double[] newCenter,
                                      double[] newAxis, double planeTolFt) {
        if (oldCenter == null || oldAxis == null || newCenter == null || newAxis == null) return false;
        double la = Math.Sqrt(oldAxis[0] * oldAxis[0] + oldAxis[1] * oldAxis[1] + oldAxis[2] * oldAxis[2]);
        double lb = Math.Sqrt(newAxis[0] * newAxis[0] + newAxis[1] * newAxis[1] + newAxis[2] * newAxis[2]);
        if (la < 1e-9 || lb < 1e-9) return false;
        if (Math.Abs((oldAxis[0] * newAxis[0] + oldAxis[1] * newAxis[1] + oldAxis[2] * newAxis[2]) / (la * lb))
            < 0.98) return false;
        return Math.Abs(((newCenter[0] - oldCenter[0]) * oldAxis[0]
                       + (newCenter[1] - oldCenter[1]) * oldAxis[1]
                       + (newCenter[2] - oldCenter[2]) * oldAxis[2]) / la) <= planeTolFt;
    }

    /// <summary>
    /// Round-trip format, so parsing the text restores the exact double.
    /// </summary>
    static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses key=value pairs separated by ';'. Pairs without '=', or with an empty key, are
    /// skipped, and a repeated key keeps its last value; this is why free text is URI-escaped when
    /// written.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, string> Fields(string text) {
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string part in (text ?? "").Split(';')) {
            int eq = part.IndexOf('=');
            if (eq > 0) map[part.Substring(0, eq)] = part.Substring(eq + 1);
        }
        return map;
    }

    /// <summary>
    /// True only when the key exists and parses, with invariant culture, to a finite number.
    /// </summary>
    static bool Num(System.Collections.Generic.Dictionary<string, string> map, string key, out double value) {
        value = 0;
        string text;
        return map.TryGetValue(key, out text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && Finite(value);
    }

    /// <summary>
    /// Writes all four dimensions whatever the shape; f=1 appears only when IsFire holds, and the
    /// name is URI-escaped so ';' and '=' cannot break the fields.
    /// </summary>
    internal static string Serialize(SleeveTypeState state) {
        SleeveTypeSpec s = state.Spec;
        return "v=1;k=" + s.Kind + ";s=" + (s.Round ? "R" : "S")
            + ";d=" + F(s.DiameterFt) + ";w=" + F(s.WidthFt) + ";h=" + F(s.HeightFt) + ";l=" + F(s.LengthFt)
            + ";u=" + (state.UserSized ? "1" : "0")
            + ";n=" + Uri.EscapeDataString(state.AutoName ?? "")
            + (IsFire(s) ? ";f=1" : "");
    }

    /// <summary>
    /// Needs version 1, a defined kind, shape R or S and all four finite numbers; a missing u flag
    /// reads as not user sized.
    /// </summary>
    internal static bool TryParse(string text, out SleeveTypeState state) {
        state = null;
        var map = Fields(text);
        string v;
        if (!map.TryGetValue("v", out v) || v != "1") return false;
        string k, s;
        SleeveTypeKind kind;
        // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers outside the enum.
        if (!map.TryGetValue("k", out k) || !Enum.TryParse(k, false, out kind)
            || !Enum.IsDefined(typeof(SleeveTypeKind), kind)) return false;
        if (!map.TryGetValue("s", out s) || (s != "R" && s != "S")) return false;
        double d, w, h, l;
        if (!Num(map, "d", out d) || !Num(map, "w", out w) || !Num(map, "h", out h)
            || !Num(map, "l", out l)) return false;
        string name = "";
        // A name that cannot be unescaped becomes empty instead of rejecting the record.
        try { string n; if (map.TryGetValue("n", out n)) name = Uri.UnescapeDataString(n); }
        catch { name = ""; }
        string u;
        // The fire flag is dropped for kinds that cannot be fire rated.
        state = new SleeveTypeState {
            Spec = new SleeveTypeSpec { Kind = kind, Round = s == "R", DiameterFt = d,
                WidthFt = w, HeightFt = h, LengthFt = l,
                Fire = CanBeFire(kind) && map.TryGetValue("f", out string f) && f == "1" },
            UserSized = map.TryGetValue("u", out u) && u == "1",
            AutoName = name,
        };
        return true;
    }

    /// <summary>
    /// The type id is URI-escaped; a=1 is written only when Apart is set, and its absence reads
    /// back as false.
    /// </summary>
    internal static string Serialize(SleeveOccurrenceState o) =>
        "v=1;t=" + Uri.EscapeDataString(o.TypeUid ?? "")
        + ";d=" + F(o.DiameterFt) + ";w=" + F(o.WidthFt) + ";h=" + F(o.HeightFt) + ";l=" + F(o.LengthFt)
        + ";depth=" + F(o.HostDepthFt) + ";p=" + (o.UserPicked ? "1" : "0")
        + (o.Apart ? ";a=1" : "");

    /// <summary>
    /// Needs version 1, a type id and five finite numbers; unlike the type name, an id that cannot
    /// be unescaped rejects the whole record.
    /// </summary>
    internal static bool TryParse(string text, out SleeveOccurrenceState occurrence) {
        occurrence = null;
        var map = Fields(text);
        string v, typeUid;
        if (!map.TryGetValue("v", out v) || v != "1" || !map.TryGetValue("t", out typeUid)) return false;
        double d, w, h, l, depth;
        if (!Num(map, "d", out d) || !Num(map, "w", out w) || !Num(map, "h", out h)
            || !Num(map, "l", out l) || !Num(map, "depth", out depth)) return false;
        string u;
        try { u = Uri.UnescapeDataString(typeUid); } catch { return false; }
        occurrence = new SleeveOccurrenceState {
            TypeUid = u, DiameterFt = d, WidthFt = w, HeightFt = h, LengthFt = l,
            HostDepthFt = depth, UserPicked = map.TryGetValue("p", out string p) && p == "1",
            Apart = map.TryGetValue("a", out string a) && a == "1",
        };
        return true;
    }
}
}
