using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services;

/// <summary>
/// Builds mechanical equipment modules by placing pipes with selected components.
/// Auto-detects available elements and prioritizes real families/fab parts.
/// Pipe segments fill gaps around components. Placed pipes are connected.
/// Fallback chain: FabricationPart → FamilySymbol → RFA geometry → DirectShape (BREP).
/// </summary>
public class EquipmentBuildService
{
    private readonly Document _doc;
    private readonly View _view;
    /// <summary>
    /// PipeGap is in feet, the Revit internal unit; every length in this class is in feet.
    /// </summary>
    private const double PipeGap = 0.25; // 1/4" = gap between pipe ends and component

    /// <summary>Cached user folder families (scanned once per build session).</summary>
    private List<CachedFamily>? _userFolderCache;

    /// <summary>Cached loaded Fabrication Parts in the model.</summary>
    private List<FabricationPart>? _fabPartsCache;

    public EquipmentBuildService(Document doc, View view)
    {
        _doc = doc;
        _view = view;
    }

    /// <summary>
    /// Build the full equipment module: pipes + all components placed.
    /// Empty slots are skipped.
    /// </summary>
    public BuildResult Build(EquipmentBuildConfig config, XYZ basePoint)
    {
        var result = new BuildResult();

        var level = GetActiveLevel();
        if (level == null)
        {
            result.AddWarning("No active level found. Cannot create pipes.");
            return result;
        }

        var pipeType = GetPipeType();
        if (pipeType == null)
        {
            result.AddWarning("No pipe type found in the project. Load a pipe type first.");
            return result;
        }

        var sysType = GetSystemType(config.SystemType);
        if (sysType == null)
        {
            result.AddWarning($"No piping system type found for '{config.SystemType}'.");
            return result;
        }

        double nominalSize = ParsePipeSize(config.PipeSize);

        // Auto-load families from library folder + project cache
        try
        {
            var lib = new FamilyLibraryService(_doc);
            var neededTypes = config.SelectedParts.Where(p => p.IsSelected && p.Component.Type != ComponentType.Pipe)
                .Select(p => p.Component.Type);

            // Load matching families from any user-selected folder
            var (loaded, _, _, _) = lib.LoadFamiliesForBuild(neededTypes);
            if (loaded > 0)
                result.AddWarning($"Auto-loaded {loaded} family(ies) from library folder.");

            // Also load from project cache
            int cachedLoaded = lib.AutoLoadForComponents(neededTypes);
            if (cachedLoaded > 0)
                result.AddWarning($"Auto-loaded {cachedLoaded} cached family(ies).");
        }
        catch { }

        // Cache fab parts if using that source
        if (config.Source == PartSource.FabricationParts)
            CacheFabricationParts();

        // Filter parts by leg
        var supplyParts = config.SelectedParts
            .Where(s => s.IsSelected && (s.Component.Leg == PipeLeg.Supply || s.Component.Leg == PipeLeg.Both))
            .OrderBy(s => s.Component.Order).ToList();

        var returnParts = config.SelectedParts
            .Where(s => s.IsSelected && (s.Component.Leg == PipeLeg.Return || s.Component.Leg == PipeLeg.Both))
            .OrderBy(s => s.Component.Order).ToList();

        // Direction for each leg
        XYZ supplyDir, returnDir;
        // Vertical headers run supply up and return down; otherwise both legs run along X from the
        // same base point, in opposite directions.
        if (config.Orientation == HeaderOrientation.Vertical)
        {
            supplyDir = XYZ.BasisZ;      // up
            returnDir = -XYZ.BasisZ;     // down
        }
        else
        {
            supplyDir = -XYZ.BasisX;     // away from wall
            returnDir = XYZ.BasisX;      // toward equipment
        }

        // Build each leg
        BuildPipeLeg(config, basePoint, supplyDir, supplyParts, "Supply",
            pipeType, sysType, level, nominalSize, result);

        BuildPipeLeg(config, basePoint, returnDir, returnParts, "Return",
            pipeType, sysType, level, nominalSize, result);

        return result;
    }

