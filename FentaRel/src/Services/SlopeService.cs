/*
 * Holds the data for a pipe slope operation in Revit. SlopePreviewState stays internal and is
 * reachable only through SlopePreview.State. It keeps the document, creation time, a consumed
 * flag, a signature, a SlopeSnapshot, a PipeSlopePolicy plan and the selected ids. SlopeSnapshot
 * lists owners and their connector ends. SlopePreview and SlopePreviewItem report preview figures,
 * while SlopeResult reports the outcome of an apply step.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Services.Clash;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services;

internal sealed class SlopePreviewState
{
    /// <summary>
    /// Fields set to null! are non-nullable only by annotation, so they read as null until
    /// something assigns them.
    /// </summary>
    internal Document Document = null!;
    internal DateTime CreatedUtc;
    internal bool Consumed;
    internal string Signature = null!;
    internal SlopeSnapshot Snapshot = null!;
    internal PipeSlopePolicy.Plan Plan = null!;
    internal HashSet<long> Selected = null!;
}

/// <summary>
/// Owners and Ends are readonly references, so the lists can be filled but never replaced.
/// </summary>
internal sealed class SlopeSnapshot
{
    internal readonly List<SlopeOwner> Owners = [];
    internal readonly List<SlopeEnd> Ends = [];
}
internal sealed class SlopeOwner { internal long Id, TypeId; internal string UniqueId = null!; internal int ServiceId; }
internal sealed class SlopeEnd
{
    /// <summary>
    /// BodyConnector is nullable, so an end may carry no value there.
    /// </summary>
    internal long OwnerId; internal int Id; internal int? BodyConnector;
    internal Vec3 Position, Direction, Roll;
    internal ConnectorProfileType Shape; internal Domain Domain; internal ConnectorType ConnectorType;
    internal double SizeA, SizeB;
    internal string[] Mates = null!;
}

public sealed class SlopePreview
{
    /// <summary>
    /// Because State is internal, code outside the assembly sees only the public reported values.
    /// </summary>
    internal SlopePreviewState? State;
    public bool Ok { get; internal set; }
    /// <summary>
    /// Error starts as an empty string rather than null, but Token, Method, AnchorOwnerUniqueId and
    /// Anchor stay null until assigned.
    /// </summary>
    public string Error { get; internal set; } = "";
    public string Token { get; internal set; } = null!;
    public bool SupportsApply { get; internal set; }
    public bool RequiresNativeEditor { get; internal set; }
    public string Method { get; internal set; } = null!;
    /// <summary>
    /// Array properties start empty, so enumerating them never fails on null.
    /// </summary>
    public long[] SelectedIds { get; internal set; } = [];
    public SlopePreviewItem[] Items { get; internal set; } = [];
    public string[] Warnings { get; internal set; } = [];
    public int PartsTotal { get; internal set; }
    public int PartsConsidered { get; internal set; }
    public int StraightCount { get; internal set; }
    public int BranchCount { get; internal set; }
    public double SlopeInPerFoot { get; internal set; }
    public string AnchorOwnerUniqueId { get; internal set; } = null!;
    public int AnchorConnectorId { get; internal set; }
    public XYZ Anchor { get; internal set; } = null!;
}

public sealed class SlopePreviewItem
{
    public long ElementId { get; internal set; }
    public int DownstreamConnectorId { get; internal set; }
    public int UpstreamConnectorId { get; internal set; }
    public double ExistingSlopeInPerFoot { get; internal set; }
    public double TargetSlopeInPerFoot { get; internal set; }
    public XYZ Downstream { get; internal set; } = null!;
    public XYZ Upstream { get; internal set; } = null!;
}

/// <summary>
/// Unlike SlopePreview, SlopeResult has public setters, so any caller can fill it.
/// </summary>
public sealed class SlopeResult
{
    public bool Ok { get; set; }
    public bool AlreadyCorrect { get; set; }
    public string Error { get; set; } = "";
    public int PartsTotal { get; set; }
    public int PartsConsidered { get; set; }
    public int PartsRotated { get; set; }
    public double SlopeInPerFoot { get; set; }
    public double SlopeAngleRad { get; set; }
    public XYZ PivotPoint { get; set; } = null!;
    public XYZ RunDirection { get; set; } = null!;
}
