using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Connector utilities.
    /// Connectors are returned ordered by Id so that a Start/End pairing
    /// stays consistent.
    /// </summary>
    public static class ConnectorHelper
    {
        /// <summary>
        /// Revit lengths are in feet, so this is 1/384 ft, which is 1/32 inch. It is used both for
        /// origin coincidence and for radius, width and height comparisons.
        /// </summary>
        public const double CoincidenceTolerance = 0.0026041666666666665;
        /// <summary>
        /// 1/12 ft, one inch in Revit's internal feet.
        /// </summary>
        public const double OneInch = 0.08333333333333333;

        #region Acquisition

        /// <summary>
        /// Gets the connector manager from any element type. A non-null
        /// result tells you the element has connectors at all.
        /// </summary>
        public static ConnectorManager GetConnectorManager(Element element)
        {
            if (element == null) return null;

            switch (element)
            {
                case FabricationPart fp:
                    return fp.ConnectorManager;

                case MEPCurve curve:
                    return curve.ConnectorManager;

                case FamilyInstance fi:
                    // MEPModel is null for family instances without MEP content, so they report no
                    // connectors.
                    return fi.MEPModel?.ConnectorManager;

                case MEPSystem system:
                    return system.ConnectorManager;

                default:
                    return null;
            }
        }

        /// <summary>True if the element has a connector manager.</summary>
        public static bool HasConnectorManager(Element element) => GetConnectorManager(element) != null;

        /// <summary>
        /// Connectors of an element, sorted by Id. excludeSurface skips
        /// the connectors for which IsSurfaceConnector is true.
        /// </summary>
        public static List<Connector> GetConnectors(Element element, bool excludeSurface = true)
        {
            var manager = GetConnectorManager(element);
            // Always returns a list, never null, so callers can iterate without a check.
            if (manager == null) return new List<Connector>();

            // Sorting by Id keeps the Start/End pairing stable whatever order the manager
            // enumerates in.
            var connectors = manager.Connectors.OfType<Connector>()
                .OrderBy(c => c.Id)
                .ToList();

            if (excludeSurface)
                connectors = connectors.Where(c => !IsSurfaceConnector(c)).ToList();

            return connectors;
        }

        /// <summary>The element's End connectors, sorted by Id.</summary>
        public static List<Connector> GetEndConnectors(Element element)
            => GetConnectors(element, excludeSurface: true)
                .Where(c => c.ConnectorType == ConnectorType.End)
                .ToList();

        /// <summary>Elements connected to the element through connectors of the given type (default End).</summary>
        public static List<Element> GetConnectedElements(Element element, ConnectorType type = ConnectorType.End)
        {
            var manager = GetConnectorManager(element);
            if (manager == null) return new List<Element>();

            var result = new List<Element>();
            foreach (Connector conn in manager.Connectors)
            {
                // ConnectorType is a flag enum, so a combined mask such as End|Curve accepts a
                // connector of either type.
                if (!type.HasFlag(conn.ConnectorType)) continue;
                if (!conn.IsConnected) continue;
                // AllRefs can list the element's own connectors, which are skipped. A neighbour
                // joined through several connectors appears once per connection.
                foreach (Connector other in conn.AllRefs.OfType<Connector>())
                {
                    if (other.Owner.Id != element.Id)
                        result.Add(other.Owner);
                }
            }
            return result;
        }

        /// <summary>True unless the connector is of type End, Curve or AllModes.</summary>
        public static bool IsSurfaceConnector(Connector c)
        {
            switch (c.ConnectorType)
            {
                case ConnectorType.End:
                case ConnectorType.Curve:
                case ConnectorType.AllModes:
                    return false;
                default:
                    return true;
            }
        }

        #endregion

        #region Tests

        /// <summary>The two connectors are at the same point in space, within the tolerance.</summary>
        public static bool IsCoincidentTo(Connector a, Connector b, double tol = CoincidenceTolerance)
        {
            double d = DistanceToSafe(a, b);
            // An unreadable origin gives NaN, which never counts as coincident.
            return !double.IsNaN(d) && d <= tol;
        }

        /// <summary>The two connectors point in the same direction (BasisZ).</summary>
        public static bool IsCodirectionalTo(Connector a, Connector b)
        {
            XYZ bzA = a.CoordinateSystem.BasisZ;
            XYZ bzB = b.CoordinateSystem.BasisZ;
            // The BasisZ vectors are unit length, so 0.999999 allows about 0.08 degrees of
            // deviation, since acos(0.999999) ≈ 0.0014 rad.
            return bzA.DotProduct(bzB) > 0.999999;
        }

        /// <summary>The two connectors point in opposite directions — the two ends of a straight element.</summary>
        public static bool IsAntiParallelTo(Connector a, Connector b, double tolDot = 0.01)
        {
            if (a == null || b == null) return false;
            try
            {
                // With the default tolDot of 0.01 the dot product must be below -0.99, so the axes
                // must be more than about 171.9 degrees apart.
                return a.CoordinateSystem.BasisZ.DotProduct(b.CoordinateSystem.BasisZ) < -1.0 + tolDot;
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return false;
            }
        }

        /// <summary>Same shape and same dimensions : round with equal radii, rectangular/oval with equal width/height.</summary>
        public static bool IsShapeCompatible(Connector a, Connector b)
        {
            if (a == null || b == null)
                return false;

            try
            {
                if (a.Shape != b.Shape)
                    return false;

                switch (a.Shape)
                {
                    case ConnectorProfileType.Round:
                        return Math.Abs(a.Radius - b.Radius) <= CoincidenceTolerance;
                    case ConnectorProfileType.Rectangular:
                    case ConnectorProfileType.Oval:
                        return Math.Abs(a.Width - b.Width) <= CoincidenceTolerance &&
                               Math.Abs(a.Height - b.Height) <= CoincidenceTolerance;
                    default:
                        // Other profile types match on shape alone, with no size check.
                        return true;
                }
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return false;
            }
        }

        #endregion

        #region Geometry

        /// <summary>Distance between the two connector origins, NaN when unreadable.</summary>
        public static double DistanceToSafe(Connector a, Connector b)
        {
            try
            {
                if (a?.Origin is null || b?.Origin is null)
                    return double.NaN;
                return a.Origin.DistanceTo(b.Origin);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return double.NaN;
            }
        }

        /// <summary>The two connectors belong to the same element.</summary>
        public static bool IsOnSameElement(Connector a, Connector b) => a.Owner.Id == b.Owner.Id;

        /// <summary>Same element and same connector Id — the very same connector.</summary>
        public static bool IsSameConnector(Connector a, Connector b)
            => IsOnSameElement(a, b) && a.Id == b.Id;

        /// <summary>Connector closest to a reference point (null when none has an origin).</summary>
        public static Connector NearestConnector(IEnumerable<Connector> connectors, XYZ point)
        {
            Connector nearest = null;
            // The first connector with an origin always beats MaxValue. On ties the earlier
            // connector is kept, which is the lowest Id for lists from GetConnectors.
            double best = double.MaxValue;
            foreach (Connector conn in connectors)
            {
                if (conn?.Origin is null) continue;
                double d = conn.Origin.DistanceTo(point);
                if (d < best)
                {
                    best = d;
                    nearest = conn;
                }
            }
            return nearest;
        }

        /// <summary>Connector farthest from a reference point (null when none has an origin).</summary>
        public static Connector FarthestConnector(IEnumerable<Connector> connectors, XYZ point)
        {
            Connector farthest = null;
            // Distances are never negative, so -1 lets the first connector with an origin win.
            double best = -1.0;
            foreach (Connector conn in connectors)
            {
                if (conn?.Origin is null) continue;
                double d = conn.Origin.DistanceTo(point);
                if (d > best)
                {
                    best = d;
                    farthest = conn;
                }
            }
            return farthest;
        }

        /// <summary>
        /// The closest connector pair between two elements (End
        /// connectors only).
        /// </summary>
        public static Connector[] ClosestConnectorPair(Element a, Element b)
        {
            var aEnds = GetEndConnectors(a);
            var bEnds = GetEndConnectors(b);

            Connector bestA = null;
            Connector bestB = null;
            double best = double.MaxValue;

            foreach (Connector ca in aEnds)
            {
                foreach (Connector cb in bEnds)
                {
                    double d = ca.Origin.DistanceTo(cb.Origin);
                    if (d < best) { best = d; bestA = ca; bestB = cb; }
                }
            }

            // Always two slots. Both are null when either element has no End connectors.
            return new[] { bestA, bestB };
        }

        #endregion

        #region Actions

        /// <summary>
        /// Disconnects a connector from its neighbour and returns that
        /// neighbour (null when not connected).
        /// </summary>
        public static Connector DisconnectAndReturnNeighbor(Connector connector)
        {
            if (connector == null || !connector.IsConnected)
                return null;

            Connector neighbor = null;
            try
            {
                // Only a connector owned by a different element counts as the neighbour.
                neighbor = connector.AllRefs.OfType<Connector>()
                    .FirstOrDefault(c => c.Owner.Id != connector.Owner.Id);
                if (neighbor != null)
                    connector.DisconnectFrom(neighbor);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
            }

            // A failed DisconnectFrom is swallowed and the neighbour found is still returned, so a
            // non-null result does not prove the link was removed.
            return neighbor;
        }

        /// <summary>
        /// Aligns the rolling of the straight element (toBeRolled) on the
        /// rolling of the other one (main) by rotating it about the axis
        /// of its connector.
        /// </summary>
        public static void AlignStraightRoll(Connector main, Connector toBeRolled)
        {
            if (main == null || toBeRolled == null)
                return;

            Document doc = main.Owner.Document;

            // This is main's BasisX, the roll reference, despite its name.
            XYZ bzMain = main.CoordinateSystem.BasisX;
            XYZ bxTbr = toBeRolled.CoordinateSystem.BasisX;
            XYZ axis = toBeRolled.CoordinateSystem.BasisZ;

            // Projects main's X axis onto the plane perpendicular to toBeRolled's axis, so only
            // rotation about that axis is measured.
            XYZ projected = bzMain - axis.Multiply(bzMain.DotProduct(axis));
            // If main's X axis is parallel to the roll axis, no roll angle is defined and nothing
            // is rotated.
            if (projected.IsZeroLength())
                return;
            projected = projected.Normalize();

            double cos = projected.DotProduct(bxTbr);
            // Rounding can push the dot product slightly past ±1, and Acos would then return NaN.
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            double angle = Math.Acos(cos);

            // Already aligned, so the rotation is skipped.
            if (angle < 1e-9)
                return;

            // The sign of (projected × bxTbr)·axis tells which way bxTbr lies from projected about
            // the axis.
            if (projected.CrossProduct(bxTbr).DotProduct(axis) < 0)
                angle = -angle;

            Transform tbrCs = toBeRolled.CoordinateSystem;
            Line axisLine = Line.CreateBound(tbrCs.Origin, tbrCs.Origin + axis);
            // Rotating by -angle brings toBeRolled's BasisX onto the projected direction. This
            // moves the whole owner element and needs an open transaction.
            ElementTransformUtils.RotateElement(doc, toBeRolled.Owner.Id, axisLine, -angle);
        }

        #endregion

        #region FentaRel additions

        /// <summary>
        /// The other fabrication part sitting on this connector — when it is
        /// a union or a coupling.
        /// </summary>
        public static FabricationPart GetCouplingNeighbor(Connector connector)
        {
            if (connector == null || !connector.IsConnected)
                return null;

            // Only connectors owned by a fabrication part can yield a coupling neighbour.
            var owner = connector.Owner as FabricationPart;
            if (owner == null)
                return null;

            foreach (Connector other in connector.AllRefs.OfType<Connector>())
            {
                if (other.Owner.Id == owner.Id)
                    continue;

                if (other.Owner is FabricationPart fp && IsUnionOrCoupling(fp))
                    return fp;
            }

            return null;
        }

        /// <summary>
        /// The fabrication part's length dimension : the one named "Length",
        /// else the one whose value equals the centre-line length. Ignores
        /// width/diameter/angle-like dimensions. Null when none is found.
        /// </summary>
        public static FabricationDimensionDefinition FindLengthDimension(FabricationPart part)
        {
            try
            {
                double length = part.CenterlineLength;
                FabricationDimensionDefinition best = null;
                double bestDiff = double.MaxValue;

                foreach (FabricationDimensionDefinition def in part.GetDimensions())
                {
                    try
                    {
                        // A null name becomes empty and still competes on value.
                        string name = def.Name ?? "";

                        // An exact "Length" name, in any case, wins at once without a value
                        // comparison.
                        if (name.Equals("Length", StringComparison.OrdinalIgnoreCase))
                            return def;

                        if (name.IndexOf("width", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("depth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("height", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("diameter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("radius", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("angle", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;

                        // Among the names not excluded, the dimension whose value is nearest the
                        // centre-line length is kept.
                        double diff = Math.Abs(part.GetDimensionValue(def) - length);
                        if (diff < bestDiff)
                        {
                            bestDiff = diff;
                            best = def;
                        }
                    }
                    catch (Exception ex) when (!(ex is RegenerationFailedException))
                    {
                        // skip unreadable dimension
                    }
                }

                // 0.005 ft is about 0.06 inch. bestDiff stays at MaxValue when nothing was
                // readable, which gives null.
                return bestDiff < 0.005 ? best : null;
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return null;
            }
        }

        /// <summary>
        /// True when the part still has a connector other than the given
        /// one that is connected (true as well when unreadable).
        /// </summary>
        public static bool HasOtherLiveConnections(FabricationPart part, Connector except)
        {
            try
            {
                // All connector types are checked, not only End connectors.
                foreach (Connector c in part.ConnectorManager.Connectors)
                {
                    // A null except means every connector is checked.
                    if (except != null && IsSameConnector(c, except))
                        continue;
                    if (c.IsConnected)
                        return true;
                }
                return false;
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return true;
            }
        }

        /// <summary>
        /// True when the fabrication part is a union or a coupling — shorter
        /// than one inch, not a hanger, with two shape-compatible end connectors.
        /// </summary>
        public static bool IsUnionOrCoupling(FabricationPart fp)
        {
            if (fp == null)
                return false;
            try
            {
                if (fp.IsAHanger())
                    return false;
                // The length must be strictly below one inch. A part exactly one inch long is
                // rejected.
                if (fp.CenterlineLength >= OneInch)
                    return false;

                var ends = GetEndConnectors(fp);
                // Exactly two End connectors are required. Surface connectors are already filtered
                // out by GetEndConnectors.
                if (ends.Count != 2)
                    return false;

                return IsShapeCompatible(ends[0], ends[1]);
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                return false;
            }
        }

        #endregion
    }
}
