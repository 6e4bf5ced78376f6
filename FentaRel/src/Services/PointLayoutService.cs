/*
 * Places layout-point family instances in a Revit document and exports them as point files, a
 * filtered DWG background or a view thumbnail. ReadLayoutRods builds rod markers from fabrication
 * hangers, catalog DirectShape hangers or stored rack supports. WriteRodPoint writes them with a
 * rod metadata stamp in Comments and an identity Mark. Sleeve, part and control points get a
 * pipe-delimited FentaRel|LpPoint stamp instead. Every placement goes through PlacePointAtWorld,
 * which corrects where the instance settles inside a subtransaction, so callers need an open
 * transaction. Export gathers stamped points into rows and checks rod markers against their
 * sources through an index cached between BeginRodPointExportValidation and
 * EndRodPointExportValidation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using FentaRel.Services;
using FentaRel.Services.Hangers;
using FentaRel.UI;
using Newtonsoft.Json.Linq;
using ArgumentNullException = System.ArgumentNullException;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services
{
    /// <summary>
    /// Layout controller for FentaRel.
    /// Handles: hanger rod points, manual rod points, LP point placement at sleeves and parts,
    /// control points, plan/section/active-view export to CAD background, LP point export
    /// (CSV/TXT/XML/DXF/COGO/Hilti/Trimble), parameter writes, and thumbnail generation.
    /// </summary>
    public class PointLayoutService
    {
        // ------------------------------------------------------------
        // Rod layout points (fabrication rack anchors + manual placement)
        // ------------------------------------------------------------
        private sealed class LayoutRodSource
        {
            /// <summary>
            /// The validated rod record built by CreateRodMetadata; its anchor is the exact rod
            /// point and its display position is that anchor lowered by the marker drop.
            /// </summary>
            internal RodLayoutMetadata Metadata;
            /// <summary>
            /// Level the marker is hosted on: the hanger's, its host's or supported pipe's level,
            /// else the level at or below the rod's lower end.
            /// </summary>
            internal Level Level;
            /// <summary>
            /// Service name already passed through CleanStampToken so it cannot break the
            /// pipe-delimited stamp; empty when no host element is known.
            /// </summary>
            internal string Service;
        }

        /// <summary>Spatial index of rod anchors already covered by a layout point.
        /// A lookup checks the point's cell and its direct neighbours.</summary>
        private sealed class RodAnchorCoverage
        {
            /// <summary>
            /// Buckets a point into a cube of side 1e-06 ft by flooring each coordinate; for
            /// example X = 0.0000025 gives cell index 2 and X = -0.0000001 gives -1, because
            /// Math.Floor rounds toward negative infinity.
            /// </summary>
            private static (double, double, double) Cell(XYZ point)
                => (Math.Floor(point.X / 1e-06),
                    Math.Floor(point.Y / 1e-06),
                    Math.Floor(point.Z / 1e-06));

            /// <summary>
            /// Appends without deduplication, so a bucket may hold several points that are equal
            /// within tolerance; Contains only needs one of them to match.
            /// </summary>
            internal void Add(XYZ point)
            {
                var key = Cell(point);
                // Creates the bucket on first use and stores it in the dictionary in the same
                // statement, so the Add below always has a list.
                if (!cells.TryGetValue(key, out var bucket))
                    cells[key] = bucket = new List<XYZ>();
                bucket.Add(point);
            }

            /// <summary>
            /// Answers whether any stored point matches the query within the tolerance of
            /// LayoutPointAtTarget.
            /// </summary>
            internal bool Contains(XYZ point)
            {
                var key = Cell(point);
                // Scans the 3 x 3 x 3 block of cells around the query cell, so a stored point that
                // lies just across a cell boundary from the query is still compared rather than
                // missed.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (cells.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var bucket)
                                && bucket.Any(existing => PointLayoutService.LayoutPointAtTarget(existing, point)))
                                return true;
                        }
                return false;
            }

            /// <summary>
            /// Maps a cell index triple to the points recorded in that cell; the indexes stay
            /// doubles because they come straight from Math.Floor on doubles.
            /// </summary>
            private readonly Dictionary<(double X, double Y, double Z), List<XYZ>> cells
                = new Dictionary<(double X, double Y, double Z), List<XYZ>>();
        }

        /// <summary>
        /// Rod-point identity index cached between BeginRodPointExportValidation and
        /// EndRodPointExportValidation so TryResolveRodPointForExport does not rescan the document
        /// for every point; null means no bracket is open and each lookup reads a fresh index.
        /// </summary>
        private Dictionary<string, List<FamilyInstance>> _rodExportPointIndex;
        /// <summary>
        /// Source ids whose rod stamps could not be parsed, captured together with the cached
        /// index; a rod point naming one of these sources is refused at export.
        /// </summary>
        private HashSet<string> _rodExportCorruptSources;

        /// <summary>
        /// Counters and messages shared by the rod-placement methods. PointsSkipped counts both
        /// single rods and whole hangers that failed, Warnings hold non-fatal notes such as
        /// unattached rods or unsupported hangers, and Error holds the first error or a summary
        /// when Ok is false.
        /// </summary>
        public sealed class RodLayoutPlaceResult
        {
            public bool Ok { get; set; }
            public int PointsPlaced { get; set; }
            public int PointsUpdated { get; set; }
            public int HangersScanned { get; set; }
            public int PointsSkipped { get; set; }
            /// <summary>
            /// Rods that already had a marker with the same identity key; such markers are left
            /// exactly where they are.
            /// </summary>
            public int PointsExisting { get; set; }
            /// <summary>
            /// Rods whose anchor already held another layout point within tolerance, so no marker
            /// was added for them.
            /// </summary>
            public int PointsCovered { get; set; }
            /// <summary>
            /// Hangers rejected with NotSupportedException; these are reported as warnings, not
            /// errors.
            /// </summary>
            public int UnsupportedHangers { get; set; }
            public List<string> Errors { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
            public List<ElementId> PointIds { get; set; } = new List<ElementId>();
            public string Error { get; set; } = "";
        }

        /// <summary>Return every layout-eligible hanger in the document.</summary>
        internal static IList<ElementId> CollectLayoutHangers(Document doc)
        {
            var result = new List<ElementId>();
            // Scans every non-type element once; each element is taken by the first rule that
            // matches and then skipped, so no id is added twice.
            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            foreach (var element in collector)
            {
                // Fabrication parts count only when the API reports them as hangers; other
                // fabrication pipework is ignored.
                if (element is FabricationPart fabHanger && fabHanger.IsAHanger())
                {
                    result.Add(element.Id);
                    continue;
                }

                // DirectShapes qualify by the catalog application id, or when the rack storage
                // reports that it owns them.
                if (element is DirectShape directShape &&
                    (directShape.ApplicationId == "FentaRel.SolidCatalogHanger" ||
                     DirectShapeRackStorage.IsOwned(directShape)))
                {
                    result.Add(element.Id);
                    continue;
                }

                // Plain family instances qualify only through a Comments stamp that begins with
                // FentaRel|Hanger|, compared case-sensitively.
                if (element is FamilyInstance fi)
                {
                    var comments = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    if (comments.StartsWith("FentaRel|Hanger|", StringComparison.Ordinal))
                        result.Add(element.Id);
                }
            }
            return result;
        }

        /// <summary>Read the rod sources of one hanger. Unsupported or inconsistent
        /// geometry is rejected before any point is written.</summary>
        private IList<LayoutRodSource> ReadLayoutRods(Element hanger, double drop)
        {
            // A null hanger is reported with a user message rather than a NullReferenceException,
            // because callers turn the message into a per-hanger error.
            if (hanger == null) throw new InvalidOperationException("The source hanger is missing.");
            var sources = new List<LayoutRodSource>();
            // The hanger's own level is the first fallback; each branch may replace it with a
            // host's level, and only when both are missing is a level derived from rod geometry.
            Level fallbackLevel = _doc.GetElement(hanger.LevelId) as Level;
            if (hanger is FabricationPart fabHanger && fabHanger.IsAHanger())
            {
                // The hosted info is disposed right after the host id is read; a host level that
                // resolves to a Level overrides the hanger's own level.
                using (var hosted = fabHanger.GetHostedInfo())
                {
                    var host = hosted == null ? null : _doc.GetElement(hosted.HostId);
                    fallbackLevel = host == null
                        ? fallbackLevel
                        : _doc.GetElement(host.LevelId) as Level ?? fallbackLevel;
                }
                using (var rodInfo = fabHanger.GetRodInfo())
                {
                    // A hanger with zero rods would yield no sources at all, so it is rejected
                    // outright instead of silently producing no points.
                    if (rodInfo == null || rodInfo.RodCount == 0)
                        throw new InvalidOperationException("The hanger has no readable rods.");
                    for (int i = 0; i < rodInfo.RodCount; i++)
                    {
                        // Each rod becomes one source whose anchor is the rod end position and
                        // whose display point lies the drop distance below it.
                        var metadata = CreateRodMetadata(
                            rodInfo.GetRodEndPosition(i), rodInfo.GetRodLength(i), drop);
                        metadata.SourceMode = "fabrication";
                        metadata.HangerUniqueId = hanger.UniqueId;
                        metadata.RodIndex = i;
                        metadata.SourceRodCount = rodInfo.RodCount;
                        metadata.StructureExtensionFeet = rodInfo.GetRodStructureExtension(i);
                        metadata.IsAttachedToStructure = rodInfo.IsAttachedToStructure;
                        // Validate runs after every identity field is set, so a rod with a
                        // nonfinite or inconsistent value throws here and no source from this
                        // hanger is returned.
                        metadata.Validate();
                        // The derived level is the highest at or below the rod's lower end; for
                        // example an anchor at Z = 20 ft with an 8 ft rod looks at or below about
                        // 12 ft. Service for fabrication hangers is read from the hanger itself.
                        sources.Add(new LayoutRodSource
                        {
                            Metadata = metadata,
                            Level = fallbackLevel ?? ResolveLevelForZ(
                                metadata.AnchorZ - metadata.RodLengthFeet),
                            Service = CleanStampToken(ResolveMepServiceName(hanger))
                        });
                    }
                }
                return sources;
            }

            // Anything that is neither a fabrication hanger nor a DirectShape throws
            // NotSupportedException, which PlaceMissingHangerPoints counts as an
            // unsupported-hanger warning rather than an error.
            if (!(hanger is DirectShape directShape))
                throw new NotSupportedException(
                    "This hanger family has no verified rod anchor references; use manual rod placement.");

            if (directShape.ApplicationId == "FentaRel.SolidCatalogHanger")
            {
                // Catalog hanger state is saved JSON; a missing state, a recorded review reason or
                // a pose that no longer matches the saved one stops layout for this hanger.
                var catalogCommand = SolidCatalogHangerService.ReadState(directShape);
                if (catalogCommand == null || catalogCommand["reviewReason"] != null ||
                    SolidCatalogHangerService.PoseChanged(directShape, catalogCommand))
                    throw new InvalidOperationException(
                        "The catalog hanger's saved geometry needs review before layout.");
                // The host is found by its stored unique id; a missing id becomes an empty string,
                // which resolves to no element and keeps the fallback level.
                var catalogHost = _doc.GetElement((string)catalogCommand["hostUniqueId"] ?? "");
                fallbackLevel = catalogHost == null
                    ? fallbackLevel
                    : _doc.GetElement(catalogHost.LevelId) as Level ?? fallbackLevel;
                var catalogRodData = catalogCommand["rodData"] as JObject;
                var catalogSegments = catalogRodData?["segments"] as JArray;
                // The segment list is only checked for presence; the anchor and the total length
                // come from separate saved fields below.
                if (catalogSegments == null || catalogSegments.Count == 0)
                    throw new InvalidOperationException(
                        "The catalog hanger has no verified rod geometry.");
                // A catalog hanger always yields exactly one rod at index 0, anchored at the saved
                // rod end with the saved total rod length.
                var metadata = CreateRodMetadata(
                    LayoutPoint(catalogCommand["rodEndFeet"]),
                    (double)catalogCommand["totalRodLengthFeet"], drop);
                metadata.SourceMode = "solidCatalog";
                metadata.HangerUniqueId = directShape.UniqueId;
                metadata.RodIndex = 0;
                metadata.SourceRodCount = 1;
                // Attachment is true only for that exact placement state string; any other or
                // missing value counts as unattached.
                metadata.IsAttachedToStructure =
                    (string)catalogRodData["placementState"] == "structure-face-attached";
                metadata.Validate();
                // Catalog rods take their service from the host element, or stay empty when the
                // host is gone.
                sources.Add(new LayoutRodSource
                {
                    Metadata = metadata,
                    Level = fallbackLevel ?? ResolveLevelForZ(
                        metadata.AnchorZ - metadata.RodLengthFeet),
                    Service = catalogHost == null
                        ? "" : CleanStampToken(ResolveMepServiceName(catalogHost))
                });
                return sources;
            }

            // A DirectShape that is neither a catalog hanger nor owned by the rack storage has no
            // readable anchors.
            if (!DirectShapeRackStorage.IsOwned(directShape))
                throw new NotSupportedException(
                    "This support has no verified rod anchor references.");
            var rackCommand = DirectShapeRackStorage.Read(directShape);
            // Supported pipe identities must be present; they also drive the stored-recipe check
            // and the host lookup below.
            var pipeIds = rackCommand["pipeUids"] as JArray;
            if (pipeIds == null)
                throw new InvalidOperationException(
                    "The rack has no verified supported pipe identities.");
            // Verify the saved recipe before deriving geometry from it.
            DirectShapeRackGeometry.VerifyStoredRecipe(
                directShape, pipeIds.Values<string>());
            // The first supported pipe that still exists acts as the rack's host for level and
            // service; deleted pipes are skipped.
            var rackHost = pipeIds == null ? null : pipeIds
                .Select(id => _doc.GetElement((string)id))
                .FirstOrDefault(element => element != null);
            fallbackLevel = rackHost == null
                ? fallbackLevel
                : _doc.GetElement(rackHost.LevelId) as Level ?? fallbackLevel;
            // Anchors are optional; when present, each one is matched to a rod through its
            // rodIndex field.
            var anchors = rackCommand["anchors"] as JArray;
            var tops = (JArray)rackCommand["rodTops"];
            var lengths = (JArray)rackCommand["rodLengthsFeet"];
            // The rod count comes from the stored length list; rodTops is indexed in parallel with
            // it, one entry per rod.
            for (int i = 0; i < lengths.Count; i++)
            {
                // SingleOrDefault makes two anchors with the same rodIndex throw, which fails the
                // whole hanger instead of picking one of them.
                var anchor = anchors == null
                    ? null
                    : anchors.OfType<JObject>()
                        .SingleOrDefault(a => (int)a["rodIndex"] == i);
                // A stored anchor position wins over the rod top; for example rod 1 with an anchor
                // uses that anchor's position, while rod 2 without one uses rodTops[2].
                var metadata = CreateRodMetadata(
                    LayoutPoint(anchor?["position"] ?? tops[i]),
                    (double)lengths[i], drop);
                metadata.SourceMode = "directShapeRack";
                metadata.HangerUniqueId = directShape.UniqueId;
                metadata.RodIndex = i;
                metadata.SourceRodCount = lengths.Count;
                // A rack rod counts as attached to structure exactly when it has a stored anchor.
                metadata.IsAttachedToStructure = anchor != null;
                metadata.Validate();
                sources.Add(new LayoutRodSource
                {
                    Metadata = metadata,
                    Level = fallbackLevel ?? ResolveLevelForZ(
                        metadata.AnchorZ - metadata.RodLengthFeet),
                    Service = rackHost == null
                        ? "" : CleanStampToken(ResolveMepServiceName(rackHost))
                });
            }
            return sources;
        }

        /// <summary>
        /// Converts a saved [x, y, z] JSON array in feet to an XYZ; anything other than a
        /// three-element array, or a nonfinite coordinate, throws.
        /// </summary>
        private static XYZ LayoutPoint(JToken token)
        {
            var values = token as JArray;
            if (values == null || values.Count != 3)
                throw new InvalidOperationException("The saved rod anchor is unavailable.");
            var point = new XYZ((double)values[0], (double)values[1], (double)values[2]);
            RequireFiniteLayoutCoordinate(point);
            return point;
        }

        /// <summary>Add a rod marker for each rod of the given hangers that has
        /// none yet. Existing markers and covered anchors are counted, never rewritten.</summary>
        public RodLayoutPlaceResult PlaceMissingHangerPoints(
            IList<ElementId> hangerIds,
            double displayDropFeet = 1.0 / 12.0)
        {
            // Clears any cached export index left from an earlier call so the coverage pass below
            // starts from current data.
            EndRodPointExportValidation();
            var result = new RodLayoutPlaceResult();
            // The drop only lowers the visible marker; zero is allowed, while negative, NaN or
            // infinite values are refused before anything is read.
            if (!RodLayoutMetadata.Finite(displayDropFeet) || displayDropFeet < 0.0)
            {
                result.Error = "The marker drop must be finite and nonnegative.";
                return result;
            }
            // Read existing rod points before resolving the point family.
            var rodPoints = ReadRodPointIndex(out var corruptRodSources);
            var exactCoverage = new RodAnchorCoverage();
            FamilySymbol lpSym = null;
            // Opens the cached index so every TryResolveRodPointForExport call below reuses one
            // scan; the finally block closes it even when a regeneration failure propagates.
            BeginRodPointExportValidation();
            try
            {
                // Collect the anchors already covered by existing layout points.
                foreach (var existingPoint in new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    // Every FentaRel layout point contributes at most one location to exact
                    // coverage, and all of them are collected before any new marker is written.
                    var existingStamp = existingPoint.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                    // Only stamps that begin with FentaRel|LpPoint|, ignoring case, take part in
                    // coverage.
                    if (!(existingStamp ?? "").StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Any failure while reading one existing point, such as a rod marker whose
                    // source changed, leaves that point out of coverage; only regeneration
                    // failures escape.
                    try
                    {
                        // A rod marker that still validates against its source contributes its
                        // stored anchor, not its lowered marker position.
                        if (TryResolveRodPointForExport(existingPoint, out var existingAnchor, out var existingRod))
                            exactCoverage.Add(existingAnchor);
                        else
                        {
                            // When the point is not a rod marker, it is covered at its own
                            // location, but only if its stamp has at least the code segment.
                            var parts = existingStamp.Split('|');
                            // Other layout points count at their own location.
                            if (parts.Length < 4)
                                continue;
                            var location = existingPoint.Location as LocationPoint;
                            if (location?.Point != null)
                            {
                                RequireFiniteLayoutCoordinate(location.Point);
                                exactCoverage.Add(location.Point);
                            }
                        }
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch { }
                }
                // Duplicate ids are scanned once; a null list scans nothing, which yields Ok with
                // every counter at zero.
                foreach (var hangerId in (hangerIds ?? Array.Empty<ElementId>()).Distinct())
                {
                    result.HangersScanned++;
                    try
                    {
                        var hanger = _doc.GetElement(hangerId);
                        if (hanger == null)
                            throw new InvalidOperationException("The hanger no longer exists.");
                        // A hanger named by an unreadable rod stamp is refused as a whole, since
                        // its existing markers cannot be matched by identity.
                        if (corruptRodSources.Contains(hanger.UniqueId))
                            throw new InvalidOperationException(
                                "An unreadable rod point stamp already names this hanger. Repair it before adding points.");
                        // Each rod has its own try block, so one bad rod is skipped while the
                        // hanger's other rods still get markers.
                        foreach (var source in ReadLayoutRods(hanger, displayDropFeet))
                        {
                            var metadata = source.Metadata;
                            try
                            {
                            // Matching is by the identity key derived from the rod metadata; a
                            // matched marker is only counted here, never moved or rewritten.
                            if (rodPoints.TryGetValue(metadata.IdentityKey, out var existingRodPoints))
                            {
                                // Never copy one rod marker beside another. A
                                // corrupt stamp is repaired first.
                                if (existingRodPoints.Count != 1)
                                    throw new InvalidOperationException(
                                        "Copied duplicate rod points exist. Resolve their stamps before adding points.");
                                // The single existing marker must still resolve as a rod point
                                // from the same kind of source; otherwise the rod is reported as
                                // an error instead of gaining a second marker.
                                if (!TryResolveRodPointForExport(
                                    existingRodPoints[0], out _, out var existingIdentity) ||
                                    existingIdentity.SourceMode != metadata.SourceMode)
                                    throw new InvalidOperationException(
                                        "The existing point has a different source kind.");
                                result.PointsExisting++;
                                continue;
                            }
                            // Coverage is tested at the anchor rather than the dropped display
                            // point, because rod markers were added to coverage by their anchors.
                            var anchor = new XYZ(
                                metadata.AnchorX, metadata.AnchorY, metadata.AnchorZ);
                            // An existing layout point at the exact anchor already covers this rod.
                            if (exactCoverage.Contains(anchor))
                            {
                                result.PointsCovered++;
                                continue;
                            }
                            // The point family is resolved only when the first new marker is
                            // actually needed, so a run that finds every rod already marked loads
                            // nothing.
                            if (lpSym == null)
                            {
                                lpSym = ResolveLpPointSymbol();
                                if (lpSym == null)
                                    throw new InvalidOperationException(
                                        "Load a layout-point family before adding hanger points.");
                                if (!lpSym.IsActive)
                                {
                                    // An inactive symbol must be activated, and the document
                                    // regenerated, before instances of it can be placed.
                                    lpSym.Activate();
                                    _doc.Regenerate();
                                }
                            }
                            // The source level is passed through so the marker is hosted on the
                            // hanger's level rather than one derived from its dropped Z.
                            var created = WriteRodPoint(
                                lpSym, metadata, source.Service, null, source.Level);
                            // Recording the new marker and its anchor stops a later rod or hanger
                            // in the same run from placing another marker with the same identity
                            // or at the same anchor.
                            rodPoints[metadata.IdentityKey] = new List<FamilyInstance> { created };
                            exactCoverage.Add(anchor);
                            result.PointIds.Add(created.Id);
                            result.PointsPlaced++;
                            // Unattached rods still get a marker at their modeled endpoint, and
                            // the user gets a warning for each one.
                            if (!metadata.IsAttachedToStructure)
                                result.Warnings.Add(
                                    "Hanger " + hangerId + ", rod " +
                                    (metadata.RodIndex + 1) +
                                    " is unattached; its modeled endpoint was used.");
                            }
                            catch (RegenerationFailedException) { throw; }
                            catch (Exception ex)
                            {
                                // A failed rod counts as skipped and as an error; WriteRodPoint
                                // has already rolled back its own subtransaction.
                                result.PointsSkipped++;
                                result.Errors.Add("Hanger " + hangerId
                                    + ", rod " + (metadata.RodIndex + 1) + ": " + ex.Message);
                            }
                        }
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch (NotSupportedException ex)
                    {
                        // Unsupported hangers are only warnings, so by themselves they never make
                        // Ok false.
                        result.UnsupportedHangers++;
                        result.PointsSkipped++;
                        result.Warnings.Add("Hanger " + hangerId + ": " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        result.PointsSkipped++;
                        result.Errors.Add("Hanger " + hangerId + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                EndRodPointExportValidation();
            }
            // Ok is true when there are no errors, or when at least one rod ended up placed,
            // already marked or covered; for example 2 placed and 1 error is Ok, while nothing
            // placed, existing or covered plus 1 error is not.
            result.Ok = result.Errors.Count == 0 ||
                result.PointsPlaced + result.PointsExisting + result.PointsCovered > 0;
            // When Ok is false, Error carries the first recorded error, or a generic message if
            // none was recorded.
            if (!result.Ok)
                result.Error = result.Errors.FirstOrDefault()
                    ?? "No supported hanger points could be added.";
            return result;
        }

        /// <summary>
        /// Place a layout point at the given world position inside a subtransaction,
        /// hosted on the given level when there is one, and verify where it settled.
        /// </summary>
        private FamilyInstance PlacePointAtWorld(FamilySymbol pointSym, XYZ pt, Level lvl)
        {
            // A nonfinite target is refused before any subtransaction is started.
            RequireFiniteLayoutCoordinate(pt);
            // The subtransaction makes creation, the corrective move and verification one unit, so
            // a failure in any of them leaves no instance behind; it needs an enclosing
            // transaction on the document.
            using (var sub = new SubTransaction(_doc))
            {
                if (sub.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start layout-point placement.");
                try
                {
                    FamilyInstance fi;
                    // With a level the instance is hosted on it; without one the unhosted overload
                    // is used, for example when the document has no levels and ResolveLevelForZ
                    // returned null.
                    if (lvl != null)
                        fi = _doc.Create.NewFamilyInstance(pt, pointSym, lvl, StructuralType.NonStructural);
                    else
                        fi = _doc.Create.NewFamilyInstance(pt, pointSym, StructuralType.NonStructural);

                    if (fi == null) throw new InvalidOperationException(
                        "The layout-point family could not be created.");
                    // Hosting can leave the instance somewhere other than pt, so the settled
                    // location is measured and corrected before commit.
                    MoveLayoutPointToWorld(fi, pt);
                    if (sub.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "The layout-point placement did not commit.");
                    return fi;
                }
                catch
                {
                    // Rolls back only while the subtransaction is still started; after a failed
                    // Commit the status has changed, and the exception is rethrown unchanged.
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    throw;
                }
            }
        }

        private void MoveLayoutPointToWorld(FamilyInstance point, XYZ target)
        {
            RequireFiniteLayoutCoordinate(target);
            _doc.Regenerate();  // settle the geometry before reading Location
            // Only point-based instances can be checked; a family without a LocationPoint fails
            // placement with its details.
            var actual = (point.Location as LocationPoint)?.Point;
            if (actual == null)
                throw LayoutPointPlacementFailure(
                    point, target, null, "No settled point location is available.");
            RequireFiniteLayoutCoordinate(actual);
            // No move is made when the settled point already matches the target within tolerance.
            if (!LayoutPointAtTarget(actual, target))
            {
                // A pinned instance cannot be moved, so placement fails with both positions in the
                // message instead of leaving the marker off target.
                if (point.Pinned)
                    throw LayoutPointPlacementFailure(
                        point, target, actual, "The marker is pinned.");
                // Moves by the full difference; for example a point that settled at Z = 10.0 with
                // a target of 9.9167 is moved by -0.0833 ft.
                var move = target - actual;
                RequireFiniteLayoutCoordinate(move);
                // Move errors other than regeneration failures are rewrapped with the target and
                // settled coordinates.
                try { ElementTransformUtils.MoveElement(_doc, point.Id, move); }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    throw LayoutPointPlacementFailure(point, target, actual, ex.Message);
                }
                // Regenerates again so the final check reads the location after the move.
                _doc.Regenerate();
            }
            // The final check throws if the instance still missed the target, for example when the
            // family keeps it on its level.
            RequireLayoutPointAtWorld(point, target);
        }

        /// <summary>
        /// Reads the current location without regenerating, so callers regenerate first; a missing
        /// location counts as a miss.
        /// </summary>
        private static void RequireLayoutPointAtWorld(FamilyInstance point, XYZ target)
        {
            var actual = (point.Location as LocationPoint)?.Point;
            if (actual == null || !LayoutPointAtTarget(actual, target))
                throw LayoutPointPlacementFailure(
                    point, target, actual, "Check the family's level or host constraints.");
        }

        /// <summary>
        /// Per-axis tolerance test delegated to RodLayoutMetadata.Near; all three axes must pass,
        /// so this is a box test rather than a distance test.
        /// </summary>
        private static bool LayoutPointAtTarget(XYZ actual, XYZ target)
        {
            return RodLayoutMetadata.Near(actual.X, target.X) &&
                   RodLayoutMetadata.Near(actual.Y, target.Y) &&
                   RodLayoutMetadata.Near(actual.Z, target.Z);
        }

        /// <summary>
        /// Builds the placement error text with family and type names, target and settled positions
        /// in feet, and the remaining move in inches; a point settled 0.05 ft too low shows a
        /// remaining Z of 0.6 in.
        /// </summary>
        private static InvalidOperationException LayoutPointPlacementFailure(
            FamilyInstance point, XYZ target, XYZ actual, string reason)
        {
            string FamilyName() => point.Symbol?.Family?.Name ?? "unknown family";
            string TypeName() => point.Symbol?.Name ?? "unknown type";
            // Remaining move is target minus settled, converted from feet to inches; it is null,
            // printed as unavailable, when the settled point is unknown.
            XYZ remaining = actual == null ? null : new XYZ(
                (target.X - actual.X) * 12.0,
                (target.Y - actual.Y) * 12.0,
                (target.Z - actual.Z) * 12.0);
            return new InvalidOperationException(
                "Layout-point family '" + FamilyName() + " : " + TypeName() +
                "' could not reach the requested position. Target (ft) " + LayoutPointCoordinateText(target) +
                "; settled (ft) " + LayoutPointCoordinateText(actual) +
                "; remaining move (in) " + LayoutPointCoordinateText(remaining) + ". " + reason);
        }

        /// <summary>
        /// Uses invariant culture with up to six decimals, so 1.5 prints as 1.5 and one third as
        /// 0.333333 whatever the user's locale.
        /// </summary>
        private static string LayoutPointCoordinateText(XYZ point)
        {
            return point == null
                ? "unavailable"
                : "(" + point.X.ToString("0.######", CultureInfo.InvariantCulture) + ", " +
                  point.Y.ToString("0.######", CultureInfo.InvariantCulture) + ", " +
                  point.Z.ToString("0.######", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Place — or refresh in place — rod markers for selected
        /// hangers. Existing FentaRel rod markers are matched by stable
        /// identity, refreshed at their source anchors, and left untouched if
        /// their identity stamp cannot be trusted.</summary>
        public RodLayoutPlaceResult PlaceRodLayoutPoints(
            IList<ElementId> hangerIds,
            double displayDropFeet)
        {
            // Clears any cached export index; this method reads its own fresh index below and
            // never opens the cache.
            EndRodPointExportValidation();
            var result = new RodLayoutPlaceResult();
            // An empty or null selection is an error result here, unlike in
            // PlaceMissingHangerPoints.
            if (hangerIds == null || hangerIds.Count == 0)
            {
                result.Error = "Select fabrication hangers first.";
                return result;
            }
            if (!RodLayoutMetadata.Finite(displayDropFeet) || displayDropFeet < 0.0)
            {
                result.Error = "The marker drop must be a finite, nonnegative distance.";
                return result;
            }
            var rodPoints = ReadRodPointIndex(out var corruptRodSources);
            FamilySymbol lpSym = null;
            foreach (var hangerId in hangerIds.Distinct())
            {
                result.HangersScanned++;
                // Only fabrication hangers are accepted; each rack, catalog hanger or other
                // support in the selection is reported as an error.
                if (!(_doc.GetElement(hangerId) is FabricationPart hanger) ||
                    !hanger.IsAHanger())
                {
                    result.PointsSkipped++;
                    result.Errors.Add(
                        "Selected element " + hangerId +
                        " is not a fabrication hanger. Use manual rod placement for other supports.");
                    continue;
                }
                string hangerUid = hanger.UniqueId;
                // A hanger named by an unreadable rod stamp is skipped, so the damaged marker is
                // not joined by a new one.
                if (corruptRodSources.Contains(hangerUid))
                {
                    result.PointsSkipped++;
                    result.Errors.Add(
                        "Hanger " + hangerId + " has an unreadable rod point stamp. Repair that point before refreshing it.");
                    continue;
                }
                try
                {
                    // The rod info stays open until every rod of the hanger is processed, then is
                    // disposed.
                    using (var rodInfo = hanger.GetRodInfo())
                    {
                        if (rodInfo == null || rodInfo.RodCount == 0)
                            throw new InvalidOperationException(
                                "The hanger has no readable rods.");
                        int rodCount = rodInfo.RodCount;
                        // Attachment is read once per hanger, so one warning covers all of its
                        // rods.
                        bool attached = rodInfo.IsAttachedToStructure;
                        if (!attached)
                            result.Warnings.Add(
                                "Hanger " + hangerId + " is not attached to structure. Its modeled rod endpoints and lengths will be used.");
                        // Service is read once per hanger and shared by all of its rod markers.
                        string service = CleanStampToken(ResolveMepServiceName(hanger));
                        for (int i = 0; i < rodCount; i++)
                        {
                            try
                            {
                                var end = rodInfo.GetRodEndPosition(i);
                                // A rod without an end position is skipped on its own; the
                                // hanger's other rods still proceed.
                                if (end == null)
                                    throw new InvalidOperationException(
                                        "The rod has no endpoint.");
                                var metadata = CreateRodMetadata(
                                    end, rodInfo.GetRodLength(i), displayDropFeet);
                                metadata.SourceMode = "fabrication";
                                metadata.HangerUniqueId = hangerUid;
                                metadata.RodIndex = i;
                                metadata.SourceRodCount = rodCount;
                                metadata.StructureExtensionFeet =
                                    rodInfo.GetRodStructureExtension(i);
                                metadata.IsAttachedToStructure = attached;
                                metadata.Validate();
                                var matches = rodPoints.TryGetValue(
                                    metadata.IdentityKey, out var currentPoints);
                                // Two or more markers with the same identity stop this rod,
                                // because refreshing one of them would leave the copy stale.
                                if (matches && currentPoints.Count != 1)
                                    throw new InvalidOperationException(
                                        "Copied duplicate rod points exist. Resolve the duplicate stamps before refreshing.");
                                if (lpSym == null)
                                {
                                    lpSym = ResolveLpPointSymbol();
                                    if (lpSym == null)
                                        throw new InvalidOperationException(
                                            "Load a layout-point family before placing rod points.");
                                    if (!lpSym.IsActive)
                                    {
                                        lpSym.Activate();
                                        _doc.Regenerate();
                                    }
                                }
                                // A single match is refreshed in place by moving it and rewriting
                                // its stamp; without a match a new marker is created.
                                var existing = matches ? currentPoints.Single() : null;
                                // No working level is passed, so a new marker is hosted on the
                                // level found for its dropped display Z.
                                var point = WriteRodPoint(
                                    lpSym, metadata, service, existing, null);
                                // The index entry is replaced so any later rod in this run with
                                // the same identity key refreshes this marker instead of creating
                                // another.
                                rodPoints[metadata.IdentityKey] =
                                    new List<FamilyInstance> { point };
                                result.PointIds.Add(point.Id);
                                // A new marker counts as placed and a refreshed one as updated.
                                if (existing == null) result.PointsPlaced++;
                                else result.PointsUpdated++;
                            }
                            catch (RegenerationFailedException) { throw; }
                            catch (Exception ex)
                            {
                                result.PointsSkipped++;
                                result.Errors.Add("Hanger " + hangerId + ", rod "
                                    + (i + 1) + ": " + ex.Message);
                            }
                        }
                    }
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    result.PointsSkipped++;
                    result.Errors.Add("Hanger " + hangerId + ": " + ex.Message);
                }
            }
            // Ok here requires at least one placed or refreshed marker; the presence of errors
            // alone does not decide it.
            FinishRodResult(result);
            return result;
        }

        /// <summary>Create one manual rod layout point. The supplied anchor is
        /// the exact rod point; marker drop affects only its visible placement.</summary>
        public RodLayoutPlaceResult PlaceManualRodLayoutPoint(
            XYZ anchor, double rodLengthFeet, double displayDropFeet)
        {
            EndRodPointExportValidation();
            var result = new RodLayoutPlaceResult();
            try
            {
                // A null anchor fails with a user message; a nonfinite one fails later in metadata
                // validation.
                if (anchor == null)
                    throw new InvalidOperationException(
                        "Pick the exact rod anchor location first.");
                var metadata = CreateRodMetadata(
                    anchor, rodLengthFeet, displayDropFeet);
                metadata.SourceMode = "manual";
                // A fresh GUID gives each manual marker its own identity, so two manual points at
                // the same anchor never match each other in the identity index.
                metadata.ManualPointId = Guid.NewGuid().ToString("N");
                // Manual rods have no source hanger, so the rod index is -1.
                metadata.RodIndex = -1;
                metadata.Validate();
                var lpSym = ResolveLpPointSymbol();
                if (lpSym == null)
                    throw new InvalidOperationException(
                        "Load a layout-point family before placing rod points.");
                if (!lpSym.IsActive)
                {
                    lpSym.Activate();
                    _doc.Regenerate();
                }
                // Service is empty and no level is given; the marker is hosted on the level found
                // for its display Z.
                var point = WriteRodPoint(
                    lpSym, metadata, "", null, null);
                result.PointIds.Add(point.Id);
                // A call places at most one point.
                result.PointsPlaced = 1;
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                result.PointsSkipped++;
                result.Errors.Add(ex.Message);
            }
            FinishRodResult(result);
            return result;
        }

        /// <summary>
        /// Fills only the geometric fields, with the display point straight below the anchor by
        /// drop; for example an anchor at (10, 5, 12) and the default 1/12 ft drop give a display
        /// point at (10, 5, 11.9167). Callers set source fields and call Validate.
        /// </summary>
        private static RodLayoutMetadata CreateRodMetadata(
            XYZ anchor, double length, double drop)
        {
            return new RodLayoutMetadata
            {
                RodLengthFeet = length,
                DisplayDropFeet = drop,
                AnchorX = anchor.X,
                AnchorY = anchor.Y,
                AnchorZ = anchor.Z,
                DisplayX = anchor.X,
                DisplayY = anchor.Y,
                DisplayZ = anchor.Z - drop
            };
        }

        private FamilyInstance WriteRodPoint(
            FamilySymbol symbol,
            RodLayoutMetadata metadata,
            string service,
            FamilyInstance existing,
            Level workingLevel = null)
        {
            // Validates again here so every path that writes a marker refuses bad metadata before
            // a subtransaction is opened.
            metadata.Validate();
            var display = new XYZ(
                metadata.DisplayX, metadata.DisplayY, metadata.DisplayZ);
            // Placement or move, both parameter writes and all verification form one
            // subtransaction, so a failure leaves neither a new marker nor a half-updated existing
            // one.
            using (var sub = new SubTransaction(_doc))
            {
                if (sub.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException(
                        "Cannot start the rod point update.");
                try
                {
                    var point = existing;
                    // A new marker is placed inside PlacePointAtWorld's own nested subtransaction;
                    // rolling back this outer one still removes it.
                    if (point == null)
                        point = PlacePointAtWorld(
                            symbol, display,
                            workingLevel ?? ResolveLevelForZ(display.Z));
                    else
                    {
                        // An existing pinned marker is refused before anything changes.
                        if (point.Pinned)
                            throw new InvalidOperationException(
                                "The existing rod marker is pinned. Unpin it before refreshing.");
                        MoveLayoutPointToWorld(point, display);
                    }
                    if (point == null)
                        throw new InvalidOperationException(
                            "The layout-point family could not be placed.");
                    var param = point.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    RodLayoutMetadata currentMetadata = null;
                    // The previous stamp is read only for an existing marker, before it is
                    // overwritten, so RodPointMark can compare old and new metadata.
                    var currentComments = existing == null
                        ? null
                        : param?.AsString();
                    if (currentComments != null)
                    {
                        // An old or corrupt stamp on the existing point must not
                        // block the refresh.
                        try { RodLayoutMetadata.TryReadComment(
                            currentComments, out currentMetadata); }
                        catch { currentMetadata = null; }
                    }
                    var comments = metadata.ToComment(service);
                    // The stamp is mandatory: the parameter must be a writable string, Set must
                    // succeed and the read-back must match exactly, otherwise the marker could not
                    // be found again by identity.
                    if (param == null || param.IsReadOnly ||
                        param.StorageType != StorageType.String ||
                        !param.Set(comments) || param.AsString() != comments)
                        throw new InvalidOperationException(
                            "The point cannot store the required rod metadata.");

                    var nameParam = point.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    string identityMark = null;
                    // The identity Mark is handled only when Mark is a writable text parameter,
                    // and it is written only when RodPointMark returns a value different from the
                    // current one.
                    if (nameParam != null && !nameParam.IsReadOnly &&
                        nameParam.StorageType == StorageType.String)
                    {
                        var currentMark = nameParam.AsString();
                        // RodPointMark.ForPoint receives the element id, the current Mark, whether
                        // the marker is new, and the new and previous metadata.
                        identityMark = RodPointMark.ForPoint(
                            point.Id.Value, currentMark, existing == null,
                            metadata, currentMetadata);
                        if (!string.Equals(currentMark, identityMark, StringComparison.Ordinal) &&
                            (!nameParam.Set(identityMark) || nameParam.AsString() != identityMark))
                            throw new InvalidOperationException(
                                "The rod marker cannot store its unique identity Mark.");
                    }
                    else if (existing == null)
                        throw new InvalidOperationException(
                            "A new rod marker requires a writable text Mark.");

                    // After regeneration the location and both parameters are read back again, so
                    // a family that resets them on regeneration fails here and rolls back.
                    _doc.Regenerate();
                    RequireLayoutPointAtWorld(point, display);
                    if (param.AsString() != comments)
                        throw new InvalidOperationException(
                            "The rod metadata did not persist after regeneration.");
                    if (identityMark != null && nameParam.AsString() != identityMark)
                        throw new InvalidOperationException(
                            "The rod marker identity Mark did not persist after regeneration.");
                    // A point is returned to the caller only after its subtransaction committed.
                    if (sub.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "The rod point update did not commit.");
                    return point;
                }
                catch
                {
                    if (sub.GetStatus() == TransactionStatus.Started)
                        sub.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Indexes every family instance whose Comments pass IsRodComment by the identity key in
        /// its stamp; a key holding more than one instance means copied markers, which callers
        /// refuse to use.
        /// </summary>
        private Dictionary<string, List<FamilyInstance>> ReadRodPointIndex(
            out HashSet<string> corruptSources)
        {
            // Ordinal comparison, so identity keys that differ only by case stay apart.
            var result = new Dictionary<string, List<FamilyInstance>>(StringComparer.Ordinal);
            corruptSources = new HashSet<string>(StringComparer.Ordinal);
            foreach (var instance in new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                var comments = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                if (!RodLayoutMetadata.IsRodComment(comments)) continue;
                // Any failure while parsing a rod stamp records its source id instead of indexing
                // the instance.
                try
                {
                    RodLayoutMetadata.TryReadComment(comments, out var metadata);
                    if (!result.TryGetValue(metadata.IdentityKey, out var bucket))
                        result[metadata.IdentityKey] = bucket = new List<FamilyInstance>();
                    bucket.Add(instance);
                }
                catch
                {
                    // Record the source so its points are not trusted.
                    corruptSources.Add(RodLayoutMetadata.CommentSourceId(comments));
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces any previous cache with a fresh scan; both callers in this class pair it with
        /// EndRodPointExportValidation in a finally block.
        /// </summary>
        private void BeginRodPointExportValidation()
        {
            EndRodPointExportValidation();
            _rodExportPointIndex = ReadRodPointIndex(out _rodExportCorruptSources);
        }

        /// <summary>
        /// Drops both cached collections, so later TryResolveRodPointForExport calls read a fresh
        /// index each time.
        /// </summary>
        private void EndRodPointExportValidation()
        {
            _rodExportPointIndex = null;
            _rodExportCorruptSources = null;
        }

        /// <summary>
        /// Returns false when Comments are not a readable rod stamp. For a rod stamp it either
        /// returns the stored anchor or throws, after checking that the marker still sits at its
        /// display position, that no other marker shares its identity and that the source rod still
        /// matches.
        /// </summary>
        private bool TryResolveRodPointForExport(
            FamilyInstance point,
            out XYZ anchor,
            out RodLayoutMetadata rod)
        {
            anchor = null;
            var comments = point.get_Parameter(
                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (!RodLayoutMetadata.TryReadComment(comments, out rod)) return false;
            // The marker's current location must still match the display position in its stamp, so
            // a marker dragged away from its rod is refused.
            ValidateRodMarkerLocation(point, rod);

            var index = _rodExportPointIndex;
            var corruptSources = _rodExportCorruptSources;
            // Without an open Begin bracket, a fresh index is read just for this call.
            if (index == null)
                index = ReadRodPointIndex(out corruptSources);
            // The marker must be the only instance indexed under its identity key, and its source
            // must not be among those with unreadable stamps.
            if (corruptSources.Contains(rod.SourceId) ||
                !index.TryGetValue(rod.IdentityKey, out var matches) ||
                matches.Count != 1 || matches[0].Id != point.Id)
                throw new InvalidOperationException(
                    "Ambiguous or copied rod point metadata. Resolve duplicate points before exporting.");

            // Fabrication markers are compared with the live rod info of their hanger.
            if (rod.SourceMode == "fabrication")
            {
                if (!(_doc.GetElement(rod.HangerUniqueId) is FabricationPart hanger) ||
                    !hanger.IsAHanger())
                    throw new InvalidOperationException(
                        "The source hanger is missing. Refresh or replace its rod points before exporting.");
                using (var rodInfo = hanger.GetRodInfo())
                {
                    // A rod index at or beyond the current rod count means the hanger lost rods
                    // after the marker was written.
                    if (rodInfo == null || rodInfo.RodCount <= rod.RodIndex)
                        throw new InvalidOperationException(
                            "The source hanger rods changed. Refresh its rod points before exporting.");
                    var end = rodInfo.GetRodEndPosition(rod.RodIndex);
                    if (end == null)
                        throw new InvalidOperationException(
                            "The source rod endpoint cannot be read.");
                    // Hands the current rod count, end point, length, structure extension and
                    // attachment to the stamp's metadata for comparison.
                    rod.ValidateSource(
                        rodInfo.RodCount, end.X, end.Y, end.Z,
                        rodInfo.GetRodLength(rod.RodIndex),
                        rodInfo.GetRodStructureExtension(rod.RodIndex),
                        rodInfo.IsAttachedToStructure);
                }
            }
            else if (rod.SourceMode == "solidCatalog" ||
                rod.SourceMode == "directShapeRack")
            {
                // Catalog and rack markers must still match one current source rod.
                int expectedRodIndex = rod.RodIndex;
                // Catalog and rack markers reread their hanger with the stamp's own drop, so the
                // rebuilt metadata is comparable; ReadLayoutRods throws when the hanger is missing
                // or its saved state is not usable.
                var sourceRow = ReadLayoutRods(
                        _doc.GetElement(rod.HangerUniqueId), rod.DisplayDropFeet)
                    .SingleOrDefault(source => source.Metadata.RodIndex == expectedRodIndex);
                var sourceRod = sourceRow?.Metadata;
                // A rebuilt row must exist for the same rod index and come from the same kind of
                // source.
                if (sourceRod == null || sourceRod.SourceMode != rod.SourceMode)
                    throw new InvalidOperationException(
                        "The source hanger rods changed. Add or refresh its rod points before exporting.");
                rod.ValidateSource(
                    sourceRod.SourceRodCount, sourceRod.AnchorX,
                    sourceRod.AnchorY, sourceRod.AnchorZ,
                    sourceRod.RodLengthFeet, sourceRod.StructureExtensionFeet,
                    sourceRod.IsAttachedToStructure);
            }
            // Manual markers pass no source check and export their stored anchor.
            anchor = new XYZ(rod.AnchorX, rod.AnchorY, rod.AnchorZ);
            return true;
        }

        /// <summary>
        /// Passes the marker's current location to the metadata for comparison with its stored
        /// display point; a marker without a point location throws.
        /// </summary>
        private static void ValidateRodMarkerLocation(
            FamilyInstance point, RodLayoutMetadata metadata)
        {
            if (!(point.Location is LocationPoint loc) || loc.Point == null)
                throw new InvalidOperationException(
                    "The rod marker has no readable point location.");
            metadata.ValidateDisplay(loc.Point.X, loc.Point.Y, loc.Point.Z);
        }

        /// <summary>
        /// Shared by the refresh and manual paths: Ok needs at least one marker placed or
        /// refreshed, and Error falls back to a generic message when no error was recorded.
        /// </summary>
        private static void FinishRodResult(RodLayoutPlaceResult result)
        {
            result.Ok = result.PointsPlaced + result.PointsUpdated > 0;
            if (!result.Ok)
                result.Error = result.Errors.FirstOrDefault()
                    ?? "No rod points were placed or refreshed.";
        }


        /// <summary>
        /// Document that every collector, placement and export in this service works against.
        /// </summary>
        private readonly Document _doc;

        public PointLayoutService(Document doc)
        {
            // A null document is rejected here so every later member can use _doc without checks.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        // ------------------------------------------------------------
        // Category map: friendly names → BuiltInCategory enum
        // ------------------------------------------------------------
        private static readonly Dictionary<string, BuiltInCategory[]> _categoryMap =
            new Dictionary<string, BuiltInCategory[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "pipes",          new[] { BuiltInCategory.OST_PipeCurves } },
            { "fabrication",    new[] { BuiltInCategory.OST_FabricationPipework,
                                        BuiltInCategory.OST_FabricationHangerPipework } },
            { "hangers",        new[] { BuiltInCategory.OST_FabricationHangerAccessory,
                                        BuiltInCategory.OST_FabricationHangerPipework } },
            { "sleeves",        new[] { BuiltInCategory.OST_GenericModel } },
            { "ductwork",       new[] { BuiltInCategory.OST_FabricationDuctwork,
                                        BuiltInCategory.OST_DuctCurves,
                                        BuiltInCategory.OST_FabricationHangerDuctwork,
                                        BuiltInCategory.OST_FlexDuctCurves } },
            { "walls",          new[] { BuiltInCategory.OST_Walls } },
            { "floors",         new[] { BuiltInCategory.OST_Floors } },
            { "modellines",     new[] { BuiltInCategory.OST_Lines } },
            { "levels",         new[] { BuiltInCategory.OST_Levels } },
            { "grids",          new[] { BuiltInCategory.OST_Grids } },
            { "detail",         new[] { BuiltInCategory.OST_DetailComponents } },
            { "text",           new[] { BuiltInCategory.OST_TextNotes } },
            { "annotation",     new[] { BuiltInCategory.OST_DetailComponents,
                                        BuiltInCategory.OST_TextNotes,
                                        BuiltInCategory.OST_RoomTags,
                                        BuiltInCategory.OST_DoorTags,
                                        BuiltInCategory.OST_RoomSeparationLines } },
            { "railings",       new[] { BuiltInCategory.OST_StairsRailing } },
            { "structural",     new[] { BuiltInCategory.OST_StructuralFraming,
                                        BuiltInCategory.OST_StructuralColumns,
                                        BuiltInCategory.OST_StructuralFoundation } },
            { "mass",           new[] { BuiltInCategory.OST_Mass } },
        };

        /// <summary>
        /// Group ids accepted by ExportCadBackground and reported by ScanActiveViewCategories;
        /// lookups ignore case because the map is built with OrdinalIgnoreCase.
        /// </summary>
        public static IEnumerable<string> KnownCategoryIds => _categoryMap.Keys;

        // ------------------------------------------------------------
        // Active-View Category Scan
        // ------------------------------------------------------------

        /// <summary>
        /// Scan the active view for visible elements per category group.
        /// Returns a dictionary of catId → element count (0 if none).
        /// Only counts elements that the VIEW actually shows (visibility rules respected).
        /// </summary>
        public Dictionary<string, int> ScanActiveViewCategories(View view)
        {
            // Uses the same case-insensitive keys as the category map; a null view returns an
            // empty dictionary.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (view == null) return result;

            // A category listed under two groups, such as detail components under both detail and
            // annotation, is counted in each of those groups.
            foreach (var kv in _categoryMap)
            {
                int total = 0;
                foreach (var bic in kv.Value)
                {
                    try
                    {
                        // FilteredElementCollector scoped to the view automatically
                        // applies view-specific visibility + temporary view modes.
                        var col = new FilteredElementCollector(_doc, view.Id)
                            .OfCategory(bic)
                            .WhereElementIsNotElementType();
                        // Counts matching elements without materializing them.
                        total += col.GetElementCount();
                    }
                    catch { /* some categories don't allow OfCategory filtering — skip */ }
                }
                // Every group gets an entry, zero when nothing is visible or every category filter
                // failed.
                result[kv.Key] = total;
            }

            return result;
        }

        // ------------------------------------------------------------
        // Active-View Image Export
        // ------------------------------------------------------------

        public class ThumbnailResult
        {
            /// <summary>
            /// True only after the PNG was read back and encoded; FilePath is still set when that
            /// final read fails.
            /// </summary>
            public bool   Ok          { get; set; }
            public string DataUri     { get; set; } = "";   // base64 data URI
            public string FilePath    { get; set; } = "";
            public string Error       { get; set; } = "";
            public string ViewName    { get; set; } = "";
            public string ViewType    { get; set; } = "";
        }

        // ------------------------------------------------------------
        // DWG Background Export (2D plan / plan-like views only)
        // ------------------------------------------------------------

        public class ExportResult
        {
            /// <summary>
            /// Path is the exported DWG when Ok; ViewName names the duplicated view whenever
            /// duplication succeeded.
            /// </summary>
            public bool   Ok     { get; set; }
            public string Path   { get; set; } = "";
            public string Error  { get; set; } = "";
            public string ViewName { get; set; } = "";
        }

        /// <summary>
        /// Exports a background-only DWG from the active plan/section view.
        /// Duplicates the view, hides the categories that were not selected,
        /// exports the duplicate to DWG and returns the path.
        /// </summary>
        public ExportResult ExportCadBackground(IEnumerable<string> categoryIds,
                                                View sourceView, string label = "background",
                                                bool useSharedCoords = true)
        {
            // A null view, a schedule or a sheet is refused before anything is duplicated.
            if (sourceView == null) return new ExportResult { Ok = false, Error = "No active view to export." };
            if (sourceView is ViewSchedule || sourceView is ViewSheet)
                return new ExportResult { Ok = false, Error = "Run from a plan, section, elevation, or 3D view." };

            // Gather selected BuiltInCategory values
            var keep = new HashSet<BuiltInCategory>();
            // Unknown or blank ids are ignored and each known id adds all of its categories; for
            // example fabrication and hangers together keep three categories because they share
            // one.
            if (categoryIds != null)
            {
                foreach (var id in categoryIds)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    if (_categoryMap.TryGetValue(id.Trim(), out var bics))
                        foreach (var bic in bics) keep.Add(bic);
                }
            }
            // An empty keep set would hide every category, so at least one known group is
            // required.
            if (keep.Count == 0)
                return new ExportResult { Ok = false, Error = "Pick at least one category to export." };

            // Duplicating and renaming change the document, so the caller must hold an open
            // transaction; the duplicate stays in the document after export.
            try
            {
                // 1. Duplicate the active view (duplicate with detailing)
                var dupId = sourceView.Duplicate(ViewDuplicateOption.WithDetailing);
                // A missing or invalid duplicate id ends the export without further changes.
                if (dupId == null || dupId == ElementId.InvalidElementId)
                    return new ExportResult { Ok = false, Error = "Could not duplicate the active view." };
                var dup = _doc.GetElement(dupId) as View;
                if (dup == null)
                    return new ExportResult { Ok = false, Error = "Duplicate view returned an unexpected element." };

                // 2. Rename temp view (ViewName must not contain '|' or other chars Revit rejects)
                var safeLabel = SanitizeFileSegment(label);
                // The view name uses the sanitized label with underscores shown as spaces, for
                // example my_bg becomes FentaRel — my bg.
                var ffLabel = "FentaRel — " + safeLabel.Replace('_', ' ');
                // A rename failure keeps Revit's default duplicate name and export continues.
                try { dup.Name = MakeUniqueViewName(ffLabel); } catch { /* name may be read-only */ }

                // 3. Visibility mask: hide all categories not in selection
                ApplyVisibilityMask(dup, keep);

                // 4. Build output filename
                var outDir  = ResolveOutputDir();
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(outDir);
                var projBase = SanitizeFileSegment(_doc.Title);
                var labelClean = SanitizeFileSegment(label);
                // The file base is project title plus label, both with invalid file-name
                // characters replaced by underscores.
                var fileBase = projBase + "_" + labelClean;
                // Picks an unused .dwg name, so an earlier export is never overwritten.
                var fileName = MakeUniqueFileName(outDir, fileBase, ".dwg");

                // 5. Export DWG
                var dwgOpts = BuildDwgOptions(useSharedCoords);
                var views   = new List<ElementId> { dup.Id };
                // Revit's export call takes the name without its extension.
                var exportName = Path.GetFileNameWithoutExtension(fileName);
                bool ok;
                try
                {
                    ok = _doc.Export(outDir, exportName, views, dwgOpts);
                }
                catch (Exception exDwg)
                {
                    return new ExportResult { Ok = false, Error = "Export failed: " + exDwg.Message, ViewName = dup.Name };
                }
                var fullPath = Path.Combine(outDir, fileName);
                if (!ok)
                    return new ExportResult { Ok = false, Error = "Export returned no file.", ViewName = dup.Name };
                // When the exact file is missing, the newest .dwg in the folder starting with the
                // same base name is returned instead.
                if (!File.Exists(fullPath))
                {
                    // Revit sometimes appends view name to the file; search for any matching prefix
                    var latest = Directory.GetFiles(outDir, fileBase + "*.dwg")
                                          .OrderByDescending(p => File.GetLastWriteTime(p))
                                          .FirstOrDefault();
                    if (!string.IsNullOrEmpty(latest)) fullPath = latest;
                    else return new ExportResult { Ok = false, Error = "Export returned no file.", ViewName = dup.Name };
                }

                return new ExportResult { Ok = true, Path = fullPath, ViewName = dup.Name };
            }
            catch (Exception ex)
            {
                // Any other failure is returned as an error result rather than thrown.
                return new ExportResult { Ok = false, Error = ex.Message };
            }
        }

        // ------------------------------------------------------------
        // Visibility mask helpers
        // ------------------------------------------------------------
        private void ApplyVisibilityMask(View view, HashSet<BuiltInCategory> keep)
        {
            // Always keep the NoCategory bucket.
            keep.Add(BuiltInCategory.OST_NoCategory);

            // Settings.Categories enumerates every top-level category in the document.
            // GetCategoryHidden/SetCategoryHidden(ElementId) toggle the category in this view.
            foreach (Category cat in _doc.Settings.Categories)
            {
                // Categories that refuse visibility control in this view are left alone.
                if (cat == null || !cat.get_AllowsVisibilityControl(view)) continue;

                BuiltInCategory bic;
                // The category id value is read as a BuiltInCategory to test membership in keep;
                // every category not in keep is hidden.
                try { bic = (BuiltInCategory)cat.Id.Value; }
                catch { continue; }
                if (keep.Contains(bic)) continue;

                try
                {
                    // Hides only categories that are not already hidden, leaving existing hidden
                    // state as it is.
                    if (!view.GetCategoryHidden(cat.Id)) view.SetCategoryHidden(cat.Id, true);
                }
                catch { /* category may disallow visibility manipulation — skip silently */ }
            }
        }

        // ------------------------------------------------------------
        // Preset: "AIA - Standard" is the safest built-in export preset name.
        // ------------------------------------------------------------
        private static DWGExportOptions BuildDwgOptions(bool useSharedCoords)
        {
            DWGExportOptions opts;
            try
            {
                // Looks up the named predefined export setup; any failure or null result falls
                // back to default DWGExportOptions.
                opts = DWGExportOptions.GetPredefinedOptions(null, "AIA - Standard");
            }
            catch { opts = null; }
            if (opts == null) opts = new DWGExportOptions();

            // Hide unreferenced view tags, reference planes and scope boxes.
            opts.HideUnreferenceViewTags = true;
            opts.HideReferencePlane      = true;
            opts.HideScopeBox            = true;
            opts.MergedViews             = true;
            // SharedCoords: export in project-shared coords so the DWG lines up on
            // the same grid reference as every other export in the project.
            // If disabled, the DWG uses internal coordinates.
            try { opts.SharedCoords = useSharedCoords; }
            catch { /* property not present in this Revit build — safe to ignore */ }

            return opts;
        }

        private static string ResolveOutputDir()
        {
            // DWG and point exports all go to a PointLayout folder under the user's Documents
            // folder; callers create it.
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(docs, "FentaRel", "PointLayout");
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore and trims; null, empty or
        /// all-whitespace input becomes Project, and a title A/B on Windows becomes A_B.
        /// </summary>
        private static string SanitizeFileSegment(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Project";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(invalid.Contains(c) ? '_' : c);
            var clean = sb.ToString().Trim();
            return string.IsNullOrEmpty(clean) ? "Project" : clean;
        }

        /// <summary>
        /// Returns baseName or baseName_N so we never overwrite a prior export.
        /// </summary>
        private static string MakeUniqueFileName(string dir, string baseName, string ext)
        {
            string candidate = baseName + ext;
            if (!File.Exists(Path.Combine(dir, candidate))) return candidate;
            // Tries suffixes _2 through _999, for example proj_bg.dwg, then proj_bg_2.dwg; after
            // that a timestamp suffix is returned.
            for (int i = 2; i < 1000; i++)
            {
                candidate = $"{baseName}_{i}{ext}";
                if (!File.Exists(Path.Combine(dir, candidate))) return candidate;
            }
            return baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ext;
        }

        /// <summary>Revit view names must be unique per document.</summary>
        private string MakeUniqueViewName(string baseName)
        {
            // Collects every view name once, templates included, in a set that ignores case.
            var existing = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name ?? ""),
                StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;
            // Example: "FentaRel — background", then "FentaRel — background (2)". Names are compared
            // without case, as Revit view names are.
            for (int i = 2; i < 100; i++)
            {
                var c = $"{baseName} ({i})";
                if (!existing.Contains(c)) return c;
            }
            // After the numbered tries (2) to (99), a timestamp suffix is appended instead.
            return baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        /// <summary>
        /// Uppercases only the first character with invariant rules; null and empty input are
        /// returned unchanged.
        /// </summary>
        private static string Capitalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // ------------------------------------------------------------
        // Thumbnail: ExportImage of the given view
        // ------------------------------------------------------------
        public ThumbnailResult ExportActiveViewThumbnail(View view, int maxPixels = 900)
        {
            // View name and type are filled before validation so error results still identify the
            // view.
            var r = new ThumbnailResult
            {
                ViewName = view?.Name ?? "",
                ViewType = view?.ViewType.ToString() ?? ""
            };
            if (view == null) { r.Error = "No active view."; return r; }
            if (view is ViewSchedule) { r.Error = "Active view is a schedule — open a plan, section, elevation, or 3D view."; return r; }
            if (view is ViewSheet)     { r.Error = "Active view is a sheet — open one of the views on the sheet instead."; return r; }
            if (view.IsTemplate)        { r.Error = "Active view is a template — open a real view instead."; return r; }
            // Non-graphical view types are refused before any file work.
            switch (view.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.Schedule:
                case ViewType.DrawingSheet:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.ColumnSchedule:
                case ViewType.PanelSchedule:
                case ViewType.Internal:
                    r.Error = $"View type '{view.ViewType}' can't be rendered to an image.";
                    return r;
            }

            var tmpDir = Path.Combine(Path.GetTempPath(), "FentaRel_PL_Thumb");
            try { Directory.CreateDirectory(tmpDir); }
            catch (Exception ex) { r.Error = "Couldn't create temp dir: " + ex.Message; return r; }
            // Old PNGs are deleted first so the newest-file pick below finds this export; delete
            // failures are ignored.
            try { foreach (var f in Directory.GetFiles(tmpDir, "*.png")) try { File.Delete(f); } catch { } } catch { }

            // Ticks make the base name differ between calls.
            var baseName = "ff_thumb_" + DateTime.Now.Ticks;
            var fullPath = Path.Combine(tmpDir, baseName + ".png");
            try
            {
                // Fits the single view into a PNG whose width is maxPixels but never under 200
                // pixels; for example maxPixels 100 still gives 200.
                var opts = new ImageExportOptions
                {
                    ExportRange         = ExportRange.SetOfViews,
                    FilePath            = fullPath,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType   = ImageFileType.PNG,
                    ImageResolution       = ImageResolution.DPI_150,
                    ZoomType              = ZoomFitType.FitToPage,
                    PixelSize             = Math.Max(200, maxPixels),
                    FitDirection          = FitDirectionType.Horizontal
                };
                opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                _doc.ExportImage(opts);
            }
            catch (Exception ex) { r.Error = "ExportImage threw: " + ex.GetType().Name + ": " + ex.Message; return r; }

            string latestPath = null;
            try
            {
                // The exporter may alter the requested file name, so the newest PNG in the folder
                // is taken instead of fullPath.
                latestPath = Directory.GetFiles(tmpDir, "*.png")
                                .OrderByDescending(p => File.GetLastWriteTime(p))
                                .FirstOrDefault();
            }
            catch (Exception ex) { r.Error = "Couldn't enumerate temp dir: " + ex.Message; return r; }
            if (string.IsNullOrEmpty(latestPath) || !File.Exists(latestPath))
            { r.Error = "ExportImage returned no file. Expected near: " + fullPath; return r; }

            try
            {
                var bytes = File.ReadAllBytes(latestPath);
                r.Ok = true;
                // The whole file is embedded as a base64 data URI so it can be shown without a
                // file path.
                r.DataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
                r.FilePath = latestPath;
                return r;
            }
            catch (Exception ex) { r.Error = "Couldn't read PNG: " + ex.Message; r.FilePath = latestPath; return r; }
        }

        // ------------------------------------------------------------
        // LP Point placement at selected fabrication parts
        // ------------------------------------------------------------
        public class LpPlaceResult
        {
            public bool Ok { get; set; }
            /// <summary>
            /// Counts elements that existed and had a bounding box, whether or not their point was
            /// placed; used by both the sleeve and fabrication-part methods.
            /// </summary>
            public int SleevesScanned { get; set; }
            public int PointsPlaced { get; set; }
            public List<ElementId> PointIds { get; set; } = new List<ElementId>();
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Place an LP point at the bounding-box center of each selected fabrication part.
        /// Comments carry the source stamp, Mark carries the tag text, and an optional
        /// text note with the tag text is added in the tag view.
        /// </summary>
        public LpPlaceResult PlaceLpPointsAtFabParts(IList<ElementId> fabPartIds, View tagView = null)
        {
            var result = new LpPlaceResult();
            if (fabPartIds == null || fabPartIds.Count == 0)
            {
                result.Error = "No fabrication parts selected.";
                return result;
            }

            // Resolving the symbol may load a family from disk, which also needs the enclosing
            // transaction.
            var lpSym = ResolveLpPointSymbol();
            if (lpSym == null)
            {
                result.Error = "Couldn't resolve a layout-point family. Load FF_Point.rfa or let the addin generate one.";
                return result;
            }
            if (!lpSym.IsActive)
            {
                // An activation failure is ignored; later placements then fail per part and are
                // skipped.
                try { lpSym.Activate(); } catch { /* best effort */ }
            }

            var sleeveSvc = new SleeveService(_doc);
            ElementId textTypeId = null;
            // Text notes are added only in a non-template view that allows graphics overrides, and
            // only when the document has a text note type; the first type the collector returns is
            // used.
            bool addTags = tagView != null && !tagView.IsTemplate
                           && tagView.AreGraphicsOverridesAllowed();
            if (addTags)
            {
                try
                {
                    var tt = new FilteredElementCollector(_doc)
                                .OfClass(typeof(TextNoteType))
                                .Cast<TextNoteType>()
                                .FirstOrDefault();
                    if (tt != null) textTypeId = tt.Id;
                }
                catch { textTypeId = null; }
                if (textTypeId == null) addTags = false;
            }
            foreach (var fid in fabPartIds)
            {
                // Missing parts and parts without a model bounding box are skipped without being
                // counted.
                var part = _doc.GetElement(fid);
                if (part == null)
                {
                    continue;
                }
                var bbox = part.get_BoundingBox(null);
                if (bbox == null)
                {
                    continue;
                }

                // The point sits at the bounding-box center; for example a box from (0, 0, 0) to
                // (2, 4, 6) gives (1, 2, 3).
                var cx = (bbox.Min.X + bbox.Max.X) * 0.5;
                var cy = (bbox.Min.Y + bbox.Max.Y) * 0.5;
                var cz = (bbox.Min.Z + bbox.Max.Z) * 0.5;
                var pt = new XYZ(cx, cy, cz);

                string clock    = "CTR";
                string serviceS = CleanStampToken(ResolveMepServiceName(part));
                string dimText  = "";
                string tagText  = "";

                // Dimension and tag text are optional; a failure leaves them empty.
                try { dimText = sleeveSvc.ComputeSleeveDimText(part); } catch { }
                try { tagText = sleeveSvc.ComputeSleeveTagText(part); } catch { }

                // Host the point on the nearest level at or below it.
                var lvl = ResolveLevelForZ(cz);
                try
                {
                    var lp = PlacePointAtWorld(lpSym, pt, lvl);
                    if (lp == null) continue;

                    // Stamp Comments:
                    //   FentaRel|LpPoint|<sourceUid>|<context>|<Service>|<dimText>
                    // Layout/export code reads from index 2 onward.
                    try
                    {
                        var commentsParam = lp.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (commentsParam != null && !commentsParam.IsReadOnly &&
                            commentsParam.StorageType == StorageType.String)
                        {
                            // With no service but a dim text, the service slot is kept empty so
                            // the dim text stays at index 5. Example:
                            // "FentaRel|LpPoint|uid|CTR||4\"".
                            string stampComments = "FentaRel|LpPoint|" + part.UniqueId + "|" + clock;
                            // Service is appended only when present; with dim text but no service
                            // an empty slot keeps the layout, and with neither the stamp ends at
                            // the code.
                            if (!string.IsNullOrWhiteSpace(serviceS))
                                stampComments += "|" + serviceS;
                            else if (!string.IsNullOrWhiteSpace(dimText))
                                stampComments += "|";
                            if (!string.IsNullOrWhiteSpace(dimText))
                                stampComments += "|" + dimText;
                            commentsParam.Set(stampComments);
                        }
                    }
                    catch { /* comments may be read-only on this family instance */ }

                    // Mark carries the tag text, else the dimension text, else CTR-<id>.
                    try
                    {
                        var refParam = lp.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (refParam != null && !refParam.IsReadOnly && refParam.StorageType == StorageType.String)
                        {
                            // For example, with no tag text, dim text 4" and service CW the Mark
                            // is 4" CW; with neither text it is CTR- followed by the part's
                            // element id.
                            var signValue =
                                !string.IsNullOrWhiteSpace(tagText) ? tagText :
                                (!string.IsNullOrWhiteSpace(dimText) ? (dimText + (string.IsNullOrWhiteSpace(serviceS) ? "" : " " + serviceS)) :
                                 ("CTR-" + part.Id.Value.ToString()));
                            refParam.Set(signValue);
                        }
                    }
                    catch { /* mark may be read-only */ }

                    // Overlay a TextNote with the tag text in the tag view.
                    if (addTags && !string.IsNullOrWhiteSpace(tagText))
                    {
                        try
                        {
                            // The note is placed 0.5 ft from the point along model X and Y, at the
                            // point's elevation.
                            var note = new XYZ(pt.X + 0.5, pt.Y + 0.5, pt.Z);
                            TextNote.Create(_doc, tagView.Id, note, tagText, textTypeId);
                        }
                        catch { /* text note may not be allowed in 3D view without CropBox etc */ }
                    }

                    result.PointIds.Add(lp.Id);
                    result.PointsPlaced++;
                }
                catch (RegenerationFailedException) { throw; }
                catch { /* one bad placement doesn't kill the rest */ }
                // Parts whose placement threw are still counted as scanned.
                result.SleevesScanned++;
            }

            // Ok is true once the loop ends, even if no point was placed; callers read
            // PointsPlaced.
            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Legacy compatibility path: one "CTR" LP point at each selected sleeve's
        /// center; the sleeve size goes to the point's Identity Mark.
        /// </summary>
        public LpPlaceResult PlaceLpPointsAtSleeves(IList<ElementId> sleeveIds)
        {
            var result = new LpPlaceResult();
            if (sleeveIds == null || sleeveIds.Count == 0)
            {
                result.Error = "No sleeves selected.";
                return result;
            }
            // One footing sleeve in the selection refuses the whole call before any family is
            // resolved.
            if (ContainsFootingSleeves(sleeveIds))
            {
                result.Error = "Footing sleeves do not yet support layout points. Select wall or floor sleeves.";
                return result;
            }

            var lpSym = ResolveLpPointSymbol();
            if (lpSym == null)
            {
                result.Error = "Couldn't resolve a layout-point family. Load FF_Point.rfa or let the addin generate one.";
                return result;
            }
            if (!lpSym.IsActive)
            {
                try { lpSym.Activate(); } catch { /* best effort */ }
            }

            foreach (var sid in sleeveIds)
            {
                var sleeve = _doc.GetElement(sid);
                if (sleeve == null) continue;
                var bbox = sleeve.get_BoundingBox(null);
                if (bbox == null) continue;

                double cx = (bbox.Min.X + bbox.Max.X) * 0.5;
                double cy = (bbox.Min.Y + bbox.Max.Y) * 0.5;
                // X and Y come from the box center and Z from SleeveSurfaceZ, which moves imported
                // sleeves to their face elevation.
                double cz = SleeveSurfaceZ(sleeve, bbox);

                var pt = new XYZ(cx, cy, cz);
                string clock   = "CTR";
                string serviceS = CleanStampToken(ResolveSleeveServiceName(sleeve));

                // Pick the nearest level ≤ cz so our placed point sits on a visible level
                var lvl = ResolveLevelForZ(cz);
                try
                {
                    var lp = PlacePointAtWorld(lpSym, pt, lvl);
                    if (lp == null) continue;

                    // Stamp in Comments:
                    // FentaRel|LpPoint|<sleeveUid>|CTR|<serviceName>
                    try
                    {
                        var commentsParam = lp.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (commentsParam != null && !commentsParam.IsReadOnly &&
                            commentsParam.StorageType == StorageType.String)
                        {
                            // Without a service the stamp ends at the code segment.
                            string stampComments = string.IsNullOrWhiteSpace(serviceS)
                                ? "FentaRel|LpPoint|" + sleeve.UniqueId + "|" + clock
                                : $"FentaRel|LpPoint|{sleeve.UniqueId}|{clock}|{serviceS}";
                            commentsParam.Set(stampComments);
                        }
                    }
                    catch { /* instance comments may be constrained on shared family members */ }

                    // Mark gets a CTR-<sleeveId> value so each row is unique.
                    try
                    {
                        var refParam = lp.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (refParam != null && !refParam.IsReadOnly && refParam.StorageType == StorageType.String)
                        {
                            refParam.Set($"CTR-{sleeve.Id.Value.ToString()}");
                        }
                    }
                    catch { /* mark may be instance-read-only */ }
                    // The computed size goes to the Identity Mark parameter when one can be read;
                    // a null size leaves it untouched.
                    StampIdentityMark(lp, ComputeSleeveSizeMark(sleeve));

                    result.PointIds.Add(lp.Id);
                    result.PointsPlaced++;
                }
                catch (RegenerationFailedException) { throw; }
                catch { /* one bad placement doesn't kill the rest */ }
                result.SleevesScanned++;
            }

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Layout points for sleeves: one CTR point for a round sleeve, four CNR
        /// corner points for a rectangular one.
        /// </summary>
        public LpPlaceResult PlaceLayoutPointsForSleeves(IList<ElementId> sleeveIds)
        {
            // Points follow the sleeve's level unless the sleeve is a floor sleeve.
            return PlaceLayoutPointsForSleeves(sleeveIds, false);
        }

        /// <summary>
        /// When useSleeveZForPoints is set (and always for floor sleeves) points follow
        /// the sleeve elevation; otherwise they are placed relative to the sleeve's level.
        /// </summary>
        public LpPlaceResult PlaceLayoutPointsForSleeves(
            IList<ElementId> sleeveIds, bool useSleeveZForPoints)
        {
            var result = new LpPlaceResult();
            if (sleeveIds == null || sleeveIds.Count == 0)
            {
                result.Error = "No sleeves to point.";
                return result;
            }
            // Checked before any point is placed, so a selection with one footing sleeve places
            // nothing.
            if (ContainsFootingSleeves(sleeveIds))
            {
                result.Error = "Footing sleeves do not yet support layout points. Select wall or floor sleeves.";
                return result;
            }

            var lpSym = ResolveLpPointSymbol();
            if (lpSym == null)
            {
                result.Error = "Couldn't resolve a layout-point family. Load FF_Point.rfa or let the addin generate one.";
                return result;
            }
            if (!lpSym.IsActive)
            {
                try { lpSym.Activate(); } catch { /* best effort */ }
            }

            // Regenerate once up front, and only when a selected sleeve has neither
            // a point location nor a settled bounding box.
            bool anyUnsettled = false;
            // This pre-pass stops at the first unsettled sleeve; read errors on single sleeves are
            // ignored.
            foreach (var sid0 in sleeveIds)
            {
                try
                {
                    var e0 = _doc.GetElement(sid0);
                    if (e0 == null) continue;
                    if (!(e0.Location is LocationPoint) && e0.get_BoundingBox(null) == null)
                    { anyUnsettled = true; break; }
                }
                catch { }
            }
            if (anyUnsettled)
            {
                // Regeneration failures propagate; any other exception is ignored.
                try { _doc.Regenerate(); }
                catch (RegenerationFailedException) { throw; }
                catch { /* per-sleeve reads below may still recover */ }
            }

            int point_progress = 0;
            foreach (var sid in sleeveIds)
            {
                // Counts every id, missing elements included, so progress matches the selection
                // size.
                ++point_progress;
                // Report progress every 25 sleeves.
                if ((point_progress % 25) == 0)
                    FentaRelPane.ReportProgress(98,
                        $"Layout points {point_progress}/{sleeveIds.Count}…", "");
                var sleeve = _doc.GetElement(sid);
                if (sleeve == null) continue;
                var famInst = sleeve as FamilyInstance;

                // Prefer the sleeve's own location point; fall back to the
                // bounding-box center only when it has none.
                XYZ center = null;
                try
                {
                    // A point-based family instance uses its insertion point as the center.
                    if (sleeve.Location is LocationPoint sloc)
                        center = sloc.Point;
                }
                catch { /* not every sleeve element exposes a point location */ }

                BoundingBoxXYZ bbox = sleeve.get_BoundingBox(null);
                bool centerFromBox = false;
                // The box center is used only when there is no location point, and centerFromBox
                // records that so the Z rule below can switch to SleeveSurfaceZ.
                if (center == null && bbox != null)
                {
                    center = new XYZ(
                        (bbox.Min.X + bbox.Max.X) * 0.5,
                        (bbox.Min.Y + bbox.Max.Y) * 0.5,
                        (bbox.Min.Z + bbox.Max.Z) * 0.5);
                    centerFromBox = true;
                }
                if (center == null) continue;

                double cx = center.X;
                double cy = center.Y;
                string symName = famInst?.Symbol?.FamilyName ?? "";
                // Floor sleeves are recognized by _Floor in the family name, or for non-family
                // elements by a |Kind:floor marker in their stamp.
                bool isFloorSleeve = symName.IndexOf("_Floor", StringComparison.OrdinalIgnoreCase) >= 0;
                if (famInst == null && !isFloorSleeve)
                {
                    // Imported floor markers are DirectShapes; their stamp identifies them.
                    try
                    {
                        var stampText = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                        if (stampText.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0) isFloorSleeve = true;
                    }
                    catch { }
                }

                Level lvl;
                double markerZ;
                // Floor sleeves, or any sleeve when useSleeveZForPoints is set, put points 0.25 ft
                // above the sleeve elevation; a sleeve face at 10.0 ft gives markers at 10.25 ft
                // on the level at or below 10.0.
                if (useSleeveZForPoints || isFloorSleeve)
                {
                    double sleeveZ = centerFromBox && bbox != null
                        ? SleeveSurfaceZ(sleeve, bbox)
                        : center.Z;
                    markerZ = sleeveZ + 0.25;
                    lvl = ResolveLevelForZ(sleeveZ);
                }
                else
                {
                    // Otherwise the level at or below the center is used and markerZ is 0.25 ft
                    // above that level; without any level the sleeve is skipped.
                    lvl = ResolveLevelForZ(center.Z);
                    if (lvl == null) continue;
                    markerZ = lvl.ProjectElevation + 0.25;
                }
                // Covers the sleeve-elevation branch, which also needs a level.
                if (lvl == null) continue;

                // Each size reads the FF_ parameter first, then the legacy name, then 0; only
                // positive double values count.
                double sleeveDiameter = ReadParamFt(sleeve, "FF_SleeveDiameter", ReadParamFt(sleeve, "Sleeve Diameter", 0.0));
                double sleeveWidth = ReadParamFt(sleeve, "FF_SleeveWidth", ReadParamFt(sleeve, "Sleeve Width", 0.0));
                double sleeveHeight = ReadParamFt(sleeve, "FF_SleeveHeight",
                    ReadParamFt(sleeve, "Sleeve Height", 0.0));
                bool isRoundSleeve;
                // Width and height together mean rectangular even when a diameter is also set;
                // with no usable size, _RD in the family name decides.
                if (sleeveWidth > 0.0 && sleeveHeight > 0.0)
                    isRoundSleeve = false;
                else if (sleeveDiameter > 0.0)
                    isRoundSleeve = true;
                else
                    isRoundSleeve = symName.IndexOf("_RD", StringComparison.OrdinalIgnoreCase) >= 0;

                var points = new List<(XYZ pt, string code)>();
                // Only the level rule keeps the center's own Z for a round point; floor and
                // sleeve-Z cases use markerZ.
                bool useCenterZ = !(useSleeveZForPoints || isFloorSleeve);
                if (isRoundSleeve)
                {
                    points.Add((new XYZ(cx, cy, useCenterZ ? center.Z : markerZ), "CTR"));
                }
                else
                {
                    // Half sizes default to 0.5 ft each when no width or height parameter is set,
                    // because the fallback full size is 1.0 ft.
                    double markerHalfX = ReadParamFt(sleeve, "FF_SleeveWidth", ReadParamFt(sleeve, "Sleeve Width", 1.0)) * 0.5;
                    double markerHalfY = ReadParamFt(sleeve, "FF_SleeveHeight", ReadParamFt(sleeve, "Sleeve Height", 1.0)) * 0.5;

                    // Local X in plan comes from the instance transform; an imported
                    // marker falls back to the axis stored in its stamp.
                    var T = famInst?.GetTransform() ?? Transform.Identity;
                    // Non-family elements start from the identity transform; a stored axis, when
                    // readable and not near vertical, replaces its X and Y bases.
                    if (famInst == null)
                    {
                        try
                        {
                            var sleeveStamp = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                            var identityAxis = SleeveService.TryParseAxisSegment(sleeveStamp);
                            // An axis with |Z| of 0.9 or more is close to vertical, so no plan
                            // direction is taken from it.
                            if (identityAxis != null && Math.Abs(identityAxis.Z) < 0.9)
                            {
                                // Local X is the stored axis turned 90 degrees in plan; for
                                // example axis (1, 0, 0) gives local X (0, 1, 0) and local Y (-1,
                                // 0, 0).
                                var localX = new XYZ(-identityAxis.Y, identityAxis.X, 0.0);
                                if (localX.GetLength() > 1e-6)
                                {
                                    localX = localX.Normalize();
                                    T = Transform.Identity;
                                    T.BasisX = localX;
                                    T.BasisY = new XYZ(-localX.Y, localX.X, 0.0);
                                }
                            }
                        }
                        catch { }
                    }

                    // Floor corners are centered at markerZ; wall corners below use the center's
                    // own Z.
                    var corner = new XYZ(cx, cy, markerZ);
                    if (isFloorSleeve)
                    {
                        // Floor sleeves: the four plan corners at marker elevation.
                        var localX = new XYZ(T.BasisX.X, T.BasisX.Y, 0.0);
                        var localY = new XYZ(T.BasisY.X, T.BasisY.Y, 0.0);
                        // Bases are flattened to plan and normalized; a basis with no plan
                        // component stays a zero vector, so the corners collapse along that
                        // direction.
                        if (localX.GetLength() > 1e-6) localX = localX.Normalize();
                        if (localY.GetLength() > 1e-6) localY = localY.Normalize();

                        // Corners are half width along local X and half height along local Y; with
                        // local X (1, 0, 0), local Y (0, 1, 0) and a 2 ft by 1 ft sleeve they sit
                        // at X ± 1 and Y ± 0.5.
                        points.Add((corner + localX.Multiply(markerHalfX) + localY.Multiply(markerHalfY), "CNR"));
                        points.Add((corner + localX.Multiply(markerHalfX) + localY.Multiply(-markerHalfY), "CNR"));
                        points.Add((corner + localX.Multiply(-markerHalfX) + localY.Multiply(markerHalfY), "CNR"));
                        points.Add((corner + localX.Multiply(-markerHalfX) + localY.Multiply(-markerHalfY), "CNR"));
                    }
                    else
                    {
                        // Wall sleeves stay vertical; only the local X axis can turn in plan.
                        var localX = new XYZ(T.BasisX.X, T.BasisX.Y, 0.0);
                        if (localX.GetLength() > 1e-6) localX = localX.Normalize();

                        // Wall corners lie in the vertical plane through the center: half width
                        // along local X and half height straight up and down, for example Z ± 0.5
                        // for a 1 ft high sleeve.
                        var baseCenter = new XYZ(cx, cy, center.Z);
                        points.Add((baseCenter + localX.Multiply(markerHalfX) + XYZ.BasisZ.Multiply(markerHalfY), "CNR"));
                        points.Add((baseCenter + localX.Multiply(markerHalfX) + XYZ.BasisZ.Multiply(-markerHalfY), "CNR"));
                        points.Add((baseCenter + localX.Multiply(-markerHalfX) + XYZ.BasisZ.Multiply(markerHalfY), "CNR"));
                        points.Add((baseCenter + localX.Multiply(-markerHalfX) + XYZ.BasisZ.Multiply(-markerHalfY), "CNR"));
                    }
                }

                string serviceS = CleanStampToken(ResolveSleeveServiceName(sleeve));
                string sleeveMark = "";
                try
                {
                    // The sleeve Mark feeds the point Mark and is cleaned so it cannot add stamp
                    // separators.
                    var markParam = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (markParam != null && markParam.StorageType == StorageType.String)
                        sleeveMark = CleanStampToken(markParam.AsString() ?? "");
                }
                catch { }
                // The size string is computed once and stamped on every point of this sleeve.
                string idMark = ComputeSleeveSizeMark(sleeve);

                int variantIndex = 0;
                foreach (var placement in points)
                {
                    variantIndex++;
                    XYZ pt = placement.pt;
                    string code = placement.code;
                    try
                    {
                        var lp = PlacePointAtWorld(lpSym, pt, lvl);
                        if (lp == null) continue;

                        try
                        {
                            var commentsParam = lp.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (commentsParam != null && !commentsParam.IsReadOnly && commentsParam.StorageType == StorageType.String)
                            {
                                commentsParam.Set(string.IsNullOrWhiteSpace(serviceS)
                                    ? "FentaRel|LpPoint|" + sleeve.UniqueId + "|" + code
                                    : "FentaRel|LpPoint|" + sleeve.UniqueId + "|" + code + "|" + serviceS);
                            }
                        }
                        catch { }

                        try
                        {
                            var nameParam = lp.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                            if (nameParam != null && !nameParam.IsReadOnly && nameParam.StorageType == StorageType.String)
                            {
                                // The point Mark is code plus the sleeve Mark, or the sleeve's
                                // element id when it has none; with four corners a suffix 1 to 4
                                // follows, for example CNR-A12-3.
                                string signPrefix = !string.IsNullOrWhiteSpace(sleeveMark)
                                    ? code + "-" + sleeveMark
                                    : code + "-" + sleeve.Id.Value.ToString();

                                nameParam.Set(points.Count > 1
                                    ? (signPrefix + "-" + variantIndex.ToString())
                                    : signPrefix);
                            }
                        }
                        catch { }

                        StampIdentityMark(lp, idMark);

                        result.PointIds.Add(lp.Id);
                        result.PointsPlaced++;
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch { }
                }

                // Counted once per sleeve that reached placement, whatever number of its points
                // succeeded.
                result.SleevesScanned++;
            }

            // Ok is set even when nothing was placed; PointsPlaced tells callers how many points
            // exist.
            result.Ok = true;
            return result;
        }

        /// <summary>
        /// True as soon as one id's Comments match the footing policy; missing elements count as
        /// not footing.
        /// </summary>
        private bool ContainsFootingSleeves(IEnumerable<ElementId> sleeveIds)
        {
            foreach (var sleeveId in sleeveIds)
            {
                var comment = _doc.GetElement(sleeveId)?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                if (FootingSleevePolicy.IsFootingComments(comment)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------
        // Sleeve size helpers
        // ------------------------------------------------------------
        private static bool HasLengthParam(Element e, string name)
        {
            try
            {
                // True when the named parameter found through FFParamCompat stores a double; any
                // lookup error gives false.
                var p = FFParamCompat.GetFF(e, name);
                return p != null && p.StorageType == StorageType.Double;
            }
            catch { return false; }
        }

        private static double ReadParamFt(Element e, string name, double fallbackFt)
        {
            try
            {
                var p = FFParamCompat.GetFF(e, name);
                // Zero and negative values count as unset and return the fallback, so a chain like
                // ReadParamFt(e, a, ReadParamFt(e, b, 0)) yields the first positive value.
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0.0)
                    return p.AsDouble();
            }
            catch { }
            return fallbackFt;
        }

        private static string FormatSleeveDim(double inches)
        {
            // Negative input is clamped to zero and prints as 0".
            if (inches < 0) inches = 0;
            // Rounds to the nearest sixteenth and reduces the fraction: 4.5625 in gives 73
            // sixteenths, printed 4 9/16"; 0.25 in reduces 4/16 to 1/4"; 6.0 in prints 6".
            int total16 = (int)Math.Round(inches * 16.0);
            int whole = total16 / 16;
            int rem16 = total16 % 16;
            if (rem16 == 0) return whole.ToString() + "\"";
            int num = rem16;
            int den = 16;
            while (num % 2 == 0 && den > 1) { num /= 2; den /= 2; }
            if (whole == 0) return num.ToString() + "/" + den.ToString() + "\"";
            return whole.ToString() + " " + num.ToString() + "/" + den.ToString() + "\"";
        }

        /// <summary>
        /// Same size string for modeled sleeves, marker points, and exported IDs.
        /// Fractional actual instance dimensions must not be collapsed to the
        /// family's whole-inch name or CTR/CNR identity will be ambiguous.
        /// Returns null when no numeric size can be read.
        /// </summary>
        private static string ComputeSleeveSizeMark(Element sleeve)
        {
            if (sleeve == null) return null;
            try
            {
                var sym = (sleeve as FamilyInstance)?.Symbol;
                // Reads the instance's FF_ name, then its legacy name, then the same two on the
                // type, taking the first positive value.
                double Read(string fentaRelName, string legacyName)
                {
                    double v = ReadParamFt(sleeve, fentaRelName, 0);
                    if (v <= 0) v = ReadParamFt(sleeve, legacyName, 0);
                    if (v <= 0.0 && sym != null)
                    {
                        v = ReadParamFt(sym, fentaRelName, 0);
                        if (v <= 0) v = ReadParamFt(sym, legacyName, 0);
                    }
                    return v;
                }
                var standardDiameter = Read("FF_SleeveDiameter", "Sleeve Diameter");
                var standardWidth = Read("FF_SleeveWidth", "Sleeve Width");
                var standardHeight = Read("FF_SleeveHeight", "Sleeve Height");
                // A diameter wins unless both width and height exist; for example width 0.5 ft and
                // height 0.3333 ft with no diameter give 6" x 4".
                if (standardDiameter > 0.0 && (standardWidth <= 0.0 || standardHeight <= 0.0))
                    return FormatSleeveDim(standardDiameter * 12.0);
                var nonround = standardWidth > 0.0 && standardHeight > 0.0;
                if (nonround)
                    return FormatSleeveDim(standardWidth * 12.0) + " x " +
                        FormatSleeveDim(standardHeight * 12.0);
                if (standardDiameter > 0.0)
                    return FormatSleeveDim(standardDiameter * 12.0);

                // With no positive size parameter, the inch size parsed from the type name is used
                // as whole inches.
                if (sym != null)
                {
                    var n = SleeveService.ParseTypeInchSize(sym.Name, out _);
                    if (n > 0) return n.ToString() + "\"";
                }
            }
            catch { }
            return null;
        }

        /// <summary>Exact CTR/CNR sleeve size in Instance Identity Mark (Mark is clock).</summary>
        private static void StampIdentityMark(FamilyInstance point, string idMark)
        {
            // A null point or empty size does nothing; a missing or read-only Identity Mark is
            // skipped.
            if (point == null || string.IsNullOrEmpty(idMark)) return;
            try
            {
                var p = FFParamCompat.GetFF(point, "Identity Mark");
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(idMark);
            }
            catch { /* parameter absent on many library members — comments stamp still wins */ }
        }

        // ------------------------------------------------------------
        // Control-point layout export
        // ------------------------------------------------------------
        public class ControlPointSpec
        {
            /// <summary>
            /// Easting, Northing and Elevation are in feet, read as shared or internal coordinates
            /// according to the caller's coordinateMode.
            /// </summary>
            public double  Easting   { get; set; }
            /// <summary>Optional point code/name. Blank points inherit CP###.</summary>
            public string Code { get; set; } = "";

            public string Description { get; set; } = "";
            public double  Northing  { get; set; }
            public double  Elevation { get; set; }
        }

        public class ControlPointPlaceResult
        {
            public bool Ok { get; set; }
            /// <summary>
            /// Requested counts every entry including nulls; PointsSkipped counts null entries and
            /// failed placements.
            /// </summary>
            public int Requested { get; set; }
            public int PointsPlaced { get; set; }
            public int PointsSkipped { get; set; }
            public List<ElementId> PointIds { get; set; } = new List<ElementId>();
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Place layout points at supplied coordinates: shared coordinates by default,
        /// internal ones when coordinateMode is "internal". Each point gets a CONTROL
        /// stamp in Comments and its code as Mark; rows that fail are skipped.
        /// </summary>
        public ControlPointPlaceResult PlaceControlPointsAtCoordinates(IList<ControlPointSpec> points, string coordinateMode = "shared")
        {
            var result = new ControlPointPlaceResult { Requested = points?.Count ?? 0 };
            if (points == null || points.Count == 0)
            {
                result.Error = "No control points were provided.";
                return result;
            }

            var lpSym = ResolveLpPointSymbol();
            if (lpSym == null)
            {
                result.Error = "Couldn't resolve a layout-point family. Load FF_Point.rfa or let the addin generate one.";
                return result;
            }
            if (!lpSym.IsActive)
            {
                try { lpSym.Activate(); } catch { }
            }

            // Any mode other than internal, compared without case, is treated as shared, null
            // included.
            bool useShared = !string.Equals(coordinateMode, "internal", StringComparison.OrdinalIgnoreCase);
            int ordinal = 0;

            foreach (var pointSpec in points)
            {
                // Ordinal also counts null entries, so a blank code on the third entry becomes
                // CP003 whatever happened to the entries before it.
                ordinal++;
                if (pointSpec == null)
                {
                    result.PointsSkipped++;
                    continue;
                }

                // Code and description are cleaned of separators so they cannot break the stamp.
                string code = CleanStampToken(pointSpec.Code);
                if (string.IsNullOrWhiteSpace(code))
                    code = $"CP{ordinal:D3}";
                string description = CleanStampToken(pointSpec.Description);

                try
                {
                    var shared = new XYZ(pointSpec.Easting, pointSpec.Northing, pointSpec.Elevation);
                    // Shared input goes through the active project location; a conversion failure
                    // skips this row instead of placing it at internal coordinates.
                    var inner = useShared ? SharedToInternal(shared) : shared;
                    // The point is hosted on the level at or below the converted internal Z.
                    var lvl = ResolveLevelForZ(inner.Z);

                    var lp = PlacePointAtWorld(lpSym, inner, lvl);
                    if (lp == null)
                    {
                        result.PointsSkipped++;
                        continue;
                    }

                    try
                    {
                        // The CONTROL:: prefix keeps control identities apart from
                        // sleeve and hanger source ids; the description is optional.
                        string stampId = "CONTROL::" + code;
                        // For example code CP001 with description gridline A gives
                        // FentaRel|LpPoint|CONTROL::CP001|CP001|CONTROL|gridline A.
                        string stampValue = string.IsNullOrWhiteSpace(description)
                            ? $"FentaRel|LpPoint|{stampId}|{code}|CONTROL"
                            : $"FentaRel|LpPoint|{stampId}|{code}|CONTROL|{description}";

                        var comments = lp.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (comments != null && !comments.IsReadOnly && comments.StorageType == StorageType.String)
                            comments.Set(stampValue);
                    }
                    catch { }

                    try
                    {
                        var refP = lp.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (refP != null && !refP.IsReadOnly && refP.StorageType == StorageType.String)
                            refP.Set(code);
                    }
                    catch { }

                    result.PointIds.Add(lp.Id);
                    result.PointsPlaced++;
                }
                catch (RegenerationFailedException) { throw; }
                catch
                {
                    result.PointsSkipped++;
                }
            }

            // Ok needs at least one placed point.
            result.Ok = result.PointsPlaced > 0;
            if (!result.Ok && string.IsNullOrEmpty(result.Error))
                result.Error = "No control points were placed.";
            return result;
        }

        private FamilySymbol ResolveLpPointSymbol()
        {
            // 1) Project already has a layout-point family loaded?
            try
            {
                // First choice is any loaded type whose lowercased family name contains ff_point,
                // layout point or fentarel_lp_point, or equals lp_point; the collector's first
                // match is taken.
                var loaded = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(s => s.Family != null)
                    .FirstOrDefault(s =>
                    {
                        var n = (s.Family.Name ?? "").ToLowerInvariant();
                        return n.Contains("ff_point") || n == "lp_point" ||
                               n.Contains("layout point") || n.Contains("fentarel_lp_point");
                    });
                if (loaded != null) return loaded;
            }
            catch { }

            // 2) Look adjacent to the add-in DLL (plugin bundle) and in the shared family folder
            var asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            // Candidate files are tried in order: two beside the add-in assembly, then a fixed
            // path on a shared drive.
            var candidates = new[]
            {
                Path.Combine(asmDir, "Families", "Trimble", "FF_Point.rfa"),
                Path.Combine(asmDir, "Families", "Sleeves", "FentaRel_LP_Point.rfa"),
                @"O:\Database\Documents\Projects\Revit Family Database\Trimble\FF_Point.rfa"
            };
            foreach (var rfaPath in candidates)
            {
                if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath)) continue;
                try
                {
                    Family fam;
                    // Loading changes the document, so it needs an open transaction; the first
                    // type of the loaded family is returned.
                    if (_doc.LoadFamily(rfaPath, out fam) && fam != null)
                    {
                        var firstSym = fam.GetFamilySymbolIds().FirstOrDefault();
                        if (firstSym != null && firstSym != ElementId.InvalidElementId)
                            return _doc.GetElement(firstSym) as FamilySymbol;
                    }
                }
                catch { /* file might be corrupt — try next */ }
            }

            // Null tells callers that no layout-point family is available.
            return null;
        }

        /// <summary>
        /// Sleeve elevation for a layout point: the bounding-box mid height, or for
        /// imported DirectShape sleeves the face elevation derived from their stamp.
        /// </summary>
        private static double SleeveSurfaceZ(Element sleeve, BoundingBoxXYZ bb)
        {
            // Without a box the elevation is 0.0.
            if (bb == null) return 0.0;
            double fallback = (bb.Min.Z + bb.Max.Z) * 0.5;
            // Family-based sleeves always use the box mid height.
            if (!(sleeve is DirectShape))
                return fallback;

            // Imported sleeves: the face is the box top minus the stamped
            // proud/up distance.
            string stamp = "";
            try
            {
                stamp = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            }
            catch { }

            // Only a nonnegative parsed value is used; the face is then the box top minus it, for
            // example a top at 10.5 ft and 0.5 ft gives 10.0 ft.
            double proudUp = SleeveService.TryParseProudUpFt(stamp);
            if (proudUp >= 0.0)
                return bb.Max.Z - proudUp;

            // Imported floor sleeves without a proud/up value use the box top.
            if (stamp.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0)
                return bb.Max.Z;

            // Other imported geometry keeps the center rule.
            return fallback;
        }

        private Level ResolveLevelForZ(double z)
        {
            try
            {
                // Levels are sorted by elevation, and the last one at or below z plus 0.01 ft
                // wins; for levels at 0 and 10, z = 9.995 picks the level at 10.
                var levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .ToList();
                if (levels.Count == 0) return null;

                // A z below every level still gets the lowest level; null comes only from a
                // document without levels or from an error.
                Level best = levels[0];
                foreach (var l in levels)
                {
                    if (l.ProjectElevation <= z + 0.01) best = l;
                    else break;
                }
                return best;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------
        // Coordinate conversion (no silent fallback to internal coordinates)
        // ------------------------------------------------------------
        private XYZ SharedToInternal(XYZ shared)
        {
            try
            {
                RequireFiniteLayoutCoordinate(shared);
                // Build the internal-to-shared transform from basis probes and invert it.
                var origin = InternalToShared(XYZ.Zero);
                var toShared = Transform.Identity;
                toShared.Origin = origin;
                toShared.BasisX = InternalToShared(XYZ.BasisX) - origin;
                toShared.BasisY = InternalToShared(XYZ.BasisY) - origin;
                toShared.BasisZ = InternalToShared(XYZ.BasisZ) - origin;
                var inner = toShared.Inverse.OfPoint(shared);
                RequireFiniteLayoutCoordinate(inner);
                return inner;
            }
            catch (Exception ex)
            {
                // Wraps every failure, nonfinite input included, so callers get one message saying
                // no internal-coordinate fallback was used.
                throw new InvalidOperationException(
                    "Shared coordinates could not be converted. Check the active Project Location; no internal-coordinate fallback was used. " + ex.Message, ex);
            }
        }

        private XYZ InternalToShared(XYZ internalPt)
        {
            try
            {
                RequireFiniteLayoutCoordinate(internalPt);
                // Uses the active project location; a missing location or position throws instead
                // of returning the input.
                var location = _doc.ActiveProjectLocation
                    ?? throw new InvalidOperationException("The active Project Location is unavailable.");
                var position = location.GetProjectPosition(internalPt)
                    ?? throw new InvalidOperationException("Revit did not report shared coordinates for this point.");
                // Shared coordinates are east, north and elevation, in feet.
                var shared = new XYZ(position.EastWest, position.NorthSouth, position.Elevation);
                RequireFiniteLayoutCoordinate(shared);
                return shared;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Shared coordinates could not be read. Check the active Project Location; no internal-coordinate fallback was used. " + ex.Message, ex);
            }
        }

        private static void RequireFiniteLayoutCoordinate(XYZ point)
        {
            // Null counts as invalid, so callers can pass a possibly missing location straight in
            // and get the same error.
            if (point == null ||
                double.IsNaN(point.X) || double.IsInfinity(point.X) ||
                double.IsNaN(point.Y) || double.IsInfinity(point.Y) ||
                double.IsNaN(point.Z) || double.IsInfinity(point.Z))
                throw new InvalidOperationException("A layout point has an invalid coordinate.");
        }

        // ------------------------------------------------------------
        // LP Point Export — CSV / TXT / LandXML / DXF + domain formats
        // ------------------------------------------------------------
        private sealed class LpRow : PointLayoutExportData.Row {}

        /// <summary>Metadata resolved from SleeveUid.</summary>
        private sealed class SleeveMeta
        {
            /// <summary>
            /// Service and Mark of a source sleeve, filled by ResolveSleeveMeta and used only when
            /// a point's own stamp lacks them.
            /// </summary>
            public string Service { get; set; } = "";
            public string Mark { get; set; } = "";
        }

        public enum LpExportFormat
        {
            CsvBim,
            TxtBim,
            LandXml,
            Dxf,
            /// <summary>
            /// PNEZD text with stable COGO point numbers.
            /// </summary>
            DwgCogoPnezd,
            HiltiLayout,
            /// <summary>
            /// Column order comes from the trimbleColumnOrder argument and is validated before any
            /// rows are collected.
            /// </summary>
            TrimbleTfl
        }

        public class LpExportResult
        {
            public bool Ok { get; set; }
            public int  Count { get; set; }
            public string Path { get; set; } = "";
            public string Error { get; set; } = "";
            /// <summary>
            /// Echoes the column order used, only for TrimbleTfl.
            /// </summary>
            public string TrimbleColumnOrder { get; set; } = "";
        }

        /// <summary>
        /// Export LayoutPoint instances to the chosen format.
        /// </summary>
        public LpExportResult ExportLpPoints(LpExportFormat format,
                                              IList<ElementId> pointIds,
                                              bool useSharedCoords = true,
                                              string trimbleColumnOrder = "name-code-nez")
        {
            try
            {
                // An invalid column order fails before any point is read.
                if (format == LpExportFormat.TrimbleTfl)
                    PointLayoutExportData.ValidateTrimbleOrder(trimbleColumnOrder);
                // COGO numbers are assigned only for DwgCogoPnezd, and source descriptions only
                // for the name-xyz-description column order.
                var rows = CollectLpRows(pointIds, useSharedCoords,
                    format == LpExportFormat.DwgCogoPnezd,
                    format == LpExportFormat.TrimbleTfl &&
                        trimbleColumnOrder == "name-xyz-description");
                // Zero rows gives an error result and no file.
                if (rows.Count == 0)
                    return new LpExportResult { Ok = false,
                        Error = "No LP points to export. Place some first." };

                var outDir  = ResolveOutputDir();
                Directory.CreateDirectory(outDir);
                var projBase = SanitizeFileSegment(_doc.Title);
                var fileBase = projBase + "_lppoints";
                var ext = ExtensionForFormat(format);
                // The name is project title, _lppoints and the lowercased format name, for example
                // MyProj_lppoints_csvbim.csv, with a numeric suffix when that name is taken.
                var fileName = MakeUniqueFileName(outDir, fileBase + "_" + format.ToString().ToLowerInvariant(), ext);
                var outPath = Path.Combine(outDir, fileName);

                string content;
                switch (format)
                {
                    case LpExportFormat.CsvBim:   content = WriteCsvBim(rows); break;
                    case LpExportFormat.TxtBim:   content = WriteTxtBim(rows); break;
                    case LpExportFormat.LandXml:  content = WriteLandXml(rows); break;
                    case LpExportFormat.Dxf:      content = WriteDxfBlocks(rows); break;
                    case LpExportFormat.DwgCogoPnezd: content = WriteCogoPnezd(rows); break;
                    case LpExportFormat.HiltiLayout:   content = WriteHiltiLayout(rows); break;
                    case LpExportFormat.TrimbleTfl:    content = WriteTrimbleTfl(rows, trimbleColumnOrder); break;
                    default: content = ""; break;
                }

                if (string.IsNullOrEmpty(content))
                    return new LpExportResult { Ok = false, Error = "Unknown format: " + format.ToString() };

                // Writes to a uniquely named temporary file beside the target and then moves it
                // into place, so the final name never holds a partly written file.
                string tempPath = outPath + "." + Guid.NewGuid().ToString("N") + ".writing";
                try
                {
                    // UTF-8 without a byte-order mark; the encoder throws on invalid characters
                    // instead of replacing them.
                    File.WriteAllText(tempPath, content, new UTF8Encoding(false, true));
                    File.Move(tempPath, outPath);
                }
                finally
                {
                    // Removes the temporary file when the move did not happen; a delete failure is
                    // ignored.
                    if (File.Exists(tempPath)) try { File.Delete(tempPath); } catch { }
                }
                return new LpExportResult { Ok = true, Path = outPath, Count = rows.Count,
                    TrimbleColumnOrder = format == LpExportFormat.TrimbleTfl ? trimbleColumnOrder : "" };
            }
            catch (Exception ex)
            {
                // Any failure, including a rod marker that no longer matches its source, becomes
                // an error result with no file written.
                return new LpExportResult { Ok = false, Error = ex.Message };
            }
        }

        // ------------------------------------------------------------
        // Internals for export
        // ------------------------------------------------------------
        private List<LpRow> CollectLpRows(IList<ElementId> pointIds,
                                           bool useSharedCoords = true,
                                           bool cogoNumbers = false,
                                           bool includeSourceDescription = false)
        {
            var rows = new List<LpRow>();

            // All stamped layout points in the project, not only the requested ones.
            var allLp = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => PointLayoutExportData.IsLpStamp(ReadLpStamp(fi)))
                .ToList();
            // Stable identities must cover the WHOLE project, not just the selected
            // subset, so exporting a subset never renumbers points.
            var names = PointLayoutExportData.AssignNames(
                ((Element)_doc.ProjectInformation)?.UniqueId,
                allLp.Select(fi => new PointLayoutExportData.Identity {
                    UniqueId = fi.UniqueId, ControlId = ControlPointId(ReadLpStamp(fi))
                }));
            // COGO numbers are derived from the same project-wide names, so a point keeps its
            // number in subset exports.
            Dictionary<string, int> cogoNumbersByName = cogoNumbers
                ? PointLayoutExportData.AssignCogoNumbers(names.Values)
                : null;

            IEnumerable<FamilyInstance> toProcess;
            if (pointIds != null)
            {
                // Requested ids are kept only when they are stamped layout points, and duplicates
                // by unique id collapse to one.
                toProcess = pointIds
                    .Select(id => _doc.GetElement(id) as FamilyInstance)
                    .Where(fi => fi != null && PointLayoutExportData.IsLpStamp(ReadLpStamp(fi)))
                    .GroupBy(fi => fi.UniqueId, StringComparer.Ordinal)
                    .Select(g => g.First());
            }
            else
            {
                // A null id list exports every stamped layout point; an empty list exports none.
                toProcess = allLp;
            }

            // Sleeve metadata is cached by source unique id, ignoring case, so several points from
            // one sleeve look it up once.
            var sleeveMeta = new Dictionary<string, SleeveMeta>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // One cached rod index serves every TryResolveRodPointForExport call in the loop;
                // the finally block releases it.
                BeginRodPointExportValidation();
                // Rows come out sorted by assigned name with ordinal comparison, independent of
                // selection order.
                foreach (var fi in toProcess.OrderBy(fi => names[fi.UniqueId], StringComparer.Ordinal))
            {
                XYZ inner = (fi.Location as LocationPoint)?.Point;
                // Rod markers export their anchor instead of the dropped marker location; a rod
                // marker that fails validation throws and aborts the whole collection.
                bool isRodPoint = TryResolveRodPointForExport(
                    fi, out XYZ rodAnchor, out RodLayoutMetadata rodMetadata);
                if (isRodPoint) inner = rodAnchor;
                // A point with no location aborts the export rather than producing a partial file.
                if (inner == null)
                    throw new InvalidOperationException(
                        "Layout point " + names[fi.UniqueId] +
                        " has no readable position. No point file was written.");
                PointLayoutExportData.RequireFinite(inner.X, "easting");
                PointLayoutExportData.RequireFinite(inner.Y, "northing");
                PointLayoutExportData.RequireFinite(inner.Z, "elevation");

                string code = "CTR";
                string sleeveUid = "";
                string mark = "";
                string svc = "";

                try
                {
                    string stamp = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    if (stamp.StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Stamp segments are 2 source uid, 3 code, 4 service and 5 mark; shorter
                        // stamps keep the defaults, so FentaRel|LpPoint|uid|CNR gives code CNR
                        // with empty service and mark.
                        var parts = stamp.Split('|');
                        if (parts.Length >= 4)
                        {
                            sleeveUid = parts[2];
                            code = parts[3];
                        }
                        if (parts.Length >= 5)
                            svc = parts[4] ?? "";
                        if (parts.Length >= 6)
                            mark = parts[5] ?? "";
                    }
                }
                catch { /* ignore */ }

                code = CleanStampToken(code);
                // An empty code after cleaning falls back to CTR.
                if (string.IsNullOrWhiteSpace(code)) code = "CTR";
                svc = CleanStampToken(svc);
                mark = CleanStampToken(mark);

                // A missing mark or service is filled from the source sleeve, looked up once per
                // uid.
                if (!string.IsNullOrWhiteSpace(sleeveUid))
                {
                    if (!sleeveMeta.TryGetValue(sleeveUid, out var meta))
                    {
                        meta = ResolveSleeveMeta(sleeveUid);
                        sleeveMeta[sleeveUid] = meta;
                    }
                    if (meta != null)
                    {
                        if (string.IsNullOrWhiteSpace(mark)) mark = meta.Mark ?? "";
                        if (string.IsNullOrWhiteSpace(svc)) svc = meta.Service ?? "";
                    }
                }

                // Shared conversion has no fallback: a failure throws and fails the export.
                XYZ export = useSharedCoords
                    ? InternalToShared(inner)
                    : inner;
                PointLayoutExportData.RequireFinite(export.X, "easting");
                PointLayoutExportData.RequireFinite(export.Y, "northing");
                PointLayoutExportData.RequireFinite(export.Z, "elevation");
                // PointKind is rod for validated rod markers, control for sources starting with
                // CONTROL::, and sleeve for everything else, fabrication part points included;
                // rod-only fields stay null or empty on other kinds, and RodIndex is set only for
                // a rod bound to a source.
                rows.Add(new LpRow
                {
                    PointId = names[fi.UniqueId], CogoPointNumber =
                        cogoNumbersByName == null ? 0 : cogoNumbersByName[names[fi.UniqueId]],
                    Code = code,
                    SleeveUid = sleeveUid,
                    SleeveMark = mark,
                    Service = svc,
                    X = export.X,
                    Y = export.Y,
                    Z = export.Z,
                    PointKind = isRodPoint ? "rod" :
                        sleeveUid.StartsWith("CONTROL::", StringComparison.OrdinalIgnoreCase) ? "control" : "sleeve",
                    HangerUniqueId = isRodPoint ? rodMetadata.HangerUniqueId : "",
                    RodIndex = isRodPoint && rodMetadata.IsBoundSource ? rodMetadata.RodIndex : (int?)null,
                    RodLengthFeet = isRodPoint ? rodMetadata.RodLengthFeet : (double?)null,
                    StructureExtensionFeet = isRodPoint ? rodMetadata.StructureExtensionFeet : (double?)null,
                    DisplayDropFeet = isRodPoint ? rodMetadata.DisplayDropFeet : (double?)null,
                    SourceMode = isRodPoint ? rodMetadata.SourceMode : "",
                    ManualPointId = isRodPoint ? rodMetadata.ManualPointId : "",
                    SourceDescription = !includeSourceDescription ? "" :
                        isRodPoint && rodMetadata.SourceMode == "manual" ? "Manual rod" :
                            ResolveLayoutPointSourceDescription(
                                isRodPoint ? rodMetadata.HangerUniqueId : sleeveUid)
                });
                // Validate each row as it is assembled so one invalid point
                // fails the whole export.
                PointLayoutExportData.ValidateRow(rows[rows.Count - 1]);
            }
                return rows;
            }
            finally
            {
                EndRodPointExportValidation();
            }
        }

        private static string ReadLpStamp(FamilyInstance point)
        {
            // Missing Comments read as an empty string, never null.
            return point.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        }

        /// <summary>Control identity is stamp segment 3 when segment 2 names a
        /// control point. Hyphens and spaces stay part of that identity.</summary>
        private static string ControlPointId(string stamp)
        {
            // Example: FentaRel|LpPoint|CONTROL::CP001|CP001|CONTROL gives CP001; a stamp whose
            // segment 2 lacks the CONTROL:: prefix gives null.
            var parts = (stamp ?? "").Split('|');
            if (parts.Length < 4 || !parts[2].StartsWith(
                "CONTROL::", StringComparison.OrdinalIgnoreCase)) return null;
            return parts[3];
        }

        private static string ExtensionForFormat(LpExportFormat f)
        {
            // DwgCogoPnezd uses .txt while HiltiLayout and TrimbleTfl use .csv; an unlisted value
            // falls back to .txt.
            switch (f)
            {
                case LpExportFormat.CsvBim:  return ".csv";
                case LpExportFormat.TxtBim:  return ".txt";
                case LpExportFormat.LandXml: return ".xml";
                case LpExportFormat.Dxf:     return ".dxf";
                case LpExportFormat.DwgCogoPnezd:  return ".txt";
                case LpExportFormat.HiltiLayout: return ".csv";
                case LpExportFormat.TrimbleTfl: return ".csv";
            }
            return ".txt";
        }

        private static string F(double d)
        {
            // Every coordinate and size written by the exporters passes through this one
            // formatter.
            return PointLayoutExportData.Feet(d);
        }

        // ----- CSV / TXT: structured rows, one per LP -----
        private static string WriteCsvBim(List<LpRow> rows)
        {
            // Shares the structured writer with WriteTxtBim; the boolean argument selects the text
            // variant there.
            return PointLayoutExportData.Structured(rows, false);
        }

        private static string WriteTxtBim(List<LpRow> rows)
        {
            return PointLayoutExportData.Structured(rows, true);
        }

        // ----- LandXML 1.2 -----
        private static string WriteLandXml(List<LpRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<LandXML version=\"1.2\" xmlns=\"http://www.landxml.org/schema/LandXML-1.2\">");
            sb.AppendLine("  <Units><Imperial linearUnit=\"foot\" angularUnit=\"radians\" /></Units>");
            sb.AppendLine("  <CgPoints name=\"FentaRel LP Points\" desc=\"Field layout anchors\">");
            foreach (var r in rows)
            {
                // Rod rows use the rod description; other rows use the source uid, followed by
                // |service when there is one.
                var desc = r.PointKind == "rod" ? BuildDescription(r)
                    : string.IsNullOrWhiteSpace(r.Service) ? r.SleeveUid : r.SleeveUid + "|" + r.Service;
                // Coordinates are written northing, easting, elevation, so Y comes first; name,
                // code and description are XML-escaped.
                sb.AppendLine($"    <CgPoint name=\"{Esc(r.PointId)}\" code=\"{Esc(r.PointKind == "rod" ? BuildTrimbleCode(r) : r.Code)}\" desc=\"{Esc(desc)}\">{F(r.Y)} {F(r.X)} {F(r.Z)}</CgPoint>");
            }
            sb.AppendLine("  </CgPoints>");
            sb.AppendLine("</LandXML>");
            return sb.ToString();
        }

        // ----- DXF: one LP_POINT block and one INSERT per point -----
        //  - Block: a small cross and a circle of radius 0.06 ft at the point,
        //    plus attribute definitions CODE, SLEEVE_UID, SERVICE, SLEEVE_MARK,
        //    POINT_ID and an invisible DESCRIPTION.
        //  - Each INSERT carries its attribute values from the LP's stamp.
        //  Units are feet (1 drawing unit = 1 ft).
        private static string WriteDxfBlocks(List<LpRow> rows)
        {
            // Attribute text offsets in drawing units: text starts textX to the right of the
            // insertion point, and the rows step downward by these Y values.
            const double textX = 0.13999999999999999;
            const double row3Y = -0.13999999999999999;
            const double row4Y = -0.22000000000000003;
            const double pointIdY = -0.30000000000000004;
            const string layer = "FentaRel_LpPoint";

            var sb = new StringBuilder();
            // Each DXF group is a code line followed by a value line.
            void Group(string code, string value) { sb.AppendLine(code); sb.AppendLine(value); }

            // Attribute definitions live inside the block on layer 0 with an empty default value.
            void AttDef(string tag, string prompt, double y, double height)
            {
                Group("0", "ATTDEF");
                Group("8", "0");
                Group("10", F(textX));
                Group("20", F(y));
                Group("30", "0.0");
                Group("40", F(height));
                Group("1", "");
                Group("3", prompt);
                Group("2", tag);
                Group("70", "0");
            }

            // Attributes sit in world coordinates at the insertion point plus the row offset;
            // values have tabs and line breaks replaced so each stays on one line.
            void Attrib(LpRow r, string tag, string value, double dy, double height)
            {
                Group("0", "ATTRIB");
                Group("8", layer);
                Group("10", F(r.X + textX));
                Group("20", F(r.Y + dy));
                Group("30", F(r.Z));
                Group("40", F(height));
                Group("1", TabSafe(value));
                Group("2", tag);
                Group("70", "0");
            }

            // Header: feet
            Group("0", "SECTION");
            Group("2", "HEADER");
            // $INSUNITS 2 declares feet.
            Group("9", "$INSUNITS");
            Group("70", "2");
            Group("0", "ENDSEC");

            // Block definition
            Group("0", "SECTION");
            Group("2", "BLOCKS");
            Group("0", "BLOCK");
            Group("8", "0");
            Group("2", "LP_POINT");
            // Block flag 2 marks that the block has attribute definitions.
            Group("70", "2");
            Group("10", "0.0");
            Group("20", "0.0");
            Group("30", "0.0");
            Group("3", "LP_POINT");
            Group("1", "");

            // Cross
            Group("0", "LINE");
            Group("8", "0");
            // Each cross arm runs 0.1 ft from the block origin in both directions.
            Group("10", F(-0.1));
            Group("20", "0.0");
            Group("30", "0.0");
            Group("11", F(0.1));
            Group("21", "0.0");
            Group("31", "0.0");
            Group("0", "LINE");
            Group("8", "0");
            Group("10", "0.0");
            Group("20", F(-0.1));
            Group("30", "0.0");
            Group("11", "0.0");
            Group("21", F(0.1));
            Group("31", "0.0");

            // Circle
            Group("0", "CIRCLE");
            Group("8", "0");
            Group("10", "0.0");
            Group("20", "0.0");
            Group("30", "0.0");
            Group("40", F(0.06));

            AttDef("CODE", "Code", 0.06, 0.08);
            AttDef("SLEEVE_UID", "SleeveUID", -0.06, 0.06);
            AttDef("SERVICE", "Service", row3Y, 0.06);
            AttDef("SLEEVE_MARK", "SleeveMark", row4Y, 0.06);
            // POINT_ID and DESCRIPTION definitions use the shared writer, and DESCRIPTION is
            // written invisible.
            WriteDxfAttribute(sb, "ATTDEF", "POINT_ID", "Point ID", "", 0.0, 0.0, 0.0, 0.08, false);
            WriteDxfAttribute(sb, "ATTDEF", "DESCRIPTION", "Description", "", 0.0, 0.0, 0.0, 0.08, true);
            Group("0", "ENDBLK");
            Group("8", "0");
            Group("0", "ENDSEC");

            // Entities
            Group("0", "SECTION");
            Group("2", "ENTITIES");
            foreach (var r in rows)
            {
                Group("0", "INSERT");
                Group("8", layer);
                // Group 66 set to 1 says attributes follow the insert, closed by the SEQEND below.
                Group("66", "1");
                Group("2", "LP_POINT");
                Group("10", F(r.X));
                Group("20", F(r.Y));
                Group("30", F(r.Z));

                // Rod rows put their rod code in CODE; other rows use the stamp code.
                Attrib(r, "CODE", r.PointKind == "rod" ? BuildTrimbleCode(r) : r.Code, 0.06, 0.08);
                Attrib(r, "SLEEVE_UID", r.SleeveUid, -0.06, 0.06);
                Attrib(r, "SERVICE", r.Service, row3Y, 0.06);
                Attrib(r, "SLEEVE_MARK", r.SleeveMark, row4Y, 0.06);
                WriteDxfAttribute(sb, "ATTRIB", "POINT_ID", "", r.PointId,
                    r.X + textX, r.Y + pointIdY, r.Z, 0.08, false);
                // DESCRIPTION sits at the insertion point itself, is invisible, and carries the
                // same text as the other exports.
                WriteDxfAttribute(sb, "ATTRIB", "DESCRIPTION", "", BuildDescription(r),
                    r.X, r.Y, r.Z, 0.08, true);

                // SEQEND closes this insert's attribute list.
                Group("0", "SEQEND");
                Group("8", layer);
            }
            Group("0", "ENDSEC");
            Group("0", "EOF");
            return sb.ToString();
        }

        private static void WriteDxfAttribute(StringBuilder sb, string entity, string tag,
            string prompt, string value, double x, double y, double z, double height, bool invisible)
        {
            sb.AppendLine("0"); sb.AppendLine(entity);
            // Definitions go on layer 0 inside the block; per-insert attributes go on the point
            // layer.
            sb.AppendLine("8"); sb.AppendLine(entity == "ATTDEF" ? "0" : "FentaRel_LpPoint");
            sb.AppendLine("10"); sb.AppendLine(F(x));
            sb.AppendLine("20"); sb.AppendLine(F(y));
            sb.AppendLine("30"); sb.AppendLine(F(z));
            sb.AppendLine("40"); sb.AppendLine(F(height));
            sb.AppendLine("1"); sb.AppendLine(TabSafe(value));
            // Only definitions carry a prompt in group 3.
            if (entity == "ATTDEF") { sb.AppendLine("3"); sb.AppendLine(prompt); }
            sb.AppendLine("2"); sb.AppendLine(tag);
            // Flag 1 makes the attribute invisible.
            sb.AppendLine("70"); sb.AppendLine(invisible ? "1" : "0");
        }

        private static string WriteCogoPnezd(List<LpRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# FentaRel LP Points — PNEZD (comma delimited)");
            sb.AppendLine("# Columns: PointNumber, Northing_ft, Easting_ft, Elevation_ft, Description");
            foreach (var r in rows)
            {
                // A row without a positive COGO number fails the export; numbers exist only when
                // CollectLpRows was asked for them.
                if (r.CogoPointNumber < 1)
                    throw new InvalidOperationException(
                        "A stable COGO point number is missing.");
                // The description ends with the stable point name, for example CTR | CW | A12 |
                // followed by that name.
                var desc = BuildDescription(r) + " | " + r.PointId;
                // Columns are point number, northing (Y), easting (X), elevation and description;
                // only the description goes through CSV quoting.
                sb.AppendLine(
                    r.CogoPointNumber.ToString(CultureInfo.InvariantCulture) + "," +
                    F(r.Y) + "," + F(r.X) + "," + F(r.Z) + "," + Csv(desc));
            }
            return sb.ToString();
        }

        private static string WriteHiltiLayout(List<LpRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("PointID,Description,Northing,Easting,Elevation");
            foreach (var r in rows)
            {
                // The header puts northing before easting, so Y is written before X.
                sb.AppendLine(Csv(r.PointId) + "," + Csv(BuildDescription(r)) + "," + F(r.Y) + "," + F(r.X) + "," + F(r.Z));
            }
            return sb.ToString();
        }

        private static string WriteTrimbleTfl(List<LpRow> rows, string columnOrder)
        {
            // Column layout comes from the shared writer; BuildTrimbleCode supplies each row's
            // code.
            return PointLayoutExportData.TrimbleFile(
                rows, columnOrder, BuildTrimbleCode);
        }

        private string ResolveLayoutPointSourceDescription(string sourceUniqueId)
        {
            // Control points and blank ids have no source element to describe.
            if (string.IsNullOrWhiteSpace(sourceUniqueId) ||
                sourceUniqueId.StartsWith("CONTROL::", StringComparison.OrdinalIgnoreCase))
                return "";
            try
            {
                var source = _doc.GetElement(sourceUniqueId);
                if (source == null) return "";

                // Family instances describe themselves as "Family : Type"; other
                // elements by name, then by fabrication product name.
                if (source is FamilyInstance instance)
                {
                    var family = instance.Symbol?.Family?.Name ?? "";
                    var type = instance.Symbol?.Name ?? "";
                    // For example family Sleeve_RD with type 4" gives Sleeve_RD : 4"; when family
                    // and type names match, ignoring case, only one is returned.
                    if (family.Length > 0 && type.Length > 0 &&
                        !string.Equals(family, type, StringComparison.OrdinalIgnoreCase))
                        return family + " : " + type;
                    return family.Length > 0 ? family : type;
                }

                string elementType = source.Name ?? "";
                if (elementType.Length > 0) return elementType;

                // An element with no name falls back to its fabrication product name, or empty
                // when it is not a fabrication part.
                return (source as FabricationPart)?.ProductName ?? "";
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception) { return ""; }
        }

        private static string BuildTrimbleCode(LpRow r)
        {
            // Rod rows use the shared rod code, control rows CONTROL_ plus their cleaned code, and
            // all others the SLEEVE_ feature code.
            if (r.PointKind == "rod")
                return PointLayoutExportData.RodCode(r);
            if (r.PointKind == "control")
                return "CONTROL_" + PointLayoutExportData.SafeCode(r.Code, "POINT");
            return BuildTrimbleFeatureCode(r);
        }

        private SleeveMeta ResolveSleeveMeta(string sleeveUid)
        {
            // Returns an empty record rather than null when the uid is blank or the element is
            // gone.
            var info = new SleeveMeta();
            if (string.IsNullOrWhiteSpace(sleeveUid)) return info;
            Element sleeve = null;
            try { sleeve = _doc.GetElement(sleeveUid); } catch { }
            if (sleeve == null) return info;

            info.Mark = CleanStampToken(ReadBuiltInString(sleeve, BuiltInParameter.ALL_MODEL_MARK));
            info.Service = CleanStampToken(ResolveSleeveServiceName(sleeve));
            if (string.IsNullOrWhiteSpace(info.Service))
                info.Service = ParseServiceFromMark(info.Mark);
            return info;
        }

        private string ResolveSleeveServiceName(Element sleeve)
        {
            if (sleeve == null) return "";
            // Order: the sleeve's own service and system parameters, first nonblank wins; then the
            // parent named in a FentaRel|Sleeve| stamp; then the first segment of the sleeve Mark.
            string named = FirstNonEmptyParam(sleeve, "Fabrication Service Name",
                "Fabrication Service Abbreviation", "Service Name", "System Name", "System Abbreviation", "FF_System");
            if (!string.IsNullOrWhiteSpace(named)) return named;

            string comments = ReadBuiltInString(sleeve, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (!string.IsNullOrWhiteSpace(comments) &&
                comments.StartsWith("FentaRel|Sleeve|", StringComparison.OrdinalIgnoreCase))
            {
                // The parent's service follows the MEP rules, so a fabrication parent reports its
                // ServiceName.
                string parentUid = SleeveService.ParseSleeveParentUid(comments);
                if (!string.IsNullOrWhiteSpace(parentUid))
                {
                    try
                    {
                        var parent = _doc.GetElement(parentUid);
                        string parentServiceName = ResolveMepServiceName(parent);
                        if (!string.IsNullOrWhiteSpace(parentServiceName)) return parentServiceName;
                    }
                    catch { }
                }
            }

            return ParseServiceFromMark(ReadBuiltInString(sleeve, BuiltInParameter.ALL_MODEL_MARK));
        }

        private string ResolveMepServiceName(Element mep)
        {
            if (mep == null) return "";
            // Fabrication parts report their service directly; other elements fall back to text
            // parameters and then to the name of the referenced system type.
            if (mep is FabricationPart fp)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(fp.ServiceName)) return fp.ServiceName;
                }
                catch { }
            }

            string named = FirstNonEmptyParam(mep, "Fabrication Service Name", "Fabrication Service Abbreviation",
                "Service Name", "System Name", "System Abbreviation");
            if (!string.IsNullOrWhiteSpace(named)) return named;

            // System name first, then abbreviation, each read as the name of the element the
            // parameter points to.
            string systemName = ResolveSystemTypeName(mep, BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            if (!string.IsNullOrWhiteSpace(systemName)) return systemName;
            string systemAbbrev = ResolveSystemTypeName(mep, BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM);
            if (!string.IsNullOrWhiteSpace(systemAbbrev)) return systemAbbrev;
            return "";
        }

        private string ResolveSystemTypeName(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e?.get_Parameter(bip);
                // Only element-id parameters are followed; the referenced element's name is
                // trimmed, and any failure gives an empty string.
                if (p == null || p.StorageType != StorageType.ElementId) return "";
                var id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) return "";
                var type = _doc.GetElement(id);
                return (type?.Name ?? "").Trim();
            }
            catch { return ""; }
        }

        private static string ReadBuiltInString(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e?.get_Parameter(bip);
                if (p == null) return "";
                // Falls back to the display text when the parameter stores no string, such as a
                // numeric parameter.
                return p.AsString() ?? p.AsValueString() ?? "";
            }
            catch { return ""; }
        }

        private static string FirstNonEmptyParam(Element e, params string[] names)
        {
            if (e == null || names == null) return "";
            // Names are tried in order; the first trimmed nonblank value wins, and a lookup error
            // only skips that name.
            foreach (var n in names)
            {
                try
                {
                    var p = FFParamCompat.GetFF(e, n);
                    if (p == null) continue;
                    var v = p.AsString() ?? p.AsValueString() ?? "";
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
                catch { }
            }
            return "";
        }

        private static string ParseServiceFromMark(string mark)
        {
            if (string.IsNullOrWhiteSpace(mark)) return "";
            // Common mark format: SERVICE | width | height...
            var parts = mark.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty pieces are dropped, so CW|6|4 and |CW|6 both give CW.
            if (parts.Length == 0) return "";
            return CleanStampToken(parts[0]);
        }

        private static string BuildDescription(LpRow r)
        {
            if (r.PointKind == "rod")
                return PointLayoutExportData.RodDescription(r);
            // Non-rod description is code, then service, then mark, joined with ' | ' and omitting
            // blanks, for example CNR | CW | A12 or CTR alone.
            string code = string.IsNullOrWhiteSpace(r.Code) ? "CTR" : r.Code.Trim();
            string service = (r.Service ?? "").Trim();
            string mark = (r.SleeveMark ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(service) && !string.IsNullOrWhiteSpace(mark))
                return $"{code} | {service} | {mark}";
            if (!string.IsNullOrWhiteSpace(service))
                return code + " | " + service;
            if (!string.IsNullOrWhiteSpace(mark))
                return code + " | " + mark;
            return code;
        }

        private static string BuildTrimbleFeatureCode(LpRow r)
        {
            string code = string.IsNullOrWhiteSpace(r.Code) ? "CTR" : r.Code;
            string service = string.IsNullOrWhiteSpace(r.Service) ? "UNSPEC" : r.Service;
            code = PointLayoutExportData.SafeCode(code, "CTR");
            service = PointLayoutExportData.SafeCode(service, "UNSPEC");
            // Blank service becomes UNSPEC and blank code CTR before both pass through SafeCode,
            // so a sleeve point always gets the SLEEVE_service_code form.
            return "SLEEVE_" + service + "_" + code;
        }

        private static string CleanStampToken(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Pipes become slashes and line breaks become spaces, so A|B, a line break and C
            // become A/B C; blank input gives an empty string.
            return raw.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string TabSafe(string raw)
        {
            // Keeps DXF values on one line, since a stray line break would shift the code and
            // value pairing.
            return (raw ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string Csv(string raw)
        {
            return PointLayoutExportData.Csv(raw);
        }

        private static string Esc(string s)
        {
            // Ampersand is replaced first so the entities added after it are not escaped twice;
            // apostrophes are left as they are, and every use here is inside a double-quoted
            // attribute.
            return (s ?? "")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
        // ------------------------------------------------------------
        // Layout-point recognition and view scope
        // ------------------------------------------------------------
        /// <summary>
        /// Recognize instances produced by the layout-point placement methods by
        /// their comment stamp.
        /// </summary>
        public static bool IsLayoutPoint(Autodesk.Revit.DB.Element element)
        {
            // Only family instances qualify, and the prefix test ignores case.
            if (!(element is FamilyInstance instance)) return false;
            var stamp = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            return stamp.StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Return visible layout-point IDs for the selected scope: explicit view,
        /// current view crop, or active section box.
        /// </summary>
        public IList<ElementId> CollectVisibleLayoutPointIds(View view)
        {
            // Templates and views that cannot be iterated are refused with a message instead of
            // returning an empty list.
            if (view == null || view.IsTemplate ||
                !FilteredElementCollector.IsViewValidForElementIteration(_doc, view.Id))
                throw new InvalidOperationException(
                    "This view cannot be used for layout-point export. Open a plan, section, or 3D model view.");

            // Candidates are the stamped layout points the view-scoped collector returns; each is
            // then filtered by hidden state, temporary hide/isolate, section box and crop.
            var candidates = new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(IsLayoutPoint)
                .ToList();

            bool tempHideOrIsolate = view.IsTemporaryHideIsolateActive();
            var crop3d = view as View3D;

            var sectionBox = crop3d != null && crop3d.IsSectionBoxActive
                ? crop3d.GetSectionBox() : null;
            // An active section box that cannot be read stops the scan rather than exporting
            // unclipped points.
            if (crop3d != null && crop3d.IsSectionBoxActive && sectionBox == null)
                throw new InvalidOperationException(
                    "The active section box could not be read. Use Selection or open a different view.");
            // The inverse box transform maps model points into box coordinates, where the box is
            // axis-aligned.
            Transform sectionInv = sectionBox == null ? null : LayoutBoxInverse(sectionBox);

            BoundingBoxXYZ cropBox = null;
            Transform cropInv = null;
            // The standard CropBox is valid only for an unsplit rectangle, so a
            // split or nonrectangular crop is rejected.
            if (crop3d == null && view.CropBoxActive)
            {
                // The crop shape manager is disposed after inspection; only the rectangle from
                // CropBox is used afterward.
                using (var cropShape = view.GetCropRegionShapeManager())
                {
                    if (cropShape == null)
                        throw new InvalidOperationException(
                            "The active crop could not be read. Use Selection or open a different view.");
                    if (cropShape.Split || cropShape.NumberOfSplitRegions > 1 || cropShape.ShapeSet)
                        throw new InvalidOperationException(
                            "Current view export requires an unsplit rectangular crop. Select the layout points explicitly for a split or nonrectangular crop.");
                }
                cropBox = view.CropBox;
                if (cropBox == null)
                    throw new InvalidOperationException(
                        "The active crop could not be read. Use Selection or open a different view.");
                cropInv = LayoutBoxInverse(cropBox);
            }

            var matches = new List<ElementId>();
            foreach (var candidate in candidates)
            {
                // Elements hidden in the view, individually or by category, are skipped.
                if (candidate.IsHidden(view)) continue;
                if (tempHideOrIsolate &&
                    !view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, candidate.Id))
                    continue;
                var point = (candidate.Location as LocationPoint)?.Point;
                // A candidate without a point location throws and fails the whole scan.
                RequireFiniteLayoutCoordinate(point);

                if (sectionBox != null)
                {
                    // Inside test on all three axes, boundaries included.
                    var local = sectionInv.OfPoint(point);
                    RequireFiniteLayoutCoordinate(local);
                    if (local.X < sectionBox.Min.X || local.X > sectionBox.Max.X ||
                        local.Y < sectionBox.Min.Y || local.Y > sectionBox.Max.Y ||
                        local.Z < sectionBox.Min.Z || local.Z > sectionBox.Max.Z)
                        continue;
                }
                if (cropBox != null)
                {
                    // The crop test uses only X and Y in crop coordinates; depth along the view
                    // direction is not checked.
                    var local = cropInv.OfPoint(point);
                    RequireFiniteLayoutCoordinate(local);
                    if (local.X < cropBox.Min.X || local.X > cropBox.Max.X ||
                        local.Y < cropBox.Min.Y || local.Y > cropBox.Max.Y)
                        continue;
                }
                matches.Add(candidate.Id);
            }
            return matches;
        }

        private static Transform LayoutBoxInverse(BoundingBoxXYZ box)
        {
            // Rejects nonfinite corners, a box inverted on any axis, or a missing transform before
            // inverting.
            RequireFiniteLayoutCoordinate(box.Min);
            RequireFiniteLayoutCoordinate(box.Max);
            if (box.Min.X > box.Max.X || box.Min.Y > box.Max.Y ||
                box.Min.Z > box.Max.Z || box.Transform == null)
                throw new InvalidOperationException(
                    "The active crop or section box is invalid. Select the layout points explicitly.");
            return box.Transform.Inverse;
        }
    }
}
