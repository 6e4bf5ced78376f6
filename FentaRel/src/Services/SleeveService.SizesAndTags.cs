using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Sleeve Creator engine: synthesizes openings for in-scope MEP penetrations.
    /// </summary>
    public partial class SleeveService
    {
        /// <summary>
        /// Writes the computed sleeve size (OD, length, width/height, tag text and Hilti product)
        /// onto the sleeve and returns the final dimensions.
        /// </summary>
        private SleeveFinalDims SetSleeveDimensions(Element sleeve, Element mep, double mepDiameter,
            double hostThickness, bool isFloorHost, FloorEntry floorEntry = null)
        {
            bool isRound = IsRoundMEP(mep);
            double rectW = isRound ? 0 : GetRectWidth(mep, isFloorHost);
            double rectH = isRound ? 0 : GetRectHeight(mep, isFloorHost);
            bool isDamper = UsesDamperSizing(mep, isFloorHost);

            // damper: body dims only — collar/brace projections would over-size the sleeve.
            if (isDamper)
            {
                isRound = false;
                var (bw, bh) = GetDamperBodyDims(mep, isFloorHost);
                if (bw > 0 && bh > 0)
                {
                    rectW = bw;
                    rectH = bh;
                }
                else
                {
                    rectW = GetRectWidth(mep, isFloorHost);
                    rectH = GetRectHeight(mep, isFloorHost);
                }
            }

            var insEarly = 0.0;
            try { TryGetInsulationThickness(mep, out insEarly); } catch { }
            // Damper sizing ignores insulation even when some was found, matching the body-only
            // rule above.
            if (isDamper) insEarly = 0;

            // Clearance is per side and converted from inches to feet: a 0.5" setting adds 1" to
            // the diameter in total.
            double extraClearance = isDamper
                ? DamperExtraClearance
                : insEarly > 1e-6
                    ? _settings.ClearanceInches / 12.0
                    : _settings.UninsulatedClearanceInches / 12.0;

            double odFt = mepDiameter + 2.0 * insEarly + 2.0 * extraClearance;
            // The sleeve is one inch longer than the host is thick, for example a 0.5 ft slab
            // gives 0.5833 ft.
            double lenFt = hostThickness + 1.0 / 12.0;

            // per-trade nominal sizing: overrides the generic MEP_OD + 2t + 2c when the build has trade rules enabled.
            var trade = ClassifyMepTrade(mep);
            double nominalIn = GetNominalSizeIn(mep);
            var insulated = insEarly > 1e-6;
            // The trade rule replaces the generic OD entirely when it applies; a null rule (rules
            // off or unknown trade) keeps the generic value.
            if (nominalIn > 0)
            {
                var rule = TradeSleeveDimIn(trade, nominalIn, insEarly * 12.0, insulated);
                if (rule.HasValue) odFt = rule.Value / 12.0;
            }

            // round sleeves: snap to a whole-inch stock size.
            if (isRound) odFt = SnapRoundSleeveInches(odFt * 12.0) / 12.0;

            // Hilti fire sleeve on a round penetrant: a family with sized types is switched to the
            // type for the required size; otherwise the size snaps to a stocked device size and the
            // product model is stamped. Above the largest stocked size a VERIFY note is stamped.
            string productStamp = null;
            if (IsHiltiFireSleeveFamily(((sleeve as FamilyInstance)?.Symbol)?.FamilyName) && isRound)
            {
                // Device sizing starts from nominal plus insulation on both sides, with no
                // clearance: 4" nominal with 1" insulation needs 6".
                double reqNominIn = (nominalIn > 0 ? nominalIn : mepDiameter * 12.0)
                                    + 2.0 * (insEarly * 12.0);
                // Only the plain fire-sleeve family takes the stock-size path directly; any other
                // accepted name is treated as a family with sized types.
                if (!string.Equals(((sleeve as FamilyInstance)?.Symbol)?.FamilyName, HiltiFireSleeveFamilyName, StringComparison.OrdinalIgnoreCase))
                {
                    // sized family: switch to the type for this size and floor build-up.
                    var floorCfg = FloorHasMetalDeck(floorEntry) ? "MD" : "C";
                    var swSize = SwitchHiltiTypeToSize(sleeve as FamilyInstance, reqNominIn, floorCfg,
                                                       out var swStamp, out var oversize);
                    if (swSize > 0)
                    {
                        odFt = swSize / 12.0;
                        productStamp = oversize ? swStamp + "  — VERIFY: pipe exceeds family's largest size" : swStamp;
                    }
                }

                // Reached when the family has no sized types or switching failed (size 0), so the
                // stocked device sizing is the fallback.
                if (productStamp == null)
                {
                    // no sized type: snap to a stocked standard nominal.
                    var snappedIn = SnapToHiltiDeviceSize(reqNominIn);
                    if (snappedIn > 0)
                    {
                        var pen = DetectPenetrantMaterial(mep);      // round pipe
                        odFt = snappedIn / 12.0;
                        productStamp = HiltiDeviceModel(snappedIn, pen, insulated);
                    }
                    else
                    {
                        productStamp = "VERIFY: pipe > 10\" — no standard Hilti cast-in device";
                    }
                }
            }

            // A rect sleeve needs both sides positive; a non-round element with no width or height
            // falls through to the round parameters and gets the round OD.
            bool roundCoercedEarly = !isRound && rectW > 0 && rectH > 0;   // rect sleeve

            // On a rect sleeve the diameter parameters are written as 0 so that a family with both
            // shapes shows only the rect size.
            double finalW_Ft = roundCoercedEarly ? 0.0 : odFt;           // round sleeve stock

            // Several parameter names are written because sleeve families name them differently;
            // names that are missing, read-only or non-double are skipped silently.
            TrySetParamFt(sleeve, "FF_Floor Sleeve_OD", finalW_Ft);
            TrySetParamFt(sleeve, "FF_SleeveDiameter", finalW_Ft);
            TrySetParamFt(sleeve, "FentaRel_SleeveOD", finalW_Ft);
            TrySetParamFt(sleeve, "Sleeve Diameter", finalW_Ft);
            TrySetParamFt(sleeve, "Diameter", finalW_Ft);
            TrySetParamFt(sleeve, "Nominal Diameter", finalW_Ft);
            TrySetParamFt(sleeve, "FF_SleeveLength", lenFt);
            TrySetParamFt(sleeve, "FentaRel_SleeveDepth", lenFt);
            TrySetParamFt(sleeve, "Length", lenFt);
            TrySetParamFt(sleeve, "Sleeve Length", lenFt);

            double oodW = 0.0;
            double oodH = 0.0;
            if (roundCoercedEarly)
            {
                // rect sleeve: body + insulation + clearance per side; ducts (not dampers) use the
                // trade rule where it is enabled.
                oodW = rectW + 2.0 * (insEarly + extraClearance);
                oodH = rectH + 2.0 * (insEarly + extraClearance);
                if (trade == MepTrade.MechDuct && !isDamper)
                {
                    var wPvFt = TradeSleeveDimIn(trade, rectW * 12.0, insEarly * 12.0, insulated);
                    var hPvFt = TradeSleeveDimIn(trade, rectH * 12.0, insEarly * 12.0, insulated);
                    if (wPvFt.HasValue) oodW = wPvFt.Value / 12.0;
                    if (hPvFt.HasValue) oodH = hPvFt.Value / 12.0;
                }
                TrySetParamFt(sleeve, "FF_SleeveWidth", oodW);
                TrySetParamFt(sleeve, "FF_SleeveHeight", oodH);
                TrySetParamFt(sleeve, "Sleeve Width", oodW);
                TrySetParamFt(sleeve, "Sleeve Height", oodH);
                TrySetParamFt(sleeve, "Width", oodW);
                TrySetParamFt(sleeve, "Height", oodH);
            }
            else
            {
                // round sleeve: zero the rect params.
                TrySetParamFt(sleeve, "FF_SleeveWidth", 0.0);
                TrySetParamFt(sleeve, "FF_SleeveHeight", 0.0);
                TrySetParamFt(sleeve, "Sleeve Width", 0.0);
                TrySetParamFt(sleeve, "Sleeve Height", 0.0);
            }

            // FF_TagText: dimension text from the final sleeve dims — "W x H" for rect sleeves,
            // Ø prefix for round ones.
            bool forceFractional = trade == MepTrade.MechDuct;
            try
            {
                // The tag uses the rect form only when both rect dims were set, otherwise the
                // final OD with the Ø prefix; ducts always use eighths.
                string dimStr = oodW > 0 && oodH > 0
                    ? FormatTagSizeIn(oodW * 12.0, forceFractional) + " x " + FormatTagSizeIn(oodH * 12.0, forceFractional)
                    : "Ø" + FormatTagSizeIn(odFt * 12.0, forceFractional);
                var tagTextParam = FFParamCompat.GetFF((Element)sleeve, "FF_TagText");
                if (tagTextParam != null && !tagTextParam.IsReadOnly && tagTextParam.StorageType == StorageType.String)
                    tagTextParam.Set(dimStr);
            }
            catch { }

            // Hilti product stamp, when one was resolved.
            if (!string.IsNullOrEmpty(productStamp))
            {
                try { SetTextParam(sleeve, "FF_HiltiProduct", productStamp); } catch { }
            }

            return new SleeveFinalDims
            {
                IsRound = isRound,
                RoundOdFt = isRound ? odFt : 0.0,
                RectWFt = oodW,
                RectHFt = oodH,
                InsulationFt = insEarly,
                LengthFt = lenFt
            };
        }

        // floor composites carrying a metal-deck layer get the MD product bucket.
        private static bool FloorHasMetalDeck(FloorEntry entry)
        {
            try
            {
                var floor = entry?.Floor;
                if (floor == null) return false;
                var hostType = floor.FloorType as HostObjAttributes;
                var cs = hostType?.GetCompoundStructure();
                if (cs == null) return false;
                foreach (var layer in cs.GetLayers())
                {
                    // structural deck layer.
                    if (layer.Function == MaterialFunctionAssignment.StructuralDeck) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Dimension text ("W x H" rect, "ØD" round) of the sleeve the given MEP element would get,
        /// computed without changing the model.
        /// </summary>
        public string ComputeSleeveDimText(Element mep)
        {
            if (mep == null) return "";

            // thickest insulation on the element.
            double insThick = 0;
            try
            {
                // Unlike SetSleeveDimensions, this path takes the thickest insulation element, so
                // previews and placed sleeves can differ where insulation lookup differs.
                var ids = InsulationLiningBase.GetInsulationIds(_doc, mep.Id);
                if (ids != null)
                {
                    foreach (var id in ids)
                    {
                        var iFi = _doc.GetElement(id) as InsulationLiningBase;
                        if (iFi != null)
                        {
                            try { if (iFi.Thickness > insThick) insThick = iFi.Thickness; } catch { }
                        }
                    }
                }
            }
            catch { }

            // Floor-host sizing is assumed for the preview, so wall-host widths and heights are
            // not reflected here.
            bool isDamper = UsesDamperSizing(mep, true);
            if (isDamper) insThick = 0;

            double extra = isDamper
                ? DamperExtraClearance
                : insThick > 1e-6
                    ? _settings.ClearanceInches / 12.0
                    : _settings.UninsulatedClearanceInches / 12.0;

            double D = GetDiameter(mep);
            double w = GetRectWidth(mep, true);
            double h = GetRectHeight(mep, true);

            var trade = ClassifyMepTrade(mep);
            bool insulated = insThick > 1e-6;
            // ducts always use the fractional spelling.
            bool forceFractional = trade == MepTrade.MechDuct;

            // Rect dims take precedence over the diameter, so an element reporting both is
            // previewed as a rect sleeve.
            if (w > 0 && h > 0)
            {
                // rect (duct): body + insulation + per-side clearance.
                double W = w + 2.0 * (insThick + extra);
                double H = h + 2.0 * (insThick + extra);
                if (trade == MepTrade.MechDuct && !isDamper)
                {
                    var wPvFt = TradeSleeveDimIn(trade, w * 12.0, insThick * 12.0, insulated);
                    var hPvFt = TradeSleeveDimIn(trade, h * 12.0, insThick * 12.0, insulated);
                    if (wPvFt.HasValue) W = wPvFt.Value / 12.0;
                    if (hPvFt.HasValue) H = hPvFt.Value / 12.0;
                }
                return FormatTagSizeIn(W * 12.0, forceFractional) + " x " + FormatTagSizeIn(H * 12.0, forceFractional);
            }
            if (D > 0)
            {
                double O = D + 2.0 * insThick + 2.0 * extra;
                var nom = GetNominalSizeIn(mep);
                if (nom > 0)
                {
                    var rule = TradeSleeveDimIn(trade, nom, insThick * 12.0, insulated);
                    if (rule.HasValue) O = rule.Value / 12.0;
                }
                // round snap mirrors SetSleeveDimensions.
                O = SnapRoundSleeveInches(O * 12.0) / 12.0;
                return "Ø" + FormatTagSizeIn(O * 12.0, forceFractional);
            }
            return "";
        }

        /// <summary>
        /// Tag text for the sleeve: "&lt;dim&gt; RD Sleeve" for round, "&lt;dim&gt; SQ Sleeve" otherwise.
        /// </summary>
        public string ComputeSleeveTagText(Element mep)
        {
            string dim = ComputeSleeveDimText(mep);
            if (string.IsNullOrEmpty(dim)) return "";
            // The Ø prefix is the only marker of a round result; it is dropped from the tag text
            // and replaced by "RD".
            return dim.StartsWith("Ø") ? dim.Substring(1) + " RD Sleeve"
                                        : dim + " SQ Sleeve";
        }

        private static void TrySetParamFt(Element fi, string paramName, double valueFt)
        {
            try
            {
                var p = FFParamCompat.GetFF(fi, paramName);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    p.Set(valueFt);
            }
            catch { }
        }

        // Inches as whole plus reduced eighths: 6", 4-3/8", 1/2".
        private static string FormatInches(double inches)
        {
            // Rounds to the nearest eighth: 4.44" is 35.5 eighths, which rounds to 36 and reads as
            // 4-1/2".
            int eighths = (int)Math.Round(inches * 8.0);
            int whole = eighths / 8;
            int fracPart = eighths % 8;
            if (fracPart == 0) return whole.ToString() + "\"";
            // The fraction is reduced by its gcd with 8, so 4/8 prints as 1/2 and 6/8 as 3/4.
            int g = Gcd(fracPart, 8);
            if (whole != 0) return whole.ToString() + "-" + (fracPart / g).ToString() + "/" + (8 / g).ToString() + "\"";
            return (fracPart / g).ToString() + "/" + (8 / g).ToString() + "\"";
        }

        private static int Gcd(int a, int b)
        {
            while (b != 0) { int t = b; b = a % b; a = t; }
            return Math.Abs(a);
        }

        // forceFractional ignores the whole-inch rounding setting.
        private string FormatTagSizeIn(double valueIn, bool forceFractional = false)
        {
            if (forceFractional) return FormatInches(valueIn);
            if (_settings != null && _settings.RoundTagToWholeInch)
                return ((int)Math.Ceiling(valueIn - 1e-6)).ToString() + "\"";
            return FormatInches(valueIn);
        }

        // Trade from the element's category; for pipe categories, from the service / system
        // abbreviation or name.
        private static MepTrade ClassifyMepTrade(Element mep)
        {
            if (mep == null) return MepTrade.Unknown;
            int cat = 0;
            // Category id values compared below are built-in category ids; when the id cannot be
            // read, the value 0 falls to Unknown.
            try { cat = mep.Category?.Id?.Value != null ? (int)mep.Category.Id.Value : 0; } catch { }
            switch (cat)
            {
                case -2008000:
                case -2008193:
                case -2008010:
                case -2008016:
                case -2008212:
                    return MepTrade.MechDuct;
                case -2008044:
                case -2008208:
                case -2008049:
                case -2008055:
                    break;
                default:
                    return MepTrade.Unknown;
            }
            // Pipe-family element: distinguish plumbing vs mech-pipe.
            string svc = "";
            try { svc = FFParamCompat.GetFF(mep, "Fabrication Service Abbreviation")?.AsString() ?? ""; } catch { }
            if (string.IsNullOrEmpty(svc))
                try { svc = FFParamCompat.GetFF(mep, "Fabrication Service Name")?.AsString() ?? ""; } catch { }
            if (string.IsNullOrEmpty(svc))
                try { svc = FFParamCompat.GetFF(mep, "System Abbreviation")?.AsString() ?? ""; } catch { }
            if (string.IsNullOrEmpty(svc))
                try { svc = FFParamCompat.GetFF(mep, "System Name")?.AsString() ?? ""; } catch { }
            var u = (svc ?? "").ToUpperInvariant();
            // Plumbing services by token; every other pipe service is mech pipe.
            if (u.Contains("DCW") || u.Contains("DHW") || u.Contains("DOMESTIC") ||
                u.Contains("SAN")  || u.Contains("VENT") || u.Contains("STORM")  ||
                u.Contains("MED")  || u.Contains("OXY")  || u.Contains("VAC")    ||
                u.Contains("FW")   || u.Contains("STD")  ||
                u.StartsWith("CW") || u.StartsWith("HW") ||
                u.Contains("PROCESS WATER") ||
                u.Contains("PWC") || u.Contains("PWH"))
                return MepTrade.PlumbingPipe;
            // Any pipe service that matches no plumbing token, an empty one included, is treated
            // as mech pipe.
            return MepTrade.MechPipe;
        }

        // Nominal size in inches: the pipe diameter parameter, else the leading inch value of a
        // size text parameter such as "4-1/2"".
        private static double GetNominalSizeIn(Element mep)
        {
            if (mep == null) return 0;
            try
            {
                // The pipe diameter parameter is in feet; a positive value is returned in inches
                // before any size text is read.
                var dp = mep.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (dp != null && dp.StorageType == StorageType.Double)
                {
                    var v = dp.AsDouble();
                    if (v > 0) return v * 12.0;
                }
            }
            catch { }
            // Size texts are tried in this order, and the first one that parses to a positive
            // number wins.
            foreach (var name in new[] { "Free Size", "Size", "Overall Size", "Product Size Description" })
            {
                try
                {
                    var p = FFParamCompat.GetFF(mep, name);
                    if (p == null || p.StorageType != StorageType.String) continue;
                    var raw = p.AsString();
                    if (string.IsNullOrEmpty(raw)) continue;
                    var parsed = ParseLeadingInches(raw);
                    if (parsed > 0) return parsed;
                }
                catch { }
            }
            return 0;
        }

        // Parses leading inch-fraction off US fab labels:
        //   "4-1/2\""     →  4.5
        //   "3/4\" Sch 40" →  0.75  (fraction checked first)
        //   "1.5 Type L"   →  1.5
        //   "12\""          →  12.0
        //   "DN50 (2\")"    →  0.0  (no leading number)
        private static double ParseLeadingInches(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return 0;
            // The bare fraction is tried first because the whole-number pattern would otherwise
            // read "3/4" as a leading 3.
            var frac = Regex.Match(raw, @"^\s*(\d+)\s*/\s*(\d+)");
            if (frac.Success)
            {
                try
                {
                    double n = double.Parse(frac.Groups[1].Value, CultureInfo.InvariantCulture);
                    double d = double.Parse(frac.Groups[2].Value, CultureInfo.InvariantCulture);
                    if (d > 0) return n / d;
                }
                catch { }
            }
            // The groups are a whole number, then an optional "-n/d" or " n/d" fraction, or else a
            // decimal tail. "4-1/2" gives 4 + 0.5 = 4.5.
            var m = Regex.Match(raw, @"^\s*(\d+)(?:\s*[-\s]\s*(\d+)\s*/\s*(\d+))?(?:\.(\d+))?");
            if (!m.Success) return 0;
            try
            {
                double whole = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (m.Groups[2].Success && m.Groups[3].Success)
                {
                    double num = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    double den = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                    if (den > 0) whole += num / den;
                }
                else if (m.Groups[4].Success)
                {
                    // decimal part ("1.5").
                    double frac2 = double.Parse("0." + m.Groups[4].Value, CultureInfo.InvariantCulture);
                    whole += frac2;
                }
                return whole;
            }
            catch { return 0; }
        }

        // Round sleeve size in whole inches, rounded up (minimum 1"); above 3" an odd size goes
        // up to the next even one.
        private static int SnapRoundSleeveInches(double valueIn)
        {
            // The 1e-6 tolerance keeps an exact size computed with float error, such as 4.0000001,
            // from ceiling to 5.
            int n = (int)Math.Ceiling(valueIn - 1e-6);
            if (n < 1) n = 1;
            // Above 3" an odd size is bumped to the next even size, so 4.2" needs 5 after the
            // ceiling and becomes 6; 2.4" becomes 3 and stays odd.
            if (n > 3 && (n % 2 == 1)) n += 1;   // round to even
            return n;
        }

        // Same as SnapRoundSleeveInches but rounded down; above 3" an odd size goes down to even.
        private static int FloorRoundSleeveInches(double valueIn)
        {
            // Rounding down mirrors the snap-up rule: 5.9" floors to 5 and then drops to 4;
            // anything under 1" still returns 1.
            int n = (int)Math.Floor(valueIn + 1e-6);
            if (n < 1) return 1;
            if (n > 3 && (n % 2 == 1)) n -= 1;   // round to even
            return n;
        }

        // Smallest stocked Hilti device size covering the requirement; 0 when none does.
        private static int SnapToHiltiDeviceSize(double requiredIn)
        {
            foreach (var s in HiltiDeviceSizesIn)
                if (s >= requiredIn - 1e-6) return s;
            return 0;
        }

        // Hilti device model for a stocked size: plastic penetrants or insulated pipes take the
        // "P" variant, others "M"; up to 6" is CP 680, larger sizes CFS-CID.
        private static string HiltiDeviceModel(int deviceNominalIn, string penMaterial, bool insulated)
        {
            if (deviceNominalIn <= 0) return null;
            var material = (penMaterial ?? "").ToLowerInvariant();
            bool plastic = material.Contains("pvc") || material.Contains("pex") || material.Contains("cpvc") ||
                           material.Contains("abs") || material.Contains("frpp") || material.Contains("plastic");
            // Insulated pipes take the "P" variant even when metal; 6" and below is CP 680, above
            // that CFS-CID.
            string variant = plastic || insulated ? "P" : "M";
            string series = deviceNominalIn <= 6 ? "CP 680" : "CFS-CID";
            return series + "-" + variant + " " + deviceNominalIn.ToString() + "\"";
        }

        // Switches a sized Hilti family instance to the smallest type covering the required
        // nominal, within the preferred configuration when the family has several. Falls back to
        // the largest type (oversize = true). Returns the chosen size in inches, 0 when nothing
        // was switched.
        private int SwitchHiltiTypeToSize(FamilyInstance sleeve, double requiredNominalIn, string preferredConfig,
            out string productStamp, out bool oversize)
        {
            productStamp = null;
            oversize = false;
            try
            {
                var family = sleeve?.Symbol?.Family;
                if (family == null) return 0;

                List<(FamilySymbol Symbol, int Inch, string Config)> table;
                // Type tables are cached per family id for the life of this service, so types
                // added to the family later are not seen.
                if (!_hiltiTypeTableCache.TryGetValue(family.Id, out table))
                {
                    table = new List<(FamilySymbol Symbol, int Inch, string Config)>();
                    foreach (var symbolId in family.GetFamilySymbolIds())
                    {
                        var symbol = _doc.GetElement(symbolId) as FamilySymbol;
                        if (symbol == null) continue;
                        int inch = ParseTypeInchSize(symbol.Name, out var config);
                        if (inch > 0) table.Add((symbol, inch, config));
                    }
                    _hiltiTypeTableCache[family.Id] = table;
                }
                if (table.Count == 0) return 0;

                var candidates = table;
                var configs = table.Select(t => t.Config).Distinct().ToList();
                if (configs.Count > 1)
                {
                    // Config preference order: the requested config, then the default (empty or
                    // "C"), then whichever config has the most types. An unknown preference
                    // therefore never leaves the candidate list empty.
                    string preferred =
                        configs.FirstOrDefault(c => string.Equals(c, preferredConfig ?? "C", StringComparison.OrdinalIgnoreCase))
                        ?? configs.FirstOrDefault(c => string.IsNullOrEmpty(c) || string.Equals(c, "C", StringComparison.OrdinalIgnoreCase))
                        ?? table.GroupBy(t => t.Config).OrderByDescending(grp => grp.Count()).First().Key;
                    candidates = table.Where(t => string.Equals(t.Config, preferred, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // The need is rounded up to whole inches before matching, so 4.1" asks for a 5" or
                // larger type; types are whole inches only.
                int requiredUp = (int)Math.Ceiling(requiredNominalIn - 1e-6);
                var bySize = candidates.OrderBy(t => t.Inch).ToList();
                var pick = bySize.FirstOrDefault(t => t.Inch >= requiredUp);
                // A default tuple has a null Symbol, which means no type is large enough. The
                // largest type is used and flagged as oversize so the caller stamps a VERIFY note.
                if (pick.Symbol == null)
                {
                    pick = bySize[bySize.Count - 1];
                    oversize = true;
                }

                // Revit rejects an inactive symbol on an instance, so the symbol is activated
                // first; a failed assignment returns 0 and the caller falls back to stock sizing.
                if (!pick.Symbol.IsActive)
                {
                    try { pick.Symbol.Activate(); } catch { }
                }
                try { sleeve.Symbol = pick.Symbol; }
                catch { return 0; }

                productStamp = BuildHiltiProductStamp(family.Name, pick.Inch, pick.Config);
                return pick.Inch;
            }
            catch
            {
                return 0;
            }
        }

        // Inch size from a type name ("4\" MD" → 4, config "MD"); the text after the size is the
        // configuration. 0 when the name carries no inch size.
        internal static int ParseTypeInchSize(string typeName, out string config)
        {
            config = "";
            if (string.IsNullOrEmpty(typeName)) return 0;
            // Accepts both an inch mark and two single quotes after the number; everything after
            // the match becomes the config, so "4'' MD" gives config "MD".
            var m = Regex.Match(typeName, @"(\d+)\s*(?:''|\"")");
            if (!m.Success) return 0;
            if (!int.TryParse(m.Groups[1].Value, out var size) || size <= 0) return 0;
            config = typeName.Substring(m.Index + m.Length).Trim();
            return size;
        }

        // "Hilti <product> <size>"" with the configuration in brackets unless it is the default "C".
        private static string BuildHiltiProductStamp(string familyName, int sizeIn, string config)
        {
            string product = familyName ?? "Hilti";
            // The model token is cut from the family name when it matches a CP or CFS pattern;
            // otherwise the whole family name is the product text.
            var m = Regex.Match(familyName ?? "", @"CP\s*\d+(?:-[A-Z])?|CFS-[A-Z]+");
            if (m.Success) product = m.Value;
            string suffix = !string.IsNullOrEmpty(config) && !string.Equals(config, "C", StringComparison.OrdinalIgnoreCase)
                ? " (" + config + ")"
                : "";
            return "Hilti " + product + " " + sizeIn.ToString() + "\"" + suffix;
        }

        // Per-trade sleeve size in inches; null when the settings are missing, the trade's rule is
        // off or the trade is unknown. Pipes: insulated nominal + 2×insulation, else nominal + 1",
        // snapped round. Ducts: + 2×insulation or + 1/2", not snapped.
        private double? TradeSleeveDimIn(MepTrade trade, double mepNominalIn,
            double insulationIn, bool isInsulated)
        {
            if (_settings == null) return null;
            switch (trade)
            {
                case MepTrade.PlumbingPipe:
                    if (!_settings.PlumbingPipeRules) return null;
                    // Pipe rules: 4" uninsulated gives 5, snapped to 6; 4" with 1" insulation
                    // gives 6. Clearance settings do not apply here.
                    return SnapRoundSleeveInches(isInsulated
                        ? mepNominalIn + 2.0 * insulationIn
                        : mepNominalIn + 1.0);
                case MepTrade.MechPipe:
                    if (!_settings.MechPipeRules) return null;
                    return SnapRoundSleeveInches(isInsulated
                        ? mepNominalIn + 2.0 * insulationIn
                        : mepNominalIn + 1.0);
                case MepTrade.MechDuct:
                    if (!_settings.MechDuctRules) return null;
                    // Duct sides are not snapped: a 12" side gives 12.5" uninsulated, or 14" with
                    // 1" insulation.
                    return isInsulated
                        ? mepNominalIn + 2.0 * insulationIn
                        : mepNominalIn + 0.5;
            }
            return null;
        }

        /// <summary>
        /// First symbol of an accepted sleeve family in the project, in the accepted-name order;
        /// null when none is loaded.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol GetSleeveSymbol()
        {
            var symbols = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            // Accepted names are tried in order, so an earlier family wins even when a later one
            // is also loaded.
            foreach (var name in AcceptedSleeveFamilyNames)
            {
                var sym = symbols.FirstOrDefault(s =>
                    s.Family != null && s.Family.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (sym != null) return sym;
            }
            return null;
        }

        private void EnsureUnifiedSleeveFamilyReady()
        {
        }

        private void TryAutoLoadFloorSleeveFamilies()
        {
            string localDir  = System.IO.Path.Combine(App.UserDataDir, "Families", "Sleeves");
            string exeDir    = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            string bundleDir = System.IO.Path.Combine(exeDir, "Families", "Sleeves");
            string version   = _doc?.Application?.VersionNumber ?? "";
            string versionedDir = string.IsNullOrEmpty(version) ? null : System.IO.Path.Combine(bundleDir, "R" + version);
            // Folders are searched user data first, then the versioned bundle folder, then the
            // plain bundle folder; a family already loaded is never reloaded from a later folder.
            var dirs = string.IsNullOrEmpty(versionedDir) ? new[] { localDir, bundleDir } : new[] { localDir, versionedDir, bundleDir };
            var fams = new[] { SplitSleeveFamilyRoundFloor, SplitSleeveFamilySquareFloor };
            foreach (var dir in dirs)
            {
                if (!System.IO.Directory.Exists(dir)) continue;
                foreach (var famName in fams)
                {
                    if (ResolveFirstSleeveSymbolByName(famName) != null) continue;
                    var rfa = System.IO.Path.Combine(dir, famName + ".rfa");
                    // A file that cannot load into this document, such as one saved in a newer
                    // Revit, is skipped so an older folder can supply it.
                    if (!System.IO.File.Exists(rfa) || !FentaRel.Helpers.ElementHelper.RfaLoadableIn(rfa, _doc)) continue;
                    try { _doc.LoadFamily(rfa, out _); } catch { }
                }
            }
        }

        /// <summary>
        /// Loads the Hilti fire-sleeve family when the project lacks it, searching the user data
        /// folder, the version folder of the bundle and the bundle folder (Families/Sleeves).
        /// </summary>
        internal void TryAutoLoadHiltiFireSleeveFamily(string familyName = null)
        {
            string wantedName = familyName ?? EffectiveHiltiFireSleeveFamily;
            if (ResolveFirstSleeveSymbolByName(wantedName) != null) return;
            string localDir  = System.IO.Path.Combine(App.UserDataDir, "Families", "Sleeves");
            string exeDir    = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            string bundleDir = System.IO.Path.Combine(exeDir, "Families", "Sleeves");
            string version   = _doc?.Application?.VersionNumber ?? "";
            string versionedDir = string.IsNullOrEmpty(version) ? null : System.IO.Path.Combine(bundleDir, "R" + version);
            var dirs = string.IsNullOrEmpty(versionedDir) ? new[] { localDir, bundleDir } : new[] { localDir, versionedDir, bundleDir };
            foreach (var dir in dirs)
            {
                if (!System.IO.Directory.Exists(dir)) continue;
                var rfa = System.IO.Path.Combine(dir, wantedName + ".rfa");
                if (!System.IO.File.Exists(rfa) || !FentaRel.Helpers.ElementHelper.RfaLoadableIn(rfa, _doc)) continue;
                try { _doc.LoadFamily(rfa, out var _); } catch { }
                // The search stops at the first folder whose load produced the family; a failed
                // load moves on to the next folder.
                if (ResolveFirstSleeveSymbolByName(wantedName) != null) return;
            }
        }
    }
}
