/*
 * Classifies Revit fabrication duct parts by connector count and geometry, then checks them
 * against taper, length, radius, offset, slope and spacing limits taken from a SmacnaConfig,
 * returning MagicIssue lists. CheckPart uses GetPartType to choose the fitting-specific check and
 * always adds the general rules. TryFixTransition and TryFixElbow write a corrected length or
 * radius into the part's parameters; Revit requires an open transaction for Parameter.Set. Every
 * public method catches exceptions and returns Unknown, Failed, or whatever issues it has
 * collected so far. Lengths stay in Revit's internal feet and are converted to inches only for
 * messages.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>Evaluates sheet-metal duct fittings against SMACNA HVAC Duct Construction Standards.</summary>
    public class SmacnaEngine
    {
        /// <summary>
        /// Thresholds read by every check. The constructor substitutes a default config when null
        /// is passed, so this field is never null.
        /// </summary>
        private readonly SmacnaConfig _cfg;
        private const double InchesToFeet       = 1.0 / 12.0;
        /// <summary>
        /// Despite its name, this is used as the smallest horizontal run in feet for the slope
        /// check.
        /// </summary>
        private const double AngleTolerance     = 1e-6;

        public SmacnaEngine(SmacnaConfig config)
        {
            _cfg = config ?? new SmacnaConfig();
        }

        /// <summary>
        /// Classifies by connector count: 0 gives Unknown, 1 Cap, 3 Tee and 4 or more Cross.
        /// Two-connector parts fall through to the geometric tests below. Any exception gives
        /// Unknown.
        /// </summary>
        public DuctPartType GetPartType(FabricationPart part)
        {
            try
            {
                if (part == null) return DuctPartType.Unknown;

                var connMgr = part.ConnectorManager;
                if (connMgr == null) return DuctPartType.Unknown;

                var connectors = connMgr.Connectors;
                int count = connectors.Size;

                switch (count)
                {
                    case 0:
                        return DuctPartType.Unknown;
                    case 1:
                        return DuctPartType.Cap;
                    case 3:
                        return DuctPartType.Tee;
                    default:
                        if (count >= 4) return DuctPartType.Cross;
                        break;
                }

                // 2-connector parts: determine Elbow / Transition / Straight / Offset
                Connector c1 = null, c2 = null;
                foreach (Connector c in connectors)
                {
                    if (c1 == null) c1 = c;
                    else            c2 = c;
                }

                if (c1 == null || c2 == null) return DuctPartType.Unknown;

                // Angle between connector flow directions
                XYZ z1 = c1.CoordinateSystem.BasisZ;
                XYZ z2 = c2.CoordinateSystem.BasisZ;
                // Rounding can push the dot product slightly past ±1, and Math.Acos returns NaN
                // outside that range, so the value is clamped first.
                double dot       = Clamp(z1.DotProduct(z2), -1.0, 1.0);
                double angleRad  = System.Math.Acos(dot);
                double angleDeg  = angleRad * 180.0 / System.Math.PI;

                // Elbow: connector directions are not nearly opposite
                if (System.Math.Abs(angleDeg - 180.0) >= 10.0)
                    return DuctPartType.Elbow;

                // Different connector sizes → Transition
                double size1 = GetConnectorSize(c1);
                double size2 = GetConnectorSize(c2);
                // Sizes are in feet, so a difference above 0.01 ft (about 0.12") marks a
                // Transition.
                if (System.Math.Abs(size1 - size2) > 0.01)
                    return DuctPartType.Transition;

                // Same size, connectors aligned along the flow axis → Straight; laterally displaced → Offset
                XYZ flowDir = c1.Origin;
                XYZ connVec = c2.Origin - flowDir;
                // The unit vector between the connector origins is compared with c1's direction.
                // An absolute dot product above 0.999 means the origins lie within about 2.6° of
                // that axis. Example: a delta of (4,0,1) against (-1,0,0) gives about 0.97, which
                // is Offset.
                double normConn = connVec.Normalize().DotProduct(z1);

                if (System.Math.Abs(normConn) > 0.999)
                    return DuctPartType.Straight;

                return DuctPartType.Offset;
            }
            catch (Exception)
            {
                return DuctPartType.Unknown;
            }
        }

        /// <summary>
        /// Straight, Tee, Cap, Cross and Unknown parts get only the general rules. The general
        /// rules receive null neighbors, so from here only the slope check runs.
        /// </summary>
        public IList<MagicIssue> CheckPart(FabricationPart part)
        {
            var issues = new List<MagicIssue>();
            try
            {
                var type = GetPartType(part);
                switch (type)
                {
                    case DuctPartType.Transition:
                        issues.AddRange(CheckTransition(part));
                        break;
                    case DuctPartType.Elbow:
                        issues.AddRange(CheckElbow(part));
                        break;
                    case DuctPartType.Offset:
                        issues.AddRange(CheckOffset(part));
                        break;
                }
                issues.AddRange(CheckGeneralRules(part, null));
            }
            catch (Exception) { }
            return issues;
        }

        /// <summary>
        /// Compares the first and last connectors found. Returns no issues when the part has fewer
        /// than two connectors or its length cannot be measured.
        /// </summary>
        public IList<MagicIssue> CheckTransition(FabricationPart part)
        {
            var issues = new List<MagicIssue>();
            try
            {
                if (part == null) return issues;

                var connMgr = part.ConnectorManager;
                if (connMgr == null) return issues;

                var connectors = connMgr.Connectors;
                if (connectors == null || connectors.Size < 2) return issues;

                Connector c1 = null, c2 = null;
                foreach (Connector c in connectors)
                {
                    if (c1 == null) c1 = c;
                    else            c2 = c;
                }

                if (c1 == null || c2 == null) return issues;

                double size1    = GetConnectorSize(c1);
                double size2    = GetConnectorSize(c2);
                double deltaW   = System.Math.Abs(size1 - size2);
                double largerW  = System.Math.Max(size1, size2);

                double length = GetPartLength(part);
                if (length <= 0) return issues;

                // Taper angle = atan( (deltaW / 2) / length )
                double angleDeg = System.Math.Atan2(deltaW / 2.0, length) * 180.0 / System.Math.PI;

                var id     = part.Id;
                var desc   = BuildDescription(part);
                var loc    = GetPartLocation(part);

                if (angleDeg > _cfg.Transitions.MaxAngleDeg)
                {
                    issues.Add(new MagicIssue
                    {
                        ElementId          = id,
                        ElementDescription = desc,
                        IssueType          = MagicIssueType.TransitionAngle,
                        Severity           = MagicIssueSeverity.Error,
                        Description        = $"Transition taper angle {angleDeg:F1}° exceeds SMACNA maximum of {_cfg.Transitions.MaxAngleDeg}°.",
                        SuggestedFix       = $"Increase transition length or reduce size difference to achieve ≤ {_cfg.Transitions.MaxAngleDeg}° taper.",
                        Location           = loc,
                        CanAutoFix         = true
                    });
                }

                // The minimum length scales with the size change. Setting AllowShortTransitions
                // turns this check off entirely.
                double minLength = _cfg.Transitions.MinLengthFactor * deltaW;
                if (!_cfg.Transitions.AllowShortTransitions && length < minLength)
                {
                    issues.Add(new MagicIssue
                    {
                        ElementId          = id,
                        ElementDescription = desc,
                        IssueType          = MagicIssueType.TransitionLength,
                        Severity           = MagicIssueSeverity.Warning,
                        Description        = $"Transition length {FeetToInches(length):F2}\" is less than the required minimum of {FeetToInches(minLength):F2}\" ({_cfg.Transitions.MinLengthFactor}× size change).",
                        SuggestedFix       = $"Increase transition length to at least {FeetToInches(minLength):F2}\".",
                        Location           = loc,
                        CanAutoFix         = true
                    });
                }

                // Size change as a percentage of the larger size per foot of length. The same 2 ft
                // to 1 ft, 2 ft long example gives 1/2/2 × 100 = 25%/ft.
                double rate = deltaW / largerW / System.Math.Max(length, 1e-6) * 100.0;
                if (rate > _cfg.Transitions.MaxPercentSizeChangePerFoot)
                {
                    issues.Add(new MagicIssue
                    {
                        ElementId          = id,
                        ElementDescription = desc,
                        IssueType          = MagicIssueType.TransitionSizeRate,
                        Severity           = MagicIssueSeverity.Warning,
                        Description        = $"Transition size-change rate {rate:F1}%/ft exceeds maximum of {_cfg.Transitions.MaxPercentSizeChangePerFoot}%/ft.",
                        SuggestedFix       = "Extend the transition to reduce the rate of size change.",
                        Location           = loc,
                        CanAutoFix         = false
                    });
                }
            }
            catch (Exception) { }
            return issues;
        }

        /// <summary>
        /// Reads width and bend radius from parameters. Each is 0 when it cannot be found, and
        /// CheckElbow uses that 0 to decide which checks apply.
        /// </summary>
        public IList<MagicIssue> CheckElbow(FabricationPart part)
        {
            var issues = new List<MagicIssue>();
            try
            {
                if (part == null) return issues;

                double ductWidth  = GetPrimaryDuctWidth(part);
                double bendRadius = GetBendRadius(part);

                var id   = part.Id;
                var desc = BuildDescription(part);
                var loc  = GetPartLocation(part);

                // Zero radius while mitered elbows are not allowed → report a possible mitered elbow
                if (bendRadius <= 0 && !_cfg.Elbows.AllowMiteredElbows)
                {
                    issues.Add(new MagicIssue
                    {
                        ElementId          = id,
                        ElementDescription = desc,
                        IssueType          = MagicIssueType.ElbowRadius,
                        Severity           = MagicIssueSeverity.Error,
                        Description        = "Elbow has a zero or undetectable bend radius (possible mitered elbow); mitered elbows are not permitted by current rules.",
                        SuggestedFix       = $"Replace with a radiused elbow with a minimum radius of {_cfg.Elbows.MinRadiusFactor}× duct width.",
                        Location           = loc,
                        CanAutoFix         = false
                    });
                    return issues;
                }

                if (ductWidth > 0 && bendRadius > 0)
                {
                    // Example: with a factor of 1.5, a 1 ft wide duct needs an 18" radius, so a
                    // 12" radius is reported.
                    double minRadius = _cfg.Elbows.MinRadiusFactor * ductWidth;
                    if (bendRadius < minRadius)
                    {
                        issues.Add(new MagicIssue
                        {
                            ElementId          = id,
                            ElementDescription = desc,
                            IssueType          = MagicIssueType.ElbowRadius,
                            Severity           = MagicIssueSeverity.Error,
                            Description        = $"Elbow radius {FeetToInches(bendRadius):F2}\" is less than the SMACNA minimum of {FeetToInches(minRadius):F2}\" ({_cfg.Elbows.MinRadiusFactor}× duct width {FeetToInches(ductWidth):F2}\").",
                            SuggestedFix       = $"Increase bend radius to at least {FeetToInches(minRadius):F2}\".",
                            Location           = loc,
                            CanAutoFix         = true
                        });
                    }
                }
            }
            catch (Exception) { }
            return issues;
        }

        /// <summary>
        /// Measures the offset between the first and last connector origins. It also reports leg
        /// length using an estimate rather than measured legs.
        /// </summary>
        public IList<MagicIssue> CheckOffset(FabricationPart part)
        {
            var issues = new List<MagicIssue>();
            try
            {
                if (part == null) return issues;

                var connMgr = part.ConnectorManager;
                if (connMgr == null) return issues;

                var connectors = connMgr.Connectors;
                if (connectors == null || connectors.Size < 2) return issues;

                Connector c1 = null, c2 = null;
                foreach (Connector c in connectors)
                {
                    if (c1 == null) c1 = c;
                    else            c2 = c;
                }

                if (c1 == null || c2 == null) return issues;

                XYZ p1       = c1.Origin;
                XYZ p2       = c2.Origin;
                XYZ flowDir  = c1.CoordinateSystem.BasisZ;

                XYZ delta    = p2 - p1;
                double axial = delta.DotProduct(flowDir);
                // Splits the origin-to-origin vector into a part along c1's direction and a
                // perpendicular remainder. Example: a delta of (3,0,1) with a direction of (1,0,0)
                // gives axial 3, lateral (0,0,1) and an offset of 1, so atan2(1,3) ≈ 18.4°.
                // Math.Abs makes the direction's sign irrelevant.
                XYZ lateral  = delta - flowDir.Multiply(axial);
                double offset = lateral.GetLength();

                double totalRun = GetPartLength(part);
                double ductWidth = GetPrimaryDuctWidth(part);

                var id   = part.Id;
                var desc = BuildDescription(part);
                var loc  = GetPartLocation(part);

                // Offset angle = atan(offset / |axial distance|)
                if (totalRun > 0 && offset > 0)
                {
                    double angleDeg = System.Math.Atan2(offset, System.Math.Abs(axial)) * 180.0 / System.Math.PI;
                    if (angleDeg > _cfg.Offsets.MaxAngleDeg)
                    {
                        issues.Add(new MagicIssue
                        {
                            ElementId          = id,
                            ElementDescription = desc,
                            IssueType          = MagicIssueType.OffsetAngle,
                            Severity           = MagicIssueSeverity.Error,
                            Description        = $"Offset angle {angleDeg:F1}° exceeds maximum of {_cfg.Offsets.MaxAngleDeg}°.",
                            SuggestedFix       = $"Reduce offset angle to ≤ {_cfg.Offsets.MaxAngleDeg}° by reducing lateral displacement or increasing run length.",
                            Location           = loc,
                            CanAutoFix         = false
                        });
                    }
                }

                // Leg length: assume roughly equal legs
                if (ductWidth > 0 && totalRun > 0)
                {
                    // Simplified estimate: each leg is approximately half the total run
                    double estimatedLegLength = totalRun / 2.0;
                    // Compared against half of GetPartLength. Example: a 2 ft run with a 1 ft duct
                    // and a factor of 1.5 gives a 12" leg, which is under the 18" minimum.
                    double minLeg = _cfg.Offsets.MinLegLengthFactor * ductWidth;
                    if (estimatedLegLength < minLeg)
                    {
                        issues.Add(new MagicIssue
                        {
                            ElementId          = id,
                            ElementDescription = desc,
                            IssueType          = MagicIssueType.OffsetLegLength,
                            Severity           = MagicIssueSeverity.Warning,
                            Description        = $"Estimated offset leg length {FeetToInches(estimatedLegLength):F2}\" is less than the minimum of {FeetToInches(minLeg):F2}\" ({_cfg.Offsets.MinLegLengthFactor}× duct width {FeetToInches(ductWidth):F2}\").",
                            SuggestedFix       = $"Increase offset leg length to at least {FeetToInches(minLeg):F2}\".",
                            Location           = loc,
                            CanAutoFix         = false
                        });
                    }
                }
            }
            catch (Exception) { }
            return issues;
        }

        /// <summary>
        /// Runs a slope check on the part itself. When neighbors are supplied, it also runs a
        /// minimum-straight check.
        /// </summary>
        public IList<MagicIssue> CheckGeneralRules(FabricationPart part, IList<FabricationPart> neighbors)
        {
            var issues = new List<MagicIssue>();
            try
            {
                if (part == null) return issues;

                var id   = part.Id;
                var desc = BuildDescription(part);
                var loc  = GetPartLocation(part);

                // Slope / duct slope check via connector positions
                var connMgr = part.ConnectorManager;
                if (connMgr != null)
                {
                    var conns = connMgr.Connectors;
                    if (conns != null && conns.Size >= 2)
                    {
                        Connector c1 = null, c2 = null;
                        // Unlike the other methods, this loop stops at the second connector, so
                        // the first two connectors are used.
                        foreach (Connector c in conns)
                        {
                            if (c1 == null) c1 = c;
                            else { c2 = c; break; }
                        }

                        if (c1 != null && c2 != null)
                        {
                            XYZ p1       = c1.Origin;
                            XYZ p2       = c2.Origin;
                            double dx    = System.Math.Sqrt(System.Math.Pow(p2.X - p1.X, 2) + System.Math.Pow(p2.Y - p1.Y, 2));
                            double dz    = System.Math.Abs(p2.Z - p1.Z);

                            // A horizontal run at or below the threshold counts as vertical and is
                            // skipped. This avoids reporting close to 90° on risers. Example: a
                            // horizontal run of 10 ft and a rise of 0.5 ft gives atan2(0.5,10) ≈
                            // 2.86°.
                            if (dx > AngleTolerance) // skip vertical ducts
                            {
                                double slopeDeg = System.Math.Atan2(dz, dx) * 180.0 / System.Math.PI;
                                if (slopeDeg > _cfg.General.MaxAllowedSlopeDegrees)
                                {
                                    issues.Add(new MagicIssue
                                    {
                                        ElementId          = id,
                                        ElementDescription = desc,
                                        IssueType          = MagicIssueType.Slope,
                                        Severity           = MagicIssueSeverity.Warning,
                                        Description        = $"Duct slope {slopeDeg:F2}° exceeds the maximum allowed slope of {_cfg.General.MaxAllowedSlopeDegrees}°.",
                                        SuggestedFix       = "Adjust duct elevation to reduce slope.",
                                        Location           = loc,
                                        CanAutoFix         = false
                                    });
                                }
                            }
                        }
                    }
                }

                // MinStraight check against provided neighbors
                if (neighbors != null)
                {
                    // The configured minimum is in inches and is converted so it can be compared
                    // with part lengths in feet.
                    double minStraightFeet = _cfg.General.MinStraightBetweenFittingsInches * InchesToFeet;
                    var partType = GetPartType(part);

                    // Only fittings are checked. Among the neighbors, only Straight ones are
                    // measured.
                    if (partType != DuctPartType.Straight)
                    {
                        foreach (var neighbor in neighbors)
                        {
                            try
                            {
                                var nType = GetPartType(neighbor);
                                if (nType != DuctPartType.Straight) continue;

                                double neighborLength = GetPartLength(neighbor);
                                if (neighborLength < minStraightFeet)
                                {
                                    issues.Add(new MagicIssue
                                    {
                                        ElementId          = id,
                                        ElementDescription = desc,
                                        IssueType          = MagicIssueType.MinStraight,
                                        Severity           = MagicIssueSeverity.Warning,
                                        Description        = $"Straight segment between fittings is {FeetToInches(neighborLength):F2}\", less than the minimum {_cfg.General.MinStraightBetweenFittingsInches}\".",
                                        SuggestedFix       = $"Ensure at least {_cfg.General.MinStraightBetweenFittingsInches}\" of straight duct between consecutive fittings.",
                                        Location           = loc,
                                        CanAutoFix         = false
                                    });
                                    // Stops at the first short straight, so each fitting gets at
                                    // most one MinStraight issue. A failure on one neighbor is
                                    // swallowed without ending the loop.
                                    break;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }
            return issues;
        }

        public MagicFixStatus TryFixTransition(FabricationPart part)
        {
            try
            {
                if (part == null) return MagicFixStatus.Failed;

                var connMgr = part.ConnectorManager;
                if (connMgr == null) return MagicFixStatus.Failed;

                var connectors = connMgr.Connectors;
                if (connectors == null || connectors.Size < 2) return MagicFixStatus.Failed;

                Connector c1 = null, c2 = null;
                foreach (Connector c in connectors)
                {
                    if (c1 == null) c1 = c;
                    else            c2 = c;
                }

                if (c1 == null || c2 == null) return MagicFixStatus.Failed;

                double size1   = GetConnectorSize(c1);
                double size2   = GetConnectorSize(c2);
                double deltaW  = System.Math.Abs(size1 - size2);

                // Recommended length to produce a compliant taper angle
                double recommendedLengthByAngle = deltaW / 2.0 / System.Math.Tan(_cfg.Transitions.MaxAngleDeg * System.Math.PI / 180.0);
                double minLengthBySize          = _cfg.Transitions.MinLengthFactor * deltaW;
                // Takes the longer of two lengths: the one giving exactly the maximum taper, and
                // the one required by the size factor. Example: a 1 ft size change at 15° needs
                // 0.5/tan 15° ≈ 1.87 ft, while a factor of 2 needs 2 ft, so 2 ft is written. The
                // size-rate rule is not considered here.
                double recommendedLength        = System.Math.Max(recommendedLengthByAngle, minLengthBySize);

                var lengthParam = FFParamCompat.GetFF(part, "Length")
                               ?? FFParamCompat.GetFF(part, "Overall Length")
                               ?? FFParamCompat.GetFF(part, "Fabrication Length");

                // Writes to the first parameter found among the three names. Returns Skipped when
                // none is found or the one found is read-only.
                if (lengthParam != null && !lengthParam.IsReadOnly)
                {
                    lengthParam.Set(recommendedLength);
                    return MagicFixStatus.Applied;
                }

                return MagicFixStatus.Skipped;
            }
            catch (Exception)
            {
                return MagicFixStatus.Failed;
            }
        }

        public MagicFixStatus TryFixElbow(FabricationPart part)
        {
            try
            {
                if (part == null) return MagicFixStatus.Failed;

                double ductWidth = GetPrimaryDuctWidth(part);
                // Returns Skipped without writing when the width cannot be determined.
                if (ductWidth <= 0) return MagicFixStatus.Skipped;

                double minRadius = _cfg.Elbows.MinRadiusFactor * ductWidth;

                var radiusParam = FFParamCompat.GetFF(part, "Radius")
                               ?? FFParamCompat.GetFF(part, "Bend Radius")
                               ?? FFParamCompat.GetFF(part, "Centerline Radius");

                if (radiusParam != null && !radiusParam.IsReadOnly)
                {
                    double current = radiusParam.AsDouble();
                    // Only raises the radius. A radius already at or above the minimum returns
                    // Skipped.
                    if (current < minRadius)
                    {
                        radiusParam.Set(minRadius);
                        return MagicFixStatus.Applied;
                    }
                    return MagicFixStatus.Skipped;
                }

                return MagicFixStatus.Skipped;
            }
            catch (Exception)
            {
                return MagicFixStatus.Failed;
            }
        }

        // --- Private helpers ---

        private static double GetConnectorSize(Connector connector)
        {
            try
            {
                // Round connectors can expose Radius; rectangular ones expose Width/Height
                if (connector.Shape == ConnectorProfileType.Round && connector.Radius > 0) return connector.Radius * 2.0;

                double w = connector.Width;
                double h = connector.Height;
                return System.Math.Max(w, h);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static double GetPrimaryDuctWidth(FabricationPart part)
        {
            try
            {
                var widthParam = FFParamCompat.GetFF(part, "Width")
                              ?? FFParamCompat.GetFF(part, "Duct Width")
                              ?? FFParamCompat.GetFF(part, "Diameter");

                // A found parameter is returned even when it is 0, and in that case the connector
                // fallback is not tried.
                if (widthParam != null)
                    return widthParam.AsDouble();

                // Fall back to connector size
                var connMgr = part.ConnectorManager;
                if (connMgr == null) return 0;
                // Returns the size of the first connector only. With no connectors the loop does
                // not run and the method returns 0.
                foreach (Connector c in connMgr.Connectors)
                    return GetConnectorSize(c);
            }
            catch (Exception) { }
            return 0;
        }

        private static double GetBendRadius(FabricationPart part)
        {
            try
            {
                var radiusParam = FFParamCompat.GetFF(part, "Radius")
                               ?? FFParamCompat.GetFF(part, "Bend Radius")
                               ?? FFParamCompat.GetFF(part, "Centerline Radius");

                // Returns 0 when none of the three parameters exists, which CheckElbow treats as a
                // zero radius.
                if (radiusParam != null) return radiusParam.AsDouble();
            }
            catch (Exception) { }
            return 0;
        }

        private static double GetPartLength(FabricationPart part)
        {
            try
            {
                // A curve-based location takes priority over the length parameters. Returns 0 when
                // neither is available, and callers treat that as unknown.
                var locationCurve = part.Location as LocationCurve;
                if (locationCurve?.Curve != null)
                    return locationCurve.Curve.Length;

                var lenParam = FFParamCompat.GetFF(part, "Length")
                            ?? FFParamCompat.GetFF(part, "Overall Length")
                            ?? FFParamCompat.GetFF(part, "Fabrication Length");

                if (lenParam != null) return lenParam.AsDouble();
            }
            catch (Exception) { }
            return 0;
        }

        private static XYZ GetPartLocation(FabricationPart part)
        {
            try
            {
                var locationCurve = part.Location as LocationCurve;
                // The normalized parameter 0.5 gives the curve's midpoint. A point-based part uses
                // its point, and anything else falls back to the origin.
                if (locationCurve?.Curve != null)
                    return locationCurve.Curve.Evaluate(0.5, true);

                var locationPoint = part.Location as LocationPoint;
                if (locationPoint != null)
                    return locationPoint.Point;
            }
            catch (Exception) { }
            return XYZ.Zero;
        }

        private static string BuildDescription(FabricationPart part)
        {
            try
            {
                string name = part.Name ?? "FabricationPart";
                // Produces text such as "Name [Id 123]" from the part's name and element id value.
                return $"{name} [Id {part.Id.Value}]";
            }
            catch (Exception)
            {
                return "FabricationPart";
            }
        }

        private static double FeetToInches(double feet) => feet * 12.0;

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
