/*
 * Jog does all the work; JogOverUnder and JogAround only supply a function from the run direction
 * to the jog direction. Jog first checks the inputs, the service's 90° elbow and the absence of
 * taps. It then works out five leg lengths from the run, the kick, the offset and the elbow
 * take-off. Inside a SubTransaction it creates four sized elbows and shortens the straight to the
 * first leg, keeping its start fixed. It then chains elbow and leg copy in turn, checks that the
 * last leg closes onto the old end, and re-joins the far neighbour. Each failure returns a reason;
 * only RegenerationFailedException escapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services.Routing
{
    /// <summary>
    /// The fabrication counterpart of <see cref="RerouteService"/>: a pipework straight is jogged
    /// over/under or around by the same six-point detour, built from the run's own service. The
    /// straight becomes the first of five legs (the others are copies of it) joined by four 90°
    /// elbows of that service, and the far neighbour is re-joined to the last leg. Runs inside
    /// the caller's transaction; any failure rolls the jog back and leaves the straight as it was.
    /// </summary>
    internal sealed class FabRerouteService
    {
        /// <summary>
        /// 1/384 ft is 1/32 in, the allowed gap between the last leg's outlet and the original end.
        /// </summary>
        private const double EndToleranceFt = 1.0 / 384.0;
        /// <summary>
        /// 1/12 ft is 1 in, the shortest leg accepted.
        /// </summary>
        private const double MinLegFt = 1.0 / 12.0;
        private readonly Document _doc;

        internal FabRerouteService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Reason is set both on success and on failure; Warnings only collects notes on success.
        /// </summary>
        internal sealed class FabRerouteResult
        {
            public bool Success { get; set; }
            public string Reason { get; set; } = "";
            public List<string> Warnings { get; } = new List<string>();
        }

        internal FabRerouteResult JogOverUnder(FabricationPart straight, bool up, double offsetFt, double kickFraction, int? expectedServiceId)
        {
            // The run direction is ignored; the jog is straight up or down.
            return Jog(straight, along => up ? XYZ.BasisZ : XYZ.BasisZ.Negate(), offsetFt, kickFraction, expectedServiceId,
                (up ? "Up" : "Down"));
        }

        internal FabRerouteResult JogAround(FabricationPart straight, bool left, double offsetFt, double kickFraction, int? expectedServiceId)
        {
            // Left is the run direction turned 90° counter-clockwise in plan, as in RerouteAround.
            return Jog(straight, along =>
            {
                var plan = new XYZ(along.X, along.Y, 0);
                // A vertical straight has no plan direction. It returns null, and Jog fails on
                // that.
                if (plan.GetLength() < 1e-9) return null;
                // Z × plan turns the plan direction 90° counter-clockwise: a run along +X gives +Y
                // as left.
                var leftDir = XYZ.BasisZ.CrossProduct(plan.Normalize());
                return left ? leftDir : leftDir.Negate();
            }, offsetFt, kickFraction, expectedServiceId, "Around (" + (left ? "Left" : "Right") + ")");
        }

        private FabRerouteResult Jog(FabricationPart straight, Func<XYZ, XYZ> jogDirection, double offsetFt,
            double kickFraction, int? expectedServiceId, string what)
        {
            const string untouched = " The fabrication straight was left as it was.";
            if (straight == null || !straight.IsValidObject || !straight.IsAStraight() || straight.IsAHanger())
                return Failed("Only fabrication straights can be jogged.");
            if (offsetFt <= 0) return Failed("Offset must be positive.");
            // Below 0.5 the two kicks leave part of the run for the middle leg before take-offs
            // are subtracted.
            if (kickFraction <= 0 || kickFraction >= 0.5) return Failed("Kick fraction must be in (0, 0.5).");
            // The SubTransaction below can only start inside an open transaction.
            if (!_doc.IsModifiable) return Failed("The jog needs an open Revit transaction. Nothing was changed.");

            FabRerouteServiceSelection.Selection selection;
            try { selection = FabRerouteServiceSelection.RequireElbow(_doc, straight, FabRerouteServiceSelection.ReadLoaded(_doc), expectedServiceId); }
            catch (Exception ex) { return Failed(ex.Message); }

            var ends = ConnectorHelper.GetEndConnectors(straight);
            if (ends.Count != 2) return Failed("The straight has no two ends.");
            // Any connected non-end connector, or a tap hosted on the straight, blocks the jog.
            if (ConnectorHelper.GetConnectors(straight).Any(c => c.ConnectorType != ConnectorType.End && c.IsConnected)
                || HostedOn(straight.Id).Any(p => p.IsATap()))
                return Failed("The straight carries a tap; the jog would cut it off." + untouched);

            XYZ start = ends[0].Origin, end = ends[1].Origin;
            XYZ along = (end - start).Normalize();
            XYZ jog = jogDirection(along);
            if (jog == null) return Failed("A vertical straight cannot be jogged around.");
            // A 10 ft run with kick fraction 0.25 gives a 2.5 ft kick.
            double run = start.DistanceTo(end), kick = run * kickFraction;

            // The far neighbour is re-joined to the last leg; the start end stays joined to the
            // straight, which becomes the first leg.
            var farMate = ends[1].AllRefs.OfType<Connector>()
                .FirstOrDefault(m => m.Owner != null && m.Owner.Id != straight.Id && m.ConnectorType == ConnectorType.End);
            // The mate is kept as an owner id and a connector id, so it can be looked up again
            // after regeneration.
            var farMateKey = farMate == null ? ((ElementId, int)?)null : (farMate.Owner.Id, farMate.Id);
            // Connector ids let the straight's ends be fetched again after each regeneration.
            int startId = ends[0].Id, farId = ends[1].Id;

            var result = new FabRerouteResult();
            using (var sub = new SubTransaction(_doc))
            {
                try
                {
                    sub.Start();
                    var elbows = new List<FabricationPart>();
                    for (int i = 0; i < 4; i++)
                    {
                        // All four elbows are made from the selected elbow button, checked against
                        // the service and sized like the straight, before any geometry moves.
                        var elbow = FabricationPart.Create(_doc, selection.Elbow, 0, straight.LevelId);
                        FabRerouteServiceSelection.RequirePart(elbow, selection.ServiceId);
                        CopySize(straight, elbow);
                        elbows.Add(elbow);
                    }
                    var elbowEnds = ConnectorHelper.GetEndConnectors(elbows[0]);
                    // The four elbows are built the same way, so only the first is checked for
                    // ends and shape.
                    if (elbowEnds.Count != 2 || !ConnectorHelper.IsShapeCompatible(elbowEnds[0], ends[0]))
                        return FailRoll(sub, "The service's 90° elbow does not come in the run's size." + untouched);
                    // The elbow's take-off: how far each end sits from its corner.
                    double takeoff = Math.Abs((elbowEnds[0].Origin - elbowEnds[1].Origin).DotProduct(elbowEnds[0].CoordinateSystem.BasisZ));

                    // Example: run 10, kick 2.5, offset 1, take-off 0.25 gives legs 2.25, 0.5,
                    // 4.5, 0.5, 2.25. Along the run that is 2.5 + 5 + 2.5 = 10, and sideways 1 out
                    // and 1 back.
                    var legs = new[] { kick - takeoff, offsetFt - 2 * takeoff, run - 2 * kick - 2 * takeoff, offsetFt - 2 * takeoff, kick - takeoff };
                    // With a 0.25 ft take-off, an offset of 0.5 ft leaves a 0 ft middle jog leg,
                    // so the jog fails.
                    if (legs.Any(l => l < MinLegFt))
                        return FailRoll(sub, "The offset or kick is too short for the service's elbows." + untouched);
                    // Leg i runs along directions[i]; elbow i turns from directions[i] to
                    // directions[i + 1].
                    var directions = new[] { along, jog, along, jog.Negate(), along };

                    // The far mate is released here and re-joined to the last leg after closure is
                    // checked.
                    if (farMate != null) ends[1].DisconnectFrom(farMate);
                    var lengthDim = ConnectorHelper.FindLengthDimension(straight)
                        ?? throw new InvalidOperationException("the straight has no length dimension");
                    // The straight is shortened to the first leg, then placed by its start
                    // connector at the old start, so the start end and its joint stay put.
                    straight.SetDimensionValue(lengthDim, legs[0]);
                    _doc.Regenerate();
                    straight.SetPositionByEnd(Reread(straight, startId), start);
                    _doc.Regenerate();

                    // outlet is always the open end that the next elbow attaches to.
                    Connector outlet = Reread(straight, farId);
                    for (int i = 0; i < 4; i++)
                    {
                        var elbowIn = ConnectorHelper.GetEndConnectors(elbows[i])[0];
                        // If no quarter turn points the elbow's far end along the next leg, the
                        // whole sub-transaction is rolled back.
                        if (!AlignFacing(elbowIn, outlet, directions[i + 1]))
                            return FailRoll(sub, "Elbow " + (i + 1) + " could not be turned toward the jog." + untouched);
                        elbowIn.ConnectTo(outlet);
                        var elbowOut = ConnectorHelper.GetEndConnectors(elbows[i]).First(c => c.Id != elbowIn.Id);

                        // Each leg is a copy of the straight, already shortened, so it has the
                        // straight's service and size; only its length is reset. The straight's
                        // length dimension is the fallback when the copy has none.
                        var leg = (FabricationPart)_doc.GetElement(ElementTransformUtils.CopyElement(_doc, straight.Id, XYZ.Zero).First());
                        leg.SetDimensionValue(ConnectorHelper.FindLengthDimension(leg) ?? lengthDim, legs[i + 1]);
                        _doc.Regenerate();
                        var legIn = ConnectorHelper.GetEndConnectors(leg)[0];
                        FabricationPart.AlignPartByConnectors(_doc, legIn, elbowOut, 0);
                        legIn.ConnectTo(elbowOut);
                        outlet = ConnectorHelper.GetEndConnectors(leg).First(c => c.Id != legIn.Id);
                    }

                    _doc.Regenerate();
                    // Rounding across the ten parts must still land within 1/32 in of the original
                    // end.
                    if (outlet.Origin.DistanceTo(end) > EndToleranceFt)
                        return FailRoll(sub, "The jog did not close back onto the run." + untouched);
                    if (farMateKey.HasValue)
                    {
                        // The mate's owner or connector may no longer resolve; either case fails
                        // the jog.
                        var mateOwner = _doc.GetElement(farMateKey.Value.Item1);
                        var mate = mateOwner == null ? null : Reread(mateOwner, farMateKey.Value.Item2);
                        if (mate == null || !FabJoin.TryJoinVerified(_doc, outlet, mate, false, out string why))
                            return FailRoll(sub, "The far neighbour could not be re-joined." + untouched);
                    }

                    // Hangers stay hosted on the shortened first leg, so some may now hang where
                    // the run has moved away.
                    int hangers = HostedOn(straight.Id).Count(p => p.IsAHanger());
                    if (hangers > 0)
                        result.Warnings.Add(hangers + " hanger(s) on the first leg keep their host; check the ones now off the jog.");
                    // A commit Revit refuses is reported without a rollback call, since the commit
                    // has already been attempted.
                    if (sub.Commit() != TransactionStatus.Committed)
                        return Failed("Revit did not accept the jog." + untouched);
                    result.Success = true;
                    result.Reason = "Jogged " + what + " by " + offsetFt.ToString("F2") + " ft: 5 legs and 4 elbows.";
                    return result;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    // Any other Revit or selection exception becomes a reason after rolling back,
                    // so the caller never sees a half-built jog.
                    return FailRoll(sub, "The jog stopped (Revit: " + ex.Message + ")." + untouched);
                }
            }
        }

        // Puts the elbow's inlet face to face with the outlet, turned a quarter at a time until its
        // other end points along the wanted direction.
        private bool AlignFacing(Connector elbowIn, Connector outlet, XYZ wanted)
        {
            // The elbow is tried at 0°, 90°, 180° and 270° about the joint. A dot above 0.999
            // means within about 2.6° of wanted. On failure the last rotation is left in place for
            // the caller to roll back.
            for (int quarter = 0; quarter < 4; quarter++)
            {
                FabricationPart.AlignPartByConnectors(_doc, elbowIn, outlet, quarter * Math.PI / 2);
                _doc.Regenerate();
                var other = ConnectorHelper.GetEndConnectors(elbowIn.Owner).FirstOrDefault(c => c.Id != elbowIn.Id);
                if (other != null && other.CoordinateSystem.BasisZ.DotProduct(wanted) > 0.999) return true;
            }
            return false;
        }

        // The straight's size dimensions (all but its length) copied onto a fitting by name.
        private static void CopySize(FabricationPart from, FabricationPart to)
        {
            // Dimensions are matched by name; the length and any dimension the straight lacks are
            // skipped. A value the fitting rejects is left at its default.
            var length = ConnectorHelper.FindLengthDimension(from);
            foreach (var dim in to.GetDimensions())
            {
                var source = from.GetDimensions().FirstOrDefault(d => d.Name == dim.Name);
                if (source == null || (length != null && source.Name == length.Name)) continue;
                try { to.SetDimensionValue(dim, from.GetDimensionValue(source)); } catch { }
            }
        }

        private IEnumerable<FabricationPart> HostedOn(ElementId hostId)
        {
            // Scans every fabrication part in the document and keeps the hangers and taps whose
            // host is hostId.
            return new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                .Where(p => (p.IsAHanger() || p.IsATap()) && hostId.Equals(p.GetHostedInfo()?.HostId))
                .ToList();
        }

        private static Connector Reread(Element owner, int connectorId)
        {
            // Returns null when the owner no longer has a connector with that id.
            return ConnectorHelper.GetConnectors(owner).FirstOrDefault(c => c.Id == connectorId);
        }

        private static FabRerouteResult Failed(string reason)
        {
            return new FabRerouteResult { Success = false, Reason = reason };
        }

        private static FabRerouteResult FailRoll(SubTransaction sub, string reason)
        {
            // Rolls back only a sub-transaction that is still started, and any error from the
            // rollback is swallowed so the reason still reaches the caller.
            try { if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack(); } catch { }
            return Failed(reason);
        }
    }
}
