using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    // =================================================================
    // Fabrication Pipe Clash Tool — Data Models
    // =================================================================

    /// <summary>
    /// A single clash found during analysis.
    /// </summary>
    public class FabClash
    {
        // Clash identity
        public int Index { get; set; }
        public ElementId FabPartId { get; set; }
        public string FabPartDesc { get; set; }
        public int FabServiceId { get; set; }
        public string FabServiceName { get; set; }
        public bool IsStraight { get; set; }

        // What it hit
        public ElementId LinkedElemId { get; set; }
        public string LinkedCategory { get; set; }
        public string LinkedDocTitle { get; set; }

        // Geometry
        public XYZ ClashPoint { get; set; }            // Representative clash center
        public double ClashVolumeFt3 { get; set; }     // Intersection volume in cubic feet
        public BoundingBoxXYZ FabBounds { get; set; }   // Fab pipe bounding box
        public BoundingBoxXYZ LinkedBounds { get; set; } // Linked element bounding box

        /// <summary>
        /// Only an approximation from the two bounding boxes, so it can be larger than the true
        /// overlap.
        /// </summary>
        public BoundingBoxXYZ ClashBounds { get; set; } // Approximate region (fab bbox ∩ element bbox)

        // Context
        public ElementId LevelId { get; set; }
        public string LevelName { get; set; } = "No Level";
        public string ScopeBoxName { get; set; } = "No Scope";
        /// <summary>
        /// Clashes are grouped by this exact string, so two clashes with the same level and scope
        /// box names share a group even across different levels.
        /// </summary>
        public string GroupKey => $"{LevelName}  ·  {ScopeBoxName}";

        // Status
        public FabClashStatus Status { get; set; }
        /// <summary>
        /// Only meaningful once the clash is resolved; otherwise it may be null.
        /// </summary>
        public FabResolutionOption Applied { get; set; }  // What was done (if resolved)

        // Available resolution strategies
        public List<FabResolutionOption> Options { get; set; } = new List<FabResolutionOption>();

        // Display label for list
        public string ShortLabel => $"#{Index + 1}  {FabPartDesc ?? FabPartId?.Value.ToString()} → {LinkedCategory}";

        // Status icons for UI
        public char StatusIcon => Status switch
        {
            FabClashStatus.Approved => '✓',
            FabClashStatus.Skipped => '—',
            FabClashStatus.InReview => '●',
            _ => '○'
        };
    }

    /// <summary>
    /// A resolution option for a clash — one strategy the user can approve.
    /// </summary>
    public class FabResolutionOption
    {
        public FabResolutionType Type { get; set; }
        public string Label { get; set; }              // e.g. "Move +4\" Down"
        public string Description { get; set; }        // e.g. "Moving fab pipe 4 inches in -Z direction"
        public bool IsValid { get; set; } = true;
        public bool NeedsManualStep { get; set; }       // e.g. SwapFitting

        // Move parameters
        public XYZ MoveVector { get; set; }             // Direction for move (can be multi-axis)
        public double MoveDistInches { get; set; }      // Distance in inches (for labeling)

        // Swap parameters
        public int SwapServiceId { get; set; }          // Fab service ID to swap to
        public int SwapItemNumber { get; set; }          // Fab item number to swap to
        public string SwapItemDesc { get; set; }         // Description of swap target

        // Reroute parameters
        public double NewOffsetFeet { get; set; }        // New utility plane Z offset

        // Manual step guidance
        public string ManualGuidance { get; set; }      // What user needs to do in Revit UI
    }

    /// <summary>
    /// Quality Control log entry — tracks what was done to resolve a clash.
    /// </summary>
    public class FabQCEntry
    {
        /// <summary>
        /// Uses local time, not UTC, so entries from different machines or across a clock change
        /// may not sort correctly.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public int ClashIndex { get; set; }
        /// <summary>
        /// Stored as int, unlike FabPartId, which is an ElementId.
        /// </summary>
        public int ElemId { get; set; }
        public FabResolutionType ActionType { get; set; }
        public string Action { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        public bool Applied { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Session container — holds analysis results and log for the run.
    /// </summary>
    public class FabClashSession
    {
        public string ProjectName { get; set; }
        /// <summary>
        /// Fixed when the session object is created, not when analysis finishes.
        /// </summary>
        public DateTime RunTime { get; } = DateTime.Now;
        public List<FabClash> Clashes { get; } = new List<FabClash>();
        public List<FabQCEntry> Log { get; } = new List<FabQCEntry>();

        // Summary stats
        public int TotalCount => Clashes.Count;
        /// <summary>
        /// Both Detected and InReview count as open, so OpenCount plus ApprovedCount plus
        /// SkippedCount equals TotalCount only if there are no other statuses.
        /// </summary>
        public int OpenCount => Clashes.Count(c => c.Status == FabClashStatus.Detected || c.Status == FabClashStatus.InReview);
        public int ApprovedCount => Clashes.Count(c => c.Status == FabClashStatus.Approved);
        public int SkippedCount => Clashes.Count(c => c.Status == FabClashStatus.Skipped);
        public string StatusSummary => $"{TotalCount} total  ·  {OpenCount} open  ·  {ApprovedCount} approved  ·  {SkippedCount} skipped";

        // Group for UI display
        public IEnumerable<IGrouping<string, FabClash>> GroupedClashes =>
            Clashes.GroupBy(c => c.GroupKey);
    }
}
