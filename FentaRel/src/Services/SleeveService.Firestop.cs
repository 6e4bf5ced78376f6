/*
 * Stamps and refreshes firestop data, host material, the system/rating line and tag text on sleeve
 * elements, and bulk-resizes selected sleeves. StampSleeveFirestopMarkComments runs at placement
 * and writes a comments tag that holds the parent MEP's UniqueId and the placement kind. The
 * refresh passes read that tag back to find the parent MEP and whether the sleeve was placed in a
 * floor. Each public pass runs in a single Transaction and brackets its per-sleeve work between
 * PrepareSleeveTypes and FinishSleeveTypes. A sleeve that throws in a refresh pass is passed over
 * silently. BulkResizeSleeves computes each target size first, runs a chain of guards that can
 * veto it, and only then writes sizes or rebuilds DirectShape geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        // ------------------------------------------------------------------ //
        //  Shared firestop rating scan
        // ------------------------------------------------------------------ //

        /// <summary>Parse a host wall's rating to an int 1..4 from the wall type's
        /// FIRE_RATING parameter. Without a usable value it returns 2 when a rating
        /// code is present, otherwise 0.</summary>
        public static int ParseWallRatingHours(Wall wall, string ratingCode)
        {
            // A null wall goes straight to the rating-code fallback, so a rated host that has no
            // element still reads as 2 hours and an unrated one as 0.
            if (wall == null)
            {
                if (!string.IsNullOrEmpty(ratingCode))
                    return 2;
                return 0;
            }
            // Any API exception while reading the type parameter is swallowed and falls through to
            // the same fallback as an unusable value.
            try
            {
                var wt = wall.WallType;
                if (wt != null)
                {
                    var p = wt.get_Parameter(BuiltInParameter.FIRE_RATING);
                    if (p != null)
                    {
                        // Integer storage is used only when it lies in 1..4; 0, 5 or a negative
                        // value falls through to the fallback.
                        if (p.StorageType == StorageType.Integer)
                        {
                            int ihr = p.AsInteger();
                            if (ihr >= 1 && ihr <= 4) return ihr;
                        }
                        else if (p.StorageType == StorageType.String)
                        {
                            // String storage takes only the first single digit in the text, so "2
                            // hr" gives 2 and "1-1/2 hr" gives 1. Blank text, or text with no
                            // digit, falls through.
                            string rs = (p.AsString() ?? "").ToLowerInvariant();
                            if (!string.IsNullOrWhiteSpace(rs))
                            {
                                var mm = System.Text.RegularExpressions.Regex.Match(rs, @"(\d)");
                                if (mm.Success && int.TryParse(mm.Groups[1].Value, out int shrStr))
                                {
                                    if (shrStr >= 1 && shrStr <= 4) return shrStr;
                                }
                            }
                        }
                        else if (p.StorageType == StorageType.Double)
                        {
                            // Double storage is rounded to the nearest integer with Math.Round's
                            // default midpoint-to-even rule, so 2.4 gives 2 and 2.5 also gives 2.
                            int ihd = (int)System.Math.Round(p.AsDouble());
                            if (ihd >= 1 && ihd <= 4) return ihd;
                        }
                    }
                }
            }
            catch { }
            // Fallback for a missing, unreadable or out-of-range value: a non-empty rating code
            // yields 2, and no code yields 0, which means unrated.
            if (!string.IsNullOrEmpty(ratingCode))
                return 2;
            return 0;
        }

        /// <summary>
        /// Floor counterpart of ParseWallRatingHours. It reads FIRE_RATING from the FloorType with
        /// the same Integer, String and Double order and the same 2-or-0 fallback.
        /// </summary>
        public static int ParseFloorRatingHours(Floor floor, string ratingCode)
        {
            if (floor == null)
            {
                if (!string.IsNullOrEmpty(ratingCode)) return 2;
                return 0;
            }
            try
            {
                var ft = floor.FloorType;
                if (ft != null)
                {
                    var p = ft.get_Parameter(BuiltInParameter.FIRE_RATING);
                    if (p != null)
                    {
                        if (p.StorageType == StorageType.Integer)
                        {
                            int ihr = p.AsInteger();
                            if (ihr >= 1 && ihr <= 4) return ihr;
                        }
                        else if (p.StorageType == StorageType.String)
                        {
                            string rs = (p.AsString() ?? "").ToLowerInvariant();
                            if (!string.IsNullOrWhiteSpace(rs))
                            {
                                var mm = System.Text.RegularExpressions.Regex.Match(rs, @"(\d)");
                                if (mm.Success && int.TryParse(mm.Groups[1].Value, out int shrStr))
                                {
                                    if (shrStr >= 1 && shrStr <= 4) return shrStr;
                                }
                            }
                        }
                        else if (p.StorageType == StorageType.Double)
                        {
                            int ihd = (int)System.Math.Round(p.AsDouble());
                            if (ihd >= 1 && ihd <= 4) return ihd;
                        }
                    }
                }
            }
            catch { }
            if (!string.IsNullOrEmpty(ratingCode)) return 2;
            return 0;
        }

        /// <summary>
        /// Stamp the sleeve comments tag (SleeveCommentsTag + uid + kind), the host
        /// material, the system/rating line and, when enabled, the firestop match
        /// with its MARK comments. Shared by the wall and floor placement paths.
        /// </summary>
        private void StampSleeveFirestopMarkComments(
            Element sleeve, Element host, Element mep,
            bool isRoundSleeve,
            double mepDiameter, double sleeveDiameter,
            double sleeveOutW, double sleeveHeight,
            double insulationThicknessFt, bool isDamper,
            bool forceFloorKind = false)
        {
            // Nothing is stamped without both elements. The identity written into the comments
            // comes from the MEP, not from the sleeve.
            if (sleeve == null || mep == null) return;

            // If reading UniqueId throws, uid stays empty. The comments tag is then not written
            // here, and the MARK comments further down are written without a tag prefix.
            string uid = "";
            try { uid = mep.UniqueId ?? ""; } catch { }
            // forceFloorKind marks the floor path; otherwise derive the kind
            // from the host element.
            string kindTag = forceFloorKind ? "|Kind:floor" : "";
            // Only Floor and Wall hosts produce a kind. Any other host leaves kindTag empty, so
            // sleeveIsFloor below is false and the penetrant is measured in wall orientation.
            try
            {
                if (string.IsNullOrEmpty(kindTag))
                {
                    if (host is Floor) kindTag = "|Kind:floor";
                    else if (host is Wall) kindTag = "|Kind:wall";
                }
            }
            catch { }
            // The tag is SleeveCommentsTag + uid + kindTag, for example SleeveCommentsTag + uid +
            // "|Kind:floor". It is written before any early return, so refresh passes can find the
            // parent MEP even when no firestop data is stamped.
            try
            {
                if (!string.IsNullOrEmpty(uid))
                {
                    Parameter cm = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (cm != null && !cm.IsReadOnly && cm.StorageType == StorageType.String)
                        cm.Set(SleeveCommentsTag + uid + kindTag);
                }
            }
            catch { }

            // Capture host material / rating from the actual host element.
            string ratingCode = DetectHostRatingCode(host);

            // Stamp the host-material param.
            var hostMat = DetectHostMaterial(host);
            // FF_WallMaterial is written here on every call. The firestop branch writes it again
            // from a second DetectHostMaterial call on the same host.
            SetTextParam(sleeve, "FF_WallMaterial", MaterialDisplayLabel(hostMat));

            // Penetrant system, damper type and rating line.
            try
            {
                // Parts are joined with " | ". When the system name is empty the text starts with
                // " | ", and the Trim, TrimStart('|'), Trim sequence strips that separator, so " |
                // D | R" becomes "D | R". FF_SystemRating is left untouched when all three parts
                // are empty.
                string host2 = GetHostSystemName(mep);
                string damperType = DetectDamperType(mep);
                var sb = new System.Text.StringBuilder();
                if (!string.IsNullOrEmpty(host2)) sb.Append(host2);
                if (!string.IsNullOrEmpty(damperType))
                    sb.Append(" | ").Append(damperType);
                if (!string.IsNullOrEmpty(ratingCode))
                    sb.Append(" | ").Append(ratingCode);
                string sysLine = sb.ToString().Trim().TrimStart('|').Trim();
                if (!string.IsNullOrEmpty(sysLine))
                    SetTextParam(sleeve, "FF_SystemRating", sysLine);
            }
            catch { }

            // Firestop matching (writes FF_HiltiAssembly/Product + annular), only
            // when the toggle is on and the host is rated or the sleeve is a damper.
            if (!(_settings?.StampFirestop ?? true)) return;
            // An unrated host reaches the matcher only when the caller flags the sleeve as a
            // damper. A null _settings counts as stamping turned on.
            if (string.IsNullOrEmpty(ratingCode) && !isDamper) return;
            try
            {
                var penetrantMat = DetectPenetrantMaterial(mep);
                var barrierMat = DetectHostMaterial(host);
                int hours = DetectHostRatingHours(host, ratingCode);

                // Any positive insulation thickness counts as insulated; the thickness in feet is
                // not passed on to the matcher.
                bool hasIns = insulationThicknessFt > 0.0;
                // Annular space between the sleeve and the penetrant.
                double penetrantOdIn = mepDiameter * 12.0;
                // Every size is converted from feet to inches by multiplying by 12. The
                // FirestopMatcher annular and rounding calls work in inches, and the stored
                // results are divided by 12 again.
                double sleeveIdIn = sleeveDiameter * 12.0;
                double sleeveOdIn = sleeveOutW * 12.0;
                double sleeveHIn = sleeveHeight * 12.0;
                // Floor orientation depends only on the kind string, so forceFloorKind or a Floor
                // host makes GetRectWidth/GetRectHeight read the penetrant as seen through a
                // floor.
                bool sleeveIsFloor = kindTag == "|Kind:floor";
                double penetrantWIn = GetRectWidth(mep, sleeveIsFloor) * 12.0;
                double penetrantHIn = GetRectHeight(mep, sleeveIsFloor) * 12.0;

                double hiltiPenetrantOdIn;
                double hiltiAnnularIn;
                // Round sleeves use the MEP diameter as the penetrant OD and measure annular space
                // against the sleeve diameter. Rectangular sleeves use the larger penetrant side
                // as the OD, so a 12 x 8 in duct passes 12. Their annular space comes from the
                // sleeve outer width and height against both penetrant sides.
                if (isRoundSleeve)
                {
                    hiltiPenetrantOdIn = penetrantOdIn;
                    hiltiAnnularIn = FirestopMatcher.ComputeAnnularRoundIn(
                        sleeveIdIn, penetrantOdIn);
                }
                else
                {
                    hiltiPenetrantOdIn = System.Math.Max(penetrantWIn, penetrantHIn);
                    hiltiAnnularIn = FirestopMatcher.ComputeAnnularRectIn(
                        sleeveOdIn, sleeveHIn, penetrantWIn, penetrantHIn);
                }
                // The annular value is rounded to the nearest eighth inch before matching, so the
                // value Match sees and the value stored in FF_AnnularSpace are the same.
                hiltiAnnularIn = FirestopMatcher.RoundToEighthIn(hiltiAnnularIn);

                // The project catalog path stays null when settings are missing or the read
                // throws; it is passed to Match unchanged.
                string firestopCatalogPath = null;
                try { firestopCatalogPath = _settings?.ProjectFirestopCatalogPath; }
                catch { }

                // The match result supplies ProductCode, AssemblyNumber, Notes and IsNoMatch. Each
                // is written with null turned into an empty string, so an earlier value is
                // overwritten even when there is no match.
                var fr = FirestopMatcher.Match(barrierMat, hours, penetrantMat,
                    hiltiPenetrantOdIn, hiltiAnnularIn, hasIns, isDamper,
                    firestopCatalogPath);

                // Annular space and penetrant OD as decimal-feet numbers.
                SetParam(sleeve, "FF_AnnularSpace", hiltiAnnularIn / 12.0);
                // Both values are divided by 12 to return to feet, the unit every other FF size
                // value in this file is read and written in.
                SetParam(sleeve, "FF_PenetrantOD", hiltiPenetrantOdIn / 12.0);
                SetTextParam(sleeve, "FF_WallMaterial", MaterialDisplayLabel(barrierMat));
                // A sleeve whose family is already a Hilti fire sleeve keeps its
                // own product; only other sleeves get the catalog product.
                if (!IsHiltiFireSleeveFamily(((sleeve as FamilyInstance)?.Symbol?.FamilyName)))
                    SetTextParam(sleeve, "FF_HiltiProduct", fr.ProductCode ?? "");
                // Assembly and notes are always written. The product written just above is skipped
                // for Hilti fire-sleeve families.
                SetTextParam(sleeve, "FF_HiltiAssembly", fr.AssemblyNumber ?? "");
                SetTextParam(sleeve, "FF_FirestopNotes", fr.Notes ?? "");

                // Firestop MARK comments:
                //   "Firestop: <product> | UL <assembly> | <n>HR <material> | annular <size>"
                try
                {
                    // The MARK line adds a " | " separator only after something is already
                    // present. With product P, assembly A, 2 hours, material M and 0.5 in annular
                    // it reads "Firestop: P | UL A | 2HR M | annular " followed by
                    // FormatInches(0.5). A part with no data drops out.
                    var sb = new System.Text.StringBuilder();
                    if (!string.IsNullOrEmpty(fr.ProductCode))
                        sb.Append("Firestop: ").Append(fr.ProductCode);
                    if (!string.IsNullOrEmpty(fr.AssemblyNumber))
                        sb.Append(sb.Length > 0 ? " | " : "")
                          .Append("UL ").Append(fr.AssemblyNumber);
                    if (hours > 0)
                        sb.Append(sb.Length > 0 ? " | " : "")
                          .Append(hours).Append("HR ").Append(barrierMat);
                    if (hiltiAnnularIn > 0.0)
                        sb.Append(sb.Length > 0 ? " | " : "")
                          .Append("annular ").Append(FormatInches(hiltiAnnularIn));
                    string mark = sb.ToString();
                    if (!string.IsNullOrEmpty(mark))
                    {
                        Parameter cm = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (cm != null && !cm.IsReadOnly && cm.StorageType == StorageType.String)
                        {
                            // This overwrites the comments written at the top. The
                            // SleeveCommentsTag + uid + kind prefix is kept and joined to the mark
                            // with "|", so the refresh passes can still find the parent MEP.
                            // Without a uid, only the mark is written.
                            string full = !string.IsNullOrEmpty(uid)
                                ? SleeveCommentsTag + uid + kindTag + "|" + mark
                                : mark;
                            cm.Set(full);
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        // ------------------------------------------------------------------ //
        //  Generic FF_* helpers used by both wall+floor paths.
        // ------------------------------------------------------------------ //

        private static string SafeRead(Element e, BuiltInParameter bip)
        {
            // Returns an empty string for a null element, a missing parameter or any exception.
            // Doubles are written in raw internal units through ToString in the current culture,
            // not as a formatted length.
            try
            {
                Parameter p = e?.get_Parameter(bip);
                if (p == null) return "";
                if (p.StorageType == StorageType.String) return p.AsString() ?? "";
                if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString();
                if (p.StorageType == StorageType.Double) return p.AsDouble().ToString();
                return p.AsValueString() ?? "";
            }
            catch { return ""; }
        }

        // Format decimal inches as a 1/4" fraction string.
        private static string FormatInchesFraction(double valueIn)
        {
            // Rounds to the nearest quarter inch and splits the result into whole inches and
            // quarters. Example: 2.6 gives 10.4 quarters, rounded to 10, so whole is 2 and q is 2,
            // producing "2 1/2". 3.99 gives 16 quarters and "4". Exact midpoints round to even, so
            // 0.125 gives 0 quarters and "0".
            int neg = valueIn < 0 ? -1 : 1;
            double abs = System.Math.Abs(valueIn);
            int totalQuarters = (int)System.Math.Round(abs * 4.0);
            int whole = totalQuarters / 4;
            int q = totalQuarters % 4;
            string frac;
            switch (q) {
                case 1: frac = " 1/4"; break;
                case 2: frac = " 1/2"; break;
                case 3: frac = " 3/4"; break;
                default: frac = ""; break;
            }
            return (neg < 0 ? "-" : "") + whole.ToString() + frac;
        }

        // Read an FF_* parameter as a string from a placed sleeve. Handles all storage types.
        private static string TryReadString(Element e, string paramName)
        {
            // Same storage-type fallback as SafeRead, except that the parameter is looked up by
            // name through GetFF rather than as a built-in parameter.
            try
            {
                Parameter p = e?.GetFF(paramName);
                if (p == null) return "";
                if (p.StorageType == StorageType.String) return p.AsString() ?? "";
                if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString();
                if (p.StorageType == StorageType.Double) return p.AsDouble().ToString();
                return p.AsValueString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// A missing, read-only or non-string parameter is skipped silently, and a null value is
        /// written as an empty string, so callers can pass unchecked values.
        /// </summary>
        private static void SetTextParam(Element elem, string paramName, string value)
        {
            Parameter p = elem.GetFF(paramName);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                p.Set(value ?? "");
        }

        // ------------------------------------------------------------------ //
        //  Public: Refresh Sleeve Tag Text (live recalc, no drag)
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Recompute FF_TagText on every placed sleeve from its parent MEP size,
        /// the configured clearances and the sleeve's elevation params.
        /// Returns the number of sleeves updated.
        /// </summary>
        public int RefreshAllSleeveTagText()
        {
            // Collection runs the class filter first, then the IsSleeve check on each candidate.
            var all = new FilteredElementCollector(_doc)
                .WherePasses(SleeveClassFilter())
                .Where(e => e.IsSleeve())
                .ToList();

            int updated = 0;
            // All sleeves share one transaction. A sleeve whose refresh throws, or returns false,
            // is left out of the count without stopping the others.
            using (var t = new Transaction(_doc, "FentaRel — Refresh Sleeve Tags"))
            {
                t.Start();
                PrepareSleeveTypes();
                foreach (Element e in all)
                {
                    try { if (RefreshOneSleeveTagText(e)) updated++; } catch { }
                }
                FinishSleeveTypes();
                t.Commit();
            }
            return updated;
        }

        /// <summary>
        /// Selection-scoped sweep of <see cref="RefreshOneSleeveTagText"/> for the
        /// given sleeve ids.
        /// </summary>
        public int RefreshSleeveTagsByIds(IList<ElementId> ids)
        {
            // An empty or null selection returns 0 without opening a transaction.
            if (ids == null || ids.Count == 0) return 0;

            int updated = 0;
            using (var t = new Transaction(_doc, "FentaRel — Refresh Sleeve Tags (selection)"))
            {
                t.Start();
                PrepareSleeveTypes();
                foreach (ElementId id in ids)
                {
                    try
                    {
                        // Ids that no longer resolve, or that are not sleeves, are passed over
                        // without a note and are not counted.
                        Element e = _doc.GetElement(id);
                        if (e == null || !e.IsSleeve()) continue;
                        if (RefreshOneSleeveTagText(e)) updated++;
                    }
                    catch { }
                }
                FinishSleeveTypes();
                t.Commit();
            }
            return updated;
        }

        /// <summary>
        /// Bulk-resize the selected sleeves by a delta in inches. Round sleeves
        /// snap to the sleeve size steps; rectangles change width and height
        /// together. Returns the number changed and the number skipped, with a
        /// plain-English note for each skip.
        /// </summary>
        public (int changed, int skipped) BulkResizeSleeves(
            IList<ElementId> ids, double deltaInches, IList<string> notes = null)
        {
            // The delta is converted to feet so it can be added directly to the stored FF size
            // values. For example, 1 in becomes 0.0833 ft.
            if (ids == null || ids.Count == 0) return (0, 0);
            double deltaFt = deltaInches / 12.0;
            int changed = 0;
            int skipped = 0;

            // Every skip is counted, recorded in notes when the caller supplied a list, and
            // written to the diagnostic log.
            void Skip(string why)
            {
                skipped++;
                notes?.Add(why);
                DiagLog("Bulk Resize: " + why);
            }

            // Non-sleeves count as skipped but get no note of their own; one summary note is added
            // after the loop.
            int nonSleeves = 0;
            using (var t = new Transaction(_doc, "FentaRel — Bulk Resize Sleeves"))
            {
                t.Start();
                PrepareSleeveTypes();
                foreach (ElementId id in ids)
                {
                    try
                    {
                        Element e = _doc.GetElement(id);
                        if (e == null || !e.IsSleeve()) { skipped++; nonSleeves++; continue; }
                        // Footing sleeves are governed by the footing settings.
                        if (IsFootingSleeve(e))
                        {
                            Skip("Sleeve " + e.Id.Value + " is a footing sleeve. Change the footing settings, then use Replace.");
                            continue;
                        }
                        // CanEditSleeve returns a reason string to refuse the sleeve, or null to
                        // continue.
                        string hiltiReason = CanEditSleeve(e);
                        if (hiltiReason != null) { Skip(hiltiReason); continue; }

                        Parameter dia = e.GetFF("FF_SleeveDiameter");
                        Parameter wid = e.GetFF("FF_SleeveWidth");
                        Parameter hgt = e.GetFF("FF_SleeveHeight");
                        // A missing or read-only size parameter reads as 0, so it counts as absent
                        // when the shape is decided.
                        double dv = (dia != null && !dia.IsReadOnly) ? dia.AsDouble() : 0.0;
                        double wv = (wid != null && !wid.IsReadOnly) ? wid.AsDouble() : 0.0;
                        double hv = (hgt != null && !hgt.IsReadOnly) ? hgt.AsDouble() : 0.0;
                        // A rectangle needs both width and height to be positive, and it wins when
                        // diameter, width and height are all present. A round sleeve needs a
                        // diameter and no full width and height pair.
                        bool isRoundSleeve = dv > 0.0 && (wv <= 0.0 || hv <= 0.0);
                        bool isRect = wv > 0.0 && hv > 0.0;

                        if (!isRoundSleeve && !isRect)
                        {
                            Skip("Sleeve " + e.Id.Value + " has no size values to change.");
                            continue;
                        }

                        // Compute the target first: the guards inspect it.
                        double targetD = 0.0, targetW = 0.0, targetH = 0.0;
                        if (isRoundSleeve)
                        {
                            // The diameter is clamped to at least 0.5 in before snapping. A
                            // growing step snaps with SnapRoundSleeveInches, and a shrinking one
                            // uses FloorRoundSleeveInches. Example: a 4 in sleeve with +1 snaps
                            // from 5 in; a 1 in sleeve with -2 starts from 0.5 in, not -1.
                            double startIn = System.Math.Max(0.5, (dv + deltaFt) * 12.0);
                            targetD = ((deltaFt >= 0) ? SnapRoundSleeveInches(startIn) : FloorRoundSleeveInches(startIn)) / 12.0;
                        }
                        else
                        {
                            // Rectangles change both sides by the same delta without snapping, so
                            // 10 x 6 in with +2 becomes 12 x 8 in.
                            targetW = wv + deltaFt;
                            targetH = hv + deltaFt;
                        }
                        // CheckSection returns a reason when the target section is not allowed,
                        // and that reason becomes the skip note.
                        string floor = SleeveTypeRules.CheckSection(isRoundSleeve, targetD, targetW, targetH);
                        if (floor != null) { Skip("Sleeve " + e.Id.Value + " was not resized. " + floor); continue; }

                        // With a tolerance of 1e-6 ft, a step that snaps back to the current size
                        // is reported as skipped and is not counted as changed.
                        if (isRoundSleeve ? System.Math.Abs(targetD - dv) <= 1e-6 : (System.Math.Abs(targetW - wv) <= 1e-6 && System.Math.Abs(targetH - hv) <= 1e-6))
                        { Skip("Sleeve " + e.Id.Value + " is already " + (isRoundSleeve ? FormatInchesFraction(targetD * 12.0) + "\"" : FormatInchesFraction(targetW * 12.0) + "\" x " + FormatInchesFraction(targetH * 12.0) + "\"") + ", the size this step gives. It was not changed."); continue; }

                        // DirectShape sleeves are resized in place and re-typed.
                        DirectShape ds = e as DirectShape;
                        if (ds != null)
                        {
                            // The kind comes from the sleeve's type state when it can be read, and
                            // otherwise from its comments text.
                            var state = ReadTypeState(_doc.GetElement(ds.GetTypeId()));
                            var bKind = state?.Spec.Kind
                                ?? KindOf(CommentsOf(ds));
                            if (bKind == SleeveTypeKind.Damper)
                            { Skip("Sleeve " + e.Id.Value + " was not resized. Damper sleeve size follows the damper body. Edit the damper."); continue; }
                            // A sleeve frame is required to rebuild the geometry; when none is
                            // found, the reason TryGetSleeveFrame gives becomes the skip note.
                            SleeveFrame dframe = TryGetSleeveFrame(ds, out var dreason);
                            if (dframe == null) { Skip(dreason); continue; }
                            // The spec holds the target sizes together with the current
                            // FF_SleeveLength, so the length is carried over unchanged.
                            SleeveTypeSpec spec = new SleeveTypeSpec {
                                Kind = bKind, Round = isRoundSleeve,
                                DiameterFt = targetD, WidthFt = targetW, HeightFt = targetH,
                                LengthFt = ReadFt(ds, "FF_SleeveLength")
                            };
                            // CheckFit compares the spec with the sleeve's current size and
                            // returns a reason when the new size does not fit.
                            string fit = CheckFit(ds, spec, dframe, CurrentSize(ds, dframe));
                            if (fit != null) { Skip(fit + " It kept its size."); continue; }
                            // The solid is built along the frame's geometric length. A null result
                            // leaves the sleeve untouched and adds a skip note.
                            var solid = SolidAt(ds, dframe, isRoundSleeve, targetD, targetW, targetH, dframe.GeomLengthFt);
                            if (solid == null) { Skip(NoRebuild(e.Id.Value) + " It kept its size."); continue; }
                            // The sleeve is resized and then re-typed, and the continue keeps it
                            // off the family-parameter path below.
                            ResizeInPlace(ds, spec, solid);
                            RetypeAfterResize(ds, true);
                            changed++;
                            continue;
                        }

                        // If the connected MEP is a fire/smoke damper body, the body
                        // governs the sleeve size.
                        var hostEl = ParentMep(CommentsOf(e));
                        // For family sleeves the parent MEP is found from the comments text. A
                        // fire/smoke damper parent blocks the resize, the same as the DirectShape
                        // damper check.
                        if (hostEl != null && IsFireSmokeDamper(hostEl))
                        { Skip("Sleeve " + e.Id.Value + " was not resized. Damper sleeve size follows the damper body. Edit the damper."); continue; }
                        // FamilySleeveFit receives both the target and the current sizes and
                        // returns a reason when the change is refused.
                        string fitReason = FamilySleeveFit(e, isRoundSleeve, targetD, targetW, targetH, dv, wv, hv);
                        if (fitReason != null) { Skip(fitReason + " It kept its size."); continue; }

                        string newSize;
                        if (isRoundSleeve)
                        {
                            // dia is non-null here because a round sleeve needs dv > 0, which can
                            // only be read from a present, writable parameter. The same holds for
                            // wid and hgt on rectangles.
                            dia.Set(targetD);
                            newSize = "Ø " + FormatInchesFraction(targetD * 12.0) + "\"";
                        }
                        else
                        {
                            wid.Set(targetW);
                            hgt.Set(targetH);
                            newSize = FormatInchesFraction(targetW * 12.0) + "\" x " + FormatInchesFraction(targetH * 12.0) + "\"";
                        }
                        // The count goes up before the tag text is touched, so a failure while
                        // rewriting the tag does not undo the resize.
                        changed++;
                        // Replace only the size line of the tag text.
                        try
                        {
                            // Only the first line of the tag text is replaced; the elevation line
                            // after the first newline is kept. "4\"\nCL+ x" becomes "Ø 5\"\nCL+
                            // x". Tag text with a single line is replaced whole.
                            Parameter lbl = e.GetFF("FF_TagText");
                            if (lbl != null && !lbl.IsReadOnly)
                            {
                                string o2 = lbl.AsString() ?? "";
                                string fin2 = (o2.Contains("\n")) ? (newSize + "\n" + o2.Substring(o2.IndexOf('\n') + 1)) : newSize;
                                lbl.Set(fin2);
                            }
                        }
                        catch { }
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch (Exception ex)
                    {
                        // Any other exception becomes a skip note with its message. A
                        // RegenerationFailedException is re-thrown by the clause above, which
                        // leaves the using block without Commit, and disposing the transaction
                        // then rolls back every resize in it.
                        Skip("Sleeve " + id.Value + " was not resized: " + ex.Message);
                    }
                }
                // One summary note is added, singular or plural by count, for all selected
                // elements that are not sleeves.
                if (nonSleeves > 0)
                    notes?.Add(nonSleeves + (nonSleeves == 1 ? " selected element is not a sleeve." : " selected elements are not sleeves."));
                FinishSleeveTypes();
                t.Commit();
            }
            return (changed, skipped);
        }

        /// <summary>
        /// Rebuilds FF_TagText from the parent MEP size and returns true when the text is written.
        /// It returns false for footing sleeves and for sleeves whose parent cannot be found; gang
        /// boxes go to RefreshGangBoxTagText.
        /// </summary>
        private bool RefreshOneSleeveTagText(Element sleeve)
        {
            if (IsFootingSleeve(sleeve)) return false;
            string comments = sleeve?.get_Parameter(
                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";

            // Gang boxes refresh their tag through their own path.
            if (ParseSleeveGangMemberUids(comments).Count > 0)
                return RefreshGangBoxTagText(sleeve, comments);

            // A missing parent uid, or a parent MEP that has been deleted, leaves the tag
            // unchanged and returns false.
            string parentUid = ParseSleeveParentUid(comments);
            if (string.IsNullOrEmpty(parentUid)) return false;
            Element mep = _doc.GetElement(parentUid);
            if (mep == null) return false;

            bool isFloorPlace = FloorMarked(comments);
            bool isDamperSleeve = UsesDamperSizing(mep, isFloorPlace);

            // Insulation is read only for non-damper sleeves. The clearance is
            // DamperExtraClearance for dampers, ClearanceInches when insulated and
            // UninsulatedClearanceInches otherwise, with the inch settings converted to feet.
            double tagIns = 0.0;
            if (!isDamperSleeve) TryGetInsulationThickness(mep, out tagIns);
            double tagClearanceFt = isDamperSleeve ? DamperExtraClearance
                : (tagIns > 0 ? _settings.ClearanceInches / 12.0
                              : _settings.UninsulatedClearanceInches / 12.0);

            // Floor-aware MEP size reads.
            double dMep = GetDiameter(mep);
            double wMep = GetRectWidth(mep, isFloorPlace);
            double hMep = GetRectHeight(mep, isFloorPlace);
            // The tag is round only for non-damper sleeves whose MEP has no rectangular height;
            // damper sleeves always show width x height.
            bool roundTag = !isDamperSleeve && hMep <= 0;
            double tagAdjFt = _settings.TagSizeAdjustInches;
            // Each side is MEP size plus twice (insulation + clearance), converted to inches, plus
            // TagSizeAdjustInches, and clamped at 0. Example: 6 in pipe, 1 in insulation, 0.5 in
            // clearance, no adjustment: (0.5 + 2 x 0.125) x 12 = 9 in.
            double diaAdj = System.Math.Max(0.0, (dMep + 2.0 * (tagIns + tagClearanceFt)) * 12.0 + tagAdjFt);
            double wAdj = System.Math.Max(0.0, (wMep + 2.0 * (tagIns + tagClearanceFt)) * 12.0 + tagAdjFt);
            double hAdj = System.Math.Max(0.0, (hMep + 2.0 * (tagIns + tagClearanceFt)) * 12.0 + tagAdjFt);

            // Duct sleeves stamp fractions; insulated duct floor sleeves use the
            // trade sleeve dimensions.
            bool fracTag2 = ClassifyMepTrade(mep) == MepTrade.MechDuct;
            // The trailing inch mark is trimmed because the callers append it themselves. Duct
            // trades ask FormatTagSizeIn for fractional sizes.
            Func<double, string> fmt2 = (inches) =>
                FormatTagSizeIn(inches, fracTag2).TrimEnd('"');
            // For insulated rectangular duct placed in a floor, the trade sleeve dimensions
            // replace the computed sides wherever TradeSleeveDimIn returns a value, still with the
            // size adjustment added.
            if (isFloorPlace && fracTag2 && !isDamperSleeve && hMep > 0 && tagIns > 1e-6)
            {
                var fw2 = TradeSleeveDimIn(MepTrade.MechDuct, wMep * 12.0, tagIns * 12.0, true);
                var fh2 = TradeSleeveDimIn(MepTrade.MechDuct, hMep * 12.0, tagIns * 12.0, true);
                if (fw2.HasValue) wAdj = System.Math.Max(0.0, fw2.Value + tagAdjFt);
                if (fh2.HasValue) hAdj = System.Math.Max(0.0, fh2.Value + tagAdjFt);
            }
            string newSize;
            if (roundTag)
                newSize = "Ø " + fmt2(diaAdj) + "\"";   // round pipe
            else
                newSize = fmt2(wAdj) + "\" x " + fmt2(hAdj) + "\"";

            // A user-sized sleeve keeps showing its own size line.
            string userTagSize = UserSizedTagSizeLine(sleeve, roundTag);
            // When UserSizedTagSizeLine returns a line, it replaces the computed size.
            if (userTagSize != null) newSize = userTagSize;

            // CL+/B+ readout: round sleeves read FF_CenterlineElev, all others
            // FF_BottomElev.
            double clTagElev = FFParamCompat.GetFF(sleeve, "FF_CenterlineElev")?.AsDouble() ?? 0.0;
            double bTagElev = FFParamCompat.GetFF(sleeve, "FF_BottomElev")?.AsDouble() ?? 0.0;
            // A missing elevation parameter reads as 0. Round tags use the centreline elevation
            // with "CL+ ", and all others use the bottom elevation with "B+ ".
            double refTagElev = roundTag ? clTagElev : bTagElev;
            string refPrefix = roundTag ? "CL+ " : "B+ ";
            string refStr;
            try
            {
                // The elevation is formatted in the document's length units; if that throws, the
                // fallback below is used.
                refStr = Autodesk.Revit.DB.UnitFormatUtils.Format(_doc.GetUnits(),
                    Autodesk.Revit.DB.SpecTypeId.Length, refTagElev, false);
            }
            catch
            {
                // The fallback rounds to whole inches and splits them into feet and inches. 10.5
                // ft gives 126 in and "10'-6\"". -1.25 ft gives -15 in, feet -1 and inches 3, so
                // "-1'-3\"".
                int refTotalIn = (int)System.Math.Round(refTagElev * 12.0);
                int refFeet = refTotalIn / 12;
                int refInches = System.Math.Abs(refTotalIn % 12);
                refStr = $"{refFeet}'-{refInches}\"";
            }
            // The tag is two lines, size first and the reference elevation second;
            // BulkResizeSleeves relies on this layout when it keeps everything after the first
            // newline.
            SetTextParam(sleeve, "FF_TagText", newSize + "\n" + refPrefix + refStr);
            return true;
        }

        // ------------------------------------------------------------------ //
        //  Public: Refresh Sleeve Firestop Match (re-pull Hilti assembly on
        //  all placed sleeves, no drag required).
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Re-run firestop matching on every placed sleeve.
        /// Returns (sleeves updated, sleeves with no match).
        /// </summary>
        public (int updated, int noMatch) RefreshAllSleeveFirestop()
        {
            // The two counts are independent: a sleeve whose firestop fields are cleared counts as
            // updated but not as a no-match.
            int updated = 0, noMatch = 0;
            var all = new FilteredElementCollector(_doc)
                .WherePasses(SleeveClassFilter())
                .Where(e => e.IsSleeve())
                .ToList();
            // Both host lists are built once, before the loop, for the sleeves that carry no host.
            var walls = CollectAllWalls();
            // Both host lists are passed to every sleeve so that the bounding-box search below
            // does not collect them again for each one.
            var floors = CollectAllFloors(true);

            // The refresh uses the same single-transaction bracket as the tag passes, and a sleeve
            // that throws adds to neither count.
            using (var t = new Transaction(_doc, "FentaRel — Refresh Sleeve Firestop"))
            {
                t.Start();
                PrepareSleeveTypes();
                foreach (Element e in all)
                {
                    try
                    {
                        var r = RefreshOneSleeveFirestop(e, walls, floors);
                        if (r.ok) updated++;
                        if (r.noMatch) noMatch++;
                    }
                    catch { }
                }
                FinishSleeveTypes();
                t.Commit();
            }
            return (updated, noMatch);
        }

        /// <summary>
        /// Re-matches firestop data for one sleeve from its stored sleeve sizes and its parent MEP.
        /// ok is false when the sleeve is skipped, and noMatch is true only when the matcher finds
        /// nothing.
        /// </summary>
        private (bool ok, bool noMatch) RefreshOneSleeveFirestop(Element sleeve, List<WallEntry> walls, List<FloorEntry> floors)
        {
            // Footing sleeves, gang boxes and sleeves with no resolvable parent return (false,
            // false) and count in neither total.
            if (IsFootingSleeve(sleeve)) return (false, false);
            string comments = sleeve?.get_Parameter(
                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            // Gang boxes are not handled by this pass.
            if (ParseSleeveGangMemberUids(comments).Count > 0)
                return (false, false);
            string parentUid = ParseSleeveParentUid(comments);
            if (string.IsNullOrEmpty(parentUid)) return (false, false);
            Element mep = _doc.GetElement(parentUid);
            if (mep == null) return (false, false);

            // Resolve the host wall or floor: the one a family instance is hosted on, else (placed
            // sleeves carry no host) the floor or wall whose box holds the sleeve point, the
            // nearest box centre first, as StampMissingWallMaterials finds it.
            Element host = null;
            // A family instance's Host is used when it is a Wall or Floor; any other host, or a
            // failed read, falls through to the bounding-box search.
            try { host = (sleeve as FamilyInstance)?.Host; }
            catch { }
            XYZ at = ElementHelper.GetSleevePoint(sleeve);
            // Floor-marked sleeves search floors with tolerances 0.5 and 1.5, and others search
            // walls with 0.5 and 0.5. Among boxes that contain the point, the nearest box centre
            // wins. With none, host stays null.
            if (!(host is Wall) && !(host is Floor))
                host = FloorMarked(comments)
                    ? floors.Where(f => BBoxContainsPoint(f.WorldBBox, at, 0.5, 1.5))
                        .OrderBy(f => ((f.WorldBBox.Min + f.WorldBBox.Max) * 0.5).DistanceTo(at))
                        .Select(f => (Element)f.Floor).FirstOrDefault()
                    : walls.Where(w => BBoxContainsPoint(w.WorldBBox, at, 0.5, 0.5))
                        .OrderBy(w => ((w.WorldBBox.Min + w.WorldBBox.Max) * 0.5).DistanceTo(at))
                        .Select(w => (Element)w.Wall).FirstOrDefault();

            string ratingCode = DetectHostRatingCode(host);

            // Damper sleeves are matched even when the host has no rating.
            bool isDamperSleeveFF = IsFireSmokeDamper(mep);
            // When stamping is off, or the host is unrated and the MEP is not a fire/smoke damper,
            // product, assembly and notes are cleared and the sleeve still counts as updated.
            if (!(_settings?.StampFirestop ?? true) || (string.IsNullOrEmpty(ratingCode) && !isDamperSleeveFF))
            {
                SetTextParam(sleeve, "FF_HiltiProduct", "");
                SetTextParam(sleeve, "FF_HiltiAssembly", "");
                SetTextParam(sleeve, "FF_FirestopNotes", "");
                return (true, false);
            }

            // Without a host, "unknown" is passed as the material, and FF_WallMaterial is left
            // unchanged below.
            string hostMat = DetectHostMaterial(host);
            string penetrantMat = DetectPenetrantMaterial(mep);
            int hours = DetectHostRatingHours(host, ratingCode);

            // Insulation is read only for non-damper sleeves, so dampers are always matched as
            // uninsulated.
            bool hasIns = false;
            double insThk = 0.0;
            if (!isDamperSleeveFF)
                TryGetInsulationThickness(mep, out insThk);
            hasIns = insThk > 0.0;

            // The sizes come from the sleeve's own parameters rather than being recomputed, and a
            // missing parameter reads as 0. The sleeve is round when its diameter is positive and
            // its width is not, whatever its height.
            double sId = FFParamCompat.GetFF(sleeve, "FF_SleeveDiameter")?.AsDouble() ?? 0.0;
            double sW = FFParamCompat.GetFF(sleeve, "FF_SleeveWidth")?.AsDouble() ?? 0.0;
            double sH = FFParamCompat.GetFF(sleeve, "FF_SleeveHeight")?.AsDouble() ?? 0.0;
            bool isRound = (sId > 0) && sW <= 0;

            double mepDia = GetDiameter(mep);
            // Floor placement comes from the comments tag, so the penetrant is measured in the
            // same orientation as at placement.
            bool refreshFloor = FloorMarked(comments);
            double mepW = GetRectWidth(mep, refreshFloor);
            double mepH = GetRectHeight(mep, refreshFloor);

            double penetrantOdIn, hiltiAnnularIn;
            if (isRound)
            {
                penetrantOdIn = mepDia * 12.0;
                double sleeveIdIn = sId * 12.0;
                hiltiAnnularIn = FirestopMatcher.ComputeAnnularRoundIn(
                    sleeveIdIn, penetrantOdIn);
                hiltiAnnularIn = FirestopMatcher.RoundToEighthIn(hiltiAnnularIn);
            }
            else
            {
                // The larger rectangular side stands in as the OD, the same as in the placement
                // stamp. The annular space uses the sleeve width and height against both MEP
                // sides.
                penetrantOdIn = System.Math.Max(mepW, mepH) * 12.0;
                double sleeveOdIn = sW * 12.0;
                double sleeveHIn = sH * 12.0;
                hiltiAnnularIn = FirestopMatcher.ComputeAnnularRectIn(
                    sleeveOdIn, sleeveHIn, mepW * 12.0, mepH * 12.0);
                hiltiAnnularIn = FirestopMatcher.RoundToEighthIn(hiltiAnnularIn);
            }

            string firestopCatalogPath = null;
            try { firestopCatalogPath = _settings?.ProjectFirestopCatalogPath; }
            catch { }

            // The matcher is called with the same argument order as in
            // StampSleeveFirestopMarkComments, using the host material as the barrier.
            var fr = FirestopMatcher.Match(hostMat, hours, penetrantMat,
                penetrantOdIn, hiltiAnnularIn, hasIns, isDamperSleeveFF,
                firestopCatalogPath);

            // Annular space and penetrant OD are stored back in feet, like the values in the
            // placement stamp.
            SetParam(sleeve, "FF_AnnularSpace", hiltiAnnularIn / 12.0);
            SetParam(sleeve, "FF_PenetrantOD", penetrantOdIn / 12.0);
            // FF_WallMaterial is written only when a host was found; product, assembly and notes
            // are always overwritten.
            if (host != null)
                SetTextParam(sleeve, "FF_WallMaterial", MaterialDisplayLabel(hostMat));
            SetTextParam(sleeve, "FF_HiltiProduct", fr.ProductCode ?? "");
            SetTextParam(sleeve, "FF_HiltiAssembly", fr.AssemblyNumber ?? "");
            SetTextParam(sleeve, "FF_FirestopNotes", fr.Notes ?? "");

            // noMatch reflects the catalog lookup result.
            return (true, fr.IsNoMatch);
        }
    }
}
