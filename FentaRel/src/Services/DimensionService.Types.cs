/*
 * Holds the private record types and geometry helpers that DimensionService uses to place
 * dimensions: datum and anchor records, run legs and the lines collected from them, and the
 * verified and run dimension results built from them. Extent and AddSmallBox project an element's
 * eight bounding-box corners onto one direction or onto the view's paper axes. DatumOf turns a
 * straight wall into a finite datum and falls back to an infinite one. LegOf decides where one
 * dimension end rests, calling WholeLine to gather collinear parts through connectors.
 * PrepareSolidHangers fills the shared _rodGeometry cache, which RodGeometry and AnchorPoint read
 * afterward.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using FentaRel.Services.Hangers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Generates engineering dimensions in the current view.
    /// </summary>
    public partial class DimensionService
    {
        /// <summary>
        /// Pairs a datum element's id with its reference, curve and name.
        /// </summary>
        private sealed class DatumRef
        {
            public ElementId Id { get; }
            public Reference Ref { get; }
            public Curve Curve { get; }
            public string Name { get; }
            public DatumRef(ElementId id, Reference r, Curve c, string name)
            { Id = id; Ref = r; Curve = c; Name = name; }
        }

        /// <summary>
        /// Compares by object identity only, so two distinct instances stay separate keys in sets
        /// and dictionaries even when their type overrides Equals.
        /// </summary>
        private sealed class IdentityComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly IdentityComparer<T> Instance = new IdentityComparer<T>();
            public bool Equals(T x, T y) => ReferenceEquals(x, y);
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash, which agrees with
            /// ReferenceEquals where a type's own GetHashCode override might not.
            /// </summary>
            public int GetHashCode(T obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        private sealed class AnchorGeometry
        {
            internal Reference Reference;
            internal XYZ Point;
            internal XYZ Direction;
            internal AnchorGeometryKind Kind;
        }

        /// <summary>
        /// Projects the eight corners of the element's model bounding box onto direction and
        /// returns the lowest and highest values. Each corner goes through the box's own Transform
        /// and then through toHost when one is given, so the range is in host coordinates. With
        /// identity transforms, Min (0,0,0), Max (2,1,3) and direction (1,0,0), low is 0 and high
        /// is 2. It returns false with both outputs left at zero when there is no box or any call
        /// throws.
        /// </summary>
        private static bool Extent(Element element, Transform toHost, XYZ direction, out double low, out double high)
        {
            low = high = 0;
            try
            {
                BoundingBoxXYZ b = element?.get_BoundingBox(null);
                if (b == null)
                    return false;
                // Infinite seeds let the first corner set both bounds.
                low = double.PositiveInfinity;
                high = double.NegativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0 of i picks X, bit 1 picks Y and bit 2 picks Z, so i from 0 to 7 covers
                    // every Min/Max combination; i = 5 (binary 101) gives (Max.X, Min.Y, Max.Z).
                    XYZ p = new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X,
                        (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                        (i & 4) == 0 ? b.Min.Z : b.Max.Z);
                    p = b.Transform.OfPoint(p);
                    if (toHost != null)
                        p = toHost.OfPoint(p);
                    double d = p.DotProduct(direction);
                    low = Math.Min(low, d);
                    high = Math.Max(high, d);
                }
                return !double.IsInfinity(low);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a wall whose location is a bound line gives a finite datum. Its endpoints, moved
        /// into host space when toHost is given, supply Start, the unit vector toward the second
        /// endpoint as Along, and their distance as Length. Any other element, a wall no longer
        /// than 1/96 ft, or a call that throws gives an infinite datum that holds only the element.
        /// </summary>
        private static PhysicalDatum DatumOf(Element element, Transform toHost)
        {
            try
            {
                if (element is Wall wall
                    && wall.Location is LocationCurve lc
                    && lc.Curve is Line line
                    && line.IsBound)
                {
                    XYZ a = line.GetEndPoint(0),
                        b = line.GetEndPoint(1);
                    if (toHost != null)
                    {
                        a = toHost.OfPoint(a);
                        b = toHost.OfPoint(b);
                    }
                    double length = a.DistanceTo(b);
                    // 1/96 ft is an eighth of an inch in Revit's internal feet; a 0.005 ft wall is
                    // shorter and falls through to the infinite datum.
                    if (length > 1.0 / 96.0)
                        return new PhysicalDatum
                        {
                            Element = element,
                            Start = a,
                            Along = (b - a).Normalize(),
                            Length = length
                        };
                }
            }
            catch { }
            return new PhysicalDatum { Element = element, Infinite = true };
        }

        /// <summary>
        /// Collects first plus every part reachable through connectors whose straight line lies
        /// wholly on line. The search is breadth first from first. An element reached without a
        /// straight line is walked through, not added, when CarriesRun accepts it. The result
        /// always starts with first, and an error stops the search but keeps what was already
        /// found.
        /// </summary>
        private static List<Element> WholeLine(Element first, Line line)
        {
            List<Element> found = new List<Element> { first };
            try
            {
                XYZ origin = line.GetEndPoint(0), direction = line.Direction.Normalize();
                // Subtracts the part of point - origin that runs along direction, which leaves the
                // perpendicular offset. With origin (0,0,0), direction (1,0,0) and point
                // (5,0.01,0), the offset is 0.01, inside 1/96 ≈ 0.0104.
                bool OnLine(XYZ point)
                {
                    XYZ v = point - origin;
                    XYZ across = v - direction * v.DotProduct(direction);
                    return across.GetLength() <= 1.0 / 96.0;
                }

                // Follow connectors instead of reading Location.Curve off each part. A mark can continue
                // through a coupling or dead end without exposing a reliable straight curve, whereas its
                // pipe fittings connect it to the true part range consumed by takeoff.
                HashSet<long> done = new HashSet<long> { first.Id.Value };
                Queue<Element> walk = new Queue<Element>();
                walk.Enqueue(first);
                // done gains an id for each element reached, including those later rejected, so
                // the 400 cap bounds the walk on large connected systems and no element is tested
                // twice.
                while (walk.Count > 0 && done.Count < 400)
                {
                    ConnectorManager manager = ConnectorsOf(walk.Dequeue());
                    if (manager == null)
                        continue;
                    foreach (Connector connector in manager.Connectors)
                    {
                        try
                        {
                            // Reference connectors and connectors that sit off the line are
                            // skipped, so the walk does not leave the line through them.
                            if (connector.ConnectorType == ConnectorType.Reference || !OnLine(connector.Origin))
                                continue;
                            foreach (Connector reference in connector.AllRefs)
                            {
                                Element element = reference?.Owner;
                                if (element == null || reference.ConnectorType == ConnectorType.Reference || !done.Add(element.Id.Value))
                                    continue;
                                Line other = StraightLine(element);
                                if (other != null)
                                {
                                    // Both endpoints must lie on the line, so a part that is
                                    // parallel but offset, or that only touches the line at one
                                    // end, is not collected.
                                    if (OnLine(other.GetEndPoint(0)) && OnLine(other.GetEndPoint(1)))
                                    {
                                        found.Add(element);
                                        walk.Enqueue(element);
                                    }
                                }
                                else if (CarriesRun(element))
                                    walk.Enqueue(element);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return found;
        }

        // Where one dimension end rests for one leg. A straight part that runs
        // across the dimension gives its whole line; any other straight part is
        // taken at its end nearest the dimension, and anything else is centred
        // across its own extent.
        private RunLeg LegOf(Element element, Transform toHost, XYZ axis, XYZ normal, XYZ at)
        {
            if (element == null)
                return null;
            // The default leg is a single point at at, facing normal. It is returned unchanged
            // when no branch below applies or a call throws.
            RunLeg leg = new RunLeg
            {
                Parts = new List<Element> { element },
                Direction = normal,
                IsPoint = true,
                Single = true,
                Point = at
            };
            try
            {
                // Only elements with no toHost transform are tested as lines, because the line is
                // used untransformed; transformed elements go to the extent branch below.
                Line line = toHost == null ? StraightLine(element) : null;
                if (line != null)
                {
                    XYZ direction = line.Direction.Normalize();
                    // A part that is not parallel to normal and is perpendicular to axis runs
                    // across the dimension. Its whole collinear run becomes the leg, anchored at
                    // the line's first endpoint.
                    if (!DimensionReferenceMath.Parallel(direction.DotProduct(normal))
                        && DimensionReferenceMath.Perpendicular(direction.DotProduct(axis)))
                    {
                        leg.Parts = WholeLine(element, line);
                        leg.Direction = direction;
                        leg.IsPoint = false;
                        leg.Single = false;
                        leg.Point = line.GetEndPoint(0);
                        leg.Length = line.Length;
                        return leg;
                    }
                    XYZ start = line.GetEndPoint(0),
                        end = line.GetEndPoint(1);
                    // Takes the endpoint nearer to at, measured along axis, with start winning
                    // ties. For axis (1,0,0) and at at the origin, a start at x = 4 and an end at
                    // x = -1 give 4 against 1, so end is chosen.
                    leg.Point = Math.Abs((start - at).DotProduct(axis)) <= Math.Abs((end - at).DotProduct(axis)) ? start : end;
                    leg.HalfWidth = HalfWidthOnPaper(element, 1.0);
                    return leg;
                }
                // across is the third direction after normal and axis. The point moves from at to
                // the centre of the element's extent along across and keeps its other components:
                // with at·across = 2, low 3 and high 7, the centre is 5 and the point becomes at +
                // across * 3.
                XYZ across = normal.CrossProduct(axis);
                if (Extent(element, toHost, across, out double low, out double high))
                {
                    leg.Point = at + across * ((low + high) / 2.0 - at.DotProduct(across));
                    // Half width is capped at 1.0, so a 5 ft extent gives 1.0 rather than 2.5.
                    leg.HalfWidth = Math.Min(1.0, (high - low) / 2.0);
                }
            }
            catch { }
            return leg;
        }

        /// <summary>
        /// A solid hanger is a DirectShape whose ApplicationId equals this exact string.
        /// </summary>
        private static bool IsSolidHanger(Element element) =>
            element is DirectShape shape
            && shape.ApplicationId == "FentaRel.SolidCatalogHanger";

        /// <summary>
        /// Adds a rod reference to each solid hanger that has none yet.
        /// </summary>
        private void PrepareSolidHangers(IEnumerable<Element> targets)
        {
            // The cache is cleared on each call. ReadRodReference then stores an entry, possibly
            // empty, for every solid hanger in targets.
            _rodGeometry.Clear();
            var legacy = new List<DirectShape>();
            foreach (Element target in targets)
                if (IsSolidHanger(target) && !ReadRodReference((DirectShape)target))
                    legacy.Add((DirectShape)target);
            if (legacy.Count == 0)
                return;

            int added = 0, failures = 0;
            string firstFailure = null;
            foreach (DirectShape shape in legacy)
            {
                string problem = AddRodReference(shape);
                if (problem == null)
                    added++;
                else
                {
                    failures++;
                    // Only the first failure's message goes into the warning; later failures are
                    // only counted.
                    firstFailure = firstFailure ?? $"Hanger {shape.Id.Value}: {problem}";
                }
            }
            if (failures > 0)
                WarnDimension((failures == 1 ? "1 hanger has" : failures + " hangers have") +
                    " no rod reference to dimension from and could not be given one. " + firstFailure +
                    " Run Update existing hangers, then dimension again.");
            if (added == 0)
                return;

            // The document is regenerated after references are added, and every legacy hanger is
            // reread afterward. Hangers that failed are reread too and keep an empty entry.
            _doc.Regenerate();
            foreach (DirectShape shape in legacy)
                ReadRodReference(shape);
        }

        /// <summary>
        /// Caches a list holding one point anchor when the rod reference gives a point, or an empty
        /// list otherwise, and overwrites any earlier entry. Returns whether a point was found.
        /// </summary>
        private bool ReadRodReference(DirectShape shape)
        {
            var parts = new List<AnchorGeometry>();
            Reference reference = SolidHangerRodReference.Find(shape);
            XYZ point = SolidHangerRodReference.Locate(shape, reference);
            if (point != null)
                parts.Add(new AnchorGeometry { Reference = reference, Kind = AnchorGeometryKind.Point, Point = point });
            _rodGeometry[shape.Id.Value] = parts;
            return parts.Count > 0;
        }

        /// <summary>
        /// Gives a solid hanger a rod reference at its saved rod end. Returns why it could not, or null.
        /// </summary>
        private string AddRodReference(DirectShape shape)
        {
            // Checks run in order (model modifiable, hanger editable, saved rod end present, pose
            // unchanged), and the first one that fails returns its reason.
            if (!_doc.IsModifiable)
                return "no change can be made to the model right now.";
            // A reference changes the hanger's own element, and this model
            // is usually workshared.
            if (!SolidHangerWorksharing.Editable(_doc, shape.Id))
                return "another user holds it, or central has a newer copy.";
            JObject state;
            // RegenerationFailedException is rethrown. Any other read error leaves state null,
            // which is then reported as a missing rod position.
            try { state = SolidCatalogHangerService.ReadState(shape); }
            catch (RegenerationFailedException) { throw; }
            catch { state = null; }
            // rodEndFeet must be an array of exactly three numbers, read as X, Y and Z.
            var foot = state?["rodEndFeet"] as JArray;
            if (foot == null || foot.Count != 3)
                return "its saved rod position is missing.";
            // The reference is fitted to the shape's current faces, so a shape
            // edited after it was hung would get the wrong face.
            bool changed;
            // A pose check that throws counts as changed, so the hanger is refused rather than
            // fitted to faces that may be wrong.
            try { changed = SolidCatalogHangerService.PoseChanged(shape, state); }
            catch (RegenerationFailedException) { throw; }
            catch { changed = true; }
            if (changed)
                return "it was moved since it was last refreshed.";
            return SolidHangerRodReference.Set(shape,
                new XYZ((double)foot[0], (double)foot[1], (double)foot[2]));
        }

        /// <summary>
        /// On a cache miss the hanger is read first, so a list is always returned. The cast means
        /// only solid hangers may be passed.
        /// </summary>
        private List<AnchorGeometry> RodGeometry(Element hanger)
        {
            List<AnchorGeometry> parts;
            if (!_rodGeometry.TryGetValue(hanger.Id.Value, out parts))
            {
                ReadRodReference((DirectShape)hanger);
                parts = _rodGeometry[hanger.Id.Value];
            }
            return parts;
        }

        /// <summary>
        /// Other elements use GetCenter. A solid hanger uses its first rod point, or null when it
        /// has no rod reference.
        /// </summary>
        private XYZ AnchorPoint(Element element)
        {
            if (!IsSolidHanger(element))
                return GetCenter(element);
            var parts = RodGeometry(element);
            return parts.Count > 0 ? parts[0].Point : null;
        }

        private sealed class PhysicalAnchor
        {
            internal Element Element;
            internal XYZ Point;
            internal XYZ ConnectorDirection;
            internal List<AnchorGeometry> Geometry;
            internal string Label;
        }

        private sealed class PhysicalDatum
        {
            internal List<Reference> References = new List<Reference>();
            internal Element Element;
            internal string Key;
            internal XYZ Start;
            internal XYZ Along;
            internal XYZ Across;
            internal double Length;
            internal bool Infinite;
            internal List<Reference> Pending;
            internal List<(Reference Reference, double Offset)> Calibrators;
            internal string Description;
        }

        private sealed class VerifiedDimension
        {
            internal PhysicalDatum Datum;
            internal PhysicalAnchor Anchor;
            internal Reference PartReference;
            internal Reference DatumReference;
            internal Dimension Dimension;
            internal XYZ Axis;
            internal double Coordinate;
            internal int Pass;
            internal RunLeg Leg;
        }

        /// <summary>
        /// Adds two ticks value apart, centred on origin's position along axis, and sets on only
        /// while it is still null, so the first origin is kept. With origin·axis = 10 and value 2,
        /// the ticks are 9 and 11.
        /// </summary>
        private static void AddTicks(XYZ origin, double value, XYZ axis, List<double> ticks, ref XYZ on)
        {
            double along = origin.DotProduct(axis);
            ticks.Add(along - value / 2.0);
            ticks.Add(along + value / 2.0);
            on = on ?? origin;
        }

        private sealed class RunLeg
        {
            internal List<Element> Parts = new List<Element>();
            internal XYZ Point;        // one end of the dimension
            internal XYZ Direction;    // the running direction of the line
            internal bool IsPoint;     // a single point rather than a run line
            internal bool Single;
            internal int Group = -1;
            internal bool Tried;
            internal string Label;
            internal double Length;
            internal double HalfWidth; // the run's own half width across the line
        }

        private sealed class PartLine
        {
            internal RunLeg Leg;
            internal double Low;
            internal double High;
        }

        /// <summary>
        /// Fills the caller's dictionary lazily, so OriginalAnchorGeometry runs once for each part
        /// id.
        /// </summary>
        private List<AnchorGeometry> AnchorGeometryOf(Element part, Dictionary<long, List<AnchorGeometry>> geometry)
        {
            if (!geometry.TryGetValue(part.Id.Value, out var item))
                geometry[part.Id.Value] = item = OriginalAnchorGeometry(part, true);
            return item;
        }

        private sealed class RunDimension
        {
            internal Dimension Dimension;
            internal VerifiedDimension Owner;       // the hanger this line was built for
            internal PhysicalDatum Datum;
            internal XYZ Axis;                      // the running direction of its legs
            internal XYZ Base;                      // the datum's start
            internal bool IsString;
            internal int FromScale;
            internal List<double> Ticks = new List<double>();
            internal List<Reference> References = new List<Reference>();
            internal List<RunLeg> Legs = new List<RunLeg>();
        }

        /// <summary>
        /// JSON has no infinity or NaN, so those become null. Other values round to five places, so
        /// 1.234567 becomes 1.23457.
        /// </summary>
        internal static JToken JsonNumber(double value)
        {
            return double.IsInfinity(value) || double.IsNaN(value) ? JValue.CreateNull() : new JValue(Math.Round(value, 5));
        }

        /// <summary>
        /// A null sequence gives an empty array.
        /// </summary>
        internal static JArray JsonNumbers(IEnumerable<double> values) =>
            new JArray((values ?? Array.Empty<double>()).Select(JsonNumber));

        /// <summary>
        /// Projects the corners of the element's view bounding box onto the view's right and up,
        /// relative to viewOrigin, and divides by feetPerInch to get paper inches. A box no larger
        /// than 6 by 6 becomes a segment along its longer side through its centre, with half the
        /// shorter side, at least .01, as its width. A 2 by 0.5 box gives a horizontal segment at
        /// mid height with width 0.25. Larger boxes and errors add nothing.
        /// </summary>
        private void AddSmallBox(Element element, XYZ viewOrigin, XYZ right, XYZ up, double feetPerInch, List<DimensionLayoutPlanner.Segment> boxes)
        {
            try
            {
                BoundingBoxXYZ b = element.get_BoundingBox(_view);
                if (b == null) return;
                double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    XYZ p = b.Transform.OfPoint(new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z)) - viewOrigin;
                    double r = p.DotProduct(right) / feetPerInch, u = p.DotProduct(up) / feetPerInch;
                    minX = Math.Min(minX, r); maxX = Math.Max(maxX, r); minY = Math.Min(minY, u); maxY = Math.Max(maxY, u);
                }
                double width = maxX - minX, height = maxY - minY;
                if (width <= 6.0 && height <= 6.0)
                    boxes.Add(width >= height ? new DimensionLayoutPlanner.Segment(minX, (minY + maxY) / 2.0, maxX, (minY + maxY) / 2.0, Math.Max(.01, height / 2.0)) : new DimensionLayoutPlanner.Segment((minX + maxX) / 2.0, minY, (minX + maxX) / 2.0, maxY, Math.Max(.01, width / 2.0)));
            }
            catch { }
        }

        /// <summary>
        /// Returns the parameter only when it has a value stored as a double. A null type, a
        /// missing parameter, another storage type or an exception gives fallback.
        /// </summary>
        private static double TypeDouble(Element type, BuiltInParameter id, double fallback)
        {
            try
            {
                Parameter p = type?.get_Parameter(id);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return fallback;
        }
    }
}
