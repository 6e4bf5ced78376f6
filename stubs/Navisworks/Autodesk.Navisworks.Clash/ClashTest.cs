// Stand-in for Navisworks' Autodesk.Navisworks.Api.Clash tests, results and groups.
using System;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Clash
{
    /// <summary>
    /// Only Hard is defined here. Navisworks also has Hard (Conservative), Clearance and Duplicate
    /// tests.
    /// </summary>
    public enum ClashTestType
    {
        Hard
    }

    public enum ClashTestStatus
    {
        New,
        Ok
    }

    /// <summary>
    /// Results here only ever start as New. Navisworks also has Active, Reviewed, Approved and
    /// Resolved.
    /// </summary>
    public enum ClashResultStatus
    {
        New
    }

    [Flags]
    public enum PrimitiveTypes
    {
        None = 0,
        Triangles = 1
    }

    public class ClashSelection
    {
        public Selection Selection { get; } = new Selection();
        // The stand-in's geometry is triangles only, so this records the choice and nothing more.
        public PrimitiveTypes PrimitiveTypes { get; set; } = PrimitiveTypes.Triangles;
        public bool SelfIntersect { get; set; }

        internal void CopyFrom(ClashSelection other)
        {
            Selection.CopyFrom(other.Selection.Items);
            PrimitiveTypes = other.PrimitiveTypes;
            SelfIntersect = other.SelfIntersect;
        }
    }

    public class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        /// <summary>In document units: a hard clash counts when the items overlap deeper than this.</summary>
        public double Tolerance { get; set; }
        public ClashSelection SelectionA { get; } = new ClashSelection();
        public ClashSelection SelectionB { get; } = new ClashSelection();
        public ClashTestStatus Status { get; internal set; }
        public DateTime? LastRun { get; internal set; }
    }

    public class ClashResultGroup : GroupItem
    {
    }

    public class ClashResult : SavedItem
    {
        public Guid Guid { get; internal set; }
        public ClashResultStatus Status { get; internal set; }
        public ClashTestType TestType { get; internal set; }
        /// <summary>Negative: how deep the two items overlap.</summary>
        public double Distance { get; internal set; }
        public string Description { get; internal set; }
        public DateTime? CreatedTime { get; internal set; }
        public int Priority { get; internal set; }
        public Point3D Center { get; internal set; }
        public BoundingBox3D BoundingBox { get; internal set; }
        public ModelItem Item1 { get; internal set; }
        public ModelItem Item2 { get; internal set; }
        public ModelItemCollection Selection1 { get; internal set; }
        public ModelItemCollection Selection2 { get; internal set; }
    }
}