    /// <summary>
    /// Build one leg: place pipes to fill gaps between components, then place components.
    /// </summary>
    private void BuildPipeLeg(
        EquipmentBuildConfig config,
        XYZ origin,
        XYZ direction,
        List<ComponentSelection> parts,
        string legName,
        PipeType pipeType,
        PipingSystemType sysType,
        Level level,
        double nominalSize,
        BuildResult result)
    {
        // A leg with no selected parts places nothing, not even the lead pipe.
        if (parts.Count == 0) return;

        // Exclude Pipe type from component placement (pipes are auto-generated)
        var components = parts.Where(p => p.Component.Type != ComponentType.Pipe).ToList();
        bool hasPipeInList = parts.Any(p => p.Component.Type == ComponentType.Pipe);

        // Calculate positions along the direction
        // Each component gets a center position
        // Pipes fill the gaps between them

        // Pass 1: compute component positions
        double currentPos = 0;
        // Lead and end gaps grow with pipe size: 2 × diameter plus PipeGap, so a 1/2" pipe (0.0417
        // ft) gets 0.333 ft of straight run before the first component.
        double leadGap = PipeGap + (nominalSize * 2); // initial pipe for headers

        // Track where each component is
        var componentPositions = new List<(double pos, double halfLen, ComponentSelection comp)>();

        // Start with lead pipe segment
        currentPos += leadGap;

        for (int i = 0; i < components.Count; i++)
        {
            var comp = components[i];
            double halfLen = EstimateHalfLength(comp.Component.Type, nominalSize);

            // Pipe segment before component
            currentPos += PipeGap + halfLen;
            // Positions are distances from origin along the leg direction, not world coordinates;
            // each stored value is the component centre.
            componentPositions.Add((currentPos, halfLen, comp));
            // The cursor leaves PipeGap on both sides of every component, so consecutive component
            // bodies never overlap in the layout.
            currentPos += halfLen + PipeGap;
        }

        // End segment after last component
        double endGap = PipeGap + (nominalSize * 2);
        // Worked example for a 2" pipe (d ≈ 0.1667 ft) with one butterfly valve: lead gap 0.25 +
        // 0.333 = 0.583, halfLen = max(0.367, 0.38) = 0.38, valve centre 0.583 + 0.25 + 0.38 =
        // 1.213, cursor after it 1.843, total 1.843 + 0.583 = 2.427 ft.
        double totalLength = currentPos + endGap;

        // Place components and collect their ElementIds + ordered positions for connection
        var placedOrdered = new List<(Element elem, double pos)>();

        foreach (var item in componentPositions)
        {
            // Every component on a leg lies on the straight line from origin along direction.
            XYZ position = origin + direction * item.pos;
            Element? placed = null;

            // 1. Try Fabrication Part (if source is FabricationParts)
            if (config.Source == PartSource.FabricationParts)
            {
                placed = PlaceFabricationPart(item.comp.Component, position, direction, nominalSize, result);
            }

            // 2. Try loaded Revit family (FamilySymbol from project/system)
            if (placed == null)
                placed = PlaceRevitFamily(item.comp.Component, position, direction, level, result);

            // 3. Try .rfa geometry from the user folder as a DirectShape
            if (placed == null)
                placed = PlaceRfaDirectShape(item.comp.Component, position, direction, nominalSize, result);

            // 4. Fallback: parametric BREP DirectShape
            if (placed == null)
                placed = PlaceDirectShape(item.comp.Component, position, direction, nominalSize, result);

            if (placed != null)
            {
                // Workset is assigned before the element is recorded so every placed item,
                // whatever its source, ends up on the same workset.
                AssignWorkset(placed, config.WorksetId);
                result.PlacedCount++;
                result.PlacedItems.Add($"{item.comp.Component.Name} ({item.comp.Size})");
                placedOrdered.Add((placed, item.pos));
            }
        }

        // Pass 2: draw pipe segments that avoid overlapping components
        if (hasPipeInList)
        {
            var pipeSegments = new List<(double startPos, double endPos)>();
            // Segments start at the leg origin (0), so the first pipe covers the lead gap up to
            // the first component.
            double lastEnd = 0;

            // Build gap list: sorted component extents, excluding (-0.125ft, +0.125ft) gap
            foreach (var comp in componentPositions)
            {
                // Component extent with minimum visible gap around it
                double compEndWithGap = comp.pos - comp.halfLen - 0.125; // 0.125 ft min gap each side
                // A gap shorter than 1/8" (0.0104 ft) gets no pipe, so no zero or near-zero length
                // pipe is ever passed to Pipe.Create.
                if (compEndWithGap - lastEnd > 0.01041667) // 1/8 inch threshold
                {
                    pipeSegments.Add((lastEnd, compEndWithGap));
                }
                // Move past this component
                lastEnd = comp.pos + comp.halfLen + 0.125;
            }

            // Final segment from last component to total length
            if (totalLength - lastEnd > 0.01041667)
            {
                pipeSegments.Add((lastEnd, totalLength));
            }

            int pipeIndex = 0;
            foreach (var seg in pipeSegments)
            {
                pipeIndex++;
                XYZ startPt = origin + direction * seg.startPos;
                XYZ endPt = origin + direction * seg.endPos;

                try
                {
                    var pipe = Pipe.Create(_doc, sysType.Id, pipeType.Id, level.Id, startPt, endPt);
                    if (pipe != null)
                    {
                        var diamParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                        // The diameter is only written when the parameter is writable; otherwise
                        // the pipe keeps the pipe type's default size.
                        if (diamParam != null && !diamParam.IsReadOnly)
                            diamParam.Set(nominalSize);

                        AssignWorkset(pipe, config.WorksetId);
                        result.PlacedCount++;
                        result.PlacedItems.Add($"{legName} Pipe Seg {pipeIndex} ({config.PipeSize})");

                        // Estimate pipe midpoint position for sorted connection
                        double pipeMidPos = (seg.startPos + seg.endPos) / 2;
                        // Pipes are keyed by their midpoint so that, once sorted, each pipe lands
                        // between the two components it spans.
                        placedOrdered.Add((pipe, pipeMidPos));
                    }
                }
                catch (Exception ex)
                {
                    result.AddWarning($"{legName} Pipe Seg {pipeIndex}: {ex.Message}");
                }
            }
        }

        // Connect adjacent elements sorted by position along direction
        placedOrdered.Sort((a, b) => a.pos.CompareTo(b.pos));
        int connected = ConnectAdjacentElements(placedOrdered.Select(p => p.elem).ToList());
        if (connected > 0)
            result.ConnectedCount += connected;
    }

