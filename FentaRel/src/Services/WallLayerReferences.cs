/*
 * Finds references to the layer planes of a straight-line wall (centerline, finish faces, core
 * faces) and tags each with a signed offset measured from the line's start point along the wall's
 * exterior direction. Offsets comes first and reads the planned offsets from the wall type.
 * Resolve then moves them all by one amount if the measured exterior side face disagrees. For each
 * requested kind, candidates come from the side faces HostObjectUtils reports and from parallel
 * planar solid faces at that offset. Only if both yield nothing are references parsed from stable
 * strings over a range of tags. Add drops duplicates by stable representation, and Same compares
 * every offset within PositionTolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    // ----------------------------------------------------------------------
    // Stable references to the layer planes of a compound-structure wall.
    //
    // The offset of each plane comes from the wall type
    // (CompoundStructure.GetOffsetForLocationLine).
    //
    // The references themselves come from two sources, in order:
    //
    //   1. Geometry enumeration. A host's Solid carries its side faces with
    //      Face.Reference, and HostObjectUtils.GetSideFaces returns the
    //      wall's exterior and interior side faces. A face lying at a
    //      plane's offset is that plane's reference.
    //
    //   2. Reference tags parsed from the wall's stable representation,
    //      probed with a guessed tag first and then the whole range.
    // ----------------------------------------------------------------------

    internal static class WallLayerReferences
    {
        /// <summary>
        /// Used by Same for every offset match and as the threshold for the exterior shift in
        /// Resolve.
        /// </summary>
        private const double PositionTolerance = 1.0 / 768;   // 1/64 in, in feet

        /// <summary>
        /// Every reference the wall offers for the requested kinds. A kind
        /// is left out when the wall has no core for it or no reference
        /// could be read; the warning callback is told why.
        /// </summary>
        internal static List<WallPlane> Resolve(Wall wall, IEnumerable<WallPlaneKind> kinds,
                                                Action<WallPlaneKind, string> warn)
        {
            List<WallPlane> result = new List<WallPlane>();
            // Walls with no location curve or a curved one (for example an arc wall) get an empty
            // list, so callers never see a partial result for them.
            if (wall == null || !(wall.Location is LocationCurve lc) || !(lc.Curve is Line line))
                return result;

            // All offsets are signed distances from this start point along the exterior direction,
            // so positive values lie toward the exterior side.
            XYZ origin = line.GetEndPoint(0);
            XYZ exterior = wall.Orientation;              // toward the exterior face
            // A zero orientation cannot define the measuring direction, so nothing is resolved.
            if (exterior == null || exterior.IsZeroLength()) return result;
            exterior = exterior.Normalize();

            bool hasCore;
            int layerCount, firstCore, lastCore;
            Dictionary<WallPlaneKind, double> offset = Offsets(wall, out hasCore, out layerCount,
                                                               out firstCore, out lastCore);

            // Geometry faces and both side-face lists are gathered once and reused for every
            // requested kind.
            List<FaceAt> faces = ReferencedFaces(wall, origin, exterior);
            List<Reference> manifestExterior = SideFaces(wall, ShellLayerType.Exterior);
            List<Reference> manifestInterior = SideFaces(wall, ShellLayerType.Interior);

            // When the measured exterior side face is away from the type's
            // exterior finish offset, shift every plane by that difference.
            double? analyticalExterior = PlaneOffset(wall, manifestExterior, origin, exterior);
            if (analyticalExterior.HasValue)
            {
                // Example: the type puts the exterior finish at 0.25 ft but the measured face is
                // at 0.30 ft. The delta of 0.05 exceeds the tolerance, so every offset moves by
                // 0.05, and a core exterior at 0.10 becomes 0.15. The keys are copied with ToList
                // because changing a dictionary while enumerating its Keys throws.
                double delta = analyticalExterior.Value - offset[WallPlaneKind.FinishExterior];
                if (Math.Abs(delta) > PositionTolerance)
                    foreach (WallPlaneKind key in offset.Keys.ToList())
                        offset[key] += delta;
            }

            // Distinct keeps a duplicated kind from producing two planes.
            foreach (WallPlaneKind kind in kinds.Distinct())
            {
                bool coreKind = kind == WallPlaneKind.CoreCenter
                                || kind == WallPlaneKind.CoreExterior
                                || kind == WallPlaneKind.CoreInterior;
                if (coreKind && !hasCore)
                {
                    warn?.Invoke(kind, $"Wall {wall.Id.Value} ({wall.WallType?.Name}): this wall type has no core to reference; skipped.");
                    continue;
                }

                // Offsets fills all six kinds, so this lookup succeeds for every kind it names.
                WallPlane plane = new WallPlane { Kind = kind, Offset = offset[kind] };

                // A core plane that coincides with a finish face or the wall
                // center is treated as that plane.
                WallPlaneKind bound = kind;
                // Only the search target changes. plane.Kind stays the requested kind, while bound
                // picks which side-face list is scanned and which tag is guessed first.
                if (kind == WallPlaneKind.CoreExterior && Same(offset[kind], offset[WallPlaneKind.FinishExterior])) bound = WallPlaneKind.FinishExterior;
                else if (kind == WallPlaneKind.CoreInterior && Same(offset[kind], offset[WallPlaneKind.FinishInterior])) bound = WallPlaneKind.FinishInterior;
                else if (kind == WallPlaneKind.CoreCenter && Same(offset[kind], offset[WallPlaneKind.WallCenter])) bound = WallPlaneKind.WallCenter;

                // Side-face lists are used only for the two finish planes. Other planes rely on
                // solid faces and parsed tags.
                if (bound == WallPlaneKind.FinishExterior) AddAtOffset(plane, wall, manifestExterior, origin, exterior);
                if (bound == WallPlaneKind.FinishInterior) AddAtOffset(plane, wall, manifestInterior, origin, exterior);

                // Faces already added from the side lists may match here again; Add discards them
                // because their stable strings are equal.
                foreach (FaceAt face in faces)
                    if (Same(face.Offset, plane.Offset))
                        Add(plane, wall.Document, face.Reference);

                // Only geometry-derived candidates mark a plane certain. References parsed from
                // tags below never set this flag.
                plane.Certain = plane.Candidates.Count > 0;

                // Every tag is parsed and offered to Add. Tags that fail to parse give null, and
                // Add ignores null.
                if (!plane.Certain)
                    foreach (int tag in ReferencePlaneTags(bound, layerCount, firstCore, lastCore))
                        Add(plane, wall.Document, Parse(wall, tag));

                if (plane.Candidates.Count > 0)
                    result.Add(plane);
                else
                    warn?.Invoke(kind, $"Wall {wall.Id.Value}: no {Describe(kind)} reference could be read; skipped.");
            }
            return result;
        }

        /// <summary>
        /// The default arm covers CoreInterior and any value not listed.
        /// </summary>
        internal static string Describe(WallPlaneKind kind) => kind switch
        {
            WallPlaneKind.WallCenter => "wall centerline",
            WallPlaneKind.CoreCenter => "center of core",
            WallPlaneKind.FinishExterior => "exterior wall face",
            WallPlaneKind.FinishInterior => "interior wall face",
            WallPlaneKind.CoreExterior => "exterior core face",
            _ => "interior core face",
        };

        // --- geometry ---------------------------------------------------

        private static Dictionary<WallPlaneKind, double> Offsets(Wall wall, out bool hasCore,
            out int layerCount, out int firstCore, out int lastCore)
        {
            // These are the defaults when no compound structure is available: core planes equal
            // the finish planes, for example ±0.25 ft for a 0.5 ft wall.
            double half = wall.Width / 2.0;
            var result = new Dictionary<WallPlaneKind, double>
            {
                [WallPlaneKind.WallCenter] = 0,
                [WallPlaneKind.FinishExterior] = half,
                [WallPlaneKind.FinishInterior] = -half,
                [WallPlaneKind.CoreCenter] = 0,
                [WallPlaneKind.CoreExterior] = half,
                [WallPlaneKind.CoreInterior] = -half,
            };
            hasCore = false;
            layerCount = 0;
            firstCore = -1;
            lastCore = -1;

            // Only Basic wall types are asked for a compound structure; any other kind keeps the
            // width-based defaults.
            CompoundStructure cs = wall.WallType is WallType wt && wt.Kind == WallKind.Basic
                ? wt.GetCompoundStructure()
                : null;
            if (cs == null) return result;       // a flat wall: core == finish

            IList<CompoundStructureLayer> layers = cs.GetLayers();
            layerCount = layers.Count;
            firstCore = cs.GetFirstCoreLayerIndex();
            lastCore = cs.GetLastCoreLayerIndex();
            // A core needs at least one layer and a valid first-to-last index range. Without it,
            // the core offsets below are never queried and stay at the defaults.
            hasCore = layerCount > 0 && firstCore >= 0 && lastCore >= firstCore;

            try
            {
                result[WallPlaneKind.WallCenter] = cs.GetOffsetForLocationLine(WallLocationLine.WallCenterline);
                result[WallPlaneKind.FinishExterior] = cs.GetOffsetForLocationLine(WallLocationLine.FinishFaceExterior);
                result[WallPlaneKind.FinishInterior] = cs.GetOffsetForLocationLine(WallLocationLine.FinishFaceInterior);
                if (hasCore)
                {
                    result[WallPlaneKind.CoreCenter] = cs.GetOffsetForLocationLine(WallLocationLine.CoreCenterline);
                    result[WallPlaneKind.CoreExterior] = cs.GetOffsetForLocationLine(WallLocationLine.CoreExterior);
                    result[WallPlaneKind.CoreInterior] = cs.GetOffsetForLocationLine(WallLocationLine.CoreInterior);
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Fall back to summing the layer widths.
                if (hasCore)
                {
                    // Example: layers 0.05, 0.20, 0.05 with the core at index 1 give total 0.30,
                    // ext 0.05 and inn 0.05. That yields finishes at ±0.15, core faces at 0.10 and
                    // -0.10, and core center 0. Values assigned before the exception are kept, and
                    // without a core nothing here runs.
                    double total = layers.Sum(l => l.Width);
                    double ext = 0, inn = 0;
                    for (int i = 0; i < firstCore; i++) ext += layers[i].Width;
                    for (int i = lastCore + 1; i < layers.Count; i++) inn += layers[i].Width;
                    result[WallPlaneKind.FinishExterior] = total / 2;
                    result[WallPlaneKind.FinishInterior] = -total / 2;
                    result[WallPlaneKind.CoreExterior] = total / 2 - ext;
                    result[WallPlaneKind.CoreInterior] = -total / 2 + inn;
                    result[WallPlaneKind.CoreCenter] = (result[WallPlaneKind.CoreExterior] + result[WallPlaneKind.CoreInterior]) / 2;
                }
            }
            return result;
        }

        /// <summary>
        /// Inclusive, so two offsets exactly one tolerance apart count as the same plane.
        /// </summary>
        private static bool Same(double a, double b) => Math.Abs(a - b) <= PositionTolerance;

        /// <summary>
        /// One planar solid face parallel to the exterior direction, with its signed offset and its
        /// reference.
        /// </summary>
        private sealed class FaceAt
        {
            internal double Offset;
            internal Reference Reference;
        }

        private static List<FaceAt> ReferencedFaces(Wall wall, XYZ origin, XYZ exterior)
        {
            var result = new List<FaceAt>();
            try
            {
                // ComputeReferences is required for Face.Reference to be filled; faces without a
                // reference are skipped below.
                var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true };
                GeometryElement geometry = wall.get_Geometry(options);
                if (geometry == null) return result;
                foreach (GeometryObject go in geometry)
                {
                    if (!(go is Solid solid)) continue;
                    foreach (object o in solid.Faces)
                    {
                        if (!(o is PlanarFace face) || face.Reference == null) continue;
                        if (!DimensionReferenceMath.Parallel(face.FaceNormal.DotProduct(exterior)))
                            continue;
                        // Because the face is parallel to the measuring direction, any point on it
                        // projects to the same distance, so its Origin is enough.
                        result.Add(new FaceAt
                        {
                            Offset = (face.Origin - origin).DotProduct(exterior),
                            Reference = face.Reference,
                        });
                    }
                }
            }
            catch { /* no resolvable geometry in this context; reference planes still answer */ }
            // Empty when the wall has no retrievable geometry, which makes Resolve fall back on
            // parsed tags.
            return result;
        }

        private static List<Reference> SideFaces(Wall wall, ShellLayerType side)
        {
            try
            {
                // A null result becomes an empty list, null entries are dropped, and any exception
                // also gives an empty list.
                return HostObjectUtils.GetSideFaces(wall, side)?
                    .Where(r => r != null).ToList() ?? new List<Reference>();
            }
            catch
            {
                return new List<Reference>();
            }
        }

        /// <summary>
        /// Returns the offset of the first side face that resolves to a parallel planar face, or
        /// null if none does. Each reference's exception is swallowed so one bad reference does not
        /// stop the scan.
        /// </summary>
        private static double? PlaneOffset(Wall wall, List<Reference> side, XYZ origin, XYZ exterior)
        {
            foreach (Reference r in side)
                try
                {
                    if (wall.GetGeometryObjectFromReference(r) is PlanarFace face
                        && DimensionReferenceMath.Parallel(face.FaceNormal.DotProduct(exterior)))
                        return (face.Origin - origin).DotProduct(exterior);
                }
                catch { }
            return null;
        }

        /// <summary>
        /// Adds only the side faces lying within tolerance of the plane's current, possibly
        /// shifted, offset.
        /// </summary>
        private static void AddAtOffset(WallPlane plane, Wall wall, List<Reference> side,
                                        XYZ origin, XYZ exterior)
        {
            foreach (Reference r in side)
                try
                {
                    if (wall.GetGeometryObjectFromReference(r) is PlanarFace face
                        && DimensionReferenceMath.Parallel(face.FaceNormal.DotProduct(exterior))
                        && Same((face.Origin - origin).DotProduct(exterior), plane.Offset))
                        Add(plane, wall.Document, r);
                }
                catch { }
        }

        /// <summary>
        /// Duplicates are detected by comparing stable representations. A reference whose
        /// conversion throws is skipped rather than added.
        /// </summary>
        private static void Add(WallPlane plane, Document document, Reference reference)
        {
            if (reference == null) return;
            try
            {
                string stable = reference.ConvertToStableRepresentation(document);
                if (!plane.Candidates.Any(c => c.ConvertToStableRepresentation(document) == stable))
                    plane.Candidates.Add(reference);
            }
            catch { }
        }

        // --- reference planes -------------------------------------------

        private static Reference Parse(Wall wall, int tag)
        {
            try
            {
                // The string is built from the wall's UniqueId and the tag. A parse failure
                // returns null, which Add ignores.
                return Reference.ParseFromStableRepresentation(wall.Document,
                    wall.UniqueId + ":-9999:" + tag.ToString(CultureInfo.InvariantCulture) + ":SURFACE");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The guessed tag for each kind comes first, then every other tag
        /// in the compound's plausible range.
        /// </summary>
        private static IEnumerable<int> ReferencePlaneTags(WallPlaneKind kind, int layerCount,
                                                           int firstCore, int lastCore)
        {
            // Example: layerCount 3, firstCore 1 and lastCore 1 add 1 and 2, then 1 and 2 again,
            // giving boundaries {1, 2}.
            var all = new SortedSet<int>();
            for (int i = 1; i < layerCount; i++) all.Add(i);
            if (firstCore >= 0) all.Add(firstCore);
            if (lastCore >= 0) all.Add(lastCore + 1);
            List<int> boundaries = all.ToList();

            // With those boundaries the guesses are: WallCenter 1, CoreCenter 4, CoreExterior 2,
            // CoreInterior 3, FinishExterior 2, FinishInterior 3. Math.Max turns a missing index
            // (-1) into an offset of 0, giving 2.
            int guess = kind switch
            {
                WallPlaneKind.WallCenter => 1,
                WallPlaneKind.CoreCenter => 2 + boundaries.Count,
                WallPlaneKind.CoreExterior => 2 + Math.Max(0, boundaries.IndexOf(firstCore)),
                WallPlaneKind.CoreInterior => 2 + Math.Max(0, boundaries.IndexOf(lastCore + 1)),
                WallPlaneKind.FinishExterior => 2,
                _ => 1 + boundaries.Count,
            };
            yield return guess;

            // Example: layerCount 3 gives last 8, so after the guess every tag from 0 to 8 except
            // the guess is yielded. The guess is always yielded first and therefore becomes the
            // first parsed candidate.
            int last = Math.Max(guess, layerCount + 5);
            for (int tag = 0; tag <= last; tag++)
                if (tag != guess)
                    yield return tag;
        }
    }
}
