/*
 * Nested helper types for the sleeve service, in three groups. The first is a failures
 * preprocessor. It deletes duplicate-value warnings and any warning whose text mentions rotating.
 * It resolves matching rotate errors by deleting the failing elements, and it records the ids it
 * deleted. The second group is plain holders for gang penetrations, dimension walls, footing hosts
 * and candidates, and pending carry-overs. The third reads geometry: FootingHost gathers its
 * solids once, and SolidFaces splits a solid into cylinders and planes, whose sizes Measure writes
 * into a SleeveFrame for Shows to compare against requested sizes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services;

public partial class SleeveService
{
    public partial class SwallowRotateFailuresPreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// Gets the failing ids of each failure resolved by deletion; nothing here clears it, so
        /// reusing one instance keeps adding to the list.
        /// </summary>
        public List<ElementId> DeletedElementIds { get; } = new();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            bool resolved = false;

            IList<FailureMessageAccessor> failures;
            try
            {
                failures = a.GetFailureMessages();
            }
            catch
            {
                // If the messages cannot be read, returning Continue leaves every failure to
                // Revit's normal handling.
                return FailureProcessingResult.Continue;
            }

            // Duplicate-value warnings are deleted. Only a Warning: an Error must still fail loud.
            foreach (FailureMessageAccessor f in failures)
            {
                string desc;
                // An unreadable description becomes empty, so the rotate text check below just
                // skips that message.
                try { desc = f.GetDescriptionText() ?? ""; } catch { desc = ""; }

                // Errors from the duplicate-value check are swallowed, so the same message still
                // gets the rotate check.
                try
                {
                    if (f.GetSeverity() == FailureSeverity.Warning &&
                        f.GetFailureDefinitionId() == BuiltInFailures.GeneralFailures.DuplicateValue)
                    {
                        a.DeleteWarning(f);
                        resolved = true;
                        continue;
                    }
                }
                catch
                {
                }

                // Only messages whose text contains "rotate", in any letter case, are handled past
                // this point; all others stay untouched.
                if (desc.IndexOf("rotate", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                FailureSeverity sev;
                // If the severity cannot be read, the message is left alone.
                try { sev = f.GetSeverity(); }
                catch { continue; }

                try
                {
                    if (sev == FailureSeverity.Warning)
                    {
                        a.DeleteWarning(f);
                        resolved = true;
                        continue;
                    }

                    // A non-warning rotate failure is resolved only when it offers deletion of
                    // elements; otherwise it is left for Revit to report.
                    if (f.HasResolutionOfType(FailureResolutionType.DeleteElements))
                    {
                        List<ElementId>? fail = null;
                        try
                        {
                            fail = f.GetFailingElementIds()?.ToList();
                        }
                        catch
                        {
                        }

                        // With LimitToElementIds set, deletion happens only if at least one
                        // failing id is in it; a failure whose ids could not be read is skipped.
                        if (LimitToElementIds != null &&
                            (fail == null || !fail.Any(id => LimitToElementIds.Contains(id))))
                        {
                            continue;
                        }

                        f.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                        a.ResolveFailure(f);
                        resolved = true;
                        // The ids are added only after ResolveFailure returned, since an exception
                        // jumps past this to the empty catch.
                        if (fail != null)
                            DeletedElementIds.AddRange(fail);
                    }
                }
                catch
                {
                }
            }

            // ProceedWithCommit is returned once any warning was deleted or any failure resolved;
            // otherwise Continue.
            return resolved ? FailureProcessingResult.ProceedWithCommit
                            : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Plain field holder for one sleeve taking part in a gang; the nullable box, frame and host
    /// wall fields may stay unset.
    /// </summary>
    internal sealed class GangPen
    {
        public ElementId SleeveId;
        public string MepUid;
        public string HostKey;
        public XYZ Axis;
        public XYZ? BoxMin;
        public XYZ? BoxMax;
        public double LenFt;
        public SleeveFrame? Frame;
        public bool Existing;
        public List<string> Members;
        public object? HostWall;
    }

    private sealed class DimWallEntry
    {
        public Wall Wall = null!;
        public RevitLinkInstance? LinkInstance;  // null = host
        public Line WorldLine = null!;
    }

    private sealed class FootingHost
    {
        internal Element Element;
        internal string LinkUid;
        internal Transform ToWorld;
        internal BoundingBoxXYZ Box;
        internal List<Solid> Solids;
        /// <summary>
        /// Set once ReadSolids has run, after which the cached list is returned as is, even when a
        /// failed read left it empty.
        /// </summary>
        internal bool Read;

        /// <summary>
        /// Lazy, cached solids only; nested geometry instances are walked recursively.
        /// </summary>
        internal List<Solid> ReadSolids()
        {
            if (Read) return Solids;
            // Read is set before the geometry call, so a read that throws is not retried later.
            Read = true;
            Solids = new List<Solid>();
            try
            {
                GeometryElement geometry = Element.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false,
                    ComputeReferences = false
                });
                void Collect(GeometryElement g)
                {
                    if (g == null) return;
                    foreach (GeometryObject o in g)
                    {
                        // Solids without faces or with volume at most 1e-9 are dropped; geometry
                        // instances are expanded by recursing into their instance geometry.
                        if (o is Solid s && s.Faces.Size > 0 && s.Volume > 1e-9) Solids.Add(s);
                        else if (o is GeometryInstance instance) Collect(instance.GetInstanceGeometry());
                    }
                }
                Collect(geometry);
            }
            catch
            {
                // Any exception empties the list, so callers get either all solids or none.
                Solids.Clear();
            }
            return Solids;
        }
    }

    private sealed class FootingCandidate
    {
        internal FootingHost Host;
        internal XYZ Center;
        internal XYZ Axis;
        internal double Diameter;
        internal double Length;
        internal FootingSleeveIdentity Identity;
    }

    internal sealed class SleeveFrame
    {
        internal XYZ Center;
        internal XYZ Axis;
        internal double GeomLengthFt;
        internal double SolidD, SolidW, SolidH;
        /// <summary>
        /// True when the axis lies within about 26 degrees of vertical, since |Z| &gt; 0.9.
        /// </summary>
        internal bool Floor => Math.Abs(Axis.Z) > 0.9;

        internal bool Shows(double d, double w, double h)
        {
            // A round request is d > 0 with w or h not positive, for example d = 0.5, w = 0, h =
            // 0; it matches only a solid whose SolidD is within FootingTolerance of 0.5.
            if (d > 0 && (w <= 0 || h <= 0))
                return SolidD > 0 && Math.Abs(SolidD - d) <= FootingTolerance;
            // Every other request, including one with d, w and h all positive, counts as
            // rectangular: the solid must have no diameter and both sides within tolerance.
            return SolidD <= 0 && Math.Abs(SolidW - w) <= FootingTolerance
                && Math.Abs(SolidH - h) <= FootingTolerance;
        }
    }

    /// <summary>The cylinder and plane faces a sleeve solid is made of.</summary>
    private sealed class SolidFaces
    {
        private readonly List<(XYZ Axis, double Radius)> _cylinders = new();
        private readonly List<(XYZ Normal, XYZ Origin, int Loops)> _planes = new();

        /// <summary>Read any solid made of plain cylinders and plain planes. Any face that is
        /// neither a cylinder nor a plane refuses the whole read.</summary>
        internal static SolidFaces? Read(Element e)
        {
            try
            {
                GeometryElement? g = e.get_Geometry(new Options());
                if (g == null) return null;

                SolidFaces faces = new();
                foreach (GeometryObject geo in g)
                {
                    Solid? s = geo as Solid;
                    // Non-solid objects are skipped and, unlike FootingHost, geometry instances
                    // are not expanded.
                    if (s == null || s.Faces.Size == 0) continue;
                    foreach (Face face in s.Faces)
                    {
                        if (face is CylindricalFace cyl)
                            faces._cylinders.Add((cyl.Axis.Normalize(), cyl.get_Radius(0).GetLength()));
                        else if (face is PlanarFace pl)
                            faces._planes.Add((pl.FaceNormal.Normalize(), pl.Origin, pl.EdgeLoops.Size));
                        else
                            return null; // a foreign face
                    }
                }
                // A geometry with no cylinder or plane faces at all gives null.
                return faces._cylinders.Count + faces._planes.Count == 0 ? null : faces;
            }
            catch { return null; }
        }

        /// <summary>The axis of the first cylinder, else the normal of the first plane with more
        /// than one edge loop, else null.</summary>
        internal XYZ? Bore()
        {
            if (_cylinders.Count > 0) return _cylinders[0].Axis;
            // A plane with more than one edge loop has a hole through it; FirstOrDefault gives
            // null when there is no such plane.
            return _planes.Where(p => p.Loops > 1).Select(p => p.Normal).FirstOrDefault();
        }

        /// <summary>
        /// Opposite directions count as parallel too; a dot product above 0.999 between unit
        /// vectors allows about 2.6 degrees.
        /// </summary>
        private static bool Parallel(XYZ a, XYZ b) => Math.Abs(a.DotProduct(b)) > 0.999;

        /// <summary>Keep ONLY the cylinders along the axis and ONLY the planes along it or across
        /// it, and measure the diameter, width and height. Any off-axis cylinder or any plane in
        /// none of the three directions refuses the measurement.</summary>
        internal bool Measure(SleeveFrame f)
        {
            XYZ n = f.Axis;
            // The in-plane axes u and v are made from the bore axis n. When n is near vertical
            // (|Z| > 0.9), X projected square to n is used as u. Otherwise u is n turned a quarter
            // turn in plan, for example n = (1,0,0) gives u = (0,1,0).
            XYZ u = Math.Abs(n.Z) > 0.9 ? (XYZ.BasisX - n * n.X).Normalize() : new XYZ(-n.Y, n.X, 0).Normalize();
            // v completes the frame; for n = (1,0,0) and u = (0,1,0), v = (0,0,1).
            XYZ v = n.CrossProduct(u).Normalize();

            if (_cylinders.Any(c => !Parallel(c.Axis, n))) return false;
            if (_planes.Any(p => !Parallel(p.Normal, n) && !Parallel(p.Normal, u)
                              && !Parallel(p.Normal, v))) return false;

            // The largest radius gives the diameter; with no cylinders it is 0, which Shows reads
            // as a rectangular solid.
            f.SolidD = _cylinders.Count > 0 ? 2.0 * _cylinders.Max(c => c.Radius) : 0;
            f.SolidW = Extent(u);
            f.SolidH = Extent(v);
            return true;
        }

        private double Extent(XYZ direction)
        {
            List<double> d = _planes.Where(p => Parallel(p.Normal, direction))
                .Select(p => p.Origin.DotProduct(direction)).ToList();
            // The plane origins are projected onto the direction and the spread between the
            // outermost two is taken. For example, planes at -0.3 and 0.2 give 0.5; with fewer
            // than two planes the extent is 0.
            return d.Count <= 1 ? 0 : d.Max() - d.Min();
        }
    }

    /// <summary>A pending carry-over of a sleeve's members and frame.</summary>
    private sealed class CarryOver
    {
        internal string DocKey;
        internal string TypeUid;
        internal string SleeveUid;
        /// <summary>
        /// Being a set, repeated member ids collapse to one entry.
        /// </summary>
        internal HashSet<string> Uids;
        internal bool Gang;
        internal bool Floor;
        internal bool Picked;
        internal double[] Center, Axis;
        internal double[] Own;
        internal DateTime At;
    }
}
