/*
 * Places riser clamps, resolves the clamp family and its size types, classifies MEP elements for
 * rule lookup, and fills hanger shortfalls on whole runs with alternate stations. PlaceRiserClamps
 * gets a type from GetRiserClampSymbolForSize, which caches per size and uses
 * ResolveRiserClampFamily (looked up once) and ParseSizeFromTypeName. GetMEPCategory, GetMEPShape,
 * GetSystemName and GetSolidCatalogNominalSizeInches supply the keys that AlternateFor passes to
 * _cfg.GetRule. PlaceAlternateSpacing checks that all hosts share one planned run, collects
 * obstacle stations, and repeatedly fills and builds alternates before reporting what is still
 * short. The counters it accumulates persist across calls until ResetAlternateSpacing clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services.Hangers;
using StructType = Autodesk.Revit.DB.Structure.StructuralType;

namespace FentaRel.Services
{
    /// <summary>
    /// Auto-places pipe hangers according to configured rules.
    /// </summary>
    public partial class HangerService
    {
        /// <summary>Shift the hanger along the normal of its center reference plane so that plane passes
        /// exactly through the duct centerline point. Prefers a reference plane whose name contains "center".</summary>
        private bool TryAlignToCenterRef(FamilyInstance fi, XYZ ductCenterline, XYZ ductDir)
        {
            try
            {
                // Only CenterLeftRight references are considered; a family that defines none gets
                // no alignment and the method returns false.
                var refs = fi.GetReferences(FamilyInstanceReferenceType.CenterLeftRight);
                if (refs == null || refs.Count == 0) return false;

                var xf = fi.GetTotalTransform();          // hanger local -> model
                if (xf == null) return false;
                // The origin is used only to rank candidate planes by how close their origins lie
                // to the hanger.
                var origin = (fi.Location as LocationPoint)?.Point ?? fi.GetTotalTransform().Origin;

                Plane cenPlane = null;
                double bestD = double.MaxValue;
                foreach (var r in refs)
                {
                    Plane plane;
                    // The references resolve to the instance, not to a reference plane of the
                    // project, so the plane is read through a sketch plane on the reference (in
                    // model coordinates), deleted at once. A plane that cannot be read is skipped
                    // rather than ending the whole search.
                    try { var sp = SketchPlane.Create(_doc, r); plane = sp.GetPlane(); _doc.Delete(sp.Id); } catch { continue; }
                    // This is a point-to-point distance between the hanger origin and the plane's
                    // origin, not the distance from the hanger origin to the plane.
                    double d = origin.DistanceTo(plane.Origin);
                    // Prefer one whose name contains "center"
                    string nm = fi.GetReferenceName(r) ?? string.Empty;
                    // A "center"-named plane whose origin is within 0.1 ft of the hanger wins at
                    // once; otherwise the plane with the nearest origin is kept, so some plane is
                    // chosen whenever any can be read.
                    if (nm.IndexOf("center", StringComparison.OrdinalIgnoreCase) >= 0 && d < 0.1)
                    {
                        cenPlane = plane;
                        break;
                    }
                    if (d < bestD) { bestD = d; cenPlane = plane; }
                }
                if (cenPlane == null) return false;

                // Translation along the plane's normal so the plane passes through ductCenterline
                var planeOriginNow = cenPlane.Origin;
                var normalNow = cenPlane.Normal.Normalize();
                // Signed distance of the centerline point from the plane along its normal.
                // Example: plane origin (0,0,0), normal (1,0,0), centerline (0.25,3,1) gives shift
                // 0.25, so the hanger moves by (0.25,0,0) and offsets lying within the plane are
                // ignored.
                double shift = (ductCenterline - planeOriginNow).DotProduct(normalNow);
                // Moves under 1e-4 ft are skipped, but the method still reports success because
                // the plane already passes through the point.
                if (System.Math.Abs(shift) > 1e-4)
                {
                    var shiftVec = normalNow.Multiply(shift);
                    ElementTransformUtils.MoveElement(_doc, fi.Id, shiftVec);
                }

                return true;
            }
            catch
            {
                // Any failure outside the per-plane read, such as during the move, is reported as
                // false rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Direction is a unit vector, so |Z| compares the line's steepness with the threshold;
        /// lines of 1e-3 ft or less never count. Example: with threshold 0.9, a direction Z of
        /// -0.95 is a riser and 0.5 is not.
        /// </summary>
        internal static bool IsRiser(Line line, double threshold)
        {
            if (line.Length <= 1e-3) return false;
            return System.Math.Abs(line.Direction.Z) >= threshold;
        }

        /// <summary>
        /// Returns how many clamps were created; 0 when no clamp type matches the size.
        /// </summary>
        private int PlaceRiserClamps(Element pipe, Line line, double sizeInches)
        {
            var clampSymbol = GetRiserClampSymbolForSize(sizeInches);
            if (clampSymbol == null) return 0;
            // Revit requires a symbol to be active before instances of it can be placed.
            if (!clampSymbol.IsActive) clampSymbol.Activate();

            var ep0 = line.GetEndPoint(0);
            var ep1 = line.GetEndPoint(1);
            double zLo = System.Math.Min(ep0.Z, ep1.Z);
            double zHi = System.Math.Max(ep0.Z, ep1.Z);
            // Horizontal midpoint of the riser; Z is replaced per target, so a slightly tilted
            // riser gets all its clamps at the same XY.
            var xyCenter = new XYZ((ep0.X + ep1.X) * 0.5, (ep0.Y + ep1.Y) * 0.5, 0.0);

            var levelTargets = new List<XYZ>();
            if (_cfg.RiserClampPerLevel)
            {
                // Every level whose elevation falls within the riser's Z span, with 1e-6 tolerance
                // at both ends, gets a target, in ascending order.
                foreach (var lvl in new FilteredElementCollector(_doc).OfClass(typeof(Level))
                                    .Cast<Level>()
                                    .Where(l => l.Elevation >= zLo - 1e-6 && l.Elevation <= zHi + 1e-6)
                                    .OrderBy(l => l.Elevation)
                                    .ToList())
                {
                    levelTargets.Add(new XYZ(xyCenter.X, xyCenter.Y, lvl.Elevation));
                }
            }
            else
            {
                // Without per-level placement there is a single clamp half a foot below the top; a
                // riser topping out at 20 ft gets it at 19.5.
                levelTargets.Add(new XYZ(xyCenter.X, xyCenter.Y, zHi - 0.5));
            }

            int placed = 0;
            // Skip targets that already have a hanger nearby; otherwise repeated Place runs on the
            // same riser stack clamps onto each other.
            double keepOut = System.Math.Max(0.5, sizeInches / 24.0);
            foreach (var target in levelTargets)
            {
                if (HasNearbyHanger(target, keepOut)) continue;
                try
                {
                    // The clamp is placed at a bare point with no host or rotation; a failed
                    // placement is swallowed and simply not counted.
                    _doc.Create.NewFamilyInstance(
                        target,
                        clampSymbol,
                        StructType.NonStructural);
                    placed++;
                }
                catch { }
            }
            return placed;
        }

        /// <summary>
        /// Results are cached per normalized size key, including null, so a size with no matching
        /// type is not searched again.
        /// </summary>
        private FamilySymbol GetRiserClampSymbolForSize(double sizeInches)
        {
            string cacheKey = NormalizeSizeKey(sizeInches);
            if (_riserClampSymbolsBySize.TryGetValue(cacheKey, out var cachedSymbol))
                return cachedSymbol;

            var family = ResolveRiserClampFamily();
            if (family == null) return null;

            FamilySymbol best = null;
            double bestDelta = double.MaxValue;
            // Picks the type whose parsed name size is nearest the requested one; names that do
            // not parse are skipped, and on a tie the first type seen is kept because the
            // comparison is strict.
            foreach (var symbolId in family.GetFamilySymbolIds())
            {
                if (!(_doc.GetElement(symbolId) is FamilySymbol symbol)) continue;
                var parsed = ParseSizeFromTypeName(symbol.Name);
                if (!parsed.HasValue) continue;

                double delta = System.Math.Abs(parsed.Value - sizeInches);
                if (delta < bestDelta)
                {
                    best = symbol;
                    bestDelta = delta;
                }
            }

            // Null is cached as well, so a missing family or an unparseable type list stays
            // unresolved for this size.
            _riserClampSymbolsBySize[cacheKey] = best;
            return best;
        }

        /// <summary>
        /// The lookup runs once; after the first call the stored family, possibly null, is returned
        /// even if the document changes.
        /// </summary>
        private Family ResolveRiserClampFamily()
        {
            if (_riserClampLookupAttempted) return _riserClampFamily;
            _riserClampLookupAttempted = true;

            string wantedName = _cfg.RiserClampFamilyName;
            // When no name is configured, the family file name without its extension is used as
            // the name.
            if (string.IsNullOrWhiteSpace(wantedName) && !string.IsNullOrWhiteSpace(_cfg.RiserClampFamilyPath))
                wantedName = System.IO.Path.GetFileNameWithoutExtension(_cfg.RiserClampFamilyPath);

            if (string.IsNullOrWhiteSpace(wantedName)) return null;

            _riserClampFamily = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => string.Equals(
                    f.Name,
                    wantedName,
                    StringComparison.OrdinalIgnoreCase));
            // The family is loaded from disk only when no family of that name is already in the
            // document and the file exists; a failed load leaves the result null.
            if (_riserClampFamily == null &&
                !string.IsNullOrWhiteSpace(_cfg.RiserClampFamilyPath) &&
                System.IO.File.Exists(_cfg.RiserClampFamilyPath))
            {
                try
                {
                    Family loaded;
                    var loadedOk = _doc.LoadFamily(_cfg.RiserClampFamilyPath, out loaded);
                    if (loadedOk) _riserClampFamily = loaded;
                }
                catch
                {
                }
            }

            return _riserClampFamily;
        }

        /// <summary>
        /// Returns a size in inches read from a type name, or null when the name has no digits.
        /// </summary>
        internal static double? ParseSizeFromTypeName(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return null;
            string name = typeName.Trim();

            // Normalize mixed fraction forms into a decimal inch token.
            var mixed = System.Text.RegularExpressions.Regex.Match(name, @"(\d+)[\s\-](\d+)\s*/\s*(\d+)");
            // Mixed forms are tried first so "1-1/2" or "1 1/2" yields 1.5; otherwise the
            // plain-fraction pattern would match only "1/2" and return 0.5.
            if (mixed.Success &&
                double.TryParse(mixed.Groups[1].Value, out var whole) &&
                double.TryParse(mixed.Groups[2].Value, out var numerator) &&
                double.TryParse(mixed.Groups[3].Value, out var denominator) &&
                denominator != 0)
            {
                return whole + (numerator / denominator);
            }

            // A bare fraction such as "3/4" gives 0.75; a zero denominator falls through to the
            // next pattern.
            var fraction = System.Text.RegularExpressions.Regex.Match(name, @"(\d+)\s*/\s*(\d+)");
            if (fraction.Success &&
                double.TryParse(fraction.Groups[1].Value, out var numerator2) &&
                double.TryParse(fraction.Groups[2].Value, out var denominator2) &&
                denominator2 != 0)
            {
                return numerator2 / denominator2;
            }

            // Fall back to first decimal/numeric token in the name.
            var number = System.Text.RegularExpressions.Regex.Match(name, @"(\d+(?:\.\d+)?)");
            if (number.Success && double.TryParse(number.Groups[1].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var val))
                return val;

            return null;
        }

        private static string NormalizeSizeKey(double sizeInches)
        {
            // Rounds to at most two decimals with invariant formatting: 2.0 gives "2", 1.5 gives
            // "1.5", and 0.333 gives "0.33", so sizes differing only past the second decimal share
            // one cache entry.
            return sizeInches.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Makes at most one break per call and returns true only when a pipe or duct was actually
        /// broken; callers must call again for further breaks.
        /// </summary>
        private bool SplitMEPCurve(Element elem, double maxSpan)
        {
            var locationCurve = elem.Location as LocationCurve;
            if (locationCurve == null)
                return false;

            var curve = locationCurve.Curve;
            double length = curve.Length;
            if (length <= maxSpan)
                return false;

            // Break the curve half a max span from its start
            double param = maxSpan / 2.0 / length; // parameterized
            XYZ breakPoint = curve.Evaluate(param, true);

            var pipe = elem as Autodesk.Revit.DB.Plumbing.Pipe;
            if (pipe != null)
            {
                Autodesk.Revit.DB.Plumbing.PlumbingUtils.BreakCurve(_doc, pipe.Id, breakPoint);
                return true;
            }

            var duct = elem as Autodesk.Revit.DB.Mechanical.Duct;
            if (duct != null)
            {
                Autodesk.Revit.DB.Mechanical.MechanicalUtils.BreakCurve(_doc, duct.Id, breakPoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first non-template 3D view that has no view template assigned, or null when
        /// none exists.
        /// </summary>
        private View3D GetDefault3DView()
        {
            // try to find an existing 3D view
            return new FilteredElementCollector(_doc).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.ViewTemplateId == ElementId.InvalidElementId);
        }

        /// <summary>
        /// The returned strings are the category keys handed to _cfg.GetRule; anything
        /// unrecognized, including an element with no category (id 0), is treated as "Pipe".
        /// </summary>
        private static string GetMEPCategory(Element elem)
        {
            // CategoryId is a -2000xxx BuiltInCategory int; comparisons are int-vs-int.
            int catId = (int)(elem.Category?.Id.Value ?? 0);
            if (catId == (int)BuiltInCategory.OST_PipeCurves
             || catId == (int)BuiltInCategory.OST_FlexPipeCurves)
                return "Pipe";
            if (catId == (int)BuiltInCategory.OST_Conduit)
                return "Conduit";
            if (catId == (int)BuiltInCategory.OST_FabricationPipework)
                return "Pipe";
            if (catId == (int)BuiltInCategory.OST_FabricationContainment)
                return "Conduit";
            // Duct categories are refined by shape; an unknown or empty shape leaves the plain
            // "Duct" key.
            if (catId == (int)BuiltInCategory.OST_DuctCurves
             || catId == (int)BuiltInCategory.OST_FlexDuctCurves
             || catId == (int)BuiltInCategory.OST_FabricationDuctwork)
            {
                // Distinguish round vs rectangular vs oval by ConnectorProfileType.
                var shape = GetMEPShape(elem);
                if (string.Equals(shape, "Round", StringComparison.OrdinalIgnoreCase))     return "Round Duct";
                if (string.Equals(shape, "Rectangular", StringComparison.OrdinalIgnoreCase)) return "Rectangular Duct";
                if (string.Equals(shape, "Oval", StringComparison.OrdinalIgnoreCase))      return "Oval Duct";
                return "Duct";
            }

            // Fallback: fabrication parts present as FabricationPart with a service name like "Pipe", "Duct", etc.
            if (elem is FabricationPart fp)
            {
                // Service names are free-form; fall back to substring match.
                string svc = fp.ServiceName?.ToLowerInvariant() ?? "";
                // "duct" is tested before "conduit", so a service name containing both is classed
                // as duct.
                if (svc.Contains("duct"))   return "Duct";
                if (svc.Contains("conduit")) return "Conduit";
                return "Pipe";
            }

            return "Pipe";
        }

        /// <summary>Returns "Round", "Rectangular", "Oval", or "" using the element's first connector shape
        /// or (for Duct elements) the DuctType.Shape enum directly.</summary>
        private static string GetMEPShape(Element elem)
        {
            try
            {
                if (elem is Autodesk.Revit.DB.Mechanical.Duct d)
                {
                    // A duct whose type shape matches none of the three cases falls through to the
                    // connector check below.
                    switch (d.DuctType?.Shape)
                    {
                        case ConnectorProfileType.Round: return "Round";
                        case ConnectorProfileType.Rectangular: return "Rectangular";
                        case ConnectorProfileType.Oval: return "Oval";
                    }
                }
                // Generic MEPCurve / FabricationPart: check connector profile type.
                ConnectorManager cm = null;
                if (elem is FabricationPart fp)       cm = fp.ConnectorManager;
                else if (elem is MEPCurve mc)         cm = mc.ConnectorManager;
                if (cm != null)
                {
                    foreach (Connector c in cm.Connectors)
                    {
                        switch (c.Shape)
                        {
                            case ConnectorProfileType.Round: return "Round";
                            case ConnectorProfileType.Rectangular: return "Rectangular";
                            case ConnectorProfileType.Oval: return "Oval";
                        }
                        // Only the first connector is examined; if its shape is none of the three,
                        // the result is "".
                        break; // only the first connector needed
                    }
                }
            }
            catch { /* property missing on some fab types */ }
            return "";
        }

        /// <summary>
        /// Null means no catalog size applies (neither a pipe nor an eligible fabrication part);
        /// 0.0 means a fabrication read failed.
        /// </summary>
        private double? GetSolidCatalogNominalSizeInches(Element elem)
        {
            if (elem is Autodesk.Revit.DB.Plumbing.Pipe)
                return SolidHangerHost.NominalInches(elem);
            // Fabrication parts are read only when some rule uses the solid catalog, which avoids
            // the read otherwise.
            if (elem is FabricationPart &&
                _cfg.Rules.Any(r => r.UsesSolidCatalog))
            {
                // Regeneration failures are rethrown so they reach the caller; any other read
                // error yields 0.0.
                try { return SolidHangerHost.ReadFabrication((FabricationPart)elem).NominalInches; }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { return 0.0; }
            }
            return null;
        }

        private static double ReadFeet(Parameter p)
        {
            // Null, non-double or unreadable parameters all read as 0.
            if (p == null || p.StorageType != StorageType.Double) return 0;
            // Revit parameters are always stored in feet.
            try { return p.AsDouble(); } catch { return 0; }
        }

        /// <summary>Resolve the Revit system name ("Domestic Water", etc.) for an MEPCurve or FabricationPart.
        /// For fab parts, uses the fabrication configuration (plugin-registered custom systems).
        /// For native MEP curves, uses the resolved MEPSystem. Falls back to built-in system-name parameters.</summary>
        internal static string GetSystemName(Element elem)
        {
            try
            {
                if (elem is FabricationPart fp)
                {
                    try
                    {
                        var doc = elem.Document;
                        // The service name from the fabrication configuration is preferred; if
                        // that lookup fails or is empty, the part's own ServiceName is used.
                        var config = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        var svc = config?.GetService(fp.ServiceId);
                        if (svc != null && !string.IsNullOrEmpty(svc.Name)) return svc.Name;
                    }
                    catch { }
                    return fp.ServiceName ?? "";
                }
                if (elem is MEPCurve mc)
                {
                    // The connected system's name comes first, then the first of the three system
                    // parameters that exists on the element.
                    string n = mc.MEPSystem?.Name;
                    if (!string.IsNullOrEmpty(n)) return n;
                    var p = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
                         ?? elem.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)
                         ?? elem.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                    // AsValueString is tried first so id-valued system-type parameters yield a
                    // readable name rather than nothing.
                    if (p != null) return p.AsValueString() ?? p.AsString() ?? "";
                }
            }
            catch { }
            return "";
        }

        internal static bool AlternateSpacingEnabled
        {
            get
            {
                // Enabled unless the environment variable is exactly "0"; unset or any other value
                // turns it on. The variable is read on every access.
                return !string.Equals(
                    Environment.GetEnvironmentVariable("FENTAREL_HANGER_ALTERNATE_SPACING"),
                    "0",
                    StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Clears the recorded runs and the counters that PlaceAlternateSpacing only ever adds to;
        /// without this they carry over into the next pass.
        /// </summary>
        private void ResetAlternateSpacing()
        {
            _alternateRuns = null;
            _alternateRunsSolved = 0;
            _alternateRunsShort = 0;
            _alternateRunsUnchanged = 0;
            _alternateVirtual = 0;
        }

        /// <summary>
        /// Returns the number of alternates built; shortfalls receives how many failure entries
        /// were added for the run.
        /// </summary>
        private int PlaceAlternateSpacing(
            HangerRunLayout.Plan plan, IList<Element> hosts, View3D view, int failuresBeforeRun,
            out int shortfalls)
        {
            shortfalls = 0;
            // Nothing is attempted when the feature is off, the plan is not whole-run,
            // catalog-retained stations are in effect, or there are no hosts.
            if (!AlternateSpacingEnabled || plan == null || !plan.WholeRun ||
                _catalogRetainedStations != null ||
                hosts == null || hosts.Count == 0) return 0;
            HangerWholeRunLayout.Run run = null;
            // Every host must map to the same Run object by reference; a host outside the plan or
            // in a different run aborts with 0.
            foreach (var host in hosts)
            {
                if (!plan.WholeRuns.TryGetValue(host.Id.Value, out var hostRun)) return 0;
                if (run == null) run = hostRun;
                else if (!ReferenceEquals(run, hostRun)) return 0;
            }
            if (run == null || run.Allowed == null || run.Start == null || run.End == null ||
                run.Placeable.Count == 0) return 0;
            var byId = new Dictionary<long, Element>();
            foreach (var host in hosts) byId[host.Id.Value] = host;
            // Every placeable id of the run must be among the supplied hosts, so a partial
            // selection of a run is left alone.
            if (run.Placeable.Any(id => !byId.TryGetValue(id, out _))) return 0;

            // No eligible host offers a switch, so it cannot change the correct answer.
            var quick = new HangerAlternateSpacing.Input
            {
                Length = run.Length, Span = run.Span, Even = run.Even,
                Start = run.Start, End = run.End, Places = run.Allowed,
                Fixed = StandingStations(run, null),
            };
            // The predicate refuses every switch; if no resulting shortfall lists more than one
            // place, 0 is returned before any per-host work.
            if (!HangerAlternateSpacing.Fill(quick, _ => false).Shorts.Any(s => s.Places.Count > 1)) return 0;

            var context = new Dictionary<long, AlternateHost>();
            // Any placeable piece lacking a Piece record or alternate facts aborts the whole run.
            foreach (var id in run.Placeable)
            {
                var piece = run.Pieces.FirstOrDefault(p => p.Id == id);
                var facts = piece == null ? null : AlternateFor(byId[id], piece);
                if (facts == null) return 0;
                context[id] = facts;
            }

            var timer = System.Diagnostics.Stopwatch.StartNew();
            var obstacles = new List<double>();
            foreach (var host in context.Values)
            {
                if (!AlternateZones(host, view)) return 0;
                // Maps distances along the host line to run stations: with A=10 and B=4 the
                // direction is -1, so local 2 becomes station 8.
                double direction = host.Piece.B >= host.Piece.A ? 1 : -1;
                foreach (var zones in new[] { host.Zones, host.Beams, host.Clearance?.Zones })
                {
                    foreach (var (first, last) in zones ?? new List<(double, double)>())
                    {
                        // Zone edges are nudged 0.001 ft outward and kept only when at least 0.5
                        // ft from both ends of the host line; on a 10 ft line an edge at 0.3 is
                        // dropped.
                        foreach (double local in new[] { first - 0.001, last + 0.001 })
                        {
                            if (local >= 0.5 && local <= ((Curve)host.Line).Length - 0.5)
                                obstacles.Add(host.Piece.A + direction * local);
                        }
                    }
                }
            }

            // Obstacle stations go in as Extra for the real fills, unlike the trial fill above.
            var input = new HangerAlternateSpacing.Input
            {
                Length = run.Length, Span = run.Span, Even = run.Even, Start = run.Start, End = run.End,
                Places = run.Allowed, Extra = obstacles,
                Fixed = StandingStations(run, null),
            };
            var why = new Dictionary<long, (double, AlternateWhy)>();
            var refused = new HashSet<long>();
            var backstops = new List<double>();
            var known = new Dictionary<long, bool>();
            int planned = 0, searches = 0;
            int rounds = 0;
            HangerAlternateSpacing.Result result = null;
            string firstFailure = null;
            // Up to four rounds; each recomputes the fixed stations with the backstops found so
            // far. A station without a piece is refused, one on a context-only piece becomes a
            // backstop, and any other is built or recorded as a build failure.
            for (int round = 0; round < 4; round++)
            {
                ThrowIfCancelled();
                rounds++;
                input.Fixed = StandingStations(run, backstops);
                result = HangerAlternateSpacing.Fill(input, x => false);
                // A fill that adds nothing ends the loop with that result kept.
                if (result.Added.Count == 0) break;
                bool requestRejected = false;
                foreach (var x in result.Added)
                {
                    ThrowIfCancelled();
                    var piece = PieceAt(run, x);
                    if (piece == null)
                    {
                        refused.Add(ToMicroUnits(x));
                        requestRejected = true;
                    }
                    else if (piece.ContextOnly)
                    {
                        backstops.Add(x);
                    }
                    else if (BuildAlternate(context[piece.Id], x, view, out var failure))
                    {
                        planned++;
                    }
                    else
                    {
                        refused.Add(ToMicroUnits(x));
                        why[ToMicroUnits(x)] = (x, AlternateWhy.Build);
                        // The latest non-null failure text is kept as the fallback reason for
                        // reporting.
                        firstFailure = failure ?? firstFailure;
                        requestRejected = true;
                    }
                }
                // A round with no rejection ends the loop; after a rejection the result is
                // discarded so a later round, or the refill below, recomputes it.
                if (!requestRejected) break;
                result = null;
            }
            // Reached when all four rounds had rejections; a final fill with the accumulated
            // backstops supplies the shortfalls to report.
            if (result == null)
            {
                input.Fixed = StandingStations(run, backstops);
                result = HangerAlternateSpacing.Fill(input, _ => false);
            }
            TraceAlternate(run, planned, backstops.Count, result, searches, rounds, timer.Elapsed.TotalMilliseconds);
            bool virtualPlanned = planned > 0 || backstops.Count > 0;
            // With nothing planned and no shortfall that has a choice of places, the run is not
            // recorded and no failures change.
            if (!virtualPlanned && !result.Shorts.Any(s => s.Places.Count > 1)) return 0;

            (_alternateRuns ?? (_alternateRuns = new HashSet<HangerWholeRunLayout.Run>())).Add(run);
            // Receives the failure count from before this run and the run's placeable ids, ahead
            // of the shortfall messages written below.
            LastPlacementReport.ForgetFailures(
                failuresBeforeRun, new HashSet<long>(run.Placeable));
            int failureCountBefore = LastPlacementReport.Failures.Count;
            // Each shortfall is reported once per host it maps to; shortfalls mapping to no host
            // are skipped.
            foreach (var item in result.Shorts)
            {
                var hostIds = AlternateHostIds(run, item);
                if (hostIds.Count == 0) continue;
                string reason = AlternateReason(why, item, firstFailure);
                string message = AlternateMessage(item, reason);
                foreach (long id in hostIds)
                    LastPlacementReport.Fail(new ElementId(id), message);
            }
            // Shortfalls are measured as growth in the failure list, so one gap spanning two hosts
            // counts twice.
            shortfalls = LastPlacementReport.Failures.Count - failureCountBefore;
            // Runs are tallied as solved (no failures), short despite virtual planning, or
            // unchanged.
            if (shortfalls == 0) _alternateRunsSolved++;
            else if (virtualPlanned) _alternateRunsShort++;
            else _alternateRunsUnchanged++;
            _alternateVirtual += backstops.Count;
            return planned;
        }

        /// <summary>
        /// Combines existing, virtual and extra stations with hangers already placed on the run's
        /// placeable hosts, projected onto the run axis; the list is sorted and duplicates are
        /// kept.
        /// </summary>
        private List<double> StandingStations(
            HangerWholeRunLayout.Run run, IEnumerable<double> alsoPlanned)
        {
            var stations = new List<double>(run.Existing);
            stations.AddRange(run.Virtual);
            if (alsoPlanned != null) stations.AddRange(alsoPlanned);
            foreach (long id in run.Placeable)
            {
                if (!_placedRunStations.TryGetValue(id, out var points)) continue;
                foreach (var point in points)
                {
                    double station = (point - run.Origin).Dot(run.Axis);
                    // Projections that are not finite or lie more than 0.001 outside the run are
                    // dropped; those just outside are clamped, so 20.0005 on a 20 ft run becomes
                    // 20.
                    if (double.IsNaN(station) || double.IsInfinity(station) ||
                        station < -0.001 || station > run.Length + 0.001) continue;
                    stations.Add(Math.Max(0, Math.Min(run.Length, station)));
                }
            }
            stations.Sort();
            return stations;
        }

        private static HangerWholeRunLayout.Piece PieceAt(
            HangerWholeRunLayout.Run run, double station)
        {
            // A station must lie at least 0.5 ft inside a piece's ends, with 1e-6 tolerance; a
            // piece from 3 to 10 accepts 3.5 through 9.5.
            var piece = run.Pieces.FirstOrDefault(p =>
                station >= p.Low + 0.5 - 1e-6 &&
                station <= p.High - 0.5 + 1e-6);
            // A lone piece on a run under about 1 ft has an empty interval, so it is accepted for
            // any station.
            if (piece == null && run.Pieces.Count == 1 && run.Length < 1.001)
                piece = run.Pieces[0];
            return piece;
        }

        private static double OffsetOn(AlternateHost ctx, double station)
        {
            double length = ((Curve)ctx.Line).Length;
            double offset = Math.Abs(station - ctx.Piece.A);
            // Lines under 1 ft always use their midpoint: a 0.8 ft line gives 0.4.
            if (length < 1) return length * 0.5;
            // Offsets within 1e-6 inside the 0.5 ft end margins are snapped exactly onto them so
            // later end-clearance checks do not reject rounding noise.
            if (offset < 0.5 && offset > 0.5 - 1e-6) offset = 0.5;
            if (offset > length - 0.5 && offset < length - 0.5 + 1e-6) offset = length - 0.5;
            return offset;
        }

        private AlternateHost AlternateFor(Element host, HangerWholeRunLayout.Piece piece)
        {
            // Returns null, meaning no alternate for this host, for underground hosts and hosts
            // not located by a straight line.
            if (IsUnderground(host) || !(host.Location is LocationCurve lc) ||
                !(lc.Curve is Line line)) return null;
            if (host is FabricationPart fp && !fp.IsAStraight()) return null;
            string cat = GetMEPCategory(host);
            double? catalogNominal = GetSolidCatalogNominalSizeInches(host);
            var rule = _cfg.GetRule(cat, GetSizeInches(host), GetSystemName(host),
                GetMEPShape(host), catalogNominal);
            // Only level pipes (|Z| at most 1e-5) whose matched rule uses the solid catalog
            // qualify.
            if (rule?.UsesSolidCatalog != true || cat != "Pipe" ||
                Math.Abs(line.Direction.Z) > 1e-5) return null;
            if (_cfg.AutoPlaceRiserClampsEnabled && IsRiser(line, _cfg.RiserVerticalityThreshold))
                return null;
            // A deck anchor is wanted when an anchor type is set and is not "none" in any letter
            // case.
            bool wantsDeck = !string.IsNullOrWhiteSpace(rule.DirectShapeAnchorType) &&
                !string.Equals(rule.DirectShapeAnchorType, "none", StringComparison.OrdinalIgnoreCase);
            // Nominal falls back to 0 when no catalog size applies.
            return new AlternateHost
            {
                Host = host, Line = line, Rule = rule,
                Nominal = catalogNominal ?? 0,
                WantsDeck = wantsDeck,
                Piece = piece,
            };
        }
    }
}
