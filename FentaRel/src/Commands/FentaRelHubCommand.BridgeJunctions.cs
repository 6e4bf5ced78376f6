/*
 * Pairs conduit ends from two sets by nearest distance and joins two conduit ends that meet at a
 * shared point, optionally placing an elbow fitting whose Angle is then set and checked. The join
 * runs as FindFreeConnector, then ComputeConnectorBendAngleRad, then ConnectTo, then a
 * straight-run test, then NewElbowFitting, TrySetFittingAngle and FittingAngleMatches, deleting
 * the elbow if the check fails. Because it creates, connects and deletes elements, the join must
 * run inside an open Revit transaction. The electrical quick actions report results as JObjects
 * with an "ok" flag and an "error" text instead of throwing: they clear spine marks, zoom to one
 * element, list levels and select several elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Models;
using FentaRel.UI;
using Color = Autodesk.Revit.DB.Color;
using ElementId = Autodesk.Revit.DB.ElementId;
using View = Autodesk.Revit.DB.View;
using WinForms = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        #region Electrical elevation conduit builder (1.2.218)

        /// <summary>
        /// Greedy nearest-neighbour pairing. Iterates closest-first across all (A,B)
        /// pairs and consumes one entry from each list per rung, so the paired lists
        /// stay parallel. Entries without a point are skipped.
        /// </summary>
        private static void PairEndsByNearestConnector(
            List<(Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn)> endsA,
            List<(Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn)> endsB,
            out List<(Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn)> pairedA,
            out List<(Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn)> pairedB)
        {
            // Both outputs are created before any early return, so callers always get empty lists
            // rather than null.
            pairedA = new List<(Autodesk.Revit.DB.Electrical.Conduit, XYZ, Autodesk.Revit.DB.Connector)>();
            pairedB = new List<(Autodesk.Revit.DB.Electrical.Conduit, XYZ, Autodesk.Revit.DB.Connector)>();
            if (endsA == null || endsB == null || endsA.Count == 0 || endsB.Count == 0) return;

            // Work from copies — caller's lists must not mutate.
            var listA = new List<(Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn)>(endsA);
            var listB = new List<(Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn)>(endsB);

            // The loop stops when either list runs out, so leftovers in the longer list are
            // dropped; with three A ends and two B ends, two pairs come out and one A end stays
            // unpaired.
            while (listA.Count > 0 && listB.Count > 0)
            {
                int bestA = -1, bestB = -1;
                double bestDist = double.MaxValue;
                for (int i = 0; i < listA.Count; i++)
                {
                    var ea = listA[i];
                    // Entries with no point never take part; if every remaining entry lacks one,
                    // bestA stays -1 and the loop stops below.
                    if (ea.Pt == null) continue;
                    for (int j = 0; j < listB.Count; j++)
                    {
                        var eb = listB[j];
                        if (eb.Pt == null) continue;
                        double d = ea.Pt.DistanceTo(eb.Pt);
                        // The strict comparison keeps the first pair found on ties: with a1 at
                        // (0,0,0), a2 at (10,0,0), b1 at (9,0,0) and b2 at (1,0,0), a1–b2 and
                        // a2–b1 are both 1 ft apart, so a1–b2 is taken first and a2–b1 on the next
                        // rung.
                        if (d < bestDist) { bestDist = d; bestA = i; bestB = j; }
                    }
                }
                if (bestA < 0 || bestB < 0) break;   // no usable candidate pair left
                pairedA.Add(listA[bestA]);
                pairedB.Add(listB[bestB]);
                // Removing both chosen entries ensures each end appears in at most one pair and
                // keeps index k of pairedA matched with index k of pairedB.
                listA.RemoveAt(bestA);
                listB.RemoveAt(bestB);
            }
        }

        /// <summary>
        /// Picks the End connector of <paramref name="c"/> closest to <paramref name="towardOther"/>,
        /// preferring an unconnected one over a connected one.
        /// </summary>
        private static (Autodesk.Revit.DB.Electrical.Conduit C, XYZ Pt, Autodesk.Revit.DB.Connector Conn) FreeEndOfConduit(
            Autodesk.Revit.DB.Electrical.Conduit c, XYZ towardOther)
        {
            try
            {
                // A null point in the returned tuple makes PairEndsByNearestConnector skip this
                // end.
                if (c?.ConnectorManager == null) return (c, null, null);
                Autodesk.Revit.DB.Connector bestFree = null, best = null;
                double bestFreeD = double.MaxValue, bestD = double.MaxValue;
                foreach (Autodesk.Revit.DB.Connector cn in c.ConnectorManager.Connectors)
                {
                    // Only End connectors are candidates; connectors of other types are ignored.
                    if (cn == null || cn.ConnectorType != ConnectorType.End) continue;
                    double d = cn.Origin.DistanceTo(towardOther);
                    // One pass tracks two minima: the nearest unconnected End connector and the
                    // nearest End connector overall.
                    if (!cn.IsConnected && d < bestFreeD) { bestFreeD = d; bestFree = cn; }
                    if (d < bestD) { bestD = d; best = cn; }
                }
                // When every End connector is already connected, the nearest connected one is
                // used; with no End connectors at all, both point and connector come back null.
                var chosen = bestFree ?? best;
                return (c, chosen?.Origin, chosen);
            }
            catch
            {
                return (c, null, null);
            }
        }

        /// <summary>
        /// Joins the two conduit endpoints that share <paramref name="sharedPt"/>. Strategy:
        ///   1. Find the free connectors at the shared node.
        ///   2. Measure the bend angle between their axes.
        ///   3. ConnectTo the two connectors.
        ///   4. If their BasisZ are antiparallel the run is straight and no fitting is placed.
        ///   5. Otherwise place NewElbowFitting, set its Angle to the measured bend and
        ///      delete it again if the angle doesn't match.
        /// Returns false and a non-null <paramref name="error"/> if anything goes wrong.
        /// </summary>
        private static bool TryPlaceJunctionElbow(Document doc,
            Autodesk.Revit.DB.Electrical.Conduit existing,
            Autodesk.Revit.DB.Electrical.Conduit bridge,
            XYZ sharedPt, out string error)
        {
            error = null;
            try
            {
                // FindFreeConnector returns the nearest connector within 0.05 ft whether or not it
                // is connected, so the next check is what rejects ends already in use.
                var connE = FindFreeConnector(existing, sharedPt);
                var connB = FindFreeConnector(bridge, sharedPt);
                if (connE == null || connB == null) { error = "couldn't find free connectors at shared point"; return false; }
                if (connE.IsConnected || connB.IsConnected) { error = "connector already in use"; return false; }

                // The bend is measured from the connector axes before connecting; two axes at
                // right angles give π/2.
                double angRad = ComputeConnectorBendAngleRad(connE, connB);

                // The filter lets RegenerationFailedException pass, so it propagates out of this
                // method, since the outer catch excludes it too.
                try { connE.ConnectTo(connB); } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { error = "ConnectTo: " + ex.Message; return false; }

                // Straight-line case: antiparallel connector axes need no elbow.
                bool straight = false;
                try
                {
                    var zE = connE.CoordinateSystem.BasisZ;
                    var zB = connB.CoordinateSystem.BasisZ;
                    if (zE != null && zB != null)
                        straight = zE.DotProduct(zB) < -0.98;
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }

                if (straight)
                {
                    return true;
                }

                try
                {
                    var fitting = doc.Create.NewElbowFitting(connE, connB);
                    // Regenerating here lets the new elbow's parameters reflect its placement
                    // before its Angle is changed.
                    doc.Regenerate();
                    // A null fitting, or a bend no larger than AngleSlopRad, is accepted as placed
                    // and reported as success.
                    if (fitting != null && angRad > AngleSlopRad)
                    {
                        string angleError;
                        // The setter's result is not checked here; its message is used only when
                        // the check below fails, so the regenerated fitting's actual angle decides
                        // the outcome.
                        TrySetFittingAngle(fitting, angRad, out angleError);
                        doc.Regenerate();
                        if (!FittingAngleMatches(fitting, angRad, out double actualAngleRad))
                        {
                            try { doc.Delete(fitting.Id); } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
                            double targetDeg = angRad * 180.0 / Math.PI;
                            // A non-positive reading is shown as 0°.
                            double actualDeg = actualAngleRad > 0 ? actualAngleRad * 180.0 / Math.PI : 0.0;
                            error = string.IsNullOrEmpty(angleError)
                                ? $"elbow angle stayed at {actualDeg:F1}° instead of {targetDeg:F1}°"
                                : $"{angleError} (target {targetDeg:F1}°, actual {actualDeg:F1}°)";
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { error = "NewElbowFitting: " + ex.Message; return false; }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Computes a bend angle from the two connectors' BasisZ vectors: the angle
        /// between the first axis and the reversed second axis.
        /// </summary>
        private static double ComputeConnectorBendAngleRad(
            Autodesk.Revit.DB.Connector a,
            Autodesk.Revit.DB.Connector b)
        {
            try
            {
                var ba = a?.CoordinateSystem?.BasisZ;
                var bb = b?.CoordinateSystem?.BasisZ;
                if (ba == null || bb == null || ba.IsZeroLength() || bb.IsZeroLength()) return 0.0;
                ba = ba.Normalize();
                bb = bb.Normalize();
                // Negating the dot product measures the angle between the first axis and the
                // reversed second one: a=(1,0,0), b=(-1,0,0) gives dot 1 and angle 0 (a straight
                // run), while a=(1,0,0), b=(0,1,0) gives dot 0 and π/2.
                double dot = -ba.DotProduct(bb);
                // Clamping keeps rounding just past ±1 from making Math.Acos return NaN.
                if (dot > 1.0) dot = 1.0;
                if (dot < -1.0) dot = -1.0;
                return Math.Acos(dot);
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Sets the fitting's "Angle" parameter (in radians). Candidates are collected
        /// from the FF lookup and from the element's parameters; the first writable
        /// double-valued one that accepts the value wins.
        /// </summary>
        private static bool TrySetFittingAngle(Autodesk.Revit.DB.FamilyInstance fitting, double targetAngleRad, out string error)
        {
            error = null;
            if (fitting == null)
            {
                error = "elbow fitting was null";
                return false;
            }
            // The FF lookup result is added first, so it is tried before any parameter found by
            // name.
            var seen = new List<Autodesk.Revit.DB.Parameter>();
            try
            {
                var p = FFParamCompat.GetFF(fitting, "Angle");
                if (p != null) seen.Add(p);
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            try
            {
                foreach (Autodesk.Revit.DB.Parameter p in ((Element)fitting).Parameters)
                {
                    if (p?.Definition?.Name != null && string.Equals(p.Definition.Name, "Angle", StringComparison.OrdinalIgnoreCase))
                        seen.Add(p);
                }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }

            foreach (var p in seen.Where(p => p != null).Distinct())
            {
                try
                {
                    // Parameters that are not stored as doubles are skipped without recording an
                    // error.
                    if (p.StorageType != StorageType.Double) continue;
                    // A read-only match records why it failed but does not stop the search; a
                    // later candidate may still succeed.
                    if (p.IsReadOnly)
                    {
                        error = "elbow Angle parameter is read-only";
                        continue;
                    }
                    // When Set returns false, the loop moves on and the previous error text is
                    // kept.
                    if (p.Set(targetAngleRad))
                        return true;
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    error = "set elbow Angle: " + ex.Message;
                }
            }
            // error holds the last failure seen; the generic message is used only when nothing was
            // recorded, for example when no candidate was found.
            if (string.IsNullOrEmpty(error)) error = "elbow has no writable Angle parameter";
            return false;
        }

        /// <summary>
        /// Reads the elbow's actual angle and compares it with the target within AngleSlopRad,
        /// inclusive. A double FF "Angle" parameter decides alone; only without one does it measure
        /// the first two End connectors, and it returns false with an actual angle of 0 when
        /// neither source is available.
        /// </summary>
        private static bool FittingAngleMatches(Autodesk.Revit.DB.FamilyInstance fitting, double targetAngleRad, out double actualAngleRad)
        {
            actualAngleRad = 0.0;
            if (fitting == null) return false;
            try
            {
                var p = FFParamCompat.GetFF(fitting, "Angle");
                if (p != null && p.StorageType == StorageType.Double)
                {
                    actualAngleRad = p.AsDouble();
                    return Math.Abs(actualAngleRad - targetAngleRad) <= AngleSlopRad;
                }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            try
            {
                var connectors = new List<Autodesk.Revit.DB.Connector>();
                var cm = fitting.MEPModel?.ConnectorManager;
                if (cm != null)
                {
                    foreach (Autodesk.Revit.DB.Connector cn in cm.Connectors)
                        if (cn != null && cn.ConnectorType == ConnectorType.End) connectors.Add(cn);
                }
                if (connectors.Count >= 2)
                {
                    // The same axis formula produced the target angle, so both values are measured
                    // the same way.
                    actualAngleRad = ComputeConnectorBendAngleRad(connectors[0], connectors[1]);
                    return Math.Abs(actualAngleRad - targetAngleRad) <= AngleSlopRad;
                }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            return false;
        }

        /// <summary>
        /// Safe FF_PairID read. Returns 0 if missing, not an integer or not positive.
        /// </summary>
        private static int ReadPairId(Autodesk.Revit.DB.Electrical.Conduit c)
        {
            // Zero serves as "no pair id", both for a null conduit and for any exception swallowed
            // below.
            if (c == null) return 0;
            try
            {
                var p = FFParamCompat.GetFF(c, "FF_PairID");
                if (p != null && p.StorageType == StorageType.Integer)
                {
                    int v = p.AsInteger();
                    // Zero and negative stored values are treated the same as a missing parameter.
                    if (v > 0) return v;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns the connector on <paramref name="c"/> closest to <paramref name="atPoint"/>,
        /// or null if none lies within 0.05 ft of it.
        /// </summary>
        private static Autodesk.Revit.DB.Connector FindFreeConnector(Autodesk.Revit.DB.Electrical.Conduit c, XYZ atPoint)
        {
            try
            {
                if (c?.ConnectorManager == null) return null;
                Autodesk.Revit.DB.Connector best = null;
                double bestD = double.MaxValue;
                // Every connector is considered, whatever its type or connection state.
                foreach (Autodesk.Revit.DB.Connector cn in c.ConnectorManager.Connectors)
                {
                    if (cn == null) continue;
                    double d = cn.Origin.DistanceTo(atPoint);
                    if (d < bestD) { bestD = d; best = cn; }
                }
                // The distance test is strict, so a connector exactly 0.05 ft away is rejected.
                return bestD < 0.05 ? best : null;   // 1.5 cm slop for "at the elevation node"
            }
            catch { return null; }
        }

        #endregion

        #region Electrical Quick Actions

        /// <summary>
        /// Deletes curve elements and text notes whose Mark carries the spine sentinel and returns
        /// how many were deleted; without p, or with a negative strokeIndex, the spine marks of all
        /// strokes are cleared.
        /// </summary>
        private static JObject ElectricalClearSpineVis(Document doc, JObject p = null)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            int deleted = 0;
            // A strokeIndex in p names that stroke's spine marks (FF_ELEC_SPINE_VIS_<i>).
            int strokeIdx = (int?)p?["strokeIndex"] ?? -1;
            string exactSentinel = strokeIdx >= 0 ? ("FF_ELEC_SPINE_VIS_" + strokeIdx) : null;
            // A spine mark carries its sentinel in Mark: that stroke's one, or any stroke's.
            bool SelTagMatch(Element e)
            {
                string mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                // An exact compare keeps strokeIndex 1 from also matching FF_ELEC_SPINE_VIS_10 or
                // _11, which the prefix test used when no index is given would match.
                return mark != null && (exactSentinel != null ? mark == exactSentinel : mark.StartsWith("FF_ELEC_SPINE_VIS", StringComparison.Ordinal));
            }
            using (var t = new Transaction(doc, "FentaRel — Clear Spine Vis"))
            {
                t.Start();
                try
                {
                    var ids = new List<ElementId>();
                    // CurveElement covers both model and detail lines, so marks of either kind are
                    // found.
                    ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Where(e => SelTagMatch(e)).Select(e => e.Id));
                    ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Where(e => SelTagMatch(e)).Select(e => e.Id));
                    if (ids.Count > 0)
                        deleted = doc.Delete(ids)?.Count ?? 0;
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back on failure leaves no partial deletion, and the exception text
                    // goes back in the result.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }
            return new JObject { ["ok"] = true, ["deleted"] = deleted };
        }

        private static JObject ElectricalZoom(UIDocument uidoc, JObject p)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active UI document." };
            // A missing or zero id is rejected; unlike ElectricalSelectElements, negative ids are
            // not filtered, and the element's existence is not checked before selecting.
            long idL = (long?)p?["id"] ?? 0L;
            if (idL == 0L) return new JObject { ["ok"] = false, ["error"] = "Provide id." };
            try
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { new ElementId(idL) });
                uidoc.ShowElements(new ElementId(idL));
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        private static JObject ElectricalLevels(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var arr = new JArray();
            try
            {
                // Levels are listed in ascending ProjectElevation order, and elevationFt is the
                // raw elevation value in feet.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation);
                foreach (var l in levels)
                    arr.Add(new JObject { ["id"] = (long)l.Id.IntegerValueCompat(), ["name"] = l.Name ?? "", ["elevationFt"] = l.ProjectElevation });
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
            return new JObject { ["ok"] = true, ["levels"] = arr };
        }

        /// <summary>
        /// Selects and shows the given element ids, dropping any id whose element
        /// no longer exists in the document.
        /// </summary>
        private static JObject ElectricalSelectElements(UIDocument uidoc, JObject p)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active UI document." };
            Document doc = uidoc.Document;
            var ids = new List<ElementId>();
            try
            {
                // A missing "ids" entry, or one that is not an array, is treated as an empty list,
                // which leads to the "Nothing to select" result.
                var arr = p?["ids"] as JArray ?? new JArray();
                foreach (var t in arr)
                {
                    // Non-positive ids are skipped, and ids whose element no longer resolves in
                    // the document are dropped silently.
                    long v = (long?)t ?? 0L;
                    if (v <= 0) continue;
                    var id = new ElementId(v);
                    if (doc?.GetElement(id) != null) ids.Add(id);
                }
            }
            catch { }
            if (ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Nothing to select — elements were deleted or undone." };
            try
            {
                uidoc.Selection.SetElementIds(ids);
                // A failed ShowElements is ignored, so the selection still counts as success.
                try { uidoc.ShowElements(ids); } catch { }
                return new JObject { ["ok"] = true, ["selected"] = ids.Count };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        #endregion
    }
}
