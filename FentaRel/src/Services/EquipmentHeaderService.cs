/*
 * Places and maintains pipe headers for mechanical equipment in a Revit document, in two separate
 * ways. The DirectShape path builds one shape per equipment instance and stores its element id,
 * version and enabled flag in parameters on the equipment, so later calls can replace, delete or
 * reposition it. The fabrication path walks an ordered list of chain steps. Each fabrication part
 * or family instance is placed so its inlet lands on the previous outlet, coupled to it, and its
 * outlet carried forward. Chains start from equipment ports, an open end of an existing element,
 * or a bare world point, and all share BuildChain, PlaceStep and one FabHeaderResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Placeholder headers attached above / alongside equipment using
    /// Revit DirectShape, plus fabrication-part chains built off equipment
    /// connectors, existing elements or free points.
    ///
    /// Storage:
    ///   - DirectShape itself carries ApplicationId = "FentaRel".
    ///   - The host equipment carries the FentaRel_Header_* parameters so
    ///     "Refresh All" can find every header and reposition it.
    /// </summary>
    public class EquipmentHeaderService
    {
        // Audit logs go under the per-user data folder.
        private static readonly string AuditDir = System.IO.Path.Combine(App.UserDataDir, "AuditLogs");

        /// <summary>
        /// _doc is the document for every lookup, creation, move and delete. _view is used only for
        /// header colouring and for the view-specific bounding box in ApplyAutoScale.
        /// </summary>
        private readonly Document _doc;
        private readonly View _view;

        /// <summary>
        /// Neither argument is checked here. A null document fails only when a method first uses
        /// it.
        /// </summary>
        public EquipmentHeaderService(Document doc, View view)
        {
            _doc = doc;
            _view = view;
        }

        #region Public API

        /// <summary>
        /// Creates (or updates) a header for the given equipment.
        /// </summary>
        public HeaderResult CreateOrUpdateHeader(
            FamilyInstance equipment,
            ComponentType componentType,
            XYZ pipeDirection,
            double nomDiamFt,
            HeaderConfig config)
        {
            // A null equipment returns before the try block, so it never produces an audit row.
            if (equipment == null)
                return HeaderResult.Fail("Equipment instance is null.");

            try
            {
                // GetPosition returns the point of a LocationPoint, the midpoint of a
                // LocationCurve, and null for anything else. A null stops the method here, before
                // anything is deleted.
                var equipPos = GetPosition(equipment);
                if (equipPos == null)
                    return HeaderResult.Fail("Could not read equipment position.");

                var rotation = GetRotation(equipment);
                // An existing header is deleted only when the stored id still resolves to a
                // DirectShape tagged with ApplicationId "FentaRel". Any other element behind the
                // id is left alone, and WriteHeaderId below overwrites the id. Deleting needs an
                // open transaction, and none is started here, so the caller must already hold one.
                var existingHeaderId = ReadHeaderId(equipment);
                if (existingHeaderId != ElementId.InvalidElementId
                    && _doc.GetElement(existingHeaderId) is DirectShape existingDs
                    && string.Equals(existingDs.ApplicationId, "FentaRel", StringComparison.Ordinal))
                {
                    _doc.Delete(existingHeaderId);
                }

                // The offset is given in the equipment's local frame and rotated about world Z by
                // the instance rotation in radians. Example: offset (2, 0, 1) at a rotation of 90°
                // gives cos 0 and sin 1, so the world offset is (0, 2, 1). Rotations under 1e-6
                // skip the trigonometry.
                var offsetVec = new XYZ(config.OffsetX, config.OffsetY, config.OffsetZ);
                if (Math.Abs(rotation) > 1e-6)
                {
                    double c = Math.Cos(rotation);
                    double s = Math.Sin(rotation);
                    offsetVec = new XYZ(
                        offsetVec.X * c - offsetVec.Y * s,
                        offsetVec.X * s + offsetVec.Y * c,
                        offsetVec.Z);
                }
                var centerWorld = equipPos + offsetVec;

                // Flip pipe direction when the family instance is mirrored,
                // then rotate about world Z by the configured delta.
                var effPipeDir = pipeDirection;
                // Mirroring negates only X and Y and keeps Z. Example: a pipe direction (1, 0, 0)
                // on a mirrored instance becomes (-1, 0, 0). A config.Rotation of π/2 then turns
                // it to (0, -1, 0).
                if (equipment.Mirrored)
                    effPipeDir = new XYZ(-pipeDirection.X, -pipeDirection.Y, pipeDirection.Z);
                if (Math.Abs(config.Rotation) > 1e-6)
                {
                    double c = Math.Cos(config.Rotation);
                    double s = Math.Sin(config.Rotation);
                    effPipeDir = new XYZ(
                        effPipeDir.X * c - effPipeDir.Y * s,
                        effPipeDir.X * s + effPipeDir.Y * c,
                        effPipeDir.Z);
                }

                // DirectShapeBuilder receives the world centre, the adjusted direction and the
                // nominal diameter in feet. A null result is reported as a failure before any
                // equipment parameter is rewritten.
                var header = DirectShapeBuilder.Create(_doc, componentType, centerWorld, effPipeDir, nomDiamFt);
                if (header == null)
                    return HeaderResult.Fail("Failed to create DirectShape geometry.");

                DirectShapeBuilder.ApplyColor(_doc, _view, header.Id, componentType);

                // AutoScale only records the equipment's bounding-box sizes in this view on the
                // equipment. The shape created above is not resized by this call.
                if (config.AutoScale)
                    ApplyAutoScale(header, equipment, config);

                // RefreshAllHeaders and RemoveHeader later read these three writes. The id locates
                // the shape, the enabled flag decides whether to keep or delete it, and the
                // version defaults to "1.0". Each write does nothing when its parameter is missing
                // or read-only.
                WriteHeaderId(equipment, header.Id);
                WriteHeaderVersion(equipment, config.Version ?? "1.0");
                WriteHeaderEnabled(equipment, true);

                if (config.EnableAuditLog)
                    LogAudit(equipment, header, componentType, config, true, null);

                return HeaderResult.Ok(equipment.Id, header.Id, config.Version ?? "1.0");
            }
            catch (Exception ex)
            {
                // Any exception, from geometry creation or from a parameter write, becomes a
                // failed result. The audit row then carries no header id and carries the exception
                // message.
                if (config.EnableAuditLog)
                    LogAudit(equipment, null, componentType, config, false, ex.Message);

                return HeaderResult.Fail($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Remove the header for equipment, clearing the tagging parameters.
        /// </summary>
        public bool RemoveHeader(FamilyInstance equipment)
        {
            // Returns false only for null equipment or an exception. A missing or foreign header
            // still counts as success, because the tags are cleared either way.
            if (equipment == null)
                return false;

            try
            {
                // Uses the same ownership test as CreateOrUpdateHeader: only a DirectShape with
                // ApplicationId "FentaRel" is deleted, never whatever element the stored id
                // happens to name.
                var headerId = ReadHeaderId(equipment);
                if (headerId != ElementId.InvalidElementId
                    && _doc.GetElement(headerId) is DirectShape headerDs
                    && string.Equals(headerDs.ApplicationId, "FentaRel", StringComparison.Ordinal))
                    _doc.Delete(headerId);

                // The flag is cleared first. If the id write below does nothing, RefreshAllHeaders
                // still sees the header as switched off and deletes it.
                WriteHeaderEnabled(equipment, false);
                // Clear the id so RefreshAllHeaders will not chase a deleted id.
                WriteHeaderId(equipment, ElementId.InvalidElementId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walk every mechanical equipment instance in the document and reposition
        /// all FentaRel headers to match their equipment's current position.
        /// </summary>
        public int RefreshAllHeaders()
        {
            // Returns only the number of headers actually moved. Cleared ids, deletions, skips and
            // per-element failures are not counted.
            int updated = 0;
            // Holds header ids already handled in this pass. A second equipment instance naming
            // the same id loses its tag instead of moving or deleting the shape a second time.
            var seenHeaderIds = new HashSet<ElementId>();

            // Only family instances in the Mechanical Equipment category are scanned, so a header
            // tagged on equipment of another category is never refreshed. Edits inside the loop
            // need a transaction the caller already holds.
            var equipmentInstances = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .Cast<FamilyInstance>()
                .ToList();

            foreach (var eq in equipmentInstances)
            {
                try
                {
                    // ReadHeaderId turns a missing parameter, an empty value, or any id of zero or
                    // less into InvalidElementId, so untagged equipment is skipped here.
                    var headerId = ReadHeaderId(eq);
                    if (headerId == ElementId.InvalidElementId)
                        continue;

                    // An id whose element no longer exists is skipped without clearing the tag, so
                    // it is checked again on every refresh.
                    var headerElement = _doc.GetElement(headerId);
                    if (headerElement == null)
                        continue;

                    // Guard against a saved/stale id that now points at some
                    // unrelated element in this document, or at a DirectShape
                    // that is not ours. Either way, deleting it would delete
                    // somebody else's element.
                    DirectShape ds = headerElement as DirectShape;
                    // Only shapes tagged with ApplicationId "FentaRel" are touched. Any other
                    // element behind a stored id just has the id cleared on the equipment.
                    if (ds == null || !string.Equals(ds.ApplicationId, "FentaRel", StringComparison.Ordinal))
                    {
                        WriteHeaderId(eq, ElementId.InvalidElementId);
                        continue;
                    }

                    // A saved template could carry the same header id on two
                    // equipment instances. Process each header element once.
                    if (!seenHeaderIds.Add(headerId))
                    {
                        WriteHeaderId(eq, ElementId.InvalidElementId);
                        continue;
                    }

                    // A header that was toggled off must not be brought back to life.
                    if (!ReadHeaderEnabled(eq))
                    {
                        // The ownership and duplicate checks run before this, so only a FentaRel
                        // DirectShape reached once in this pass can be removed here. The
                        // equipment's id tag is left as it is.
                        _doc.Delete(headerId);
                        continue;
                    }

                    var currentEquipPos = GetPosition(eq);
                    var headerCurrentPos = GetPosition(headerElement);

                    if (currentEquipPos != null && headerCurrentPos != null)
                    {
                        // Not reached for the DirectShape headers this service makes: their
                        // Location is neither a point nor a curve, so GetPosition gives null and
                        // the header stays where it is. A header with a location point or curve
                        // would be moved onto the equipment position itself, since the configured
                        // offset from creation is stored nowhere to be reapplied.
                        var delta = currentEquipPos - headerCurrentPos;
                        // Moves of 0.001 ft or less count as already in place and are not counted.
                        if (delta.GetLength() > 0.001)
                        {
                            ElementTransformUtils.MoveElement(_doc, headerId, delta);
                            updated++;
                        }
                    }
                }
                catch
                {
                    // Ignore a single-element failure; refresh is best effort.
                }
            }

            return updated;
        }

        #endregion

        #region Fabrication-part header

        /// <summary>
        /// Build a pump header out of real fabrication parts: for each connector
        /// of <paramref name="equipment"/> matching the chain's connector-role
        /// (Suction / Discharge / Other), place the configured chain of
        /// steps (ITM palette button, straight pipe, RFA reducer, ...) so it
        /// daisy-chains off the port. Returns a <see cref="FabHeaderResult"/>
        /// listing every created element.
        /// </summary>
        public FabHeaderResult CreateFabHeader(IList<FamilyInstance> equipment, FabHeaderConfig config)
        {
            // Every early exit below returns a result with Success false and a message, before any
            // transaction is opened.
            var result = new FabHeaderResult();
            if (equipment == null || equipment.Count == 0)
            {
                result.Message = "No equipment provided.";
                return result;
            }
            if (config == null)
            {
                result.Message = "FabHeaderConfig is null.";
                return result;
            }

            // The fabrication configuration is read once and shared by all equipment. An exception
            // and a null result are reported with different messages.
            FabricationConfiguration cfg;
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch (Exception ex)
            {
                result.Message = "FabricationConfiguration unavailable: " + ex.Message;
                return result;
            }
            if (cfg == null)
            {
                result.Message = "No FabricationConfiguration in document.";
                return result;
            }

            // Loaded services are used when there are any, otherwise all services. Either list is
            // then narrowed to the mechanical-piping names that IsMechanicalPipeService accepts.
            var pipeSvcs = FilterMechanicalPipe(SafeGetLoadedServices(cfg));
            if (pipeSvcs.Count == 0)
            {
                result.Message = "No mechanical-piping fab services loaded.";
                return result;
            }

            // The level comes from config.LevelId, else the first equipment instance's level, else
            // the lowest-elevation level in the document. That one level is used for every part on
            // every equipment instance.
            var levelId = ResolveLevelId(config.LevelId, equipment[0]);
            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                result.Message = "Could not resolve a level.";
                return result;
            }

            // One connect service is shared by every chain built in this call.
            var connSvc = new SteadyFabConnectService(_doc);

            foreach (var eq in equipment)
            {
                // With AutoExtend on, occupied ports are included too, so an occupied port can be
                // continued from the open end of its existing run. With it off, only open ports
                // are returned.
                var tagged = IdentifyConnectorsForBuild(eq, config.AutoExtend);
                if (tagged.Count == 0) continue;

                foreach (var (conn, role) in tagged)
                {
                    // Per-connector bindings in config.ConnectorChains take priority over the role
                    // chain. A connector with no chain at all is skipped without a warning.
                    var chain = ResolveChainForConnector(config, conn, role);
                    if (chain == null || chain.Count == 0) continue;

                    Connector chainStart = conn;
                    // An occupied port only reaches here with AutoExtend on. The chain then starts
                    // at the first open end of the straight same-service run hanging off the port,
                    // or the port is skipped when no such end is found.
                    if (config.AutoExtend && conn.IsConnected)
                    {
                        var walked = WalkToChainEnd(conn);
                        if (walked != null)
                        {
                            chainStart = walked;
                            result.Warnings.Add($"AutoExtend: pump {eq.Id.Value}'s {role} connector occupied — continuing from open end at element {walked.Owner.Id.Value}.");
                        }
                        else
                        {
                            result.Warnings.Add($"AutoExtend: pump {eq.Id.Value}'s {role} connector occupied and no open end found — skipping.");
                            continue;
                        }
                    }

                    // BuildChain appends created ids, couplings and warnings to the shared result,
                    // so every equipment port adds to the same totals.
                    BuildChain(chainStart, chain, config, pipeSvcs, levelId, connSvc, result);
                }
            }

            // Success means at least one part was placed anywhere, even if other chains stopped
            // early. A message set by an earlier exit is kept; otherwise a summary is built.
            result.Success = result.CreatedPartIds.Count > 0;
            if (string.IsNullOrEmpty(result.Message))
                result.Message = result.Success
                    ? $"Placed {result.CreatedPartIds.Count} part(s); {result.CouplingCount} couple(s)."
                    : "No parts placed — check warnings.";
            return result;
        }

        /// <summary>
        /// Counterpart to <see cref="CreateFabHeader"/>: instead of
        /// auto-deriving connectors from equipment, the caller has already
        /// chosen (a) a starting element, (b) which of its end connectors to
        /// build from, and (c) a fully-specified ordered chain of steps, which
        /// is placed directly off the named start connector.
        /// </summary>
        public FabHeaderResult ContinueChain(
            ElementId startElementId,
            int startConnectorIndex,
            IList<ChainStep> chain,
            FabHeaderConfig config)
        {
            // Checks run in this order: start id, chain, start element, connector choice, then
            // fabrication configuration. A bad request therefore returns before the configuration
            // is read.
            var result = new FabHeaderResult();

            if (startElementId == null || startElementId == ElementId.InvalidElementId)
            {
                result.Message = "ContinueChain: start_element_id missing.";
                return result;
            }
            if (chain == null || chain.Count == 0)
            {
                result.Message = "ContinueChain: chain is empty.";
                return result;
            }
            if (config == null)
            {
                // A null config is replaced by defaults, so later reads of LevelId,
                // DefaultServiceId and keywords need no null checks.
                config = new FabHeaderConfig();
            }

            var startElem = _doc.GetElement(startElementId);
            if (startElem == null)
            {
                result.Message = $"ContinueChain: element {startElementId.Value} not found.";
                return result;
            }

            // End connectors are gathered from a fabrication part, a family instance's MEP model
            // or an MEP curve. Any other element kind yields none and stops here.
            var ends = GetEndConnectorsAny(startElem);
            if (ends.Count == 0)
            {
                result.Message = $"ContinueChain: start element has no end connectors.";
                return result;
            }

            Connector chosen = null;
            // startConnectorIndex picks one end by position, and any negative value means the
            // first open end. Example: with 2 ends, index 1 takes ends[1], index 2 is out of
            // range, and -1 takes the first unconnected end.
            if (startConnectorIndex >= ends.Count)
            {
                result.Message = $"ContinueChain: start_connector_index {startConnectorIndex} is out of range (element has {ends.Count} end connectors).";
                return result;
            }
            if (startConnectorIndex >= 0)
            {
                chosen = ends[startConnectorIndex];
                // An explicitly chosen connector must be open. There is no fallback to another
                // end.
                if (chosen.IsConnected)
                {
                    result.Message = "ContinueChain: the requested start connector is already connected — building on top of an existing joint is not allowed.";
                    return result;
                }
            }
            else
            {
                chosen = ends.FirstOrDefault(c => !c.IsConnected);
            }

            if (chosen == null)
            {
                result.Message = "ContinueChain: the start element has no open end connector to build from.";
                return result;
            }

            FabricationConfiguration cfg;
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch (Exception ex)
            {
                result.Message = "FabricationConfiguration unavailable: " + ex.Message;
                return result;
            }
            if (cfg == null)
            {
                result.Message = "No FabricationConfiguration in document.";
                return result;
            }

            var pipeSvcs = FilterMechanicalPipe(SafeGetLoadedServices(cfg));
            if (pipeSvcs.Count == 0)
            {
                result.Message = "No mechanical-piping fab services loaded.";
                return result;
            }

            // The level falls back from config to the start element's own level, then to the
            // lowest-elevation level in the document.
            var levelId = config.LevelId;
            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                levelId = startElem.LevelId;
            }
            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                var lev = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .FirstOrDefault();
                if (lev == null) { result.Message = "ContinueChain: no level resolvable."; return result; }
                levelId = lev.Id;
            }

            var connSvc = new SteadyFabConnectService(_doc);
            // No initialPrev is given, so the first placed part is joined to chosen by a plain
            // connector join rather than a fabrication move-connect.
            BuildChain(chosen, chain, config, pipeSvcs, levelId, connSvc, result);

            result.Success = result.CreatedPartIds.Count > 0;
            if (string.IsNullOrEmpty(result.Message))
                result.Message = result.Success
                    ? $"Continued: placed {result.CreatedPartIds.Count} part(s); {result.CouplingCount} couple(s)."
                    : "Continue: no parts placed — check warnings.";
            return result;
        }

        /// <summary>
        /// Free placement: build a whole chain starting from a
        /// <em>seed point in world space</em> heading along <paramref name="direction"/>,
        /// with no host equipment at all.
        ///
        /// The first step is placed with its docking connector at
        /// <paramref name="origin"/>. The rest of the chain then reuses the same
        /// per-step placement machinery as the equipment path by treating that
        /// first step's outlet connector as the build point.
        /// <paramref name="seedSizeIn"/> is the diameter the chain is sized for.
        /// </summary>
        public FabHeaderResult BuildChainAtPoint(
            XYZ origin,
            XYZ direction,
            double seedSizeIn,
            IList<ChainStep> chain,
            FabHeaderConfig config)
        {
            var result = new FabHeaderResult();
            if (origin == null) { result.Message = "BuildChainAtPoint: origin is null."; return result; }
            if (chain == null || chain.Count == 0) { result.Message = "BuildChainAtPoint: chain is empty."; return result; }
            if (config == null) config = new FabHeaderConfig();

            // Flow direction: normalized, +X default if the caller gave none.
            XYZ flow;
            if (direction == null || direction.IsZeroLength())
            {
                flow = XYZ.BasisX;
                result.Warnings.Add("BuildChainAtPoint: no direction given — defaulting to +X.");
            }
            else
            {
                flow = direction.Normalize();
            }

            FabricationConfiguration cfg;
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch (Exception ex) { result.Message = "FabricationConfiguration unavailable: " + ex.Message; return result; }
            if (cfg == null) { result.Message = "No FabricationConfiguration in document."; return result; }

            var pipeSvcs = FilterMechanicalPipe(SafeGetLoadedServices(cfg));
            if (pipeSvcs.Count == 0) { result.Message = "No mechanical-piping fab services loaded."; return result; }

            // Unlike the equipment paths, the level here follows the seed point's height rather
            // than a host element.
            var levelId = ResolveLevelForPoint(config.LevelId, origin);
            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                result.Message = "BuildChainAtPoint: no level resolvable.";
                return result;
            }

            // --- 1. Place the FIRST step at the seed point. ------------------
            var step1 = chain[0];
            Element firstPart = null;
            Connector firstDock = null;     // step 1's docking connector
            Connector firstOut = null;      // step 1's outlet connector — continuation point

            // Step 1 gets its own transaction because it is placed from a point rather than from
            // an upstream connector, so it goes through PlaceFirstStepAtPoint instead of
            // PlaceStep.
            using (var trans = new Transaction(_doc, $"Place kit step 1 ({step1.Kind})"))
            {
                trans.Start();
                try
                {
                    var placed = PlaceFirstStepAtPoint(step1, origin, flow, seedSizeIn, levelId, pipeSvcs, config, result);
                    // A null tuple leaves all three values null, and the transaction is rolled
                    // back below.
                    if (placed != null) { firstPart = placed.Item1; firstDock = placed.Item2; firstOut = placed.Item3; }

                    // Orient / rotate the part BEFORE committing,
                    // mirroring what PlaceStep does around every step.
                    if (firstPart != null && firstDock != null)
                    {
                        // Orientation is applied about step 1's dock connector, the one seated on
                        // origin. For a SizeConditional first step, the wrapper's own orientation
                        // is used.
                        double deg = ResolveOrientationDeg(step1);
                        if (Math.Abs(deg) > 0.001)
                        {
                            try { ApplyAxialRotation(firstPart, firstDock, deg); _doc.Regenerate(); }
                            catch (Exception ex) { result.Warnings.Add($"Orient {deg:F0}° failed: {ex.Message}"); }
                        }
                    }

                    // A commit that does not end as Committed counts as no part placed, so nothing
                    // after this uses a part that was rolled back.
                    if (firstPart != null) { if (trans.Commit() != TransactionStatus.Committed)
                            { result.Warnings.Add($"Step 1 ({step1.Kind}): transaction failed to commit."); firstPart = null; } }
                    else { trans.RollBack(); }
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"{step1.Kind} place at point: {ex.Message}");
                    try { trans.RollBack(); } catch { /* ignore */ }
                    firstPart = null;
                }
            }

            if (firstPart == null)
            {
                result.Message = "BuildChainAtPoint: first step failed — nothing placed.";
                return result;
            }
            // The first part's id is recorded here, because BuildChain records only the steps it
            // places itself.
            result.CreatedPartIds.Add(firstPart.Id);

            // --- 2. Continue the rest of the chain out of step 1's outlet. ----
            if (chain.Count > 1)
            {
                // The outlet connector object captured above may be replaced by a
                // regenerate; refresh it by Id against the committed part before
                // handing it to BuildChain as a plain start connector.
                var continueConn = RefreshConnector(firstPart, firstOut) ?? firstOut;
                if (continueConn == null)
                {
                    result.Warnings.Add($"{step1.Kind}: no outlet — chain stopped after step 1.");
                }
                else
                {
                    // The remaining steps are copied into a new list, so the caller's chain is not
                    // changed.
                    var rest = new List<ChainStep>();
                    for (int i = 1; i < chain.Count; i++) rest.Add(chain[i]);

                    // initialPrev is firstPart. When step 2 is also a fabrication part, it couples
                    // to step 1 through MoveConnect rather than only a connector join.
                    var connSvc = new SteadyFabConnectService(_doc);
                    // Pass the first step as the coupling predecessor.
                    BuildChain(continueConn, rest, config, pipeSvcs, levelId, connSvc, result, initialPrev: firstPart);
                }
            }

            result.Success = result.CreatedPartIds.Count > 0;
            if (string.IsNullOrEmpty(result.Message))
                result.Message = result.Success
                    ? $"Placed {result.CreatedPartIds.Count} part(s) at point; {result.CouplingCount} couple(s)."
                    : "No parts placed — check warnings.";
            return result;
        }

        /// <summary>
        /// Free placement of step 1 at a world-space point rather than hooked
        /// to a pump port. <paramref name="seedSizeIn"/> is the size the chain is
        /// for; it picks the catalog condition and sizes the part. Returns
        /// (placedElement, connectorAtPoint, outletConnector) or null on failure.
        /// </summary>
        private System.Tuple<Element, Connector, Connector> PlaceFirstStepAtPoint(
            ChainStep step, XYZ origin, XYZ direction, double seedSizeIn, ElementId levelId,
            IList<FabricationService> pipeSvcs, FabHeaderConfig config, FabHeaderResult result)
        {
            // Runs inside the caller's transaction. Each branch returns (placed element, connector
            // at origin, outlet) or null. A SizeConditional step recurses with its chosen branch,
            // so nested conditionals resolve to a concrete step first.
            switch (step)
            {
                case ItmStep itm:
                    {
                        // The ITM service lookup tries the step's service id, then its service
                        // name, then the config default, and finally the first mechanical-piping
                        // service.
                        var svc = ResolveItmService(itm, config.DefaultServiceId, pipeSvcs);
                        if (svc == null) { result.Warnings.Add($"ITM: service id {itm.ServiceId} not in mech-pipe loaded set."); return null; }
                        var btn = ResolveItmStepButton(svc, itm, result);
                        if (btn == null) return null;
                        return PlaceFabButtonAtPoint(btn, itm.ConditionIdx, origin, direction, levelId, result, seedSizeIn);
                    }
                case PipeStep pipe:
                    {
                        var svc = ResolveStepService(pipe.ServiceId, config.DefaultServiceId, pipeSvcs);
                        if (svc == null) { result.Warnings.Add("Pipe: no mech-pipe service available."); return null; }
                        // The straight keyword comes from the step, then the config default, then
                        // the literal "straight".
                        var keyword = string.IsNullOrEmpty(pipe.StraightKeyword) ? (config.DefaultStraightKeyword ?? "straight") : pipe.StraightKeyword;
                        var btn = ResolveButton(svc, keyword);
                        if (btn == null) { result.Warnings.Add($"Pipe: no '{keyword}' button in '{SafeName(svc)}'."); return null; }

                        // -1 lets PlaceFabButtonAtPoint choose the catalog condition from the seed
                        // size.
                        var placed = PlaceFabButtonAtPoint(btn, -1, origin, direction, levelId, result, seedSizeIn);
                        // Without a positive LengthFt, the part keeps its default length and the
                        // tuple from PlaceFabButtonAtPoint is returned unchanged.
                        if (placed?.Item1 is FabricationPart pipePart && pipe.LengthFt > 0)
                        {
                            SetFabLength(pipePart, pipe.LengthFt, result);
                            _doc.Regenerate();

                            // Resizing moves the ends: re-seat the near end on the
                            // seed point and re-discover the outlet.
                            var ends = GetEndConnectorList(pipePart);
                            if (ends.Count >= 1)
                            {
                                // The end nearest origin is the dock. The outlet is the other end
                                // pointing most along the flow direction, and it stays null for a
                                // single-ended part.
                                var dock = ends.OrderBy(c => c.Origin.DistanceTo(origin)).First();
                                var delta = origin - dock.Origin;
                                if (delta.GetLength() > 1e-6)
                                {
                                    ElementTransformUtils.MoveElement(_doc, pipePart.Id, delta);
                                    _doc.Regenerate();
                                }

                                ends = GetEndConnectorList(pipePart);
                                dock = ends.OrderBy(c => c.Origin.DistanceTo(origin)).First();
                                var outlet = ends
                                    .Where(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, dock))
                                    .OrderByDescending(c => SafeOutward(c).DotProduct(direction))
                                    .FirstOrDefault();
                                return System.Tuple.Create<Element, Connector, Connector>(pipePart, dock, outlet);
                            }
                        }
                        return placed;
                    }
                case RfaStep rfa:
                    return PlaceRfaAtPoint(rfa, origin, direction, levelId, result, seedSizeIn);
                case SizeConditionalStep sc:
                    // No neighbour exists yet — pick the branch by the seed size.
                    {
                        ChainStep foundFirst = null;
                        foreach (var br in sc.Branches ?? new System.Collections.Generic.List<SizeConditionalBranch>())
                        {
                            // Branches are tested in order against the half-open range [Min, Max),
                            // and NaN means unbounded. Example: branches [NaN, 4) and [4, NaN)
                            // send a 4" seed to the second branch and a 3" seed to the first.
                            bool geMin = double.IsNaN(br.MinDiamIn) || seedSizeIn >= br.MinDiamIn;
                            bool ltMax = double.IsNaN(br.MaxDiamIn) || seedSizeIn < br.MaxDiamIn;
                            if (geMin && ltMax) { foundFirst = br.Step; break; }
                        }
                        if (foundFirst == null) { result.Warnings.Add($"SizeConditional: no branch matched seed {seedSizeIn:F2}\"."); return null; }
                        return PlaceFirstStepAtPoint(foundFirst, origin, direction, seedSizeIn, levelId, pipeSvcs, config, result);
                    }
                case TapStep _:
                    result.Warnings.Add("Tap step cannot be the FIRST step of a free-placed chain — it needs a run to branch from.");
                    return null;
                default:
                    result.Warnings.Add("Unknown chain step: " + (step?.GetType().Name));
                    return null;
            }
        }

        /// <summary>
        /// Places the steps in order, each in its own transaction, and stops at the first step that
        /// places nothing or leaves no outlet. Parts already placed stay committed. prevConn is the
        /// connector the next step docks to, and prevElem is the part before it, null at the start
        /// unless initialPrev is given. New transactions must be startable here.
        /// </summary>
        private void BuildChain(
            Connector startConn,
            IList<ChainStep> steps,
            FabHeaderConfig config,
            IList<FabricationService> pipeSvcs,
            ElementId levelId,
            SteadyFabConnectService connSvc,
            FabHeaderResult result,
            Element initialPrev = null)
        {
            var prevConn = startConn;
            Element prevElem = initialPrev;

            foreach (var step in steps)
            {
                Element placedElem = null;
                Connector placedInlet = null;
                Connector placedOut = null;

                using (var trans = new Transaction(_doc, $"Place chain step ({step.Kind})"))
                {
                    trans.Start();
                    try
                    {
                        var (e, inlet, outlet) = PlaceStep(step, prevConn, levelId, pipeSvcs, config, result);
                        placedElem = e;
                        placedInlet = inlet;
                        placedOut = outlet;
                        // A step that returns no element is rolled back, which also undoes
                        // whatever it changed in the document before failing.
                        if (placedElem != null) trans.Commit();
                        else trans.RollBack();
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add($"{step.Kind} place: {ex.Message}");
                        try { trans.RollBack(); } catch { /* ignore */ }
                    }
                }

                if (placedElem == null) { result.Warnings.Add($"Chain stopped at {step.Kind}."); break; }
                result.CreatedPartIds.Add(placedElem.Id);

                // Taps are not coupled. Their returned inlet and outlet are both the upstream
                // connector, and the accessory sits off the run rather than on it.
                if (step.Kind != ChainStepKind.Tap)
                {
                    // Coupling runs after the step's transaction has committed. When a connector
                    // join is needed, TryCouple opens its own transaction.
                    bool coupled = TryCouple(prevElem, placedElem, prevConn, placedInlet, connSvc);
                    if (coupled) result.CouplingCount++;
                    else
                    {
                        // Not coupled — loudly. A placed pipe or fitting with no
                        // joint to its neighbour is exactly the thing the user
                        // then has to draw by hand.
                        string partKind = step.Kind == ChainStepKind.Pipe ? "pipe"
                            : step.Kind == ChainStepKind.Rfa ? "family" : "fitting";
                        string upstreamDesc = prevElem is FabricationPart ? "the part before it" : "the connector it starts from";
                        result.Warnings.Add(
                            $"The {partKind} placed as part {placedElem.Id} is not joined to {upstreamDesc}. " +
                            "Check that joint and connect it by hand.");
                    }
                }

                // A part with no outlet, such as a single-ended family, ends the chain here even
                // though it was placed and counted.
                if (placedOut == null) { result.Warnings.Add($"{step.Kind}: no outlet — chain stopped."); break; }

                // After a Tap, prevConn stays on the same upstream connector, so the trunk
                // continues from where it was, while prevElem becomes the placed accessory.
                prevElem = placedElem;
                prevConn = placedOut;
            }
        }

        /// <summary>Place one ChainStep as the next link in the chain. Returns
        /// (element, inletConnector, outletConnector), or (null,null,null) on failure.</summary>
        private System.Tuple<Element, Connector, Connector> PlaceStep(
            ChainStep step, Connector upstream, ElementId levelId,
            IList<FabricationService> pipeSvcs,
            FabHeaderConfig config,
            FabHeaderResult result)
        {
            // Runs inside BuildChain's per-step transaction, so every placement and rotation for
            // one step commits or rolls back together.
            System.Tuple<Element, Connector, Connector> placed;
            switch (step)
            {
                case ItmStep itmStep:
                    placed = PlaceItmStep(itmStep, upstream, levelId, pipeSvcs, config, result);
                    break;
                case PipeStep pipeStep:
                    placed = PlacePipeStep(pipeStep, upstream, levelId, pipeSvcs, config, result);
                    break;
                case RfaStep rfaStep:
                    placed = PlaceRfaStep(rfaStep, upstream, levelId, result);
                    break;
                case TapStep tapStep:
                    placed = PlaceTapStep(tapStep, upstream, levelId, pipeSvcs, config, result);
                    break;
                case SizeConditionalStep scStep:
                    placed = PlaceSizeConditionalStep(scStep, upstream, levelId, pipeSvcs, config, result);
                    break;
                default:
                    result.Warnings.Add("Unknown chain step: " + (step?.GetType().Name));
                    return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }

            // Rotate the just-placed part about its dock connector's outward
            // axis by the step's orientation. Taps are not rotated.
            if (placed?.Item1 != null && step != null && step.Kind != ChainStepKind.Tap)
            {
                // Example: a step with Orient Right and OrientationDeg 0 rolls -90° about its dock
                // connector's axis. A non-zero OrientationDeg such as 45 is used as it is.
                double deg = ResolveOrientationDeg(step);
                if (Math.Abs(deg) > 0.001 && placed.Item2 != null)
                {
                    // ApplyAxialRotation swallows its own errors, so this catch reports only a
                    // failed regenerate.
                    try { ApplyAxialRotation(placed.Item1, placed.Item2, deg); _doc.Regenerate(); }
                    catch (Exception ex) { result.Warnings.Add($"Orient {deg:F0}° failed: {ex.Message}"); }
                }
            }

            return placed;
        }

        private System.Tuple<Element, Connector, Connector> PlaceTapStep(
            TapStep step, Connector upstream, ElementId levelId,
            IList<FabricationService> pipeSvcs,
            FabHeaderConfig config,
            FabHeaderResult result)
        {
            // Compute the placement point for the branch accessory, perpendicular
            // to the upstream pipe and offset by step.TapOffsetFt along the pipe.
            if (step?.Accessory == null) { result.Warnings.Add("Tap: no Accessory specified."); return System.Tuple.Create<Element, Connector, Connector>(null, null, null); }

            // SafeOutward returns +X when the upstream has no usable coordinate system, and that
            // value then drives both the branch direction and the offset.
            var outward = SafeOutward(upstream);
            var branchOut = ResolveBranchDirection(step.TapDirection, outward);
            // Branch origin sits at the run's connector, stepped back along the
            // trunk by the optional offset.
            var branchOrigin = upstream.Origin - outward * step.TapOffsetFt;

            // Example: an upstream at (10, 0, 0) facing (1, 0, 0) with TapOffsetFt 2 puts the
            // accessory at (8, 0, 0). With TapDirection Top, it points along +Z.
            var placed = PlaceAccessoryAtPoint(step.Accessory, branchOrigin, branchOut, levelId, pipeSvcs, config, result);
            if (placed?.Item1 == null) { result.Warnings.Add("Tap: accessory failed to place."); return System.Tuple.Create<Element, Connector, Connector>(null, null, null); }

            // Tap is "one in, two out": the branch goes to its own header and the
            // trunk carries on from the same upstream connector.
            return System.Tuple.Create<Element, Connector, Connector>(placed.Item1, upstream, upstream);
        }
        /// <summary>
        /// Only RfaStep and ItmStep accessories are handled. No seed diameter is passed, so an RFA
        /// accessory uses its named type or auto-load, and an ITM accessory uses the step's
        /// condition index, or condition 0 when that index is negative.
        /// </summary>
        private System.Tuple<Element, Connector, Connector> PlaceAccessoryAtPoint(
            ChainStep accessory, XYZ origin, XYZ branchOut, ElementId levelId,
            IList<FabricationService> pipeSvcs, FabHeaderConfig config, FabHeaderResult result)
        {
            switch (accessory)
            {
                case RfaStep rfa:
                    return PlaceRfaAtPoint(rfa, origin, branchOut, levelId, result);
                case ItmStep itm:
                    {
                        var svc = ResolveItmService(itm, config.DefaultServiceId, pipeSvcs);
                        if (svc == null) { result.Warnings.Add("Tap accessory ITM: no service."); return null; }
                        var btn = ResolveItmStepButton(svc, itm, result);
                        if (btn == null) { result.Warnings.Add("Tap accessory ITM: button not found."); return null; }
                        return PlaceFabButtonAtPoint(btn, itm.ConditionIdx, origin, branchOut, levelId, result);
                    }
                default:
                    result.Warnings.Add($"Tap accessory of kind {accessory?.Kind} not yet supported.");
                    return null;
            }
        }

        /// <summary>Place an RFA accessory centered on a world-space point (no
        /// inlet connector known in advance — the family's connectors are
        /// found post-placement and oriented toward the branch direction).</summary>
        private System.Tuple<Element, Connector, Connector> PlaceRfaAtPoint(
            RfaStep step, XYZ origin, XYZ branchOut, ElementId levelId, FabHeaderResult result,
            double seedDiamIn = 0)
        {
            // Auto type matching runs only when a seed diameter is known. The pump side defaults
            // to the seed and the pipe side to the pump side. Example: a 4" seed with no step
            // sizes asks AutoPickRfaType for a 4" by 4" type.
            FamilySymbol sym = null;
            if (step.TypeMatch == RfaTypeMatch.Auto && seedDiamIn > 0)
            {
                // Point placement seeds this step from the requested diameter.
                double pumpIn = double.IsNaN(step.PumpSideSizeIn) || step.PumpSideSizeIn <= 0 ? seedDiamIn : step.PumpSideSizeIn;
                double pipeIn = double.IsNaN(step.PipeSideSizeIn) || step.PipeSideSizeIn <= 0 ? pumpIn : step.PipeSideSizeIn;
                sym = AutoPickRfaType(step.FamilyName, pumpIn, pipeIn, result, step);
                if (sym != null)
                    result.Warnings.Add($"RFA Auto: picked '{sym.Family.Name}/{sym.Name}' for pump={pumpIn:F2}\" pipe={pipeIn:F2}\" (seed).");
            }
            // Fallback order is the named family and type already in the document, then auto-load
            // by name through FamilyLibraryService. If both fail, nothing is placed.
            if (sym == null)
            {
                sym = ResolveFamilySymbol(step.FamilyName, step.TypeName);
                if (sym == null)
                {
                    var catalog = new FamilyLibraryService(_doc);
                    sym = catalog.AutoLoadByName(step.FamilyName, step.TypeName, out var errMsg);
                    if (sym == null)
                    {
                        result.Warnings.Add("Point RFA auto-load failed: " + errMsg);
                        return null;
                    }
                }
            }

            try
            {
                // A family type must be active before instances of it can be placed, so an
                // inactive one is activated and the document regenerated first.
                if (!sym.IsActive) { sym.Activate(); _doc.Regenerate(); }
                var level = _doc.GetElement(levelId) as Level;
                // The instance is placed at origin first, then rotated and moved so that the
                // chosen dock connector, not the family's insertion point, ends up on origin.
                var inst = _doc.Create.NewFamilyInstance(origin, sym, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                if (inst == null) return null;
                _doc.Regenerate();

                var outward = branchOut.Normalize();
                var allEnds = GetEndConnectorsAny(inst);
                if (allEnds.Count >= 1)
                {
                    // Dock the connector whose size matches the seed diameter
                    // instead of picking by outward direction alone.
                    Connector dock2 = allEnds[0];
                    if (seedDiamIn > 0)
                    {
                        // Example: a 4" seed is 0.333 ft. The end whose diameter (radius times 2)
                        // is nearest 0.333 ft becomes the dock, and an unreadable radius counts as
                        // 0.
                        double seedDiamFt = seedDiamIn / 12.0;
                        var match = allEnds.OrderBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - seedDiamFt)).FirstOrDefault();
                        if (match != null) dock2 = match;
                    }
                    // The dock is turned to face against the branch direction, so the rest of the
                    // family extends along branchOut.
                    var targetDockDir = -outward;
                    OrientElementByConnector(inst, dock2, targetDockDir);
                    _doc.Regenerate();
                    // After rotation the connector objects are read again, and the dock is chosen
                    // again by distance to origin rather than by size.
                    allEnds = GetEndConnectorsAny(inst);
                    dock2 = allEnds.OrderBy(c => c.Origin.DistanceTo(origin)).First();

                    var delta = origin - dock2.Origin;
                    if (delta.GetLength() > 1e-6)
                    {
                        ElementTransformUtils.MoveElement(_doc, inst.Id, delta);
                        _doc.Regenerate();
                    }

                    allEnds = GetEndConnectorsAny(inst);
                    dock2 = allEnds.OrderBy(c => c.Origin.DistanceTo(origin)).First();
                    var outlet = allEnds
                        .Where(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, dock2))
                        .OrderByDescending(c => SafeOutward(c).DotProduct(outward))
                        .FirstOrDefault();

                    return System.Tuple.Create<Element, Connector, Connector>(inst, dock2, outlet);
                }
                // With no end connectors the instance is still returned, but with no dock or
                // outlet. As step 1 of BuildChainAtPoint, it is kept and the chain stops after it.
                return System.Tuple.Create<Element, Connector, Connector>(inst, null, null);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Point RFA: " + ex.Message);
                return null;
            }
        }

        /// <summary>Place a fab-button part at a world-space point via
        /// FabricationPart.Create, sizing it to the seed diameter and orienting
        /// its dock connector against the branch outward direction.</summary>
        private System.Tuple<Element, Connector, Connector> PlaceFabButtonAtPoint(
            FabricationServiceButton btn, int conditionIdx, XYZ origin, XYZ branchOut, ElementId levelId, FabHeaderResult result,
            double seedDiamIn = 0)
        {
            // A negative condition index means choose by size. With a seed, PickConditionForSize
            // picks the condition whose parsed maximum is nearest the seed diameter in feet.
            // Without one, Math.Max below clamps the index to condition 0.
            int cond = conditionIdx;
            if (cond < 0 && seedDiamIn > 0)
            {
                // Pick the catalog condition whose max size matches the seed
                // diameter instead of the first (smallest) one.
                cond = PickConditionForSize(btn, seedDiamIn / 12.0);
            }

            FabricationPart fp;
            try { fp = FabricationPart.Create(_doc, btn, Math.Max(0, cond), levelId); }
            catch (Exception ex) { result.Warnings.Add($"Point fab '{btn.Name}': {ex.Message}"); return null; }
            if (fp == null) return null;
            // Example of the sizing that follows: a 4" seed gives a radius of 4 / 24 = 0.1667 ft.
            // ApplySizeByRadius turns that back into the product entry 4" and also sets it on each
            // end connector.
            _doc.Regenerate();

            // Assert catalog Product Entry = seed size.
            if (seedDiamIn > 0) ApplySizeByRadius(fp, seedDiamIn / 24.0, result);

            var ends = GetEndConnectorList(fp);
            // A part with no end connectors is returned without a dock or outlet.
            if (ends.Count < 1) return System.Tuple.Create<Element, Connector, Connector>(fp, null, null);

            var outward = branchOut.Normalize();
            // Dock the port whose size is the seed size, then seat the part
            // with that port at the point.
            Connector dock = ends[0];
            if (seedDiamIn > 0)
            {
                double seedDiamFt = seedDiamIn / 12.0;
                var match = ends.OrderBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - seedDiamFt)).FirstOrDefault();
                if (match != null) dock = match;
            }
            var targetDockDir = -outward;
            OrientElementByConnector(fp, dock, targetDockDir);
            _doc.Regenerate();
            ends = GetEndConnectorList(fp);
            dock = ends.OrderBy(c => c.Origin.DistanceTo(origin)).First();
            var deltaSet = origin - dock.Origin;
            if (deltaSet.GetLength() > 1e-6)
            {
                ElementTransformUtils.MoveElement(_doc, fp.Id, deltaSet);
                _doc.Regenerate();
            }

            ends = GetEndConnectorList(fp);
            dock = ends.OrderBy(c => c.Origin.DistanceTo(origin)).First();
            var outlet = ends
                .Where(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, dock))
                .OrderByDescending(c => SafeOutward(c).DotProduct(outward))
                .FirstOrDefault();

            return System.Tuple.Create<Element, Connector, Connector>(fp, dock, outlet);
        }

        private System.Tuple<Element, Connector, Connector> PlaceSizeConditionalStep(
            SizeConditionalStep step, Connector upstream, ElementId levelId,
            IList<FabricationService> pipeSvcs,
            FabHeaderConfig config,
            FabHeaderResult result)
        {
            // The diameter is taken from the upstream connector in inches. If its radius cannot be
            // read, diamIn stays 0, and only branches with no minimum, or a minimum of 0 or less,
            // can match.
            double diamIn = 0;
            try { diamIn = (upstream.Radius * 2.0) * 12.0; } catch { /* unknown diameter */ }

            // Find the first matching branch by [Min, Max).
            ChainStep chosen = null;
            foreach (var br in step.Branches ?? new System.Collections.Generic.List<SizeConditionalBranch>())
            {
                bool geMin = double.IsNaN(br.MinDiamIn) || diamIn >= br.MinDiamIn;
                bool ltMax = double.IsNaN(br.MaxDiamIn) || diamIn < br.MaxDiamIn;
                if (geMin && ltMax) { chosen = br.Step; break; }
            }
            if (chosen == null)
            {
                result.Warnings.Add($"SizeConditional: no branch matched diameter {diamIn:F2}\".");
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }

            // The chosen branch goes back through PlaceStep, so it gets its own orientation roll.
            // The outer PlaceStep call then applies the conditional step's own orientation as
            // well.
            return PlaceStep(chosen, upstream, levelId, pipeSvcs, config, result);
        }

        /// <summary>Pick the chain for a connector: the best-scoring
        /// connector-chain binding (description match 2, flow direction 1),
        /// else the role's chain.</summary>
        private static IList<ChainStep> ResolveChainForConnector(FabHeaderConfig cfg, Connector conn, ConnectorRole role)
        {
            // An unreadable description becomes empty, and an unreadable flow direction counts as
            // Bidirectional.
            string desc = "";
            try { desc = (conn.Description ?? "").ToLowerInvariant(); } catch { }

            FlowDirectionType dir = FlowDirectionType.Bidirectional;
            try { dir = conn.Direction; } catch { }

            IList<ChainStep> best = null;
            int bestScore = 0;
            if (cfg.ConnectorChains != null)
            {
                foreach (var binding in cfg.ConnectorChains)
                {
                    int score = 0;
                    bool descMatch = !string.IsNullOrEmpty(binding.DescriptionContains)
                        && desc.Contains(binding.DescriptionContains.ToLowerInvariant());
                    bool descAny = string.IsNullOrEmpty(binding.DescriptionContains);
                    bool dirMatch = binding.Direction.HasValue && binding.Direction.Value == dir;
                    bool dirAny = !binding.Direction.HasValue;

                    // A binding that names a description or a direction must match it or it is
                    // skipped. Scores are 2 for description and 1 for direction, so matching both
                    // (3) beats description only (2), which beats direction only (1). A binding
                    // with neither criterion scores 0 and is never chosen. Ties keep the earlier
                    // binding.
                    if (binding.DescriptionContains != null && !descMatch) continue;
                    if (binding.Direction.HasValue && !dirMatch) continue;

                    if (descMatch) score += 2;
                    if (dirMatch) score++;
                    if (descAny && dirAny) score = 0;

                    if (score > bestScore && binding.Steps != null && binding.Steps.Count > 0)
                    {
                        bestScore = score;
                        best = binding.Steps;
                    }
                }
            }

            // With no binding chosen, the role picks SuctionChain, DischargeChain or DefaultChain.
            if (best != null) return best;
            return SelectChain(cfg, role);
        }

        /// <summary>Explicit OrientationDeg wins; otherwise the named
        /// orientation maps to a roll about the dock axis.</summary>
        private static double ResolveOrientationDeg(ChainStep step)
        {
            // The returned degrees are applied about the dock connector's outward axis, so a
            // positive value turns the part counter-clockwise when looking back along that axis
            // (right-hand rule).
            if (step == null) return 0;
            if (Math.Abs(step.OrientationDeg) > 0.001) return step.OrientationDeg;

            switch (step.Orient)
            {
                case FittingOrientation.Top: return 0;
                case FittingOrientation.Right: return -90;
                case FittingOrientation.Bottom: return 180;
                case FittingOrientation.Left: return 90;
                default: return 0;
            }
        }

        /// <summary>
        /// Rolls the part about a line through the dock connector's origin along its outward
        /// direction, after converting degrees to radians. The dock stays in place, so a part
        /// already seated on its upstream does not shift. Errors are swallowed.
        /// </summary>
        private void ApplyAxialRotation(Element part, Connector dock, double deg)
        {
            try
            {
                if (Math.Abs(deg) < 0.001) return;
                var axisDir = SafeOutward(dock);
                var pivot = dock.Origin;
                var axis = Line.CreateBound(pivot, pivot + axisDir);
                ElementTransformUtils.RotateElement(_doc, part.Id, axis, deg * Math.PI / 180.0);
            }
            catch { }
        }

        /// <summary>
        /// Maps an orientation to a world direction for a tap branch. Top is +Z, Bottom is -Z, and
        /// Right and Left are horizontal perpendiculars to the run. Example: run axis (1, 0, 0)
        /// gives Right (0, -1, 0) and Left (0, 1, 0). A vertical run makes the cross product zero,
        /// so both fall back to +X.
        /// </summary>
        private static XYZ ResolveBranchDirection(FittingOrientation orient, XYZ runAxis)
        {
            var up = XYZ.BasisZ;
            switch (orient)
            {
                case FittingOrientation.Top:
                    return up;
                case FittingOrientation.Bottom:
                    return -up;
                case FittingOrientation.Right:
                    {
                        var right = runAxis.CrossProduct(up);
                        return right.IsZeroLength() ? XYZ.BasisX : right.Normalize();
                    }
                case FittingOrientation.Left:
                    {
                        var left = up.CrossProduct(runAxis);
                        return left.IsZeroLength() ? XYZ.BasisX : left.Normalize();
                    }
                default:
                    return up;
            }
        }

        /// <summary>
        /// Runs inside BuildChain's transaction. A missing service or button returns an all-null
        /// tuple, which makes BuildChain roll back and stop.
        /// </summary>
        private System.Tuple<Element, Connector, Connector> PlaceItmStep(
            ItmStep step, Connector upstream, ElementId levelId,
            IList<FabricationService> pipeSvcs,
            FabHeaderConfig config,
            FabHeaderResult result)
        {
            var svc = ResolveItmService(step, config.DefaultServiceId, pipeSvcs);
            if (svc == null)
            {
                result.Warnings.Add($"ITM: service id {step.ServiceId} not in mech-pipe loaded set.");
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }
            var btn = ResolveItmStepButton(svc, step, result);
            if (btn == null) return System.Tuple.Create<Element, Connector, Connector>(null, null, null);

            // The stored condition index is used when it is 0 or more. A negative index lets
            // PlaceFabButton choose by the upstream diameter.
            return PlaceFabButton(btn, step.ConditionIdx, upstream, levelId, result);
        }

        private System.Tuple<Element, Connector, Connector> PlacePipeStep(
            PipeStep step, Connector upstream, ElementId levelId,
            IList<FabricationService> pipeSvcs,
            FabHeaderConfig config,
            FabHeaderResult result)
        {
            // Service lookup goes step id, then config default id, then the first
            // mechanical-piping service, so a pipe step gets a service whenever any is in the
            // list.
            var svc = ResolveStepService(step.ServiceId, config.DefaultServiceId, pipeSvcs);
            if (svc == null)
            {
                result.Warnings.Add("Pipe: no mech-pipe service available.");
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }
            var keyword = string.IsNullOrEmpty(step.StraightKeyword) ? (config.DefaultStraightKeyword ?? "straight") : step.StraightKeyword;
            var btn = ResolveButton(svc, keyword);
            if (btn == null)
            {
                result.Warnings.Add($"Pipe: no '{keyword}' button in '{svc.Name}'.");
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }

            // -1 asks PlaceFabButton to choose the condition from the upstream size.
            var placed = PlaceFabButton(btn, -1, upstream, levelId, result);
            // Only a positive LengthFt resizes. Otherwise the default-length part and the
            // connectors from PlaceFabButton are used.
            if (placed.Item1 is FabricationPart fp && step.LengthFt > 0)
            {
                SetFabLength(fp, step.LengthFt, result);
                _doc.Regenerate();

                // Resizing moves the ends: re-seat the inlet on the upstream connector.
                var ends = GetEndConnectorList(fp);
                // With fewer than two ends after resizing, the tuple from PlaceFabButton is
                // returned unchanged.
                if (ends.Count >= 2)
                {
                    // After the length change, the inlet is the end nearest the upstream origin
                    // and the other end is the outlet. The part is then shifted so that inlet
                    // lands exactly on the upstream.
                    var inlet = ends.OrderBy(c => c.Origin.DistanceTo(upstream.Origin)).First();
                    var outlet = ends.First(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, inlet));
                    var delta = upstream.Origin - inlet.Origin;
                    if (delta.GetLength() > 1e-6)
                    {
                        ElementTransformUtils.MoveElement(_doc, fp.Id, delta);
                        _doc.Regenerate();
                    }
                    return System.Tuple.Create<Element, Connector, Connector>(fp, inlet, outlet);
                }
            }
            return placed;
        }

        private System.Tuple<Element, Connector, Connector> PlaceRfaStep(
            RfaStep step, Connector upstream, ElementId levelId, FabHeaderResult result)
        {
            // Auto matching takes the pump side from the upstream diameter when the step gives
            // none. An unreadable upstream radius gives NaN, which AutoPickRfaType rejects, so the
            // named type is used instead.
            FamilySymbol sym = null;
            if (step.TypeMatch == RfaTypeMatch.Auto)
            {
                double pumpIn = double.IsNaN(step.PumpSideSizeIn) || step.PumpSideSizeIn <= 0 ? GetUpstreamDiamIn(upstream) : step.PumpSideSizeIn;
                double pipeIn = double.IsNaN(step.PipeSideSizeIn) || step.PipeSideSizeIn <= 0 ? pumpIn : step.PipeSideSizeIn;
                sym = AutoPickRfaType(step.FamilyName, pumpIn, pipeIn, result, step);
                if (sym != null)
                    result.Warnings.Add($"RFA Auto: picked '{sym.Family.Name}/{sym.Name}' for pump={pumpIn:F2}\" pipe={pipeIn:F2}\".");
            }
            if (sym == null)
            {
                sym = ResolveFamilySymbol(step.FamilyName, step.TypeName);
                if (sym == null)
                {
                    var catalog = new FamilyLibraryService(_doc);
                    sym = catalog.AutoLoadByName(step.FamilyName, step.TypeName, out var errMsg);
                    if (sym == null)
                    {
                        result.Warnings.Add($"RFA: family '{step.FamilyName}'/type '{step.TypeName}' not loaded and auto-load failed. {errMsg}");
                        return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
                    }
                    result.Warnings.Add($"RFA: auto-loaded '{step.FamilyName}'/type '{step.TypeName}' from library.");
                }
            }

            try
            {
                if (!sym.IsActive) { sym.Activate(); _doc.Regenerate(); }
                var level = _doc.GetElement(levelId) as Level;
                // The instance is inserted at the upstream origin, then turned and shifted below
                // so that the matching connector sits on it.
                var inst = _doc.Create.NewFamilyInstance(upstream.Origin, sym, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                if (inst == null) return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
                _doc.Regenerate();

                var ends = GetEndConnectorsAny(inst);
                // A family with fewer than two ends is returned without connectors. BuildChain
                // counts the part, reports it as not joined because there is no inlet to connect,
                // and stops for lack of an outlet.
                if (ends.Count < 2)
                {
                    result.Warnings.Add($"RFA '{sym.Family.Name}': {ends.Count} end connector(s); need 2.");
                    return System.Tuple.Create<Element, Connector, Connector>(inst, null, null);
                }

                double upDiamFt = 0;
                try { upDiamFt = upstream.Radius * 2.0; } catch { }

                // Dock the connector whose size matches the upstream, facing it.
                var dock = upDiamFt > 0
                    ? ends.OrderBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - upDiamFt)).First()
                    : ends[0];
                // The dock is the end nearest the upstream size, or the first end when the size is
                // unknown. It is turned to face opposite the upstream's outward direction, so the
                // two ports point at each other.
                var targetDockDir = -SafeOutward(upstream);
                OrientElementByConnector(inst, dock, targetDockDir);
                _doc.Regenerate();

                ends = GetEndConnectorsAny(inst);
                // After rotation the inlet is chosen first by how well it faces back toward the
                // upstream, then by size, then by distance, because the connector objects were
                // read again.
                Connector inlet = upDiamFt > 0
                    ? ends.OrderByDescending(c => SafeOutward(c).DotProduct(targetDockDir))
                          .ThenBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - upDiamFt))
                          .ThenBy(c => c.Origin.DistanceTo(upstream.Origin))
                          .First()
                    : ends.OrderByDescending(c => SafeOutward(c).DotProduct(targetDockDir))
                          .ThenBy(c => c.Origin.DistanceTo(upstream.Origin))
                          .First();

                var delta = upstream.Origin - inlet.Origin;
                if (delta.GetLength() > 1e-6)
                {
                    ElementTransformUtils.MoveElement(_doc, inst.Id, delta);
                    _doc.Regenerate();
                }

                // PickInlet drops the facing test. Once the part is seated, size match and
                // nearness to the upstream origin identify the inlet.
                Connector PickInlet(List<Connector> list) => upDiamFt > 0
                    ? list.OrderBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - upDiamFt))
                          .ThenBy(c => c.Origin.DistanceTo(upstream.Origin))
                          .First()
                    : list.OrderBy(c => c.Origin.DistanceTo(upstream.Origin)).First();

                ends = GetEndConnectorsAny(inst);
                inlet = PickInlet(ends);
                var outlet = ends.First(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, inlet));

                // TryAutoOrientOutletUp may roll the part in 90° steps about the inlet axis, which
                // moves the outlet, so the connectors are read once more afterwards.
                TryAutoOrientOutletUp(inst, inlet, outlet);

                ends = GetEndConnectorsAny(inst);
                inlet = PickInlet(ends);
                outlet = ends.First(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, inlet));

                return System.Tuple.Create<Element, Connector, Connector>(inst, inlet, outlet);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("RFA: " + ex.Message);
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }
        }

        private System.Tuple<Element, Connector, Connector> PlaceFabButton(
            FabricationServiceButton btn, int conditionIdx, Connector upstream, ElementId levelId, FabHeaderResult result)
        {
            // An explicit condition index is kept. -1 picks by upstream diameter, or condition 0
            // when the radius is unreadable or zero.
            int cond = conditionIdx;
            if (cond < 0)
            {
                double upDiam = 0;
                try { upDiam = upstream.Radius * 2.0; } catch { }
                cond = upDiam > 0 ? PickConditionForSize(btn, upDiam) : 0;
            }

            FabricationPart fp;
            try { fp = FabricationPart.Create(_doc, btn, Math.Max(0, cond), levelId); }
            catch (Exception ex)
            {
                result.Warnings.Add($"Create('{btn.Name}', cond={cond}): {ex.Message}");
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }
            if (fp == null)
            {
                result.Warnings.Add($"Create returned null for '{btn.Name}' cond={cond}.");
                return System.Tuple.Create<Element, Connector, Connector>(null, null, null);
            }

            double upRadius = 0;
            try { upRadius = upstream.Radius; } catch { }
            // The new part is sized to the upstream radius before its connectors are read, so the
            // size match below compares like with like. A zero radius skips sizing.
            ApplySizeByRadius(fp, upRadius, result);

            var ends = GetEndConnectorList(fp);
            if (ends.Count < 2)
            {
                result.Warnings.Add($"'{btn.Name}' cond={cond}: {ends.Count} end connector(s); need 2.");
                return System.Tuple.Create<Element, Connector, Connector>(fp, null, null);
            }

            double upDiamFt = 0;
            try { upDiamFt = upstream.Radius * 2.0; } catch { }

            Connector dock = ends[0];
            if (upDiamFt > 0)
            {
                var match = ends.OrderBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - upDiamFt)).FirstOrDefault();
                if (match != null) dock = match;
            }
            var targetDockDir = -SafeOutward(upstream);
            OrientElementByConnector(fp, dock, targetDockDir);
            _doc.Regenerate();

            // Prefer the connector on the same body connector as the upstream,
            // then the one facing it, then size, then distance.
            ends = GetEndConnectorList(fp);
            // Body connector ids come from the fabrication connector info, and the upstream's id
            // is -1 when it has none. In that case sameBody scores every end 0 and the facing test
            // decides. Example: an upstream on body connector 2 prefers an end that is also on
            // body connector 2.
            int upstreamBodyId = SafeBodyConnectorId(upstream);
            Func<Connector, int> sameBody = c => upstreamBodyId >= 0 && SafeBodyConnectorId(c) == upstreamBodyId ? 1 : 0;
            Connector inlet = upDiamFt > 0
                ? ends.OrderByDescending(sameBody)
                      .ThenByDescending(c => SafeOutward(c).DotProduct(targetDockDir))
                      .ThenBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - upDiamFt))
                      .ThenBy(c => c.Origin.DistanceTo(upstream.Origin))
                      .First()
                : ends.OrderByDescending(sameBody)
                      .ThenByDescending(c => SafeOutward(c).DotProduct(targetDockDir))
                      .ThenBy(c => c.Origin.DistanceTo(upstream.Origin))
                      .First();

            var delta = upstream.Origin - inlet.Origin;
            if (delta.GetLength() > 1e-6)
            {
                ElementTransformUtils.MoveElement(_doc, fp.Id, delta);
                _doc.Regenerate();
            }

            Connector PickInlet(List<Connector> list) => upDiamFt > 0
                ? list.OrderBy(c => Math.Abs((SafeRadius(c) ?? 0) * 2.0 - upDiamFt))
                      .ThenBy(c => c.Origin.DistanceTo(upstream.Origin))
                      .First()
                : list.OrderBy(c => c.Origin.DistanceTo(upstream.Origin)).First();

            ends = GetEndConnectorList(fp);
            inlet = PickInlet(ends);
            var outlet = ends.First(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, inlet));

            TryAutoOrientOutletUp(fp, inlet, outlet);

            ends = GetEndConnectorList(fp);
            inlet = PickInlet(ends);
            outlet = ends.First(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, inlet));

            return System.Tuple.Create<Element, Connector, Connector>(fp, inlet, outlet);
        }

        private void ApplySizeByRadius(FabricationPart part, double targetRadiusFt, FabHeaderResult result)
        {
            // Radii of 1e-6 ft or less, including the 0 used for an unknown upstream, leave the
            // part unsized.
            if (part == null || targetRadiusFt <= 1e-6) return;

            // Example: radius 0.0625 ft gives 0.0625 × 2 × 12 = 1.5 in, formatted as 1-1/2". That
            // string is written to the Product Entry parameter.
            string size = FormatPipeSize(targetRadiusFt * 2.0 * 12.0);
            try
            {
                var p = part.get_Parameter(BuiltInParameter.FABRICATION_PRODUCT_ENTRY);
                if (p != null && !p.IsReadOnly)
                {
                    p.Set(size);
                    _doc.Regenerate();
                }
            }
            catch (Exception ex)
            {
                result?.Warnings.Add("Set Product Entry to '" + size + "' failed: " + ex.Message);
            }

            // End connector radii are also set directly. Each connector's failure is ignored
            // separately, so one that refuses does not stop the rest.
            try
            {
                foreach (Connector c in part.ConnectorManager.Connectors)
                {
                    if (c.ConnectorType == ConnectorType.End)
                    {
                        try { c.Radius = targetRadiusFt; } catch { }
                    }
                }
                _doc.Regenerate();
            }
            catch { }
        }

        private static int PickConditionForSize(FabricationServiceButton btn, double targetDiamFt)
        {
            // Returns 0 for a null button, a non-positive size, an unreadable count or a single
            // condition.
            if (btn == null || targetDiamFt <= 0) return 0;

            int count;
            try { count = btn.ConditionCount; }
            catch { return 0; }
            if (count <= 1) return 0;

            int best = 0;
            double bestDiff = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                string desc = "";
                try { desc = btn.GetConditionDescription(i) ?? ""; } catch { }
                // Each condition's description is parsed for a maximum size, and that value is
                // compared directly with targetDiamFt. Infinite or non-positive values are
                // skipped, the nearest wins, and ties go to the lower index. Example: maxima 0.25,
                // 0.5 and 1.0 against 0.4 differ by 0.15, 0.1 and 0.6, so index 1 is returned.
                double maxSize = HangerConditionPicker.ParseMaxSizePublic(desc);
                if (double.IsInfinity(maxSize) || maxSize <= 0) continue;

                double diff = Math.Abs(maxSize - targetDiamFt);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }
            return best;
        }

        private bool TryCouple(Element prev, Element next, Connector prevConn, Connector nextConn, SteadyFabConnectService connSvc)
        {
            // Two fabrication parts are joined through SteadyFabConnectService.MoveConnect, and
            // its result is returned as it is. Only an exception from MoveConnect falls through to
            // the plain connector join.
            if (prev is FabricationPart prevFp && next is FabricationPart nextFp)
            {
                try { return connSvc.MoveConnect(prevFp, nextFp, true, false, null); }
                catch { /* fall back to a plain connector join */ }
            }

            // Without both connectors there is nothing to join, and BuildChain reports the part as
            // not joined.
            if (prevConn == null || nextConn == null) return false;

            using (var trans = new Transaction(_doc, "Connect to upstream"))
            {
                trans.Start();
                try
                {
                    // An end already joined elsewhere is not joined again, so an existing
                    // connection is never replaced.
                    if (prevConn.IsConnected || nextConn.IsConnected)
                    {
                        trans.RollBack();
                        return false;
                    }
                    nextConn.ConnectTo(prevConn);
                    // IsConnected is read back after ConnectTo to report whether the join took.
                    // The transaction is committed either way.
                    bool connected = nextConn.IsConnected;
                    trans.Commit();
                    return connected;
                }
                catch
                {
                    try { trans.RollBack(); } catch { }
                    return false;
                }
            }
        }

        /// <summary>
        /// Tags each piping end connector of the equipment with a role: the first In connector is
        /// Suction, the first Out is Discharge, and every other candidate is Other.
        /// includeConnected decides whether occupied ports are candidates.
        /// </summary>
        private static IList<(Connector, ConnectorRole)> IdentifyConnectorsForBuild(FamilyInstance eq, bool includeConnected)
        {
            var tagged = new List<(Connector, ConnectorRole)>();
            // Equipment with no MEP model or connector manager yields an empty list, which
            // CreateFabHeader skips.
            if (eq?.MEPModel?.ConnectorManager == null) return tagged;

            var candidates = new List<Connector>();
            foreach (Connector c in eq.MEPModel.ConnectorManager.Connectors)
            {
                if (c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainPiping
                    && (includeConnected || !c.IsConnected))
                    candidates.Add(c);
            }
            if (candidates.Count == 0) return tagged;

            Connector suction = null;
            Connector discharge = null;
            foreach (var c in candidates)
            {
                FlowDirectionType dir;
                try { dir = c.Direction; } catch { dir = FlowDirectionType.Bidirectional; }
                if (suction == null && dir == FlowDirectionType.In) suction = c;
                if (discharge == null && dir == FlowDirectionType.Out) discharge = c;
            }

            if (suction != null) tagged.Add((suction, ConnectorRole.Suction));
            if (discharge != null) tagged.Add((discharge, ConnectorRole.Discharge));

            // No flow directions on a two-port pump: lower port is suction.
            if (tagged.Count == 0 && candidates.Count == 2)
            {
                // Example: two Bidirectional ports at Z 1.0 and 2.5 become Suction (1.0) and
                // Discharge (2.5). With three undirected ports this rule does not apply, and all
                // three become Other.
                var byZ = candidates.OrderBy(c => c.Origin.Z).ToList();
                tagged.Add((byZ[0], ConnectorRole.Suction));
                tagged.Add((byZ[1], ConnectorRole.Discharge));
            }

            // Candidates not already tagged are added as Other, so each candidate appears once,
            // with Suction and Discharge first.
            foreach (var c in candidates)
            {
                if (!tagged.Any(r => FentaRel.Helpers.ConnectorHelper.IsSameConnector(r.Item1, c)))
                    tagged.Add((c, ConnectorRole.Other));
            }
            return tagged;
        }

        /// <summary>Follow an occupied connector along a straight run of parts
        /// from the same fabrication service to its first open end. Returns
        /// null when the run branches, leaves the service, or is too long.</summary>
        private Connector WalkToChainEnd(Connector startConn)
        {
            // A null or open start connector is returned unchanged, so callers can pass any
            // connector.
            if (startConn == null || !startConn.IsConnected) return startConn;

            // Holds the owner ids already crossed, so the walk never steps back into a part. The
            // walk is capped at 64 hops and 50 ft of travel.
            var visited = new HashSet<long>();
            var current = startConn;
            double walked = 0;
            int? serviceId = null;
            try { visited.Add(current.Owner.Id.Value); } catch { }

            for (int hop = 0; hop < 64; hop++)
            {
                Element neighbor = null;
                Connector neighborConn = null;
                try
                {
                    // The neighbour is the first referenced connector whose owner has not been
                    // visited yet.
                    foreach (Connector r in current.AllRefs)
                    {
                        if (r == null) continue;
                        long ownerId;
                        try { ownerId = r.Owner.Id.Value; } catch { continue; }
                        if (ownerId != current.Owner.Id.Value && !visited.Contains(ownerId))
                        {
                            neighbor = r.Owner;
                            neighborConn = r;
                            break;
                        }
                    }
                }
                catch { break; }

                if (neighbor == null) break;
                var fp = neighbor as FabricationPart;
                // The walk stops at any neighbour that is not a fabrication part. The first
                // fabrication neighbour fixes the service id, and a part from another service
                // stops the walk.
                if (fp == null) break;

                try
                {
                    if (!serviceId.HasValue) serviceId = fp.ServiceId;
                    else if (fp.ServiceId != serviceId.Value) break;
                }
                catch { break; }

                visited.Add(neighbor.Id.Value);

                var others = GetEndConnectorsAny(neighbor)
                    .Where(c => !FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, neighborConn))
                    .ToList();

                Connector next;
                // A part with exactly one other end continues through it. With none, next is null
                // and the walk returns null.
                if (others.Count <= 1)
                {
                    next = others.FirstOrDefault();
                }
                else
                {
                    // Straight-through only: exactly one connector opposite the entry.
                    XYZ entryDir;
                    try { entryDir = neighborConn.CoordinateSystem.BasisZ; } catch { break; }
                    next = null;
                    foreach (var c in others)
                    {
                        double dot;
                        try { dot = c.CoordinateSystem.BasisZ.DotProduct(entryDir); } catch { continue; }
                        // Only ends whose axis is nearly opposite the entry connector's axis count
                        // as straight-through: a dot product below -0.9, about 154° or more apart.
                        // Two such ends count as a branch and stop the walk.
                        if (dot < -0.9)
                        {
                            if (next != null) { next = null; break; }
                            next = c;
                        }
                    }
                }

                if (next == null) break;

                // Distance is summed from the connector entering each part to its exit. Example:
                // three 20 ft pipes reach 60 ft on the third hop, so the walk stops there and
                // returns null.
                try { walked += current.Origin.DistanceTo(next.Origin); } catch { break; }
                if (walked > 50) break;

                // The first unconnected exit is the open end returned to the caller.
                if (!next.IsConnected) return next;
                current = next;
            }
            return null;
        }

        private static IList<(Connector, ConnectorRole)> IdentifyConnectors(FamilyInstance eq)
        {
            return IdentifyConnectorsForBuild(eq, false);
        }

        /// <summary>
        /// Any role other than Suction or Discharge, including Other, uses DefaultChain. A null
        /// chain is returned as it is, and the connector is then skipped.
        /// </summary>
        private static IList<ChainStep> SelectChain(FabHeaderConfig cfg, ConnectorRole role)
        {
            switch (role)
            {
                case ConnectorRole.Suction: return cfg.SuctionChain;
                case ConnectorRole.Discharge: return cfg.DischargeChain;
                default: return cfg.DefaultChain;
            }
        }

        /// <summary>
        /// Keeps the input order, so the first kept service is the one ResolveStepService falls
        /// back to.
        /// </summary>
        private static IList<FabricationService> FilterMechanicalPipe(IList<FabricationService> all)
        {
            var filtered = new List<FabricationService>();
            if (all == null) return filtered;
            foreach (var svc in all)
            {
                if (IsMechanicalPipeService(svc)) filtered.Add(svc);
            }
            return filtered;
        }

        private static bool IsMechanicalPipeService(FabricationService svc)
        {
            // Matching is on the lower-cased name only. Exclusions are checked first, so "Domestic
            // Hot Water" is rejected by "domestic" before "hot water" can accept it. A name
            // matching no keyword is kept only if it starts with "mech:" or "mech ".
            if (svc?.Name == null) return false;
            string name = svc.Name.ToLowerInvariant();

            string[] excluded =
            {
                "duct", "hvac air", "supply air", "return air", "exhaust", "outside air",
                "sanitary", "waste", "vent ", "storm", "domestic", "vrf", "dx-vrf", "dx-(",
                " acr", "(acr", "refrigerant", "(bacr"
            };
            foreach (var word in excluded)
            {
                if (name.Contains(word)) return false;
            }

            string[] included =
            {
                "pipe", "piping", "hydronic", "chilled", "condenser", "heating hot water",
                "hot water", "glycol", "steam", "low pressure", "medium pressure", "high pressure",
                "process", "compressed air", "natural gas", "diesel", "fuel", "tower", "sump", "condensate"
            };
            foreach (var word in included)
            {
                if (name.Contains(word)) return true;
            }

            return name.StartsWith("mech:") || name.StartsWith("mech ");
        }

        /// <summary>
        /// Negative ids mean unset. Example: step id -1 with default 7 returns service 7 if it is
        /// in the list, else the first mechanical-piping service.
        /// </summary>
        private static FabricationService ResolveStepService(int stepServiceId, int defaultServiceId, IList<FabricationService> pipeSvcs)
        {
            if (pipeSvcs == null || pipeSvcs.Count == 0) return null;

            if (stepServiceId >= 0)
            {
                var byStep = pipeSvcs.FirstOrDefault(s => s.ServiceId == stepServiceId);
                if (byStep != null) return byStep;
            }
            if (defaultServiceId >= 0)
            {
                var byDefault = pipeSvcs.FirstOrDefault(s => s.ServiceId == defaultServiceId);
                if (byDefault != null) return byDefault;
            }
            return pipeSvcs[0];
        }

        /// <summary>
        /// The name match ignores case. The final fallback can return the default or first service
        /// even when the step named a service that is not in the list.
        /// </summary>
        private static FabricationService ResolveItmService(ItmStep step, int defaultServiceId, IList<FabricationService> pipeSvcs)
        {
            if (step == null || pipeSvcs == null || pipeSvcs.Count == 0) return null;

            if (step.ServiceId >= 0)
            {
                var byId = pipeSvcs.FirstOrDefault(s => s.ServiceId == step.ServiceId);
                if (byId != null) return byId;
            }
            if (!string.IsNullOrEmpty(step.ServiceName))
            {
                var byName = pipeSvcs.FirstOrDefault(s => string.Equals(SafeName(s), step.ServiceName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }
            return ResolveStepService(step.ServiceId, defaultServiceId, pipeSvcs);
        }

        /// <summary>Resolve an ITM step's button by stored palette/button
        /// indices, re-resolving by name when the indices no longer point at
        /// the named button. Never places a different part than named.</summary>
        private static FabricationServiceButton ResolveItmStepButton(FabricationService svc, ItmStep step, FabHeaderResult result)
        {
            if (svc == null || step == null) return null;

            FabricationServiceButton byIndex = null;
            // The indices are used only when both are 0 or more. A lookup that throws counts as
            // not found.
            if (step.PaletteIdx >= 0 && step.ButtonIdx >= 0)
            {
                try { byIndex = svc.GetButton(step.PaletteIdx, step.ButtonIdx); }
                catch { byIndex = null; }
            }

            // Without a button name the indices are the only identity, so whatever they point at
            // is used.
            if (string.IsNullOrEmpty(step.ButtonName))
            {
                if (byIndex == null)
                    result?.Warnings.Add($"ITM: button [{step.PaletteIdx},{step.ButtonIdx}] not found in '{SafeName(svc)}'.");
                return byIndex;
            }

            if (byIndex != null && string.Equals(byIndex.Name, step.ButtonName, StringComparison.OrdinalIgnoreCase))
                return byIndex;

            int paletteCount = 0;
            try { paletteCount = svc.PaletteCount; } catch { }

            // The name search scans every palette and button in order and takes the first match,
            // ignoring case.
            for (int p = 0; p < paletteCount; p++)
            {
                int buttonCount;
                try { buttonCount = svc.GetButtonCount(p); } catch { continue; }

                for (int b = 0; b < buttonCount; b++)
                {
                    FabricationServiceButton candidate;
                    try { candidate = svc.GetButton(p, b); } catch { continue; }

                    if (candidate?.Name != null && string.Equals(candidate.Name, step.ButtonName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (byIndex != null)
                            result?.Warnings.Add($"ITM: indices [{step.PaletteIdx},{step.ButtonIdx}] now point at '{byIndex.Name}' — re-resolved '{step.ButtonName}' by name at [{p},{b}].");
                        return candidate;
                    }
                }
            }

            if (byIndex != null)
                result?.Warnings.Add($"ITM: '{step.ButtonName}' not found in '{SafeName(svc)}' and stored indices point at '{byIndex.Name}' — refusing to place a different part.");
            else
                result?.Warnings.Add($"ITM: button '{step.ButtonName}' not found in service '{SafeName(svc)}'.");
            return null;
        }

        /// <summary>
        /// Returns an empty string when the service or its name cannot be read, so warning text and
        /// name comparisons do not throw.
        /// </summary>
        private static string SafeName(FabricationService svc)
        {
            try { return svc?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns null when the document has no levels, which CreateFabHeader reports as an
        /// unresolved level.
        /// </summary>
        private ElementId ResolveLevelId(ElementId configLevelId, FamilyInstance fallbackEq)
        {
            if (configLevelId != null && configLevelId != ElementId.InvalidElementId)
                return configLevelId;

            var eqLevel = fallbackEq?.LevelId;
            if (eqLevel != null && eqLevel != ElementId.InvalidElementId)
                return eqLevel;

            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .FirstOrDefault()?.Id;
        }

        /// <summary>Highest level at or below the point, else the lowest level.</summary>
        private ElementId ResolveLevelForPoint(ElementId configLevelId, XYZ origin)
        {
            if (configLevelId != null && configLevelId != ElementId.InvalidElementId)
                return configLevelId;

            var levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            if (levels.Count == 0) return null;

            // Levels are sorted by elevation, so the last one at or below origin.Z (with a 1e-6
            // tolerance) wins. Example: levels at 0, 10 and 20 ft with origin Z 12 give the 10 ft
            // level, and origin Z -3 keeps the lowest.
            var best = levels[0];
            foreach (var lev in levels)
            {
                if (lev.Elevation <= origin.Z + 1e-6) best = lev;
            }
            return best.Id;
        }

        private static IList<FabricationService> SafeGetLoadedServices(FabricationConfiguration cfg)
        {
            // An empty or failing loaded-services call falls back to all services. If that also
            // fails, an empty list is returned rather than an exception.
            try
            {
                var loaded = cfg.GetAllLoadedServices();
                if (loaded != null && loaded.Count > 0) return loaded;
            }
            catch { }

            try { return cfg.GetAllServices() ?? new List<FabricationService>(); }
            catch { return new List<FabricationService>(); }
        }

        /// <summary>Find the button whose name contains the keyword. For a
        /// straight-pipe keyword, buttons named like fittings or angled parts
        /// are rejected and ones naming "pipe" preferred.</summary>
        private static FabricationServiceButton ResolveButton(FabricationService svc, string keyword)
        {
            if (svc == null || string.IsNullOrEmpty(keyword)) return null;

            string kw = keyword.ToLowerInvariant();
            int paletteCount;
            try { paletteCount = svc.PaletteCount; }
            catch { return null; }

            // Straight-pipe filtering applies when the keyword contains "pipe" or "straight".
            // Other keywords give every matching button 100, so the first one found wins, since
            // only a strictly higher score replaces best.
            bool wantsStraight = kw.Contains("pipe") || kw.Contains("straight");
            string[] fittingWords =
            {
                "elbow", "tee ", "reducer", "flange", "cap", "valve", "weld neck", "field weld",
                "blind", "riser", "saddle", "nipple", "tap", "boss", "sweepolet", "weldolet", "olet"
            };

            FabricationServiceButton best = null;
            int bestScore = int.MinValue;
            for (int p = 0; p < paletteCount; p++)
            {
                int buttonCount;
                try { buttonCount = svc.GetButtonCount(p); } catch { continue; }

                for (int b = 0; b < buttonCount; b++)
                {
                    FabricationServiceButton btn;
                    try { btn = svc.GetButton(p, b); } catch { continue; }
                    if (btn?.Name == null) continue;

                    string name = btn.Name.ToLowerInvariant();
                    if (!name.Contains(kw)) continue;

                    // Example with keyword "straight": "Straight Pipe" scores 150, "Straight
                    // Flange" scores -900, and "90 Straight" also scores -900 from the angle
                    // pattern. Any score of 0 or less is rejected at the end, so only the first
                    // can be returned.
                    int score = 100;
                    if (wantsStraight)
                    {
                        if (name.Contains("pipe")) score += 50;
                        foreach (var word in fittingWords)
                        {
                            if (name.Contains(word)) score -= 1000;
                        }
                        if (System.Text.RegularExpressions.Regex.IsMatch(name, "\\b(?:90|45|22|11)\\b")) score -= 1000;
                    }

                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = btn;
                    }
                }
            }

            if (best == null || bestScore <= 0) return null;
            return best;
        }

        private FamilySymbol ResolveFamilySymbol(string familyName, string typeName)
        {
            // The family name match ignores case. A named type that is absent returns null rather
            // than another type, so callers move on to auto-loading. With no type name, the first
            // type collected is used.
            if (string.IsNullOrEmpty(familyName)) return null;

            var symbols = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s => string.Equals(s.Family.Name, familyName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (symbols.Count == 0) return null;

            if (!string.IsNullOrEmpty(typeName))
            {
                var byType = symbols.FirstOrDefault(s => string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));
                if (byType != null) return byType;
            }
            return string.IsNullOrEmpty(typeName) ? symbols[0] : null;
        }

        private static List<Connector> GetEndConnectorList(FabricationPart part)
        {
            var ends = new List<Connector>();
            try
            {
                if (part?.ConnectorManager == null) return ends;
                foreach (Connector c in part.ConnectorManager.Connectors)
                {
                    if (c.ConnectorType == ConnectorType.End) ends.Add(c);
                }
            }
            catch { }
            return ends;
        }

        /// <summary>
        /// Covers fabrication parts, family instances with an MEP model, and MEP curves such as
        /// pipes. Only End connectors are kept. Any other element gives an empty list, and an
        /// exception returns whatever was gathered so far.
        /// </summary>
        private static List<Connector> GetEndConnectorsAny(Element e)
        {
            var ends = new List<Connector>();
            try
            {
                ConnectorManager cm = null;
                if (e is FabricationPart fp)
                    cm = fp.ConnectorManager;
                else if (e is FamilyInstance fi && fi.MEPModel != null)
                    cm = fi.MEPModel.ConnectorManager;
                else if (e is MEPCurve curve)
                    cm = curve.ConnectorManager;

                if (cm == null) return ends;
                foreach (Connector c in cm.Connectors)
                {
                    if (c.ConnectorType == ConnectorType.End) ends.Add(c);
                }
            }
            catch { }
            return ends;
        }

        /// <summary>
        /// Finds a connector again on its owner by connector Id, after the element has been
        /// regenerated. Returns null when the id is missing or cannot be read.
        /// </summary>
        private static Connector RefreshConnector(Element owner, Connector stale)
        {
            if (owner == null || stale == null) return null;

            int id;
            try { id = stale.Id; }
            catch { return null; }

            foreach (var c in GetEndConnectorsAny(owner))
            {
                try
                {
                    if (c.Id == id) return c;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Rotate the element so the given connector's outward
        /// direction points along <paramref name="targetDir"/>.</summary>
        private void OrientElementByConnector(Element part, Connector connToFace, XYZ targetDir)
        {
            try
            {
                var current = SafeOutward(connToFace);
                var target = targetDir.Normalize();
                double dot = current.DotProduct(target);
                // Alignment within 1e-6 means no rotation. Otherwise the angle is the arccos of
                // the clamped dot product, and the axis is the cross product through the connector
                // origin. Example: facing (1, 0, 0) toward (0, 1, 0) gives dot 0, so a 90° turn
                // about +Z.
                if (Math.Abs(dot - 1.0) < 1e-6) return;

                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                double angle = Math.Acos(dot);

                var cross = current.CrossProduct(target);
                XYZ axisDir;
                if (cross.IsZeroLength())
                {
                    // Opposite directions: any perpendicular axis will do.
                    var helper = Math.Abs(current.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
                    axisDir = current.CrossProduct(helper);
                    if (axisDir.IsZeroLength()) axisDir = XYZ.BasisX;
                    axisDir = axisDir.Normalize();
                }
                else
                {
                    axisDir = cross.Normalize();
                }

                var pivot = connToFace.Origin;
                var axis = Line.CreateBound(pivot, pivot + axisDir);
                // Errors are swallowed, so a failed turn leaves the part as placed, and later
                // steps pick connectors from that pose.
                ElementTransformUtils.RotateElement(_doc, part.Id, axis, angle);
            }
            catch { }
        }

        private static void TrySetParam(FabricationPart part, string name, double valueFt)
        {
            try
            {
                var p = part != null ? FFParamCompat.GetFF(part, name) : null;
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    p.Set(valueFt);
            }
            catch { }
        }

        private static int SafeBodyConnectorId(Connector conn)
        {
            if (conn == null) return -1;
            try { return conn.GetFabricationConnectorInfo()?.BodyConnectorId ?? -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the connector's local Z axis, which points out of the connector. A null
        /// connector, a missing coordinate system or a zero axis gives +X.
        /// </summary>
        private static XYZ SafeOutward(Connector conn)
        {
            try
            {
                var z = conn != null ? conn.CoordinateSystem?.BasisZ : null;
                if (z != null && !z.IsZeroLength()) return z.Normalize();
            }
            catch { }
            return XYZ.BasisX;
        }

        /// <summary>
        /// Returns null when the radius cannot be read, for example on a connector that is not
        /// round. Size comparisons then treat it as 0.
        /// </summary>
        private static double? SafeRadius(Connector conn)
        {
            try { return conn == null ? (double?)null : conn.Radius; }
            catch { return null; }
        }

        /// <summary>
        /// Converts a radius in feet to a diameter in inches: radius 0.0833 ft gives 0.0833 × 2 ×
        /// 12 ≈ 2 in. NaN on failure makes AutoPickRfaType give up.
        /// </summary>
        private static double GetUpstreamDiamIn(Connector upstream)
        {
            try { return upstream.Radius * 2.0 * 12.0; }
            catch { return double.NaN; }
        }

        /// <summary>Pick the family type whose pump-side / pipe-side sizes best
        /// match the requested sizes (inches). Types whose larger size is below
        /// the pump side are heavily penalised.</summary>
        private FamilySymbol AutoPickRfaType(string familyName, double pumpSideIn, double pipeSideIn, FabHeaderResult result, RfaStep step = null)
        {
            // Sizes arrive in inches and are compared in feet against the type parameters.
            if (string.IsNullOrEmpty(familyName)) return null;
            if (double.IsNaN(pumpSideIn) || pumpSideIn <= 0) return null;
            if (double.IsNaN(pipeSideIn) || pipeSideIn <= 0) pipeSideIn = pumpSideIn;

            // The pump side is treated as the smaller size. A larger pump side is swapped with the
            // pipe side, with a warning.
            if (pipeSideIn < pumpSideIn)
            {
                result.Warnings.Add($"AutoPickRfaType: pipe={pipeSideIn:F2}\" < pump={pumpSideIn:F2}\" — violates rule, swapping.");
                double tmp = pipeSideIn;
                pipeSideIn = pumpSideIn;
                pumpSideIn = tmp;
            }

            // If the family is not in the document, one auto-load by name is tried before giving
            // up.
            Family family = FindFamily(familyName);
            if (family == null)
            {
                var catalog = new FamilyLibraryService(_doc);
                catalog.AutoLoadByName(familyName, null, out _);
                family = FindFamily(familyName);
                if (family == null)
                {
                    result.Warnings.Add("AutoPickRfaType: family '" + familyName + "' not found.");
                    return null;
                }
            }

            FamilySymbol best = null;
            double bestScore = double.MaxValue;
            double pumpFt = pumpSideIn / 12.0;
            double pipeFt = pipeSideIn / 12.0;

            // Size parameter pairs are tried in order, starting with the step's own named pair.
            // The first pair where both values read as numbers is used for a type.
            var pairNames = new List<(string, string)>();
            if (step != null && !string.IsNullOrEmpty(step.ParamSmallerSize) && !string.IsNullOrEmpty(step.ParamLargerSize))
                pairNames.Add((step.ParamSmallerSize, step.ParamLargerSize));
            pairNames.AddRange(new[]
            {
                ("Pump Connection", "System Connection"),
                ("Pump Side Size", "Pipe Side Size"),
                ("Outlet Size", "Inlet Size"),
                ("Suction Size", "Discharge Size"),
                ("Inlet Connection Size", "Outlet Connection Size"),
                ("Connection Size 1", "Connection Size 2"),
                ("Minimum Size", "Maximum Size")
            });

            string singleName = step?.ParamSingleSize;
            string[] singleNames = { "Nominal Diameter", "Connection Size", "Pipe Size", "Size" };

            foreach (var symId in family.GetFamilySymbolIds())
            {
                var sym = _doc.GetElement(symId) as FamilySymbol;
                if (sym == null) continue;

                // ParamEquals filters types first. Every listed parameter, read as text, must
                // equal its value ignoring case, or the type is skipped.
                if (step?.ParamEquals != null && step.ParamEquals.Count > 0)
                {
                    bool allMatch = true;
                    foreach (var kv in step.ParamEquals)
                    {
                        if (!string.Equals(ReadAnyParamAsString(FFParamCompat.GetFF(sym, kv.Key)), kv.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            allMatch = false;
                            break;
                        }
                    }
                    if (!allMatch) continue;
                }

                double small = double.NaN;
                double large = double.NaN;
                foreach (var (smallName, largeName) in pairNames)
                {
                    double s = ReadDoubleParam(sym, smallName);
                    double l = ReadDoubleParam(sym, largeName);
                    if (!double.IsNaN(s) && !double.IsNaN(l))
                    {
                        small = s;
                        large = l;
                        break;
                    }
                }

                // Without a pair, a single size is taken from the step's named parameter, then
                // from the common names, and used for both sides.
                if (double.IsNaN(small) || double.IsNaN(large))
                {
                    double single = double.NaN;
                    if (!string.IsNullOrEmpty(singleName)) single = ReadDoubleParam(sym, singleName);
                    if (double.IsNaN(single))
                    {
                        foreach (var name in singleNames)
                        {
                            single = ReadDoubleParam(sym, name);
                            if (!double.IsNaN(single)) break;
                        }
                    }
                    if (!double.IsNaN(single))
                    {
                        small = single;
                        large = single;
                    }
                }

                if (double.IsNaN(small) || double.IsNaN(large)) continue;

                if (small > large)
                {
                    double tmp = small;
                    small = large;
                    large = tmp;
                }

                // The score adds each side's distance from the request, plus 100 when the type's
                // larger size is below the pump side. Example: a 2" by 3" request (0.1667 / 0.25
                // ft) scores 0 for a 2 by 3 type, 0.125 for 1.5 by 2, and 100.21 for 1 by 1.5.
                double score = Math.Abs(small - pumpFt) + Math.Abs(large - pipeFt);
                if (large < pumpFt - 0.0001) score += 100;

                if (score < bestScore)
                {
                    bestScore = score;
                    best = sym;
                }
            }

            // A best score above 1/12 ft, a total mismatch of more than 1 in, still returns the
            // type but adds a warning. For the 1.5 by 2 type above, 0.125 ft shows as 1.50 in.
            if (best != null && bestScore > 1.0 / 12.0)
                result.Warnings.Add($"AutoPickRfaType: best match '{best.Name}' has size mismatch (score={bestScore * 12:F2}\"). Requested pump={pumpSideIn:F2}\" pipe={pipeSideIn:F2}\".");

            return best;
        }

        private Family FindFamily(string familyName)
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The lookup goes through FFParamCompat.GetFF. Doubles are returned in internal units and
        /// integers as numbers. Strings count only when double.TryParse accepts them in the current
        /// culture. Anything else gives NaN.
        /// </summary>
        private static double ReadDoubleParam(Element e, string name)
        {
            try
            {
                var p = e != null ? FFParamCompat.GetFF(e, name) : null;
                if (p == null) return double.NaN;
                if (p.StorageType == StorageType.Double) return p.AsDouble();
                if (p.StorageType == StorageType.Integer) return p.AsInteger();
                if (p.StorageType == StorageType.String && double.TryParse(p.AsString(), out var parsed)) return parsed;
            }
            catch { }
            return double.NaN;
        }

        /// <summary>
        /// Strings fall back to the display value. Doubles use the display value, with units, first
        /// and the raw number second. Ids are returned as their numeric value. ParamEquals values
        /// must match these text forms.
        /// </summary>
        private static string ReadAnyParamAsString(Parameter p)
        {
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString() ?? p.AsValueString();
                    case StorageType.Integer:
                        return p.AsInteger().ToString();
                    case StorageType.Double:
                        return p.AsValueString() ?? p.AsDouble().ToString("0.######");
                    case StorageType.ElementId:
                        var id = p.AsElementId();
                        return id == null ? null : id.Value.ToString();
                }
            }
            catch { }
            return null;
        }

        private void SetFabLength(FabricationPart fp, double lengthFt, FabHeaderResult result)
        {
            // The first fabrication dimension whose name contains "length" and accepts the value
            // ends the method. A failing dimension adds a warning and the next one is tried. Only
            // when none succeeds is a writable double "Length" parameter set.
            if (fp == null || lengthFt <= 0) return;

            try
            {
                foreach (var dim in fp.GetDimensions())
                {
                    if (dim?.Name == null || dim.Name.IndexOf("length", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try
                    {
                        fp.SetDimensionValue(dim, lengthFt);
                        return;
                    }
                    catch (Exception ex)
                    {
                        result?.Warnings.Add($"SetDimensionValue('{dim.Name}', {lengthFt}ft): {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                result?.Warnings.Add("GetDimensions: " + ex.Message);
            }

            try
            {
                var p = FFParamCompat.GetFF(fp, "Length");
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    p.Set(lengthFt);
            }
            catch { }
        }

        /// <summary>Roll the part about its dock axis in 90° steps and keep the
        /// roll that puts the other connector highest.</summary>
        private void TryAutoOrientOutletUp(Element part, Connector dock, Connector other)
        {
            if (part == null || dock == null || other == null) return;
            try
            {
                var axisDir = SafeOutward(dock);
                if (axisDir.IsZeroLength()) return;
                var axis = Line.CreateBound(dock.Origin, dock.Origin + axisDir);

                // Tries cumulative rolls of 90°, 180° and 270° about the dock axis, recording
                // which one lifts the first non-dock end highest. A roll must raise it by more
                // than 0.01 ft over the best so far, so 0° wins ties.
                double bestZ = other.Origin.Z;
                double bestDeg = 0;
                double totalDeg = 0;
                foreach (double stepDeg in new[] { 90.0, 90.0, 90.0 })
                {
                    ElementTransformUtils.RotateElement(_doc, part.Id, axis, stepDeg * Math.PI / 180.0);
                    _doc.Regenerate();
                    totalDeg += stepDeg;

                    Connector outlet = null;
                    foreach (var c in GetEndConnectorsAny(part))
                    {
                        if (!FentaRel.Helpers.ConnectorHelper.IsSameConnector(c, dock))
                        {
                            outlet = c;
                            break;
                        }
                    }
                    if (outlet != null && outlet.Origin.Z > bestZ + 0.01)
                    {
                        bestZ = outlet.Origin.Z;
                        bestDeg = totalDeg;
                    }
                }

                // Undoing all three trial rolls in one turn returns the part to its starting pose
                // before the winning roll is applied.
                ElementTransformUtils.RotateElement(_doc, part.Id, axis, -totalDeg * Math.PI / 180.0);
                _doc.Regenerate();

                if (bestDeg > 1)
                {
                    ElementTransformUtils.RotateElement(_doc, part.Id, axis, bestDeg * Math.PI / 180.0);
                    _doc.Regenerate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Diameters within 0.01 in of a standard nominal size get its label. Others are printed
        /// with up to two decimals, for example 2.3 in gives 2.3".
        /// </summary>
        private static string FormatPipeSize(double diamIn)
        {
            var sizes = new (double Inches, string Label)[]
            {
                (0.125, "1/8\""), (0.25, "1/4\""), (0.375, "3/8\""), (0.5, "1/2\""), (0.75, "3/4\""),
                (1.0, "1\""), (1.25, "1-1/4\""), (1.5, "1-1/2\""), (2.0, "2\""), (2.5, "2-1/2\""),
                (3.0, "3\""), (3.5, "3-1/2\""), (4.0, "4\""), (5.0, "5\""), (6.0, "6\""),
                (8.0, "8\""), (10.0, "10\""), (12.0, "12\""), (14.0, "14\""), (16.0, "16\""),
                (18.0, "18\""), (20.0, "20\""), (24.0, "24\""), (30.0, "30\""), (36.0, "36\"")
            };
            foreach (var (inches, label) in sizes)
            {
                if (Math.Abs(diamIn - inches) < 0.01) return label;
            }
            return diamIn.ToString("0.##") + "\"";
        }

        #endregion

        #region Header parameters

        /// <summary>
        /// Curves are sampled at normalized parameter 0.5, their midpoint. Any other location kind
        /// gives null, which callers treat as an unknown position.
        /// </summary>
        private static XYZ GetPosition(Element element)
        {
            if (element.Location is LocationPoint lp) return lp.Point;
            if (element.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
            return null;
        }

        /// <summary>
        /// Rotation of a point-based instance about Z, in radians. Anything else counts as
        /// unrotated.
        /// </summary>
        private static double GetRotation(FamilyInstance fi)
        {
            if (fi.Location is LocationPoint lp) return lp.Rotation;
            return 0;
        }

        /// <summary>
        /// Extents come from the equipment's bounding box in the service's view and are written to
        /// the FentaRel_Header_Width, _Height and _Depth parameters on the equipment. A missing box
        /// or any error leaves them unchanged.
        /// </summary>
        private void ApplyAutoScale(DirectShape header, FamilyInstance equipment, HeaderConfig config)
        {
            try
            {
                var bb = equipment.get_BoundingBox(_view);
                if (bb == null) return;

                double width = bb.Max.X - bb.Min.X;
                double depth = bb.Max.Y - bb.Min.Y;
                double height = bb.Max.Z - bb.Min.Z;

                SetParamDouble(equipment, "FentaRel_Header_Width", width);
                SetParamDouble(equipment, "FentaRel_Header_Height", height);
                SetParamDouble(equipment, "FentaRel_Header_Depth", depth);
            }
            catch { }
        }

        /// <summary>
        /// Only positive integers count as an id. A missing, empty or unreadable parameter gives
        /// InvalidElementId.
        /// </summary>
        private ElementId ReadHeaderId(Element equipment)
        {
            try
            {
                var p = FFParamCompat.GetFF(equipment, "FentaRel_Header_Id");
                if (p != null && p.HasValue)
                {
                    int id = p.AsInteger();
                    if (id > 0) return new ElementId(id);
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private void WriteHeaderId(Element equipment, ElementId headerId)
        {
            try
            {
                var p = FFParamCompat.GetFF(equipment, "FentaRel_Header_Id");
                if (p == null || p.IsReadOnly) return;

                // The parameter holds a 32-bit integer, so ids outside int range are not written
                // and the previous value stays. InvalidElementId is written as -1, which
                // ReadHeaderId reads back as no header.
                long value = headerId.Value;
                if (value > int.MaxValue || value < int.MinValue) return;
                p.Set((int)value);
            }
            catch { }
        }

        /// <summary>
        /// A null version is written as "1.0".
        /// </summary>
        private void WriteHeaderVersion(Element equipment, string version)
        {
            try
            {
                var p = FFParamCompat.GetFF(equipment, "FentaRel_Header_Version");
                if (p != null && !p.IsReadOnly) p.Set(version ?? "1.0");
            }
            catch { }
        }

        /// <summary>
        /// A missing or empty flag reads as enabled, so equipment with an id but no flag value
        /// keeps its header during refresh.
        /// </summary>
        private bool ReadHeaderEnabled(Element equipment)
        {
            try
            {
                var p = FFParamCompat.GetFF(equipment, "FentaRel_Header_Enabled");
                if (p != null && p.HasValue) return p.AsInteger() == 1;
            }
            catch { }
            return true;
        }

        private void WriteHeaderEnabled(Element equipment, bool enabled)
        {
            try
            {
                var p = FFParamCompat.GetFF(equipment, "FentaRel_Header_Enabled");
                if (p != null && !p.IsReadOnly) p.Set(enabled ? 1 : 0);
            }
            catch { }
        }

        private static void SetParamDouble(Element element, string paramName, double value)
        {
            try
            {
                var p = FFParamCompat.GetFF(element, paramName);
                if (p != null && !p.IsReadOnly) p.Set(value);
            }
            catch { }
        }

        /// <summary>
        /// Appends one CSV row per call to a file named by today's date, writing the column row
        /// only when the file is new. Any I/O or other error is swallowed, so auditing does not
        /// change the outcome of header creation.
        /// </summary>
        private static void LogAudit(FamilyInstance equipment, DirectShape header, ComponentType componentType, HeaderConfig config, bool success, string errorMessage)
        {
            try
            {
                if (!System.IO.Directory.Exists(AuditDir))
                    System.IO.Directory.CreateDirectory(AuditDir);

                string path = System.IO.Path.Combine(AuditDir, $"header_audit_{DateTime.Now:yyyy-MM-dd}.csv");
                bool writeHeader = !System.IO.File.Exists(path);

                using (var writer = new System.IO.StreamWriter(path, true))
                {
                    if (writeHeader)
                        writer.WriteLine("Timestamp,EquipmentId,FamilyName,DirectShapeId,Version,ComponentType,OffsetX,OffsetY,OffsetZ,Rotation,AutoScale,Success,ErrorMessage");

                    string familyName = "";
                    try { familyName = equipment?.Symbol?.Family?.Name ?? ""; } catch { }

                    // Ids are written as numbers. Offsets and rotation use three decimals in the
                    // invariant culture, so the decimal separator cannot clash with the comma
                    // delimiter. Family name, version and error text pass through CsvEscape.
                    var fields = new[]
                    {
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        equipment?.Id?.Value.ToString() ?? "",
                        CsvEscape(familyName),
                        header?.Id?.Value.ToString() ?? "",
                        CsvEscape(config.Version ?? ""),
                        componentType.ToString(),
                        config.OffsetX.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                        config.OffsetY.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                        config.OffsetZ.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                        config.Rotation.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                        config.AutoScale ? "Yes" : "No",
                        success ? "Success" : "Failed",
                        CsvEscape(errorMessage ?? "")
                    };
                    writer.WriteLine(string.Join(",", fields));
                }
            }
            catch { }
        }

        /// <summary>
        /// Quotes a field that contains a comma, quote or newline, and doubles any inner quotes.
        /// Example: a,b becomes "a,b", and 6" pump becomes "6"" pump".
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        #endregion
    }
}
