/*
 * Builds one combined box sleeve over a cluster of nearby pens and keeps its values, tag text and
 * comment metadata in step. PenSpan projects each pen onto a direction, AxisGap measures the gap
 * between two projected intervals, and the gap and crossing tests build on the two.
 * BuildOneGangBox sizes a DirectShape box from the union of member spans in the first pen's basis
 * and stamps it; only then does it delete the absorbed sleeves with their layout points, removing
 * the box again if that deletion fails. The comment string written to the box is what
 * ParseSleeveParentUid, ParseSleeveGangMemberUids and CollectStaleSleeveInstances read back later.
 * The remaining helpers resolve an MEP element's system name and a damper body's width and height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using FentaRel.Helpers;
using FentaRel.Models;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        // The span a pen covers along direction d: from its sleeve frame when it has one, otherwise from
        // the corners of its bounding box.
        private static void PenSpan(GangPen p, XYZ d, out double lo, out double hi)
        {
            SleeveFrame f = p.Frame;
            // The frame path is used only when center, axis and a positive geometric length are
            // all present; any of them missing drops to the bounding-box path below.
            if (f?.Center != null && f.Axis != null && f.GeomLengthFt > 0)
            {
                PenBasis(f.Axis, out XYZ along, out XYZ across1, out XYZ across2);
                // cosAxis is the cosine between d and the pen axis; the sign is dropped so a
                // reversed axis gives the same span.
                double cosAxis = Math.Abs(d.DotProduct(along));
                // reach is half the projected length of the solid along d: the axis half-length
                // scaled by cosAxis, plus the cross-section's half-extent. For a round solid that
                // is the radius times the sine of the angle; for a rectangle it sums the two side
                // contributions. For example, d along the axis with length 4 gives reach 2; d
                // across a round solid of diameter 1 gives 0.5.
                double reach = cosAxis * f.GeomLengthFt / 2.0
                               + (f.SolidD > 0 ? f.SolidD / 2.0 * Math.Sqrt(Math.Max(0.0, 1.0 - cosAxis * cosAxis))
                                               : Math.Abs(d.DotProduct(across1)) * f.SolidW / 2.0
                                               + Math.Abs(d.DotProduct(across2)) * f.SolidH / 2.0);
                // halo is the center's coordinate along d, so the span is symmetric about it.
                double halo = f.Center.DotProduct(d);
                lo = halo - reach;
                hi = halo + reach;
                return;
            }
            // Fallback: the min and max of the eight corner projections give the exact interval of
            // the box along d.
            lo = double.MaxValue;
            hi = double.MinValue;
            foreach (XYZ c in BoxCorners(p.BoxMin, p.BoxMax))
            {
                double y = c.DotProduct(d);
                if (y < lo) lo = y;
                if (y > hi) hi = y;
            }
        }

        // Distance between two pens, combining the gaps of their spans along the first pen's axis and
        // the two directions across it.
        private static double PenGapFt(GangPen a, GangPen b)
        {
            // Local helper projecting both pens onto the same direction, so the three gaps below
            // are measured consistently in the first pen's basis.
            double Gap(XYZ d)
            {
                PenSpan(a, d, out double aLo, out double aHi);
                PenSpan(b, d, out double bLo, out double bHi);
                return AxisGap(aLo, aHi, bLo, bHi);
            }
            PenBasis(a.Axis, out XYZ along, out XYZ across1, out XYZ across2);
            double g1 = Gap(across1), g2 = Gap(across2), gT = Gap(along);   // gT = along the axis
            // Gaps combine like a Euclidean distance: gaps of 3 and 4 across with 0 along give 5.
            // Pens that overlap in all three directions return 0.
            return Math.Sqrt(g1 * g1 + g2 * g2 + gT * gT);
        }

        // True when the pen runs parallel to the box's axis (within five degrees) and their spans along
        // that axis overlap by at least half of the shorter one.
        private static bool AtBoxCrossing(GangPen pen, GangPen box)
        {
            PenBasis(box.Axis, out XYZ along, out XYZ _, out XYZ _);
            // A pen without an axis is treated as vertical. Comparing the absolute cosine lets
            // pens pointing in opposite directions still count as parallel.
            if (Math.Abs((pen.Axis ?? XYZ.BasisZ).Normalize().DotProduct(along)) < Math.Cos(0.08726646259971647)) return false;
            PenSpan(pen, along, out double pLo, out double pHi);
            PenSpan(box, along, out double bLo, out double bHi);
            // Overlap is compared with half of the shorter span. Example: pen 0..2 and box 1..5
            // overlap by 1, half of the shorter span (2) is 1, so the test passes.
            return Math.Min(pHi, bHi) - Math.Max(pLo, bLo) >= 0.5 * Math.Min(pHi - pLo, bHi - bLo);
        }

        // How far the pen lies off the box, measured across both directions perpendicular to the box's
        // axis, in feet. Zero when the two overlap in both directions.
        private static double AcrossGapFt(GangPen pen, GangPen box)
        {
            PenBasis(box.Axis, out XYZ _, out XYZ across1, out XYZ across2);
            PenSpan(pen, across1, out double p1Lo, out double p1Hi);
            PenSpan(box, across1, out double b1Lo, out double b1Hi);
            PenSpan(pen, across2, out double p2Lo, out double p2Hi);
            PenSpan(box, across2, out double b2Lo, out double b2Hi);
            // Only the two across directions are combined; distance along the box axis is ignored
            // here, unlike PenGapFt.
            double g1 = AxisGap(p1Lo, p1Hi, b1Lo, b1Hi), g2 = AxisGap(p2Lo, p2Hi, b2Lo, b2Hi);
            return Math.Sqrt(g1 * g1 + g2 * g2);
        }

        // Gap between two intervals on one axis; zero when they overlap.
        private static double AxisGap(double aMin, double aMax, double bMin, double bMax)
        {
            // Example: a = 0..2, b = 3..5 gives 1; touching or overlapping intervals give 0.
            if (bMin > aMax) return bMin - aMax;
            if (aMin > bMax) return aMin - bMax;
            return 0.0;
        }

        // Builds one box sleeve around a vetted cluster, stamps its values and swaps it in for the
        // members' own sleeves.
        private bool BuildOneGangBox(List<GangPen> cluster, List<ElementId> placed)
        {
            // Collects the members' own sleeve ids for deletion later. A pen with no sleeve, or
            // whose sleeve no longer resolves, is skipped, but a single locked sleeve aborts the
            // whole cluster before anything is created.
            List<ElementId> members = new List<ElementId>();
            foreach (GangPen p in cluster)
            {
                Element mine = null;
                try { mine = p.SleeveId == null ? null : _doc.GetElement(p.SleeveId); } catch { }
                if (mine == null) continue;
                // A member is only absorbed when it can be edited and deleted.
                string blocked = CanEditSleeve(mine);
                if (blocked == null)
                {
                    bool canDelete = false;
                    try { canDelete = DocumentValidation.CanDeleteElement(_doc, mine.Id); } catch { }
                    if (!canDelete)
                        blocked = "Sleeve " + mine.Id.Value + " cannot be deleted.";
                }
                if (blocked != null) { DiagLog("Gang: " + blocked + " It keeps its own opening, so no box is made over it."); return false; }
                members.Add(mine.Id);
            }

            // a3 is the first pen's axis and a1, a2 the two directions across it; the box is
            // oriented in this basis for every member, whatever each member's own axis is.
            PenBasis(cluster[0].Axis, out XYZ a3, out XYZ a1, out XYZ a2);
            // Min and max trackers start at the opposite extremes so the first pen's span always
            // replaces them.
            double n1 = double.MaxValue, x1 = double.MinValue,
                   n2 = double.MaxValue, x2 = double.MinValue,
                   n3 = double.MaxValue, x3 = double.MinValue;
            foreach (GangPen p in cluster)
            {
                PenSpan(p, a1, out double lo, out double hi);
                if (lo < n1) n1 = lo;
                if (hi > x1) x1 = hi;
                PenSpan(p, a2, out lo, out hi);
                if (lo < n2) n2 = lo;
                if (hi > x2) x2 = hi;
                PenSpan(p, a3, out lo, out hi);
                if (lo < n3) n3 = lo;
                if (hi > x3) x3 = hi;
            }
            double w1 = x1 - n1, w2 = x2 - n2, w3 = x3 - n3;
            // A box narrower than 0.02 ft across is refused. A near-zero length is instead
            // replaced by the first pen's length, or 0.5 ft when that is also too short.
            if (w1 < 0.02 || w2 < 0.02) return false;
            if (w3 < 0.02) w3 = cluster[0].LenFt > 0.02 ? cluster[0].LenFt : 0.5;

            // Centered on the middle of the combined extents.
            XYZ center = a1 * ((n1 + x1) / 2.0) + a2 * ((n2 + x2) / 2.0) + a3 * ((n3 + x3) / 2.0);

            // Pipe UIDs are de-duplicated case-insensitively while keeping first-seen order, so
            // the first entry stays the same for the source lookup below.
            var pipeIds = new List<string>();
            foreach (GangPen p in cluster)
            {
                // A pen that already is a gang box brings all of its members; a plain pen brings its own pipe.
                List<string> heads = p.Members ?? new List<string> { p.MepUid };
                foreach (string u in heads)
                    if (!string.IsNullOrEmpty(u) && !pipeIds.Contains(u, StringComparer.OrdinalIgnoreCase)) pipeIds.Add(u);
            }
            // With no pipe UID the box could not be linked to any MEP element in its comments, so
            // nothing is built.
            if (pipeIds.Count == 0) return false;

            // The source is the first pipe UID that still resolves in the document. If none
            // resolve, source stays null while sourceUid keeps the first UID.
            Element source = null;
            string sourceUid = pipeIds[0];
            foreach (string u in pipeIds)
            {
                Element e = null;
                try { e = _doc.GetElement(u); } catch { }
                if (e != null) { source = e; sourceUid = u; break; }
            }

            DirectShape box = CreateSleeveDirectShape(source);
            if (box == null) return false;
            // When the solid cannot be set, the fresh DirectShape is deleted so no empty shape is
            // left behind.
            if (!SetSleeveDsGeometry(box, center, a3, false, 0, w1, w2, w3))
            {
                DiagLog("Gang: no box solid could be made, so the sleeves stay as they are.");
                try { _doc.Delete(box.Id); } catch { }
                return false;
            }
            // Stored sizes are what RefreshGangBoxTagText reads later to rebuild the tag.
            SetParam(box, "FF_SleeveWidth", w1);
            SetParam(box, "FF_SleeveHeight", w2);
            SetParam(box, "FF_SleeveLength", w3);

            // A mostly vertical axis (|Z| above 0.9) makes this a floor box; anything else is
            // treated as a wall box.
            string kind = Math.Abs(a3.Z) > 0.9 ? "floor" : "wall";
            string gm = string.Join(",", pipeIds);
            try
            {
                // The comments layout (sleeve tag, source UID, "|Kind:", gang-members tag,
                // comma-joined UIDs) is what the parse methods below depend on, so
                // ParseSleeveParentUid returns sourceUid for this box. A failure to write it is
                // ignored.
                Parameter cp = box.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (cp != null && !cp.IsReadOnly && cp.StorageType == StorageType.String)
                    cp.Set(SleeveCommentsTag + sourceUid + "|Kind:" + kind + GangMembersTag + gm);
            }
            catch { }
            UpsertAxisSegment(box, a3);
            // Only floor boxes receive the clamped slab proud-up value.
            if (kind == "floor") StampProudUp(box, ClampedSlabProudUpFt());

            // Stamping happens before the members are deleted because StampGangBoxValues reads the
            // members' sleeve parameters.
            StampGangBoxValues(box, cluster, kind == "floor", center, w1, w2, source);

            // The sixth argument is 0 for floors; for walls it is the box length less one inch,
            // never below zero. For example, a length of 0.5 ft gives about 0.4167.
            TypePlacedSleeve(box, source, center, a3, w3, kind == "floor" ? 0 : Math.Max(0, w3 - 1.0 / 12.0), kind == "floor", pipeIds);

            // Remove the absorbed sleeves with their layout points; if that fails, the new box goes again.
            if (!RemoveAllWithPoints(members, UidsOf(members), "Gang: the sleeves box " + box.Id.Value + " covers"))
            {
                try { _doc.Delete(box.Id); } catch { }
                return false;
            }
            // The absorbed sleeves leave the placed list and the box takes their place.
            foreach (GangPen p in cluster) if (p.SleeveId != null) placed.Remove(p.SleeveId);
            placed.Add(box.Id);
            return true;
        }

        /// <summary>
        /// Deletes a single sleeve with its layout points. It returns false, deleting nothing, when
        /// the id is null or the element has no UniqueId.
        /// </summary>
        private bool RemoveWithPoints(ElementId id)
        {
            string head = null;
            try { head = id == null ? null : _doc.GetElement(id)?.UniqueId; } catch { }
            if (string.IsNullOrEmpty(head)) return false;
            return RemoveAllWithPoints(new List<ElementId> { id }, new List<string> { head }, "Sleeve " + id.Value);
        }

        // Deletes the sleeves and their layout points in one sub-transaction, so either both go or
        // neither does. A regeneration failure is rethrown; any other failure rolls back, is logged and
        // leaves everything in place.
        private bool RemoveAllWithPoints(List<ElementId> ids, List<string> uids, string what)
        {
            // An empty request succeeds without opening a sub-transaction.
            if (ids == null || ids.Count == 0) return true;
            using (SubTransaction dead = new SubTransaction(_doc))
            {
                try
                {
                    dead.Start();
                    _doc.Delete(ids);
                    // The deletion is verified element by element; a survivor throws into the
                    // general catch, which rolls back the sub-transaction.
                    foreach (ElementId id in ids)
                        if (_doc.GetElement(id) != null) throw new InvalidOperationException("element " + id.Value + " is still in the model");
                    // Layout points are removed inside the same sub-transaction, so a failure
                    // there also restores the deleted sleeves.
                    DeleteLayoutPointsFor(_doc, uids, strict: true);
                    dead.Commit();
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    if (dead.HasStarted() && !dead.HasEnded()) dead.RollBack();
                    throw;   // a genuine failure, NOT a skipped sleeve: the command must stop and roll everything back
                }
                catch (Exception ex)
                {
                    if (dead.HasStarted() && !dead.HasEnded()) dead.RollBack();
                    DiagLog(what + " could not be removed (" + ex.Message + "), so it stays with its layout points.");
                    return false;
                }
            }
        }

        // Writes a gang box's wall, rating and firestop values, its elevations and its tag text.
        private void StampGangBoxValues(DirectShape box, List<GangPen> cluster, bool floor, XYZ center, double wFt, double hFt, Element primaryMep)
        {
            // Member sleeves are read by id; any that cannot be read are skipped, so the values
            // below come only from sleeves still present.
            var members = new List<Element>();
            foreach (GangPen p in cluster)
            {
                try { Element me = p.SleeveId == null ? null : _doc.GetElement(p.SleeveId); if (me != null) members.Add(me); } catch { }
            }
            // Wall material and rating come from the first member that has a value.
            string Shared(string name) => members.Select(e => GetTextParam(e, name)).FirstOrDefault(p => p.Length > 0) ?? "";
            SetTextParam(box, "FF_WallMaterial", Shared("FF_WallMaterial"));
            SetTextParam(box, "FF_WallRating", Shared("FF_WallRating"));

            // System ratings are the union over all members, without duplicates.
            var systems = new List<string>();
            // Ratings are split on ';' and rejoined with "; ". For example, "2 HR; 1 HR" and "1
            // hr" give "2 HR; 1 HR", because duplicates are compared without case.
            foreach (Element me in members)
                foreach (string s in GetTextParam(me, "FF_SystemRating").Split(';'))
                {
                    string sys = s.Trim();
                    if (sys.Length > 0 && !systems.Contains(sys, StringComparer.OrdinalIgnoreCase)) systems.Add(sys);
                }
            SetTextParam(box, "FF_SystemRating", string.Join("; ", systems));
            // When any member carries firestop data, the box gets the shared-opening note.
            if (members.Any(e => GetTextParam(e, "FF_HiltiProduct").Length > 0 ||
                                 GetTextParam(e, "FF_HiltiAssembly").Length > 0 ||
                                 GetTextParam(e, "FF_FirestopNotes").Length > 0))
                SetTextParam(box, "FF_FirestopNotes", GangFirestopNote);

            // Floor boxes get only the size line; centerline and bottom elevations are written for
            // wall boxes alone.
            if (floor) { SetTextParam(box, "FF_TagText", GangSizeLine(wFt, hFt)); return; }
            // Wall elevations are measured from the best level for the box center.
            double baseElev = 0.0;
            // When no level resolves, or the lookup throws, elevations stay relative to zero.
            try { Level lv = ResolveBestLevel(primaryMep, center.Z, false); if (lv != null) baseElev = lv.Elevation; } catch { }
            // Example: center Z 12.5 ft, level at 10 ft and height 1 ft give centerline 2.5 and
            // bottom 2.0.
            double cl = center.Z - baseElev, bot = cl - hFt / 2.0;
            SetParam(box, "FF_CenterlineElev", cl);
            SetParam(box, "FF_BottomElev", bot);
            SetTextParam(box, "FF_TagText", GangWallTagText(wFt, hFt, bot, null));
        }

        private string GangSizeLine(double wFt, double hFt)
        {
            // Width x height in inches, each nudged by the tag size adjustment.
            double adj = _settings?.TagSizeAdjustInches ?? 0;
            // Sizes are converted from feet to inches and the adjustment is added, clamped at
            // zero. Any trailing inch mark from the formatter is trimmed and added back once,
            // giving for example 18" x 12" for 1.5 ft by 1 ft with no adjustment.
            string fmt(double inches) => FormatTagSizeIn(Math.Max(0, inches + adj), false).TrimEnd('"');
            return fmt(wFt * 12.0) + "\" x " + fmt(hFt * 12.0) + "\"";
        }

        private string GangWallTagText(double wFt, double hFt, double bottomFt, string sizeLine)
        {
            // Wall tags carry two lines: the size line, then "B+ " with the formatted bottom
            // elevation.
            return (sizeLine ?? GangSizeLine(wFt, hFt)) + "\nB+ " + FormatElevation(bottomFt);
        }

        // Rebuild a gang box's FF_TagText and elevations from its stored width and height.
        private bool RefreshGangBoxTagText(Element box, string comments)
        {
            // Missing or non-positive stored sizes return false without touching the tag.
            double wFt = FFParamCompat.GetFF(box, "FF_SleeveWidth")?.AsDouble() ?? 0;
            double hFt = FFParamCompat.GetFF(box, "FF_SleeveHeight")?.AsDouble() ?? 0;
            if (wFt <= 0 || hFt <= 0) return false;

            // A size line the user edited into the tag text takes precedence.
            string userSize = UserSizedTagSizeLine(box, false);
            // Floor boxes are detected from the comments, not from geometry, and only get their
            // size line.
            if (FloorMarked(comments))
            {
                SetTextParam(box, "FF_TagText", userSize ?? GangSizeLine(wFt, hFt));
                return true;
            }
            // Unlike StampGangBoxValues, elevations here come from the current bounding box, so
            // they follow the box if it was moved.
            BoundingBoxXYZ bbox = null;
            try { bbox = box.get_BoundingBox(null); } catch { }
            if (bbox == null) return false;
            Element host = null;
            // The host is the parent UID from the comments; if it is empty or unresolved, the
            // level is resolved with a null host.
            try { string pu = ParseSleeveParentUid(comments); if (!string.IsNullOrEmpty(pu)) host = _doc.GetElement(pu); } catch { }
            double centerZ = (bbox.Min.Z + bbox.Max.Z) / 2.0;
            double baseElev = 0.0;
            try { Level lv = ResolveBestLevel(host, centerZ, false); if (lv != null) baseElev = lv.Elevation; } catch { }
            // The bottom is the bounding-box minimum above the level rather than the center minus
            // half the stored height.
            double bottomFt = bbox.Min.Z - baseElev;
            SetParam(box, "FF_CenterlineElev", centerZ - baseElev);
            SetParam(box, "FF_BottomElev", bottomFt);
            SetTextParam(box, "FF_TagText", GangWallTagText(wFt, hFt, bottomFt, userSize));
            return true;
        }

        /// <summary>
        /// Yields the eight corners of an axis-aligned box; PenSpan uses them when a pen has no
        /// usable frame.
        /// </summary>
        private static IEnumerable<XYZ> BoxCorners(XYZ mn, XYZ mx)
        {
            yield return new XYZ(mn.X, mn.Y, mn.Z); yield return new XYZ(mx.X, mn.Y, mn.Z);
            yield return new XYZ(mn.X, mx.Y, mn.Z); yield return new XYZ(mx.X, mx.Y, mn.Z);
            yield return new XYZ(mn.X, mn.Y, mx.Z); yield return new XYZ(mx.X, mn.Y, mx.Z);
            yield return new XYZ(mn.X, mx.Y, mx.Z); yield return new XYZ(mx.X, mx.Y, mx.Z);
        }

        private string GetHostSystemName(Element mep)
        {
            // A null element gives an empty name, the same result as any failed lookup.
            if (mep == null) return "";

            try
            {
                // 1. Built-in system parameter (-1140334)
                Parameter p = mep.get_Parameter((BuiltInParameter)(-1140334));
                // The two numeric built-in parameters are used only when stored as element ids and
                // only when they resolve to an element with a non-empty name; otherwise the next
                // source is tried.
                if (p != null && p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        Element e = _doc.GetElement(id);
                        if (e != null && !string.IsNullOrEmpty(e.Name)) return e.Name;
                    }
                }
                // 2. Built-in system parameter (-1140333)
                p = mep.get_Parameter((BuiltInParameter)(-1140333));
                if (p != null && p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        Element e = _doc.GetElement(id);
                        if (e != null && !string.IsNullOrEmpty(e.Name)) return e.Name;
                    }
                }

                // 3. For Fabrication parts, check the service name, then the connectors' MEP system
                FabricationPart fp = mep as FabricationPart;
                if (fp != null)
                {
                    try
                    {
                        Parameter fabSvc = FFParamCompat.GetFF(mep, "Fabrication Service Name");
                        if (fabSvc != null && fabSvc.StorageType == StorageType.String)
                        {
                            string name = fabSvc.AsString();
                            if (!string.IsNullOrEmpty(name)) return name;
                        }
                    }
                    catch { }

                    try
                    {
                        ConnectorManager cm = fp.ConnectorManager;
                        if (cm != null)
                        {
                            // For each connected system, the system type's name is preferred over
                            // the system's own name; the first connector with any name wins.
                            foreach (Connector conn in cm.Connectors)
                            {
                                MEPSystem sys = conn?.MEPSystem;
                                if (sys != null)
                                {
                                    ElementId typeId = sys.GetTypeId();
                                    if (typeId != null && typeId != ElementId.InvalidElementId)
                                    {
                                        Element typeElem = _doc.GetElement(typeId);
                                        if (typeElem != null && !string.IsNullOrEmpty(typeElem.Name)) return typeElem.Name;
                                    }
                                    if (!string.IsNullOrEmpty(sys.Name)) return sys.Name;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // 4. For Mechanical Equipment (Dampers) / Family Instances
                FamilyInstance fi = mep as FamilyInstance;
                // Family instances such as dampers are checked through their MEP model's
                // connectors, with the same type-name-first rule.
                if (fi != null)
                {
                    // Device-level MEP system check
                    if (fi.MEPModel?.ConnectorManager != null)
                    {
                        foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                        {
                            MEPSystem sys = conn?.MEPSystem;
                            if (sys != null)
                            {
                                ElementId typeId = sys.GetTypeId();
                                if (typeId != null && typeId != ElementId.InvalidElementId)
                                {
                                    Element typeElem = _doc.GetElement(typeId);
                                    if (typeElem != null && !string.IsNullOrEmpty(typeElem.Name)) return typeElem.Name;
                                }
                                if (!string.IsNullOrEmpty(sys.Name)) return sys.Name;
                            }
                        }
                    }
                }
            }
            catch { }

            // Reached when every source is empty or an exception stopped the search.
            return "";
        }

        /// <summary>Extract the host MEP element UID from a sleeve's comments.</summary>
        public static string ParseSleeveParentUid(string comments)
        {
            // Returns an empty string, never null, when the comments are empty or do not start
            // with the sleeve tag, compared without case.
            if (string.IsNullOrEmpty(comments)) return "";
            if (!comments.StartsWith(SleeveCommentsTag, StringComparison.OrdinalIgnoreCase)) return "";
            string rest = comments.Substring(SleeveCommentsTag.Length);
            int pipe = rest.IndexOf('|');
            // The UID runs from after the tag to the first '|'. For example, tag + "abc|Kind:wall"
            // gives "abc"; with no '|' the whole remainder is used, trimmed.
            return (pipe >= 0 ? rest.Substring(0, pipe) : rest).Trim();
        }

        /// <summary>
        /// A gang box's "GM:" segment - one UID per grouped pipe.
        /// </summary>
        public static List<string> ParseSleeveGangMemberUids(string comments)
        {
            var uids = new List<string>();
            if (string.IsNullOrEmpty(comments)) return uids;
            // The gang-members tag is searched anywhere in the comments, not only at the start.
            int i = comments.IndexOf(GangMembersTag, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return uids;
            int s = i + GangMembersTag.Length;
            int end = comments.IndexOf('|', s);
            // Member UIDs run from after the tag up to the next '|' or the end and are split on
            // commas, with blanks dropped. For example, tag + "u1, ,u2" gives u1 and u2.
            foreach (string t in (end >= 0 ? comments.Substring(s, end - s) : comments.Substring(s)).Split(','))
            {
                string u = t.Trim();
                if (!string.IsNullOrEmpty(u)) uids.Add(u);
            }
            return uids;
        }

        /// <summary>
        /// Sleeve instances (footing sleeves excepted) whose parent MEP element, or any gang member, is one
        /// of the given element ids.
        /// </summary>
        public static List<ElementId> CollectStaleSleeveInstances(Document doc, IEnumerable<long> parentIntIds)
        {
            var result = new List<ElementId>();
            // Null input gives an empty list rather than an exception.
            if (doc == null || parentIntIds == null) return result;
            try
            {
                var parentUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Element ids are converted to UniqueIds because sleeve comments store UIDs; ids
                // that no longer resolve are dropped.
                foreach (long pid in parentIntIds)
                {
                    Element e = doc.GetElement(new ElementId(pid));
                    if (e != null && !string.IsNullOrEmpty(e.UniqueId)) parentUids.Add(e.UniqueId);
                }
                if (parentUids.Count == 0) return result;

                // Every sleeve-class element in the document is scanned; footing sleeves and
                // elements that fail the sleeve check are passed over.
                foreach (Element el in new FilteredElementCollector(doc).WherePasses(SleeveClassFilter()).ToElements())
                {
                    if (!ElementHelper.IsSleeve(el) || IsFootingSleeve(el)) continue;
                    try
                    {
                        Parameter cp = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (cp == null || cp.StorageType != StorageType.String) continue;
                        string comments = cp.AsString() ?? "";
                        string hit = ParseSleeveParentUid(comments);
                        // The parent-UID match is tried first; the gang-member list is parsed only
                        // when that fails.
                        bool match = !string.IsNullOrEmpty(hit) && parentUids.Contains(hit);
                        // Otherwise a gang box matches when any of its members is in scope.
                        if ((!match) && comments.IndexOf(GangMembersTag, StringComparison.OrdinalIgnoreCase) >= 0)
                            foreach (string g in ParseSleeveGangMemberUids(comments))
                                if (parentUids.Contains(g)) { match = true; break; }
                        if (match) result.Add(el.Id);
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// True when another MEP part passes through the sleeve's opening, and also when the sleeve cannot
        /// be measured.
        /// </summary>
        internal static bool OtherPartPassesThroughSleeve(Document doc, Element sleeve, ISet<string> skip, out string why)
        {
            // A missing document or sleeve is reported as passing through, the cautious answer,
            // with a reason set.
            if (doc == null || sleeve == null) { why = "it could not be measured"; return true; }
            // A throwaway SleeveService is built on the document so the instance check can run
            // from static callers.
            return new SleeveService(doc).OtherPartPassesThrough(sleeve, skip, out why, null);
        }

        private static bool IsFireSmokeDamper(Element mep) => !string.IsNullOrEmpty(DetectDamperType(mep));

        // Fire/smoke dampers use damper sizing. For a floor sleeve on a sized duct longer than six feet it
        // applies only while the duct carries no insulation.
        private static bool UsesDamperSizing(Element mep, bool floorSleeve)
        {
            // Anything that is not detected as a damper type never uses damper sizing.
            if (!IsFireSmokeDamper(mep)) return false;
            // The extra rule applies only to a floor sleeve on a Duct whose location curve is just
            // over six feet and whose built-in parameter reads positive; then damper sizing holds
            // only when the duct has no insulation elements.
            if (floorSleeve && mep is Duct d && d.Location is LocationCurve lc && lc.Curve.Length > 6.000000001 &&
                (d.get_Parameter((BuiltInParameter)(-1114101))?.AsDouble() ?? 0) > 0)
                return InsulationLiningBase.GetInsulationIds(d.Document, d.Id).Count == 0;
            return true;
        }

        private static (double Width, double Height) GetDamperBodyDims(Element mep, bool floorSleeve = false)
        {
            // An upright body is considered only for floor sleeves; wall sleeves never take the
            // upright branches.
            bool uprightBody = floorSleeve && UprightDamperBody(mep);
            if (mep is FabricationPart fab)
            {
                var fb = TryGetFabDamperBodyDims(fab);
                // Fabrication dims, when available, win outright, reoriented first for an upright
                // body.
                if (fb != null) return uprightBody ? OrientFabDamperBody(fab, fb.Item1, fb.Item2) : (fb.Item1, fb.Item2);
            }
            try
            {
                BoundingBoxXYZ bb = mep?.get_BoundingBox(null);
                // Without a bounding box the size is unknown and (0, 0) is returned; any later
                // exception gives the same.
                if (bb == null) return (0, 0);

                XYZ size = bb.Max - bb.Min;
                double axisX = Math.Abs(size.X);
                double axisY = Math.Abs(size.Y);
                double axisZ = Math.Abs(size.Z);
                // The measured damper frame is tried for family-instance damper bodies, except on
                // floor sleeves whose body is not upright.
                if (mep is FamilyInstance && IsDamperBody(mep) && (uprightBody || !floorSleeve))
                {
                    if (TryMeasureDamperFrame(mep, uprightBody, (bb.Min + bb.Max) * 0.5,
                        out double framePlanA, out double framePlanB, out double _, out double _, out double _))
                        return (framePlanA, framePlanB);
                }
                if (uprightBody)
                {
                    var wx = ProjectGeometryExtents(mep, XYZ.BasisX);
                    var wy = ProjectGeometryExtents(mep, XYZ.BasisY);
                    // Projected geometry extents are used when they are wider than 1e-4 ft;
                    // otherwise the bounding-box side along that world axis stands in.
                    double wxSpan = wx != null && wx.Item2 - wx.Item1 > 1e-4 ? wx.Item2 - wx.Item1 : axisX;
                    double wySpan = wy != null && wy.Item2 - wy.Item1 > 1e-4 ? wy.Item2 - wy.Item1 : axisY;
                    return (wxSpan, wySpan);
                }

                // Width across the duct's horizontal axis, height from the bounding box.
                XYZ ductAxis = TryGetDuctAxisHorizontal(mep, !floorSleeve);
                double width;
                if (ductAxis != null)
                {
                    // crossDir is the duct's horizontal axis turned 90 degrees in plan, so width
                    // is measured across the duct.
                    XYZ crossDir = new XYZ(-ductAxis.Y, ductAxis.X, 0);
                    double crossSpan = 0.0;
                    if (crossDir.GetLength() > 1e-9)
                    {
                        var ext = ProjectGeometryExtents(mep, crossDir.Normalize());
                        if (ext != null) crossSpan = ext.Item2 - ext.Item1;
                    }
                    if (crossSpan > 1e-4)
                        width = crossSpan;
                    else
                        width = Math.Abs(ductAxis.X) > Math.Abs(ductAxis.Y) ? axisY : axisX;
                }
                else
                {
                    // With no duct axis the wider plan side is taken as width; height is always
                    // the bounding-box Z size.
                    width = Math.Max(axisX, axisY);
                }
                return (width, axisZ);
            }
            catch
            {
                return (0, 0);
            }
        }
    }
}
