/*
 * Decides whether elements are fire/smoke damper bodies, reads the rectangular and insulation
 * sizes of penetrating ducts and pipes, and infers rating codes and material codes for walls,
 * floors and penetrants from type names, parameters and comments. Damper detection for every
 * element kind funnels into DamperBodyFromText, which relies on ClassifyDamperCorpus. The sizing
 * helpers prefer damper body dimensions before parameters and connectors. Material detection feeds
 * MaterialDisplayLabel, and StampMissingWallMaterials writes that label onto sleeves found inside
 * wall or floor bounding boxes. Text matching is case-insensitive keyword search, and most Revit
 * reads sit in try/catch blocks that fall back to empty, zero, false or a default code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        // Pure "does this look like a fire/smoke damper body?" test over the
        // combined "Type (+ Family) (+ Alias)" text. ownCode is the damper code
        // already resolved for this very part.
        internal static bool DamperBodyFromText(string identity, bool partTypeDamper, string alias, string fullCode, string ownCode)
        {
            // Nothing counts as a damper body unless a damper code was already detected for the
            // element; a null or empty fullCode ends the test at once.
            if (string.IsNullOrEmpty(fullCode)) return false;
            string id = identity ?? "";
            string low = id.ToLowerInvariant();
            // Text naming an access door or a sleeve is rejected before any code check, so "Fire
            // Damper Sleeve" returns false even though it would classify as FD.
            if (low.Contains("access door") || low.Contains("sleeve")) return false;

            // An alias of exactly FD or FSD, after trimming and ignoring case, is enough on its
            // own; an alias such as "FD-1" does not pass here and is left to the corpus
            // classifier.
            string a = (alias ?? "").Trim();
            if (a.Equals("FD", StringComparison.OrdinalIgnoreCase)
                || a.Equals("FSD", StringComparison.OrdinalIgnoreCase))
                return true;

            // Corpus classification comes next: any text classified as FD or FSD returns true
            // regardless of partTypeDamper.
            string c = ClassifyDamperCorpus(id);
            if (c == "FD" || c == "FSD")
                return true;
            // From here on, the element must be flagged as a damper part type or contain "damper"
            // in its text; e.g. "SD-1" with partTypeDamper false returns false here, while "Smoke
            // Damper SD-1" continues and returns true at the SD check.
            if (!partTypeDamper && !low.Contains("damper"))
                return false;
            if (c == "SD")
                return true;
            // Last resort: text that classified as CRD or as nothing still counts when the part's
            // own resolved code is FD or FSD.
            return ownCode == "FD" || ownCode == "FSD";
        }

        // Is this element a fire/smoke damper *body* (as opposed to its sleeve,
        // access door, or frame)? Covers the three ways they can be placed:
        //   - straight duct: curve element with a damper type
        //   - fabrication part
        //   - family instance, by its type/family names and part type
        public static bool IsDamperBody(Element e)
        {
            // Every path ends in false unless one of the three branches below returns true,
            // including any exception thrown by the Revit API inside the try.
            if (e == null) return false;
            try
            {
                // The element's damper code is resolved once; it is reused as fullCode for the
                // text test and, for family instances, also as ownCode.
                string dt = DetectDamperType(e);
                bool fsOrFd = dt == "FD" || dt == "FSD";

                // Ducts and other MEP curves are judged on code and length only, never on text. A
                // Duct with code FD or FSD whose location curve is at most 6.0 long (plus a 1e-9
                // tolerance) counts; pipes, other curves and longer runs do not.
                if (e is MEPCurve)
                {
                    if (!(e is Duct) || !fsOrFd) return false;
                    if (!(e.Location is LocationCurve lcD) || lcD.Curve == null
                        || lcD.Curve.Length > 6.0 + 0.000000001) return false;
                    return true;
                }

                if (e is FabricationPart fp)
                {
                    // Hanger supports are fabrication parts too; not a damper body
                    if (fp.IsAHanger()) return false;

                    // Type name and family name come from the part's element type when it has a
                    // valid type id; a failed lookup leaves them null, and the filter below drops
                    // them.
                    string typeAndFamily = null, typeNameAji = null;
                    try
                    {
                        ElementId tid = e.GetTypeId();
                        if (tid != null && tid != ElementId.InvalidElementId
                            && _safeDoc(fp)?.GetElement(tid) is ElementType ft)
                        {
                            typeAndFamily = ft.Name;
                            typeNameAji = ft.FamilyName;
                        }
                    }
                    catch { }
                    // Builds the identity text from the non-empty names and text parameters,
                    // joined by " | ", e.g. "Damper 12x10 | FD Body" when only two values are
                    // present.
                    string id2 = string.Join(" | ", new[]
                    {
                        fp.Name, typeAndFamily, typeNameAji,
                        TryReadString(fp, "Fabrication Part Type"),
                        TryReadString(fp, "Family Name"),
                        TryReadString(fp, "Type Name"),
                        TryReadString(fp, "Product Name"),
                    }.Where(s => !string.IsNullOrEmpty(s)));
                    string alias = TryReadString(fp, "Alias") ?? "";
                    // The part's own reading is taken only when a damper code was detected;
                    // otherwise own stays empty and cannot satisfy the final ownCode check.
                    string own = string.IsNullOrEmpty(dt) ? "" : DamperReading(fp, false);
                    // partTypeDamper is false for fabrication parts, so a match that is only SD
                    // also needs the word "damper" in the identity text.
                    bool fromText = DamperBodyFromText(id2, false, alias, dt, own);
                    // && binds tighter than ||, so a straight part that matched by text is
                    // rejected when its own code is not FD/FSD or when its centerline exceeds 6.0.
                    // For example, own "FD" at length 4.0 passes through, while own "FD" at 8.0 or
                    // own "SD" at any length returns false.
                    if (fromText && fp.IsAStraight()
                        && (own != "FD" && own != "FSD"
                            || fp.CenterlineLength > 6.0 + 0.000000001))
                        return false; // straight part that is not a short FD/FSD body
                    return fromText;
                }

                if (e is FamilyInstance fi)
                {
                    FamilySymbol sym = fi.Symbol;
                    string id = string.Join(" | ", new[]
                    {
                        fi.Name,
                        sym?.Name,
                        sym?.FamilyName,
                        sym == null ? null : SafeRead(sym, BuiltInParameter.ALL_MODEL_TYPE_MARK),
                    }.Where(s => !string.IsNullOrEmpty(s)));
                    // Family instances get the part-type flag from the family's
                    // FAMILY_CONTENT_PART_TYPE parameter. Only an integer value of 23 sets it; a
                    // missing, non-integer or unreadable parameter leaves it false.
                    bool generic = false;
                    try
                    {
                        Parameter fc = sym?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                        generic = fc != null && fc.StorageType == StorageType.Integer && fc.AsInteger() == 23;
                    }
                    catch { }
                    // No alias is read for family instances, so "" is passed, and the detected
                    // code serves as both fullCode and ownCode.
                    return DamperBodyFromText(id, generic, "", dt, dt);
                }
            }
            catch { }
            return false;
        }

        // Upright = damper body tilted less than DamperUprightDeg from vertical.
        public static bool UprightDamperBody(Element e)
        {
            // Short-circuit evaluation means the tilt is only measured for elements that are
            // damper bodies.
            return IsDamperBody(e) && DamperTiltDeg(e, out _) < DamperUprightDeg;
        }

        // Shared classifier over the combined "Type Name + Family Name + Alias"
        // corpus. Returns "FSD", "FD", "SD", "CRD", or "" (not a damper). Fire/
        // smoke combination checks run first so combination dampers never
        // collapse to plain FD or SD.
        public static string ClassifyDamperCorpus(string corpus)
        {
            // Null or empty text counts as "not a damper".
            if (string.IsNullOrEmpty(corpus)) return "";
            string lower = corpus.ToLowerInvariant();

            // These are substring tests: "fsd" anywhere, the fire-smoke spellings, or text that
            // says damper, fire and smoke together. For example, "Fire Damper w/ Smoke Actuator"
            // gives FSD.
            bool fsd = lower.Contains("fsd")
                       || lower.Contains("fire/smoke") || lower.Contains("fire-smoke")
                       || lower.Contains("fire smoke") || lower.Contains("combination damper")
                       || (lower.Contains("damper") && lower.Contains("fire") && lower.Contains("smoke"));
            if (fsd) return "FSD";
            // CRD is checked before FD, so "Ceiling Radiation Fire Damper" gives CRD despite
            // holding "fire" and "damper". The regex needs "crd" at a word start, not followed by
            // a letter but by a digit, whitespace, hyphen, underscore or word end: "crd-12" and
            // "crd_1" match, "crdx" does not.
            if (lower.Contains("ceiling radiation") || lower.Contains("radiation damper")
                || System.Text.RegularExpressions.Regex.IsMatch(lower, @"\bcrd(?![a-z])([\d\s\-_]|\b)")) return "CRD";
            // Any text holding both "fire" and "damper" that did not reach FSD or CRD lands here;
            // the token form accepts e.g. "fd 24x12" or "fd_3".
            if (lower.Contains("fire damper")
                || (lower.Contains("damper") && lower.Contains("fire"))
                || System.Text.RegularExpressions.Regex.IsMatch(lower, @"\bfd(?![a-rt-z])([\d\s\-_]|\b)")) return "FD";
            // Smoke is tested last, so text with "smoke" and "damper" only reaches SD when it
            // lacks "fire"; "sd1" and "sd-2" match the token form.
            if (lower.Contains("smoke damper")
                || (lower.Contains("damper") && lower.Contains("smoke"))
                || System.Text.RegularExpressions.Regex.IsMatch(lower, @"\bsd(?![a-z])([\d\s\-_]|\b)")) return "SD";
            return "";
        }

        private static Document _safeDoc(Element e)
        {
            // Exceptions from reading the element's document are swallowed and null is returned,
            // which the caller's ?. turns into a skipped type lookup.
            try { return e?.Document; } catch { return null; }
        }

        // Thickness of the insulation wrapping this penetrant: the thickest of its
        // own insulation elements or the "Insulation Thickness" parameter,
        // whichever is larger.
        private bool TryGetInsulationThickness(Element mep, out double thicknessFt)
        {
            // Starts at zero so the out value is defined on every return path, including a null
            // element.
            thicknessFt = 0;
            if (mep == null) return false;
            double liningOrIns = 0;
            try
            {
                // Uses the instance document _doc, so the element must belong to it for its
                // insulation ids to resolve. Each insulation element's Thickness is compared and
                // the largest is kept, ignoring failures on single elements.
                var insIds = InsulationLiningBase.GetInsulationIds(_doc, mep.Id);
                if (insIds != null)
                    foreach (ElementId id in insIds)
                        if (_doc.GetElement(id) is InsulationLiningBase ins)
                        {
                            try { if (ins.Thickness > liningOrIns) liningOrIns = ins.Thickness; }
                            catch { }
                        }
            }
            catch { }
            double textIns = 0;
            try
            {
                // The parameter is read through FFParamCompat and used only when it stores a
                // double; text or integer storage leaves textIns at zero.
                Parameter p = FFParamCompat.GetFF(mep, "Insulation Thickness");
                if (p != null && p.StorageType == StorageType.Double)
                    textIns = p.AsDouble();
            }
            catch { }
            // Example: insulation elements of 0.0833 and 0.125 and a parameter of 0.1 give 0.125.
            // The method reports true only when the larger value is positive.
            thicknessFt = Math.Max(liningOrIns, textIns);
            return thicknessFt > 0;
        }

        // Thickest insulation element wrapping this element. Zero when there is
        // no insulation.
        private double LiningInsulationFt(Element mep)
        {
            // Same scan as the first half of TryGetInsulationThickness, without the parameter
            // fallback; a failure keeps the largest thickness seen so far.
            if (mep == null) return 0;
            double t = 0;
            try
            {
                var insIds = InsulationLiningBase.GetInsulationIds(_doc, mep.Id);
                if (insIds != null)
                    foreach (ElementId id in insIds)
                        if (_doc.GetElement(id) is InsulationLiningBase ins)
                        {
                            try { if (ins.Thickness > t) t = ins.Thickness; }
                            catch { }
                        }
            }
            catch { }
            return t;
        }

        /// <summary>
        /// Tries three sources in order and returns the first positive height: damper body dims
        /// when UsesDamperSizing allows them, then the curve height parameter, then a rectangular
        /// connector of a fabrication part. It returns 0 when none is positive.
        /// </summary>
        private static double GetRectHeight(Element mep, bool floorSleeve = false)
        {
            if (mep == null) return 0;
            if (UsesDamperSizing(mep, floorSleeve))
            {
                // Body-derived height for dampers.
                double bodyH = GetDamperBodyDims(mep, floorSleeve).Item2;
                if (bodyH > 0) return bodyH;
            }
            try
            {
                Parameter p = mep.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                    return p.AsDouble();
            }
            catch { }
            try
            {
                // Only fabrication parts reach the connector fallback, and the first rectangular
                // connector with a positive height is used.
                if (mep is FabricationPart fp && fp.ConnectorManager != null)
                {
                    foreach (Connector c in fp.ConnectorManager.Connectors)
                    {
                        if (c.Shape == ConnectorProfileType.Rectangular && c.Height > 0)
                            return c.Height;
                    }
                }
            }
            catch { }
            return 0;
        }

        // Width (along the wall) and height (vertical) of a rectangular connector
        // face projected into the wall's frame. A fire/smoke damper uses its body
        // dimensions instead.
        private static bool GetRectDimsInWallFrame(Element mep, XYZ wallNormal, out double wFt, out double hFt)
        {
            // Both outputs are zeroed first, so callers see 0 x 0 on every false return.
            wFt = 0;
            hFt = 0;
            // A null or zero-length normal gives no wall frame to project into.
            if (mep == null || wallNormal == null || wallNormal.IsZeroLength())
                return false;

            // A damper is sized by its own body, not its connector.
            if (IsFireSmokeDamper(mep))
            {
                try
                {
                    var dims = GetDamperBodyDims(mep, false);
                    double dw = dims.Item1, dh = dims.Item2;
                    if (dw > 0 && dh > 0) { wFt = dw; hFt = dh; return true; }
                }
                catch { }
            }

            // The wall frame: bX = Z x n runs horizontally along the wall face, and bZ is world
            // up. A vertical normal makes bX zero, and the method returns false.
            XYZ n = wallNormal.Normalize();
            XYZ bX = XYZ.BasisZ.CrossProduct(n);
            if (bX.IsZeroLength()) return false;
            bX = bX.Normalize();
            XYZ bZ = XYZ.BasisZ;
            try
            {
                // The connector manager comes from whichever of the three element kinds this is;
                // other elements, and family instances without an MEP model, return false.
                ConnectorManager cm = null;
                if (mep is FabricationPart fp) cm = fp.ConnectorManager;
                else if (mep is MEPCurve curve) cm = curve.ConnectorManager;
                else if (mep is FamilyInstance fi && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                if (cm == null) return false;
                foreach (Connector c in cm.Connectors)
                {
                    try
                    {
                        // Non-rectangular, zero-sized and frameless connectors are skipped; the
                        // first connector that yields a positive projected width and height wins.
                        if (c.Shape != ConnectorProfileType.Rectangular) continue;
                        if (c.Width <= 0 || c.Height <= 0) continue;
                        Transform csT = c.CoordinateSystem;
                        if (csT == null) continue;
                        XYZ bW = csT.BasisX;
                        XYZ bH = csT.BasisY;
                        // Half extents: the four corners lie at plus and minus these values along
                        // the connector's own X and Y axes.
                        double hw = c.Width * 0.5;       // face width in its own frame
                        double hh = c.Height * 0.5;      // face height
                        double uMin = double.MaxValue, uMax = double.MinValue;
                        double zMin = double.MaxValue, zMax = double.MinValue;
                        // Bit 0 of k picks the width sign and bit 1 the height sign, which covers
                        // all four corners. Each corner is measured from the connector origin and
                        // projected onto the wall's horizontal and vertical axes; only the min/max
                        // spans matter.
                        for (int k = 0; k < 4; k++)
                        {
                            double su = (k & 1) == 0 ? -hw : hw;
                            double sz = (k & 2) == 0 ? -hh : hh;
                            XYZ corner = bW * su + bH * sz;
                            double u = corner.DotProduct(bX);
                            double z = corner.DotProduct(bZ);
                            if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                            if (z < zMin) zMin = z; if (z > zMax) zMax = z;
                        }
                        // Example: a 2.0 x 1.0 face whose X axis runs along the wall and whose Y
                        // axis points up spans u from -1 to 1 and z from -0.5 to 0.5, giving 2.0 x
                        // 1.0. The same face turned a quarter-turn about its axis gives 1.0 x 2.0.
                        double w = uMax - uMin;
                        double h = zMax - zMin;
                        // A face lying edge-on to the wall frame projects to a near-zero span, so
                        // it is skipped and the next connector is tried.
                        if (w > 1e-6 && h > 1e-6) { wFt = w; hFt = h; return true; }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Mirror of GetRectHeight for width: body Item1, then the curve width parameter, then a
        /// rectangular fabrication connector with a positive width; 0 when none is positive.
        /// </summary>
        private static double GetRectWidth(Element mep, bool floorSleeve = false)
        {
            if (mep == null) return 0;
            // Dampers are sized from their body, not their parameters.
            if (UsesDamperSizing(mep, floorSleeve))
            {
                double bodyW = GetDamperBodyDims(mep, floorSleeve).Item1;
                if (bodyW > 0) return bodyW;
            }
            try
            {
                Parameter p = mep.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                    return p.AsDouble();
            }
            catch { }
            try
            {
                if (mep is FabricationPart fp && fp.ConnectorManager != null)
                {
                    foreach (Connector c in fp.ConnectorManager.Connectors)
                    {
                        if (c.Shape == ConnectorProfileType.Rectangular && c.Width > 0)
                            return c.Width;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Maps fire and smoke evidence to a code: both give "FSR", fire alone "FR", smoke alone
        /// "SR", neither "". Fire counts when the type's fire rating parameter is non-blank, or
        /// when "fire" or "rated" appears in the type's material, name or description or in the
        /// instance comments. Smoke counts when "smoke" appears in that text.
        /// </summary>
        public static string DetectWallRatingCode(Wall wall)
        {
            if (wall == null) return "";
            bool fire = false;
            bool smoke = false;

            try
            {
                WallType wt = wall.WallType;
                if (wt != null)
                {
                    string fr = SafeRead(wt, BuiltInParameter.FIRE_RATING);
                    if (!string.IsNullOrWhiteSpace(fr)) fire = true;

                    string matName = SafeRead(wt, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    string typeName = wt.Name ?? "";
                    string desc = SafeRead(wt, BuiltInParameter.ALL_MODEL_DESCRIPTION);
                    // Null parts are replaced by "" before joining, then lowered so the keyword
                    // checks ignore case.
                    string combined = ((matName ?? "") + " " + typeName + " " + (desc ?? "")).ToLowerInvariant();
                    if (combined.Contains("fire") || combined.Contains("rated")) fire = true;
                    if (combined.Contains("smoke")) smoke = true;
                }

                // Instance comments can add fire or smoke but never clear evidence already found
                // on the type.
                string wallDesc = SafeRead(wall, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (!string.IsNullOrWhiteSpace(wallDesc))
                {
                    string lower = wallDesc.ToLowerInvariant();
                    if (lower.Contains("fire") || lower.Contains("rated")) fire = true;
                    if (lower.Contains("smoke")) smoke = true;
                }
            }
            catch { }

            // Flags set before an exception still count, because the catch only stops further
            // reading.
            if (fire && smoke) return "FSR";
            if (fire) return "FR";
            if (smoke) return "SR";
            return "";
        }
        /// <summary>
        /// Private alias of the public method; both return the same code.
        /// </summary>
        private static string DetectWallRating(Wall wall) => DetectWallRatingCode(wall);


        /// <summary>
        /// Same rules and codes as DetectWallRatingCode, read from the floor type and the floor's
        /// instance comments.
        /// </summary>
        public static string DetectFloorRatingCode(Floor floor)
        {
            if (floor == null) return "";
            bool fire = false;
            bool smoke = false;
            try
            {
                FloorType ft = floor.FloorType;
                if (ft != null)
                {
                    string fr = SafeRead(ft, BuiltInParameter.FIRE_RATING);
                    if (!string.IsNullOrWhiteSpace(fr)) fire = true;
                    string matName = SafeRead(ft, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    string typeName = ft.Name ?? "";
                    string desc = SafeRead(ft, BuiltInParameter.ALL_MODEL_DESCRIPTION);
                    string combined = ((matName ?? "") + " " + typeName + " " + (desc ?? "")).ToLowerInvariant();
                    if (combined.Contains("fire") || combined.Contains("rated")) fire = true;
                    if (combined.Contains("smoke")) smoke = true;
                }
                string floorDesc = SafeRead(floor, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (!string.IsNullOrWhiteSpace(floorDesc))
                {
                    string lower = floorDesc.ToLowerInvariant();
                    if (lower.Contains("fire") || lower.Contains("rated")) fire = true;
                    if (lower.Contains("smoke")) smoke = true;
                }
            }
            catch { }
            if (fire && smoke) return "FSR";
            if (fire) return "FR";
            if (smoke) return "SR";
            return "";
        }

        /// <summary>
        /// Returns "unknown" only for a null floor. Every other floor gets a material code, with
        /// "concrete" when no keyword matches or a read fails.
        /// </summary>
        public static string DetectFloorMaterial(Floor floor)
        {
            if (floor == null) return "unknown";
            try
            {
                FloorType ft = floor.FloorType;
                string typeName = ft?.Name ?? "";
                string matName = SafeRead(ft, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                string desc = SafeRead(ft, BuiltInParameter.ALL_MODEL_DESCRIPTION);
                // String concatenation treats null parts as empty, so a missing material or
                // description only leaves a gap in the text.
                string combined = (typeName + " " + matName + " " + desc).ToLowerInvariant();
                // Hardened: never fall through to a numeric/material-Id mapping. Always text.
                if (combined.Contains("concrete") || combined.Contains("slab") ||
                    combined.Contains("topping") || combined.Contains("deck") ||
                    combined.Contains("cast-in") || combined.Contains("cast in")) return "concrete";
                // Groups are tested in the order concrete, cmu, gypsum, wood, and the first hit
                // wins. "Concrete on Metal Deck" and "Concrete Block" both give concrete because
                // the concrete keywords come first.
                if (combined.Contains("cmu") || combined.Contains("masonry") ||
                    combined.Contains("block") || combined.Contains("brick")) return "cmu";
                if (combined.Contains("gwb") || combined.Contains("gypsum") ||
                    combined.Contains("drywall") || combined.Contains("gyp")) return "gypsum";
                if (combined.Contains("wood") || combined.Contains("framing")) return "wood";
            }
            catch { }
            // Default to concrete
            return "concrete";
        }

        /// <summary>
        /// Dispatches on host kind; hosts that are neither walls nor floors get "unknown", "" and 0
        /// from these three helpers.
        /// </summary>
        private static string DetectHostMaterial(Element host)
        {
            if (host is Wall wall) return DetectWallMaterial(wall);
            if (host is Floor fl) return DetectFloorMaterial(fl);
            return "unknown";
        }
        private static string DetectHostRatingCode(Element host)
        {
            if (host is Wall wall) return DetectWallRatingCode(wall);
            if (host is Floor fl) return DetectFloorRatingCode(fl);
            return "";
        }
        private static int DetectHostRatingHours(Element host, string ratingCode)
        {
            if (host is Wall wall) return ParseWallRatingHours(wall, ratingCode);
            if (host is Floor fl) return ParseFloorRatingHours(fl, ratingCode);
            return 0;
        }

        /// <summary>
        /// Unlike floors, a wall with no keyword hit returns "unknown", not concrete.
        /// </summary>
        public static string DetectWallMaterial(Wall wall)
        {
            if (wall == null) return "unknown";
            try
            {
                WallType wt = wall.WallType;
                string typeName = wt?.Name ?? "";
                string matName = SafeRead(wt, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                string desc = SafeRead(wt, BuiltInParameter.ALL_MODEL_DESCRIPTION);
                string combined = (typeName + " " + matName + " " + desc).ToLowerInvariant();

                // Hardened: never fall through to a numeric/material-Id mapping. Always text.
                if (combined.Contains("tilt") || combined.Contains("precast") ||
                    combined.Contains("concrete") || combined.Contains("cast-in") ||
                    combined.Contains("cast in")) return "concrete";
                // Order matters: concrete keywords first, then masonry, gypsum, stud framing, and
                // the TF tag last. For example, "Metal Stud Partition" gives gypsum because
                // "partition" is tested before "stud".
                if (combined.Contains("cmu") || combined.Contains("masonry") ||
                    combined.Contains("block") || combined.Contains("brick")) return "cmu";
                if (combined.Contains("gwb") || combined.Contains("gypsum") ||
                    combined.Contains("drywall") || combined.Contains("partition") ||
                    combined.Contains("gyp")) return "gypsum";
                if (combined.Contains("stud") || combined.Contains("metal frame") ||
                    combined.Contains("metal-frame")) return "steel_stud";
                // "tf" only as a word prefix (e.g. "TF1a", "TF10") to avoid
                // false positives from substrings like "stuff".
                if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"\btf\d|\btf-|\btf\b"))
                    return "concrete";
            }
            catch { }
            return "unknown";
        }

        // Human-readable label for a material code, as stamped onto sleeves.
        internal static string MaterialDisplayLabel(string code)
        {
            // The code is trimmed and lowered first, so " CMU " maps to "CMU"; "unknown", null and
            // any other code map to "Other".
            switch ((code ?? "").Trim().ToLowerInvariant())
            {
                case "concrete": return "Concrete";
                case "cmu":      return "CMU";
                case "gypsum":   return "Gypsum";
                case "steel_stud": return "Metal Stud";
                case "wood":     return "Wood";
                default:         return "Other";
            }
        }

        // Point-in-box test with separate XY and Z padding.
        private static bool BBoxContainsPoint(BoundingBoxXYZ bb, XYZ p, double padXY, double padZ)
        {
            // Bounds are inclusive, and the padding widens the box on every side, with XY and Z
            // padded separately. For example, a point 0.4 beyond Max.X still passes with padXY
            // 0.5.
            if (bb == null || p == null) return false;
            return p.X >= bb.Min.X - padXY && p.X <= bb.Max.X + padXY &&
                   p.Y >= bb.Min.Y - padXY && p.Y <= bb.Max.Y + padXY &&
                   p.Z >= bb.Min.Z - padZ && p.Z <= bb.Max.Z + padZ;
        }

        // For every existing sleeve with no FF_WallMaterial yet, find the wall or
        // floor whose bounding box holds the sleeve and write that host's
        // material label onto the sleeve. Returns the number of sleeves stamped.
        public int StampMissingWallMaterials()
        {
            // Only sleeves whose FF_WallMaterial is missing or blank are collected; elements that
            // fail IsSleeve or throw while being read are left out.
            var targets = new List<Element>();
            foreach (Element se in new FilteredElementCollector(_doc)
                .WherePasses(SleeveClassFilter())
                .ToElements())
            {
                try
                {
                    if (!ElementHelper.IsSleeve(se)) continue;
                    if (!string.IsNullOrWhiteSpace(FFParamCompat.GetFF(se, "FF_WallMaterial")?.AsString()))
                        continue;
                    targets.Add(se);
                }
                catch { }
            }
            // Returning here avoids collecting every wall and floor when nothing needs stamping.
            if (targets.Count == 0) return 0;

            // Walls and floors together, so floor sleeves get stamped too.
            var wallEntries = CollectAllWalls();
            var floorEntries = CollectAllFloors(true);
            int stamped = 0;
            foreach (Element se in targets)
            {
                if (IsFootingSleeve(se))
                    continue; // never stamp a footing block as a wall/floor material
                // The sleeve's position is its location point, or its bounding-box centre when it
                // has none; sleeves with neither are skipped and not counted.
                XYZ centre = null;
                try { centre = (se.Location as LocationPoint)?.Point; } catch { }
                if (centre == null)
                {
                    try
                    {
                        BoundingBoxXYZ bb = se.get_BoundingBox(null);
                        if (bb != null) centre = (bb.Min + bb.Max) * 0.5;
                    }
                    catch { }
                }
                if (centre == null) continue;

                // Read the Kind marker from the comments first; fall back to the
                // family name.
                bool sleeveHostsFloor;
                string har = "";
                try { har = se.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? ""; } catch { }
                // "|Kind:floor" is checked before "|Kind:wall", so comments holding both markers
                // route the sleeve to floors.
                if (har.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0) sleeveHostsFloor = true;
                else if (har.IndexOf("|Kind:wall",  StringComparison.OrdinalIgnoreCase) >= 0) sleeveHostsFloor = false;
                else
                {
                    string fam = "";
                    try { fam = ((se as FamilyInstance)?.Symbol?.Family?.Name) ?? ""; } catch { }
                    // Without a marker, a family name containing "floor" in any case marks a floor
                    // sleeve; anything else, including an unreadable name, is treated as a wall
                    // sleeve.
                    sleeveHostsFloor = fam.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                string detected = null;
                double bestDist = double.PositiveInfinity;
                // Floor boxes get 1.5 of vertical padding against 0.5 for walls, so a floor sleeve
                // centre some way above or below the slab still finds it.
                if (sleeveHostsFloor)
                {
                    foreach (var entry in floorEntries)
                    {
                        if (!BBoxContainsPoint(entry.WorldBBox, centre, 0.5, 1.5)) continue;
                        // Among hosts whose padded box holds the point, the one whose box centre
                        // is nearest wins. For example, two walls at distances 3.2 and 0.8 give
                        // the label of the 0.8 wall.
                        double d = ((entry.WorldBBox.Min + entry.WorldBBox.Max) * 0.5).DistanceTo(centre);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            detected = MaterialDisplayLabel(DetectFloorMaterial(entry.Floor));
                        }
                    }
                }
                else
                {
                    foreach (var entry in wallEntries)
                    {
                        if (!BBoxContainsPoint(entry.WorldBBox, centre, 0.5, 0.5)) continue;
                        double d = ((entry.WorldBBox.Min + entry.WorldBBox.Max) * 0.5).DistanceTo(centre);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            detected = MaterialDisplayLabel(DetectWallMaterial(entry.Wall));
                        }
                    }
                }
                // MaterialDisplayLabel never returns an empty string, so detected is empty only
                // when no host box held the sleeve; such sleeves stay unstamped.
                if (string.IsNullOrEmpty(detected)) continue;
                // The stored value is a display label such as "Metal Stud" or "Other", not the
                // lowercase code. The counter rises after every write call that returns.
                SetTextParam(se, "FF_WallMaterial", detected);
                stamped++;
            }
            return stamped;
        }

        // ── Penetrant material (steel / PVC / PEX / CI detection from duct/pipe params) ──
        public static string DetectPenetrantMaterial(Element mep)
        {
            // Checks run in a fixed order and the first answer wins: duct-like categories, then
            // the pipe material parameter, then fabrication service text, then the cable tray or
            // conduit category, else "unknown".
            if (mep == null) return "unknown";
            try
            {
                // Ductwork: insulated when it carries an insulation thickness or
                // has insulation elements of its own.
                FabricationPart fpD = mep as FabricationPart;
                // Fabrication ductwork parts, duct curves and fabrication containment all take the
                // duct branch and never reach the pipe or service checks.
                bool ductPart = fpD != null && fpD.Category != null
                    && fpD.Category.Id.Value == (long)BuiltInCategory.OST_FabricationDuctwork;
                bool ductCat = mep.Category != null
                    && mep.Category.Id.Value == (long)BuiltInCategory.OST_DuctCurves;
                var cat2 = (mep as FabricationPart)?.Category;
                bool containmentCat = cat2 != null && cat2.Id.Value == (long)BuiltInCategory.OST_FabricationContainment;
                if (ductPart || ductCat || containmentCat)
                {
                    bool insul = false;
                    try
                    {
                        // A positive insulation thickness parameter, or at least one insulation
                        // element in the element's own document, gives "insulated_duct".
                        Parameter p = FFParamCompat.GetFF(mep, "Insulation Thickness");
                        if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                            insul = true;
                    }
                    catch { }
                    if (!insul && mep.Document != null)
                    {
                        try
                        {
                            var insIds = InsulationLiningBase.GetInsulationIds(mep.Document, mep.Id);
                            if (insIds != null && insIds.Count > 0)
                                insul = true;
                        }
                        catch { }
                    }
                    return insul ? "insulated_duct" : "bare_duct";
                }
            }
            catch { }

            // Pipe material parameter.
            try
            {
                Parameter mat = mep.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM);
                if (mat != null && mat.StorageType == StorageType.String)
                {
                    string m = (mat.AsString() ?? "").ToLowerInvariant();
                    if (!string.IsNullOrEmpty(m))
                    {
                        // Keyword order decides mixed text: copper, pvc, pex, cast iron, then
                        // steel. So "cast iron" gives cast_iron even though "iron" would also pass
                        // the steel test.
                        if (m.Contains("copper")) return "copper";
                        if (m.Contains("pvc")) return "pvc";
                        if (m.Contains("pex")) return "pex";
                        if (m.Contains("cast iron") || m.Contains("cast-iron")) return "cast_iron";
                        if (m.Contains("steel") || m.Contains("iron") || m.Contains("carbon")) return "steel";
                    }
                }
            }
            catch { }

            // Fabrication service name/abbreviation and type name.
            try
            {
                string svc = TryReadString(mep, "Fabrication Service Name").ToLowerInvariant();
                string abbr = TryReadString(mep, "Fabrication Service Abbreviation").ToLowerInvariant();
                string typeName = "";
                try { typeName = (_doc_NameForType(mep) ?? "").ToLowerInvariant(); } catch { }
                string combined = svc + " " + abbr + " " + typeName;
                // Copper is tested first, so text that mentions domestic service gives copper even
                // if it also says pvc. " cw " and " hw " need a space on each side, which the
                // joining spaces supply when the abbreviation is exactly "CW" or "HW".
                if (combined.Contains("copper") || combined.Contains("dom") || combined.Contains(" cw ")
                    || combined.Contains(" hw ") || combined.Contains("domestic")) return "copper";
                if (combined.Contains("pvc")) return "pvc";
                if (combined.Contains("pex")) return "pex";
                if (combined.Contains("cast iron") || combined.Contains("cast-iron") || combined.Contains("ci ")) return "cast_iron";
                // When some text was read but no keyword matched, the answer is steel; only
                // all-blank text falls through to the category check below.
                if (!string.IsNullOrWhiteSpace(combined)) return "steel";
            }
            catch { }

            try
            {
                if (mep.Category != null)
                {
                    // Cable tray and conduit elements that reach this point are reported as
                    // "cable".
                    if (mep.Category.Id.Value == (long)BuiltInCategory.OST_CableTray
                        || mep.Category.Id.Value == (long)BuiltInCategory.OST_Conduit)
                        return "cable";
                }
            }
            catch { }
            return "unknown";
        }

        /// <summary>
        /// Returns the element type's name when the element has a valid type id and the type
        /// resolves, otherwise the element's own name; any exception gives "".
        /// </summary>
        private static string _doc_NameForType(Element e)
        {
            try
            {
                if (e == null) return "";
                ElementId tid = e.GetTypeId();
                if (tid == null || tid == ElementId.InvalidElementId) return e.Name ?? "";
                string name = (e.Document.GetElement(tid) as ElementType)?.Name;
                return name ?? e.Name ?? "";
            }
            catch { return ""; }
        }
    }
}
