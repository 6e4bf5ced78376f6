using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    // ── SmacnaModels.cs ──────────────────────────────────────────────────────
    // Models for the SMACNA Connector Default Manager: one rule per service,
    // one "Pending" session, one Apply pass, and the Normal/Force scan modes.

    // ── ConnectorSpecItem — one entry of the INSTANCE ConnectorSpecs list ────

    /// <summary>
    /// One entry from the MEP parts family's instance parameter
    /// <c>ConnectorSpecs</c> — the data behind that parameter's dropdown list.
    /// ToString() returns <see cref="DisplayName"/>.
    /// </summary>
    public class ConnectorSpecItem
    {
        /// <summary>
        /// Numeric key of the entry.  Stored on the rule as
        /// ConnectorDefaultRule.TargetConnectorSpecId.
        /// </summary>
        public int    SpecId       { get; set; }
        public string Description  { get; set; }   // Family.ConnectorSpecs ValueString — the stored value
        public string Group        { get; set; }   // system/parts-list group
        /// <summary>
        /// Invalid is the "unknown" marker here; it is printed literally by DisplayName when Group
        /// is set.
        /// </summary>
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Invalid;   // Invalid = not determined/unknown
        public ConnectorDomainType  Domain { get; set; }

        /// <summary>Combo/grid display: "{Group} - {Shape}: {Description}", or the bare description when nothing else is known.</summary>
        public string DisplayName =>
            !string.IsNullOrEmpty(Group)
                ? $"{Group} - {Shape}: {Description}"
                : Description ?? $"Spec {SpecId}";

        /// <summary>
        /// Combo boxes bound to these items show DisplayName through ToString.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    // ── PartConnectorInfo — one connector read off a part ────────────────────

    /// <summary>
    /// One connector of a part: its index, size, connection state and the
    /// connector spec it currently carries.
    /// </summary>
    public class PartConnectorInfo
    {
        public int     Index           { get; set; }
        public double? Radius          { get; set; }
        public double? Width           { get; set; }
        public double? Height          { get; set; }
        public bool    IsConnected     { get; set; }
        public int     CurrentSpecId   { get; set; }
        public string  ConnectorType   { get; set; } = "";
        public string  Shape           { get; set; } = "";
        public string  CurrentSpecName { get; set; } = "";
    }

    // ── ConnectorDefaultRule — one rule row in the Connector Defaults dialog ──

    /// <summary>
    /// Maps a service up to a size range to a connector
    /// <see cref="ConnectorSpecItem"/> (display name + numeric SpecId).
    /// </summary>
    public class ConnectorDefaultRule
    {
        public int    ServiceId    { get; set; }
        public string ServiceName  { get; set; }

        /// <summary>Numeric key for the target — the instance's ConnectorSpecs value the combo stores.</summary>
        public int    TargetConnectorSpecId                  { get; set; } = -1;
        /// <summary>Target connector's display name (display only; TargetConnectorSpecId is the numeric key).</summary>
        public string TargetConnectorDescription             { get; set; }
        /// <summary>Target connector's system/parts-list group.</summary>
        public string TargetConnectorGroup                   { get; set; }
        public ConnectorDomainType TargetDomain              { get; set; }
        public ConnectorProfileType TargetShape              { get; set; } = ConnectorProfileType.Invalid;

        public bool   IsEnabled      { get; set; } = true;   // unchecked = excluded from the Apply pass entirely
        public double MinSizeInches  { get; set; }           // inclusive lower bracket
        /// <summary>
        /// 999 serves as "no upper limit"; ToString and the presets both treat it that way.
        /// </summary>
        public double MaxSizeInches  { get; set; } = 999;    // inclusive upper bracket
        public string Shape          { get; set; } = "";     // "Round" / "Rectangular" / "Oval" — "" = don't care (any/mixed services)

        public override string ToString()
        {
            // Branch order matters: the full 0–999 case is checked first, then open-ended upper,
            // then open-ended lower. A rule of 0–999 reads "all sizes".
            string range = MinSizeInches == 0 && MaxSizeInches == 999 ? "all sizes" :
                           MaxSizeInches >= 999                        ? $"≥ {MinSizeInches}\"" :
                           MinSizeInches <= 0                          ? $"≤ {MaxSizeInches}\"" :
                                                                         $"{MinSizeInches}\"–{MaxSizeInches}\"";
            string shape = string.IsNullOrEmpty(Shape) ? "" : " " + Shape;
            return $"{ServiceName}{shape} {range}  →  {TargetConnectorDescription}";
        }

        public bool Matches(double sizeInches, string shape)
        {
            // A size of zero or less means "size unknown", and the size bracket is then skipped,
            // so such a connector passes any size range.
            if (sizeInches > 0)
            {
                if (sizeInches < MinSizeInches || sizeInches > MaxSizeInches)
                    return false;
            }
            // Shape is compared only when both the rule and the connector name one; an empty value
            // on either side matches anything. Case is ignored.
            if (!string.IsNullOrEmpty(Shape)
                && !string.IsNullOrEmpty(shape)
                && !shape.Equals(Shape, System.StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
    }

    // ── SmacnaConnectorPresets — starter rules for a newly enumerated service ─

    /// <summary>
    /// Starter rule list for a service the first time it appears: round,
    /// rectangular and oval size brackets, carried as
    /// <see cref="ConnectorDefaultRule.Shape"/> on each rule.
    /// </summary>
    public static class SmacnaConnectorPresets
    {
        /// <summary>
        /// All rules start DISABLED with an empty target, until the real
        /// connector name is filled in.
        /// </summary>
        public static IList<ConnectorDefaultRule> ForService(int serviceId, string serviceName)
        {
            // Brackets use whole inches with gaps between them, e.g. 14 and 15; a size such as
            // 14.5 falls into no Round rule.
            return new List<ConnectorDefaultRule>
            {
                // Round — three brackets (15"/26" boundaries)
                new ConnectorDefaultRule { ServiceId = serviceId, ServiceName = serviceName,
                    Shape = "Round", MinSizeInches = 0,  MaxSizeInches = 14,
                    TargetConnectorDescription = "", IsEnabled = false },
                new ConnectorDefaultRule { ServiceId = serviceId, ServiceName = serviceName,
                    Shape = "Round", MinSizeInches = 15, MaxSizeInches = 26,
                    TargetConnectorDescription = "", IsEnabled = false },
                new ConnectorDefaultRule { ServiceId = serviceId, ServiceName = serviceName,
                    Shape = "Round", MinSizeInches = 27, MaxSizeInches = 999,
                    TargetConnectorDescription = "", IsEnabled = false },

                // Rectangular — two brackets (30"/31" boundary)
                new ConnectorDefaultRule { ServiceId = serviceId, ServiceName = serviceName,
                    Shape = "Rectangular", MinSizeInches = 0,  MaxSizeInches = 30,
                    TargetConnectorDescription = "", IsEnabled = false },
                new ConnectorDefaultRule { ServiceId = serviceId, ServiceName = serviceName,
                    Shape = "Rectangular", MinSizeInches = 31, MaxSizeInches = 999,
                    TargetConnectorDescription = "", IsEnabled = false },

                // Oval — one type for the whole range
                new ConnectorDefaultRule { ServiceId = serviceId, ServiceName = serviceName,
                    Shape = "Oval", MinSizeInches = 0, MaxSizeInches = 999,
                    TargetConnectorDescription = "", IsEnabled = false },
            };
        }
    }

    // ── ConnectorMismatch ────────────────────────────────────────────────────

    /// <summary>
    /// One mismatched connector — a single connector on a single Fab Part whose
    /// current value does not match the connector style the project's
    /// Connector Defaults rules say it should use.  All fields that flow between
    /// scan, dialog, apply and write-back live here.
    /// </summary>
    public class ConnectorMismatch
    {
        // Identity
        public int        RowIndex         { get; set; }   // position in session.Mismatches
        /// <summary>
        /// Null only before the scan fills it; identifies the part the Apply pass writes to.
        /// </summary>
        public ElementId  PartId           { get; set; }
        public string     PartDescription  { get; set; }   // shown in DataGrid
        public int        ServiceId        { get; set; }
        public string     ServiceName      { get; set; }

        // Which connector this row is about
        public int    ConnectorIndex     { get; set; }
        public string ConnectorParamName { get; set; }

        /// <summary>Current connector display — display only, NEVER the input to Revit. Edited via ExpectedConnectorDesc.</summary>
        public string ActualConnectorDesc  { get; set; }

        /// <summary>Combo text for the expected connector.</summary>
        public string ExpectedConnectorDesc    { get; set; }
        public string ExpectedConnectorGroup   { get; set; }
        public ConnectorDomainType ExpectedConnectorDomain { get; set; }

        /// <summary>
        /// Numeric key the connector combo stores and the Apply pass pushes — the
        /// target rule's ConnectorDefaultRule.TargetConnectorSpecId.
        /// </summary>
        public int    ExpectedConnectorSpecId              { get; set; } = -1;

        /// <summary>Expected connector's shape (Invalid/unknown = don't care).</summary>
        public ConnectorProfileType ExpectedConnectorShape { get; set; } = ConnectorProfileType.Invalid;

        public bool CanBeFixed { get; set; } = true;

        /// <summary>
        /// ✓ = applied, — = skipped, ✗ = failed; otherwise ● = fixable,
        /// ○ = not fixable.
        /// </summary>
        public char StatusIcon
        {
            get
            {
                switch (Status)
                {
                    case ConnectorApplyStatus.Applied: return '✓';
                    case ConnectorApplyStatus.Skipped: return '—';
                    case ConnectorApplyStatus.Failed:  return '✗';
                    // Any status other than the three finished ones, including Pending, falls
                    // through to the fixable marker.
                    default:                           return CanBeFixed ? '●' : '○';
                }
            }
        }

        // Dialog state
        public ConnectorApplyStatus Status      { get; set; }   // Pending until Apply
        public string SkipReason      { get; set; } = string.Empty;
        public string FailureReason   { get; set; } = string.Empty;
    }

    // ── ConnectorDefaultSession ──────────────────────────────────────────────

    /// <summary>
    /// Everything a single Connector Defaults run produced — the scan results,
    /// the rule snapshot they were scanned under, and the run metadata.
    /// </summary>
    public class ConnectorDefaultSession
    {
        public string               ProjectName { get; set; }
        /// <summary>
        /// Stamped once when the session object is created, not when the scan finishes.
        /// </summary>
        public DateTime             RunTime     { get; } = DateTime.Now;

        // Scan mode — decides which connectors the scan flags and which
        // rules the Apply pass obeys; see ConnectorScanMode.
        public ConnectorScanMode Mode { get; set; }

        public List<ConnectorMismatch>   Mismatches { get; } = new List<ConnectorMismatch>();    // every connector the scan flagged (Pending until Apply)
        /// <summary>
        /// Kept separately from the live rule list so edits after the scan do not change how these
        /// rows were judged.
        /// </summary>
        public List<ConnectorDefaultRule> Rules     { get; } = new List<ConnectorDefaultRule>(); // snapshot at scan time

        public int TotalCount        => Mismatches.Count;
        /// <summary>
        /// Only still-pending fixable rows count, so this drops as rows are applied, skipped or
        /// failed.
        /// </summary>
        public int FixableCount      => Mismatches.Count(m => m.CanBeFixed && m.Status == ConnectorApplyStatus.Pending);
        /// <summary>
        /// Counts unfixable rows regardless of status, so rows can be counted both here and in
        /// applied or failed.
        /// </summary>
        public int UnfixableCount    => Mismatches.Count(m => !m.CanBeFixed);
        public int AppliedCount      => Mismatches.Count(m => m.Status == ConnectorApplyStatus.Applied);
        public int FailedCount       => Mismatches.Count(m => m.Status == ConnectorApplyStatus.Failed);
        public string StatusSummary  =>
            $"{TotalCount} mismatch(es)  ·  {FixableCount} fixable  ·  " +
            $"{UnfixableCount} unfixable  ·  {AppliedCount} applied  ·  {FailedCount} failed";
    }
}