    /// <summary>Try to place a Revit FamilySymbol.</summary>
    private Element? PlaceRevitFamily(
        EquipmentComponent comp, XYZ position, XYZ direction,
        Level level, BuildResult result)
    {
        FamilySymbol? symbol = FindFamilySymbol(comp);
        if (symbol == null)
        {
            result.MissingFamilies.Add(comp.Name);
            result.AddWarning($"{comp.Name}: family not loaded — skipped.");
            return null;
        }

        try
        {
            if (!symbol.IsActive) symbol.Activate();

            var instance = _doc.Create.NewFamilyInstance(
                position, symbol, level, StructuralType.NonStructural);

            if (instance != null)
            {
                TryOrientToPipeDirection(instance, direction);
                return instance;
            }
        }
        catch (Exception ex)
        {
            result.AddWarning($"{comp.Name}: {ex.Message}");
        }

        return null;
    }

    /// <summary>Cache loaded fabrication parts from the model.</summary>
    private void CacheFabricationParts()
    {
        if (_fabPartsCache != null) return;
        _fabPartsCache = ElementHelper.GetAllFabricationParts(_doc).ToList();
    }

    /// <summary>
    /// Try to place using an actual loaded Fabrication Part from the model,
    /// moved to the target position. Matches by component type + nominal size.
    /// </summary>
    private Element? PlaceFabricationPart(
        EquipmentComponent comp, XYZ targetPosition, XYZ direction,
        double nominalSizeFt, BuildResult result)
    {
        if (_fabPartsCache == null || _fabPartsCache.Count == 0)
            return null;

        var match = FindSourceFabPart(comp.Type, nominalSizeFt);
        if (match == null) return null;

        try
        {
            // Copying by zero offset duplicates the source part in place; the copy is then moved
            // so the source part stays where it was.
            var copiedIds = ElementTransformUtils.CopyElement(_doc, match.Id, XYZ.Zero);
            if (copiedIds == null || copiedIds.Count == 0) return null;

            var newId = copiedIds.First();
            var newElement = _doc.GetElement(newId);
            if (newElement == null) return null;

            // Move to target position
            // Use LocationPoint or curve midpoint as the component's reference
            XYZ? copyPos = GetElementPosition(newElement);
            // If the copy has no readable location the source part's position is used, since the
            // copy sits at the same place before the move.
            if (copyPos == null)
                copyPos = GetElementPosition(match);

            // With no position at all the copy is left overlapping the source part, yet still
            // counted as a used fab part.
            if (copyPos != null)
            {
                XYZ shift = targetPosition - copyPos;
                ElementTransformUtils.MoveElement(_doc, newId, shift);
            }

            var copiedInst = newElement as FamilyInstance;
            if (copiedInst != null)
            {
                TryOrientToPipeDirection(copiedInst, direction);
            }

            result.FabPartsUsed++;
            return newElement;
        }
        catch (Exception ex)
        {
            result.AddWarning($"{comp.Name} (fab): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Find a fabrication part in the model that closely matches the target.
    /// Strategy: score by component type keywords, then prefer a part whose
    /// connector size matches the nominal size.
    /// </summary>
    private FabricationPart? FindSourceFabPart(ComponentType type, double nominalSizeFt)
    {
        string? key = GetKeywordForType(type);
        // Component types with no keyword, such as Pipe, never match a fab part.
        if (string.IsNullOrEmpty(key)) return null;

        // Keywords for smart matching — includes common vendor/product names
        var searchKeywords = GetSearchKeywords(type);

        // Score each part by component keywords
        var scored = new List<(FabricationPart part, int score)>();

        foreach (var fp in _fabPartsCache!)
        {
            string name = fp.Name ?? "";
            string typeName = "";

            try
            {
                var type_elem = _doc.GetElement(fp.GetTypeId());
                typeName = type_elem?.Name ?? "";
            }
            catch { }

            string combined = (name + " " + typeName).ToLowerInvariant();

            // Score by keyword matches
            int score = 0;
            foreach (string kw in searchKeywords)
            {
                // Each matched keyword adds 10, so overlapping keywords like "gate" and "gate
                // valve" both count and raise the score of more specific names.
                if (combined.Contains(kw.ToLowerInvariant()))
                    score += 10;
            }

            if (score > 0)
                scored.Add((fp, score));
        }

        if (scored.Count == 0)
            return null;

        // Among scored parts, prefer one whose connector size matches nominalSize.
        var sizeMatch = scored.OrderByDescending(s => s.score)
            .FirstOrDefault(s => HasMatchingConnectorSize(s.part, nominalSizeFt));

        // FirstOrDefault on a tuple list returns a default tuple when nothing matches, so a null
        // part signals that no size match was found.
        if (sizeMatch.part != null)
            return sizeMatch.part;

        // Fallback: just highest score
        return scored.OrderByDescending(s => s.score).First().part;
    }

    /// <summary>Return a list of search keywords for a component type.</summary>
    private static List<string> GetSearchKeywords(ComponentType type)
    {
        return type switch
        {
            ComponentType.ButterflyValve => new List<string> { "butterfly", "bfv", "btfly", "btfl", "vlv btfl", "masterseal" },
            ComponentType.GateValve => new List<string> { "gate valve", "gate", "vlv gate", "knife gate", "knife valve", "os&y" },
            ComponentType.BallValve => new List<string> { "ball valve", "ball", "vlv ball", "vic ball" },
            ComponentType.CheckValve => new List<string> { "check valve", "check", "non-return", "vic check", "swing check", "venturi check", "dual disc" },
            ComponentType.ControlValve => new List<string> { "control valve", "control", "modulating", "ml122", "ccv", "picv", "vlv cont" },
            ComponentType.Strainer => new List<string> { "strainer", "y-strainer", "basket", "vic strainer", "ystrainer" },
            ComponentType.FlexConnector => new List<string> { "flex", "flexible", "braided", "spherical", "expansion joint", "expansion_joint", "doublesphere", "metraflex", "dynamic movement", "flex coupling" },
            ComponentType.Flange => new List<string> { "flange adapter", "vic flange", "flanged adapter" },
            ComponentType.Union => new List<string> { "union port", "union ball", "union" },
            ComponentType.TemperatureSensor => new List<string> { "temperature", "temp", "thermowell", "thermometer", "vic o well", "therm zero" },
            ComponentType.PressureGauge => new List<string> { "pressure gauge", "gauge", "manometer" },
            ComponentType.FlowSwitch => new List<string> { "flow switch", "flow" },
            ComponentType.SuctionDiffuser => new List<string> { "suction diffuser", "suction", "diffuser", "rsp", "taco suction" },
            ComponentType.FlowMeter => new List<string> { "flow meter", "flowmeter", "orifice meter", "orifice", "meter" },
            ComponentType.BalancingValve => new List<string> { "balancing", "circuit setter", "circuit", "ta balancing", "auto balancing" },
            ComponentType.AirSeparator => new List<string> { "air separator", "air sep", "separator", "tangential", "act series", "taco air" },
            ComponentType.TripleDutyValve => new List<string> { "triple duty", "triple", "3-way", "multi-purpose", "multi purpose", "plus two" },
            ComponentType.PressureReducingValve => new List<string> { "pressure reducing", "prv", "reducing", "pressure relief" },
            ComponentType.ExpansionTank => new List<string> { "expansion tank", "expansion", "tank", "cbx", "taco tank", "taco expansion", "cx series", "ps series", "cw expansion" },
            _ => new List<string> { type.ToString().ToLowerInvariant() },
        };
    }

    /// <summary>Check if any connector on a fabrication part matches the target nominal size.</summary>
    private static bool HasMatchingConnectorSize(FabricationPart fp, double nominalSizeFt)
    {
        try
        {
            var manager = fp.ConnectorManager;
            if (manager == null) return false;

            foreach (Connector conn in manager.Connectors)
            {
                // Connector radius × 2 = diameter in feet
                if (Math.Abs(conn.Radius * 2 - nominalSizeFt) < 0.01)
                    return true;
            }
        }
        catch { }
        return false;
    }

    // ═══════════════════════════════════════════════════════════════
    // ELEMENT HELPERS
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Get the position of any element (LocationPoint or curve midpoint).</summary>
    private static XYZ? GetElementPosition(Element elem)
    {
        if (elem.Location is LocationPoint lp)
            return lp.Point;

        if (elem.Location is LocationCurve lc)
            return lc.Curve.Evaluate(0.5, true);

        return null;
    }

    /// <summary>Get the ConnectorManager from any element type.</summary>
    private static ConnectorManager? GetConnectorManager(Element e)
    {
        if (e is FabricationPart fp) return fp.ConnectorManager;
        if (e is FamilyInstance fi && fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
        if (e is MEPCurve pipe) return pipe.ConnectorManager;
        return null;
    }

    /// <summary>
    /// Connect adjacent elements: for each consecutive pair in the ordered list,
    /// connect nearest unconnected connectors.
    /// Works with FabricationParts, Revit family instances, and MEP curves.
    /// </summary>
    private int ConnectAdjacentElements(List<Element> orderedElements)
    {
        int connected = 0;

        for (int i = 0; i < orderedElements.Count - 1; i++)
        {
            try
            {
                var cmA = GetConnectorManager(orderedElements[i]);
                var cmB = GetConnectorManager(orderedElements[i + 1]);
                if (cmA == null || cmB == null) continue;

                Connector? bestA = null;
                Connector? bestB = null;
                double bestDist = double.MaxValue;

                foreach (Connector cA in cmA.Connectors)
                {
                    // Already-connected connectors are skipped, so an element's far end stays free
                    // for the next pair in the sequence.
                    if (cA.IsConnected) continue;

                    foreach (Connector cB in cmB.Connectors)
                    {
                        if (cB.IsConnected) continue;

                        double dist = cA.Origin.DistanceTo(cB.Origin);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestA = cA;
                            bestB = cB;
                        }
                    }
                }

                // Connectors more than 2 ft apart are left unconnected, so a failed placement in
                // the middle of a leg does not join elements across the hole.
                if (bestA != null && bestB != null && bestDist < 2.0)
                {
                    bestA.ConnectTo(bestB);
                    connected++;
                }
            }
            catch { }
        }

        return connected;
    }

    /// <summary>Assign element to a workset (skip if Default/0).</summary>
    private static void AssignWorkset(Element elem, int worksetId)
    {
        // Zero or negative workset ids mean "leave as default" and are not written.
        if (worksetId <= 0) return;
        try
        {
            var wsParam = elem.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (wsParam != null && !wsParam.IsReadOnly)
                wsParam.Set(worksetId);
        }
        catch { }
    }

    /// <summary>
    /// Place a component as a DirectShape built from cached user folder .rfa geometry.
    /// </summary>
    private Element? PlaceRfaDirectShape(
        EquipmentComponent comp, XYZ position, XYZ direction,
        double nominalSizeFt, BuildResult result)
    {
        try
        {
            // Load user folder cache (once)
            if (_userFolderCache == null)
                _userFolderCache = FamilyLibraryService.ScanFolderForFamilies();

            // Find first .rfa matching this component type
            var cached = _userFolderCache.FirstOrDefault(f => f.Type == comp.Type);
            if (cached == null) return null;

            // Build a shape from the .rfa geometry
            var shape = DirectShapeBuilder.CreateFromRfa(
                _doc, cached.FilePath, comp.Type, position, direction, nominalSizeFt);

            if (shape != null)
            {
                DirectShapeBuilder.ApplyColor(_doc, _view, shape.Id, comp.Type);
                result.DirectShapesUsed++;
                result.AddWarning($"{comp.Name}: used RFA geometry from {cached.FileName}");
                return shape;
            }
        }
        catch { }

        return null;
    }

    private Element? PlaceDirectShape(
        EquipmentComponent comp, XYZ position, XYZ direction,
        double nominalSizeFt, BuildResult result)
    {
        try
        {
            var shape = DirectShapeBuilder.Create(_doc, comp.Type, position, direction, nominalSizeFt);
            if (shape != null)
            {
                DirectShapeBuilder.ApplyColor(_doc, _view, shape.Id, comp.Type);
                result.DirectShapesUsed++;
                return shape;
            }
        }
        catch (Exception ex)
        {
            result.AddWarning($"{comp.Name} (shape): {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Half-lengths are in feet and scale with diameter but never fall below a per-type floor, so
    /// small pipes still get visible components; e.g. a 4" gate valve gives 0.333 × 2.2 = 0.733 ft.
    /// </summary>
    private static double EstimateHalfLength(ComponentType type, double nomDiamFt)
    {
        double d = nomDiamFt;
        return type switch
        {
            // Valves: ~2.2× diameter long
            ComponentType.ButterflyValve => Math.Max(d * 2.2, 0.38),
            ComponentType.GateValve => Math.Max(d * 2.2, 0.38),
            ComponentType.BallValve => Math.Max(d * 2.2, 0.38),
            ComponentType.ControlValve => Math.Max(d * 2.2, 0.38),
            ComponentType.BalancingValve => Math.Max(d * 2.2, 0.38),
            ComponentType.PressureReducingValve => Math.Max(d * 2.2, 0.38),
            ComponentType.CheckValve => Math.Max(d * 2.0, 0.3),

            // Triple Duty: taller/wider body
            ComponentType.TripleDutyValve => Math.Max(d * 3.0, 0.52),

            // Strainer/Suction: ~3× diameter (basket extends beyond pipe)
            ComponentType.Strainer => Math.Max(d * 3, 0.5),
            ComponentType.SuctionDiffuser => Math.Max(d * 3, 0.5),

            // Flex: long rubber body
            ComponentType.FlexConnector => Math.Max(d * 2.2, 0.75),

            // Flange/Union: compact
            ComponentType.Flange => Math.Max(d * 0.8, 0.12),
            ComponentType.Union => Math.Max(d * 0.9, 0.15),

            // Instruments: small inline
            ComponentType.TemperatureSensor => Math.Max(d * 0.6, 0.15),
            ComponentType.PressureGauge => Math.Max(d * 0.6, 0.15),
            ComponentType.FlowSwitch => Math.Max(d * 0.6, 0.15),

            // Flow Meter: taller venturi
            ComponentType.FlowMeter => Math.Max(d * 3.5, 0.75),

            // Air Separator: standalone compact
            ComponentType.AirSeparator => Math.Max(d * 3.5, 0.63),

            // Expansion Tank: standalone cylinder
            // Scaled for visual width — connection is pipe-to-pipe, not nozzle-to-tank
            ComponentType.ExpansionTank => Math.Max(d * 4, 0.75),

            _ => Math.Max(d * 1.5, 0.38),
        };
    }

    private void TryOrientToPipeDirection(FamilyInstance inst, XYZ direction)
    {
        try
        {
            XYZ currentFacing = inst.FacingOrientation;
            if (currentFacing == null || currentFacing.IsZeroLength()) return;

            XYZ target = direction.Normalize();
            XYZ current = currentFacing.Normalize();
            double dot = current.DotProduct(target);
            // Only exact alignment is skipped; exact opposite (dot = -1) falls through and gives a
            // zero cross product, handled below.
            if (Math.Abs(dot - 1.0) < 0.000001) return; // already aligned

            // The dot product is clamped to [-1, 1] because rounding can push it just outside,
            // which would make Acos return NaN.
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, dot)));
            XYZ cross = current.CrossProduct(target);
            // Opposite vectors have no unique rotation axis, so the Z axis is used, giving a 180°
            // turn about vertical.
            XYZ axis = cross.IsZeroLength() ? XYZ.BasisZ : cross.Normalize();

            XYZ? point = (inst.Location as LocationPoint)?.Point
                         ?? (inst.Location as LocationCurve)?.Curve.Evaluate(0.5, true);
            if (point == null) return;

            Autodesk.Revit.DB.Line axisLine = Autodesk.Revit.DB.Line.CreateBound(point, point + axis);
            // The angle from Acos is always non-negative; the sign comes from the cross-product
            // axis direction.
            ElementTransformUtils.RotateElement(_doc, inst.Id, axisLine, angle);
        }
        catch { }
    }

    // ─── Family lookup ───

    private FamilySymbol? FindFamilySymbol(EquipmentComponent comp)
    {
        var symbols = new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .ToList();

        // 1. Exact match by family name + type name
        if (!string.IsNullOrEmpty(comp.FamilyName) && !string.IsNullOrEmpty(comp.TypeName))
        {
            // Names are compared case-insensitively, and the exact family + type match beats every
            // looser match below.
            var exact = symbols.FirstOrDefault(s =>
                s.Family.Name.Equals(comp.FamilyName, StringComparison.OrdinalIgnoreCase) &&
                s.Name.Equals(comp.TypeName, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
        }

        // 2. Match just family name
        if (!string.IsNullOrEmpty(comp.FamilyName))
        {
            var byFamily = symbols.FirstOrDefault(s =>
                s.Family.Name.IndexOf(comp.FamilyName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (byFamily != null) return byFamily;
        }

        // 3. Smart keyword match — normalize type/family names and search component keywords
        foreach (var kw in GetSearchKeywords(comp.Type))
        {
            string kwLower = kw.ToLowerInvariant();
            var match = symbols.FirstOrDefault(s =>
            {
                // Underscores and hyphens become spaces so names like "Gate_Valve" match the
                // keyword "gate valve"; keywords that themselves contain '-' or '_' cannot match
                // after this.
                var fam = s.Family.Name.ToLowerInvariant().Replace('_',' ').Replace('-',' ');
                var typ = s.Name.ToLowerInvariant().Replace('_',' ').Replace('-',' ');
                return fam.Contains(kwLower) || typ.Contains(kwLower);
            });
            if (match != null) return match;
        }

        return null;
    }

    // ─── Static helpers ───

    private static string? GetKeywordForType(ComponentType type)
    {
        return type switch
        {
            ComponentType.ButterflyValve => "Butterfly",
            ComponentType.GateValve => "Gate Valve",
            ComponentType.BallValve => "Ball Valve",
            ComponentType.CheckValve => "Check Valve",
            ComponentType.ControlValve => "Control Valve",
            ComponentType.Strainer => "Strainer",
            ComponentType.FlexConnector => "Flex",
            ComponentType.Flange => "Flange",
            ComponentType.Union => "Union",
            ComponentType.TemperatureSensor => "Temperature",
            ComponentType.PressureGauge => "Pressure",
            ComponentType.FlowSwitch => "Flow",
            ComponentType.SuctionDiffuser => "Suction Diffuser",
            ComponentType.FlowMeter => "Flow Meter",
            ComponentType.BalancingValve => "Balancing",
            ComponentType.AirSeparator => "Air Separator",
            ComponentType.TripleDutyValve => "Triple Duty",
            ComponentType.PressureReducingValve => "Pressure Reducing",
            ComponentType.ExpansionTank => "Expansion Tank",
            _ => null
        };
    }

    private Level? GetActiveLevel()
    {
        // The view's own level is preferred; otherwise the lowest level by elevation is used.
        if (_view?.GenLevel != null) return _view.GenLevel;
        return new FilteredElementCollector(_doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .FirstOrDefault();
    }

    private PipeType? GetPipeType()
    {
        return new FilteredElementCollector(_doc)
            .OfClass(typeof(PipeType))
            .Cast<PipeType>()
            .FirstOrDefault();
    }

    private PipingSystemType? GetSystemType(string? name)
    {
        var all = new FilteredElementCollector(_doc)
            .OfClass(typeof(PipingSystemType))
            .Cast<PipingSystemType>()
            .ToList();

        // Try exact-ish match
        var match = all.FirstOrDefault(s =>
            s.Name.IndexOf(name!, StringComparison.OrdinalIgnoreCase) >= 0);
        if (match != null) return match;

        // Fallback: partial keyword
        string? keyword = null;
        // Keyword checks are case-sensitive and ordered, so a name containing both "Supply" and
        // "Chilled" resolves by "Supply".
        if (name!.Contains("Supply")) keyword = "Supply";
        else if (name.Contains("Return")) keyword = "Return";
        else if (name.Contains("Domestic")) keyword = "Domestic";
        else if (name.Contains("Chilled")) keyword = "Chilled";
        else if (name.Contains("Condenser")) keyword = "Condenser";
        else if (name.Contains("Hot")) keyword = "Hot";

        if (keyword != null)
        {
            match = all.FirstOrDefault(s =>
                s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }

        // Last resort: return any available
        return all.FirstOrDefault();
    }

    /// <summary>
    /// Returns feet from an inch string: "2" → 0.1667, "1-1/2" → 1.5 / 12 = 0.125, "3/4" → 0.0625;
    /// empty or unparsable input gives 0.5 ft (6").
    /// </summary>
    internal static double ParsePipeSize(string? sizeStr)
    {
        if (string.IsNullOrWhiteSpace(sizeStr))
            return 0.5;

        // Straight, double-prime and curly inch marks are all stripped before parsing.
        string cleaned = sizeStr.Replace("\"", "").Replace("″", "").Replace("”", "").Trim();
        try
        {
            if (cleaned.Contains("-"))
            {
                var parts = cleaned.Split('-');
                double whole = double.Parse(parts[0]);
                // A hyphen without a following fraction, as in "2-", parses as the whole number
                // only.
                if (parts.Length > 1 && parts[1].Contains("/"))
                {
                    var fp = parts[1].Split('/');
                    whole += double.Parse(fp[0]) / double.Parse(fp[1]);
                }
                return whole / 12.0;
            }
            if (cleaned.Contains("/"))
            {
                var parts = cleaned.Split('/');
                return double.Parse(parts[0]) / double.Parse(parts[1]) / 12.0;
            }
            return double.Parse(cleaned) / 12.0;
        }
        catch
        {
            return 0.5;
        }
    }
}
