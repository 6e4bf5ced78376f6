/*
 * Builds a rigid round-duct runout from a fabrication tap outlet to a diffuser neck, and supplies
 * the connection, description and tap-search helpers around it. TryRigidRunout wraps one attempt
 * in a subtransaction, optionally turning the tap first, then calls RouteRigidOffset.
 * RouteRigidOffset refuses a neck that is already held and resolves the 45 and 90 elbow buttons by
 * measuring their built geometry in a rolled-back subtransaction. It can land a reducer, asks
 * TerminalDropRoutePolicy.PlanRigidRunout for directions, legs and elbow angles, places them in
 * order, checks the join and couples it. Created part ids and warnings go into the shared
 * RouteResult, which RollBackRigid trims back to saved marks when an attempt fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Routing
{
    // Rigid terminal runouts: round duct built straight to an offset outlet.
    //
    // The planner lays out a runout of straights and elbows from the outlet to the
    // diffuser neck (or to a reducer landed on it). RouteRigidOffset replays the plan
    // with the family buttons, then joins the last run to the neck.
    public sealed partial class TerminalDropRouteService
    {
        // One straight leg per gap and one elbow per turn, taken from the plan. Stops
        // (returning false with an error) when the neck already holds something, when
        // the service has no round elbow, when the reducer cannot be landed, when the
        // plan is not feasible, when a button fails, or when the placed run does not
        // meet and couple to the neck.
        private bool RouteRigidOffset(FabricationService svc, Options opt, ElementId levelId,
            long tid, Connector outlet, Connector termConn, double runIn, double neckIn,
            bool prefer45, XYZ mainAxis, RouteResult agg,
            out string error, out string stage)
        {
            // stage names the phase that failed; it stays "setup" except while the neck, reducer,
            // plan or build phases run.
            error = "";
            stage = "setup";
            // _trace may be null, so every trace write below is guarded.
            var trace = _trace;

            // Any physical connection from another element on the neck stops the route before
            // anything is placed; the error names that holder.
            Connector neckRefE = NeckRef(termConn);
            if (neckRefE != null)
            {
                stage = "neck";
                error = NeckTakenForFit + DescribeNeckHolder(neckRefE.Owner);
                return false;
            }
            // Shape comes from geometry: a button "named for" 45 that bends another
            // angle is not a 45.
            FabricationServiceButton btn45 = ResolveRigidElbow(svc, opt, runIn, levelId, 45, out TerminalDropRoutePolicy.ElbowShape shape45);
            // Each angle is resolved on its own, so either button may be null; its measured shape
            // still goes to the planner.
            FabricationServiceButton btn90 = ResolveRigidElbow(svc, opt, runIn, levelId, 90, out TerminalDropRoutePolicy.ElbowShape shape90);
            // The route fails here only when neither bend is available.
            if (btn45 == null && btn90 == null) { error = "no round elbow in the service"; return false; }

            // The target is kept as owner id plus connector id rather than as a Connector, so it
            // can be found again after later placements.
            ElementId targetOwner = termConn.Owner.Id;
            int targetId = termConn.Id;

            // A reducer is needed only for a known neck size that differs from the run by more
            // than 0.05 in. Example: run 8, neck 6 gives a difference of 2 and a reducer; neck
            // 8.04 gives 0.04 and none; neck 0 skips the check.
            if (neckIn > 0 && Math.Abs(runIn - neckIn) > 0.05)
            {
                stage = "reducer";
                // The reducer goes from neckIn to runIn and lands on termConn; rn is its free end
                // toward the run and must exist.
                if (!TryPlaceReducer(svc, opt, levelId, tid, termConn, neckIn, runIn, agg,
                        out Connector rn, null, null, out _) || rn == null)
                {
                    error = $"the {neckIn:0.#} to {runIn:0.#} in reducer could not be landed on the diffuser neck";
                    return false;
                }

                // Landing means the reducer's other end really coupled to the neck.
                long neckOwner = termConn.Owner.Id.IntegerValueCompat();
                int runEndId = rn.Id;
                // Among the reducer's end connectors other than rn, one must be connected and
                // reference an element with the neck owner's id; a connector whose references
                // throw counts as not joined.
                if (!(rn.Owner is FabricationPart rnPart && ConnectorHelper.GetEndConnectors(rnPart)
                        .Any(c =>
                        {
                            if (c.Id == runEndId) return false;
                            try
                            {
                                return c.IsConnected &&
                                       c.AllRefs.Cast<Connector>().Any(r => r.Owner != null &&
                                           r.Owner.Id.IntegerValueCompat() == neckOwner);
                            }
                            catch { return false; }
                        })))
                {
                    error = $"the {neckIn:0.#} to {runIn:0.#} in reducer could not be joined to the diffuser neck";
                    return false;
                }

                // From here the run aims at the reducer's free end instead of the neck.
                targetOwner = rn.Owner.Id;
                targetId = rn.Id;
                if (trace != null) trace.RigidTarget = "reducer on the neck";
                // stage returns to "setup" so a later failure is not blamed on the reducer.
                stage = "setup";
            }
            else if (trace != null) trace.RigidTarget = "the neck";

            // neckNow reads the target again from the document each time it is called; it gives
            // null when that connector id is no longer on the element.
            Func<Connector> neckNow = () => ConnectorHelper
                .GetConnectors(_doc.GetElement(targetOwner), true)
                .FirstOrDefault(c => c.Id == targetId);
            Connector neck = neckNow();
            // Position and outward direction of the outlet and of the target end; any unreadable
            // value stops the route before planning.
            XYZ O = SafeOrigin(outlet), D1 = SafeOutward(outlet);
            XYZ N = SafeOrigin(neck), nIn = SafeOutward(neck);
            if (O == null || D1 == null || N == null || nIn == null)
            { error = "outlet or neck geometry could not be read"; return false; }
            // The planner works on Vec3 values, so the Revit points and directions are converted
            // here.
            Vec3 o = V(O), dirO = V(D1), nP = V(N), nD = V(nIn);
            bool d1To45 = prefer45;

            TerminalDropRoutePolicy.ElbowShape s45 = shape45, s90 = shape90;
            // A null main axis reaches the planner as the default Vec3.
            TerminalDropRoutePolicy.RigidPlan plan = TerminalDropRoutePolicy.PlanRigidRunout(
                o, dirO, nP, nD, d1To45, s45, s90,
                mainAxis == null ? default : V(mainAxis));

            // The plan is traced before the feasibility check, so an infeasible plan still shows
            // its shape, elbows and description.
            if (trace != null)
            {
                trace.RigidPlan = DescribeRigidPlan(plan, shape45, shape90);
                trace.RigidShape = plan.Shape;
                trace.RigidElbows = string.Join(",", plan.Elbows);
            }
            if (!plan.Feasible) { stage = "plan"; error = plan.Reason; return false; }

            // Build out of the outlet the way the planner marched.
            stage = "build";
            Connector from = outlet; // refs go stale across the placements: re-find before each use
            // Legs and Dirs share an index and Elbows has one entry per turn: elbow idx-1 turns
            // the run into Dirs[idx]. Example: three directions give leg 0, elbow 0 toward
            // Dirs[1], leg 1, elbow 1 toward Dirs[2], leg 2.
            for (int idx = 0; idx < plan.Dirs.Count; idx++)
            {
                if (idx > 0)
                {
                    // An elbow entry of 45 uses the 45 button; any other value uses the 90 button.
                    FabricationServiceButton ebb = plan.Elbows[idx - 1] == 45 ? btn45 : btn90;
                    Vec3 dv = plan.Dirs[idx];
                    // from is replaced by the elbow's second end, so the next straight or elbow
                    // starts there.
                    if (!PlaceElbowToward(ebb, (double)runIn, levelId, from,
                            new XYZ(dv.X, dv.Y, dv.Z), agg, out from, out error)) return false;
                }
                // A leg of zero length places no straight.
                if (plan.Legs[idx] <= 0.0) continue;
                // Legs are in feet; from becomes the far end of the new straight.
                if (!PlaceStraightFrom(svc, opt, levelId, tid, from, plan.Legs[idx],
                        runIn, agg, out from, out error)) return false;
            }

            // Join at the neck.
            neck = neckNow();
            // from is the last placed free end, or the outlet itself when the plan placed nothing.
            XYZ topO = SafeOrigin(from), neckO = SafeOrigin(neck);
            if (topO == null || neckO == null) { error = "the end of the rigid run could not be read"; return false; }
            // A miss beyond the join tolerance, or an end facing away from the neck,
            // rejects now, with the numbers in hand.
            double joinMissFt = topO.DistanceTo(neckO);
            // Connectors that face each other have opposite outward directions, so a good join
            // gives a dot product near -1; -0.9995 allows about 1.8 degrees.
            double joinDotOutward = SafeOutward(from).DotProduct(SafeOutward(neck));
            // The miss is traced in inches; RigidJoinTolFt is in feet.
            if (trace != null) trace.RigidJoinMissIn = joinMissFt * 12.0;
            // Both the distance and the facing are checked before TryConnect, so the error can
            // give the measured miss.
            if (joinMissFt > RigidJoinTolFt || joinDotOutward > -0.9995)
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "the built run ends {0:0.##} in from the neck{1}",
                    joinMissFt * 12.0,
                    joinDotOutward > -0.9995 ? " and does not face it" : "");
                return false;
            }
            // TryConnect's reason is appended to the error when the coupling fails.
            if (!TryConnect(from, neck, out string joinWhy))
            {
                error = "the rigid run could not be joined to the neck: " + joinWhy;
                return false;
            }
            // Regenerate so the new connection is part of the model before the caller reads it.
            _doc.Regenerate();

            // Only legs that placed a straight (length above zero) and are under
            // ShortStraightWarnFt are reported, formatted in inches; a 0.25 ft leg reads "3 in".
            List<string> warns = plan.Legs
                .Where(l => l > 0.0 && l < ShortStraightWarnFt)
                .Select(l => (l * 12.0).ToString("0.##", CultureInfo.InvariantCulture) + " in")
                .ToList();
            if (warns.Count > 0)
            {
                if (trace != null) trace.RigidShort = string.Join(", ", warns);
                if (agg != null)
                {
                    // One short straight gets the singular sentence; several are joined with
                    // "and".
                    if (warns.Count == 1)
                        agg.Warnings.Add($"Terminal {tid}: the rigid runout has a {warns[0]} straight between fittings, shorter than a practical cut; review it.");
                    else
                        agg.Warnings.Add($"Terminal {tid}: the rigid runout has straights of {string.Join(" and ", warns)} between fittings, shorter than a practical cut; review them.");
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first reference on the neck that is physical, not an MEPSystem, and owned by
        /// an element other than the neck's owner. Null means no such holder, a null or unconnected
        /// neck, or a read that threw.
        /// </summary>
        private static Connector NeckRef(Connector neck)
        {
            try
            {
                if (neck == null || !neck.IsConnected) return null;
                long no = neck.Owner.Id.IntegerValueCompat();
                foreach (Connector r in neck.AllRefs)
                {
                    if (r?.Owner != null && !(r.Owner is MEPSystem)
                        && (r.ConnectorType & ConnectorType.Physical) != 0
                        && r.Owner.Id.IntegerValueCompat() != no)
                        return r;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Three results: null when the neck is null or its references cannot be read, an empty set
        /// when it is not connected, otherwise the ids of every other element physically attached.
        /// </summary>
        private static HashSet<long> PhysicalRefOwners(Connector neck)
        {
            var owners = new HashSet<long>();
            try
            {
                if (neck == null) return null; // unknowable, not proven
                if (!neck.IsConnected) return owners;
                long no = neck.Owner.Id.IntegerValueCompat();
                foreach (Connector r in neck.AllRefs)
                {
                    if (r?.Owner == null || r.Owner is MEPSystem) continue;
                    var ct = r.ConnectorType;
                    if ((ct & ConnectorType.Physical) == 0) continue;
                    long owner = r.Owner.Id.IntegerValueCompat();
                    if (owner != no) owners.Add(owner);
                }
            }
            catch { return null; } // reference read failed: unknowable
            return owners;
        }
        /// <summary>
        /// Joins a multi-line message into one line: each line is trimmed, empty lines and lines
        /// starting with "Parameter name:" are dropped. Example: "Bad size.\r\nParameter name: x"
        /// becomes "Bad size.". A null message gives an empty string.
        /// </summary>
        private static string RevitMessage(string message)
        {
            return string.Join(" ", (message ?? "").Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("Parameter name:",
                    StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Builds the warning shown when a new runout took over a neck held by heldElem. It walks
        /// from heldElem to the old runout's tap, if any, and says whether that tap sits where the
        /// new tap was cut into the main.
        /// </summary>
        private string TakeoverNotice(long tid, Element heldElem, string heldDesc,
            long terminalId, ElementId newTapId, ElementId mainId, double sizeIn)
        {
            string notice = $"Terminal {tid}: the diffuser neck was connected to "
                + $"{heldDesc}; the new runout took the connection, so ";
            FabricationPart oldTap = null;
            string tapSuffix = "";
            try
            {
                oldTap = FindRunoutTap(heldElem, terminalId);
                if (oldTap != null)
                {
                    // Both taps are located by the origin of their end connected to mainId; a null
                    // old side means the old tap is not on this main.
                    long mainInt = mainId.IntegerValueCompat();
                    XYZ oldSide = MainSideOrigin(oldTap, mainInt);
                    XYZ newSide = MainSideOrigin(_doc.GetElement(newTapId) as FabricationPart, mainInt);
                    if (oldSide != null)
                    {
                        double oldOutDia = ConnSizeInches(GetTapOutletConnector(oldTap, mainInt, oldSide));
                        // The taps count as one cut when their main-side origins are closer than
                        // the larger of the two sizes. Example: sizeIn 8 and old outlet 6 give
                        // 8/12 = 0.667 ft.
                        bool cutInPlace = newSide != null
                            && oldSide.DistanceTo(newSide) < Math.Max(sizeIn, oldOutDia) / 12.0;
                        tapSuffix = " (its tap is " + DescribeNeckHolder(oldTap)
                            + (cutInPlace ? ", cut into the main where the new tap is" : "") + ")";
                    }
                    else
                    {
                        // An old tap on another main is described with whatever element its Curve
                        // connection reaches.
                        Element oldMain = TapMain(oldTap);
                        tapSuffix = " (its tap is " + DescribeNeckHolder(oldTap)
                            + (oldMain != null ? ", on " + DescribeNeckHolder(oldMain) : "") + ")";
                    }
                }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            { tapSuffix = ""; }
            // With no tap found and a holder that is not a runout part, the notice only says the
            // holder was disconnected.
            if (oldTap == null && !IsRunoutPart(heldElem))
                return notice + heldDesc + " is no longer connected to the diffuser. Review it.";
            return notice
                + "the old runout ending there is now open at the diffuser" + tapSuffix
                + ". "
                + (oldTap != null
                    ? "Delete that old runout and its tap."
                    : "Review that old runout and delete it if it is no longer needed.")
                + " To keep it instead, undo back to this drop "
                + "(Undo also takes back any drops made after it).";
        }
        /// <summary>
        /// Flex duct always counts; a fabrication part or duct fitting counts only with at most two
        /// connectors; anything else, or a read that throws, does not.
        /// </summary>
        private static bool IsRunoutPart(Element e)
        {
            try
            {
                if (e is FlexDuct) return true;
                if (e is FabricationPart || IsDuctFitting(e))
                    return ConnectorHelper.GetConnectors(e, true).Count <= 2;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the owner of the first reference whose connector type is exactly Curve on any
        /// connected end of the tap, or null.
        /// </summary>
        private static Element TapMain(FabricationPart tap)
        {
            if (tap == null) return null;
            foreach (Connector end in ConnectorHelper.GetEndConnectors(tap))
            {
                try
                {
                    if (!end.IsConnected) continue;
                    foreach (Connector r in end.AllRefs)
                        if (r?.Owner != null && r.ConnectorType == ConnectorType.Curve)
                            return r.Owner;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Breadth-first walk from heldElem along physical connections to the first fabrication
        /// tap. The terminal id is seeded into seen so the walk never goes back through the
        /// diffuser, and at most 40 distinct elements are expanded.
        /// </summary>
        private static FabricationPart FindRunoutTap(Element start, long terminalId)
        {
            if (start == null) return null;
            var seen = new HashSet<long> { terminalId };
            var queue = new Queue<Element>();
            queue.Enqueue(start);
            int guard = 0;
            while (queue.Count > 0 && guard < 40)
            {
                Element e = queue.Dequeue();
                long eid;
                // An element whose id cannot be read is skipped.
                try { eid = e.Id.IntegerValueCompat(); } catch { continue; }
                // An element queued twice is expanded only once; guard counts only new elements.
                if (!seen.Add(eid)) continue;
                guard++;
                var conns = ConnectorHelper.GetConnectors(e, true);
                if (e is FabricationPart part)
                {
                    bool isTap = false;
                    try { isTap = part.IsATap(); } catch { }
                    // The tap test comes before the connector count, so a tap is returned even
                    // when it has more than two connectors.
                    if (isTap) return part;
                    // A non-tap fabrication part with more than two connectors is a junction; the
                    // walk does not go through it.
                    if (conns.Count > 2) continue;
                }
                else if (!(e is FlexDuct) && (!IsDuctFitting(e) || conns.Count > 2))
                {
                    continue; // main trunk or junction: never step through it
                }
                foreach (Connector c in conns)
                {
                    try
                    {
                        if (!c.IsConnected) continue;
                        foreach (Connector r in c.AllRefs)
                        {
                            if (r?.Owner != null && !(r.Owner is MEPSystem)
                                && (r.ConnectorType & ConnectorType.Physical) != 0
                                && !seen.Contains(r.Owner.Id.IntegerValueCompat()))
                                queue.Enqueue(r.Owner);
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        private static bool IsDuctFitting(Element e)
        {
            // An element counts as a duct fitting only when its category id equals
            // OST_DuctFitting; a missing category or a read that throws gives false.
            try { return e?.Category != null && e.Category.Id.IntegerValueCompat() == (int)BuiltInCategory.OST_DuctFitting; }
            catch { return false; }
        }

        /// <summary>
        /// Origin of the first connected end of the tap that references mainOwner, or null when
        /// none does or every read throws.
        /// </summary>
        private static XYZ MainSideOrigin(FabricationPart tap, long mainOwner)
        {
            if (tap == null) return null;
            foreach (Connector end in ConnectorHelper.GetEndConnectors(tap))
            {
                try
                {
                    if (!end.IsConnected) continue;
                    if (end.AllRefs.Cast<Connector>().Any(r =>
                        r.Owner != null && r.Owner.Id.IntegerValueCompat() == mainOwner))
                        return end.Origin;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Builds "category id (name)", reading each part on its own so one failure keeps the
        /// defaults for it. Example: id 123 in category "Air Terminals", family "Diffuser", type
        /// "600" gives "Air Terminals 123 (Diffuser: 600)".
        /// </summary>
        private static string DescribeNeckHolder(Element e)
        {
            if (e == null) return "another element";
            string id = "";
            string category = "element";
            string name = "";
            try { id = e.Id.IntegerValueCompat().ToString(CultureInfo.InvariantCulture); } catch { }
            try { category = e.Category?.Name ?? "element"; } catch { }
            try
            {
                name = (e.Name ?? "").Trim();
                // Family instances lead with their family name.
                if (e is FamilyInstance fi && fi.Symbol != null)
                {
                    string fam = (fi.Symbol.FamilyName ?? "").Trim();
                    if (fam.Length > 0)
                        name = name.Length > 0 ? fam + ": " + name : fam;
                }
            }
            catch { }
            // An empty name or the name "Default" is left out of the description.
            bool generic = name.Length == 0 || string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase);
            return category + (id.Length > 0 ? " " + id : "") + (generic ? "" : " (" + name + ")");
        }

        // Shapes come from geometry, not from the family name.
        private FabricationServiceButton ResolveRigidElbow(FabricationService svc, Options opt,
            double sizeIn, ElementId levelId, int deg,
            out TerminalDropRoutePolicy.ElbowShape shape)
        {
            // deg 90 uses the 90 tokens; any other value uses the 45 tokens.
            string[] nameTokens = deg == 90 ? Elbow90NameTokens : Elbow45NameTokens;
            // The first search honours the button index and name declared in the options.
            FabricationServiceButton btn = ResolveOne(svc, opt.ElbowItemIndex, opt.ElbowButtonName,
                nameTokens, ElbowNegativeTokens, out _, out _, out _);
            shape = btn == null ? default : MeasureElbow(btn, sizeIn, levelId);
            // The measured angle must be within 1 degree: 44.3 passes for 45, 43.8 does not.
            bool rightShape = shape.Valid && Math.Abs(shape.AngleDeg - deg) <= 1.0;
            // A declared button that does not measure as the wanted bend falls back to
            // the automatic search, when that finds a button of the right shape.
            bool declared = opt.ElbowItemIndex >= 0 || !string.IsNullOrWhiteSpace(opt.ElbowButtonName);
            // Without a declared button, a wrong-shaped result is still returned below with its
            // own measured shape.
            if (!rightShape && declared)
            {
                FabricationServiceButton fallback = ResolveOne(svc, -1, null,
                    nameTokens, ElbowNegativeTokens, out _, out _, out _);
                if (fallback != null)
                {
                    TerminalDropRoutePolicy.ElbowShape fbShape = MeasureElbow(fallback, sizeIn, levelId);
                    if (fbShape.Valid && Math.Abs(fbShape.AngleDeg - deg) <= 1.0)
                    {
                        shape = fbShape;
                        return fallback;
                    }
                }
            }
            return btn;
        }

        // Unit direction along the bearing, squared: horizontal when the bearing is more
        // level than steep, otherwise straight up or down. Returns null for a missing or
        // zero bearing.
        private static XYZ SquareDirection(XYZ bearing)
        {
            // Example: bearing (3,4,2) has a flat length of 5 and |Z| 2, so (0.6,0.8,0) is
            // returned; (1,0,-1) ties at 1 and goes straight down, because a tie counts as steep.
            if (bearing == null || bearing.GetLength() < 1e-9) return null;
            var flat = new XYZ(bearing.X, bearing.Y, 0);
            if (flat.GetLength() < 1e-9 || Math.Abs(bearing.Z) >= flat.GetLength())
                return bearing.Z > 0 ? XYZ.BasisZ : XYZ.BasisZ.Negate();
            return flat.Normalize();
        }

        /// <summary>
        /// Words for a squared direction: Z below -0.5 is down, above 0.5 is up, anything else
        /// level; null gives an empty string.
        /// </summary>
        private static string SquareWord(XYZ d) => d == null ? ""
            : d.Z < -0.5 ? "straight down" : d.Z > 0.5 ? "straight up" : "level toward the diffuser";

        /// <summary>
        /// Id of a tap already on main near the given station, or 0 when none is found or an input
        /// is missing.
        /// </summary>
        private long TapAlreadyAt(FabricationPart main, XYZ hostO, XYZ inward,
            double station, double sizeIn, XYZ dir, ElementId exclude)
        {
            if (main == null || hostO == null || inward == null || inward.IsZeroLength()) return 0;
            try
            {
                long mainOwner = ((Element)main).Id.IntegerValueCompat();
                // The station is measured from hostO along inward; the search box is 3 ft on each
                // side of that point in every axis.
                XYZ hostHitKey = hostO + inward * station;
                const double searchHalfFt = 3.0; // 3 ft either way around the station
                XYZ s = new XYZ(searchHalfFt, searchHalfFt, searchHalfFt);
                var box = new Outline(hostHitKey - s, hostHitKey + s);
                var coll = new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart))
                    .WherePasses(new BoundingBoxIntersectsFilter(box));
                foreach (FabricationPart c in coll.Cast<FabricationPart>().ToList())
                {
                    // The main itself and the excluded element are never reported.
                    if (((Element)c).Id == ((Element)main).Id) continue;
                    if (exclude != null && ((Element)c).Id == exclude) continue;
                    // TAPS ONLY.
                    bool isTap;
                    try { isTap = c.IsATap(); }
                    catch { continue; }
                    if (!isTap) continue;

                    // Find the one end that lives on THIS main.
                    Connector mainEnd = null;
                    foreach (Connector end in ConnectorHelper.GetEndConnectors(c))
                    {
                        try
                        {
                            if (!end.IsConnected) continue;
                            if (end.AllRefs.Cast<Connector>().Any(r =>
                                r.Owner != null && r.Owner.Id.IntegerValueCompat() == mainOwner))
                            {
                                mainEnd = end;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // A tap with no end connected to this main has no readable origin here and is
                    // skipped.
                    XYZ bo = SafeOrigin(mainEnd);
                    if (bo == null) continue;
                    var outlet = GetTapOutletConnector(c, mainOwner, hostO);
                    double bd = ConnSizeInches(outlet);
                    // An unreadable or non-positive outlet size falls back to the run size.
                    if (double.IsNaN(bd) || bd <= 0) bd = sizeIn;
                    // The station window: half of each size plus one inch.
                    double clearStation = (sizeIn / 2.0 + bd / 2.0 + 1.0) / 12.0;
                    if (Math.Abs((bo - hostO).DotProduct(inward) - station) >= clearStation)
                        continue;
                    if (dir != null)
                    {
                        // With dir given, both directions go through ProjectToPlane with inward
                        // and are compared; a dot product under 0.5, about 60 degrees apart,
                        // rejects the tap.
                        XYZ branchIn = ProjectToPlane(SafeOutward(outlet), inward);
                        XYZ nozzleOut = ProjectToPlane(dir, inward);
                        if (branchIn != null && nozzleOut != null
                            && branchIn.GetLength() > 1e-9 && nozzleOut.GetLength() > 1e-9
                            && branchIn.Normalize().DotProduct(nozzleOut.Normalize()) < 0.5)
                            continue; // a tap facing another way, not this one
                    }
                    // The first tap that passes every check is returned.
                    return c.Id.IntegerValueCompat();
                }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
            }
            return 0;
        }

        // The measured shape of an elbow button at the run size: built inside a
        // subtransaction that is always rolled back.
        private TerminalDropRoutePolicy.ElbowShape MeasureElbow(
            FabricationServiceButton btn, double sizeIn, ElementId levelId)
        {
            // The measuring part is built in a subtransaction so nothing stays in the model; the
            // finally block rolls it back on every return.
            using (var sub = new SubTransaction(_doc))
            {
                // A subtransaction that does not start gives the default shape.
                if (sub.Start() != TransactionStatus.Started) return default;
                try
                {
                    FabricationPart part = CreateSized(btn, sizeIn, levelId, out _);
                    if (part == null) return default;
                    SizeToRun(part, sizeIn);
                    var ends = ConnectorHelper.GetEndConnectors(part);
                    // A part without exactly two end connectors gives the default shape.
                    if (ends.Count != 2) return default;
                    // Heading into the first end, outward at the second.
                    XYZ heading = ends[0].CoordinateSystem.BasisZ.Negate().Normalize();
                    XYZ outCs = ends[1].CoordinateSystem.BasisZ.Normalize();
                    // The offset between the ends is split along the heading (axial) and across it
                    // (lateral).
                    XYZ off = ends[1].Origin - ends[0].Origin;
                    double axial = off.DotProduct(heading);
                    double lateral = (off - heading * axial).GetLength();
                    // Clamp keeps rounding just past ±1 from making Acos return NaN. A 90 degree
                    // bend gives outward perpendicular to heading, dot 0, angle 90.
                    double angle = Math.Acos(Clamp(heading.DotProduct(outCs), -1, 1)) * 180.0 / Math.PI;
                    return TerminalDropRoutePolicy.ElbowShape.Of(axial, lateral, angle);
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    return default;
                }
                finally
                {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                }
            }
        }

        private void SizeToRun(FabricationPart part, double sizeIn)
        {
            // Round ends not at the run size are resized to it; other shapes stay put.
            foreach (Connector c in ConnectorHelper.GetEndConnectors(part).ToList()) // refs go stale mid-loop: snapshot
            {
                // Only round ends more than SizeTolIn off the run size are resized.
                if (SafeShape(c) != ConnectorProfileType.Round) continue;
                if (Math.Abs(ConnSizeInches(c) - sizeIn) <= SizeTolIn) continue;
                // The connector id lets the size check read the end again after the resize.
                int stationId = c.Id;
                TrySetPartSize(part, c, sizeIn,
                    () => ConnSizeInches(ConnRefresh(part, stationId)),
                    out _, out _);
            }
            // One regenerate after the loop, whether or not any end was resized.
            _doc.Regenerate();
        }

        // The real button through the real pipeline: place, align, aim the far end, couple it.
        private bool PlaceElbowToward(FabricationServiceButton btn, double sizeIn, ElementId levelId,
            Connector from, XYZ wantDir, RouteResult agg, out Connector free, out string error)
        {
            free = null;
            error = "";
            string name = SafeName(btn);
            FabricationPart part;
            try
            {
                // Creation errors other than regeneration failures become an error naming the
                // button.
                part = CreateSized(btn, sizeIn, levelId, out _);
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                error = "elbow '" + name + "' could not be created: " + ex.Message;
                return false;
            }
            if (part == null) { error = "elbow '" + name + "' could not be created"; return false; }
            // The id is recorded as soon as the part exists, so a later failure still leaves it in
            // the list for RollBackRigid to trim.
            if (agg != null) agg.CreatedPartIds.Add(part.Id);
            SizeToRun(part, sizeIn);
            var ends = ConnectorHelper.GetEndConnectors(part);
            if (ends.Count != 2) { error = "elbow '" + name + "' does not have two ends"; return false; }
            // The first end joins the run; the second is the outlet aimed along wantDir.
            int e1Id = ends[0].Id;
            int d1Id = ends[1].Id;
            XYZ facing = SafeOutward(from);
            XYZ destDir = wantDir.Normalize();
            // The first seat uses swing 0.
            if (!TryAlignElbow(part, ConnRefresh(part, e1Id), from, 0.0, out string seatWhy))
            { error = "elbow '" + name + "' could not be aligned: " + seatWhy; return false; }
            // The swing that best aims the outlet at the destination: score the nominal
            // seat, then +a and -a, and keep the best.
            double aim = 0.0, curA = 0.0;
            // score is the cosine between the outlet's outward direction and the wanted direction;
            // 1 means exact.
            double score = SafeOutward(ConnRefresh(part, d1Id)).DotProduct(destDir);
            // The sign of the estimated swing is not trusted, so both +aimErr and -aimErr are
            // tried.
            double aimErr = AimAngleToDir(ConnRefresh(part, d1Id), facing, destDir);
            // Swinging is skipped when the seat already scores at least 0.9999, about 0.8 degrees,
            // or the estimate is within Eps.
            if (score < 0.9999 && Math.Abs(aimErr) > Eps)
            {
                foreach (double cand in new[] { aimErr, -aimErr })
                {
                    if (TryAlignElbow(part, ConnRefresh(part, e1Id), from, cand, out seatWhy))
                    {
                        // curA tracks where the part sits now; aim is the best swing seen so far.
                        curA = cand;
                        double s = SafeOutward(ConnRefresh(part, d1Id)).DotProduct(destDir);
                        if (s > score) { score = s; aim = cand; }
                        if (score >= 0.9999) break;
                    }
                }
                // The part is reseated at the best swing only when the last successful seat was a
                // different one.
                if (Math.Abs(curA - aim) > 1e-9 &&
                    !TryAlignElbow(part, ConnRefresh(part, e1Id), from, aim, out seatWhy))
                { error = "elbow '" + name + "' could not be turned back: " + seatWhy; return false; }
            }
            // Gate the actual seated bend: an outlet that does not face the planned
            // direction fails loudly.
            if (score < 0.9995)
            {
                // 0.9995 allows about 1.8 degrees; the best score is given in the error.
                error = string.Format(CultureInfo.InvariantCulture,
                    "elbow '{0}' could not be turned to the planned direction (best {1:0.###})",
                    name, score);
                return false;
            }
            // Join the elbow's first end to the run that ends at our outlet.
            if (!TryConnect(ConnRefresh(part, e1Id), from, out string linkWhy))
            { error = "elbow '" + name + "' did not couple: " + linkWhy; return false; }
            // Regenerate before reading the free end so its position reflects the join.
            _doc.Regenerate();
            // The second end is the free end for the next leg.
            free = ConnRefresh(part, d1Id);
            // The call fails when the second end cannot be found again after the join.
            return free != null;
        }

        // A rigid runout attempt inside its own sub-transaction, so a failed one is rolled back
        // without disturbing the outer transaction. When reaim is non-null the tap is turned
        // first and its outlet is read again.
        private bool TryRigidRunout(FabricationService svc, Options opt, ElementId levelId, long tid,
            FabricationPart tap, Connector outlet, Connector termConn, Func<Connector> HostConn,
            XYZ mainAxis, double targetIn, double neckIn, RouteResult agg, XYZ reaim,
            out string why, out string stage)
        {
            why = "";
            stage = "plan";
            bool built = false;
            // A missing mode counts as "auto"; only "offset-90" turns the 45 preference off.
            string mode = (opt.RoutingMode ?? "auto").ToLowerInvariant();
            using (SubTransaction sub = new SubTransaction(_doc))
            {
                // A subtransaction that does not start fails the attempt with nothing placed.
                if (sub.Start() != TransactionStatus.Started)
                {
                    why = "could not start the rigid runout";
                    return false;
                }
                try
                {
                    Connector from = outlet;
                    if (reaim != null)
                    {
                        // Turning the tap is followed by a regenerate, and the outlet is read
                        // again from the tap fetched by id; HostConn is called for a fresh host
                        // connector each time.
                        AimOutletAtTerminal(tap, HostConn(), termConn.Origin, SafeShape(HostConn()),
                            out double _, out double _, out double _, reaim);
                        _doc.Regenerate();
                        from = GetTapOutletConnector(
                            _doc.GetElement(tap.Id) as FabricationPart ?? tap, HostConn());
                    }
                    // A tap outlet that cannot be read after turning fails without building.
                    if (from == null)
                        why = "the tap outlet could not be read after turning it";
                    else
                        built = RouteRigidOffset(svc, opt, levelId, tid, from, termConn, targetIn, neckIn,
                            mode != "offset-90", mainAxis, agg, out why, out stage);
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    built = false;
                    why = ex.Message;
                }
                // A build counts only if Revit also commits it.
                if (built && sub.Commit() != TransactionStatus.Committed)
                {
                    built = false;
                    why = "Revit did not keep the rigid runout";
                }
                // Anything else still open is rolled back, leaving the outer transaction as it was
                // before the attempt.
                if (!built && sub.HasStarted() && !sub.HasEnded())
                    sub.RollBack();
            }
            return built;
        }

        // Undoes what a failed rigid attempt recorded: created part ids and warnings past the
        // saved marks are trimmed (the warnings kept in undone without their "Terminal {tid}: "
        // prefix), and trace fields go back to their pre-attempt values.
        private void RollBackRigid(RouteResult agg, DropTrace trace, int rigidMark, int warnMark,
            string redBtn0, string redHow0, List<string> undone)
        {
            // rigidMark and warnMark are the list counts saved before the attempt; entries past
            // them are removed.
            if (agg != null && agg.CreatedPartIds.Count > rigidMark)
                agg.CreatedPartIds.RemoveRange(rigidMark, agg.CreatedPartIds.Count - rigidMark);
            if (agg != null && agg.Warnings.Count > warnMark)
            {
                // Example: "Terminal 12: the rigid runout has a 3 in straight..." is kept in
                // undone as "the rigid runout has a 3 in straight...". undone is written only when
                // there are warnings past the mark.
                undone.AddRange(agg.Warnings.Skip(warnMark).Select(w =>
                    w.StartsWith("Terminal ", StringComparison.Ordinal) && w.IndexOf(": ", StringComparison.Ordinal) > 0
                        ? w.Substring(w.IndexOf(": ", StringComparison.Ordinal) + 2) : w));
                agg.Warnings.RemoveRange(warnMark, agg.Warnings.Count - warnMark);
            }
            // These writes need a non-null trace; the reducer fields get their saved values and
            // the rigid join fields are cleared.
            trace.ReducerButton = redBtn0;
            trace.ReducerCreate = redHow0;
            trace.RigidJoinMissIn = double.NaN;
            trace.RigidShort = "";
        }
    }
}
