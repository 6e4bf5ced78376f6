using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Clash
{
    internal sealed partial class ClashResolverSession
    {
        /// <summary>
        /// Vertices of two extractions agree when each coordinate differs by at most this many
        /// feet; the meshes store float offsets, so an exact comparison would fail on rounding.
        /// </summary>
        private const double GeometryTolerance = 1e-4;

        /// <summary>
        /// Reads the clash's host, its complete geometry and the obstacle, and orders the offset
        /// candidates. Nothing is subscribed or drawn until Start.
        /// </summary>
        public ClashResolverSession(UIDocument uidoc, ClashReport report, ClashResult clash, string clashId,
            double clearanceFeet, int initialCandidateIndex)
        {
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
            _app = uidoc.Application;
            _doc = uidoc.Document;
            _report = report ?? throw new ArgumentNullException(nameof(report));
            _clash = clash ?? throw new ArgumentNullException(nameof(clash));
            ClashId = clashId;
            _clearance = clearanceFeet;
            var host = _doc.GetElement(clash.HostElementId);
            if (host == null) throw new InvalidOperationException("The clashing element no longer exists. Run analysis again.");
            _hostUniqueId = host.UniqueId;
            _hostVersion = TryVersion(host);
            _manualReason = ManualReason(host);
            _original = Extract(host);
            _candidates = ClashOffsetCandidates.Build(_original.Bounds, ObstacleBounds(_doc, clash), clearanceFeet);
            if (_candidates.Count == 0) throw new InvalidOperationException("No offset moves this element clear of the obstacle.");
            _index = Math.Max(0, Math.Min(_candidates.Count - 1, initialCandidateIndex));
            _ghost = new ClashGhostPreview();
            PreviewBounds = Enclosing(_original.Bounds, _candidates);
        }

        /// <summary>
        /// Draws the host at the current candidate's position, then frames the view on the context
        /// frame, or on the preview's own bounds when there is none. A failed draw is reported
        /// through the ghost's Error.
        /// </summary>
        private void Show()
        {
            var candidate = _candidates[_index];
            if (!_ghost.Show(_uidoc, _original, ToXyz(candidate.Translation))) return;
            FramePreview(_uidoc, _contextFrame ?? PreviewBounds);
        }

        /// <summary>
        /// True when <paramref name="actual"/> is <paramref name="expected"/> moved by exactly
        /// <paramref name="translation"/>: the same triangles over the same vertices, each vertex
        /// shifted by the translation within <see cref="GeometryTolerance"/>.
        /// </summary>
        private static bool SameGeometry(ClashMesh expected, ClashMesh actual, Vec3 translation)
        {
            if (expected == null || actual == null || expected.VertexCount != actual.VertexCount
                || expected.Indices.Length != actual.Indices.Length)
                return false;
            for (int i = 0; i < expected.Indices.Length; i++)
                if (expected.Indices[i] != actual.Indices[i]) return false;
            for (int i = 0; i < expected.VertexCount; i++)
            {
                var a = expected.GetVertex(i);
                var b = actual.GetVertex(i);
                if (Math.Abs(a.X + translation.X - b.X) > GeometryTolerance
                    || Math.Abs(a.Y + translation.Y - b.Y) > GeometryTolerance
                    || Math.Abs(a.Z + translation.Z - b.Z) > GeometryTolerance)
                    return false;
            }
            return true;
        }

        /// <summary>The box around the host at its place and at every candidate position.</summary>
        private static BoundingBoxXYZ Enclosing(Aabb original, IReadOnlyList<ClashOffsetCandidate> candidates)
        {
            var all = original;
            foreach (var candidate in candidates)
            {
                var t = candidate.Translation;
                all.Include(new Aabb(original.MinX + t.X, original.MinY + t.Y, original.MinZ + t.Z,
                    original.MaxX + t.X, original.MaxY + t.Y, original.MaxZ + t.Z));
            }
            return new BoundingBoxXYZ { Min = new XYZ(all.MinX, all.MinY, all.MinZ), Max = new XYZ(all.MaxX, all.MaxY, all.MaxZ) };
        }
    }
}
