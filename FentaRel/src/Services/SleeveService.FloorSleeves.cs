/*
 * Works out where duct and pipe runs cross slabs and walls, and places floor sleeves at those
 * crossings, either as family instances or as DirectShape solids, using the class's shared
 * document, settings and DirectShape switch. A slab crossing is reduced to a FloorEntry (real, or
 * synthetic for a level Z), a centre is solved from the run's curve or box, and PlaceFloorSleeve
 * then creates, moves, re-levels, turns, sizes and stamps the sleeve in that order. The wall
 * helpers project points onto a wall's mid-plane from its side faces, and measure thickness, run
 * direction and solid overlap depth for callers elsewhere in the class. Nearly every Revit call is
 * wrapped so that a failure gives null, 0 or -1 rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
    /// <summary>
    /// Core service for placing damper sleeves through walls and floors
    /// </summary>
    public partial class SleeveService
    {
        /// <summary>Synthetic FloorEntry for a level-decision point. IsLinked = true plus an identity
        /// transform makes the placement math treat the Z as already in host space. The entry is a
        /// 1 ft slab whose top sits on the level Z, with no floor and no world bounding box.</summary>
        private static FloorEntry CreateSyntheticLevelFloorEntry(double levelZ) {
            // Example: levelZ = 10 ft gives TopZ 10, BottomZ 9 and a mid-depth of 9.5, so sleeve
            // math that centres on mid-depth sits half a foot below the level.
            return new FloorEntry {
                Floor         = null,
                LevelId       = ElementId.InvalidElementId,
                IsLinked      = true,
                LinkTransform = Transform.Identity,
                Thickness     = 1.0d,
                TopZ          = levelZ,
                BottomZ       = levelZ - 1.0d,
                WorldBBox     = null
            };
        }

        /// <summary>
        /// Where the run of an MEP element meets a slab:
        ///   (a) a horizontal run whose Z lies within the slab's Z range gives its midpoint at slab mid-depth;
        ///   (b) a sloped or vertical run is solved where its line meets the slab mid-plane;
        ///   (c) an element without a location curve uses its bounding-box XY centre when the box overlaps
        ///       the slab in Z.
        /// Returns null when the element does not reach the slab.
        /// </summary>
        private static XYZ ComputeSlabPenetrationCenter(Element mep, FloorEntry entry) {
            // Mid-depth of the slab; the sloped and bounding-box cases use it as the returned Z.
            double faceZ = (entry.TopZ + entry.BottomZ) * 0.5;
            try {
                LocationCurve lc = mep.Location as LocationCurve;
                if (lc?.Curve is Curve c) {
                    XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                    // Ends within 1e-6 ft in Z count as level; this also keeps the sloped branch
                    // from dividing by a near-zero rise.
                    if (Math.Abs(p1.Z - p0.Z) < 1e-6) {
                        // Horizontal run: refuse only when its Z is outside the slab's Z range.
                        double zTarget = p0.Z;
                        double slabZLow  = Math.Min(entry.TopZ, entry.BottomZ);
                        double slabZHigh = Math.Max(entry.TopZ, entry.BottomZ);
                        // The 0.001 ft tolerance lets a run lying exactly on the top or bottom
                        // face through. Example: slab 9 to 10 ft, run at 9.6 is accepted and
                        // returned at Z 9.5; a run at 10.002 is rejected.
                        if (zTarget < slabZLow - 0.001 || zTarget > slabZHigh + 0.001) return null;
                        return new XYZ((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5,
                                       (entry.TopZ + entry.BottomZ) * 0.5);
                    } else {
                        // Vertical / sloped run — where the line meets the slab mid-plane.
                        double runMinZ = Math.Min(p0.Z, p1.Z), runMaxZ = Math.Max(p0.Z, p1.Z);
                        // The mid-plane must lie within the run's Z span, again with a 0.001 ft
                        // tolerance, or the run never crosses the slab.
                        if (faceZ < runMinZ - 0.001 || faceZ > runMaxZ + 0.001) return null;
                        // Linear parameter along the curve's chord. Example: p0.Z = 8, p1.Z = 12,
                        // faceZ = 9.5 gives f = 1.5 / 4 = 0.375.
                        double f = (faceZ - p0.Z) / (p1.Z - p0.Z);
                        // The clamp keeps points admitted by the tolerance from extrapolating past
                        // either end of the run.
                        f = Math.Max(0.0, Math.Min(1.0, f));
                        return new XYZ(p0.X + (p1.X - p0.X) * f, p0.Y + (p1.Y - p0.Y) * f, faceZ);
                    }
                }
                // Reached only when the element has no location curve; an exception anywhere above
                // falls through to null instead.
                BoundingBoxXYZ bb = mep.get_BoundingBox(null);
                if (bb != null) {
                    double slabTop = Math.Min(entry.TopZ, entry.BottomZ);
                    double slabBot = Math.Max(entry.TopZ, entry.BottomZ);
                    // Overlap test in Z between the element's box and the slab's range, with the
                    // same 0.001 ft tolerance; only touching or overlapping boxes get a centre.
                    if (bb.Max.Z < slabTop - 0.001 || bb.Min.Z > slabBot + 0.001) return null;
                    XYZ bcen = (bb.Min + bb.Max) * 0.5;
                    return new XYZ(bcen.X, bcen.Y, faceZ);
                }
            } catch { }
            return null;
        }

        /// <summary>Fallback for <see cref="ComputeSlabPenetrationCenter"/>: the element's bounding-box XY
        /// centre, at the slab's mid-depth. Returns null if the element has no bounding box.</summary>
        private static XYZ ComputeSlabPenetrationFallbackCenter(Element mep, FloorEntry entry) {
            // Unlike the primary method, no Z overlap is checked, so any element with a box gets a
            // centre on the slab mid-plane.
            if (mep == null || entry == null) return null;
            double faceZ = (entry.TopZ + entry.BottomZ) * 0.5;
            try {
                BoundingBoxXYZ bb = mep.get_BoundingBox(null);
                if (bb != null) {
                    XYZ bcen = (bb.Min + bb.Max) * 0.5;
                    return new XYZ(bcen.X, bcen.Y, faceZ);
                }
            } catch { }
            return null;
        }

        /// <summary>True when <paramref name="p"/> lies inside the bounding box in plan (X/Y), within
        /// <paramref name="marginFt"/>. A missing point or box counts as inside.</summary>
        private static bool PointInsideBBoxXY(XYZ p, BoundingBoxXYZ bb, double marginFt) {
            // Treating a missing point or box as inside means the check never rejects on absent
            // data.
            if (p == null || bb == null) return true;
            return p.X >= bb.Min.X - marginFt && p.X <= bb.Max.X + marginFt
                && p.Y >= bb.Min.Y - marginFt && p.Y <= bb.Max.Y + marginFt;
        }

        /// <summary>Place a sleeve at a given center, with optional level override (for stacked floors with same Z)</summary>
        private Element PlaceFloorSleeve(FamilySymbol symbol, FloorEntry entry, Element mep,
                                       XYZ center, double mepDiameter, double? levelTopZFt = null)
        {
            Element sleeve = null;

            // Family names are compared without case against the class's two split floor family
            // constants; a null symbol simply makes both comparisons false.
            bool isSplitSleeveFamily = string.Equals(symbol?.FamilyName, SplitSleeveFamilyRoundFloor,  StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(symbol?.FamilyName, SplitSleeveFamilySquareFloor, StringComparison.OrdinalIgnoreCase);

            // In DirectShape mode the sleeve comes from the MEP element, and the symbol is used
            // only for its family name checks.
            if (UseDirectShapeSleeves) {
                sleeve = CreateSleeveDirectShape(mep);
                if (sleeve == null) return null;
            }

            // Only when IsWallAuthoredSleeveFamily reports the family as wall-authored does the
            // sleeve later get turned to vertical.
            bool isWall = !IsWallAuthoredSleeveFamily(symbol?.FamilyName);

            // Split families are placed at the slab top (or the level override).
            if (isSplitSleeveFamily) {
                // The Z is overridden here, before creation, so the instance is both created and
                // later pinned at the slab top, or at the level override for stacked floors.
                double splitZ = levelTopZFt ?? entry.TopZ;
                center = new XYZ(center.X, center.Y, splitZ);
            }

            // A failed or null level-free creation triggers one retry hosted on the level picked
            // by ResolveBestLevel; if that also fails, nothing is placed.
            if (!UseDirectShapeSleeves) {
                // Try no-level first; fall back to a resolved level.
                try { sleeve = _doc.Create.NewFamilyInstance(center, symbol, StructuralType.NonStructural); }
                catch { sleeve = null; }
                if (sleeve == null) {
                    Level lvl = ResolveBestLevel(mep, center.Z, false);
                    try {
                        if (lvl != null) sleeve = _doc.Create.NewFamilyInstance(center, symbol, lvl, StructuralType.NonStructural);
                    }
                    catch { sleeve = null; }
                    if (sleeve == null) return null;
                }
            }
            if (sleeve == null) return null;

            // Pin the sleeve's location point to the requested center; if Z still differs,
            // re-host it on the best level with the matching elevation.
            try {
                LocationPoint lp = sleeve?.Location as LocationPoint;
                if (lp != null) {
                    XYZ current = lp.Point;
                    // Moving by a delta keeps the family's own origin logic; a direct point
                    // assignment follows only if the move leaves it more than 0.01 ft off.
                    XYZ delta = center - current;
                    if (delta.GetLength() > 0.01) {
                        try { ElementTransformUtils.MoveElement(_doc, sleeve.Id, delta); } catch { }
                    }
                    XYZ moved = (sleeve.Location as LocationPoint)?.Point;
                    if (moved != null && moved.DistanceTo(center) > 0.01) {
                        try { lp.Point = center; } catch { }
                    }
                }
                XYZ placed = (sleeve.Location as LocationPoint)?.Point;
                // If Z is still more than 0.01 ft off, the sleeve is re-hosted through whichever
                // level and offset parameters exist. Example: centre Z 12.5 ft on a level at 10 ft
                // writes an offset of 2.5 ft.
                if (placed != null && Math.Abs(placed.Z - center.Z) > 0.01) {
                    try {
                        Level lvl = ResolveBestLevel(mep, center.Z, true);
                        if (lvl != null) {
                            Parameter pLevel = FFParamCompat.GetFF(sleeve, "Schedule Level")
                                            ?? FFParamCompat.GetFF(sleeve, "Reference Level")
                                            ?? sleeve.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                                            ?? sleeve.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
                            if (pLevel != null && !pLevel.IsReadOnly) {
                                try { pLevel.Set(lvl.Id); } catch { }
                            }
                            Parameter pElev = FFParamCompat.GetFF(sleeve, "Elevation from Level")
                                           ?? sleeve.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM)
                                           ?? sleeve.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                            if (pElev != null && !pElev.IsReadOnly && pElev.StorageType == StorageType.Double) {
                                try { pElev.Set(center.Z - lvl.ProjectElevation); } catch { }
                            }
                        }
                    } catch { }
                }
            } catch { }

            // Turning happens after the sleeve is at its final position, because the turn uses the
            // centre as its reference.
            if (!isWall) {
                if (sleeve is FamilyInstance wallFabInstance) {
                    try { RotateSleeveToVertical(wallFabInstance, center); } catch { }
                }
            }

            SleeveFinalDims dims = default(SleeveFinalDims);
            bool haveDims = false;
            try {
                // Any exception leaves haveDims false, and the DirectShape sizing and mark
                // stamping below then fall back to the MEP diameter.
                dims = SetSleeveDimensions(sleeve, mep, mepDiameter, entry.Thickness, true, entry);
                haveDims = true;
            } catch { }

            if (sleeve is FamilyInstance boreInstance) {
                // Bore length prefers the stored thickness and otherwise uses the Top–Bottom span,
                // so a zero Thickness on a real entry still gives a usable length.
                double boreLenFt = entry.Thickness > 0.001 ? entry.Thickness : Math.Abs(entry.TopZ - entry.BottomZ);
                try { EnsureBoreAlongZ(boreInstance, boreLenFt); } catch { }
            }

            double proudUpFt = 0.0;
            XYZ dsCentre = null;
            double dsLengthFt = 0.0;
            double dsSlabThicknessFt = 0.0;
            if (sleeve is DirectShape ds) {
                // DirectShape geometry is built from the slab top, or the level override, rather
                // than from the location point.
                double topZ = levelTopZFt ?? entry.TopZ;
                double slabThicknessFt = entry.Thickness > 0.001 ? entry.Thickness : Math.Abs(entry.TopZ - entry.BottomZ);
                // When both thickness sources are zero the class's damper slab dip constant stands
                // in, so the solid never has zero length.
                if (slabThicknessFt < 0.001) slabThicknessFt = DamperSlabDipFt;
                // Settings outside 0–12 in (down) or 0–48 in (up), or missing settings, fall back
                // to 0.25 in and 8 in.
                double proudDownIn = _settings != null && _settings.SlabProudInches >= 0.0 && _settings.SlabProudInches <= 12.0
                    ? _settings.SlabProudInches : 0.25;
                double proudUpIn = _settings != null && _settings.SlabProudUpInches >= 0.0 && _settings.SlabProudUpInches <= 48.0
                    ? _settings.SlabProudUpInches : 8.0;
                double proudDownFt = proudDownIn / 12.0;
                double upFt = proudUpIn / 12.0;
                proudUpFt = upFt;
                // Example: 0.5 ft slab, 8 in up (0.6667 ft) and 0.25 in down (0.0208 ft) give a
                // length of 1.1875 ft.
                double lengthFt = slabThicknessFt + upFt + proudDownFt;
                // Without measured dimensions the OD is the MEP diameter plus the uninsulated
                // clearance on both sides.
                double odFt = haveDims && dims.RoundOdFt > 0.0
                    ? dims.RoundOdFt
                    : mepDiameter + 2.0 * (_settings.UninsulatedClearanceInches / 12.0);
                // A round solid is used only when the setting allows it and, if dimensions were
                // measured, they also report round.
                bool isRound = haveDims
                    ? dims.IsRound && _settings.UseRoundSleeveForRoundDuct
                    : _settings.UseRoundSleeveForRoundDuct;
                double widthFt = haveDims && dims.RectWFt > 0.0 ? dims.RectWFt : odFt;
                double heightFt = haveDims && dims.RectHFt > 0.0 ? dims.RectHFt : odFt;
                // Width and height parameters are written only when the dimension step gave no
                // rectangular width, so measured values are never overwritten.
                if (!isRound) {
                    if (!haveDims || dims.RectWFt <= 0.0) {
                        SetParam(sleeve, "FF_SleeveWidth", widthFt);
                        SetParam(sleeve, "FF_SleeveHeight", heightFt);
                    }
                }
                // The solid spans from topZ + up down to the slab bottom minus the proud-down
                // length. Example from above: centre Z = topZ + 0.6667 − 0.59375 = topZ + 0.0729
                // ft.
                XYZ sleeveCentre = new XYZ(center.X, center.Y, topZ + upFt - lengthFt / 2.0);
                SetSleeveDsGeometry(ds, sleeveCentre, XYZ.BasisZ, isRound, odFt, widthFt, heightFt, lengthFt);
                dsCentre = sleeveCentre;
                dsLengthFt = lengthFt;
                dsSlabThicknessFt = slabThicknessFt;
            }

            try {
                bool isFireSmoke = IsFireSmokeDamper(mep);
                double insulationFt = haveDims ? dims.InsulationFt : 0.0;
                // Insulation is read from the MEP element only when the dimension step failed;
                // otherwise the measured value is reused.
                if (!haveDims) {
                    try { TryGetInsulationThickness(mep, out insulationFt); } catch { }
                }
                // Without dimensions the mark is stamped as round at the MEP diameter with zero
                // rectangular sizes.
                bool markRound = !haveDims || dims.IsRound;
                double markOdFt = haveDims ? dims.RoundOdFt : mepDiameter;
                double markWFt = haveDims ? dims.RectWFt : 0.0;
                double markHFt = haveDims ? dims.RectHFt : 0.0;
                StampSleeveFirestopMarkComments(sleeve, entry.Floor, mep, markRound, mepDiameter, markOdFt, markWFt, markHFt,
                    insulationFt, isFireSmoke, true);
            } catch { }

            // Family instances reach here with proudUpFt still 0; only the DirectShape branch sets
            // it.
            StampProudUp(sleeve, proudUpFt);

            // Typing needs the centre and length computed in the DirectShape branch, so it runs
            // only when that branch ran.
            if (sleeve is DirectShape typedShape && dsCentre != null) {
                TypePlacedSleeve(typedShape, mep, dsCentre, XYZ.BasisZ, dsLengthFt, dsSlabThicknessFt, true, null);
            }
            return sleeve;
        }

        /// <summary>Turns a family-instance sleeve a quarter turn about a horizontal axis when its bore
        /// (the bounding-box extent closest to the slab thickness) does not already run along Z; the turn
        /// is undone if it does not help.</summary>
        private void EnsureBoreAlongZ(FamilyInstance sleeve, double throughLenFt) {
            // A through length of about zero gives no basis for picking the bore extent, so
            // nothing is turned.
            if (sleeve == null || throughLenFt <= 0.001) return;
            if (!CanRotateSleeve(sleeve)) return;
            int boreAxis = BoreAxisIndex(sleeve, throughLenFt);
            // Index 2 means the bore already runs along Z; -1 means no usable box.
            if (boreAxis < 0 || boreAxis == 2) return;

            XYZ pivot = null;
            try { pivot = (sleeve.Location as LocationPoint)?.Point; } catch { }
            if (pivot == null) {
                BoundingBoxXYZ bb = SafeBox(sleeve);
                if (bb == null) return;
                pivot = (bb.Min + bb.Max) * 0.5;
            }
            // Turning about the horizontal axis perpendicular to the bore swings it into Z: a bore
            // along X turns about Y, a bore along Y turns about X.
            XYZ rotationDir = boreAxis == 0 ? XYZ.BasisY : XYZ.BasisX;
            Line rotationAxis = null;
            try { rotationAxis = Line.CreateBound(pivot, pivot + rotationDir); } catch { }
            if (rotationAxis == null) return;

            try { ElementTransformUtils.RotateElement(_doc, sleeve.Id, rotationAxis, Math.PI / 2.0); }
            catch { return; }

            // The box is measured again after the turn; if the bore still is not along Z, the
            // quarter turn is reversed so the sleeve is left as it was.
            if (BoreAxisIndex(sleeve, throughLenFt) != 2) {
                try { ElementTransformUtils.RotateElement(_doc, sleeve.Id, rotationAxis, -Math.PI / 2.0); } catch { }
            }
        }

        /// <summary>Index (0 = X, 1 = Y, 2 = Z) of the bounding-box extent closest to the through length;
        /// -1 when there is no usable box.</summary>
        private int BoreAxisIndex(FamilyInstance sleeve, double throughLenFt) {
            BoundingBoxXYZ bb = SafeBox(sleeve);
            if (bb == null) return -1;
            // Extents are the world box sizes along X, Y and Z, so the answer reflects the
            // instance's current orientation.
            double[] extents = new double[] {
                Math.Abs(bb.Max.X - bb.Min.X),
                Math.Abs(bb.Max.Y - bb.Min.Y),
                Math.Abs(bb.Max.Z - bb.Min.Z)
            };
            // A box of zero size along all three axes cannot say anything about orientation.
            if (extents[0] < 1e-6 && extents[1] < 1e-6 && extents[2] < 1e-6) return -1;
            int best = 0;
            double bestDiff = Math.Abs(extents[0] - throughLenFt);
            // The strict comparison gives ties to the lower axis. Example: extents 0.5, 0.5, 1.2
            // with a through length of 1.0 give differences 0.5, 0.5, 0.2, so Z is chosen.
            for (int i = 1; i < 3; i++) {
                double diff = Math.Abs(extents[i] - throughLenFt);
                if (diff < bestDiff) {
                    bestDiff = diff;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Bounding box in model coordinates, or null when it is missing, lacks a corner, or
        /// throws.
        /// </summary>
        private BoundingBoxXYZ SafeBox(Element e) {
            try {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                return bb != null && bb.Min != null && bb.Max != null ? bb : null;
            } catch {
                return null;
            }
        }

        /// <summary>A floor- or face-hosted sleeve, or one whose family is always vertical, must not be rotated.</summary>
        private static bool CanRotateSleeve(FamilyInstance sleeve) {
            try {
                // The host and face checks sit in their own try so that a failure there still lets
                // the always-vertical flag be checked.
                if (sleeve.Host is Floor) return false;
                if (sleeve.HostFace != null) return false;
            } catch { }
            try {
                Parameter alwaysVertical = sleeve.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL);
                // A family flagged always vertical keeps its orientation, so turning it is
                // refused.
                if (alwaysVertical != null && alwaysVertical.AsInteger() == 1) return false;
            } catch { }
            return true;
        }

        /// <summary>
        /// Read-only views of the graze and parallel counters kept in the class's fields.
        /// </summary>
        public int LastSlabGrazeCount => _lastSlabGrazeCount;

        public int LastWallGrazeCount => _lastWallGrazeCount;

        public int LastWallParallelCount => _lastWallParallelCount;

        public int LastSlabParallelCount => _lastSlabParallelCount;

        /// <summary>Vertical offset of a fabrication damper's frame centre; 0 for anything else.</summary>
        private static double TryGetFabDamperFrameOffsetZ(Element mep) {
            // Anything other than a fabrication part has no damper frame and gets a zero offset.
            FabricationPart fab = mep as FabricationPart;
            if (fab == null) return 0.0;
            double offsetZ;
            try {
                ReadDamperFrameDims(fab, out offsetZ, out double frameDimA, out double frameDimB);
                // The returned offset comes from DamperOpeningRules.CentreDz applied to the two
                // frame dimensions; a failure in reading or computing gives 0.
                offsetZ = DamperOpeningRules.CentreDz(frameDimA, frameDimB);
            } catch {
                offsetZ = 0.0;
            }
            return offsetZ;
        }

        /// <summary>Projects a point onto the wall's mid-plane, taken from its side faces or, failing that,
        /// from its location curve. <paramref name="midplanePath"/> reports which source was used.</summary>
        private static XYZ ProjectOntoWallMidplane(WallEntry entry, XYZ p, out string midplanePath) {
            midplanePath = "none";
            if (entry?.Wall == null || p == null) return null;
            try {
                // The normal comes from WallNormalWorld at the point and is normalised so the
                // signed distance below is in feet.
                XYZ n = WallNormalWorld(entry, p);
                if (n == null || n.IsZeroLength()) return null;
                n = n.Normalize();
                XYZ planePoint;
                if (TryGetWallSideFaceMidplanePoint(entry, n, out XYZ mid, out string why)) {
                    planePoint = mid;
                    midplanePath = "side-faces";
                } else {
                    LocationCurve lc = entry.Wall.Location as LocationCurve;
                    if (lc?.Curve == null) return null;
                    // For a linked wall the location curve is moved into host coordinates first;
                    // its start point lies on the location line, which then serves as the plane
                    // point.
                    planePoint = (entry.IsLinked ? lc.Curve.CreateTransformed(entry.LinkTransform) : lc.Curve).GetEndPoint(0);
                    midplanePath = "location-curve(" + why + ")";
                }
                // Signed distance from the plane along n; subtracting n times that distance drops
                // the point onto the plane.
                double dist = (p - planePoint).DotProduct(n);
                return p - n * dist;
            } catch {
                midplanePath = "none";
                return null;
            }
        }

        /// <summary>A point on the wall's mid-plane, halfway between its exterior and interior side faces
        /// measured along <paramref name="n"/>. Fails when a face is missing or the gap is implausible.</summary>
        private static bool TryGetWallSideFaceMidplanePoint(WallEntry entry, XYZ n, out XYZ mid, out string why) {
            mid = null;
            why = "";
            try {
                // Both offsets are positions along n, so their average is the mid-plane's offset
                // along n.
                double? exterior = SideFaceOffsetAlongNormal(entry, ShellLayerType.Exterior, n);
                double? interior = SideFaceOffsetAlongNormal(entry, ShellLayerType.Interior, n);
                if (!exterior.HasValue || !interior.HasValue) {
                    why = "no-planar-side-face";
                    return false;
                }
                // The gap between the faces along n is compared with the wall's width to reject
                // faces that were matched wrongly.
                double gap = Math.Abs(exterior.Value - interior.Value);
                if (gap < 0.0001) {
                    why = "faces-coincident";
                    return false;
                }
                double width = 0.0;
                try { width = entry.Wall.Width; } catch { }
                // The allowed deviation is half the width, but at least 1 in. Example: width 0.5
                // ft allows 0.25 ft, so a gap of 0.9 ft is rejected.
                if (width > 0.001 && Math.Abs(gap - width) > Math.Max(0.5 * width, 1.0 / 12.0)) {
                    why = $"gap-implausible({gap * 12.0:0.##}in vs width {width * 12.0:0.##}in)";
                    return false;
                }
                // The point lies on the line through the origin along n; only its offset along n
                // matters to the projection in ProjectOntoWallMidplane.
                mid = n * ((exterior.Value + interior.Value) * 0.5);
                return true;
            } catch (Exception ex) {
                mid = null;
                why = "threw " + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>Offset along <paramref name="n"/> of the first planar side face on the given side that
        /// faces along n; null when none is found.</summary>
        private static double? SideFaceOffsetAlongNormal(WallEntry entry, ShellLayerType side, XYZ n) {
            try {
                IList<Reference> refs = HostObjectUtils.GetSideFaces(entry.Wall, side);
                if (refs == null || refs.Count == 0) return null;
                // Faces whose geometry cannot be fetched are skipped rather than ending the
                // search.
                foreach (Reference r in refs) {
                    if (r == null) continue;
                    GeometryObject geom = null;
                    try {
                        geom = entry.Wall.GetGeometryObjectFromReference(r);
                    } catch {
                        continue;
                    }
                    if (geom is PlanarFace face) {
                        XYZ origin = face.Origin;
                        XYZ normal = face.FaceNormal;
                        if (entry.IsLinked && entry.LinkTransform != null) {
                            origin = entry.LinkTransform.OfPoint(origin);
                            normal = entry.LinkTransform.OfVector(normal);
                        }
                        // A face qualifies when its normal is parallel or anti-parallel to n
                        // within |cos| ≥ 0.99, roughly 8 degrees, so either wall side matches.
                        if (origin != null && normal != null && !normal.IsZeroLength()
                            && !(Math.Abs(normal.Normalize().DotProduct(n)) < 0.99)) {
                            return origin.DotProduct(n);
                        }
                    }
                }
                return null;
            } catch {
                return null;
            }
        }

        /// <summary>Centre of a damper's opening from its end connectors (duct-side ends only for a damper
        /// body); falls back to <paramref name="bboxCenter"/>.</summary>
        private static XYZ DamperOpeningCenter(Element mep, XYZ bboxCenter) {
            // For a damper body only duct-side connectors count, so electrical or piping
            // connectors on the damper do not shift the centre.
            bool isDamper = false;
            try { isDamper = IsDamperBody(mep); } catch { }
            try {
                ConnectorManager cm = null;
                if (mep is FabricationPart fab) {
                    cm = fab.ConnectorManager;
                } else if (mep is MEPCurve curve) {
                    cm = curve.ConnectorManager;
                } else if (mep is FamilyInstance fi && fi.MEPModel != null) {
                    cm = fi.MEPModel.ConnectorManager;
                }
                if (cm == null) return bboxCenter;

                XYZ first = null;
                XYZ second = null;
                XYZ firstAxis = null;
                // Only the first two End connectors in enumeration order are used; others are
                // ignored.
                foreach (Connector con in cm.Connectors) {
                    if (con == null) continue;
                    try {
                        if (con.ConnectorType != ConnectorType.End) continue;
                    } catch {
                        continue;
                    }
                    // Only damper bodies get this filter; for other elements every End connector
                    // counts.
                    if (isDamper && !IsDuctSideEnd(con)) continue;
                    if (first == null) {
                        first = con.Origin;
                        if (isDamper) {
                            try { firstAxis = con.CoordinateSystem?.BasisZ; } catch { }
                        }
                    } else if (second == null) {
                        second = con.Origin;
                        break;
                    }
                }
                // Two ends give their midpoint, the centre of the opening between them.
                if (first != null && second != null) return (first + second) * 0.5;
                if (first != null) {
                    // With one end, the box centre is projected onto that connector's axis, giving
                    // a point along the run from the connector, level with the box centre.
                    if (bboxCenter != null && firstAxis != null && !firstAxis.IsZeroLength()) {
                        XYZ axis = firstAxis.Normalize();
                        return first + axis * (bboxCenter - first).DotProduct(axis);
                    }
                    return first;
                }
            } catch { }
            return bboxCenter;
        }

        /// <summary>False for electrical, piping and cable-tray/conduit connectors.</summary>
        private static bool IsDuctSideEnd(Connector c) {
            try {
                Domain domain = c.Domain;
                // Any domain other than these three counts as duct side, including when the domain
                // cannot be read.
                return domain != Domain.DomainElectrical
                    && domain != Domain.DomainPiping
                    && domain != Domain.DomainCableTrayConduit;
            } catch {
                return true;
            }
        }

        /// <summary>Extent along <paramref name="axis"/> of the intersection of two solids; 0 when they do
        /// not overlap, -1 on bad input or failure.</summary>
        private static double SolidOverlapDepthAlong(Solid solidA, Solid solidB, XYZ axis) {
            if (solidA == null || solidB == null || axis == null || axis.IsZeroLength()) return -1.0;
            try {
                Solid overlap = BooleanOperationsUtils.ExecuteBooleanOperation(solidA, solidB, BooleanOperationsType.Intersect);
                // An empty or near-zero-volume intersection is reported as 0, distinct from the -1
                // used for bad input or failure.
                if (overlap == null || overlap.Volume <= 1e-9) return 0.0;
                return ExtentAlong(overlap, axis.Normalize());
            } catch {
                return -1.0;
            }
        }

        /// <summary>
        /// Extent of a single solid along an axis; -1 on bad input or failure, like the overlap
        /// method.
        /// </summary>
        private static double SolidExtentAlong(Solid s, XYZ axis) {
            if (s == null || axis == null || axis.IsZeroLength()) return -1.0;
            try {
                return ExtentAlong(s, axis.Normalize());
            } catch {
                return -1.0;
            }
        }

        /// <summary>Extent of the solid's bounding box projected onto a unit axis.</summary>
        private static double ExtentAlong(Solid s, XYZ unitAxis) {
            BoundingBoxXYZ bb = s.GetBoundingBox();
            if (bb == null) return -1.0;
            double min = double.MaxValue;
            double max = double.MinValue;
            // All eight corners are transformed by the box's own transform before projection, so
            // boxes that are not axis-aligned are measured correctly. Example: an axis-aligned 2 ×
            // 1 × 1 ft box along X gives 2.
            for (int i = 0; i < 8; i++) {
                XYZ corner = new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                                     (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                     (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                double d = bb.Transform.OfPoint(corner).DotProduct(unitAxis);
                if (d < min) min = d;
                if (d > max) max = d;
            }
            return max - min;
        }

        /// <summary>Wall thickness: the wall's width, else its world box measured along the normal,
        /// else 4 in.</summary>
        private static double WallThicknessFt(WallEntry entry, XYZ normal) {
            double width = 0.0;
            try {
                width = entry.Wall != null ? entry.Wall.Width : 0.0;
            } catch { }
            // The wall's own width is preferred; zero or unreadable widths fall through to the box
            // measurement.
            if (width > 0.001) return width;
            try {
                // The world box is already axis-aligned, so its eight corners are projected
                // directly onto the normal with no transform.
                if (entry.WorldBBox != null && normal != null && !normal.IsZeroLength()) {
                    XYZ n = normal.Normalize();
                    XYZ bMin = entry.WorldBBox.Min;
                    XYZ bMax = entry.WorldBBox.Max;
                    double min = double.MaxValue;
                    double max = double.MinValue;
                    for (int i = 0; i < 8; i++) {
                        double d = new XYZ((i & 1) == 0 ? bMin.X : bMax.X,
                                           (i & 2) == 0 ? bMin.Y : bMax.Y,
                                           (i & 4) == 0 ? bMin.Z : bMax.Z).DotProduct(n);
                        if (d < min) min = d;
                        if (d > max) max = d;
                    }
                    double thickness = max - min;
                    if (thickness > 0.001) return thickness;
                }
            } catch { }
            // The last fallback is 1/3 ft, i.e. 4 in.
            return 1.0 / 3.0;
        }

        /// <summary>Unit run direction of an MEP element from its location curve, else from its first two
        /// end connectors; null when neither gives one.</summary>
        private static XYZ MepRunDirection(Element e) {
            try {
                LocationCurve lc = e.Location as LocationCurve;
                // A straight location line gives its direction directly; other curves use their
                // chord from start to end.
                if (lc?.Curve is Line line) return line.Direction.Normalize();
                if (lc?.Curve != null) {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);
                    // A closed or zero-length curve, with start equal to end, gives no direction
                    // and falls through to the connectors.
                    if (!p0.IsAlmostEqualTo(p1)) return (p1 - p0).Normalize();
                }
            } catch { }
            try {
                ConnectorManager cm = null;
                if (e is FabricationPart fab) {
                    cm = fab.ConnectorManager;
                } else if (e is MEPCurve curve) {
                    cm = curve.ConnectorManager;
                } else if (e is FamilyInstance fi && fi.MEPModel != null) {
                    cm = fi.MEPModel.ConnectorManager;
                }
                // The direction points from the first End connector to the second in enumeration
                // order, so its sign depends on that order.
                if (cm != null) {
                    XYZ first = null;
                    XYZ second = null;
                    foreach (Connector con in cm.Connectors) {
                        if (con != null && con.ConnectorType == ConnectorType.End) {
                            if (first == null) {
                                first = con.Origin;
                            } else {
                                second = con.Origin;
                                break;
                            }
                        }
                    }
                    // Coincident connectors give no direction, so null is returned.
                    if (first != null && second != null && !first.IsAlmostEqualTo(second))
                        return (second - first).Normalize();
                }
            } catch { }
            return null;
        }
    }
}
