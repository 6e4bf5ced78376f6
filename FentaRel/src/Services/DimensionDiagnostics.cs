/*
 * Holds counters and notes from one dimensioning run: targets, datums split by X and Y, dimensions
 * created, failed strings, dropped references, anchors and refitted dimensions. Its two methods
 * turn the Refitted count into user-facing text.
 */
using System.Collections.Generic;

namespace FentaRel.Services;

public class DimensionDiagnostics
{
    public int TargetCount { get; set; }
    public int DatumCount { get; set; }
    public int XDatumCount { get; set; }
    public int YDatumCount { get; set; }
    public int PartsWithReferences { get; set; }
    public int Created { get; set; }
    public int XCreated { get; set; }
    public int YCreated { get; set; }
    public DimFailStage FailureStage { get; set; }
    public int StringsAttempted { get; set; }
    public int StringsFailed { get; set; }
    public int RefsDropped { get; set; }
    public int AnchorsRequested { get; set; }
    public int AnchorsDimensioned { get; set; }
    public int Refitted { get; set; }
    /// <summary>
    /// Empty when Refitted is 0. Refitted = 1 gives "1 dimension already in the view was set for
    /// this plan scale."; larger counts use the plural wording.
    /// </summary>
    public string RefittedNote() => Refitted > 0
        ? Refitted + (Refitted == 1 ? " dimension already in the view was set" : " dimensions already in the view were set") + " for this plan scale."
        : "";

    /// <summary>
    /// Reuses RefittedNote when any dimension was refitted; otherwise it gives a fixed message.
    /// </summary>
    public string AlreadyDimensionedMessage() => Refitted > 0
        ? "Nothing new to add. " + RefittedNote()
        : "Nothing new to add: these parts already have their dimensions in this view.";
    public int SkippedFar { get; set; }
    public string? LastException { get; set; }
    public string? HelperRefType { get; set; }
    public string? RefDump { get; set; }
    /// <summary>
    /// Get-only, so each instance keeps one list that callers append to.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
