using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>
    /// A single clash detected by ClashService between an MEP element and a
    /// linked architectural element.  Captures where the problem is, what the
    /// elements are, and a human-readable suggestion for fixing it.
    /// </summary>
    public class ClashResult
    {
        /// <summary>ElementId of the MEP element in the host model.</summary>
        public ElementId HostElementId { get; set; }

        /// <summary>ElementId of the clashing element in the linked model.</summary>
        public ElementId LinkedElementId { get; set; }

        /// <summary>ElementId of the RevitLinkInstance that contains the clash.</summary>
        public ElementId LinkInstanceId { get; set; }

        /// <summary>Human-readable name of the linked document (e.g. "PLUMB_LINK.rvt").</summary>
        public string LinkedDocTitle { get; set; }

        /// <summary>
        /// World-space point (in host model coordinates) estimated to be within
        /// the intersection of the two element bounding boxes.
        /// </summary>
        public XYZ ClashPoint { get; set; }

        /// <summary>Approximate clash volume in ft³ (0 = face intersection, not volume).</summary>
        public double ClashVolume { get; set; }

        /// <summary>Revit category name of the host element, e.g. "Pipe Curves".</summary>
        public string HostCategory { get; set; }

        /// <summary>Revit category name of the linked element, e.g. "Walls".</summary>
        public string LinkedCategory { get; set; }

        /// <summary>Display name of the host element (Mark or type name).</summary>
        public string HostElementName { get; set; }

        /// <summary>Display name of the linked element (Mark or type name).</summary>
        public string LinkedElementName { get; set; }

        /// <summary>Auto-generated suggestion string, e.g. "Move elevation +2′ 6″".</summary>
        public string Suggestion { get; set; }

        // ── Resolution tracking ─────────────────────────────────────────────

        /// <summary>True once a dimension has been successfully placed for this clash.</summary>
        public bool IsResolved { get; set; }

        /// <summary>True if the user chose to skip this clash during browsing.</summary>
        public bool IsSkipped { get; set; }

        /// <summary>
        /// Room label assigned to the most-inner room this element belongs to.
        /// Empty when the element is outside all rooms.
        /// </summary>
        public string RoomLabel { get; set; } = "";

        // ── History-matching keys (v1.2.x) ──────────────────────────────────

        /// <summary>
        /// UniqueId of the host element.  Stable across sessions, syncs, and
        /// element renames — the correct cross-session key (ElementIds are
        /// session-scoped and unreliable after .rvt reopen or link sync).
        /// </summary>
        public string HostUniqueId { get; set; }

        /// <summary>
        /// Stable linked-side key: "{LinkInstanceUniqueId}:{LinkedElementUniqueId}".
        /// Used to recognise the same linked element across runs.
        /// </summary>
        public string LinkedKey { get; set; }

        /// <summary>UniqueId of the linked element alone (without the link host prefix).</summary>
        public string LinkedUniqueId { get; set; }

        /// <summary>
        /// Order-normalised cross-session key for a clash pair.
        /// Format: "{minUniqueId}:{maxUniqueId}" using whichever of host / linked
        /// UniqueIds sorts first.  Canonicalising the order means a swap between
        /// "host = pipe, linked = wall" and "host = wall, linked = pipe" produces
        /// the same key.
        /// </summary>
        public string PairKey { get; set; }

        /// <summary>Whether this clash came from volumetric detection or shell-gap QC.</summary>
        public ClashKind Kind { get; set; }

        /// <summary>
        /// For ClashKind.Gap — the measured clearance in feet.
        /// 0 for volumetric clashes.
        /// </summary>
        public double GapFeet { get; set; }

        /// <summary>Workflow status.</summary>
        public ClashStatus Status { get; set; }

        /// <summary>True once the user has double-clicked this clash in the results grid.</summary>
        public bool IsVisited { get; set; }

        /// <summary>
        /// The overlap bounding box of the clash, captured at detection time.
        /// </summary>
        public BoundingBoxXYZ ClashBounds { get; set; }

        /// <summary>User-defined solution element volume in model coordinates. Null if not yet defined.</summary>
        public BoundingBoxXYZ SolutionObstacleBounds { get; set; }

        public override string ToString()
        {
            // The null-conditional keeps this usable before detection fills the ids; a missing
            // host id prints as "id=".
            return $"{HostCategory} [id={HostElementId?.Value}] ↔ {LinkedCategory} in '{LinkedDocTitle}'";
        }
    }

    /// <summary>
    /// Aggregated report returned by ClashService.
    /// </summary>
    public class ClashReport
    {
        /// <summary>
        /// Getter-only lists: callers add to them but can never replace them, so a report always
        /// has non-null collections.
        /// </summary>
        public List<ClashResult> Clashes { get; } = new List<ClashResult>();
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Counts every entry, including resolved, skipped and gap rows, not just open clashes.
        /// </summary>
        public string Summary => $"{Clashes.Count} clash(es) found";
    }
}
