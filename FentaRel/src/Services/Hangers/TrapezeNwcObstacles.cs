/*
 * Builds a snapshot of obstacle meshes from registered NWC geometry exports (.ffclash files), so
 * that trapeze support envelopes can be checked for clearance, and later confirms that the
 * snapshot still matches the model. CaptureState gathers the inserted coordination-model instances
 * and the registered exports, pairs them one to one, validates each export's header, and hashes
 * all placement and source evidence into a fingerprint. Capture reads each export and drops items
 * that belong to the supported pipes. It moves the remaining vertices into the internal frame and
 * maps mesh keys to native element identities. Snapshot.ValidateCurrent later recomputes the
 * fingerprint and compares it with the captured one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using FentaRel.Services.Clash;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Hangers;

public static class TrapezeNwcObstacles
{
    /// <summary>
    /// Every exception raised here, including those from CaptureState and file reading, is caught
    /// and returned as a Snapshot with one friendly message, no geometry and an empty fingerprint.
    /// </summary>
    public static Snapshot Capture(Document document, IEnumerable<string> supportedPipeUniqueIds)
    {
        try
        {
            if (document == null || !document.IsValidObject)
            {
                throw new InvalidOperationException(
                    "Open a Revit project before reviewing coordinated supports.");
            }

            // Holds the pipe UniqueIds whose own geometry is left out of the obstacles. A null
            // sequence means nothing is excluded. A blank or deleted id aborts the whole capture
            // instead of being skipped, and duplicate ids collapse into one entry.
            var supported = new HashSet<string>(StringComparer.Ordinal);
            foreach (string unique in supportedPipeUniqueIds ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(unique) || document.GetElement(unique) == null)
                {
                    throw new InvalidOperationException(
                        "A supported pipe no longer exists. Select the pipes and preview again.");
                }

                supported.Add(unique);
            }

            // State is taken before the exports are read and taken again after them, so an export
            // or placement that changes mid-read is detected.
            var state = CaptureState(document);
            var meshes = new List<ClashMesh>();
            var identities = new Dictionary<string, string>(StringComparer.Ordinal);
            var sources = ReadNativeIdentitySources(document);
            foreach (var export in state.Exports)
            {
                var model = FfClashFile.Read(export.Path);
                if (model.Items.Count == 0)
                {
                    throw new InvalidDataException(
                        "The NWC export contains no geometry: " + Path.GetFileName(export.Path));
                }

                foreach (var item in model.Items)
                {
                    // Supported pipes are skipped before the structural checks below, so a
                    // malformed item belonging to a supported pipe does not abort the capture.
                    if (!string.IsNullOrEmpty(item.RevitUniqueId)
                        && supported.Contains(item.RevitUniqueId))
                    {
                        continue;
                    }

                    // A single item without a key or triangle indices fails the entire capture; it
                    // is never silently dropped.
                    if (string.IsNullOrEmpty(item.Key)
                        || item.Indices == null
                        || item.Indices.Length == 0)
                    {
                        throw new InvalidDataException(
                            "The NWC export contains an unreadable obstacle. Export it again.");
                    }

                    TrapezeNwcSourceValidation.RequirePrecision(item.Vertices);
                    // Every item's resolved frame must land on the inserted instance's
                    // own placement transform.
                    var frame = ResolveItemFrame(document, export, item);
                    if (!SameTransform(frame, export.Instance.Transform))
                    {
                        throw new InvalidOperationException(
                            "The inserted coordination model placement does not match its "
                            + "geometry export: " + Path.GetFileName(export.SourcePath)
                            + ". Moved, rotated or otherwise unverified placements need alignment review before support acceptance.");
                    }

                    // Vertices are flat x,y,z triples, and the loop stops at the last complete
                    // triple. For length 7, v takes 0 and 3, and index 6 stays 0.
                    double[] transformed = new double[item.Vertices.Length];
                    for (int v = 0; v + 2 < transformed.Length; v += 3)
                    {
                        var point = frame.OfPoint(new XYZ(
                            item.Vertices[v],
                            item.Vertices[v + 1],
                            item.Vertices[v + 2]));
                        transformed[v] = point.X;
                        transformed[v + 1] = point.Y;
                        transformed[v + 2] = point.Z;
                    }

                    // The key joins the instance UniqueId, the export file hash and the item key,
                    // so re-exporting a changed file produces new mesh keys. The index array is
                    // cloned so the mesh does not share it with the parsed model.
                    var mesh = ClashMesh.Create(
                        export.Instance.UniqueId + ":" + export.Hash + ":" + item.Key,
                        Path.GetFileName(export.SourcePath),
                        item.Category,
                        transformed,
                        (int[])item.Indices.Clone(),
                        false,
                        false,
                        0);
                    mesh.DisplayName = item.DisplayName;
                    meshes.Add(mesh);
                    // A mesh gets a native identity only when exactly one open document owns its
                    // element. A repeated mesh key makes Add throw, and the catch turns that into
                    // a snapshot error.
                    string native = ResolveNativeIdentity(sources, item);
                    if (native != null)
                        identities.Add(mesh.Key, native);
                }
            }
            var geometry = new TrapezeNwcGeometry(meshes);
            // The second capture hashes every export file and source again; any difference from
            // the first fingerprint rejects the result.
            if (CaptureState(document).Fingerprint != state.Fingerprint)
            {
                throw new InvalidOperationException(
                    "The NWC sources changed during preview. Wait for the update to finish and preview again.");
            }

            // An empty error list makes the snapshot valid.
            return new Snapshot(
                document,
                geometry,
                state.Exports.Count,
                state.Fingerprint,
                Array.Empty<string>(),
                identities);
        }
        catch (Exception ex)
        {
            return new Snapshot(
                document,
                null,
                0,
                "",
                new[] { Friendly(ex) },
                null);
        }
    }

    /// <summary>
    /// Host elements are prefixed "h:", and elements of each loaded link are prefixed "l:" plus the
    /// link instance UniqueId. This way the same element UniqueId in the host and in a link yields
    /// distinct keys. Unloaded links, unsaved documents and paths that cannot be normalised are
    /// left out.
    /// </summary>
    private static List<NativeIdentitySource> ReadNativeIdentitySources(Document document)
    {
        var sources = new List<NativeIdentitySource>();
        Add(document, "h:");
        foreach (RevitLinkInstance link in new FilteredElementCollector(document)
            .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            Add(link.GetLinkDocument(), "l:" + link.UniqueId + ":");
        }

        return sources;

        void Add(Document candidate, string prefix)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.PathName))
                return;
            try
            {
                sources.Add(new NativeIdentitySource
                {
                    Document = candidate,
                    Path = Path.GetFullPath(candidate.PathName),
                    Prefix = prefix
                });
            }
            catch
            {
                // That document cannot provide a stable identity.
            }
        }
    }
    /// <summary>
    /// Only items with a UniqueId and a rooted .rvt source file qualify. Paths are compared
    /// case-insensitively after normalisation. If the same .rvt is linked twice, both "l:A:id" and
    /// "l:B:id" match, so the result is null because the owner is ambiguous. A lookup that throws
    /// just excludes that source.
    /// </summary>
    private static string ResolveNativeIdentity(
        IList<NativeIdentitySource> sources,
        FfClashFile.Item item)
    {
        if (string.IsNullOrWhiteSpace(item.RevitUniqueId)
            || string.IsNullOrWhiteSpace(item.SourceFile)
            || !Path.IsPathRooted(item.SourceFile)
            || !string.Equals(Path.GetExtension(item.SourceFile), ".rvt",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string full;
        try
        {
            full = Path.GetFullPath(item.SourceFile);
        }
        catch
        {
            return null;
        }
        var matches = new List<string>();
        foreach (var source in sources)
        {
            if (!string.Equals(source.Path, full, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                if (source.Document.GetElement(item.RevitUniqueId) != null)
                    matches.Add(source.Prefix + item.RevitUniqueId);
            }
            catch
            {
                // Fail closed for this source.
            }
        }
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Fingerprint lines, in this order, are the document key, the project frame evidence, instance
    /// lines sorted by UniqueId, and export lines sorted by registration path. They are joined with
    /// newlines and hashed, so enumeration order never changes the result.
    /// </summary>
    private static State CaptureState(Document document)
    {
        if (document == null || !document.IsValidObject)
            throw new InvalidOperationException("The Revit document is no longer available.");

        var state = new State();
        var active = ReadActiveInstances(document);
        var registrations = NwdClashSources.Entries(document);
        var fingerprint = new List<string>
        {
            NwdClashSources.DocKey(document),
            ProjectFrameEvidence(document)
        };
        var activeSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Two instances of one source cannot be told apart by a single export, so this is rejected
        // before any pairing is attempted.
        var dupe = active.GroupBy(i => i.SourcePath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (dupe != null)
            throw new InvalidOperationException("Multiple inserted instances of " + Path.GetFileName(dupe.Key)
                + " need individual alignment review. Automatic support acceptance is unavailable for this source.");
        foreach (var instance in active.OrderBy(i => i.UniqueId, StringComparer.Ordinal))
        {
            fingerprint.Add("instance|" + instance.UniqueId + "|" + instance.SourcePath + "|"
                + TransformEvidence(instance.Transform));
        }

        foreach (var registration in registrations.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
        {
            // The registration must name an existing, rooted, local .ffclash file.
            string source = AbsoluteLocalPath(registration.Path, ".ffclash");
            if (!File.Exists(source))
                throw new FileNotFoundException("A registered NWC geometry export is missing.", source);
            // The export file's hash feeds both the fingerprint and the mesh keys. The header's
            // units and recorded source hash are handed to the validation helpers before the
            // export is accepted.
            string hash = TrapezeNwcSourceValidation.HashFile(source);
            var header = FfClashFile.ReadHeader(source);
            TrapezeNwcSourceValidation.RequireUnits(header.SourceUnits, header.UnitsToFeet);
            string sourcePath = AbsoluteLocalPath(header.SourcePath, ".nwc", ".nwd");
            TrapezeNwcSourceValidation.RequireSourceHash(sourcePath, header.SourceSha256);
            // Because duplicate source paths were already rejected, at most one instance can match
            // here.
            var instance = active.SingleOrDefault(i => string.Equals(
                i.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase));
            if (instance == null)
            {
                throw new InvalidOperationException("The registered NWC export is not an active inserted coordination model: " + Path.GetFileName(sourcePath)
                    + ". Link its matching source or remove the obsolete registration before reviewing supports.");
            }
            // Together with the loop at 268, this keeps exports and active instances strictly one
            // to one. A source cannot have two exports, and an instance cannot lack an export.
            if (!activeSources.Add(sourcePath))
            {
                throw new InvalidOperationException(
                    "More than one registered geometry export represents " + Path.GetFileName(sourcePath)
                    + ". Keep one current export.");
            }
            state.Exports.Add(new Export
            {
                Path = source,
                SourcePath = sourcePath,
                Frame = registration.Frame,
                Hash = hash,
                Instance = instance
            });
            // The registration's frame and sorted trades are included, so editing either one
            // invalidates earlier snapshots.
            fingerprint.Add("export|" + source + "|" + hash + "|" + sourcePath + "|" + header.SourceSha256
                + "|" + registration.Frame + "|"
                + string.Join(";", registration.Trades.OrderBy(t => t, StringComparer.Ordinal)));
        }

        foreach (var instance in active)
        {
            if (!activeSources.Contains(instance.SourcePath))
            {
                throw new InvalidOperationException("The inserted " + Path.GetFileName(instance.SourcePath)
                    + " has no registered geometry export. Import/export it in Clash Detect before reviewing supports.");
            }
        }

        using (var hash = SHA256.Create())
        {
            // The fingerprint is the lowercase hexadecimal SHA-256 of the UTF-8 text.
            state.Fingerprint = string.Concat(hash.ComputeHash(
                Encoding.UTF8.GetBytes(string.Join("\n", fingerprint)))
                .Select(b => b.ToString("x2")));
        }

        return state;
    }

    /// <summary>
    /// Uses reflection because the coordination-model utility type may be absent from the loaded
    /// API assembly. In that case an empty list is returned only when the document has no
    /// coordination-model elements and no registrations.
    /// </summary>
    private static List<ActiveInstance> ReadActiveInstances(Document document)
    {
        var result = new List<ActiveInstance>();
        var type = typeof(Document).Assembly.GetType("Autodesk.Revit.DB.ExternalData.CoordinationModelLinkUtils", false);
        var getIds = type?.GetMethod("GetAllCoordinationModelInstanceIds", BindingFlags.Public | BindingFlags.Static);
        var getData = type?.GetMethod("GetCoordinationModelTypeData", BindingFlags.Public | BindingFlags.Static);
        if (type == null || getIds == null || getData == null)
        {
            // Revit versions without the coordination-model API cannot enumerate inserted
            // coordination models. Only fail closed when such models or registered
            // sources actually exist, where their withheld geometry would make review incomplete.
            if (!Enum.TryParse("OST_Coordination_Model", out BuiltInCategory coordinationCategory))
                throw new InvalidOperationException("This Revit build cannot enumerate coordination models for support clearance review.");
            if (new FilteredElementCollector(document).OfCategory(coordinationCategory)
                .WhereElementIsNotElementType().Any())
            {
                throw new InvalidOperationException("This Revit build cannot verify inserted NWC instance placement. Revit 2026.3 or later with the coordination-model API is required.");
            }
            if (NwdClashSources.Entries(document).Count > 0)
                throw new InvalidOperationException("This Revit build cannot verify the registered NWC sources against inserted model instances.");
            return result;
        }

        if (!(getIds.Invoke(null, new object[] { document }) is System.Collections.IEnumerable instanceIds))
            throw new InvalidOperationException("Revit did not return its coordination model instances.");

        // Each returned entry is cast to ElementId; an entry of any other type throws.
        foreach (ElementId id in instanceIds)
        {
            var element = document.GetElement(id);
            // The type element is required because the source path is read from the type's
            // coordination data, not from the instance.
            var typeElement = element == null ? null : document.GetElement(element.GetTypeId()) as ElementType;
            if (element == null || typeElement == null)
                throw new InvalidOperationException("An inserted coordination model cannot be read.");
            var data = getData.Invoke(null, new object[] { document, typeElement });
            // A missing or non-string SourcePath becomes null, and AbsoluteLocalPath then rejects
            // it.
            var path = data?.GetType().GetProperty("SourcePath")?.GetValue(data) as string;
            string source = AbsoluteLocalPath(path, ".nwc", ".nwd");
            Transform transform = null;
            // Instance subclasses expose the transform directly. Other elements are searched by
            // reflection for a public parameterless GetTransform that returns a Transform.
            if (element is Instance instance)
                transform = instance.GetTransform();
            else
            {
                var method = element.GetType().GetMethod("GetTransform", BindingFlags.Instance | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                if (method != null && typeof(Transform).IsAssignableFrom(method.ReturnType))
                    transform = method.Invoke(element, null) as Transform;
            }
            if (transform == null || !RigidTransform(transform))
            {
                throw new InvalidOperationException("Revit cannot expose a verified rigid placement transform for "
                    + Path.GetFileName(source) + ". Its display alone is not enough to accept coordinated supports.");
            }
            result.Add(new ActiveInstance
            {
                UniqueId = element.UniqueId,
                SourcePath = source,
                Transform = transform
            });
        }

        return result;
    }

    /// <summary>
    /// The export's frame setting decides the transform, and "auto" defers to the item's own stamp,
    /// which must be "internal" or "shared". "internal" maps to identity, and "shared" is resolved
    /// from the project position at the internal origin. "shared-inverse" inverts the active
    /// location's total transform, and any other value throws.
    /// </summary>
    private static Transform ResolveItemFrame(Document document, Export export, FfClashFile.Item item)
    {
        string frame = export.Frame;
        if (frame == "auto")
        {
            frame = item.ExportCoordinates;
            if (frame != "internal" && frame != "shared")
            {
                throw new InvalidOperationException(
                    "The coordinate frame of " + Path.GetFileName(export.SourcePath)
                    + " is unstamped or ambiguous. Export it again with a known frame, or set its verified Frame in Clash Detect.");
            }
        }

        if (frame == "internal")
            return Transform.Identity;
        if (frame == "shared")
            return NwdFrameResolver.SharedToInternal(document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero));
        if (frame == "shared-inverse")
            return document.ActiveProjectLocation.GetTotalTransform().Inverse;
        throw new InvalidOperationException("The NWC coordinate frame is unsupported.");
    }

    /// <summary>
    /// Rejects blank, relative or http-prefixed paths and extensions outside the given list; the
    /// extension comparison ignores case. For example, "C:\m\a.NWC" passes for ".nwc", while
    /// "m\a.nwc" fails. The path is returned normalised so that later path comparisons line up.
    /// </summary>
    private static string AbsoluteLocalPath(string path, params string[] extensions)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)
            || path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            || !extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Support coordination requires a readable local NWC/NWD and its matching .ffclash export; "
                + "cloud or unresolved source paths are not verified.");
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Accepts only finite, unit-length axes that are mutually perpendicular within 1e-9, with a
    /// positive determinant. A scale of 2 fails the length test. BasisX (-1,0,0) with standard Y
    /// and Z is orthonormal, but its determinant is -1, so the mirrored frame is rejected.
    /// </summary>
    private static bool RigidTransform(Transform transform)
    {
        var axes = new[] { transform.BasisX, transform.BasisY, transform.BasisZ };
        if (axes.Any(a => !Finite(a) || Math.Abs(a.GetLength() - 1d) > 1e-9)
            || !Finite(transform.Origin)) return false;
        return Math.Abs(axes[0].DotProduct(axes[1])) < 1e-9
            && Math.Abs(axes[0].DotProduct(axes[2])) < 1e-9
            && Math.Abs(axes[1].DotProduct(axes[2])) < 1e-9
            && transform.Determinant > 0;
    }

    private static bool Finite(XYZ p) => TrapezeNwcGeometry.Finite(p.X)
        && TrapezeNwcGeometry.Finite(p.Y) && TrapezeNwcGeometry.Finite(p.Z);

    /// <summary>
    /// Origins may differ by less than 1e-5 in Revit internal length units, while each basis vector
    /// must agree within 1e-9.
    /// </summary>
    private static bool SameTransform(Transform a, Transform b)
        => a.Origin.DistanceTo(b.Origin) < 1e-5
            && a.BasisX.DistanceTo(b.BasisX) < 1e-9
            && a.BasisY.DistanceTo(b.BasisY) < 1e-9
            && a.BasisZ.DistanceTo(b.BasisZ) < 1e-9;

    /// <summary>
    /// Records the active location's id, its project position at the internal origin and its total
    /// transform. Changing shared coordinates or switching the active location therefore changes
    /// the fingerprint.
    /// </summary>
    private static string ProjectFrameEvidence(Document document)
    {
        var location = document.ActiveProjectLocation;
        var p = location.GetProjectPosition(XYZ.Zero);
        return location.UniqueId + "|" + D(p.EastWest) + "|" + D(p.NorthSouth) + "|"
            + D(p.Elevation) + "|" + D(p.Angle) + "|" + TransformEvidence(location.GetTotalTransform());
    }

    private static string TransformEvidence(Transform t)
        => string.Join(",", new[] { t.Origin, t.BasisX, t.BasisY, t.BasisZ }
                .SelectMany(p => new[] { D(p.X), D(p.Y), D(p.Z) }));
    /// <summary>
    /// Round-trip formatting with the invariant culture keeps the text exact and
    /// locale-independent, so 0.1 is written "0.1" even under a decimal-comma culture.
    /// </summary>
    private static string D(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Exceptions raised inside reflected calls arrive wrapped in TargetInvocationException, and
    /// one level is unwrapped to show the inner message.
    /// </summary>
    private static string Friendly(Exception ex)
        => ex is TargetInvocationException { InnerException: not null } target ? target.InnerException.Message : ex.Message;

    /// <summary>
    /// The anchor-contact flag is set only through the internal overload of Snapshot.CheckEnvelope.
    /// </summary>
    public sealed class CheckResult
    {
        public bool IsClear => Conflicts.Count == 0;
        public IReadOnlyList<string> Conflicts { get; }
        public bool HasUnverifiedAnchorContact { get; }
        internal CheckResult(IEnumerable<string> conflicts, bool unverifiedAnchor = false)
        {
            Conflicts = new ReadOnlyCollection<string>(conflicts.ToList());
            HasUnverifiedAnchorContact = unverifiedAnchor;
        }
    }

    /// <summary>
    /// Native identities are copied into an ordinal read-only map, where null becomes empty. The
    /// errors argument itself must not be null.
    /// </summary>
    public sealed class Snapshot
    {
        private readonly Autodesk.Revit.DB.Document _document;
        private readonly TrapezeNwcGeometry _geometry;
        private readonly IReadOnlyDictionary<string, string> _nativeIdentities;
        public IReadOnlyList<string> Errors { get; }
        public bool IsValid => Errors.Count == 0;
        public int SourceCount { get; }
        public int MeshCount => _geometry?.MeshCount ?? 0;
        public long TriangleCount => _geometry?.TriangleCount ?? 0L;
        public string Fingerprint { get; }

        internal Snapshot(Autodesk.Revit.DB.Document document, TrapezeNwcGeometry geometry,
            int sources, string fingerprint, IEnumerable<string> errors,
            IDictionary<string, string> nativeIdentities = null)
        {
            _document = document;
            _geometry = geometry;
            SourceCount = sources;
            Fingerprint = fingerprint ?? "";
            Errors = new ReadOnlyCollection<string>(errors.ToList());
            _nativeIdentities = new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(nativeIdentities ?? new Dictionary<string, string>(), StringComparer.Ordinal));
        }

        /// <summary>
        /// An invalid snapshot reports its errors as conflicts, so IsClear is false. The fixed
        /// message covers a snapshot that is valid but has no geometry.
        /// </summary>
        public CheckResult CheckEnvelope(ClashMesh closedEnvelope, double clearanceFt)
        {
            if (!IsValid || _geometry == null)
                return new CheckResult(Errors.Count == 0 ? new[] { "NWC geometry has not been captured." } : Errors);
            return new CheckResult(_geometry.CheckEnvelope(closedEnvelope, clearanceFt).Conflicts);
        }

        internal CheckResult CheckEnvelope(ClashMesh closedEnvelope, double clearanceFt,
            IList<TrapezeSupportGeometry.Anchor> anchors)
        {
            if (!IsValid || _geometry == null)
                return new CheckResult(Errors.Count == 0 ? new[] { "NWC geometry has not been captured." } : Errors);
            // Each anchor becomes a contact carrying its key and position, and the geometry check
            // receives these together with the mesh-key to native-identity map.
            var contacts = anchors.Select(a => new TrapezeNwcGeometry.AnchorContact
            {
                NativeKey = a.Key,
                Position = new Vec3(a.Position.X, a.Position.Y, a.Position.Z)
            }).ToArray();
            var result = _geometry.CheckEnvelope(closedEnvelope, clearanceFt, _nativeIdentities, contacts);
            return new CheckResult(result.Conflicts, result.HasUnverifiedAnchorContact);
        }

        /// <summary>
        /// Returns null when the snapshot is still current; otherwise it returns the reason. The
        /// document must be the one that was captured, and CaptureState runs in full again,
        /// rehashing every export and source, before the fingerprints are compared.
        /// </summary>
        public string ValidateCurrent(Document document)
        {
            if (!IsValid)
                return string.Join(" ", Errors);
            try
            {
                if (document == null || _document == null
                    || !document.IsValidObject || !_document.IsValidObject
                    || !_document.Equals(document))
                {
                    return "The active Revit document changed. Preview the supports again.";
                }

                return CaptureState(document).Fingerprint == Fingerprint
                    ? null
                    : "The NWC sources, placement, project coordinates or registered exports changed. Preview the supports again.";
            }
            catch (Exception ex)
            {
                return Friendly(ex);
            }
        }
    }

    private sealed class NativeIdentitySource
    {
        public Document Document;
        public string Path;
        public string Prefix;
    }

    private sealed class ActiveInstance
    {
        public string UniqueId;
        public string SourcePath;
        public Transform Transform;
    }

    private sealed class Export
    {
        public string Path;
        public string SourcePath;
        public string Frame;
        public string Hash;
        public ActiveInstance Instance;
    }

    private sealed class State
    {
        public string Fingerprint;
        public List<Export> Exports = new List<Export>();
    }
}
