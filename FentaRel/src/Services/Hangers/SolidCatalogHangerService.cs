/*
 * Places and refreshes catalog pipe hangers as Revit DirectShape elements whose rods reach up to a
 * measured structural face, a level, or a configured free length. PrepareCatalog resolves and
 * poses the catalog entry at the pipe, Measure finds the structure above the rod seat, and
 * BuildCore lays out rods, builds shared hardware and rod solids, then writes reports, parameters
 * and a JSON state into extensible storage. Refresh reads that state back to find the station
 * again, and either keeps the shape in place or rebuilds it through the same path. Remembered
 * search answers can be warmed up front by the premeasure methods. An optional thread-static
 * MeasurementBatch must run in order: PrepareMeasurementBatch, Activate, one Place per planned
 * station, VerifyFinal, then Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using FentaRel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Static service with no instance state. Per-call data travels through CatalogPreparation,
    /// Anchor and RodLayout objects, while persistent data lives in the JSON stored on each owned
    /// DirectShape; the only shared mutable values are the thread-static batch and the two
    /// counters.
    /// </summary>
    public static class SolidCatalogHangerService
    {
        /// <summary>
        /// Written to DirectShape.ApplicationId when a hanger is built. ReadState returns null for
        /// any shape without it, MeasureLive skips hits on shapes carrying it, and VerifyFinal and
        /// the premeasure loop use it to recognise owned hangers.
        /// </summary>
        public const string AppId = "FentaRel.SolidCatalogHanger";
        /// <summary>
        /// Identifies the extensible storage schema whose single string field named Json holds the
        /// hanger state. StateSchema creates the schema under this id on first write, and ReadState
        /// returns null while no such schema exists.
        /// </summary>
        private static readonly Guid StateGuid = new Guid("86DF718B-384C-4EEB-9091-E6547FC53DF2");
        /// <summary>
        /// Per-thread active batch, set by Activate and cleared by Dispose or
        /// AbortBatchForRollback. While it is non-null, BuildCore takes each anchor from the batch
        /// ledger instead of searching, and Build reports every finished shape back to it.
        /// </summary>
        [ThreadStatic] private static MeasurementBatch currentBatch;
        /// <summary>
        /// Thrown by MeasureLive as an attachment exception when framing is not an allowed host but
        /// FramingBelow finds a beam face between the rod seat and the first allowed structural
        /// face.
        /// </summary>
        internal const string BeamBlockedReason =
            "A beam or truss stands where the rod would go, and hanging from beams and trusses is off (Hanger Settings, Coordination).";
        /// <summary>
        /// Read from the environment on each access and passed to
        /// SolidHangerBatchEligibility.Enabled, so a change to the variable takes effect without
        /// restarting the session.
        /// </summary>
        internal static bool BatchMeasurementsEnabled
        {
            get => SolidHangerBatchEligibility.Enabled(Environment.GetEnvironmentVariable("FENTAREL_EXPERIMENTAL_HANGER_BATCH_MEASUREMENTS"));
        }
        /// <summary>
        /// Called from each catch block in Place. Disposing the current batch stops any later
        /// station from consuming ledger entries planned for a run whose sub-transaction is rolling
        /// back. The return value tells Place whether a batch was active, which decides if the
        /// error gets wrapped as a batch safety failure.
        /// </summary>
        internal static bool AbortBatchForRollback()
        {
            if (currentBatch == null) return false;
            currentBatch.Dispose();
            return true;
        }

        /// <summary>
        /// Coordinates and Vector convert between XYZ and a three-element array; these arrays are
        /// the form used in snapshots, request fields and proof JSON.
        /// </summary>
        private static double[] Coordinates(XYZ value) => new[] { value.X, value.Y, value.Z };
        private static XYZ Vector(double[] value) => new XYZ(value[0], value[1], value[2]);
        /// <summary>
        /// Produces twelve numbers: origin, then BasisX, BasisY and BasisZ. A null transform, as
        /// stored for structure in the host document, is treated as identity, giving 0,0,0 then
        /// 1,0,0 then 0,1,0 then 0,0,1, so local and linked hits can be compared in the same way.
        /// </summary>
        private static double[] Frame(Transform value)
        {
            Transform transform = value ?? Transform.Identity;
            return Coordinates(transform.Origin).Concat(Coordinates(transform.BasisX))
                .Concat(Coordinates(transform.BasisY)).Concat(Coordinates(transform.BasisZ)).ToArray();
        }
        /// <summary>
        /// Copies an anchor into a plain serializable hit: element ids, unique ids, stable
        /// reference, end point, face normal and link frame. The ledger and the remembered-answer
        /// store keep these, and SolidHangerBatchHit.Same compares two of them to detect any drift.
        /// </summary>
        private static SolidHangerBatchHit SnapshotHit(Anchor anchor) => new SolidHangerBatchHit
        {
            StructureId = anchor.StructureElementId, LinkId = anchor.LinkElementId,
            StructureUid = anchor.StructureUid, LinkUid = anchor.LinkUid,
            StableReference = anchor.StableReference, Point = Coordinates(anchor.End),
            Normal = Coordinates(anchor.FaceNormal), LinkFrame = Frame(anchor.LinkTransform)
        };
        /// <summary>
        /// Serializes the whole settings object with no formatting. Guard compares this string with
        /// the one taken at batch creation, so a change to any serialized setting invalidates the
        /// batch.
        /// </summary>
        private static string SettingsProof(HangerSettings settings) => JsonConvert.SerializeObject(settings, Formatting.None);

        /// <summary>
        /// Fingerprint of the host: unique id, element id and both line end points as compact JSON.
        /// Moving either end changes the string, which is how the ledger and GuardHostBeforeAttempt
        /// detect a moved pipe. It throws if the host no longer sits on a straight line.
        /// </summary>
        private static string HostProof(Element host)
        {
            Need(host.Location is LocationCurve curve && curve.Curve is Line, "A batch host is no longer straight.");
            Line line = (Line)((LocationCurve)host.Location).Curve;
            return new JObject { ["uid"] = host.UniqueId, ["id"] = host.Id.Value,
                ["start"] = new JArray(Coordinates(line.GetEndPoint(0))), ["end"] = new JArray(Coordinates(line.GetEndPoint(1))) }
                .ToString(Formatting.None);
        }

        /// <summary>
        /// Captures every input that decides a station's geometry: the settings proof, catalog
        /// source revision, entry id, prepared runtime JSON, posed seat and each request field.
        /// Spring location and blank anchor types are normalised as BuildCore does, so the same
        /// request gives identical text whether built during Prepare or during placement.
        /// </summary>
        private static string ContextProof(CatalogPreparation prepared, SolidHangerBatchRequest request, HangerSettings settings) =>
            new JObject
            {
                ["settings"] = SettingsProof(settings), ["source"] = SolidHangerSourceGeometry.Revision(prepared.Entry),
                ["entry"] = prepared.Entry.Id, ["runtime"] = prepared.Runtime, ["seat"] = new JArray(Coordinates(prepared.Seat)),
                ["selected"] = request.SelectedId, ["nominal"] = request.Nominal,
                ["center"] = new JArray(request.Center), ["tangent"] = new JArray(request.Tangent),
                ["rod"] = request.RodDiameter, ["autoFit"] = request.AutoFit,
                ["spring"] = NormalizeSpringLocation(request.SpringLocation),
                ["anchor"] = string.IsNullOrWhiteSpace(request.AnchorType) ? "none" : request.AnchorType
            }.ToString(Formatting.None);

        /// <summary>
        /// The batch handles only assemblies that SolidHangerBatchEligibility.Assembly accepts for
        /// the entry's spring flag and rod count. The insert is resolved from the anchor type and
        /// the first rod's diameter converted from feet to inches, for example 0.03125 ft becomes
        /// 0.375 in. A null result means no deck insert, and callers then skip the deck check.
        /// </summary>
        private static SolidHangerDeckInsert.Spec BatchInsert(CatalogPreparation prepared, string anchorType)
        {
            var rods = ((JArray)prepared.Runtime["rods"]).OfType<JObject>().ToList();
            Need(SolidHangerBatchEligibility.Assembly(prepared.Entry.Spring, rods.Count),
                "Only a non-spring single-rod catalog assembly can use the measurement batch.");
            return SolidHangerDeckInsert.Resolve(anchorType, (double)rods[0]["diameterFeet"] * 12.0);
        }
        /// <summary>
        /// Rebuilds a live anchor from a stored hit and checks each identity piece. It parses the
        /// stable reference, picks the host or link document, finds the structure by unique id,
        /// requires a floor or roof, matches link identity and referenced element, then recomputes
        /// point and normal with ResolveDirect. The fresh snapshot must equal the stored one,
        /// otherwise an InvalidOperationException is thrown.
        /// </summary>
        private static Anchor ResolveBatchHit(Document doc, SolidHangerBatchHit expected)
        {
            Reference reference = Reference.ParseFromStableRepresentation(doc, expected.StableReference);
            RevitLinkInstance link = doc.GetElement(reference.ElementId) as RevitLinkInstance;
            Document structureDocument = link == null ? doc : link.GetLinkDocument();
            // A link instance whose document is unloaded returns null from GetLinkDocument, which
            // ends the check here.
            Need(structureDocument != null, "The measured structural link is no longer loaded.");
            Element structure = structureDocument.GetElement(expected.StructureUid);
            Need(structure is Floor || structure is RoofBase, "Batch attachments require a direct floor or roof face.");
            // For a local hit the link is null, so this compares null with LinkUid and -1 with
            // LinkId, which are the values SnapshotHit records for local anchors.
            Need((link?.UniqueId ?? null) == expected.LinkUid && (link?.Id.Value ?? -1) == expected.LinkId,
                "The structural link identity changed.");
            // A local reference names the structure directly; a link reference names the link
            // instance in ElementId and the structure inside the link in LinkedElementId.
            Need(link == null ? structure.Id == reference.ElementId : structure.Id == reference.LinkedElementId,
                "The structural face no longer identifies its measured element.");
            // Geometry of a linked element must be read through the reference converted into the
            // link document's terms.
            Reference typed = link == null ? reference : reference.CreateReferenceInLink();
            Face face = structure.GetGeometryObjectFromReference(typed) as Face;
            Transform linkTransform = link?.GetTotalTransform();
            var geometry = SolidHangerFaceAttachment.ResolveDirect(face, typed, linkTransform, Vector(expected.Point));
            var anchor = new Anchor { Structure = structure, LinkTransform = linkTransform,
                FaceNormal = geometry.Normal, End = geometry.Point, StructureUid = structure.UniqueId,
                LinkUid = link?.UniqueId, StableReference = reference.ConvertToStableRepresentation(doc),
                StructureElementId = link == null ? structure.Id.Value : -1, LinkElementId = link?.Id.Value ?? -1 };
            // This comparison covers the end point, face normal and the twelve-number link frame,
            // so a moved link or an edited face fails the station.
            Need(expected.Same(SnapshotHit(anchor)), "The measured attachment frame or face changed before build.");
            return anchor;
        }
        /// <summary>
        /// Creates and fills a batch but does not activate it. If Prepare throws, the partly filled
        /// batch is disposed before the exception continues, so no ledger survives a failed plan.
        /// </summary>
        internal static MeasurementBatch PrepareMeasurementBatch(
            Document doc, IList<SolidHangerBatchRequest> requests, HangerSettings settings, View3D view)
        {
            var batch = new MeasurementBatch(doc, settings);
            try { batch.Prepare(requests, view); return batch; }
            catch { batch.Dispose(); throw; }
        }

        /// <summary>
        /// Holds a plan of pre-measured stations. Prepare measures each request and seals the
        /// ledger, Activate makes it the thread's current batch, each Build consumes one entry
        /// through Resolve and records its shape through Built, and VerifyFinal re-measures
        /// everything after a regeneration. Every step calls Guard first, so a disposed batch,
        /// another document, a non-modifiable document or changed settings stops the run.
        /// </summary>
        internal sealed class MeasurementBatch : IDisposable
        {
            /// <summary>
            /// The document field is cleared by Dispose, which is why Guard tests the disposed flag
            /// before touching it.
            /// </summary>
            private Document document; private readonly HangerSettings settings;
            private readonly string settingsProof; private readonly SolidHangerBatchLedger ledger = new SolidHangerBatchLedger();
            /// <summary>
            /// The id is random per batch and appears in every trace record so the phases of one
            /// run can be joined. plannedCount is the number of requests given to Prepare.
            /// </summary>
            private readonly string id = Guid.NewGuid().ToString("N"); private int plannedCount; private bool disposed;
            internal MeasurementBatch(Document doc, HangerSettings cfg)
            { document = doc; settings = cfg; settingsProof = SettingsProof(cfg); }
            /// <summary>
            /// Any logging failure is swallowed so tracing can never abort a batch.
            /// </summary>
            private void Trace(string phase, double elapsed = 0)
            {
                try { HangerTrace.Log("SOLID_HANGER_BATCH " + new JObject {
                    ["utc"] = DateTime.UtcNow.ToString("o"), ["batchId"] = id, ["phase"] = phase,
                    ["stations"] = ledger.Count, ["plannedStations"] = plannedCount, ["elapsedMilliseconds"] = elapsed
                }.ToString(Formatting.None)); } catch { }
            }
            /// <summary>
            /// The disposed check comes first because Dispose sets document to null. IsModifiable
            /// requires an open transaction, so preparation and use must happen inside one.
            /// </summary>
            private void Guard(Document doc, HangerSettings cfg)
            {
                if (disposed || !document.Equals(doc) || !doc.IsModifiable || SettingsProof(cfg) != settingsProof)
                    throw new SolidHangerBatchSafetyException("The measurement batch document/settings context changed.");
            }
            internal void Prepare(IList<SolidHangerBatchRequest> requests, View3D preferred)
            {
                // A batch accepts 3 to 128 requests and refuses settings with ClashAwareRodPath
                // turned on.
                Guard(document, settings); Need(requests.Count >= 3 && requests.Count <= 128 && !settings.ClashAwareRodPath, "Unsupported measurement batch scope.");
                plannedCount = requests.Count; var watch = Stopwatch.StartNew();
                Trace("premeasure-begin");
                foreach (var request in requests)
                {
                    // The host is found by unique id, and its element id must also equal the
                    // planned one, so both identities must agree.
                    Element host = document.GetElement(request.HostUid);
                    Need(host != null && host.Id.Value == request.HostId, "The planned host identity changed.");
                    var prepared = PrepareCatalog(document, host, Vector(request.Center), Vector(request.Tangent),
                        request.SelectedId, request.Nominal, settings, request.RodDiameter, request.AutoFit);
                    var insert = BatchInsert(prepared, request.AnchorType);
                    // With optional set, a null view means no structural category is enabled or no
                    // usable view exists; the next check turns either case into an error.
                    View3D view = MeasurementView(document, preferred, settings, true);
                    Need(view != null, "No usable measurement view.");
                    // The last argument is false, so an answer remembered by an earlier premeasure
                    // can be reused here.
                    string unavailable; Anchor anchor = Measure(document, host, prepared.Seat, view, settings, out unavailable, false);
                    Need(anchor != null, "A batch station has no actual structural attachment.");
                    var hit = SnapshotHit(anchor);
                    // The returned anchor is discarded; only a throw matters, which fails planning
                    // before any station is built.
                    ResolveBatchHit(document, hit);      // round-trip reference/document proof
                    // The insert's nominal embedment is converted to feet, for example 2 in
                    // becomes about 0.1667 ft, and the floor or roof must hold that depth of solid
                    // material above the face.
                    if (insert != null) RequireDeckSpace(anchor, insert.NominalEmbedmentInches / 12.0);
                    // The entry keeps the request, the hit, the host and context proofs and the
                    // view unique id; Resolve and VerifyFinal later compare fresh values against
                    // these.
                    ledger.Add(request, hit, HostProof(host), ContextProof(prepared, request, settings), view.UniqueId);
                }
                // Sealing is reached only after every station passed; a throw earlier leaves the
                // ledger unsealed and PrepareMeasurementBatch disposes the batch.
                ledger.Seal(); Trace("premeasure-end", watch.Elapsed.TotalMilliseconds);
            }
            /// <summary>
            /// Only one batch can be current on a thread; a second Activate while another is
            /// current throws.
            /// </summary>
            internal void Activate() { Guard(document, settings); Need(currentBatch == null, "Nested measurement batches are not supported."); currentBatch = this; }

            /// <summary>
            /// Checked before a station is placed. SingleOrDefault throws if the ledger holds
            /// duplicate keys; a missing entry or a changed host fingerprint raises a safety
            /// exception.
            /// </summary>
            internal void GuardHostBeforeAttempt(Element host, SolidHangerBatchRequest request)
            {
                Guard(document, settings);
                var entry = ledger.Entries.SingleOrDefault(e => e.Key == request.Key);
                if (entry == null || HostProof(host) != entry.HostProof)
                    throw new SolidHangerBatchSafetyException(
                        "The planned host moved or the next station is not covered before placement.");
            }
            /// <summary>
            /// Rebuilds the request from the call's arguments so its key and both proofs can be
            /// matched through Consume, then reconstructs the anchor from the stored hit. It never
            /// searches, so an unplanned station cannot get an attachment here.
            /// </summary>
            internal Anchor Resolve(Document doc, Element host, XYZ center, XYZ tangent, string selected,
                double nominal, HangerSettings cfg, View3D view, double rod, bool fit, string spring, string anchorType,
                CatalogPreparation prepared)
            {
                try
                {
                    Guard(doc, cfg);
                    var request = new SolidHangerBatchRequest { HostId = host.Id.Value, HostUid = host.UniqueId,
                        Center = Coordinates(center), Tangent = Coordinates(tangent), SelectedId = selected, Nominal = nominal,
                        RodDiameter = rod, AutoFit = fit, SpringLocation = spring, AnchorType = anchorType };
                    // A null view passes a null unique id to the ledger comparison.
                    var entry = ledger.Consume(request.Key, HostProof(host), ContextProof(prepared, request, cfg), view?.UniqueId);
                    return ResolveBatchHit(doc, entry.Hit);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (SolidHangerBatchSafetyException) { throw; }
                catch (Exception e) { throw new SolidHangerBatchSafetyException("The measured attachment/context is stale or unplanned: " + e.Message, e); }
            }
            /// <summary>
            /// Only HostId and Center are filled in, so the resulting key must match the key
            /// produced for the same station in Prepare. Single throws on zero or several matches,
            /// which becomes a safety exception.
            /// </summary>
            internal void Built(Element host, XYZ center, DirectShape shape)
            {
                string key = new SolidHangerBatchRequest { HostId = host.Id.Value, Center = Coordinates(center) }.Key;
                try { var entry = ledger.Entries.Single(e => e.Key == key); ledger.Created(entry, shape.UniqueId); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception e) { throw new SolidHangerBatchSafetyException("The built support is not covered by the active measurement plan.", e); }
            }
            /// <summary>
            /// Runs after all stations are built. It regenerates once, then for each ledger entry
            /// re-measures live, checks deck space, verifies the entry, and compares the built
            /// shape's stored rod data and actual rod solid with the fresh attachment.
            /// </summary>
            internal void VerifyFinal()
            {
                Guard(document, settings); ledger.BeginFinal(); var watch = Stopwatch.StartNew();
                Trace("final-recast-begin");
                // Build one complete generation before consuming recasts; otherwise
                // an earlier shape can measure an attachment inside a later blank
                // model before that later rod exists. The stored roundtrip, frame
                // and structural reference still must match after this generation.
                document.Regenerate();
                // Iteration follows the ledger's entry order; every entry must have a built shape,
                // since the shape lookup below fails otherwise.
                foreach (var entry in ledger.Entries)
                {
                    var request = entry.Request;
                    Element host = document.GetElement(request.HostUid);
                    Need(host != null && host.Id.Value == request.HostId, "The final host disappeared.");
                    var prepared = PrepareCatalog(document, host, Vector(request.Center), Vector(request.Tangent),
                        request.SelectedId, request.Nominal, settings, request.RodDiameter, request.AutoFit);
                    // The view recorded at planning is offered as preferred; MeasurementView may
                    // return a different one, and the next check demands the same unique id.
                    View3D view = MeasurementView(document, document.GetElement(entry.ViewUid) as View3D, settings, true);
                    Need(view != null && view.UniqueId == entry.ViewUid, "The final measurement view changed.");
                    string unavailable;
                    // The final argument forces a live search and bypasses any remembered answer.
                    Anchor anchor = Measure(document, host, prepared.Seat, view, settings, out unavailable, true);
                    Need(anchor != null, "Final recast lost the structural attachment.");
                    var finalInsert = BatchInsert(prepared, request.AnchorType);
                    // Deck space is checked again against the regenerated model.
                    if (finalInsert != null) RequireDeckSpace(anchor, finalInsert.NominalEmbedmentInches / 12.0);
                    ledger.Verify(entry.Key, SnapshotHit(anchor), HostProof(host),
                        ContextProof(prepared, request, settings), view.UniqueId);
                    var shape = document.GetElement(entry.ShapeUid) as DirectShape;
                    Need(shape?.ApplicationId == AppId, "The built support identity changed.");
                    // ReadState returns null for a shape without the owner id or without stored
                    // state.
                    var state = ReadState(shape);
                    // The stored rod end must lie within 1e-5 ft of the final anchor end and the
                    // stored host must be the planned one.
                    Need(state != null && (string)state["hostUniqueId"] == request.HostUid
                        && Point(state["rodEndFeet"]).DistanceTo(anchor.End) <= 1e-5, "The built rod attachment disagrees with the final recast.");
                    var rods = ((JArray)state["rodData"]["segments"]).OfType<JObject>().ToList();
                    // Exactly one segment is allowed. Its end must equal the anchor end raised by
                    // the insert's rod-tip offset in feet, or by zero without an insert; with a
                    // 0.5 in offset the tip sits about 0.0417 ft above the anchor.
                    Need(rods.Count == 1 && Point(rods[0]["endFeet"]).DistanceTo(anchor.End + XYZ.BasisZ *
                        ((finalInsert?.RodTipOffsetInches ?? 0) / 12.0)) <= 1e-5,
                        "The actual rod tip disagrees with the final insert attachment.");
                    // Hardware is stored as geometry instances, so only top-level solids are
                    // counted here, and the one solid must be the rod.
                    var solids = shape.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }).OfType<Solid>().ToList();
                    Need(solids.Count == 1, "The stored support lost its independent rod solid.");
                    // Checks the real cylinder's radius, axis and caps against the stored segment
                    // within 1e-6 ft.
                    VerifyRod(solids[0], rods[0]);
                }
                ledger.Finish(); Trace("final-recast-end", watch.Elapsed.TotalMilliseconds);
            }
            /// <summary>
            /// Repeated calls do nothing. The current batch is cleared only when it is this batch,
            /// so disposing a never-activated batch leaves another active batch alone.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return; disposed = true;
                if (ReferenceEquals(currentBatch, this)) currentBatch = null;
                ledger.Invalidate(); document = null;
            }
        }

        /// <summary>
        /// Volume and axis-aligned bounds in the order minX, minY, minZ, maxX, maxY, maxZ, taken
        /// from a face triangulation.
        /// </summary>
        private sealed class SolidIdentity { internal double Volume; internal double[] Bounds; }

        /// <summary>
        /// Flattens nested geometry instances recursively. Any non-solid object throws, and a solid
        /// with no faces or volume at or below 1e-12 throws, so catalog geometry must be made
        /// entirely of real solids.
        /// </summary>
        private static void Solids(GeometryElement ge, List<Solid> output)
        {
            if (ge == null) return;
            foreach (var g in ge)
            {
                if (g is GeometryInstance gi) Solids(gi.GetInstanceGeometry(), output);
                else if (g is Solid solid) { Need(solid.Faces.Size > 0 && solid.Volume > .000000000001, "Catalog contains an empty or zero-volume solid."); output.Add(solid); }
                else throw new InvalidOperationException("Catalog contains non-Solid geometry; mesh fallback is disabled.");
            }
        }
        /// <summary>
        /// Reads fine-detail geometry with references and fails when no solid remains.
        /// </summary>
        private static List<Solid> GetSolids(Element e) { var r = new List<Solid>(); Solids(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = true }), r); Need(r.Count > 0, "Catalog element has no positive-volume solids."); return r; }
        /// <summary>
        /// Face.Triangulate with level 1 gives the finest triangulation, so the bounds follow the
        /// surface closely. A solid without any triangle vertices is rejected.
        /// </summary>
        private static SolidIdentity Identity(Solid s)
        {
            var points = s.Faces.Cast<Face>().SelectMany(f => f.Triangulate(1).Vertices).ToList();
            Need(points.Count > 0, "A solid has no measurable surface.");
            return new SolidIdentity { Volume = s.Volume,
                Bounds = new[] { points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z), points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z) } };
        }
        /// <summary>
        /// Compares bounds only, not volume. Every coordinate must differ by less than 0.00025 ft,
        /// about 0.003 in.
        /// </summary>
        private static bool Match(SolidIdentity a, SolidIdentity b) => a.Bounds.Zip(b.Bounds, (x,y)=>Math.Abs(x-y)).Max() < 0.00025;
        // Match exact signatures uniquely rather than requiring colliding source
        // geometry to keep its copied order. Previous geometry is untouched on
        // any missing/ambiguous match.
        private static List<Solid> VerifySource(Document doc, DirectShape owner, List<Solid> solids, JObject runtime)
        {
            // Signatures are sorted by solidIndex, and the following check requires the sorted
            // indexes to be exactly 0 through n-1 with one signature per solid.
            var signatures = ((runtime["solidSignatures"] as JArray)?.OfType<JObject>()
                .OrderBy(x => (int)x["solidIndex"]).ToList());
            Need(signatures != null && signatures.Count == solids.Count && signatures.Select((s, i) => (int)s["solidIndex"] == i).All(x => x), "The catalog's saved/reopened solid signatures are incomplete.");
            // Bounds of each loaded solid, aligned with the solids list by position.
            var bounds = solids.Select(s => Identity(s).Bounds).ToList();
            // Color throws when a solid mixes face colors or uses a missing or transparent
            // material, so every solid has one RGB here.
            var colors = solids.Select(s => Color(doc, owner, s)).ToList();
            // Holds indexes not yet matched; removing each match stops two signatures from
            // claiming the same solid.
            var unmatched = new HashSet<int>(Enumerable.Range(0, solids.Count));
            var ordered = new List<Solid>();
            foreach (var expectedSignature in signatures)
            {
                var expectedBounds = (expectedSignature["boundsFeet"] as JArray)?.Values<double>().ToArray();
                var expectedColor = (expectedSignature["uniformColor"] as JArray)?.Values<int>().ToArray();
                // A missing volume becomes -1 and fails the next check; volume is validated but
                // not used for matching.
                double expectedVolume = (double?)expectedSignature["volumeCubicInches"] ?? -1;
                Need(expectedBounds?.Length == 6 && expectedBounds.All(SolidHangerPolicy.Finite)
                    && expectedColor?.Length == 3 && expectedVolume > 0, "A source solid signature is malformed.");
                // A candidate must be within 0.00025 ft on all six bounds and have the exact RGB.
                var candidates = unmatched.Where(i =>
                    bounds[i].Zip(expectedBounds, (a, b) => Math.Abs(a - b)).Max() < 0.00025 &&
                    colors[i].SequenceEqual(expectedColor)).ToList();
                // Zero or several candidates fail; nothing has been written at this point, so the
                // existing shape stays as it was.
                Need(candidates.Count == 1, "The loaded catalog source cannot be uniquely matched to its verified component bounds and color. Previous geometry was preserved.");
                ordered.Add(solids[candidates[0]]);
                unmatched.Remove(candidates[0]);
            }
            // The returned list is in signature index order, not in the order the loaded solids
            // arrived.
            return ordered;
        }
        /// <summary>
        /// Confirms a solid is a closed cylinder from startFeet to endFeet with the given diameter.
        /// Faces must be cylindrical apart from exactly two planes, and radius, axis direction,
        /// axis offset, cap orientation and cap positions must each differ by less than 1e-6 ft.
        /// </summary>
        private static void VerifyRod(Solid solid, JObject rod)
        {
            var a = Point(rod["startFeet"]); var b = Point(rod["endFeet"]); double radius = (double)rod["diameterFeet"] / 2.0;
            var faces = solid.Faces.Cast<Face>().ToList();
            var cylinders = faces.OfType<CylindricalFace>().ToList();
            var planes = faces.OfType<PlanarFace>().ToList();
            Need(cylinders.Count > 0 && planes.Count == 2 && cylinders.Count + planes.Count == faces.Count,
                "The catalog rod role does not identify a genuine closed cylindrical solid.");
            XYZ axis = (b - a).Normalize();
            double length = a.DistanceTo(b);
            double radiusError = cylinders.Max(f => Math.Abs(f.get_Radius(0).GetLength() - radius));
            // One minus the absolute cosine between axes, scaled by length, approximates drift at
            // the far end. For a 10 ft rod with cosine 0.9999999 the error is 1e-7 times 10, or
            // 1e-6, which fails the strict limit.
            double axisError = cylinders.Max(f => Math.Abs(Math.Abs(f.Axis.Normalize().DotProduct(axis)) - 1.0)) * length;
            // The cross product length gives the distance from start point a to the face axis line
            // through its origin, since axis is a unit vector.
            double centreError = cylinders.Max(f => (a - f.Origin).CrossProduct(axis).GetLength());
            double capError = planes.Max(f => Math.Abs(Math.Abs(f.FaceNormal.Normalize().DotProduct(axis)) - 1.0)) * length;
            // Cap positions projected onto the axis are sorted, so matching does not depend on
            // which plane is listed first.
            double[] measuredCaps = planes.Select(f => f.Origin.DotProduct(axis)).OrderBy(x => x).ToArray();
            double[] expectedCaps = new[] { a.DotProduct(axis), b.DotProduct(axis) }.OrderBy(x => x).ToArray();
            double axialError = Math.Max(Math.Abs(measuredCaps[0] - expectedCaps[0]), Math.Abs(measuredCaps[1] - expectedCaps[1]));
            Need(new[] { radiusError, axisError, centreError, capError, axialError }.Max() < .000001,
                "The catalog rod's actual cylindrical radius, axis or caps differ from its verified runtime role.");
        }
        /// <summary>
        /// A face's paint material overrides its own material. Every face must resolve to an opaque
        /// material, all faces must share one RGB, and that RGB is returned as three ints.
        /// </summary>
        private static int[] Color(Document d, DirectShape owner, Solid s)
        {
            var colors = s.Faces.Cast<Face>().Select(f =>
            {
                var id = d.IsPainted(owner.Id, f) ? d.GetPaintedMaterial(owner.Id, f) : f.MaterialElementId;
                var m = d.GetElement(id) as Material;
                Need(m != null && m.Transparency == 0, "Catalog hardware has missing or transparent material.");
                return new[] { m.Color.Red, m.Color.Green, m.Color.Blue };
            }).ToList();
            Need(colors.Select(v => string.Join(",", v)).Distinct().Count() == 1,
                "A catalog solid has multiple face colors; its material map must be explicit before runtime placement.");
            return colors[0];
        }
        /// <summary>
        /// Finds or creates a project material named from the RGB, for example 128, 64, 0 gives the
        /// name ending in 128-64-0. A new material receives the color and zero transparency; an
        /// existing one must already match exactly or placement stops.
        /// </summary>
        private static ElementId MaterialFor(Document d, int[] c)
        {
            string name = "FentaRel solid hardware RGB " + string.Join("-", c);
            var material = new FilteredElementCollector(d).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => x.Name == name);
            if (material == null)
            {
                // Material.Create returns an id, so the element is fetched to set its appearance.
                material = (Material)d.GetElement(Material.Create(d, name));
                material.Color = new Color((byte)c[0], (byte)c[1], (byte)c[2]);
                material.Transparency = 0;
            }
            else
            {
                // Never make an unverified appearance edit to a same-named project material.
                Need(material.Color.Red == c[0] && material.Color.Green == c[1] && material.Color.Blue == c[2] && material.Transparency == 0,
                    "An existing material conflicts with catalog RGB " + string.Join("-", c) + "; its appearance was preserved. Rename the conflicting material before placement.");
            }
            return material.Id;
        }
        /// <summary>
        /// The profile is a circle of radius diameter/2 at start in the XY plane, made of two half
        /// arcs, and it is extruded up +Z by the length from SolidHangerPolicy.RodLength. The rod
        /// is therefore vertical from start, and end affects only the length.
        /// </summary>
        private static Solid Rod(XYZ start, XYZ end, double diameter, ElementId material)
        {
            double length = SolidHangerPolicy.RodLength(
                start.X, start.Y, start.Z, end.X, end.Y, end.Z, diameter);
            var loop = new CurveLoop(); loop.Append(Arc.Create(start, diameter / 2, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
            loop.Append(Arc.Create(start, diameter / 2, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, length, new SolidOptions(material, ElementId.InvalidElementId));
        }
        /// <summary>
        /// Returns inches. Fabrication parts are read directly; otherwise named parameters are
        /// tried, then built-in parameters parsed by name, skipping names the enum does not define.
        /// Values are in internal feet, so 0.1979 ft becomes about 2.375 in. Only positive doubles
        /// count, and no match throws.
        /// </summary>
        internal static double OutsideDiameterInches(Element host)
        {
            if (host is FabricationPart part) return SolidHangerHost.ReadFabrication(part).OutsideDiameterInches;
            foreach (string name in new[] { "Outside Diameter", "Outer Diameter" })
            {
                var p = host.LookupParameter(name);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble() * 12;
            }
            foreach (string name in new[] { "RBS_PIPE_OUTER_DIAMETER", "RBS_PIPE_OUTER_DIAMETER_PARAM" })
                if (Enum.TryParse<BuiltInParameter>(name, out var bip) && host.get_Parameter(bip)?.StorageType == StorageType.Double && host.get_Parameter(bip).AsDouble() > 0)
                    return host.get_Parameter(bip).AsDouble() * 12;
            throw new InvalidOperationException("Pipe outside diameter is unavailable. Select a host with a verified physical outside diameter.");
        }
        /// <summary>
        /// Returns feet: verified fabrication insulation, or the thickness from TrapezeInsulation
        /// for other hosts.
        /// </summary>
        private static double Insulation(Element host)
        {
            if (host is FabricationPart part)
                return SolidHangerPolicy.VerifiedInsulationThickness(part.HasInsulation, part.InsulationThickness);
            return TrapezeInsulation.Thickness(host);
        }
        /// <summary>
        /// One category per enabled flag; the list can be empty when all four are off.
        /// </summary>
        private static List<BuiltInCategory> StructuralCategories(HangerSettings settings)
        {
            var categories = new List<BuiltInCategory>();
            if (settings.UseFloors) categories.Add(BuiltInCategory.OST_Floors);
            if (settings.UseRoofs) categories.Add(BuiltInCategory.OST_Roofs);
            if (settings.UseStructuralFraming) categories.Add(BuiltInCategory.OST_StructuralFraming);
            if (settings.UseStructuralColumns) categories.Add(BuiltInCategory.OST_StructuralColumns);
            return categories;
        }

        /// <summary>
        /// Picks a 3D view in which the upward structure search can run. The preferred view is
        /// tried first, then the first other ready view. Unless ClashAwareRodPath is on,
        /// SolidHangerSearchView.Get may supply a view that takes priority. With optional set,
        /// failures return null instead of throwing.
        /// </summary>
        internal static View3D MeasurementView(
            Document doc, View3D preferred, HangerSettings settings, bool optional = false)
        {
            var categories = StructuralCategories(settings);
            // This return comes before the category check, so optional callers get null rather
            // than an exception when no host type is enabled.
            if (optional && categories.Count == 0) return null;
            Need(categories.Count > 0, "Enable an allowed structural host type before placing a dynamic solid hanger.");
            // Link instances must be visible for FindReferencesInRevitLinks to reach linked
            // structure.
            if (settings.IncludeLinkedStructure)
                categories.Add(BuiltInCategory.OST_RvtLinks);
            // Framing is required visible even when it is not an allowed host, because
            // FramingBelow needs to see beams in the same view.
            if (!settings.UseStructuralFraming)
                categories.Add(BuiltInCategory.OST_StructuralFraming);

            // A template, an active section box or a hidden searched category
            // makes a view unusable for the structure search.
            bool Ready(View3D candidate)
            {
                if (candidate == null || !candidate.IsValidObject || !candidate.Document.Equals(doc) ||
                    candidate.IsTemplate || candidate.ViewTemplateId != ElementId.InvalidElementId || candidate.IsSectionBoxActive)
                    return false;
                try
                {
                    // A category counts as visible if it cannot be hidden or is not hidden; an
                    // ArgumentException from either call marks the view as unusable.
                    return categories.All(category =>
                        !candidate.CanCategoryBeHidden(new ElementId(category)) ||
                        !candidate.GetCategoryHidden(new ElementId(category)));
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            }

            // Ready is applied to the preferred view first, and only then are other 3D views
            // scanned in collector order.
            View3D answer = Ready(preferred) ? preferred
                : new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(Ready);
            if (!settings.ClashAwareRodPath)
            {
                // Get receives the chosen view, possibly null, and the Ready predicate; any
                // non-null view it returns is used even when no ordinary view is ready.
                View3D existing = SolidHangerSearchView.Get(doc, answer, Ready);
                if (existing != null) return existing;
            }
            // Mandatory callers get an error here, while optional callers receive the null answer.
            if (!optional)
                Need(answer != null, "Open or create an unboxed 3D view without an assigned template and with the enabled structure categories visible, then retry the hanger attachment. Existing views were preserved.");
            return answer;
        }

        /// <summary>
        /// Casts a ray straight up from 1e-5 ft above the seat and walks hits by distance. It skips
        /// hits at the start, the host and its insulation, owned hangers, fabrication hangers and
        /// disallowed categories. The first allowed hit must give a downward-facing face above the
        /// seat with no beam below it, and becomes the anchor; no qualifying hit returns null with
        /// a reason.
        /// </summary>
        private static Anchor MeasureLive(
            Document doc, Element host, XYZ seat, View3D view, HangerSettings settings, out string unavailableReason)
        {
            unavailableReason = null;
            Need(view != null, "A valid 3D view is required to locate an actual structural face.");
            var categories = StructuralCategories(settings);
            var allowed = new HashSet<long>(categories.Select(x => (long)x));
            Need(allowed.Count > 0, "Enable an allowed structural host type before placing a dynamic solid hanger.");
            var insulatorIdentities = new HashSet<long>();
            // Hosts that do not support insulation lookup raise ArgumentException, which leaves
            // the set empty.
            try { foreach (ElementId id in InsulationLiningBase.GetInsulationIds(doc, host.Id)) insulatorIdentities.Add(id.Value); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            var watch = Stopwatch.StartNew(); double acquired = 0, found = 0; bool findCompleted = false, verified = false;
            // ownedIntersector decides who disposes the intersector: the clash-aware path builds
            // and owns its own, while Acquire reports ownership for the shared path.
            bool ownedIntersector = settings.ClashAwareRodPath, reusedIntersector = false;
            SolidHangerMeasurementPass.CandidateDiagnostics candidateDiagnostics = null;
            ReferenceIntersector intersector;
            // The shared path passes the ray start to Acquire and gets back candidate diagnostics
            // for the timing record.
            if (!settings.ClashAwareRodPath)
                intersector = SolidHangerMeasurementPass.Acquire(doc, view, categories, settings.IncludeLinkedStructure,
                    seat + XYZ.BasisZ * 1e-05,
                    out ownedIntersector, out reusedIntersector, out candidateDiagnostics);
            else
                intersector = new ReferenceIntersector(view) { TargetType = FindReferenceTarget.Face };
            intersector.FindReferencesInRevitLinks = settings.IncludeLinkedStructure;
            acquired = watch.Elapsed.TotalMilliseconds;
            try
            {
                // The ray starts 1e-5 ft above the seat so the pipe hardware at the seat itself is
                // not the first hit.
                var hits = intersector.Find(seat + XYZ.BasisZ * 1e-05, XYZ.BasisZ);
                found = watch.Elapsed.TotalMilliseconds - acquired; findCompleted = true;
                foreach (var hit in hits.OrderBy(h => h.Proximity))
                {
                    if (hit.Proximity < 1e-06) continue;  // below/at current seat
                    Reference reference = hit.GetReference();
                    Element candidate = doc.GetElement(reference.ElementId);
                    RevitLinkInstance instance = candidate as RevitLinkInstance;
                    // For a link hit with a linked element id, the structure is the element inside
                    // the link document; otherwise the hit element itself is used.
                    Element structure = instance != null && reference.LinkedElementId != ElementId.InvalidElementId
                        ? instance.GetLinkDocument()?.GetElement(reference.LinkedElementId) : candidate;
                    Need(structure != null, "The native structural search returned an unavailable model element. Retry after the model or link finishes updating.");
                    // The host and its insulation are skipped only for local hits, since linked
                    // hits cannot be those elements.
                    if (instance == null && (structure.Id == host.Id || insulatorIdentities.Contains(structure.Id.Value))) continue;
                    // Other owned hangers are passed over so new rods never attach to existing
                    // hanger shapes.
                    if (structure is DirectShape existing && existing.ApplicationId == AppId) continue;
                    if (structure is FabricationPart fp && fp.IsAHanger()) continue;
                    // A missing category maps to 0, which is never an allowed category id.
                    if (!allowed.Contains(structure.Category?.Id.Value ?? 0))
                    {
                        // In clash-aware mode any disallowed element in the rod's path stops the
                        // placement instead of being passed over.
                        if (settings.ClashAwareRodPath)
                            throw new SolidHangerAttachmentException(
                                "The rod reaches another model element before an allowed structural face.");
                        continue;
                    }

                    Reference typed = instance == null ? reference : reference.CreateReferenceInLink();
                    Face face = structure.GetGeometryObjectFromReference(typed) as Face;
                    if (face == null) throw new SolidHangerAttachmentException("The structural hit has no verifiable attachment face.");
                    // The ray point is placed just past the hit distance;
                    // SolidHangerFaceAttachment.Resolve then returns the actual face point and
                    // normal used below.
                    XYZ rayPoint = seat + XYZ.BasisZ * (hit.Proximity + 1e-05);
                    Transform linkTransform = instance?.GetTotalTransform();
                    var geometry = SolidHangerFaceAttachment.Resolve(face, hit, reference, linkTransform, rayPoint);
                    rayPoint = geometry.Point; XYZ normal = geometry.Normal;
                    // The normal must point downward, with a dot product with +Z below -1e-5;
                    // vertical, upward or near-horizontal-normal faces are refused.
                    if (normal.Normalize().DotProduct(XYZ.BasisZ) >= -1e-05)
                        throw new SolidHangerAttachmentException("The first structural hit is not a usable underside face at this position.");
                    XYZ attachmentFace = rayPoint;
                    Need(attachmentFace.Z > seat.Z, "The structural face leaves no rod space.");
                    // Only when framing is not an allowed host does a beam below the face block
                    // the attachment.
                    if (!settings.UseStructuralFraming && FramingBelow(view, settings, seat, attachmentFace.Z))
                        throw new SolidHangerAttachmentException(BeamBlockedReason);
                    var anchor = new Anchor
                    {
                        Structure = structure, LinkTransform = linkTransform, FaceNormal = normal.Normalize(), End = attachmentFace,
                        StructureUid = structure.UniqueId, LinkUid = instance?.UniqueId,
                        StableReference = reference.ConvertToStableRepresentation(doc),
                        StructureElementId = instance == null ? structure.Id.Value : -1L,
                        LinkElementId = instance?.Id.Value ?? -1L
                    };
                    verified = true; return anchor;
                }
            }
            catch { if (!ownedIntersector) SolidHangerMeasurementPass.Invalidate(doc); throw; }
            finally
            {
                // If Find threw, all time after acquisition is reported as find time.
                double end = watch.Elapsed.TotalMilliseconds; if (!findCompleted) found = Math.Max(0, end - acquired);
                try { HangerTrace.Log("SOLID_HANGER_RAY_TIMING " + new JObject {
                    ["schema"] = 1, ["hostElementId"] = host.Id.Value, ["structureQuickFilter"] = !settings.ClashAwareRodPath,
                    ["reusedIntersector"] = reusedIntersector, ["intersectorAcquireMilliseconds"] = acquired,
                    ["experimentalCandidateTargets"] = candidateDiagnostics?.Enabled ?? false,
                    ["candidateTargetsApplied"] = candidateDiagnostics?.Targeted ?? false,
                    ["candidateFallback"] = candidateDiagnostics?.Fallback ?? false,
                    ["candidateTotal"] = candidateDiagnostics?.Total ?? 0,
                    ["candidateRetained"] = candidateDiagnostics?.Retained ?? 0,
                    ["candidateLocalRetained"] = candidateDiagnostics?.RetainedLocal ?? 0,
                    ["candidateLinksRetained"] = candidateDiagnostics?.RetainedLinks ?? 0,
                    ["candidateUnbounded"] = candidateDiagnostics?.Unbounded ?? 0,
                    ["candidateIndexBuildMilliseconds"] = candidateDiagnostics?.IndexBuildMilliseconds ?? 0.0,
                    ["findMilliseconds"] = found,
                    ["findCompleted"] = findCompleted, ["verificationMilliseconds"] = findCompleted ? Math.Max(0, end - acquired - found) : 0.0,
                    ["verified"] = verified, ["elapsedMilliseconds"] = end
                }.ToString(Formatting.None)); } catch { }
                // Shared intersectors are left for SolidHangerMeasurementPass to reuse.
                if (ownedIntersector) intersector.Dispose();
            }

            // Reached when every hit was passed over or the ray found nothing.
            unavailableReason = "No allowed local or linked structural face was found above this rod.";
            return null;
        }
        /// <summary>
        /// Returns true when the nearest framing face straight above the probe lies more than 1e-5
        /// ft below faceZ. With the probe at 10 ft and a beam 2 ft up, a structure face at 13 ft is
        /// blocked while a face at 12 ft is not.
        /// </summary>
        private static bool FramingBelow(View3D view, HangerSettings settings, XYZ seat, double faceZ)
        {
            // A beam acts only when it is there: it must lie between the
            // device and the measured structure face.
            XYZ probe = seat + XYZ.BasisZ * 1e-05;
            using (var clearance = new ReferenceIntersector(
                new ElementMulticategoryFilter(FramingClearanceChecker.Categories),
                FindReferenceTarget.Face, view))
            {
                // Linked framing is searched only when linked structure is enabled.
                clearance.FindReferencesInRevitLinks = settings.IncludeLinkedStructure;
                var nearest = clearance.FindNearest(probe, XYZ.BasisZ);
                return nearest != null && probe.Z + nearest.Proximity < faceZ - 1e-05;
            }
        }
        /// <summary>
        /// Confirms a floor or roof face and measures how much solid material lies above the
        /// attachment point. A vertical segment of depthFeet is mapped into link coordinates,
        /// intersected with each structure solid, and the pieces are mapped back as Z intervals;
        /// their merged run from the start must reach the deck end, judged by RequireEmbedment.
        /// </summary>
        private static void RequireDeckSpace(Anchor anchor, double depthFeet)
        {
            long category = anchor.Structure.Category?.Id.Value ?? 0;
            SolidHangerDeckAttachment.RequireFace(
                category == (long)BuiltInCategory.OST_Floors || category == (long)BuiltInCategory.OST_Roofs,
                anchor.FaceNormal.DotProduct(XYZ.BasisZ));
            var segments = new List<double[]>();
            // The probe starts 1e-6 ft above the face so the curve begins inside the deck
            // material.
            XYZ embeddedStart = anchor.End + XYZ.BasisZ * 1e-06;
            XYZ deckEnd = anchor.End + XYZ.BasisZ * depthFeet;
            // Linked structure geometry is in link coordinates, so the probe line is moved into
            // them before intersection.
            Transform linkInverse = anchor.LinkTransform?.Inverse;
            var curve = Line.CreateBound(linkInverse == null ? embeddedStart : linkInverse.OfPoint(embeddedStart),
                linkInverse == null ? deckEnd : linkInverse.OfPoint(deckEnd));
            GeometryElement deckGeometry = SolidHangerDiagnostics.Run("deck.get-geometry",
                () => anchor.Structure.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
            SolidHangerDiagnostics.Run("deck.inspect-and-intersect", () =>
            {
                void Walk(GeometryElement geometry)
                {
                    if (geometry == null) return;
                    foreach (GeometryObject graph in geometry)
                    {
                        if (graph is GeometryInstance instance) { Walk(instance.GetInstanceGeometry()); continue; }
                        // Near-empty and non-solid objects are skipped here rather than rejected.
                        if (!(graph is Solid solid) || solid.Volume <= .000000000001) continue;
                        using (var hits = solid.IntersectWithCurve(curve, new SolidCurveIntersectionOptions()))
                        {
                            for (int i = 0; i < hits.SegmentCount; ++i)
                            {
                                Curve segment = hits.GetCurveSegment(i);
                                XYZ a = segment.GetEndPoint(0), b = segment.GetEndPoint(1);
                                // Segment ends go back into host coordinates so their Z values
                                // compare with the host-space probe.
                                if (anchor.LinkTransform != null) { a = anchor.LinkTransform.OfPoint(a); b = anchor.LinkTransform.OfPoint(b); }
                                segments.Add(new[] { Math.Min(a.Z, b.Z), Math.Max(a.Z, b.Z) });
                            }
                        }
                    }
                }
                Walk(deckGeometry);
            });
            double embeddedEnd = embeddedStart.Z;
            // Intervals are merged in start order until a gap over 1e-5 ft. Starting at 10.000001
            // with pieces 10.0 to 10.1 and 10.1 to 10.25, the end grows to 10.25; a piece starting
            // at 10.3 stops the merge.
            foreach (var segment in segments.OrderBy(v => v[0]))
            {
                if (segment[0] > embeddedEnd + .00001) break;
                if (segment[1] > embeddedEnd) embeddedEnd = segment[1];
            }
            SolidHangerDeckAttachment.RequireEmbedment(embeddedEnd, deckEnd.Z);
        }

        /// <summary>
        /// A null level matches only state with no level unique id. Otherwise unique id, element id
        /// and elevation within 1e-5 ft must all agree; a missing stored elevation becomes NaN and
        /// fails.
        /// </summary>
        private static bool SameLevel(JObject state, Level level)
        {
            if (level == null) return string.IsNullOrEmpty((string)state["levelUniqueId"]);
            return (string)state["levelUniqueId"] == level.UniqueId
                && (long?)state["levelElementId"] == level.Id.Value
                && Math.Abs(((double?)state["levelElevationFeet"] ?? double.NaN) - level.ProjectElevation) < 1e-5;
        }

        /// <summary>
        /// Blank input means nearStructure; any value other than the three listed throws.
        /// </summary>
        internal static string NormalizeSpringLocation(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "nearStructure";
            Need(value == "nearStructure" || value == "aboveHanger" || value == "atDeck",
                "Choose a supported spring location in the hanger rule.");
            return value;
        }
        /// <summary>
        /// Public entry for a new hanger. Build runs inside a sub-transaction, so a failure undoes
        /// only this hanger's changes. Regeneration and safety exceptions abort the batch and pass
        /// through; other errors are wrapped as safety exceptions only when a batch was active, and
        /// otherwise pass unchanged.
        /// </summary>
        public static DirectShape Place(Document doc, Element host, XYZ pipeCenter, XYZ tangent, string selectedId, double nominalInches, HangerSettings settings, View3D view = null, double rodDiameterInches = 0, bool autoFit = false, string springLocation = "nearStructure", string anchorType = "none")
        {
            using (var tx = new SubTransaction(doc)) { tx.Start();
                try { var r = Build(doc, host, pipeCenter, tangent, selectedId, nominalInches, settings, view, null, settings.ExtendRodsToLevelAbove, false, rodDiameterInches, autoFit, springLocation, anchorType); Need(tx.Commit() == TransactionStatus.Committed, "Revit rolled back the complete solid hanger placement."); return r; }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { AbortBatchForRollback(); throw; }
                catch (SolidHangerBatchSafetyException) { AbortBatchForRollback(); throw; }
                catch (SolidHangerAttachmentException e) { if (AbortBatchForRollback()) throw new SolidHangerBatchSafetyException("The preverified attachment/deck changed during the active run: " + e.Message, e); throw; }
                catch (Exception e) { if (AbortBatchForRollback()) throw new SolidHangerBatchSafetyException("The active measured placement could not be verified: " + e.Message, e); throw; } }
        }

        /// <summary>
        /// End is in host coordinates. StructureElementId is -1 for linked hits and LinkElementId
        /// is -1 for local ones; anchors made for unattached rods have no structure and no unique
        /// ids.
        /// </summary>
        internal sealed class Anchor
        {
            internal Element Structure; internal Transform LinkTransform; internal XYZ FaceNormal; internal XYZ End;
            internal string StructureUid; internal string LinkUid; internal string StableReference;
            internal long StructureElementId; internal long LinkElementId;
        }

        /// <summary>
        /// Accumulates elapsed milliseconds per named phase and sends phase events to
        /// SolidHangerDiagnostics. Phase closes the open phase and starts the next; Dispose closes
        /// the last one, emits build-end and one timing record, and always disposes the diagnostic
        /// operation.
        /// </summary>
        private sealed class PlacementTiming : IDisposable
        {
            private readonly Stopwatch watch = Stopwatch.StartNew(); private readonly string operation;
            private readonly JObject phases = new JObject(); private string phase = "validation"; private double phaseStarted;
            internal long? HostElementId; internal string HostUniqueId; internal bool BuildCompleted;
            internal bool? StructureQuickFilter;
            private readonly SolidHangerDiagnostics.Operation diagnostic;
            /// <summary>
            /// A reused shape marks the run as a refresh; otherwise it is a placement.
            /// </summary>
            internal PlacementTiming(bool refresh) { operation = refresh ? "refresh" : "place"; diagnostic = SolidHangerDiagnostics.Begin(operation); }
            internal void IdentifyHost()
            {
                // HostElementId must already be set; PrepareCatalog assigns it just before calling
                // this.
                SolidHangerDiagnostics.Host(HostElementId.Value, HostUniqueId);
                SolidHangerDiagnostics.Event("build-begin");
                SolidHangerDiagnostics.Event("phase-begin", new JObject { ["phase"] = phase });
            }
            internal void Failure(Exception error)
            {
                try
                {
                    // Messages longer than 1024 characters are cut to that length for the event.
                    string message = error.Message ?? "";
                    SolidHangerDiagnostics.Event("build-failure", new JObject
                    {
                        ["phase"] = phase,
                        ["exceptionType"] = error.GetType().FullName,
                        ["message"] = message.Length <= 1024 ? message : message.Substring(0, 1024)
                    });
                }
                catch { }
            }
            internal void Phase(string next)
            {
                double now = watch.Elapsed.TotalMilliseconds;
                if (phase != null)
                {
                    // A phase entered twice accumulates, so rod-layout resumed after
                    // deck-embedment reports both durations summed.
                    phases[phase] = ((double?)phases[phase] ?? 0) + now - phaseStarted;
                    SolidHangerDiagnostics.Event("phase-end", new JObject
                    { ["phase"] = phase, ["elapsedMilliseconds"] = now - phaseStarted });
                }
                phase = next; phaseStarted = now;
                if (next != null) SolidHangerDiagnostics.Event("phase-begin", new JObject { ["phase"] = next });
            }
            public void Dispose()
            {
                // On the normal and rollback paths this records the exact subtotal without
                // adding transaction commit/regeneration cost to any station phase.
                try
                {
                    // Passing null closes the open phase without opening another.
                    Phase(null);
                    SolidHangerDiagnostics.Event("build-end", new JObject
                    { ["completed"] = BuildCompleted, ["elapsedMilliseconds"] = watch.Elapsed.TotalMilliseconds });
                    HangerTrace.Log("SOLID_HANGER_TIMING " + new JObject
                    {
                        ["schema"] = 1, ["operation"] = operation, ["hostElementId"] = HostElementId,
                        ["hostUniqueId"] = HostUniqueId, ["buildCompleted"] = BuildCompleted,
                        ["outerTransactionCommitIncluded"] = false,
                        ["structureQuickFilter"] = StructureQuickFilter, ["phaseMilliseconds"] = phases,
                        ["elapsedMilliseconds"] = watch.Elapsed.TotalMilliseconds
                    }.ToString(Formatting.None));
                }
                catch { }
                finally { diagnostic.Dispose(); }
            }
        }

        /// <summary>
        /// Wraps BuildCore with timing. The active batch, if any, records the built shape before
        /// the build is marked complete, so an unplanned shape fails the placement; every failure
        /// is logged with its phase and rethrown.
        /// </summary>
        private static DirectShape Build(Document doc, Element host, XYZ pipeCenter, XYZ tangent, string selectedId, double nominalInches, HangerSettings settings, View3D view, DirectShape reuse, bool levelRods, bool explicitUpdate, double rodDiameterInches = 0, bool autoFit = false, string springLocation = "nearStructure", string anchorType = "none")
        {
            using (var timing = new PlacementTiming(reuse != null))
            {
                try
                {
                    var result = BuildCore(doc, host, pipeCenter, tangent, selectedId, nominalInches, settings, view,
                        reuse, levelRods, explicitUpdate, rodDiameterInches, autoFit, springLocation, anchorType, timing);
                    currentBatch?.Built(host, pipeCenter, result); timing.BuildCompleted = true; return result;
                }
                catch (Exception error) { timing.Failure(error); throw; }
            }
        }
        /// <summary>
        /// Output of PrepareCatalog: configured rod length in feet, actual outside diameter in
        /// inches, insulation in feet, resolved entry, runtime JSON (adapted when auto-fitting),
        /// Fit (null for fixed catalog hardware), source pipe center, posed rod seat, and the
        /// catalog-to-model pose.
        /// </summary>
        internal sealed class CatalogPreparation
        {
            internal double ConfiguredTotal; internal double Actual; internal double InsulationFeet;
            internal SolidHangerCatalog.Entry Entry; internal JObject Runtime;
            internal SolidHangerSizing Fit; internal XYZ Origin, Seat; internal Transform Pose;
        }

        /// <summary>
        /// Builds or updates one hanger. It prepares the catalog, obtains an anchor from the batch,
        /// a live search, a level or a free end, and lays out rods. A reused shape whose stored
        /// inputs all still match only has its tracking data updated; otherwise hardware and rods
        /// are rebuilt and reports, parameters and state written.
        /// </summary>
        private static DirectShape BuildCore(Document doc, Element host, XYZ pipeCenter, XYZ tangent, string selectedId, double nominalInches, HangerSettings settings, View3D view, DirectShape reuse, bool levelRods, bool explicitUpdate, double rodDiameterInches, bool autoFit, string springLocation, string anchorType, PlacementTiming timing)
        {
            springLocation = NormalizeSpringLocation(springLocation);
            anchorType = string.IsNullOrWhiteSpace(anchorType) ? "none" : anchorType;
            // The requested values are kept before the unattached path can rewrite spring location
            // and anchor type, because the reuse test and stored state compare requested values.
            string requestedSpringLocation = springLocation;
            string requestedAnchorType = anchorType;
            var prepared = PrepareCatalog(doc, host, pipeCenter, tangent, selectedId, nominalInches, settings,
                rodDiameterInches, autoFit, timing);
            double configuredTotal = prepared.ConfiguredTotal, actual = prepared.Actual, insulation = prepared.InsulationFeet;
            SolidHangerCatalog.Entry entry = prepared.Entry;
            JObject runtime = prepared.Runtime;
            SolidHangerSizing fit = prepared.Fit;
            XYZ origin = prepared.Origin, seat = prepared.Seat;
            Transform pose = prepared.Pose;

            timing?.Phase("measurement-view");
            View3D measurementView = MeasurementView(doc, view, settings, optional: true);
            timing?.Phase("structure-measurement");
            if (timing != null) timing.StructureQuickFilter = !settings.ClashAwareRodPath;
            // A default reason for the case with no view; Measure overwrites it through its out
            // parameter.
            string attachmentReason = measurementView == null
                ? "No usable structural measurement view or enabled structural category is available." : null;
            // With a batch, the anchor comes from the ledger and a missing entry throws; without
            // one, a null view leaves the hanger unattached.
            Anchor anchor = currentBatch != null
                ? currentBatch.Resolve(doc, host, pipeCenter, tangent, selectedId, nominalInches, settings,
                    measurementView, rodDiameterInches, autoFit, springLocation, anchorType, prepared)
                : (measurementView == null ? null : Measure(doc, host, seat, measurementView, settings, out attachmentReason));
            SolidHangerDiagnostics.Event("attachment-measured",
                new JObject { ["attached"] = anchor != null, ["pipeCenterFeet"] = Json(pipeCenter),
                    ["structureElementId"] = anchor?.StructureElementId, ["structureUniqueId"] = anchor?.StructureUid,
                    ["linkElementId"] = anchor?.LinkElementId, ["linkUniqueId"] = anchor?.LinkUid,
                    ["requestedAnchorType"] = requestedAnchorType });
            bool attachedToStructure = anchor != null;

            timing?.Phase("rod-layout");
            // Both one-rod and two-rod assemblies are accepted; any other count throws on the next
            // line.
            var rods = ((runtime["rods"] as JArray) ?? throw new InvalidOperationException("Catalog rods are missing.")).OfType<JObject>().ToList();
            Need(rods.Count >= 1 && rods.Count <= 2, "Catalog supports one or two explicitly mapped rod segments.");
            // Indexes of solids that move with the spring; empty for non-spring entries.
            var moving = new HashSet<int>(((runtime["springSolidIndexes"] as JArray) ?? new JArray()).Values<int>());
            // For a non-spring entry the predicate is true for every rod, so exactly one rod is
            // required; for a spring entry exactly one rod must have role upper.
            var springRod = rods.Single(r => !entry.Spring || (string)r["role"] == "upper");
            double rodDiameter = (double)springRod["diameterFeet"] * 12;
            // Resolved before attachment is known; it is applied only when attached.
            var insert = SolidHangerDeckInsert.Resolve(anchorType, rodDiameter);
            // A spring mounted at the deck needs a real insert to mount against.
            Need(!entry.Spring || springLocation != "atDeck" || insert != null,
                "Choose a Hilti or DEWALT deck insert for the spring mounted at the deck.");
            SolidHangerDeckInsert.Spec appliedInsert = attachedToStructure ? insert : null;
            var signatures = ((JArray)entry.Runtime["solidSignatures"]).OfType<JObject>().ToList();
            // Diameter in inches of the single rod whose role is not upper, the lower rod or the
            // only rod; Single throws if there is none or more than one.
            double upper = (double)rods.Single(r => (string)r["role"] != "upper")["diameterFeet"] * 12;
            // For adaptive fits the clevis top is the seat plus (max(0.05, 0.15d) + 0.75d) inches.
            // With d = 0.375 that is 0.05625 + 0.28125 = 0.3375 in, about 0.0281 ft. Fixed entries
            // use the highest top bound of solids 8, 9 and 10, posed.
            double clevisTop = fit != null
                ? seat.Z + (Math.Max(.05, upper * .15) + upper * .75) / 12.0
                : pose.OfPoint(new XYZ(origin.X, origin.Y, signatures.Where(r => new[] { 8, 9, 10 }.Contains((int)r["solidIndex"])).Max(r => (double)r["boundsFeet"][5]))).Z;

            // Rod start/end, spring frame and exposed lengths for one attachment point.
            RodLayout Layout(XYZ end)
            {
                // The attachment face and rod tip sit above the anchor end by the insert's bottom
                // and rod-tip offsets in feet; without an insert both equal the end.
                var result = new RodLayout
                {
                    AttachmentFace = end + XYZ.BasisZ * ((appliedInsert?.BottomOffsetInches ?? 0) / 12.0),
                    RodTip = end + XYZ.BasisZ * ((appliedInsert?.RodTipOffsetInches ?? 0) / 12.0)
                };
                if (entry.Spring)
                {
                    // Spring bounds come from signatures of the moving solids, shifted by the
                    // adaptive spring translation when the runtime supplies one.
                    double translation = (double?)runtime["adaptiveSpringTranslationFeet"] ?? 0;
                    var springSignatures = signatures.Where(r => moving.Contains((int)r["solidIndex"])).ToList();
                    double springTopSource = springSignatures.Max(r => (double)r["boundsFeet"][5]) + translation;
                    double springBottomSource = springSignatures.Min(r => (double)r["boundsFeet"][2]) + translation;
                    var springUpperRod = rods.Single(r => (string)r["role"] == "upper");
                    XYZ connection = pose.OfPoint(Point(runtime["springUpperConnectionFeet"]));
                    // Height of the upper rod's catalog end above the spring's upper connection,
                    // both in source coordinates; it must be positive.
                    double allowance = Point(springUpperRod["endFeet"]).Z - Point(runtime["springUpperConnectionFeet"]).Z;
                    Need(allowance > 0 && moving.Count > 0, "The fixed spring module lacks a verified upper rod allowance.");
                    // nearStructure moves the spring so its connection sits the allowance below
                    // the face: with face at 12, allowance 0.5 and connection at 9, the shift in Z
                    // is 2.5. aboveHanger keeps the catalog position, and atDeck moves the spring
                    // top up to the face.
                    if (springLocation == "nearStructure")
                        result.SpringShift = result.AttachmentFace - XYZ.BasisZ * allowance - connection;
                    else if (springLocation == "aboveHanger")
                        result.SpringShift = XYZ.Zero;
                    else
                        result.SpringShift = result.AttachmentFace - pose.OfPoint(new XYZ(origin.X, origin.Y, springTopSource));
                    result.SpringTop = pose.OfPoint(new XYZ(origin.X, origin.Y, springTopSource)).Z + result.SpringShift.Z;
                    result.SpringBottom = pose.OfPoint(new XYZ(origin.X, origin.Y, springBottomSource)).Z + result.SpringShift.Z;
                    // The spring top may not pass the attachment face and its bottom must clear
                    // the clevis top by more than 1e-5 ft.
                    Need(result.SpringTop <= result.AttachmentFace.Z + 1e-5 && result.SpringBottom > clevisTop + 1e-5,
                        "The spring frame and clevis do not fit below this deck fixing. Choose another spring location or increase the available drop.");
                }
                foreach (var rod in rods)
                {
                    string role = (string)rod["role"];
                    XYZ rodStart = pose.OfPoint(Point(rod["startFeet"]));
                    XYZ rodEnd = pose.OfPoint(Point(rod["endFeet"]));
                    // The upper rod starts above the shifted spring and ends at the rod tip; the
                    // lower rod ends at the shifted spring; a single rod runs from its catalog
                    // start to the rod tip.
                    if (role == "upper") { rodStart += result.SpringShift; rodEnd = result.RodTip; }
                    else if (role == "lower") rodEnd += result.SpringShift;
                    else { Need(!entry.Spring, "A spring assembly has an unmapped rod role."); rodEnd = result.RodTip; }
                    Need(((double?)rod["diameterFeet"] ?? 0) > 0, "Each rod segment needs its actual catalog diameter.");
                    // Any rod with no positive upward length means the hardware does not fit, and
                    // the throw is what the level branch catches.
                    Need(rodEnd.Z - rodStart.Z > 1e-5, "The spring and hanger hardware do not fit below the measured structure.");
                    result.Starts.Add(rodStart);
                    result.Ends.Add(rodEnd);
                    result.Lengths.Add(rodEnd.Z - rodStart.Z);
                    // Exposed length leaves out rod inside the spring frame or clevis. A lower rod
                    // from 10 to 11.5 ft with clevis top 10.2 and spring bottom 11.2 exposes 1.0
                    // ft. For non-spring entries SpringTop and SpringBottom stay 0.
                    double exposedBottom = role == "upper" ? Math.Max(rodStart.Z, result.SpringTop) : Math.Max(rodStart.Z, clevisTop);
                    double exposedTop = role == "lower" ? Math.Min(rodEnd.Z, result.SpringBottom) : Math.Min(rodEnd.Z, result.AttachmentFace.Z);
                    result.ExposedLengths.Add(Math.Max(0, exposedTop - exposedBottom));
                }
                // Total cut length comes from SolidHangerPolicy.TotalCutLength with the minimum
                // and maximum rod length settings.
                result.Total = SolidHangerPolicy.TotalCutLength(result.Lengths, settings.MinRodLengthFeet, settings.MaxRodLengthFeet);
                return result;
            }

            // Used only when no structure was found: a level that the rod reaches, a level that
            // was considered but refused, and the reason for the refusal.
            Level levelAbove = null, levelCandidate = null; string levelReason = null; RodLayout levelLayout = null;
            if (!attachedToStructure)
            {
                // The non-upper rod again; its posed start height is the base for the free-end
                // calculation.
                var upperRod = rods.Single(r => (string)r["role"] != "upper");
                double rodTop = pose.OfPoint(Point(upperRod["startFeet"])).Z;
                // For a spring entry, the vertical gap from the upper-role rod start down to the
                // non-upper rod end, the height the spring occupies; zero otherwise.
                double dropAllowance = entry.Spring
                    ? pose.OfPoint(Point(springRod["startFeet"])).Z
                      - pose.OfPoint(Point(upperRod["endFeet"])).Z
                    : 0.0;
                // Free rods end at a height chosen by SolidHangerAttachmentPolicy.FreeEndHeight
                // above the seat's XY position.
                anchor = new Anchor { End = new XYZ(seat.X, seat.Y,
                    SolidHangerAttachmentPolicy.FreeEndHeight(rodTop, dropAllowance, configuredTotal)),
                    StructureElementId = -1L, LinkElementId = -1L };
                // No insert and no deck mounting are possible without structure, so these fall
                // back to none and nearStructure.
                anchorType = "none";
                if (springLocation == "atDeck") springLocation = "nearStructure";
                if (levelRods)
                {
                    // Levels are ordered by element id and FirstAbove returns an index into that
                    // list, or a negative value when no level is above the pipe center.
                    var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Id.Value).ToList();
                    int selectedLevel = SolidHangerLevelChoice.FirstAbove(levels.Select(l => l.ProjectElevation).ToList(), pipeCenter.Z);
                    if (selectedLevel < 0)
                    {
                        levelReason = "No level is above this hanger in this model. Levels in linked models are not used.";
                    }
                    else if (SolidHangerLevelChoice.BeyondMaximum(levels[selectedLevel].ProjectElevation,
                        rodTop + dropAllowance, settings.MaxRodLengthFeet))
                    {
                        // The nearest level is too far for a straight rod; the
                        // rod keeps its configured length.
                        levelReason = SolidHangerLevelChoice.TooFarIssue(levels[selectedLevel].Name, settings.MaxRodLengthFeet);
                        levelCandidate = levels[selectedLevel];
                    }
                    else
                    {
                        // The candidate rod end sits at the level's elevation directly above the
                        // seat.
                        XYZ candidateEnd = new XYZ(seat.X, seat.Y, levels[selectedLevel].ProjectElevation);
                        try
                        {
                            levelLayout = Layout(candidateEnd);
                            levelAbove = levels[selectedLevel];
                            anchor.End = candidateEnd;
                        }
                        catch (InvalidOperationException)
                        {
                            // The level is too close to seat the rod; keep the
                            // configured length, exactly like a level above
                            // the distance limit.
                            levelReason = SolidHangerLevelChoice.TooCloseIssue(levels[selectedLevel].Name);
                            levelCandidate = levels[selectedLevel];
                        }
                    }
                }
            }
            // One of three modes; the reuse test compares it with the stored attachmentMode.
            string expectedMode = attachedToStructure ? "structure-face-attached" : levelAbove != null ? "level-extended" : "configured-length";
            string structureStatus = attachedToStructure ? (anchor.LinkUid == null ? "Attached to local structure" : "Attached to linked structure") : levelAbove != null ? SolidHangerAttachmentPolicy.LevelExtendedStatus(levelAbove.Name) : "Unattached - configured rod length";
            // Only attached hangers can have an insert, so deck embedment is checked only for
            // them; timing then returns to rod layout.
            if (appliedInsert != null)
            {
                timing?.Phase("deck-embedment");
                RequireDeckSpace(anchor, appliedInsert.NominalEmbedmentInches / 12.0);
                timing?.Phase("rod-layout");
            }
            // A layout already computed for the level candidate is reused rather than computed
            // again.
            var layout = levelLayout ?? Layout(anchor.End);
            XYZ springShift = layout.SpringShift;
            var lengths = layout.Lengths; var exposedLengths = layout.ExposedLengths; var starts = layout.Starts; var ends = layout.Ends; double total = layout.Total;

            // Both revisions go into the reuse test and the stored state, so a catalog or insert
            // change forces a rebuild.
            string geometryRevision = SolidHangerSourceGeometry.Revision(entry);
            string insertRevision = appliedInsert?.CacheKey ?? "none";
            timing?.Phase("reuse-check");
            // Reuse requires the stored shape to match this station on every input: geometry
            // version, entry, revisions, requested spring and anchor, mode, sizing, pipe center,
            // tangent, rod end, structure and link, level and untouched pose. Anything else falls
            // through to a full rebuild.
            if (reuse != null)
            {
                var old = ReadState(reuse);
                if (old != null && (int?)old["geometryVersion"] == 3 && (string)old["resolvedId"] == entry.Id
                    && old["tangentFeet"] != null && (string)old["sourceRevision"] == geometryRevision
                    && (string)old["insertRevision"] == insertRevision
                    && NormalizeSpringLocation((string)old["requestedSpringLocation"] ?? (string)old["springLocation"]) == requestedSpringLocation
                    && ((string)old["requestedAnchorType"] ?? (string)old["anchorType"] ?? "none") == requestedAnchorType
                    && ((string)old["attachmentMode"] ?? "structure-face-attached") == expectedMode
                    && ((bool?)old["autoFit"] ?? false) == autoFit
                    && Math.Abs(((double?)old["requestedRodDiameterInches"] ?? 0) - rodDiameterInches) < 1e-6
                    && (!autoFit || Math.Abs(((double?)old["nominalSizeInches"] ?? -1) - nominalInches) < 1e-6)
                    && (!autoFit || (Math.Abs(((double?)old["pipeOutsideDiameterInches"] ?? -1) - actual) < 1e-6
                        && Math.Abs(((double?)old["insulationThicknessInches"] ?? -1) - insulation * 12) < 1e-6))
                    && Point(old["pipeCenterFeet"]).DistanceTo(pipeCenter) < 1e-5
                    && Point(old["tangentFeet"]).DistanceTo(tangent.Normalize()) < 1e-5
                    && Point(old["rodEndFeet"]).DistanceTo(anchor.End) < 1e-5
                    && (string)old["structureUniqueId"] == anchor.StructureUid && (string)old["linkUniqueId"] == anchor.LinkUid
                    && SameLevel(old, levelAbove) && !PoseChanged(reuse, old) && old["report"] is JObject)
                {
                    // The stored shape still matches this station; only tracking
                    // data, reports and type are brought up to date.
                    bool unchangedLevelSeat = Math.Abs(((double?)old["totalRodLengthFeet"] ?? -1) - total) < 1e-5;
                    // A different total rod length skips this branch and rebuilds the geometry.
                    if (unchangedLevelSeat)
                    {
                        // Despite its name this flag gathers every state change that needs
                        // writing, not only insulation.
                        bool insulationChanged = false;
                        var trackedInsulation = new JArray(SolidHangerDiagnostics.Run("insulation.tracking",
                            () => HangerInsulationDependencies.ForTracking(host)).Select(id => id.Value));
                        // A new measurement view or different insulation elements are recorded
                        // without changing geometry.
                        if ((string)old["measuredViewUniqueId"] != measurementView?.UniqueId
                            || !JToken.DeepEquals(old["insulationElementIds"], trackedInsulation))
                        {
                            old["measuredViewUniqueId"] = measurementView?.UniqueId;
                            old["insulationElementIds"] = trackedInsulation; insulationChanged = true;
                        }
                        string repairedModeStatus = structureStatus;
                        // Rewriting the status also drops reviewReason, so a previously flagged
                        // hanger is cleared once its station is confirmed again.
                        if ((string)old["report"]?["FF_AttachmentStatus"] != repairedModeStatus)
                        {
                            ((JObject)old["report"])["FF_AttachmentStatus"] = repairedModeStatus;
                            old.Remove("reviewReason");
                            if (levelAbove != null) old["levelName"] = levelAbove.Name;
                            MirrorLegacyReport(reuse, entry, (JObject)old["report"]);
                            insulationChanged = true;
                        }
                        // A single bar is used so both SetIssue and SetId run even when the first
                        // already reports a change.
                        insulationChanged |= SetIssue(old, "levelIssue", levelReason)
                            | SetId(old, "levelCandidateElementId", levelCandidate?.Id.Value ?? -1L);
                        string typeKey = (string)old["typeKey"];
                        // A stored key that differs from the shape's current type key means the
                        // type was changed by hand in Properties.
                        bool typeWasMoved = !string.IsNullOrEmpty(typeKey) && SolidHangerTypes.CurrentKey(reuse) != typeKey;
                        if (insulationChanged || explicitUpdate || typeWasMoved)
                        {
                            string nominal = SolidHangerSizeText.HangerSize(
                                nominalInches, insulation * 12);
                            // Assign returns an issue message, or null when the type was set; the
                            // callback lets it confirm the shape keeps the expected instance and
                            // rod solid counts.
                            string priorType = SolidHangerTypes.Assign(
                                doc, reuse, entry.Spring, entry.Shield, nominal,
                                () => Retained(reuse, (entry.Spring ? 2 : 1) + (appliedInsert != null ? 1 : 0), rods.Count));
                            string typeIssue = priorType ??
                                (typeWasMoved ? "The hanger type was changed in Properties. FentaRel restored "
                                    + (doc.GetElement(reuse.GetTypeId())?.Name ?? "its type")
                                    + ", which matches the modeled hanger." : null);
                            string reuseScheduleIssue = SolidHangerScheduleFields.Write(
                                reuse, total, nominal, true);
                            // The stored typeKey is kept only when the assignment succeeded, so a
                            // failed assignment does not hide a later manual type change.
                            insulationChanged |= SetIssue(old, "scheduleIssue", reuseScheduleIssue)
                                | SetIssue(old, "typeIssue", typeIssue)
                                | SetValue(old, "typeKey", priorType == null
                                    ? SolidHangerTypes.KeyFor(entry.Spring, entry.Shield, nominal) : null);
                        }
                        // A missing rod reference is repaired only on an explicit update.
                        if (explicitUpdate && SolidHangerRodReference.Find(reuse) == null)
                            insulationChanged |= SetIssue(old, "rodReferenceIssue", SolidHangerRodReference.Set(reuse, anchor.End));
                        // Host tracking refreshes the normalized station and host end points when
                        // the pipe moved.
                        insulationChanged |= TrackHost(old, host, pipeCenter);
                        if (insulationChanged) WriteState(reuse, old);
                        // The existing element is returned with its geometry unchanged.
                        return reuse;
                    }
                }
            }

            timing?.Phase("geometry-preparation");
            // The set must contain as many indexes as rods; a duplicate solidIndex fails the next
            // check.
            var rodIndexes = new HashSet<int>(rods.Select(r => (int)r["solidIndex"]));
            var signatureColors = ((JArray)entry.Runtime["solidSignatures"]).OfType<JObject>().OrderBy(r => (int)r["solidIndex"])
                .Select(r => ((JArray)r["uniformColor"]).Values<int>().ToArray()).ToList();
            // Rod indexes must be within the signature count, and spring indexes must be in range
            // and distinct from rod indexes.
            Need(rodIndexes.Count == rods.Count && rodIndexes.All(i => i >= 0 && i < signatureColors.Count)
                && moving.All(i => i >= 0 && i < signatureColors.Count && !rodIndexes.Contains(i)),
                "Catalog component roles are invalid.");

            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Cache key for shared hardware definitions. Doubles use the round-trip format with
            // invariant culture, so equal values give equal text regardless of the user's locale.
            string geometryKey = string.Join("|", new object[] { "solid-hanger-v3",
                geometryRevision, entry.Id, autoFit,
                nominalInches.ToString("R", invariant), actual.ToString("R", invariant),
                insulation.ToString("R", invariant), rodDiameterInches.ToString("R", invariant) });
            // Loaded lazily by Definition and shared by the fixed and spring calls, so the source
            // is loaded at most once per build.
            var ordered = (List<Solid>)null; var colors = (List<int[]>)null;

            // Shared hardware shell: the fixed parts or the moving spring parts.
            SolidHangerGeometryDefinitions.DefinitionGeometry Definition(bool spring)
            {
                if (ordered == null)
                {
                    var source = SolidHangerDiagnostics.Run("hardware.source-build", () => SolidHangerSourceGeometry.Load(doc, entry));
                    colors = source.Colors;
                    Need(source.Solids.Count == signatureColors.Count && colors.Count == source.Solids.Count,
                        "Runtime hardware component map differs from the accepted catalog.");
                    // Fixed entries use the source solids as loaded; adaptive fits rebuild them
                    // using the material for the first component color.
                    ordered = fit == null ? source.Solids
                        : SolidHangerDiagnostics.Run("hardware.adaptive-build", () => SolidHangerAdaptiveGeometry.Rebuild(
                            source.Solids, runtime, fit, MaterialFor(doc, colors[0])));
                    // Each catalog rod solid must be a genuine cylinder for its role before
                    // hardware is accepted.
                    foreach (var rod in rods) VerifyRod(ordered[(int)rod["solidIndex"]], rod);
                }
                // The fixed shell takes non-rod solids that do not move, and the spring shell
                // takes non-rod solids that do.
                var indexes = Enumerable.Range(0, ordered.Count).Where(i => !rodIndexes.Contains(i) && moving.Contains(i) == spring).ToList();
                return new SolidHangerGeometryDefinitions.DefinitionGeometry
                {
                    Solids = indexes.Select(i => ordered[i]).ToList(),
                    Colors = indexes.Select(i => colors[i]).ToList()
                };
            }

            timing?.Phase("hardware-definition");
            // Fixed and spring shells are cached under the same key with different suffixes.
            var fixedShellType = SolidHangerGeometryDefinitions.GetOrCreate(doc, geometryKey + "|fixed", () => Definition(false));
            timing?.Phase("hardware-instances-and-rods");
            var geometry = SolidHangerGeometryDefinitions.Instance(doc, fixedShellType, pose).ToList();
            if (entry.Spring)
            {
                timing?.Phase("hardware-definition");
                var springShellType = SolidHangerGeometryDefinitions.GetOrCreate(doc, geometryKey + "|spring", () => Definition(true));
                timing?.Phase("hardware-instances-and-rods");
                // The spring shell uses the catalog pose followed by the spring shift from the
                // layout.
                geometry.AddRange(SolidHangerGeometryDefinitions.Instance(doc, springShellType,
                    Transform.CreateTranslation(springShift).Multiply(pose)));
            }
            // Rods are rebuilt from the layout rather than copied from the catalog, and each new
            // solid is verified before it is added.
            foreach (var rod in rods)
            {
                int rodIndex = (int)rod["solidIndex"]; var color = signatureColors[rodIndex];
                // The layout lists were filled in catalog rod order, so the rod's position in rods
                // indexes its start and end.
                var rodSolid = Rod(starts[rods.IndexOf(rod)], ends[rods.IndexOf(rod)], (double)rod["diameterFeet"], MaterialFor(doc, color));
                VerifyRod(rodSolid, new JObject { ["startFeet"] = Json(starts[rods.IndexOf(rod)]), ["endFeet"] = Json(ends[rods.IndexOf(rod)]), ["diameterFeet"] = rod["diameterFeet"] });
                geometry.Add(rodSolid);
            }
            // The insert definition is built at the origin and placed by translating it to the
            // anchor end.
            if (appliedInsert != null)
            {
                timing?.Phase("hardware-definition");
                var insertShellType = SolidHangerGeometryDefinitions.GetOrCreate(doc,
                    "deck-insert-v1|" + appliedInsert.CacheKey, () => SolidHangerDeckInsert.Build(
                        doc, appliedInsert, XYZ.Zero));
                timing?.Phase("hardware-instances-and-rods");
                geometry.AddRange(SolidHangerGeometryDefinitions.Instance(doc, insertShellType,
                    Transform.CreateTranslation(anchor.End)));
            }
            timing?.Phase("shape-readback");
            // A new shape goes into the Generic Models category; a refresh replaces the geometry
            // of the existing one.
            var ds = reuse ?? DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.SetShape(geometry);
            ds.ApplicationId = AppId;
            // The application data id is random and set only on creation, so it stays fixed across
            // refreshes.
            if (reuse == null) ds.ApplicationDataId = Guid.NewGuid().ToString("N");
            string rodReferenceIssue = SolidHangerRodReference.Set(ds, anchor.End);
            // Label adaptive assemblies distinctly.
            string adaptiveName = fit == null ? entry.Name :
                "FentaRel adaptive " + (entry.Spring ? "spring clevis" : "clevis")
                + (entry.Shield ? " with shield" : "") + " — " + nominalInches.ToString("0.###") + " in pipe";
            // SetName is called only when the name differs.
            if (ds.Name != adaptiveName) ds.SetName(adaptiveName);
            string nominalText = SolidHangerSizeText.HangerSize(nominalInches, insulation * 12);
            // Expected geometry instances: the fixed shell, plus the spring shell for spring
            // entries, plus the insert when applied; a spring hanger with an insert has 3.
            int hangerInstanceCount = (entry.Spring ? 2 : 1) + (appliedInsert != null ? 1 : 0);
            string hangerTypeIssue = SolidHangerTypes.Assign(doc, ds, entry.Spring, entry.Shield, nominalText,
                () => Retained(ds, hangerInstanceCount, rods.Count));
            var enrichedReport = SolidHangerSourceGeometry.Reportable(entry);
            // Regeneration makes the read-back below reflect the new shape.
            SolidHangerDiagnostics.Run("shape.regenerate-before-readback", () => doc.Regenerate());
            // The shape must still hold exactly the expected instances and one solid per rod.
            Need(Retained(ds, hangerInstanceCount, rods.Count),
                "Revit did not retain the shared hardware and independent rod geometry.");
            timing?.Phase("reports-and-state");
            SetText(enrichedReport, "FentaRel_ParentId", host.UniqueId);
            SetText(enrichedReport, "FF_AttachmentStatus", structureStatus);
            // Adaptive fits get a synthetic catalog id built from nominal, shield and spring, for
            // example "fentarel-adaptive-clevis-nps-2-plain".
            SetText(enrichedReport, "FF_CatalogId", fit == null ? entry.Id
                : "fentarel-adaptive-clevis-nps-" + nominalInches.ToString("0.###", invariant)
                    + (entry.Shield ? "-shield" : "-plain") + (entry.Spring ? "-spring" : ""));
            if (fit != null)
            {
                SetText(enrichedReport, "FF_Manufacturer", "FentaRel");
                SetText(enrichedReport, "FF_Model", "Adaptive clevis coordination model");
                SetText(enrichedReport, "FF_NominalSize", nominalInches.ToString("0.###", invariant) + " in pipe");
            }
            SetText(enrichedReport, "FF_SpringLoadStatus",
                entry.Spring ? "Load selection required" : "Not spring isolated");
            SetLength(enrichedReport, "FF_RodLength", total);
            // The drop is the vertical distance from the rod seat to the anchor end.
            SetLength(enrichedReport, "FF_RodDropLength", anchor.End.Z - seat.Z);
            // For non-spring entries the lower index is the only rod and the upper index is -1, so
            // upper values report zero.
            int loweindex = rods.FindIndex(r => (string)r["role"] != "upper"), upperindex = rods.FindIndex(r => (string)r["role"] == "upper");
            SetLength(enrichedReport, "FF_LowerRodLength", loweindex < 0 ? 0 : lengths[loweindex]);
            SetLength(enrichedReport, "FF_UpperRodLength", upperindex < 0 ? 0 : lengths[upperindex]);
            double lowerDiameter = loweindex < 0 ? 0 : (double)rods[loweindex]["diameterFeet"], upperDiameter = upperindex < 0 ? 0 : (double)rods[upperindex]["diameterFeet"];
            SetLength(enrichedReport, "FentaRel_RodDiameter", lowerDiameter);
            SetLength(enrichedReport, "FF_LowerRodDiameter", lowerDiameter);
            SetLength(enrichedReport, "FF_UpperRodDiameter", upperDiameter);
            enrichedReport["FF_RodSegmentCount"] = rods.Count;
            // Unattached springs report Near rod top when the rod was extended to a level and Near
            // free rod end otherwise; atDeck was already turned into nearStructure on that path.
            SetText(enrichedReport, "FF_SpringLocation", entry.Spring ? (!attachedToStructure && springLocation == "nearStructure" ? (levelAbove != null ? "Near rod top" : "Near free rod end") : springLocation) : "No spring");
            SetText(enrichedReport, "FF_AnchorManufacturer", appliedInsert?.Manufacturer ?? "");
            SetText(enrichedReport, "FF_AnchorModel", appliedInsert?.Model ?? "");
            SetText(enrichedReport, "FF_AnchorSelectionStatus",
                appliedInsert?.SelectionStatus
                ?? (attachedToStructure ? "Existing attachment; no insert modeled"
                : levelAbove != null ? "Level reference; no insert modeled" : "Unattached; no insert modeled"));
            SetText(enrichedReport, "FF_AnchorGeometryBasis", appliedInsert?.GeometryBasis ?? "");
            SetText(enrichedReport, "FF_AnchorInsertionBasis", appliedInsert?.InsertionMeasurementBasis ?? "");
            SetLength(enrichedReport, "FF_AnchorRodDiameter", (appliedInsert?.RodInches ?? 0) / 12);
            SetLength(enrichedReport, "FF_AnchorEmbedment", (appliedInsert?.NominalEmbedmentInches ?? 0) / 12);
            SetLength(enrichedReport, "FF_AnchorEffectiveEmbedment", (appliedInsert?.EffectiveEmbedmentInches ?? 0) / 12);
            SetLength(enrichedReport, "FF_AnchorThreadEngagement", (appliedInsert?.ThreadEngagementInches ?? 0) / 12);
            SetLength(enrichedReport, "FF_AnchorInsertionLength", (appliedInsert?.InsertionLengthInches ?? 0) / 12);
            SetLength(enrichedReport, "FF_RodExposedLength", exposedLengths.Sum());
            SetLength(enrichedReport, "FF_UpperRodExposedLength", upperindex < 0 ? 0 : exposedLengths[upperindex]);
            // The quantity is 1 only when an insert was modeled.
            enrichedReport["FF_AnchorQuantity"] = appliedInsert == null ? 0 : 1;
            JObject anchorJson = null;
            if (appliedInsert != null)
            {
                anchorJson = new JObject
                {
                    ["manufacturer"] = appliedInsert.Manufacturer,
                    ["model"] = appliedInsert.Model,
                    ["productCode"] = appliedInsert.ProductCode,
                    ["rodDiameterInches"] = appliedInsert.RodInches,
                    ["nominalEmbedmentInches"] = appliedInsert.NominalEmbedmentInches,
                    ["effectiveEmbedmentInches"] = appliedInsert.EffectiveEmbedmentInches,
                    ["threadEngagementInches"] = appliedInsert.ThreadEngagementInches,
                    ["insertionLengthInches"] = appliedInsert.InsertionLengthInches,
                    ["insertionMeasurementBasis"] = appliedInsert.InsertionMeasurementBasis,
                    ["rodTipOffsetInches"] = appliedInsert.RodTipOffsetInches,
                    ["bottomOffsetInches"] = appliedInsert.BottomOffsetInches,
                    ["geometryBasis"] = appliedInsert.GeometryBasis, ["selectionStatus"] = appliedInsert.SelectionStatus
                }; }
            // One JSON object per rod, in the same order as the layout lists.
            var segmentJson = new JArray();
            for (int i = 0; i < rods.Count; ++i)
            {
                segmentJson.Add(new JObject { ["role"] = rods[i]["role"], ["startFeet"] = Json(starts[i]), ["endFeet"] = Json(ends[i]),
                    ["diameterFeet"] = rods[i]["diameterFeet"], ["lengthFeet"] = lengths[i], ["exposedLengthFeet"] = exposedLengths[i] });
            }
            var rodData = new JObject { ["schema"] = 3,
                ["springLocation"] = springLocation, ["anchorType"] = anchorType,
                ["anchor"] = anchorJson,
                ["exposedLengthInches"] = exposedLengths.Sum() * 12,
                // The attachment state the report was computed with.
                ["placementState"] = attachedToStructure ? "structure-face-attached"
                    : (levelAbove != null ? "level-extended" : "unattached-configured-length"),
                ["configuredRodLengthFeet"] = !attachedToStructure && levelAbove == null ? configuredTotal : (double?)null,
                ["attachmentReason"] = attachedToStructure ? null : (string)attachmentReason,
                ["segmentCount"] = rods.Count,
                ["modelLengthInches"] = total * 12,
                ["dropInches"] = (anchor.End.Z - seat.Z) * 12,
                ["segments"] = segmentJson,
                ["autoFit"] = autoFit, ["nominalSizeInches"] = nominalInches,
                ["sourceCatalogId"] = entry.Id, ["requestedRodDiameterInches"] = rodDiameterInches,
                ["pipeOutsideDiameterInches"] = actual,
                ["insulationThicknessInches"] = insulation * 12,
                ["effectiveOutsideDiameterInches"] = actual + insulation * 24,
                ["geometryBasis"] = autoFit
                    ? "Parametric coordination model; load rating not established"
                    : "Verified fixed catalog profile"
            };
            // Rod data passes through the report as text and is parsed back out further down so
            // the state holds it as JSON.
            SetText(enrichedReport, "FF_RodData", rodData.ToString(Formatting.None));

            // The mark is set only when the shape is created, so any later user edit survives
            // refreshes.
            if (reuse == null) ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("FentaRel support");
            // The place along the run, kept for refresh after host edits.
            var runCurve = (Line)((LocationCurve)host.Location).Curve;
            // Normalized position along the run: a center 3 ft from the start of a 12 ft line
            // gives 0.25. The cast requires a host located by a straight line.
            double runStation = (pipeCenter - runCurve.GetEndPoint(0)).DotProduct(runCurve.Direction) / runCurve.Length;
            // A second regeneration makes the bounding box match the new geometry.
            SolidHangerDiagnostics.Run("shape.regenerate-before-state", () => doc.Regenerate());
            var shapeBounds = ds.get_BoundingBox(null) ?? throw new InvalidOperationException("The updated hanger has no measurable bounds.");
            // Mirroring happens while FF_RodData is still in the report, so that field can be
            // copied too if it is defined.
            MirrorLegacyReport(ds, entry, enrichedReport);
            string scheduleIssue = SolidHangerScheduleFields.Write(ds, total, nominalText, true);
            // The rod data leaves the report here and is stored under its own state key.
            var rodDataJson = JObject.Parse((string)enrichedReport["FF_RodData"]);
            enrichedReport.Remove("FF_RodData");
            // Complete state for this hanger. Refresh, KeepsPlace, the reuse test and VerifyFinal
            // read it back, so its key names and units must stay consistent with those readers.
            var state = new JObject { ["version"] = 5, ["attachmentMode"] = expectedMode, ["configuredRodLengthFeet"] = !attachedToStructure && levelAbove == null ? configuredTotal : (double?)null, ["attachmentReason"] = attachedToStructure ? null : attachmentReason, ["requestedSpringLocation"] = requestedSpringLocation, ["requestedAnchorType"] = requestedAnchorType, ["report"] = enrichedReport, ["rodData"] = rodDataJson,
                ["geometryVersion"] = 3, ["sourceRevision"] = geometryRevision,
                ["insertRevision"] = insertRevision,
                ["springLocation"] = springLocation,
                ["anchorType"] = anchorType, ["anchor"] = anchorJson,
                ["selectedId"] = selectedId, ["resolvedId"] = entry.Id,
                ["hostUniqueId"] = host.UniqueId, ["hostElementId"] = host.Id.Value, ["stationNormalized"] = runStation,
                // The host line the station is measured against.
                ["hostStartFeet"] = Json(runCurve.GetEndPoint(0)), ["hostEndFeet"] = Json(runCurve.GetEndPoint(1)), ["pipeCenterFeet"] = Json(pipeCenter),
                ["tangentFeet"] = Json(tangent.Normalize()), ["shapeCenterFeet"] = Json(shapeBounds.Transform.OfPoint((shapeBounds.Min + shapeBounds.Max) * 0.5)),
                ["shapeBoundsFeet"] = new JArray(ShapeBounds(ds)), ["measuredViewUniqueId"] = measurementView?.UniqueId,
                ["structureUniqueId"] = anchor.StructureUid, ["structureElementId"] = anchor.StructureElementId,
                ["linkUniqueId"] = anchor.LinkUid, ["linkElementId"] = anchor.LinkElementId, ["structureReference"] = anchor.StableReference,
                ["rodEndFeet"] = Json(anchor.End), ["totalRodLengthFeet"] = total,
                ["updatedUtc"] = DateTime.UtcNow.ToString("o"),
                ["autoFit"] = autoFit, ["nominalSizeInches"] = nominalInches,
                ["sourceCatalogId"] = entry.Id, ["requestedRodDiameterInches"] = rodDiameterInches,
                ["pipeOutsideDiameterInches"] = actual,
                ["insulationThicknessInches"] = insulation * 12,
                ["effectiveOutsideDiameterInches"] = actual + insulation * 24,
                ["insulationElementIds"] = new JArray(SolidHangerDiagnostics.Run("insulation.tracking",
                    () => HangerInsulationDependencies.ForTracking(host)).Select(id => id.Value))
            };
            // Level details are stored only when the rod was extended to a level; SameLevel
            // compares them on refresh.
            if (levelAbove != null)
            {
                state["levelUniqueId"] = levelAbove.UniqueId;
                state["levelElementId"] = levelAbove.Id.Value;
                state["levelElevationFeet"] = levelAbove.ProjectElevation;
                state["levelName"] = levelAbove.Name;
            }
            SetIssue(state, "scheduleIssue", scheduleIssue);
            SetIssue(state, "typeIssue", hangerTypeIssue);
            SetIssue(state, "levelIssue", levelReason);
            SetIssue(state, "rodReferenceIssue", rodReferenceIssue);
            SetId(state, "levelCandidateElementId", levelCandidate?.Id.Value ?? -1L);
            // As in the reuse branch, the type key is stored only when assignment succeeded and
            // removed otherwise.
            SetValue(state, "typeKey", hangerTypeIssue == null
                ? SolidHangerTypes.KeyFor(entry.Spring, entry.Shield, nominalText) : null);
            // The whole state replaces the shape's entity in one write.
            WriteState(ds, state);
            return ds;
        }
        /// <summary>
        /// Returns whether the state changed; a null value removes the key.
        /// </summary>
        private static bool SetValue(JObject state, string key, string value)
        {
            if ((string)state[key] == value) return false;
            if (value == null) state.Remove(key); else state[key] = value;
            return true;
        }

        /// <summary>
        /// A negative id removes the key. A stored value that is not an integer counts as absent
        /// and gets overwritten.
        /// </summary>
        private static bool SetId(JObject state, string key, long id)
        {
            long? current = state[key]?.Type == JTokenType.Integer ? (long?)state[key] : null;
            if (id < 0)
            {
                if (state[key] == null) return false;
                state.Remove(key); return true;
            }
            if (current == id) return false;
            state[key] = id; return true;
        }

        /// <summary>
        /// Counts top-level geometry instances and solids at fine detail; null geometry counts as
        /// not retained.
        /// </summary>
        private static bool Retained(DirectShape shape, int instances, int solids)
        {
            var geometry = shape.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })?.Cast<GeometryObject>().ToList();
            return geometry != null && geometry.Count(g => g is GeometryInstance) == instances
                && geometry.Count(g => g is Solid) == solids;
        }

        /// <summary>
        /// Returns whether the state changed. Each new non-null issue is also logged, and logging
        /// failures are ignored.
        /// </summary>
        private static bool SetIssue(JObject state, string key, string issue)
        {
            if ((string)state[key] == issue) return false;
            if (issue == null) state.Remove(key);
            else
            {
                state[key] = issue;
                try { HangerTrace.Log("Solid hanger " + key + ": " + issue); } catch { }
            }
            return true;
        }

        /// <summary>
        /// A null value is written as an empty string so the report never holds null text.
        /// </summary>
        private static void SetText(JObject report, string name, string value) => report[name] = value ?? "";

        /// <summary>
        /// NaN and infinite values throw, so the report only holds finite numbers.
        /// </summary>
        private static void SetLength(JObject report, string name, double value)
        {
            Need(SolidHangerPolicy.Finite(value), "The hanger report contains a nonfinite measurement.");
            report[name] = value;
        }

        /// <summary>
        /// Copies report fields into parameters whose GUIDs come from the catalog's legacy field
        /// definitions. A field is written only when the parameter exists, is writable and
        /// IsExpected accepts it, and only where storage and JSON types match. The rod length goes
        /// to the spool rod length parameter when the shape has it.
        /// </summary>
        private static void MirrorLegacyReport(DirectShape shape, SolidHangerCatalog.Entry entry, JObject report)
        {
            var definitions = SolidHangerLegacyFields.Definitions(entry.Catalog);
            foreach (JProperty field in report.Properties())
            {
                if (!definitions.TryGetValue(field.Name, out Guid guid)) continue;
                if (field.Name == "FF_RodLength" && shape.get_Parameter(SolidHangerParameters.SpoolRodLengthGuid) != null)
                    guid = SolidHangerParameters.SpoolRodLengthGuid;
                var parameter = shape.get_Parameter(guid);
                if (parameter == null || parameter.IsReadOnly || !SolidHangerLegacyFields.IsExpected(shape.Document, guid, field.Name)) continue;
                if (parameter.StorageType == StorageType.String && field.Value.Type == JTokenType.String)
                    parameter.Set((string)field.Value);
                else if (parameter.StorageType == StorageType.Integer && field.Value.Type == JTokenType.Integer)
                    parameter.Set((int)field.Value);
                else if (parameter.StorageType == StorageType.Double
                    && (field.Value.Type == JTokenType.Float || field.Value.Type == JTokenType.Integer))
                    parameter.Set((double)field.Value);
            }
        }

        /// <summary>
        /// Sets the status to Needs review with the reason in both the stored report and the
        /// matching parameter, writing state only when something changed. A shape without readable
        /// state throws.
        /// </summary>
        internal static void MarkNeedsReview(DirectShape shape, string reason)
        {
            var state = ReadState(shape);
            Need(state != null, "The hanger's saved report is unavailable.");
            var report = state["report"] as JObject;
            string status = "Needs review: " + reason;
            if (report == null || (string)report["FF_AttachmentStatus"] != status || (string)state["reviewReason"] != reason)
            {
                if (report == null) { report = new JObject(); state["report"] = report; }
                report["FF_AttachmentStatus"] = status;
                state["reviewReason"] = reason;
                WriteState(shape, state);
            }
            Guid field = SolidHangerLegacyFields.All["FF_AttachmentStatus"];
            var parameter = shape.get_Parameter(field);
            if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String
                && parameter.AsString() != status && SolidHangerLegacyFields.IsExpected(shape.Document, field, "FF_AttachmentStatus"))
                parameter.Set(status);
        }

        /// <summary>
        /// Returns false with the message instead of throwing, after flagging the shape for review.
        /// Regeneration failures pass through, and MarkNeedsReview itself can still throw.
        /// </summary>
        public static bool RefreshOwned(Document doc, DirectShape shape, HangerSettings settings, out string error, bool explicitUpdate = false)
        {
            error = null;
            try { Refresh(doc, shape, settings, explicitUpdate, false); return true; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception e) { error = e.Message; MarkNeedsReview(shape, error); return false; }
        }

        /// <summary>
        /// Rebuilds or keeps one owned hanger from its stored state inside its own sub-transaction,
        /// so a failure undoes only this refresh.
        /// </summary>
        internal static void Refresh(Document doc, DirectShape old, HangerSettings settings, bool explicitUpdate = false, bool hostOnly = false)
        {
            var state = ReadState(old);
            Need(state != null, "The owned hanger's persistent host/rod state is missing. Previous geometry was preserved for review.");
            // SolidHangerLevelChoice.UsesLevel decides from the stored mode, any stored level
            // issue and the current setting whether to look for a level.
            bool levelRods = SolidHangerLevelChoice.UsesLevel(true, explicitUpdate, (string)state["attachmentMode"],
                !string.IsNullOrWhiteSpace((string)state["levelIssue"]), settings.ExtendRodsToLevelAbove);
            Element host = doc.GetElement((string)state["hostUniqueId"]);
            using (var tx = new SubTransaction(doc))
            {
                tx.Start();
                // A missing host or an off-host move throws here, before anything is rebuilt.
                RefreshTarget(doc, old, state, host, out Line line, out XYZ center, out double size, out View3D preferredView);
                // Only host-only, non-explicit refreshes may skip the rebuild, and only when every
                // KeepsPlace check passes; then only the station tracking is updated.
                if (hostOnly && !explicitUpdate && KeepsPlace(doc, old, state, host, line, center, size, preferredView, settings))
                {
                    if (TrackHost(state, host, center)) WriteState(old, state);
                    KeptInPlaceCount++;
                }
                else
                {
                    // Stored requested values are preferred, falling back to the older resolved
                    // keys and then to defaults.
                    Build(doc, host, center, line.Direction, (string)state["selectedId"], size, settings, preferredView, old, levelRods, explicitUpdate,
                        (double?)state["requestedRodDiameterInches"] ?? 0, (bool?)state["autoFit"] ?? false,
                        (string)state["requestedSpringLocation"] ?? (string)state["springLocation"] ?? "nearStructure",
                        (string)state["requestedAnchorType"] ?? (string)state["anchorType"] ?? "none");
                }
                // A sub-transaction that does not commit is turned into an error.
                Need(tx.Commit() == TransactionStatus.Committed, "Revit rolled back the dynamic rod refresh.");
            }
        }

        /// <summary>
        /// Chooses between the station given by share of the line and the stored absolute center.
        /// When both host ends moved by the same vector the share position is used. Otherwise the
        /// stored center is projected onto the new line and kept if it lies at least min(0.5 ft,
        /// half the length) from each end. Any failure falls back to the share position.
        /// </summary>
        private static XYZ KeptStation(Line line, JObject state, XYZ byShare)
        {
            try
            {
                if (!(state["pipeCenterFeet"] is JArray stored) || stored.Count != 3) return byShare;
                XYZ center = Point(stored);
                XYZ start = line.GetEndPoint(0);
                bool hostKnown = state["hostStartFeet"] is JArray storedStart && storedStart.Count == 3
                    && state["hostEndFeet"] is JArray storedEnd && storedEnd.Count == 3;
                if (hostKnown)
                {
                    XYZ startShift = start - Point(state["hostStartFeet"]);
                    XYZ endShift = line.GetEndPoint(1) - Point(state["hostEndFeet"]);
                    if (startShift.DistanceTo(endShift) < 1e-6) return byShare;
                }
                double along = (center - start).DotProduct(line.Direction);
                XYZ projected = start + line.Direction * along;
                // Without stored host ends, the stored center must also sit within 1e-4 ft of the
                // new line.
                if (!hostKnown && center.DistanceTo(projected) > 1e-4) return byShare;
                double margin = Math.Min(0.5, line.Length * 0.5);
                // On a 10 ft line the margin is 0.5 ft: a center 3 ft along is kept, one 0.2 ft
                // along falls back to the share position.
                if (double.IsNaN(along) || along < margin - 1e-6 || along > line.Length - margin + 1e-6) return byShare;
                return projected;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return byShare; }
        }

        /// <summary>
        /// Works out where the refreshed hanger belongs. The center starts from the stored station
        /// via KeptStation. If the user moved the shape itself, the stored pipe center plus that
        /// move becomes the target, which must lie on the line segment within 1e-4 ft. The stored
        /// measurement view is looked up as a preference.
        /// </summary>
        private static void RefreshTarget(Document doc, DirectShape old, JObject state, Element host,
            out Line line, out XYZ center, out double size, out View3D preferredView)
        {
            Need(host != null, "The pipe host is missing. Previous hanger geometry was preserved for review.");
            Need(host.Location is LocationCurve curve && curve.Curve is Line, "The linked pipe is no longer a straight host.");
            line = (Line)((LocationCurve)host.Location).Curve;
            double station = (double)state["stationNormalized"];
            // The stored station must be between 0 and 1 before it is evaluated on the line.
            Need(station >= 0 && station <= 1, "The saved hanger station is outside its pipe.");
            center = KeptStation(line, state, line.Evaluate(station, true));
            // The nominal size is read from the host each time, so a resized pipe refreshes at its
            // new size.
            size = SolidHangerHost.NominalInches(host);
            if (state["shapeCenterFeet"] != null && state["pipeCenterFeet"] != null)
            {
                var bounds = old.get_BoundingBox(null);
                Need(bounds != null, "The moved hanger has no measurable bounds.");
                XYZ moved = bounds.Transform.OfPoint((bounds.Min + bounds.Max) * 0.5) - Point(state["shapeCenterFeet"]);
                // A bounds center shift over 1e-5 ft is treated as a deliberate move of the
                // hanger.
                if (moved.GetLength() > 1e-5)
                {
                    XYZ target = Point(state["pipeCenterFeet"]) + moved;
                    double along = (target - line.GetEndPoint(0)).DotProduct(line.Direction);
                    XYZ onLine = line.GetEndPoint(0) + line.Direction * along;
                    Need(along >= 0 && along <= line.Length && target.DistanceTo(onLine) < 1e-4,
                        "Move the hanger along its pipe centerline. The current move is off-host; its position was preserved for review.");
                    center = onLine;
                }
            }
            // A missing or unreadable stored view leaves the preference null, and MeasurementView
            // picks another.
            preferredView = null;
            try
            {
                if (!string.IsNullOrWhiteSpace((string)state["measuredViewUniqueId"]))
                    preferredView = doc.GetElement((string)state["measuredViewUniqueId"]) as View3D;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }

        /// <summary>
        /// Keeping hangers in place is on unless the variable is exactly "0".
        /// </summary>
        internal static bool KeepsPlaceEnabled =>
            !string.Equals(Environment.GetEnvironmentVariable("FENTAREL_HANGER_KEEP_PLACE"), "0", StringComparison.Ordinal);

        /// <summary>
        /// Counts refreshes that kept the shape in place; read by callers for reporting.
        /// </summary>
        internal static long KeptInPlaceCount { get; private set; }

        /// <summary>
        /// Recomputes the normalized station and stores current host ends. Returns true when the
        /// host ends moved or the station changed by more than 1e-9, and false when data is missing
        /// or the line is degenerate.
        /// </summary>
        private static bool TrackHost(JObject state, Element host, XYZ pipeCenter)
        {
            if (state == null || pipeCenter == null || !(host?.Location is LocationCurve location)
                || !(location.Curve is Line line) || line.Length <= 1e-9) return false;
            XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
            double station = (pipeCenter - start).DotProduct(line.Direction) / line.Length;
            bool hostMoved = state["hostStartFeet"] is JArray storedStart && storedStart.Count == 3
                && state["hostEndFeet"] is JArray storedEnd && storedEnd.Count == 3
                && (Point(storedStart).DistanceTo(start) > 1e-9 || Point(storedEnd).DistanceTo(end) > 1e-9);
            if (!hostMoved && Math.Abs(((double?)state["stationNormalized"] ?? double.NaN) - station) <= 1e-9) return false;
            state["stationNormalized"] = station;
            state["hostStartFeet"] = Json(start);
            state["hostEndFeet"] = Json(end);
            return true;
        }

        /// <summary>
        /// Decides whether a host-only refresh can leave geometry untouched. It requires a
        /// structure-attached state without review or level data, an unchanged center, tangent and
        /// pose, an acceptable view, the same catalog entry and revision, unchanged sizing,
        /// insulation and type, and structure that still resolves. Any failed check or exception
        /// returns false, which leads to a rebuild.
        /// </summary>
        private static bool KeepsPlace(Document doc, DirectShape shape, JObject state, Element host, Line line, XYZ center,
            double size, View3D preferredView, HangerSettings settings)
        {
            try
            {
                if (!KeepsPlaceEnabled || settings == null || settings.ClashAwareRodPath || state == null || host == null
                    || line == null || center == null) return false;
                if (state["reviewReason"] != null || ((int?)state["geometryVersion"] ?? 0) != 3 || !(state["report"] is JObject)) return false;
                if (((string)state["attachmentMode"] ?? "structure-face-attached") != "structure-face-attached") return false;
                if (!string.IsNullOrWhiteSpace((string)state["levelIssue"]) || state["levelCandidateElementId"] != null
                    || !string.IsNullOrEmpty((string)state["levelUniqueId"])) return false;
                if (!(state["pipeCenterFeet"] is JArray) || !(state["tangentFeet"] is JArray) || !(state["rodEndFeet"] is JArray)) return false;
                if (Point(state["pipeCenterFeet"]).DistanceTo(center) > 1e-9) return false;
                if (Point(state["tangentFeet"]).DistanceTo(line.Direction.Normalize()) > 1e-9) return false;
                if (PoseChanged(shape, state)) return false;
                View3D view = MeasurementView(doc, preferredView, settings, true);
                if (view == null) return false;
                string measuredViewUniqueId = (string)state["measuredViewUniqueId"];
                // The view must be the recorded one, or else both the current and the recorded
                // views must be search views that SolidHangerSearchView.IsOurs accepts.
                if (measuredViewUniqueId != view.UniqueId
                    && (!SolidHangerSearchView.IsOurs(view) || string.IsNullOrEmpty(measuredViewUniqueId)
                        || !SolidHangerSearchView.IsOurs(doc.GetElement(measuredViewUniqueId) as View3D))) return false;
                double rodDiameter = (double?)state["requestedRodDiameterInches"] ?? 0;
                bool autoFit = (bool?)state["autoFit"] ?? false;
                // PrepareCatalog can throw on changed hosts; the catch below turns that into a
                // rebuild.
                var prepared = PrepareCatalog(doc, host, center, line.Direction, (string)state["selectedId"], size, settings, rodDiameter, autoFit);
                if ((string)state["resolvedId"] != prepared.Entry.Id
                    || (string)state["sourceRevision"] != SolidHangerSourceGeometry.Revision(prepared.Entry)) return false;
                if (autoFit && (Math.Abs(((double?)state["nominalSizeInches"] ?? -1) - size) > 1e-6
                    || Math.Abs(((double?)state["pipeOutsideDiameterInches"] ?? -1) - prepared.Actual) > 1e-6
                    || Math.Abs(((double?)state["insulationThicknessInches"] ?? -1) - prepared.InsulationFeet * 12) > 1e-6)) return false;
                var tracked = new JArray(HangerInsulationDependencies.ForTracking(host).Select(id => id.Value));
                if (!JToken.DeepEquals(state["insulationElementIds"], tracked)) return false;
                string typeKey = (string)state["typeKey"];
                if (!string.IsNullOrEmpty(typeKey) && SolidHangerTypes.CurrentKey(shape) != typeKey) return false;
                string structureUid = (string)state["structureUniqueId"];
                string linkUid = (string)state["linkUniqueId"];
                if (string.IsNullOrWhiteSpace(structureUid)) return false;
                // Local structure is looked up in this document; linked structure needs the link
                // instance and its loaded document.
                if (string.IsNullOrWhiteSpace(linkUid)) return doc.GetElement(structureUid) != null;
                Document linked = (doc.GetElement(linkUid) as RevitLinkInstance)?.GetLinkDocument();
                return linked != null && linked.GetElement(structureUid) != null;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Same error handling as RefreshOwned, for refreshes that follow host edits.
        /// </summary>
        internal static bool RefreshFollowing(Document doc, DirectShape shape, HangerSettings settings, out string error, bool hostOnly)
        {
            error = null;
            try { Refresh(doc, shape, settings, false, hostOnly); return true; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception e) { error = e.Message; MarkNeedsReview(shape, error); return false; }
        }

        /// <summary>
        /// Runs searches ahead of a set of refreshes so that their Measure calls can reuse
        /// remembered answers. It does nothing unless MeasuresFirst holds, skips shapes that are
        /// not owned or have no state, and skips host-only shapes that KeepsPlace accepts.
        /// Per-shape failures other than regeneration are ignored.
        /// </summary>
        internal static void PremeasureFollowing(Document doc, IEnumerable<DirectShape> shapes, HangerSettings settings, ISet<long> hostOnly)
        {
            if (shapes == null || !MeasuresFirst(doc, settings)) return;
            var watch = Stopwatch.StartNew();
            int stations = 0, searches = 0, keptInPlace = 0;
            foreach (var shape in shapes)
            {
                try
                {
                    if (shape == null || !shape.IsValidObject || shape.ApplicationId != AppId) continue;
                    // Every owned valid shape counts as a station, even if it is later skipped or
                    // fails.
                    stations++;
                    var state = ReadState(shape);
                    if (state == null) continue;
                    Element host = doc.GetElement((string)state["hostUniqueId"]);
                    RefreshTarget(doc, shape, state, host, out Line line, out XYZ center, out double size, out View3D preferredView);
                    if (hostOnly != null && hostOnly.Contains(shape.Id.Value)
                        && KeepsPlace(doc, shape, state, host, line, center, size, preferredView, settings))
                    {
                        keptInPlace++;
                        continue;
                    }
                    // Any outcome other than Off counts as a search, including stations that found
                    // no face or failed.
                    if (PremeasureStation(doc, host, center, line.Direction, (string)state["selectedId"], size, settings, preferredView,
                        (double?)state["requestedRodDiameterInches"] ?? 0, (bool?)state["autoFit"] ?? false) != Premeasured.Off)
                        searches++;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception) { }
            }
            TracePremeasure("refresh", stations, searches, watch.Elapsed.TotalMilliseconds, keptInPlace);
        }

        /// <summary>
        /// Builds the key for a remembered answer from view unique id, link flag, sorted category
        /// ids, host id and seat coordinates. Categories are sorted as strings so the key does not
        /// depend on list order, and the round-trip format keeps any seat change visible. Null
        /// means answers are not remembered.
        /// </summary>
        private static string AnswerKey(Document doc, Element host, XYZ seat, View3D view, HangerSettings settings)
        {
            if (settings == null || settings.ClashAwareRodPath || view == null || host == null || seat == null
                || !SolidHangerMeasurementPass.KeepsAnswers(doc)) return null;
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            return view.UniqueId + "|" + (settings.IncludeLinkedStructure ? "1" : "0") + "|"
                + string.Join(",", StructuralCategories(settings).Select(x => ((long)x).ToString(invariant)).OrderBy(x => x, StringComparer.Ordinal))
                + "|" + host.Id.Value.ToString(invariant) + "|" + seat.X.ToString("R", invariant)
                + "|" + seat.Y.ToString("R", invariant) + "|" + seat.Z.ToString("R", invariant);
        }

        /// <summary>
        /// Reuses a remembered answer unless fresh is set. A remembered hit must restore against
        /// the current model, and a stale one is forgotten and searched again. When checking is
        /// enabled the answer is compared with a live search. A remembered refusal is rethrown.
        /// Live outcomes, whether a hit, no face or a refusal, are remembered under the key.
        /// </summary>
        private static Anchor Measure(Document doc, Element host, XYZ seat, View3D view, HangerSettings settings,
            out string unavailableReason, bool fresh = false)
        {
            string key = AnswerKey(doc, host, seat, view, settings);
            if (key != null && !fresh && SolidHangerMeasurementPass.Recall(doc, key, out SolidHangerMeasurementPass.Answer known))
            {
                var watch = Stopwatch.StartNew();
                // A remembered no-face answer has no hit, so it is accepted without restoring.
                Anchor restored = known.Hit == null ? null : Restore(doc, known.Hit);
                if (known.Hit == null || restored != null)
                {
                    if (SolidHangerMeasurementPass.VerifiesAnswers(doc)) VerifyAnswer(doc, host, seat, view, settings, known);
                    TraceRemembered(host, watch.Elapsed.TotalMilliseconds);
                    if (known.Refused != null) throw new SolidHangerAttachmentException(known.Refused);
                    unavailableReason = known.Hit == null ? known.NoFace : null;
                    return restored;
                }
                SolidHangerMeasurementPass.Forget(doc, key);
            }
            // Counts live searches across the process; it is static and never reset here.
            LiveSearchCount++;
            Anchor anchor;
            try { anchor = MeasureLive(doc, host, seat, view, settings, out unavailableReason); }
            catch (SolidHangerAttachmentException e)
            {
                // A refusal is remembered with its message and the exception continues, so later
                // calls for the same key refuse in the same way.
                SolidHangerMeasurementPass.Remember(doc, key, new SolidHangerMeasurementPass.Answer { Refused = e.Message });
                throw;
            }
            SolidHangerMeasurementPass.Remember(doc, key, anchor != null
                ? new SolidHangerMeasurementPass.Answer { Hit = SnapshotHit(anchor) }
                : new SolidHangerMeasurementPass.Answer { NoFace = unavailableReason ?? "No allowed local or linked structural face was found above this rod." });
            return anchor;
        }

        /// <summary>
        /// Rebuilds an anchor from a stored hit without casting a ray. Link identity, structure
        /// unique id and validity, the local element id and the link frame within 1e-9 per number
        /// must all match. Point and normal are taken from storage, not recomputed. Any mismatch or
        /// error returns null.
        /// </summary>
        private static Anchor Restore(Document doc, SolidHangerBatchHit hit)
        {
            try
            {
                RevitLinkInstance link = null;
                Document structureDocument = doc;
                if (hit.LinkUid != null)
                {
                    link = doc.GetElement(hit.LinkUid) as RevitLinkInstance;
                    if (link == null || link.Id.Value != hit.LinkId) return null;
                    structureDocument = link.GetLinkDocument();
                    if (structureDocument == null) return null;
                }
                Element structure = structureDocument.GetElement(hit.StructureUid);
                if (structure == null || !structure.IsValidObject) return null;
                if (link == null && structure.Id.Value != hit.StructureId) return null;
                Transform linkTransform = link?.GetTotalTransform();
                double[] frame = Frame(linkTransform);
                if (hit.LinkFrame == null || frame.Length != hit.LinkFrame.Length) return null;
                for (int i = 0; i < frame.Length; ++i)
                    if (Math.Abs(frame[i] - hit.LinkFrame[i]) > 1e-9) return null;
                return new Anchor { Structure = structure, LinkTransform = linkTransform, FaceNormal = Vector(hit.Normal),
                    End = Vector(hit.Point), StructureUid = hit.StructureUid, LinkUid = hit.LinkUid,
                    StableReference = hit.StableReference, StructureElementId = hit.StructureId, LinkElementId = hit.LinkId };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Compares a remembered answer with a live search, logs the result, and throws an
        /// InvalidOperationException on any difference, so a wrong remembered answer stops the
        /// placement.
        /// </summary>
        private static void VerifyAnswer(Document doc, Element host, XYZ seat, View3D view, HangerSettings settings,
            SolidHangerMeasurementPass.Answer known)
        {
            string problem = null;
            try
            {
                Anchor live = MeasureLive(doc, host, seat, view, settings, out _);
                // A remembered refusal fails the check whenever the live search returns normally,
                // whether or not it found a face.
                if (known.Refused != null) problem = "a live search was not refused where a refusal was remembered";
                else if (known.Hit == null) { if (live != null) problem = "a live search found a face where none was remembered"; }
                else if (live == null) problem = "a live search found no face where one was remembered";
                else if (!known.Hit.Same(SnapshotHit(live))) problem = "a live search found a different attachment";
            }
            catch (SolidHangerAttachmentException e)
            {
                // A live refusal passes only when its message equals the remembered one.
                if (known.Refused != e.Message) problem = "a live search was refused: " + e.Message;
            }
            try { HangerTrace.Log("SOLID_HANGER_ANSWER_CHECK " + new JObject {
                ["hostElementId"] = host.Id.Value, ["same"] = problem == null, ["problem"] = problem
            }.ToString(Formatting.None)); } catch { }
            if (problem != null) throw new InvalidOperationException("Remembered structure search check failed: " + problem + ".");
        }

        private static void TraceRemembered(Element host, double elapsed)
        {
            try { HangerTrace.Log("SOLID_HANGER_RAY_TIMING " + new JObject {
                ["schema"] = 1, ["hostElementId"] = host.Id.Value, ["remembered"] = true,
                ["findMilliseconds"] = 0.0, ["elapsedMilliseconds"] = elapsed
            }.ToString(Formatting.None)); } catch { }
        }

        internal static void TracePremeasure(string scope, int stations, int searches, double elapsed, int keptInPlace = 0)
        {
            try { HangerTrace.Log("SOLID_HANGER_PREMEASURE " + new JObject {
                ["utc"] = DateTime.UtcNow.ToString("o"), ["scope"] = scope, ["stations"] = stations,
                ["searches"] = searches, ["keptInPlace"] = keptInPlace, ["elapsedMilliseconds"] = elapsed
            }.ToString(Formatting.None)); } catch { }
        }

        internal static long LiveSearchCount { get; private set; }

        /// <summary>
        /// Answers are remembered and pre-measured only without clash-aware rod paths and when
        /// SolidHangerMeasurementPass keeps answers for the document.
        /// </summary>
        internal static bool MeasuresFirst(Document doc, HangerSettings settings) =>
            settings != null && !settings.ClashAwareRodPath && SolidHangerMeasurementPass.KeepsAnswers(doc);

        /// <summary>
        /// Classifies one station: Off when remembering is disabled or no view is usable, NoFace
        /// when nothing was found, Deck for floor or roof, OtherStructure otherwise, and Failed for
        /// any error except regeneration. The search fills the remembered-answer store as a side
        /// effect.
        /// </summary>
        internal static Premeasured PremeasureStation(Document doc, Element host, XYZ pipeCenter, XYZ tangent, string selectedId,
            double nominalInches, HangerSettings settings, View3D view, double rodDiameterInches, bool autoFit)
        {
            if (!MeasuresFirst(doc, settings)) return Premeasured.Off;
            try
            {
                var prepared = PrepareCatalog(doc, host, pipeCenter, tangent, selectedId, nominalInches, settings, rodDiameterInches, autoFit);
                View3D measurementView = MeasurementView(doc, view, settings, true);
                if (measurementView == null) return Premeasured.Off;
                Anchor anchor = Measure(doc, host, prepared.Seat, measurementView, settings, out _);
                if (anchor == null) return Premeasured.NoFace;
                return anchor.Structure is Floor || anchor.Structure is RoofBase ? Premeasured.Deck : Premeasured.OtherStructure;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return Premeasured.Failed; }
        }

        /// <summary>
        /// Returns true when the search ran, leaving faceZ as NaN if no face was found, and false
        /// when no view is usable or any error occurs.
        /// </summary>
        internal static bool TryStructureAbove(Document doc, Element host, XYZ pipeCenter, XYZ tangent, string selectedId,
            double nominalInches, HangerSettings settings, View3D view, double rodDiameterInches, bool autoFit, out double faceZ)
        {
            faceZ = double.NaN;
            try
            {
                var prepared = PrepareCatalog(doc, host, pipeCenter, tangent, selectedId, nominalInches, settings, rodDiameterInches, autoFit);
                View3D measurementView = MeasurementView(doc, view, settings, true);
                if (measurementView == null) return false;
                Anchor anchor = Measure(doc, host, prepared.Seat, measurementView, settings, out _);
                if (anchor != null) faceZ = anchor.End.Z;
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Premeasures without a host-only set, so no shape is skipped by KeepsPlace.
        /// </summary>
        internal static void PremeasureRefresh(Document doc, IEnumerable<DirectShape> shapes, HangerSettings settings) =>
            PremeasureFollowing(doc, shapes, settings, null);

        /// <summary>
        /// Validates the host and request, resolves the catalog entry and poses it at the pipe.
        /// Auto-fit picks the entry with the same manufacturer, model and spring flag, a shield
        /// when required, and a source size of at most 2 in for pipe above 4 in. The pose rotates
        /// about the source pipe center by the plan angle between the source direction and the
        /// tangent, then moves that center onto the pipe center.
        /// </summary>
        private static CatalogPreparation PrepareCatalog(Document doc, Element host, XYZ pipeCenter, XYZ tangent, string selectedId,
            double nominalInches, HangerSettings settings, double rodDiameterInches, bool autoFit, PlacementTiming timing = null)
        {
            // The configured length comes from the default, minimum and maximum rod settings
            // through the attachment policy.
            double configuredTotal = SolidHangerAttachmentPolicy.ConfiguredTotal(settings.DefaultRodLengthFeet, settings.MinRodLengthFeet, settings.MaxRodLengthFeet);
            Need(host != null && host.Document.Equals(doc), "A pipe in the current document is required.");
            if (timing != null)
            {
                timing.HostElementId = host.Id.Value;
                timing.HostUniqueId = host.UniqueId;
                timing.IdentifyHost();
            }
            Need(SolidHangerPolicy.Finite(rodDiameterInches) && rodDiameterInches >= 0, "The selected rod diameter is invalid.");
            // Fixed catalog hardware only accepts rod diameter 0, meaning its own rod.
            Need(autoFit || rodDiameterInches == 0, "Enable automatic sizing to apply a chosen rod diameter. Fixed catalog hardware retains its original rod.");
            Need(host is Autodesk.Revit.DB.Plumbing.Pipe || host is FabricationPart, "The solid clevis catalog supports native Pipe and qualified straight fabrication pipework.");
            timing?.Phase("catalog-and-sizing");
            SolidHangerHost.FabricationSize fabrication = host is FabricationPart part ? SolidHangerHost.ReadFabrication(part) : null;
            // The requested nominal must equal the host's native size, read from fabrication data
            // or from the pipe.
            if (fabrication != null)
                Need(SolidHangerPolicy.ExactNominal(fabrication.NominalInches, nominalInches), "The selected nominal catalog row does not match the fabrication pipe's verified native size.");
            else
                Need(SolidHangerPolicy.ExactNominal(SolidHangerHost.NominalInches(host), nominalInches), "The requested hanger nominal size does not match its native pipe host.");
            // The tangent must be horizontal within 1e-5 after normalizing.
            Need(Math.Abs(tangent.Normalize().Z) < 1e-5, "The current solid clevis catalog supports horizontal pipe. Select a dedicated support for a sloped or vertical host.");
            double insulation = fabrication != null ? fabrication.InsulationThicknessFeet : Insulation(host);
            // Insulation thicker than 1e-6 ft requires auto-fit.
            Need(autoFit || insulation < 1e-6, "Enable automatic solid hanger sizing for insulated pipe.");
            var catalog = SolidHangerCatalog.Load();
            string resolvedId = selectedId;
            double sourceNominal = nominalInches;
            if (autoFit)
            {
                Need(SolidHangerSizing.SupportedNominal(nominalInches), "No sourced automatic clevis profile exists for this pipe size. Supported sizes run from 1/2 through 24 inches.");
                var style = catalog.Entries.SingleOrDefault(e => string.Equals(e.Id, selectedId, StringComparison.OrdinalIgnoreCase));
                Need(style != null, "Choose a solid hanger style before placement.");
                // Insulated pipe forces a shielded profile even if the chosen style has none.
                bool shield = style.Shield || insulation > 0;
                // A 6 in pipe uses the 2 in source profile, while a 3 in pipe uses its own 3 in
                // profile.
                sourceNominal = nominalInches > 4 ? 2 : nominalInches;
                var matches = catalog.Entries.Where(e => e.Manufacturer == style.Manufacturer && e.Model == style.Model
                    && e.Spring == style.Spring && e.Shield == shield && SolidHangerPolicy.ExactNominal(e.SizeInches, sourceNominal)).ToList();
                // Zero or several matching profiles both fail.
                Need(matches.Count == 1, "This hanger style has no unique profile for the pipe size and required insulation shield.");
                resolvedId = matches[0].Id;
            }
            SolidHangerCatalog.Entry entry = catalog.Resolve(resolvedId, sourceNominal);
            JObject runtime = entry.Runtime;
            double actual = fabrication != null ? fabrication.OutsideDiameterInches : OutsideDiameterInches(host);
            double opening = (double)runtime["pipeOutsideDiameterInches"];
            // Fixed hardware needs the host outside diameter to match the catalog opening;
            // auto-fit sizes the hardware instead.
            Need(autoFit || SolidHangerPolicy.OpeningMatches(actual, opening), "The host outside diameter (" + actual.ToString("0.###")
                + " in) does not match the catalog opening (" + opening.ToString("0.###") + " in). Enable automatic solid hanger sizing for this pipe material.");
            // Fit holds nominal, actual diameter, insulation in inches, requested rod, shield and
            // spring, and the runtime is adapted from it.
            SolidHangerSizing fit = autoFit ? new SolidHangerSizing(nominalInches, actual, insulation * 12, rodDiameterInches, entry.Shield, entry.Spring) : null;
            if (fit != null) runtime = SolidHangerAdaptiveGeometry.PrepareRuntime(runtime, fit);
            XYZ origin = Point(runtime["sourcePipeCenterFeet"]);
            XYZ direction = Point(runtime["sourceRunDirection"]).Normalize();
            Need(Math.Abs(direction.Z) < 1e-5, "Source catalog axes are unsupported.");
            // Plan angle from source direction to tangent: a source along +X and a tangent along
            // +Y give a rotation of pi/2.
            double angle = Math.Atan2(tangent.Y, tangent.X) - Math.Atan2(direction.Y, direction.X);
            // Rotation about the source origin is applied first, then the translation from the
            // source origin to the pipe center.
            Transform pose = Transform.CreateTranslation(pipeCenter - origin).Multiply(Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, origin));
            XYZ seat = pose.OfPoint(Point(runtime["rodSeatFeet"]));
            return new CatalogPreparation { ConfiguredTotal = configuredTotal, Actual = actual, InsulationFeet = insulation,
                Entry = entry, Runtime = runtime, Fit = fit, Origin = origin, Seat = seat, Pose = pose };
        }

        /// <summary>
        /// Returns true only when state could be read, holds a host unique id, and the host
        /// parameter is empty or agrees with it. Without a stored id the parameter value is
        /// returned but the result is false; a disagreeing parameter is reported through
        /// conflictingUniqueId and the result is false.
        /// </summary>
        internal static bool ReadHostIdentity(DirectShape shape, out string hostUniqueId, out string conflictingUniqueId)
        {
            hostUniqueId = null; conflictingUniqueId = null; bool stateReadSucceeded = true;
            try { hostUniqueId = (string)ReadState(shape)?["hostUniqueId"]; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { stateReadSucceeded = false; }

            var parameter = shape.get_Parameter(new Guid("af000001-f16e-4e00-9000-000000000002"));
            string parameterUniqueId = parameter != null && parameter.StorageType == StorageType.String
                ? parameter.AsString() : null;
            if (string.IsNullOrWhiteSpace(hostUniqueId))
            {
                hostUniqueId = parameterUniqueId;
                // Identity may be recovered from its native twin, but an unreadable or
                // absent state still requires explicit user resolution before the
                // destructive adaptive rebuild runs.
                return false;
            }
            if (!string.IsNullOrWhiteSpace(parameterUniqueId)
                && !string.Equals(parameterUniqueId, hostUniqueId, StringComparison.Ordinal))
            {
                conflictingUniqueId = parameterUniqueId;
                // State remains authoritative, but identity automation must never
                // silently choose between two independent copies.
                return false;
            }
            return stateReadSucceeded;
        }

        /// <summary>
        /// Replaces the shape's entity with one holding the state as compact JSON text.
        /// </summary>
        internal static void WriteState(DirectShape ds, JObject data)
        {
            var schema = StateSchema; var entity = new Entity(schema); entity.Set(schema.GetField("Json"), data.ToString(Formatting.None)); ds.SetEntity(entity);
        }
        /// <summary>
        /// Returns null for shapes without the owner id, without the schema or without an entity;
        /// malformed JSON makes JObject.Parse throw.
        /// </summary>
        internal static JObject ReadState(DirectShape ds)
        {
            if (ds?.ApplicationId != AppId) return null;
            var schema = Schema.Lookup(StateGuid); if (schema == null) return null;
            var e = ds.GetEntity(schema); if (!e.IsValid()) return null; return JObject.Parse(e.Get<string>(schema.GetField("Json")));
        }
        /// <summary>
        /// Same lookups as ReadState, returning the raw text without parsing it.
        /// </summary>
        internal static string ReadStateText(DirectShape ds)
        {
            if (ds?.ApplicationId != AppId) return null;
            var schema = Schema.Lookup(StateGuid); if (schema == null) return null;
            var e = ds.GetEntity(schema); if (!e.IsValid()) return null; return e.Get<string>(schema.GetField("Json"));
        }
        /// <summary>
        /// Looks the schema up and creates it when absent, with public read and write access and a
        /// single string field named Json.
        /// </summary>
        private static Schema StateSchema => Schema.Lookup(StateGuid) ?? new SchemaBuilder(StateGuid).SetSchemaName("FentaRelSolidHangerState").SetReadAccessLevel(AccessLevel.Public).SetWriteAccessLevel(AccessLevel.Public).AddSimpleField("Json", typeof(string)).Finish();
        /// <summary>
        /// Every validation failure becomes an InvalidOperationException with the given message;
        /// the level branch in BuildCore relies on that type to detect a level that is too close.
        /// </summary>
        private static void Need(bool valid, string text) { if (!valid) throw new InvalidOperationException(text); }
        /// <summary>
        /// Requires a three-element array of finite numbers and turns it into an XYZ.
        /// </summary>
        private static XYZ Point(JToken p) { Need(p is JArray && p.Count() == 3, "Catalog placement point is missing."); var v = p.Values<double>().ToArray(); Need(v.All(x => !double.IsNaN(x) && !double.IsInfinity(x)), "Catalog placement point is nonfinite."); return new XYZ(v[0], v[1], v[2]); }
        private static JArray Json(XYZ p) => new JArray(p.X, p.Y, p.Z);
        /// <summary>
        /// Transforms all eight box corners and takes their extremes, giving world-space
        /// axis-aligned bounds even when the box carries a transform.
        /// </summary>
        private static double[] ShapeBounds(DirectShape shape)
        {
            var bounds = shape.get_BoundingBox(null) ?? throw new InvalidOperationException("The owned hanger has no measurable bounds.");
            var corners = new List<XYZ>();
            for (int x = 0; x < 2; ++x)
                for (int y = 0; y < 2; ++y)
                    for (int z = 0; z < 2; ++z)
                        corners.Add(bounds.Transform.OfPoint(new XYZ(
                            x == 0 ? bounds.Min.X : bounds.Max.X, y == 0 ? bounds.Min.Y : bounds.Max.Y,
                            z == 0 ? bounds.Min.Z : bounds.Max.Z)));
            return new[] { corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z),
                corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z) };
        }
        /// <summary>
        /// Compares current bounds with stored bounds within 1e-5 ft. State without stored bounds
        /// compares centers instead, and state with neither counts as changed.
        /// </summary>
        internal static bool PoseChanged(DirectShape shape, JObject state)
        {
            if (state?["shapeBoundsFeet"] is JArray bounds && bounds.Count == 6)
                return ShapeBounds(shape).Zip(bounds.Values<double>(), (a, b) => Math.Abs(a - b)).Max() > 1e-5;
            var now = ShapeBounds(shape); var center = new XYZ((now[0]+now[3])*.5,(now[1]+now[4])*.5,(now[2]+now[5])*.5);
            return state?["shapeCenterFeet"] == null || center.DistanceTo(Point(state["shapeCenterFeet"])) > 1e-5;
        }

        /// <summary>
        /// Result of one rod layout; the four lists are index-aligned with the catalog rods list.
        /// </summary>
        private sealed class RodLayout
        {
            internal XYZ AttachmentFace;
            internal XYZ RodTip;
            internal double SpringTop, SpringBottom, Total;
            internal XYZ SpringShift = XYZ.Zero;
            internal readonly List<double> Lengths = new List<double>();
            internal readonly List<double> ExposedLengths = new List<double>();
            internal readonly List<XYZ> Starts = new List<XYZ>();
            internal readonly List<XYZ> Ends = new List<XYZ>();
        }

        /// <summary>
        /// Outcome of one premeasured station, returned by PremeasureStation and counted by
        /// PremeasureFollowing.
        /// </summary>
        internal enum Premeasured
        {
            Off = 0,
            Deck = 1,
            OtherStructure = 2,
            NoFace = 3,
            Failed = 4,
        }
    }
}
