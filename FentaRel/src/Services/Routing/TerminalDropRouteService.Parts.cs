using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        // Give a built part the supplied trunk size by every route the fitting exposes, in the
        // order that reads best: a product-list entry, then the connector, then every sized
        // dimension on the part. Success is judged by whether the size actually changed, not by
        // anyone returning true. The failures go into `note` so a break reads as a decision,
        // not a shrug.
        private bool TrySetPartSize(FabricationPart part, Connector conn, double sizeIn,
            Func<double> readBackIn, out string how, out string note)
        {
            how = ""; note = "";
            var tried = new List<string>();
            bool Landed()
            {
                // Regeneration failures are rethrown everywhere in this file rather than
                // swallowed, because they mean the document's transaction cannot continue; any
                // other read or regenerate error only makes this route count as not landed.
                try { _doc.Regenerate(); }
                catch (RegenerationFailedException) { throw; }
                catch { }
                double now = 0;
                try { now = readBackIn != null ? readBackIn() : 0; }
                catch (RegenerationFailedException) { throw; }
                catch { }
                // Success needs a positive read-back within SizeTolIn of the wanted size, so a
                // setter that returns without error but leaves the size unchanged still counts as
                // a miss.
                return now > 0 && Math.Abs(now - sizeIn) <= SizeTolIn;
            }
            if (part == null || sizeIn <= 0) { note = "no part or size"; return false; }

            double diaFt = sizeIn / 12.0;

            // the catalog route: a part built from an inch product list only accepts sizes on
            // that list. Match by size, not by position
            int entries = 0;
            try { entries = part.GetProductListEntryCount(); }
            catch (RegenerationFailedException) { throw; }
            catch { }
            if (entries > 0)
            {
                string listed;
                int pick = FindProductEntry(part, entries, sizeIn, out listed);
                if (pick >= 0)
                {
                    try
                    {
                        bool compatible = true;
                        // If the compatibility check itself throws, the entry is still tried,
                        // since compatible stays true.
                        try { compatible = part.IsProductListEntryCompatibleSize(pick); }
                        catch (RegenerationFailedException) { throw; }
                        catch { }
                        if (!compatible)
                            tried.Add($"product entry {pick} would change a connected end");
                        else
                        {
                            // Entries are matched by their parsed size, never by position, so a
                            // reordered product list still resolves to the right index.
                            part.ProductListEntry = pick;
                            if (Landed()) { how = "product entry " + pick; return true; }
                            tried.Add($"product entry {pick} set but the size did not change");
                        }
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception ex) { tried.Add($"ProductListEntry={pick} rejected: {ex.Message}"); }
                }
                else
                    tried.Add($"product list has no {sizeIn:0.##} in entry (entries: {listed})");
            }

            // the connector route, round fittings only. Shape here is read-only, so rectangular
            // connectors fall through to the part's own dimensions
            if (conn != null)
            {
                try
                {
                    if (SafeShape(conn) == ConnectorProfileType.Round)
                    {
                        // The radius is in feet: 8 in gives diaFt = 0.667 and a radius of 0.333.
                        conn.Radius = (diaFt / 2.0);
                        if (Landed()) { how = "connector radius"; return true; }
                        tried.Add("Connector.Radius set but the size did not change");
                    }
                    else
                        tried.Add($"connector is {SafeShape(conn)}, Radius not applicable");
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex) { tried.Add("Connector.Radius rejected: " + ex.Message); }
            }

            // every diameter / size dimension on the part, skipping lengths, extensions and depths
            try
            {
                var defs = part.GetDimensions();
                bool anyDia = false;
                if (defs != null)
                    foreach (FabricationDimensionDefinition d in defs)
                    {
                        string dn = (d?.Name ?? "").ToLowerInvariant();
                        if (dn.Length == 0) continue;
                        if (dn.Contains("length") || dn.Contains("extension") ||
                            dn.Contains("depth")) continue;
                        // The "dia" test already covers "diameter"; names with length, extension
                        // or depth were filtered out first, so an "insulation depth" dimension is
                        // never given a diameter.
                        if (!(dn.Contains("diameter") || dn.Contains("dia") || dn.Contains("size"))) continue;
                        anyDia = true;
                        try
                        {
                            // Dimension values are in feet, so 6 in becomes 0.5.
                            part.SetDimensionValue(d, diaFt);
                            if (Landed()) { how = "dimension '" + d.Name + "'"; return true; }
                            tried.Add("dimension '" + d.Name + "' set but the size did not change");
                        }
                        catch (RegenerationFailedException) { throw; }
                        catch (Exception ex) { tried.Add("SetDimensionValue('" + d.Name + "') rejected: " + ex.Message); }
                    }
                if (!anyDia) tried.Add("no diameter/size dimension on the part");
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { tried.Add("GetDimensions failed: " + ex.Message); }

            // This is reached only when every route missed; the joined list holds one reason per
            // route that was attempted.
            note = string.Join("; ", tried);
            return false;
        }

        /// <summary>
        /// Index of the product-list entry carrying `sizeIn` on every sized value in its
        /// name, or -1. Entry names look like "24 in x 6 in" / "22 1/2 in x 7 in": each
        /// number is read as a mixed fraction "N N/D", a fraction "N/D", or a plain number.
        /// Without an exact entry, the first one whose leading size matches is used.
        /// </summary>
        private static int FindProductEntry(FabricationPart part, int count, double sizeIn, out string listed)
        {
            var names = new List<string>();
            int loose = -1;
            for (int i = 0; i < count; i++)
            {
                string name = "";
                // An entry whose name cannot be read is treated as an empty name, which parses to
                // nothing and is skipped.
                try { name = part.GetProductListEntryName(i) ?? ""; } catch { }
                // Only the first 12 names are kept for the warning text; line 151 appends ", ..."
                // when the list was longer.
                if (names.Count < 12) names.Add(name);
                var sizes = ParseInchNumbers(name);
                if (sizes.Count == 0) continue;
                // exact first: a "12 in" wanting entry must not land on "12 in x 6 in"
                if (sizes.All(v => Math.Abs(v - sizeIn) <= SizeTolIn)) { listed = string.Join(", ", names); return i; }
                // Only the first leading-size match is kept as the fallback, so for a wanted 12 in
                // the first "12 in x ..." entry wins over any later one.
                if (loose < 0 && Math.Abs(sizes[0] - sizeIn) <= SizeTolIn) loose = i;
            }
            listed = string.Join(", ", names) + (count > names.Count ? ", ..." : "");
            return loose;
        }

        private static List<double> ParseInchNumbers(string s)
        {
            var outList = new List<double>();
            if (string.IsNullOrEmpty(s)) return outList;
            foreach (Match m in InchNumber.Matches(s))
            {
                try
                {
                    // Group 1 is set only for a mixed fraction. "22 1/2" parses as 22 + 1/2 =
                    // 22.5.
                    if (m.Groups[1].Success)
                        outList.Add(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
                                  + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
                                  / double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
                    else if (m.Groups[4].Success)
                        outList.Add(double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
                                  / double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture));
                    else
                        outList.Add(double.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture));
                }
                catch { }
            }
            return outList;
        }

        // Bring a straight to the drop length. First drag its free end to the point the drop
        // length away from the anchored end along the outlet's outward direction; if that moves
        // the anchor or misses, set its length dimension instead and re-seat its near end on
        // the outlet.
        private bool TrySetStraightLength(FabricationPart straight, Connector near, Connector far,
            Connector outlet, double lengthFt, out string how, out string note)
        {
            how = ""; note = "";
            XYZ anchor = SafeOrigin(near);
            XYZ dropDir = SafeOutward(outlet);
            if (anchor == null || dropDir == null || dropDir.IsZeroLength())
            {
                note = "no anchor or drop direction";
                return false;
            }
            // The target is measured from the anchored end along the outlet's outward axis. A 2 ft
            // drop from (0,0,10) with outward (0,0,-1) gives (0,0,8).
            XYZ target = anchor + dropDir.Normalize() * lengthFt;
            int nearId = near.Id;
            int farId = far.Id;
            string stretchNote, lengthNote;
            try
            {
                far.Origin = target;
                _doc.Regenerate();
                // Connectors are re-fetched by id after the regenerate, because the handles held
                // before it may no longer reflect the moved part.
                XYZ nearNow = SafeOrigin(ConnRefresh(straight, nearId));
                XYZ farNow = SafeOrigin(ConnRefresh(straight, farId));
                // Both ends have to be within LooseTolFt: the anchor must not have moved, and the
                // free end must have reached the target.
                if (nearNow != null && farNow != null
                    && nearNow.DistanceTo(anchor) < LooseTolFt && farNow.DistanceTo(target) < LooseTolFt)
                {
                    how = "free-end stretch";
                    return true;
                }
                stretchNote = nearNow != null && nearNow.DistanceTo(anchor) >= LooseTolFt
                    ? "stretch moved the anchored end" : "stretched end missed the target";
                // A failed stretch may have dragged the anchored end, so that end is realigned
                // onto the outlet before the length route is tried.
                Connector back = ConnRefresh(straight, nearId);
                if (back != null)
                {
                    try
                    {
                        FabricationPart.AlignPartByConnectors(_doc, back, outlet, 0);
                        _doc.Regenerate();
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch { }
                }
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { stretchNote = ex.Message; }

            // The length route runs both when the stretch missed and when it threw, so stretchNote
            // is always assigned before this point.
            if (TrySetLength(straight, lengthFt, out lengthNote))
            {
                _doc.Regenerate();
                Connector reseat = ConnRefresh(straight, nearId);
                if (reseat != null)
                {
                    try
                    {
                        // Changing the length dimension can shift the part, so the near end is
                        // seated on the outlet again. An align that fails here still reports
                        // success.
                        FabricationPart.AlignPartByConnectors(_doc, reseat, outlet, 0);
                        _doc.Regenerate();
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch { }
                }
                how = "length-dimension";
                // On success the note keeps the reason the stretch failed, so the trace shows why
                // the length-dimension route was used.
                note = stretchNote;
                return true;
            }
            note = stretchNote + "; " + lengthNote;
            return false;
        }

        // Couple two connectors as fabrication parts; failing that, a plain connect.
        private static bool TryConnect(Connector a, Connector b, out string message)
        {
            message = "";
            if (a == null || b == null) { message = "null connector"; return false; }
            string coupleNote;
            try
            {
                // Only ConnectAndCouple adds a fabrication coupling. A plain ConnectTo is the
                // fallback, and it is checked with IsConnectedTo, because a call that does not
                // throw can still leave the ends apart.
                if (FabricationPart.ConnectAndCouple(a.Owner.Document, a, b)) return true;
                coupleNote = "ConnectAndCouple returned false";
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { coupleNote = ex.Message; }
            try
            {
                a.ConnectTo(b);
                if (a.IsConnectedTo(b)) return true;
                message = coupleNote + " | ConnectTo did not join them";
                return false;
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                message = coupleNote + " | ConnectTo: " + ex.Message;
                return false;
            }
        }

        // Set the first length dimension on the part that accepts the value.
        private static bool TrySetLength(FabricationPart part, double lengthFt, out string message)
        {
            message = "";
            if (part == null) { message = "no part"; return false; }
            try
            {
                var defs = part.GetDimensions();
                bool anyLength = false;
                if (defs != null)
                    foreach (FabricationDimensionDefinition d in defs)
                    {
                        // The name match is case-insensitive. The first length dimension that
                        // accepts the value wins; a rejection only records its message and the
                        // loop moves on to the next one.
                        if (d?.Name == null || d.Name.IndexOf("length", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        anyLength = true;
                        try
                        {
                            part.SetDimensionValue(d, lengthFt);
                            return true;
                        }
                        catch (RegenerationFailedException) { throw; }
                        catch (Exception ex) { message = "SetDimensionValue('" + d.Name + "') rejected: " + ex.Message; }
                    }
                // When at least one length dimension exists but all of them reject the value,
                // message keeps the last rejection.
                if (!anyLength) message = "no Length dimension on the part";
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { message = "GetDimensions failed: " + ex.Message; }
            return false;
        }

        private void SafeDelete(FabricationPart part)
        {
            try
            {
                if (part != null) _doc.Delete(part.Id);
            }
            catch (RegenerationFailedException) { throw; }
            catch { }
        }

        private static string UpstreamName(Connector c)
        {
            try
            {
                var fp = c?.Owner as FabricationPart;
                // A connector whose owner is not a fabrication part is taken to be the diffuser
                // neck; if the lookup throws, the label falls back to "straight".
                return fp != null ? (fp.IsATap() ? "tap outlet" : "straight") : "diffuser neck";
            }
            catch { return "straight"; }
        }

        private static int SafeServiceId(FabricationPart fp)
        {
            try { return fp.ServiceId; }
            catch { return -1; }
        }

        private static string SafeName(FabricationServiceButton b)
        {
            try { return b?.Name ?? ""; }
            catch { return ""; }
        }

        private static string SafeName(FabricationService s)
        {
            try { return s?.Name ?? ""; }
            catch { return ""; }
        }

        private static XYZ SafeOrigin(Connector c)
        {
            try { return c != null ? c.Origin : null; }
            catch { return null; }
        }

        private static ConnectorProfileType SafeShape(Connector c)
        {
            try { return c == null ? ConnectorProfileType.Invalid : c.Shape; }
            catch { return ConnectorProfileType.Invalid; }
        }

        // The connector's outward direction, or straight up where it cannot be read.
        private static XYZ SafeOutward(Connector c)
        {
            try
            {
                XYZ z = c.CoordinateSystem.BasisZ;
                if (z != null && !z.IsZeroLength()) return z.Normalize();
            }
            catch { }
            // Straight up is returned whenever the axis cannot be read, so callers always get a
            // non-null unit vector.
            return XYZ.BasisZ;
        }

        // The part of `v` lying in the plane with the given normal, or null when nothing is left.
        private static XYZ ProjectToPlane(XYZ v, XYZ normal)
        {
            if (v == null || normal == null || normal.IsZeroLength()) return null;
            try
            {
                XYZ n = normal.Normalize();
                // This removes the component along the normal. Projecting v = (1,0,1) onto the
                // plane with normal Z gives (1,0,0).
                XYZ flat = v - n * v.DotProduct(n);
                // A vector parallel to the normal leaves nothing in the plane, so null is returned
                // instead of a zero vector.
                return flat.IsZeroLength() ? null : flat;
            }
            catch { return null; }
        }

        /// <summary>
        /// A point, for the trace.
        /// </summary>
        private static string Fmt(XYZ v)
        {
            if (v == null) return "(null)";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "({0:0.###}, {1:0.###}, {2:0.###})", v.X, v.Y, v.Z);
        }


        private static string Deg(double radians)
        {
            return (radians * 180.0 / Math.PI).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " deg";
        }

        private double ReadTerminalCfm(FamilyInstance terminal, Connector neck)
        {
            double cfm = 0;
            try
            {
                // The terminal's flow parameter is read first. The neck connector's flow is used
                // only when that parameter is missing or not positive.
                Parameter fp = terminal.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_PARAM);
                if (fp != null && fp.HasValue)
                    cfm = fp.AsDouble();
            }
            catch { }

            if (cfm <= 0 && neck != null)
            {
                try { cfm = neck.Flow; } catch { }
            }

            if (cfm <= 0)
                return 0;

            try
            {
                // Internal flow is in cubic feet per second, so 1 ft³/s becomes 60 CFM. The manual
                // multiply below gives the same result if the conversion call fails.
                return UnitUtils.ConvertFromInternalUnits(cfm, UnitTypeId.CubicFeetPerMinute);
            }
            catch
            {
                // internal flow is in cubic feet per second
                return cfm * 60.0;
            }
        }

        private static CfmSizingRule MatchCfmRule(List<CfmSizingRule> rules, double cfm)
        {
            if (rules == null)
                return null;
            // The first rule that matches wins, so overlapping rules resolve by their list order;
            // null entries are skipped.
            return rules.FirstOrDefault(r => r != null && r.Matches(cfm));
        }

        // Nominal size of a connector in inches: the diameter of a round end, the smaller side
        // of a rectangular or oval one, 0 for anything else.
        private static double ConnSizeInches(Connector c)
        {
            if (c == null) return 0;
            try
            {
                switch (c.Shape)
                {
                    // The radius is in feet: 0.25 ft gives 0.25 × 2 × 12 = 6 in.
                    case ConnectorProfileType.Round:        return c.Radius * 2.0 * 12.0;
                    case ConnectorProfileType.Rectangular:
                    // Rectangular and oval ends report their smaller side, so a 12 x 8 end counts
                    // as 8 in.
                    case ConnectorProfileType.Oval:         return Math.Min(c.Width, c.Height) * 12.0;
                    default:                                return 0;
                }
            }
            catch { return 0; }
        }

        // Re-find a connector by id on a (possibly regenerated) part, so calls after a Regenerate
        // or an align use the live connector rather than a stale, missing-shape handle.
        private static Connector ConnRefresh(FabricationPart part, int connId)
        {
            if (part == null) return null;
            try { return ConnectorHelper.GetEndConnectors(part).FirstOrDefault(c => c.Id == connId); }
            catch { return null; }
        }

        // Set each diameter/size dimension whose name points at one end: "1", "in", "large" or
        // "big" takes the trunk size, "2", "out" or "small" the tap size.
        // Logs into notes when set-by-name fails so the failure carries its real reason.
        private static void TrySetReducerEnds(FabricationPart part, double bigIn, double smallIn, List<string> notes)
        {
            try
            {
                var defs = part.GetDimensions();
                if (defs == null) return;
                foreach (FabricationDimensionDefinition d in defs)
                {
                    if (d?.Name == null) continue;
                    string nm = d.Name.ToLowerInvariant();
                    if (!nm.Contains("diameter") && !nm.Contains("dia") && !nm.Contains("size")) continue;
                    double val = -1;
                    // These tests are checked in order and are plain substring matches. Any name
                    // containing "in", such as "inlet" or "main", takes the trunk size before the
                    // small-end tests are reached.
                    if (nm.Contains("1") || nm.Contains("in") || nm.Contains("large") || nm.Contains("big")) val = bigIn / 12.0;
                    else if (nm.Contains("2") || nm.Contains("out") || nm.Contains("small")) val = smallIn / 12.0;
                    // A size dimension whose name suggests neither end is left untouched.
                    if (val <= 0) continue;
                    try { part.SetDimensionValue(d, val); }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception ex) { notes?.Add("SetDimensionValue('" + d.Name + "') rejected: " + ex.Message); }
                }
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { notes?.Add("GetDimensions failed: " + ex.Message); }
        }

        private bool TryPlaceReducer(FabricationService svc, Options opt,
            ElementId levelId, long tid,
            Connector rigidFar, double bigIn, double smallIn,
            RouteResult agg, out Connector outConn, Connector neck, XYZ axisDir, out bool leftOut)
        {
            outConn = null; leftOut = false;
            DropTrace tr = _trace;
            string[] wantedNames; int wantedCount; int catalog;
            FabricationServiceButton btn = ResolveOne(svc, opt.ReducerItemIndex,
                opt.ReducerButtonName, ReducerNameTokens, ReducerNegativeTokens,
                out wantedNames, out wantedCount, out catalog);
            if (btn == null)
            {
                agg?.Warnings.Add($"Terminal {tid}: {NoButtonMessage("round reducer", svc, null, wantedNames, wantedCount, catalog)}");
                return false;
            }
            string btnName = SafeName(btn);

            if (tr != null) tr.ReducerButton = btnName;
            FabricationPart red;
            string how;
            try { red = CreateSized(btn, bigIn, levelId, out how); }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            { agg?.Warnings.Add($"Terminal {tid}: reducer '{btnName}' Create failed: {ex.Message}"); return false; }
            if (red == null) return false;
            agg?.CreatedPartIds.Add(red.Id);
            if (tr != null) tr.ReducerCreate = how;

            // give the reducer's own trunk and tap ends their sizes where the fitting takes them
            var redNotes = new List<string>();
            // Failures to set the ends are only collected here; they appear in the warning at line
            // 544 when the built reducer reads the wrong sizes.
            TrySetReducerEnds(red, bigIn, smallIn, redNotes);
            _doc.Regenerate();
            ElementId redId = red.Id;

            // Deleting the reducer also drops its id from CreatedPartIds, so the result never
            // lists a part that no longer exists.
            void DropReducer()
            {
                SafeDelete(red);
                agg?.CreatedPartIds.Remove(redId);
            }

            var rc = ConnectorHelper.GetEndConnectors(red);
            if (rc.Count < 2)
            {
                DropReducer();
                return false;
            }

            // The end closest to the trunk size is chosen as big; small is the other end, falling
            // back to rc[1].
            Connector big = rc.OrderBy(c => Math.Abs(ConnSizeInches(c) - bigIn)).First();
            Connector small = rc.FirstOrDefault(c => c.Id != big.Id) ?? rc[1];
            // keep the end ids so the live connectors can be re-found after a regenerate
            int bigId = big.Id;
            int smallId = small.Id;
            double bigC = ConnSizeInches(big);
            double smallC = ConnSizeInches(small);
            // A size mismatch only warns, and placement continues with the reducer as built.
            if (Math.Abs(bigC - bigIn) > SizeTolIn || Math.Abs(smallC - smallIn) > SizeTolIn)
            {
                agg?.Warnings.Add(
                    $"Terminal {tid}: reducer '{btnName}' reads {bigC:0.##} in to {smallC:0.##} in"
                    + $" (wanted {bigIn:0.##} in to {smallIn:0.##} in)"
                    + (redNotes.Count > 0 ? ": " + string.Join("; ", redNotes) : "")
                    + ". If the ITM is product-listed, add the size to its product list in"
                    + " CADmep and reload the configuration; if it is generic, unlock its"
                    + " diameter dimension. Or set the fitting name override to an ITM that"
                    + " carries the size.");
            }

            // tap-size end clamps onto the rigid tap outlet
            try
            {
                // The end that was picked as the trunk-size end is aligned onto the tap outlet.
                if (!FabricationPart.AlignPartByConnectors(_doc, big, rigidFar, 0))
                {
                    agg?.Warnings.Add($"Terminal {tid}: reducer align returned false.");
                    DropReducer(); return false;
                }
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            { agg?.Warnings.Add($"Terminal {tid}: reducer align failed: {ex.Message}"); DropReducer(); return false; }
            _doc.Regenerate();

            // After the align, if the small end sits less than an inch short of the neck along
            // the drop axis there is no room for the flex: back the reducer out and report it
            // as left out.
            if (neck != null && axisDir != null)
            {
                XYZ smallNowO = SafeOrigin(ConnRefresh(red, smallId));
                XYZ neckO = SafeOrigin(neck);
                // The gap is measured along axisDir, so axisDir is assumed to point from the
                // reducer toward the neck. The threshold of 1/12 ft is one inch.
                if (smallNowO != null && neckO != null && (neckO - smallNowO).DotProduct(axisDir) < 1.0 / 12.0)
                {
                    // The reducer is removed and leftOut is set, so the caller can tell "no room"
                    // apart from a placement failure, which also returns false.
                    DropReducer();
                    _doc.Regenerate();
                    leftOut = true; return false;
                }
            }

            // Couple the reducer's trunk end to the outlet, then hand back its live small end.
            if (!TryConnect(ConnRefresh(red, bigId) ?? big, rigidFar, out string bigC2))
                agg?.Warnings.Add($"Terminal {tid}: reducer did not couple to the {UpstreamName(rigidFar)} ({bigC2}).");
            // The small end is re-found by id so the flex attaches to the live connector; the
            // pre-align handle is used only if that lookup fails.
            outConn = ConnRefresh(red, smallId) ?? small;
            return true;
        }

        // Creates the round flex between two connectors, sizes it, connects both its ends and
        // records its realized length in the trace.
        private bool CreateFlexRun(Options opt, ElementId levelId, long tid,
            Connector fromConn, Connector termConn, double sizeIn, RouteResult agg, out string error,
            XYZ startTangent = null, XYZ endTangent = null, Connector systemFrom = null)
        {
            error = "";
            DropTrace tr = _trace;
            XYZ a = SafeOrigin(fromConn);
            XYZ b = SafeOrigin(termConn);
            if (a == null || b == null) { error = "missing flex endpoints"; return false; }

            FlexDuctType ftype = ResolveFlexType(opt.FlexDuctTypeName);
            if (ftype == null) { error = "no FlexDuctType in document"; return false; }
            // the system: the tap's own for a tap-fed drop, the named round type otherwise
            MechanicalSystemType sysType = ResolveSystemType(opt.DuctSystemTypeName, systemFrom ?? termConn);
            if (sysType == null) { error = "no MechanicalSystemType in document"; return false; }
            if (tr != null)
                tr.Flex = $"'{ftype.Name}' / '{sysType.Name}' {sizeIn.ToString("0.##", CultureInfo.InvariantCulture)} in";

            var pts = new List<XYZ> { a, b };
            FlexDuct flex = null;
            var tried = new List<string>();
            // Prefer end tangents along the run; fall back to the two-point create, then to a
            // straight-line create, before giving up.
            bool wantStraight = startTangent != null && endTangent != null
                && !startTangent.IsZeroLength() && !endTangent.IsZeroLength();
            if (wantStraight)
            {
                try
                {
                    flex = FlexDuct.Create(_doc, sysType.Id, ftype.Id, levelId,
                        startTangent.Normalize(), endTangent.Normalize(), pts);
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex) { tried.Add("with end tangents: " + ex.Message); }
            }
            if (flex == null)
            {
                try
                {
                    flex = FlexDuct.Create(_doc, sysType.Id, ftype.Id, levelId, pts);
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    tried.Add(ex.Message);
                    try
                    {
                        XYZ dir = (b - a);
                        // When the two points coincide, both tangents point straight down.
                        dir = dir.IsZeroLength() ? XYZ.BasisZ.Negate() : dir.Normalize();
                        flex = FlexDuct.Create(_doc, sysType.Id, ftype.Id, levelId, dir, dir, pts);
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception ex2) { tried.Add(ex2.Message); error = string.Join(" | ", tried); return false; }
                }
                // The tangent create failed here, so the trace records why the fallback was used.
                if (wantStraight && flex != null && tr != null)
                    tr.Flex += " (straight: " + string.Join(" | ", tried) + ")";
            }
            if (flex == null) { error = "FlexDuct.Create returned null"; return false; }
            if (agg != null) agg.CreatedPartIds.Add(flex.Id);

            // Default flex size to the run's trunk-side size.  The flex type can default to 0" or a
            // mismatched size that breaks the connector match.
            try
            {
                Parameter dp = flex.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                // Sizing is skipped when the size is not positive or the parameter is read-only;
                // any failure is ignored apart from a regeneration failure.
                if (dp != null && !dp.IsReadOnly && sizeIn > 0) dp.Set(sizeIn / 12.0);
            }
            catch (RegenerationFailedException) { throw; }
            catch { }
            _doc.Regenerate();

            // Connect the flex's two ends to the fittings explicitly.
            var fxOut = ConnectorHelper.GetEndConnectors(flex);
            if (fxOut.Count >= 2)
            {
                // The flex end nearest the start point goes to fromConn, and the other end goes to
                // termConn.
                Connector nearFrom = ConnectorHelper.NearestConnector(fxOut, a);
                Connector nearTerm = fxOut.FirstOrDefault(c => nearFrom == null || c.Id != nearFrom.Id) ?? fxOut[1];
                if (nearFrom != null && !TryConnectPlain(nearFrom, fromConn, out string m1) && agg != null)
                    agg.Warnings.Add($"Terminal {tid}: flex did not connect to the rigid end ({m1}).");
                if (nearTerm != null && !TryConnectPlain(nearTerm, termConn, out string m2) && agg != null)
                    agg.Warnings.Add($"Terminal {tid}: flex did not connect to the "
                        + (termConn.Owner is FabricationPart ? "reducer on the terminal neck" : "terminal neck") + $" ({m2}).");
            }

            if (tr != null) tr.FlexElemId = flex.Id;
            // Record the flex's realized length for the trace.
            try { _doc.Regenerate(); }
            catch (RegenerationFailedException) { throw; }
            catch { }
            try
            {
                Parameter lp = flex.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (lp != null && lp.HasValue && tr != null) tr.FlexActualFt = lp.AsDouble();
            }
            catch (RegenerationFailedException) { throw; }
            catch { }

            return true;
        }
    }
}
