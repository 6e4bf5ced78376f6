/*
 * Defines the plain data carried through an analysis run and saved as JSON: an identity key for
 * elements from the host or a linked document, records for spaces and elements, graph edges,
 * verdicts, fabrication systems, conversion results, the run filter, and the run that aggregates
 * them. The key is the one type with behaviour, value equality over link instance, element id and
 * unique id, which lets it serve in sets and dictionaries. Collection properties start as empty
 * lists, so a new object has no null lists apart from DeclaredAncillaries.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Composite identity for any entity that originated in a Revit document. Host-doc-only
    /// values (graph indices, in-memory caches) do NOT belong here -- those live in the engine.
    /// </summary>
    public sealed class PcagElementKey : IEquatable<PcagElementKey>
    {
        public ElementId LinkInstanceId { get; }
        public ElementId ElementId { get; }
        public string UniqueId { get; }

        public PcagElementKey(ElementId linkInstanceId, ElementId elementId, string uniqueId)
        {
            // Nulls are replaced here, so a key built through this constructor never holds a null
            // part, and two keys built from all nulls compare equal.
            LinkInstanceId = linkInstanceId ?? ElementId.InvalidElementId;
            ElementId = elementId ?? ElementId.InvalidElementId;
            UniqueId = uniqueId ?? string.Empty;
        }

        /// <summary>True when the element lives in the host document (LinkInstanceId is invalid/absent).</summary>
        public bool IsHost => LinkInstanceId == null || LinkInstanceId == ElementId.InvalidElementId;

        public bool Equals(PcagElementKey other)
        {
            if (other == null) return false;
            // All three parts must match, with the unique id compared ordinally; a host element
            // and a linked element with the same element id differ because their link instance ids
            // differ.
            return LinkInstanceId == other.LinkInstanceId
                && ElementId == other.ElementId
                && string.Equals(UniqueId, other.UniqueId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as PcagElementKey);

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same three parts Equals compares, so equal keys hash equally;
                // unchecked lets the multiplication wrap instead of throwing on overflow.
                int h = 17;
                h = h * 31 + (LinkInstanceId?.GetHashCode() ?? 0);
                h = h * 31 + (ElementId?.GetHashCode() ?? 0);
                h = h * 31 + (UniqueId?.GetHashCode() ?? 0);
                return h;
            }
        }

        /// <summary>
        /// Host element 123 prints as E123, and element 123 in link instance 45 prints as L45:E123;
        /// the unique id is not shown.
        /// </summary>
        public override string ToString()
            => IsHost ? $"E{ElementId.Value}" : $"L{LinkInstanceId.Value}:E{ElementId.Value}";
    }

    /// <summary>Room/space geometry, host or linked.</summary>
    public sealed class PcagSpaceRecord
    {
        public PcagElementKey Key { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public ElementId LevelId { get; set; }
        /// <summary>
        /// Reloaded through OutlineConverter, so a stored outline missing a corner comes back null.
        /// </summary>
        public Outline Outline { get; set; }
        public double Volume { get; set; }
        public bool HasMesh { get; set; }
        public string Quality { get; set; }
    }

    /// <summary>A relevant element plus the fields clash/containment rules consume.</summary>
    public sealed class PcagElementRecord
    {
        public PcagElementKey Key { get; set; }
        public BuiltInCategory Category { get; set; }
        public PcagDiscipline Discipline { get; set; }
        /// <summary>Containing space.</summary>
        public PcagElementKey PrimarySpace { get; set; }
        public XYZ Centroid { get; set; }
        public BoundingBoxXYZ Bbox { get; set; }
        public ElementId LogicalSystem { get; set; }
        public ElementId HostElementId { get; set; }
        public bool IsFabricationPart { get; set; }
        public string ProductCode { get; set; }
        public Guid PartGuid { get; set; }
        public string ServiceName { get; set; }
        /// <summary>
        /// Both default to -1 rather than 0 when never assigned.
        /// </summary>
        public int ServiceId { get; set; } = -1;
        public int ItemCustomId { get; set; } = -1;
        /// <summary>
        /// Left null by default, unlike every other list in these models, so readers must check
        /// before enumerating.
        /// </summary>
        public List<string> DeclaredAncillaries { get; set; }
        public List<PcagElementKey> Spaces { get; set; } = new List<PcagElementKey>();
    }

    /// <summary>Directed relationship between two elements.</summary>
    public sealed class PcagEdge
    {
        public PcagElementKey From { get; set; }
        public PcagElementKey To { get; set; }
        public PcagEdgeKind Kind { get; set; }
        public bool Soft { get; set; }
        public string Note { get; set; }
    }

    public sealed class PcagVerdict
    {
        public PcagElementKey Element { get; set; }
        public string RuleId { get; set; }
        public string CodeSection { get; set; }
        /// <summary>
        /// A Block severity makes PcagEngine.Convert refuse any selection that contains this
        /// verdict's element id.
        /// </summary>
        public PcagSeverity Severity { get; set; }
        public string Evidence { get; set; }
        public string Discipline { get; set; }
        public DateTime UtcAt { get; set; }
    }

    public sealed class PcagFabricationSystem
    {
        public int ServiceId { get; set; }
        public string ServiceName { get; set; }
        public PcagDiscipline Discipline { get; set; }
        public List<PcagElementKey> Members { get; set; } = new List<PcagElementKey>();
        public List<PcagElementKey> OpenConnectors { get; set; } = new List<PcagElementKey>();
        public List<PcagElementKey> DesignBoundary { get; set; } = new List<PcagElementKey>();
    }

    public sealed class PcagConversionResult
    {
        public Guid RunId { get; set; }
        /// <summary>
        /// Stays false on the refusal path in PcagEngine.Convert, where only RunId, SourceIds and
        /// FailureReason are filled.
        /// </summary>
        public bool Success { get; set; }
        public string FailureReason { get; set; }
        public List<ElementId> ConvertedIds { get; set; } = new List<ElementId>();
        public List<ElementId> SourceIds { get; set; } = new List<ElementId>();
        public List<string> ServiceGaps { get; set; } = new List<string>();
        public bool GraphIsomorphic { get; set; }
    }

    public sealed class PcagFilter
    {
        public List<ElementId> LevelIds { get; set; } = new List<ElementId>();
        public List<int> WorksetIds { get; set; } = new List<int>();
        public ElementId PhaseId { get; set; }
        public ElementId DesignOptionId { get; set; }
        public List<PcagDiscipline> Disciplines { get; set; } = new List<PcagDiscipline>();
        /// <summary>
        /// Defaults to true, and Refresh also assumes true when a run has no filter; false leaves
        /// the link document map empty.
        /// </summary>
        public bool IncludeLinks { get; set; } = true;
        /// <summary>Bbox slop for the containment probe, in feet.</summary>
        public double BboxInflateFeet { get; set; } = 0.5;
        /// <summary>Resolve hosted-movement conflicts via the hierarchy rule pack and log.</summary>
        public bool ResolveMovementConflicts { get; set; }
    }

    /// <summary>
    /// One pass over the project: spaces, classified elements, the system graph, and verdicts ready
    /// for the Compliance view. Refresh() reuses cached Elements and re-runs Edges and Verdicts.
    /// </summary>
    public sealed class PcagRun
    {
        public Guid RunId { get; set; }
        public DateTime UtcStartedAt { get; set; }
        public DateTime UtcFinishedAt { get; set; }
        public string HostDocPath { get; set; }
        public string HostDocTitle { get; set; }
        public PcagFilter Filter { get; set; }
        public List<PcagSpaceRecord> Spaces { get; set; } = new List<PcagSpaceRecord>();
        /// <summary>
        /// Elements is what Refresh reuses, while Edges, FabricationSystems and Verdicts are the
        /// lists it replaces.
        /// </summary>
        public List<PcagElementRecord> Elements { get; set; } = new List<PcagElementRecord>();
        public List<PcagEdge> Edges { get; set; } = new List<PcagEdge>();
        public List<PcagFabricationSystem> FabricationSystems { get; set; } = new List<PcagFabricationSystem>();
        public List<PcagVerdict> Verdicts { get; set; } = new List<PcagVerdict>();
        /// <summary>
        /// Grows with each accepted Convert call; refused conversions are not added.
        /// </summary>
        public List<PcagConversionResult> Conversions { get; set; } = new List<PcagConversionResult>();

        /// <summary>Resolution scan, when ResolveMovementConflicts ran. Its verdicts also live in Verdicts.</summary>
        public PcagMovementScan MovementScan { get; set; }

        /// <summary>
        /// Elapsed milliseconds per stage; HarvestMs spans space indexing plus harvest, and
        /// MovementMs stays 0 when the scan is skipped.
        /// </summary>
        public long HarvestMs { get; set; }
        public long GraphMs { get; set; }
        public long ComplianceMs { get; set; }
        public long MovementMs { get; set; }
    }
}
