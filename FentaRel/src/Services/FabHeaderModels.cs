using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services;

/// <summary>Placement settings for a header created on an equipment instance.</summary>
public class HeaderConfig
{
    /// <summary>
    /// Offsets and rotation are stored as given, with no unit conversion or range check here, so
    /// the code that reads them decides their units.
    /// </summary>
    public double OffsetX        { get; set; }
    public double OffsetY        { get; set; }
    public double OffsetZ        { get; set; }
    public double Rotation       { get; set; }
    public bool   AutoScale      { get; set; }
    public bool   EnableAuditLog { get; set; }
    /// <summary>
    /// Defaults to "1.0" and is copied into HeaderResult.Ok by callers that pass it through.
    /// </summary>
    public string Version        { get; set; } = "1.0";
}

/// <summary>Outcome of a single header creation.</summary>
public class HeaderResult
{
    public bool       Success       { get; set; }
    /// <summary>
    /// Nullable because Fail leaves both ids unset, so readers must check Success before using
    /// them.
    /// </summary>
    public ElementId? EquipmentId   { get; set; }
    public ElementId? DirectShapeId { get; set; }
    public string?    Version       { get; set; }
    public string?    Message       { get; set; }

    /// <summary>
    /// The only success path, which always sets all three values and a fixed message.
    /// </summary>
    public static HeaderResult Ok(ElementId equipId, ElementId dsId, string version) =>
        new() { Success = true, EquipmentId = equipId, DirectShapeId = dsId, Version = version, Message = "Header created successfully." };

    /// <summary>
    /// A failure carries only the message; the ids and Version stay null.
    /// </summary>
    public static HeaderResult Fail(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>
/// All inputs the FABheader-replacement service needs. Mirrors the state the
/// FMC Generate dialog already collects (level, default service/straight
/// keyword) plus the chain definitions that let RFA accessories
/// (pressure-temperature plug, compound gauge, etc.) follow the same ITM
/// trunk between every supply/return auto-elbow.
/// </summary>
public class FabHeaderConfig
{
    /// <summary>Level on which every created fitting / pipe / accessory is placed.</summary>
    public ElementId?   LevelId { get; set; }

    /// <summary>Default FMC digit for new pipe runs. -1 = use straight-keyword cascade.</summary>
    public int          DefaultServiceId { get; set; } = -1;

    /// <summary>Legacy straight-pipe keyword matched against pump name/service/description.</summary>
    public string       DefaultStraightKeyword { get; set; } = "straight";

    /// <summary>Chains used by supply (SA) connectors.</summary>
    public List<ChainStep> SuctionChain { get; set; } = new();

    /// <summary>Chains used by return (DA) / discharge connectors.</summary>
    public List<ChainStep> DischargeChain { get; set; } = new();

    /// <summary>Fallback chain applied to any connector with no binding match.</summary>
    public List<ChainStep> DefaultChain { get; set; } = new();

    /// <summary>
    /// Controls the size-match behaviour: when true (default), every
    /// consecutive post-elbow trunk is reduced to match its immediate
    /// upstream neighbor via <see cref="PipeTree.ExpandAndNormalize"/>;
    /// when false, runs render at their declared/adjacent sizes and only
    /// the fixed-size transitions (ITM Flowsetter tees, Graph-5 8" butt-weld
    /// fittings) are left in place.
    /// </summary>
    public bool AutoExtend { get; set; } = true;

    /// <summary>
    /// Per-connector chain overrides keyed by a substring of the pump's
    /// <c>Comments</c> parameter — the same field the PMP block parser populates.
    /// <see cref="DescriptionContains"/> matches case-insensitively against that
    /// string, so inline <c>Connectors=</c> URL parameters still work. 
    /// The first binding whose <c>DescriptionContains</c> appears in the connector's
    /// description wins; if none matches, the selector's
    /// <see cref="FittingTrunkKind"/> picks between SuctionChain and DischargeChain.
    /// </summary>
    public List<ConnectorChainBinding> ConnectorChains { get; set; } = new();
}

/// <summary>
/// Maps a connector description substring to a step list. <see cref="Direction"/>
/// optionally narrows the match to SA (In) or DA (Out) sides — <c>null</c> matches either.
/// </summary>
public class ConnectorChainBinding
{
    /// <summary>
    /// A null value here cannot take part in a substring match, so set it on any binding meant to
    /// match.
    /// </summary>
    public string? DescriptionContains { get; set; }
    /// <summary>
    /// Null leaves the binding open to both supply and return connectors.
    /// </summary>
    public FlowDirectionType? Direction { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a matched binding with no steps yields an empty chain.
    /// </summary>
    public List<ChainStep>  Steps             { get; set; } = new();
}

/// <summary>
/// Outcome of a single header placement. Aggregates across every accessory +
/// trunk that the chain emitted on a pump.
/// </summary>
public class FabHeaderResult
{
    /// <summary>
    /// Success and the collections are independent, so a failed placement can still report parts
    /// that were already created.
    /// </summary>
    public bool                     Success      { get; set; }
    public string?                  Message      { get; set; }
    /// <summary>
    /// Kept apart from CreatedPartIds, so it need not equal that list's count.
    /// </summary>
    public int                      CouplingCount { get; set; }
    /// <summary>
    /// Get-only: callers append to this list and cannot replace it.
    /// </summary>
    public List<ElementId>          CreatedPartIds { get; } = new();
    public List<string>             Warnings { get; } = new();
}
