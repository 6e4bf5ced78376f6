/*
 * Places sleeve elements where MEP elements cross walls, in the Revit document held by this
 * partial class. A sleeve is either a DirectShape or a family instance, chosen by the SleeveStyle
 * setting; a family symbol can be loaded on demand from a list of candidate folders. PlaceSleeve
 * takes a penetration center, found by intersecting solids or by intersecting the MEP line with
 * the wall plane. It creates the element, corrects its position and rotates it to the wall, then
 * writes size, length, rating, material, elevation and tag-text parameters. The Comments parameter
 * works as a pipe-delimited store: PlaceSleeve writes a back-reference to the MEP element, and the
 * helpers append or parse axis and proud-up segments by tag. Model-changing calls here run inside
 * whatever transaction the caller has open, since none is started in this code.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Helpers;

namespace FentaRel.Services;

public partial class SleeveService
{
    //──────────────────────────────────────────────
    //  Family loading
    //──────────────────────────────────────────────
    private FamilySymbol TryAutoLoadSleeveSymbol()
    {
        // Folders to search: user data Families\Sleeves, the plugin's R<version> subfolder, then the plugin's Families\Sleeves
        var appDataPath = Path.Combine(App.UserDataDir, "Families", "Sleeves");
        // When the assembly directory can't be determined, the empty string makes pluginPath the
        // relative path Families\Sleeves.
        var pluginDir   = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        var pluginPath  = Path.Combine(pluginDir, "Families", "Sleeves");

        // Without a document or version string, no version subfolder is searched and only two
        // folders remain.
        var revitVer = _doc?.Application?.VersionNumber ?? "";
        var versionSubFolder = string.IsNullOrEmpty(revitVer) ? null : Path.Combine(pluginPath, "R" + revitVer);

        // Order sets priority: the user data folder is tried first, so user copies win over
        // bundled ones, and the version-specific folder comes before the generic bundled folder.
        var candidateFolders = string.IsNullOrEmpty(versionSubFolder)
            ? new[] { appDataPath, pluginPath }
            : new[] { appDataPath, versionSubFolder, pluginPath };

        // Floor and wall sleeve RFAs are loaded from the same folder; the first
        // symbol found is returned once the folder has been processed.
        var allFamilies = AcceptedFloorSleeveFamilyNames.Concat(AcceptedSleeveFamilyNames)
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .ToArray();

        // Skips files that are missing or that ElementHelper.RfaLoadableIn rejects for this
        // document. Otherwise it loads the family and returns its first symbol. It returns null
        // when LoadFamily reports false, which Revit also does when the family is already in the
        // document.
        FamilySymbol ImportSymbol(string path)
        {
            if (!File.Exists(path) || !ElementHelper.RfaLoadableIn(path, _doc)) return null;
            if (!_doc.LoadFamily(path, out var tmpFam) || tmpFam is null) return null;
            var id = tmpFam.GetFamilySymbolIds().FirstOrDefault();
            return id is not null && id != ElementId.InvalidElementId
                ? _doc.GetElement(id) as FamilySymbol
                : null;
        }

        // Every listed family present in a folder gets loaded, not only the first, so one pass
        // brings in all floor and wall families. found keeps the first non-null symbol in list
        // order, so floor names win over wall names.
        FamilySymbol found = null;
        foreach (var folder in candidateFolders)
        {
            if (!Directory.Exists(folder)) continue;
            try
            {
                foreach (var famName in allFamilies)
                {
                    var rfaPath = Path.Combine(folder, famName + ".rfa");
                    var imported = ImportSymbol(rfaPath);
                    if (found is null && imported is not null) found = imported;
                }
            }
            catch { /* best-effort import; next candidate folder */ }
            if (found is not null) return found;
        }
        // Reached only when no folder yielded a symbol, so the result is null.
        return found;
    }

    //──────────────────────────────────────────────
    //  Sleeve geometry helpers
    //──────────────────────────────────────────────
    // Reject a center that is not plausibly near the MEP element's bounding box.
    private static bool IsPlausibleSleeveCenter(Element mep, XYZ center)
    {
        if (mep is null || center is null) return false;
        BoundingBoxXYZ mepBox = null;
        try { mepBox = mep.get_BoundingBox(null); } catch { }
        // A missing bounding box cannot disprove the center, so the center is accepted.
        if (mepBox is null) return true;

        // Five feet of slack on each side; with a box whose X runs from 10 to 12, any center X
        // from 5 to 17 passes.
        const double expansion = 5.0; // 60 inches
        return center.X >= mepBox.Min.X - expansion && center.X <= mepBox.Max.X + expansion
            && center.Y >= mepBox.Min.Y - expansion && center.Y <= mepBox.Max.Y + expansion
            && center.Z >= mepBox.Min.Z - expansion && center.Z <= mepBox.Max.Z + expansion;
    }

    /// <summary>
    /// Uses the center of the bounding box of the MEP–wall intersection solid. Overlaps under 1e-9
    /// cubic feet count as none, and the box Transform maps the local center into model
    /// coordinates. Any failure gives null.
    /// </summary>
    private XYZ GetIntersectionCenter(Solid mepSolid, Solid wallSolid)
    {
        try
        {
            var intersection = BooleanOperationsUtils.ExecuteBooleanOperation(mepSolid, wallSolid, BooleanOperationsType.Intersect);
            if (intersection is null || intersection.Volume < 1e-9) return null;
            var box = intersection.GetBoundingBox();
            if (box is null) return null;
            var local = (box.Min + box.Max) * 0.5;
            return box.Transform is not null ? box.Transform.OfPoint(local) : local;
        }
        catch { return null; }
    }

    private XYZ ComputePenetrationCenter(Element mep, WallEntry entry, Solid mepSolid, Solid wallSolid)
    {
        // The solid-based center is kept as the fallback for every early return below.
        var circumCenter = GetIntersectionCenter(mepSolid, wallSolid);

        var wall = entry.Wall;
        var mepLoc = mep.Location as LocationCurve;
        var wallLoc = wall.Location as LocationCurve;
        // Line–plane math needs straight location lines for both the MEP element and the wall;
        // arcs and other curves use the solid-based center.
        if (mepLoc?.Curve is not Line mepBarrel || wallLoc?.Curve is not Line wallBarrelLocal)
            return circumCenter;

        try
        {
            // A linked wall's line is mapped into host coordinates, while the MEP line is used as
            // is.
            var wallXform = entry.LinkTransform ?? Transform.Identity;
            var wStart = wallXform.OfPoint(wallBarrelLocal.GetEndPoint(0));
            var wEnd = wallXform.OfPoint(wallBarrelLocal.GetEndPoint(1));
            var gridDir = (wEnd - wStart);
            if (gridDir.GetLength() < 1e-6) return circumCenter;
            gridDir = gridDir.Normalize();
            // Rotating the wall direction 90° in plan gives a horizontal face normal: a wall along
            // (1,0,0) gives (0,1,0). A vertical wall line gives zero length and falls back.
            var faceNormal = new XYZ(-gridDir.Y, gridDir.X, 0);
            if (faceNormal.GetLength() < 1e-6) return circumCenter;
            faceNormal = faceNormal.Normalize();

            var wallPt = wStart;
            var mepStart = mepBarrel.GetEndPoint(0);
            var routeDelta = mepBarrel.GetEndPoint(1) - mepStart;
            // A zero dot product means the MEP line runs parallel to the wall plane and never
            // crosses it.
            var denom = routeDelta.DotProduct(faceNormal);
            if (Math.Abs(denom) < 1e-9) return circumCenter;

            // t is where the MEP line meets the plane through the wall's location line. For a run
            // from (0,0,0) to (0,10,0) and a wall line at y = 4, t = 4 / 10 = 0.4, giving (0,4,0).
            var t = (wallPt - mepStart).DotProduct(faceNormal) / denom;
            // Crossings are allowed up to 5% of the segment length beyond either end; anything
            // further uses the solid-based center.
            if (t < -0.05 || t > 1.05) return circumCenter;

            return mepStart + t * routeDelta;
        }
        catch { return circumCenter; }
    }

    /// <summary>
    /// Scans every sleeve in the document on each call. A sleeve counts as a duplicate when its
    /// point lies strictly less than tolerance feet away (default 0.5 ft, 6 in).
    /// </summary>
    private bool SleeveAlreadyExists(XYZ point, double tolerance = 0.5)
    {
        return new FilteredElementCollector(_doc)
            .WherePasses(SleeveClassFilter())
            .Where(e => ElementHelper.IsSleeve(e))
            .Any(e => {
                var p = ElementHelper.GetSleevePoint(e);
                return p is not null && p.DistanceTo(point) < tolerance;
            });
    }

    /// <summary>
    /// Returns a diameter in Revit internal feet, falling back through parameters, connectors,
    /// width and finally a fixed value.
    /// </summary>
    private double GetDiameter(Element mep)
    {
        // FF Outside Diameter (project shared) first, then legacy Diameter.
        var p = FFParamCompat.GetFF(mep, "Outside Diameter") ?? FFParamCompat.GetFF(mep, "Diameter")
             ?? mep.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)
             ?? mep.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
             ?? mep.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
        // Only the first parameter that exists is checked. If it holds zero or isn't a double, the
        // later ones are not tried and the search moves on to connectors.
        if (p is { StorageType: StorageType.Double } && p.AsDouble() > 0) return p.AsDouble();

        try
        {
            if (mep is FabricationPart fp && fp.ConnectorManager is { } cm)
            {
                // The first round or oval connector with a positive radius gives the diameter as
                // twice that radius.
                foreach (Connector c in cm.Connectors)
                {
                    if ((c.Shape == ConnectorProfileType.Round || c.Shape == ConnectorProfileType.Oval)
                        && c.Radius > 0) return c.Radius * 2.0;
                }
            }
        }
        catch { }

        // For rectangular elements the width stands in for the diameter.
        var wd = mep.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        if (wd is { StorageType: StorageType.Double } && wd.AsDouble() > 0) return wd.AsDouble();

        // 0.5 ft, i.e. 6 in, when nothing else gives a size.
        return 0.5; // fallback
    }

    /// <summary>
    /// Returns the placed sleeve, or null when creation fails or the instance can't be brought to
    /// center. Split-family symbols throw instead. The returned element already carries its sizes,
    /// tag text, Comments back-reference and firestop mark.
    /// </summary>
    private Element PlaceSleeve(FamilySymbol symbol, WallEntry entry, Element mep,
        XYZ center, double mepDiameter)
    {
        var wall = entry.Wall;

        Element sleeve = null;
        if (UseDirectShapeSleeves)
        {
            sleeve = CreateSleeveDirectShape(mep);
            if (sleeve is null) return null;
        }
        else
        {
            // Placing either split family symbol is refused with an exception that reaches the
            // caller, unlike other creation failures, which return null.
            if (symbol?.Family?.Name?.Equals(SplitSleeveFamilySquare, StringComparison.OrdinalIgnoreCase) == true)
                throw new InvalidOperationException("The repaired wall square family \"FentaRel_Sleeve_SQ_Wall\" is unavailable. Update FentaRel's bundled sleeve families before placing square wall openings. Existing \"FentaRel_Sleeve_SQ\" instances have been preserved.");
            if (symbol?.Family?.Name?.Equals(SplitSleeveFamilyRound, StringComparison.OrdinalIgnoreCase) == true)
                throw new InvalidOperationException("The repaired wall round family \"FentaRel_Sleeve_RD_Wall\" is unavailable. Update FentaRel's bundled sleeve families before placing round wall openings. Existing \"FentaRel_Sleeve_RD\" instances have been preserved.");

            // The level-based overload is tried first. RegenerationFailedException is rethrown
            // throughout this method so a failed regeneration reaches the caller, while other
            // exceptions only fall through to the next fallback.
            var level = ResolveBestLevel(mep, center.Z, false);
            try
            {
                if (level is not null)
                    sleeve = _doc.Create.NewFamilyInstance(center, symbol, level, StructuralType.NonStructural);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { sleeve = null; }

            // Absolute fallback: Let Revit instantiate a non-hosted instance purely out of nothing.
            if (sleeve is null)
            {
                // Non-level overload, used when no level was found or the level-based call failed.
                try { sleeve = _doc.Create.NewFamilyInstance(center, symbol, StructuralType.NonStructural); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { return null; }
            }
        }

        // Regenerating makes the Location point reflect the placement before it is compared with
        // the requested center.
        if (sleeve is FamilyInstance) _doc.Regenerate();

        try
        {
            if (sleeve?.Location is LocationPoint loc)
            {
                var actual = loc.Point;
                var delta = center - actual;
                // Differences under 0.01 ft (about 0.12 in) are left alone.
                if (delta.GetLength() > 0.01)
                {
                    try
                    {
                        ElementTransformUtils.MoveElement(_doc, sleeve.Id, delta);
                        _doc.Regenerate();
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch { }
                    var mvPt = (sleeve.Location as LocationPoint)?.Point;
                    // Still checked when the move threw. An instance more than 0.5 ft from center
                    // is deleted and the method returns null.
                    if (mvPt is not null && mvPt.DistanceTo(center) > 0.5)
                    {
                        // Reject — and DELETE the instance that did not land at the requested center.
                        try { _doc.Delete(sleeve.Id); } catch { }
                        return null;
                    }
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { }

        // Rotate family instances to the wall.
        var famInst = sleeve as FamilyInstance;
        if (famInst is not null)
        {
            // Only family instances are rotated here; a DirectShape gets its orientation from the
            // geometry built further down.
            try { RotateSleeveToWall(famInst, entry, center); }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { /* non-fatal; sleeve left straight-axis */ }
        }

        if (sleeve is null) return null;
        bool isFireSmokeDamper = IsFireSmokeDamper(mep);
        double extraClearance;
        double insulationFt = 0;
        // Dampers use the fixed DamperExtraClearance, and their insulation stays 0.
        if (isFireSmokeDamper)
        {
            extraClearance = DamperExtraClearance;
        }
        else
        {
            TryGetInsulationThickness(mep, out insulationFt);
            // Settings are in inches and divided by 12 for feet; insulated elements use
            // ClearanceInches, bare ones UninsulatedClearanceInches.
            extraClearance = insulationFt > 0 ? _settings.ClearanceInches / 12.0 : _settings.UninsulatedClearanceInches / 12.0;
        }

        // ductLinerThickness is 0 here, so the next line's diameter is the MEP diameter plus twice
        // (insulation + clearance). A 0.375 ft pipe with 1 in insulation and 1 in clearance gives
        // 0.375 + 2 × (0.0833 + 0.0833) ≈ 0.708 ft, about 8.5 in.
        double ductLinerThickness = 0;
        double sleeveLiner = ductLinerThickness;

        // The physical diameter = MEP diameter + clearance + liner.
        double sleeveDiaFt = mepDiameter + 2.0 * (insulationFt + extraClearance + sleeveLiner);

        // Trade-specific formulas when the nominal size is known.
        var trade = ClassifyMepTrade(mep);
        double nominalIn = GetNominalSizeIn(mep);
        bool wrapPresent = insulationFt > 1e-6;
        if (nominalIn > 0 && IsRoundMEP(mep))
        {
            // When TradeSleeveDimIn returns a size in inches for this trade and nominal size, it
            // replaces the clearance-based diameter entirely.
            var trd = TradeSleeveDimIn(trade, nominalIn, insulationFt * 12.0, wrapPresent);
            if (trd.HasValue) sleeveDiaFt = trd.Value / 12.0;      // inches → feet
        }
        // Snap round opening sizes UP to a stocked OD.
        if (IsRoundMEP(mep)) sleeveDiaFt = SnapRoundSleeveInches(sleeveDiaFt * 12.0) / 12.0;

        // Rect opening for dampers, for round MEP paired with a square sleeve family,
        // and for rectangular MEP with a known width and height.
        bool rectOpening;
        // A round MEP element paired with a square or rectangular wall family gets a square
        // opening whose side equals the round sleeve diameter.
        bool squareInCircular = false;
        try
        {
            var famNameForShape = symbol?.Family?.Name ?? "";
            squareInCircular = !isFireSmokeDamper && IsRoundMEP(mep) &&
                (famNameForShape.Equals(SplitSleeveFamilySquare, StringComparison.OrdinalIgnoreCase)
                 || famNameForShape.Equals(WallSquareFamilyName, StringComparison.OrdinalIgnoreCase)
                 || famNameForShape.Equals("FentaRel_WallSleeve_Rect", StringComparison.OrdinalIgnoreCase));
            // The opening is rectangular for dampers, square-in-round pairings and non-round
            // elements with positive width and height; if any lookup throws, the opening is
            // treated as round.
            rectOpening = isFireSmokeDamper || squareInCircular ||
                          (!IsRoundMEP(mep) && GetRectWidth(mep, false) > 0 && GetRectHeight(mep, false) > 0);
        }
        catch { rectOpening = false; }

        // Write the sleeve OD (zero for rect openings) to every diameter parameter
        // a family or schedule may read.
        double sleeveOD = rectOpening ? 0 : sleeveDiaFt;
        SetParam(sleeve, "Sleeve Diameter", sleeveOD);
        SetParam(sleeve, "Diameter", sleeveOD);
        SetParam(sleeve, "Nominal Diameter", sleeveOD);
        SetParam(sleeve, "FF_SleeveDiameter", sleeveOD);
        SetParam(sleeve, "FF_Floor Sleeve_OD", sleeveOD);
        SetRoundWallFamilyDriver(sleeve, "Sleeve Diameter", sleeveOD);

        double sleeveW = 0, sleeveH = 0;
        try
        {
            // Sleeve rect/square width+height come from MEP in the host wall plane.
            if (!GetRectDimsInWallFrame(mep, WallNormalWorld(entry, center), out var rawW, out var rawH))
            {
                // Falls back to the element's own width and height when they can't be measured in
                // the wall's frame.
                rawW = GetRectWidth(mep, false);
                rawH = GetRectHeight(mep, false);
            }
            // squareInCircular passes even when the raw dimensions are zero, because its sides
            // come from sleeveDiaFt.
            if (rectOpening && ((rawW > 0 && rawH > 0) || squareInCircular))
            {
                // Each side gets the same clearance as the diameter: a 12 × 8 in bare duct with 1
                // in clearance becomes 14 × 10 in.
                var widthFt  = squareInCircular ? sleeveDiaFt : rawW + 2.0 * (insulationFt + extraClearance + sleeveLiner);
                var heightFt = squareInCircular ? sleeveDiaFt : rawH + 2.0 * (insulationFt + extraClearance + sleeveLiner);
                // Mechanical ducts then take per-side trade sizes where the trade formula gives
                // them.
                if (trade == MepTrade.MechDuct && !isFireSmokeDamper && !squareInCircular)
                {
                    var wTrd = TradeSleeveDimIn(trade, rawW * 12.0, insulationFt * 12.0, wrapPresent);
                    var hTrd = TradeSleeveDimIn(trade, rawH * 12.0, insulationFt * 12.0, wrapPresent);
                    if (wTrd is not null) widthFt  = wTrd.Value / 12.0;
                    if (hTrd is not null) heightFt = hTrd.Value / 12.0;
                }
                SetParam(sleeve, "Sleeve Width", widthFt);
                SetParam(sleeve, "Sleeve Height", heightFt);
                SetParam(sleeve, "Width", widthFt);
                SetParam(sleeve, "Height", heightFt);
                SetParam(sleeve, "FF_SleeveWidth", widthFt);
                SetParam(sleeve, "FF_SleeveHeight", heightFt);
                // Kept for the DirectShape branch, which prefers these over the tag sizes.
                sleeveW = widthFt;
                sleeveH = heightFt;
            }
            else
            {
                // Clear stale rect params from a prior run.
                SetParam(sleeve, "FF_SleeveWidth", 0.0);
                SetParam(sleeve, "FF_SleeveHeight", 0.0);
                SetParam(sleeve, "Sleeve Width", 0.0);
                SetParam(sleeve, "Sleeve Height", 0.0);
            }
        }
        catch { }

        // Length is wall thickness along the normal plus 1/12 ft: a 0.5 ft wall gives about 0.583
        // ft.
        double wallThickFt = WallThicknessFt(entry, WallNormalWorld(entry, center));
        var extTotalLength = wallThickFt + 0.08333333333333333;                      // wall + 1" total
        SetParam(sleeve, "Length", extTotalLength);
        SetParam(sleeve, "Sleeve Length", extTotalLength);
        SetParam(sleeve, "FF_SleeveLength", extTotalLength);
        SetRoundWallFamilyDriver(sleeve, "Sleeve Length", extTotalLength);

        // FF_WallRating — the host wall's fire rating on the placed sleeve.
        var detectedRating = DetectWallRating(wall);
        SetTextParam(sleeve, "FF_WallRating", detectedRating);

        // FF_WallMaterial — per-sleeve copy of the host wall's material label.
        SetTextParam(sleeve, "FF_WallMaterial", MaterialDisplayLabel(DetectWallMaterial(wall)));

        // Tag text — display the sleeve size + elevation, NOT the wall thickness.
        var rectH = GetRectHeight(mep, false);
        // Tag sizes use the element's raw width and height plus clearance, not the wall-frame or
        // trade values, and fall back to sleeveDiaFt when a dimension is zero.
        var rectW = GetRectWidth(mep, false);
        var ssHFt  = rectH > 0 ? rectH + 2.0 * (insulationFt + extraClearance + sleeveLiner) : sleeveDiaFt;
        var ssWFt  = rectW > 0 ? rectW + 2.0 * (insulationFt + extraClearance + sleeveLiner) : sleeveDiaFt;
        var hostBottomZ = 0.0;
        try
        {
            Level? hostLevel = null;
            // The sleeve's own level is preferred, then the best level for the MEP elevation;
            // without either, elevations are measured from 0.
            if (sleeve.LevelId is not null && sleeve.LevelId != ElementId.InvalidElementId)
                hostLevel = _doc.GetElement(sleeve.LevelId) as Level;
            hostLevel ??= ResolveBestLevel(mep, center.Z, false);
            if (hostLevel is not null) hostBottomZ = hostLevel.Elevation;
        }
        catch { }
        // Elevations are relative to that level. With center Z 12 ft, level 10 ft and a 14 in high
        // opening, centerline is 2 ft and bottom is 2 − 0.583 ≈ 1.417 ft.
        var cineCenterRelLevel = center.Z - hostBottomZ;
        var cineBottomRelLevel = cineCenterRelLevel - ssHFt * 0.5;

        SetParam(sleeve, "FF_CenterlineElev", cineCenterRelLevel);
        SetParam(sleeve, "FF_BottomElev",     cineBottomRelLevel);

        // ── CLEAN ELEVATION DISPLAY LOGIC ───────────────────
        bool useCenterline = !rectOpening;
        // Round openings show the centerline elevation, rectangular ones the bottom elevation.
        var elevVal = useCenterline ? cineCenterRelLevel : cineBottomRelLevel;
        string elevPrefix = useCenterline ? "CL+ " : "B+ ";
        string elevStr;
        // Formatted with the document's length units.
        try { elevStr = UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Length, elevVal, false); }
        catch
        {
            // Fallback — whole inches.
            var elevInches = (int)Math.Round(elevVal * 12.0);
            // Integer division splits total inches into feet and inches: 2.25 ft gives 27 in,
            // shown as 2'-3".
            var elevFt = elevInches / 12;
            var elevIn = Math.Abs(elevInches % 12);
            elevStr = $"{elevFt}'-{elevIn}\"";
        }

        // TagSizeAdjust (user) is applied last and only changes the displayed number.
        var twa = _settings.TagSizeAdjustInches;
        double adjOdIn = sleeveDiaFt * 12.0, adjWIn = ssWFt * 12.0, adjHIn = ssHFt * 12.0;
        // The adjustment is added to each displayed size and floored at zero: 8.5 in with a 0.5 in
        // adjust shows 9 in.
        var tagDiaIn          = Math.Max(0, adjOdIn + twa);
        var tagWidthIn        = Math.Max(0, adjWIn + twa);
        var tagHeightIn       = Math.Max(0, adjHIn + twa);

        // Mechanical duct sleeves are tagged with fractional sizes.
        bool fracTag = trade == MepTrade.MechDuct;
        // Trailing inch marks are trimmed so each size in the templates below ends with exactly
        // one.
        string TagSz(double inches) => FormatTagSizeIn(inches, fracTag).TrimEnd('"');
        // Two-line tag text: size on the first line, prefix plus elevation on the second.
        var tagText = useCenterline
            ? $"Ø {TagSz(tagDiaIn)}\"\n{elevPrefix}{elevStr}"
            : $"{TagSz(tagWidthIn)}\" x {TagSz(tagHeightIn)}\"\n{elevPrefix}{elevStr}";
        SetTextParam(sleeve, "FF_TagText", tagText);

        // MEP back-ref: Comments = SleeveCommentsTag + the MEP element's UniqueId.
        try
        {
            // Set replaces the whole Comments value with the tag and UniqueId, so axis or proud-up
            // segments are appended after this point.
            var machUid = mep?.UniqueId ?? "";
            if (!string.IsNullOrEmpty(machUid))
            {
                var commentsP = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (commentsP is not null && !commentsP.IsReadOnly && commentsP.StorageType == StorageType.String)
                    commentsP.Set(SleeveCommentsTag + machUid);
            }
        }
        catch { }

        // Stamp the per-sleeve firestop mark.
        StampSleeveFirestopMarkComments(sleeve, wall, mep, useCenterline, mepDiameter, sleeveDiaFt, ssWFt, ssHFt, insulationFt, isFireSmokeDamper, false);

        // DirectShape sleeve: orient to the wall normal and persist the axis.
        if (sleeve is DirectShape ds)
        {
            // Round geometry is built only for centerline openings when the round-sleeve setting
            // is on and the element isn't a damper; otherwise a box.
            bool roundHere = useCenterline && _settings.UseRoundSleeveForRoundDuct && !isFireSmokeDamper;
            // Trade-adjusted sizes from the rect branch take priority over the tag sizes.
            double wFtDs = sleeveW > 0 ? sleeveW : ssWFt;
            double hFtDs = sleeveH > 0 ? sleeveH : ssHFt;
            if (!roundHere && sleeveW <= 0) { SetParam(sleeve, "FF_SleeveWidth", wFtDs); SetParam(sleeve, "FF_SleeveHeight", hFtDs); }
            var normalDs = WallNormalWorld(entry, center);
            SetSleeveDsGeometry(ds, center, normalDs, roundHere, sleeveDiaFt, wFtDs, hFtDs, extTotalLength);
            UpsertAxisSegment(ds, normalDs);
            TypePlacedSleeve(ds, mep, center, normalDs, extTotalLength, wallThickFt, false, null);
            // A DirectShape returns here; the visible-center correction below applies only to
            // family instances.
            return sleeve;
        }

        // Native families: move so the visible solid's center lands on the requested center.
        try
        {
            _doc.Regenerate();
            // The visible solid's bounds are preferred, with the whole element's bounding box as a
            // fallback.
            if (!TryGetVisibleSleeveSolidBounds(sleeve, out var visBox, out _))
                visBox = sleeve.get_BoundingBox(null);
            if (visBox is not null)
            {
                // The move makes the visible body's center, not the family origin, land on the
                // requested center.
                var visCenter = (visBox.Min + visBox.Max) * 0.5;
                var d = center - visCenter;
                if (d.GetLength() > 0.01) { ElementTransformUtils.MoveElement(_doc, sleeve.Id, d); _doc.Regenerate(); }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { }
        return sleeve;
    }

    /// <summary>
    /// Any value other than "family", compared without case, picks DirectShape, and so do missing
    /// settings.
    /// </summary>
    private bool UseDirectShapeSleeves =>
        !string.Equals(_settings?.SleeveStyle, "family", StringComparison.OrdinalIgnoreCase);

    private DirectShape CreateSleeveDirectShape(Element mep)
    {
        try
        {
            // Created in the Generic Model category; failures are logged and give null.
            var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "FentaRel";
            // ApplicationDataId carries the MEP's UniqueId followed by a unique suffix.
            var machUid = ""; try { machUid = mep?.UniqueId ?? ""; } catch { }
            // The value is the MEP UniqueId, a '|' and a 32-hex-digit GUID, or just the GUID when
            // no UniqueId is available, so every sleeve gets a distinct id.
            ds.ApplicationDataId = (string.IsNullOrEmpty(machUid) ? "" : machUid + "|") + Guid.NewGuid().ToString("N");
            return ds;
        }
        catch (Exception ex) { DiagLog("CreateSleeveDirectShape THREW: " + ex.GetType().Name + ": " + ex.Message); return null; }
    }

    /// <summary>
    /// Returns a horizontal unit normal to the wall in host coordinates, evaluated near atPoint for
    /// curved walls; XBasis is returned when nothing can be computed.
    /// </summary>
    private static XYZ WallNormalWorld(WallEntry entry, XYZ atPoint = null)
    {
        try
        {
            if (entry?.Wall?.Location is not LocationCurve lc) return XYZ.BasisX;
            // Linked walls are transformed into host coordinates before the direction is read.
            var wc = (entry.IsLinked ? lc.Curve.CreateTransformed(entry.LinkTransform) : lc.Curve);
            if (wc is Line wl)
            {
                var d = wl.Direction;
                var n = new XYZ(-d.Y, d.X, 0);
                if (n.GetLength() > 1e-9) return n.Normalize();
            }
            else if (wc is not null)
            {
                // The tangent is taken where atPoint projects onto the curve, or at the mid
                // parameter when there is no point or the projection fails.
                double p = atPoint is not null
                    ? (wc.Project(atPoint) is IntersectionResult ir ? ir.Parameter : (wc.GetEndParameter(0) + wc.GetEndParameter(1)) / 2.0)
                    : (wc.GetEndParameter(0) + wc.GetEndParameter(1)) / 2.0;
                var basisX = wc.ComputeDerivatives(p, false)?.BasisX;
                if (basisX is not null && basisX.GetLength() > 1e-9)
                {
                    var n = new XYZ(-basisX.Y, basisX.X, 0);
                    if (n.GetLength() > 1e-9) return n.Normalize();
                }
            }
        }
        catch { }
        return XYZ.BasisX;
    }

    // Persist the sleeve axis in Comments, replacing any earlier axis segment.
    private static void UpsertAxisSegment(Element sleeve, XYZ axis)
    {
        try
        {
            if (sleeve is null || axis is null || axis.GetLength() < 1e-9) return;
            var p = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) return;
            var existing = p.AsString() ?? "";
            // Text from the tag up to the next '|' is removed, keeping that '|' so later segments
            // stay intact. Without a following '|', everything from the tag on is dropped, and the
            // new axis is appended at the end.
            var stripAt = existing.IndexOf(AxisTag, StringComparison.OrdinalIgnoreCase);
            if (stripAt >= 0)
            {
                var close = existing.IndexOf('|', stripAt + 1);
                existing = close >= 0 ? existing.Remove(stripAt, close - stripAt) : existing.Substring(0, stripAt);
            }
            var n = axis.Normalize();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Four decimals with invariant culture keep ',' free as the component separator in
            // every locale.
            p.Set(existing + AxisTag + n.X.ToString("0.####", inv) + "," + n.Y.ToString("0.####", inv) + "," + n.Z.ToString("0.####", inv));
        }
        catch { }
    }

    /// <summary>
    /// Reads the text after the first AxisTag up to the next '|'. It expects three comma-separated
    /// invariant numbers and returns a unit vector, or null on any mismatch or zero length.
    /// </summary>
    internal static XYZ TryParseAxisSegment(string comments)
    {
        try
        {
            if (string.IsNullOrEmpty(comments)) return null;
            var at = comments.IndexOf(AxisTag, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            var tail = comments.Substring(at + AxisTag.Length);
            var end = tail.IndexOf('|');
            if (end >= 0) tail = tail.Substring(0, end);
            var parts = tail.Split(',');
            if (parts.Length != 3) return null;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out var x)
                || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out var y)
                || !double.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out var z)) return null;
            var axis = new XYZ(x, y, z);
            return axis.GetLength() > 1e-6 ? axis.Normalize() : null;
        }
        catch { return null; }
    }

    internal static double TryParseProudUpFt(string comments)
    {
        try
        {
            // −1 signals missing, unparsable or negative values; 0 is returned as 0.
            if (string.IsNullOrEmpty(comments)) return -1;
            var at = comments.IndexOf(ProudUpTag, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return -1;
            var tail = comments.Substring(at + ProudUpTag.Length);
            var end = tail.IndexOf('|');
            if (end >= 0) tail = tail.Substring(0, end);
            return double.TryParse(tail, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var v)
				? (v >= 0 ? v : -1)
				: -1;
        }
        catch { return -1; }
    }

    private double ClampedSlabProudUpFt()
    {
        // Values outside 0–48 in, or missing settings, become 8 in: a setting of 60 gives 8 / 12 ≈
        // 0.667 ft.
        var inches = _settings is not null && _settings.SlabProudUpInches >= 0 && _settings.SlabProudUpInches <= 48 ? _settings.SlabProudUpInches : 8.0;
        return inches / 12.0;
    }

    private static void StampProudUp(Element sleeve, double proudUpFt)
    {
        // Zero or negative amounts are not stamped.
        if (sleeve is null || proudUpFt <= 0) return;
        try
        {
            var p = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) return;
            var cur = p.AsString() ?? "";
            // Only the first stamp is kept; a later call never updates an existing value.
            if (cur.IndexOf(ProudUpTag, StringComparison.OrdinalIgnoreCase) >= 0) return;
            p.Set(cur + ProudUpTag + proudUpFt.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
    }

    private double SlabDedupeZToleranceFt()
    {
        // At least 4 ft: the default 0.667 ft proud-up gives 2.667 and is raised to 4, while a 48
        // in setting gives 4 + 2 = 6.
        return Math.Max(4.0, ClampedSlabProudUpFt() + 2.0);
    }

    /// <summary>
    /// Set a sleeve DirectShape's solid to a cylinder (round) or box (rect)
    /// along the given axis, and name it by its size.
    /// </summary>
    private static bool SetSleeveDsGeometry(DirectShape ds, XYZ center, XYZ axis, bool round,
        double odFt, double wFt, double hFt, double lenFt)
    {
        if (ds is null) return false;
        try
        {
            // When BuildSleeveSolid gives null, the shape is left untouched and false is returned.
            var solid = BuildSleeveSolid(center, axis, round, odFt, wFt, hFt, lenFt);
            if (solid is null) return false;
            ds.SetShape(new List<GeometryObject> { solid });
            try
            {
                // Sizes are named in inches: od 0.75 ft gives Ø9", and 14 × 10 in gives 14" x 10".
                // A naming failure doesn't change the result.
                var sizeKey = round ? $"Ø{odFt * 12.0:0.##}\"" : $"{wFt * 12.0:0.##}\" x {hFt * 12.0:0.##}\"";
                ds.SetName("FentaRel Sleeve " + sizeKey);
            }
            catch { }
            return true;
        }
        catch { return false; }
    }
}
