/*
 * Converts a previously preflighted piping or duct system into fabrication parts and records what
 * happened as a list of findings plus a JSON run log. Convert checks a fixed sequence of refusal
 * conditions first: no loaded configuration, a report made before a configuration was loaded,
 * requested elements that still carry Block findings, and an empty request. It then converts one
 * service group per Transaction inside a single TransactionGroup, gathering converted part ids,
 * survivors and open-connector flags into shared accumulators. Only after every group has run do
 * stitching, validation, the uniform-length check and the survivor sweep read those accumulators.
 * Every exit path writes the run log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Newtonsoft.Json;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.SystemConversion;

#region Full-system runner

/// <summary>
/// Full-system convert runner. Consumes a <see cref="PreflightReport"/>, groups the
/// report's <c>EffectiveMappings</c> by service, and converts each service group inside its own
/// <see cref="Transaction"/>, all within one <see cref="TransactionGroup"/>.
///
/// After all groups commit, every requested element is re-fetched; anything still present is
/// counted as a survivor and anchored as NotConverted unless a finding row already covers it.
/// </summary>
public sealed class FullSystemConverterService
{
    /// <summary>
    /// Target document. Every element lookup, transaction, regeneration and configuration check in
    /// this class runs against it, and its Title names the run-log folder.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Built over the same document in the constructor. It does each group's actual conversion,
    /// supplies the service-name lookup and produces the mapping keys used to split claimed ids
    /// between groups.
    /// </summary>
    private readonly FabricationMapperService _mapper;

    /// <summary>Minimum sampled-straight count before the uniform-length heuristic runs.</summary>
    private const int MinStraightSample = 5;

    /// <summary>A length is "dominant" when at least this share of straights repeat it.</summary>
    private const double DominantLengthShare = 0.8;

    /// <summary>Straights shorter than this are fittings or caps, not sample population.</summary>
    private const double MinStraightLengthFt = 1.0;

    /// <summary>
    /// Resolution of the length bucket. 384 units per foot is 32 per inch, so straights are grouped
    /// to the nearest 1/32". For example, 10.0 ft gives key 3840, and 10.001 ft rounds to the same
    /// key.
    /// </summary>
    private const double LengthKeyUnitsPerFoot = 384.0;

    /// <summary>
    /// Run-log files kept per document folder. After each write, files beyond this count, ordered
    /// newest first by last-write time, are deleted.
    /// </summary>
    private const int RunLogRetention = 20;

    /// <summary>
    /// A null document throws here, before the mapper is built, so neither field is ever null
    /// afterwards.
    /// </summary>
    public FullSystemConverterService(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _mapper = new FabricationMapperService(doc);
    }

    /// <summary>
    /// Returns a result in every case, never null. Refusals add a Block or Info finding and return
    /// early with only the counts filled in, and each refusal still writes a run log. Arguments
    /// that are missing throw instead.
    /// </summary>
    public FullSystemConvertResult Convert(PreflightReport preflight, FullSystemConvertOptions options)
    {
        if (preflight == null) throw new ArgumentNullException(nameof(preflight));
        if (preflight.Scope == null)
            throw new ArgumentException("Preflight report carries no system scope.", nameof(preflight));
        // Null options fall back to defaults, so the later reads of Stitch, ValidateParts and
        // ActiveViewId need no null checks.
        options ??= new FullSystemConvertOptions();

        // Ids are compared as raw long element id values throughout. A null exclude set behaves as
        // an empty one.
        var exclude = options.ExcludeIds ?? new HashSet<long>();
        var scope = preflight.Scope;
        var result = new FullSystemConvertResult
        {
            RunId = preflight.RunId,
            SystemId = scope.SystemId,
            SystemName = scope.SystemName
        };

        // Carry the preflight findings forward so one artifact tells the whole run.
        if (preflight.Findings != null) result.Findings.AddRange(preflight.Findings);

        // Requested convert set = preflight clean ids minus the operator exclude set.
        var cleanIds = preflight.CleanIds ?? new HashSet<long>();
        // A copy is made so that removing excluded ids never changes the preflight report's own
        // CleanIds set.
        var requested = new HashSet<long>(cleanIds);
        requested.ExceptWith(exclude);

        // Count of everything preflight judged convertible, whether clean or not. A missing set
        // counts as zero.
        var convertibleTotal = scope.ConvertibleIds?.Count ?? 0;
        // InScope is the size of the requested set after exclusions, not the number of convertible
        // elements.
        result.InScope = requested.Count;
        // Excluded combines two parts: convertible elements that preflight kept out of the clean
        // set, and clean elements the operator excluded. For example, 50 convertible, 40 clean,
        // with 3 of those clean ids in the exclude set, gives 10 + 3 = 13. The Math.Max keeps the
        // first part from going negative.
        result.Excluded = Math.Max(0, convertibleTotal - cleanIds.Count)
                          + cleanIds.Count(exclude.Contains);
        // Already-fabrication elements are only counted for reporting. They are not part of the
        // requested set.
        result.AlreadyFab = scope.AlreadyFabIds?.Count ?? 0;

        // No fabrication configuration loaded: conversion is refused.
        if (!IsFabConfigLoaded())
        {
            // This is the first refusal and is checked before anything touches the model. The
            // finding has no element id, so it reads as a run-wide row.
            result.Findings.Add(MakeScopeFinding(
                "Convert", FindingCode.NoFabConfig, FindingSeverity.Block,
                "No fabrication configuration is loaded in this document; conversion refused.",
                "Load a fabrication configuration (Manage > MEP Fabrication Configuration) and re-run preflight."));
            result.RunLogPath = TryWriteRunLog(result);
            return result;
        }

        // Config-changed guard: preflight ran without a loaded config (every probe check skipped)
        // and a config is now loaded — the whole report is stale.
        if (PreflightRanWithoutConfig(preflight))
        {
            // This is reached only when a configuration is loaded now. So a NoFabConfig finding in
            // the preflight report shows that the configuration state changed between preflight
            // and convert.
            result.Findings.Add(MakeScopeFinding(
                "Convert", FindingCode.ConfigChangedSincePreflight, FindingSeverity.Block,
                "Configuration changed since preflight: a fabrication configuration is loaded now, " +
                "but preflight ran without one and skipped every probe check. Re-run preflight.",
                "Re-run preflight so the size-condition, material/spec and length-lock probes run " +
                "against the loaded configuration."));
            // The stale-report refusal also leaves a run log, with the preflight findings carried
            // forward.
            result.RunLogPath = TryWriteRunLog(result);
            return result;
        }

        // Only Block findings whose element is still in the requested set count. Excluding a
        // blocked element in the grid is therefore enough to unblock the convert.
        var blockedCount = CountUnexcludedElementBlocks(preflight, requested);
        if (blockedCount > 0)
        {
            // A single scope-level Block row covers every blocked element. The per-element rows
            // already sit among the carried-forward preflight findings.
            result.Findings.Add(MakeScopeFinding(
                "Convert", FindingCode.NotConverted, FindingSeverity.Block,
                $"Convert refused: {blockedCount} element(s) in the " +
                "requested scope still carry an unexcluded Block finding.",
                "Exclude the blocked elements in the findings grid, or fix the underlying issues and re-run preflight."));
            result.RunLogPath = TryWriteRunLog(result);
            return result;
        }

        // Checked after the block test, so an all-excluded scope is reported as an Info "nothing
        // to convert" rather than a refusal.
        if (requested.Count == 0)
        {
            result.Findings.Add(MakeScopeFinding(
                "Convert", FindingCode.NotConverted, FindingSeverity.Info,
                "Nothing to convert: every convertible element is blocked or excluded.",
                null));
            result.RunLogPath = TryWriteRunLog(result);
            return result;
        }

        // An ActiveViewId of zero or less leaves the pipeline with InvalidElementId.
        var settings = new PipelineSettings
        {
            ActiveViewId = options.ActiveViewId > 0 ? new ElementId(options.ActiveViewId) : ElementId.InvalidElementId
        };
        // A failed or null service lookup yields an empty map, and groups are then named "Service
        // n".
        var serviceNames = SafeServiceNames();
        // Any mapping with no service adds its ServiceMissing finding straight into
        // result.Findings here and is kept out of every group.
        var groups = BuildServiceGroups(preflight, result.Findings);
        // An empty claim map is treated as absent. RunServiceGroup then hands every group the full
        // requested set instead of filtering by mapping key.
        IDictionary<long, string> claims = preflight.MappingKeyById != null && preflight.MappingKeyById.Count > 0
            ? preflight.MappingKeyById
            : null;

        // Part ids from every committed group. Stitching, post-stitch validation and the
        // uniform-length check all read this list.
        var allConvertedPartIds = new List<long>();
        // Survivor ids reported by the converter across groups. The final sweep uses it to avoid
        // writing a second row for the same element.
        var allSurvivors = new HashSet<long>();
        var rowAnchoredIds = new HashSet<long>(); // every element id a finding row already anchors
        // Shared by the per-group validation sweep and the post-stitch sweep through keys of the
        // form "id:code". A part flagged in both sweeps therefore yields one row.
        var validationDedupe = new HashSet<string>();
        // Set when any committed group left open connectors or failed design elements with open
        // neighbours. It gates stitching and the stitching-disabled warning.
        bool anyOpenConnectors = false;
        // Once set, the uniform-length check is skipped and the survivor sweep counts elements
        // without adding rows.
        bool aborted = false;

        TransactionGroup txGroup = null;
        try
        {
            // The group label falls back to the numeric system id when the system has no name.
            txGroup = new TransactionGroup(_doc, "FentaRel — Full System Convert: " + (scope.SystemName ?? scope.SystemId.ToString()));
            // Each service group's Transaction is started inside this group. A later RollBack of
            // the group undoes every committed group transaction with it.
            txGroup.Start();

            foreach (var groupEntry in groups)
            {
                // Group names come from the mapper's service list, with "Service <id>" used when
                // the id is not listed.
                var serviceName = serviceNames.TryGetValue(groupEntry.Key, out var n) ? n : ("Service " + groupEntry.Key);
                // Returns null for a rolled-back, no-match, failed-commit or exception group. Only
                // committed groups contribute parts, survivors and counts below.
                var outcome = RunServiceGroup(groupEntry.Key, serviceName, groupEntry.Value, requested,
                    claims, settings, options, result, validationDedupe);
                if (outcome != null)
                {
                    allConvertedPartIds.AddRange(outcome.ConvertedPartIds);
                    allSurvivors.UnionWith(outcome.SurvivorSourceIds);
                    // Converted adds up each committed group's TotalConverted. It is reset to zero
                    // if the whole group is later rolled back.
                    result.Converted += outcome.Result?.TotalConverted ?? 0;
                    // Either signal counts. A failed design element with open fabrication
                    // neighbours also makes stitching worthwhile.
                    anyOpenConnectors |= outcome.OpenConnectorIds.Count > 0 || outcome.FailedDesignToOpenFabParts.Count > 0;
                    // Per-element rows are anchored here in group order. An element anchored by an
                    // earlier group is not written again by a later group.
                    AddConvertFindings(outcome, serviceName, scope, result.Findings, rowAnchoredIds);
                }
            }

            // Post-pass stitching: after all groups commit, close coincident open ends between
            // converted parts in one FabReconnectService session.
            var stitchDone = false;
            // Stitching needs all three: the option enabled, open ends reported, and at least one
            // converted part to reconnect.
            if (options.Stitch && anyOpenConnectors && allConvertedPartIds.Count > 0)
                stitchDone = TryStitch(allConvertedPartIds, result.Findings);
            else if (anyOpenConnectors)
                result.Findings.Add(MakeScopeFinding(
                    "PostPass", FindingCode.StitchUnresolved, FindingSeverity.Warn,
                    "Open connectors remain but stitching was disabled for this run.",
                    "Re-run with stitching enabled, or use Route and Fill to close the gaps."));

            // Export-validity sweep: re-checked after stitching so adopted parts carry their
            // settled status.
            if (stitchDone)
                PostStitchValidation(allConvertedPartIds, options, result.Findings, validationDedupe);

            // Assimilate merges the committed group transactions into a single undo entry for the
            // whole system convert.
            txGroup.Assimilate();
        }
        catch (Exception ex)
        {
            // Roll the whole transaction group back; the model is left unchanged.
            try { if (txGroup != null && txGroup.HasStarted()) txGroup.RollBack(); } catch { }
            // Aborting discards the whole run. Converted is zeroed below because the rollback
            // undid every group that had committed.
            aborted = true;
            result.AnyGroupRolledBack = true;
            result.Converted = 0;
            result.Findings.Add(MakeScopeFinding(
                "Convert", FindingCode.NotAllPartsConverted, FindingSeverity.Block,
                "Conversion aborted: " + ex.Message + ". The transaction group was rolled back and the model is unchanged.",
                "Fix the reported condition and re-run preflight before converting again."));
        }
        finally
        {
            // Disposal errors are swallowed so that the heuristic, the survivor sweep and the run
            // log still run after a failure.
            try { txGroup?.Dispose(); } catch { }
        }

        // Uniform-length heuristic — read-only, after the group.
        if (!aborted)
        {
            // This runs outside any transaction and only reads part dimensions. Any exception is
            // swallowed so the finding can never fail the run.
            try { AddUniformLengthFinding(allConvertedPartIds, result.Findings); }
            catch { /* heuristic must never fail the run */ }
        }

        // This runs even after an abort. With aborted set it only counts elements that are still
        // present, because every requested element was restored.
        SurvivorSweep(requested, allSurvivors, rowAnchoredIds, scope, result, aborted);

        // The final log includes all groups, post-pass findings and the survivor count.
        result.RunLogPath = TryWriteRunLog(result);
        return result;
    }

    #region Per-service-group convert

    /// <summary>
    /// Runs one service group in its own Transaction and always appends one ServiceGroupSummary to
    /// result.Groups. It returns the converter outcome only when the transaction committed, and
    /// null otherwise, so callers aggregate committed work alone.
    /// </summary>
    private GroupConvertOutcome RunServiceGroup(
        int serviceId,
        string serviceName,
        IList<PartMapping> groupMappings,
        HashSet<long> requested,
        IDictionary<long, string> claims,
        PipelineSettings settings,
        FullSystemConvertOptions options,
        FullSystemConvertResult result,
        HashSet<string> validationDedupe)
    {
        // Filled in along whichever branch runs and added to result.Groups once at the end,
        // including on exceptions.
        var summary = new ServiceGroupSummary { ServiceId = serviceId, ServiceName = serviceName };
        GroupConvertOutcome outcome = null;

        // Per-group requested set: only ids claimed by this group's mapping keys.
        HashSet<long> groupRequested = requested;
        // With claims present, each group converts only ids whose claimed mapping key matches one
        // of its own mappings, compared case-insensitively. For example, an id claimed by
        // "Elbow|Long" goes to the group holding "elbow|long". Ids with no claim or a null key are
        // sent to no group at all.
        if (claims != null)
        {
            var groupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in groupMappings)
                if (m != null) groupKeys.Add(FabricationMapperService.MappingKey(m));

            groupRequested = new HashSet<long>(requested.Where(id => claims.TryGetValue(id, out var k) && k != null && groupKeys.Contains(k)));
        }

        // The using declaration disposes the transaction when the method returns, on every path.
        using var tx = new Transaction(_doc, "Convert to " + serviceName);
        try
        {
            tx.Start();

            try
            {
                // Clearing failures after rollback means warnings raised inside a group that is
                // rolled back are not kept once the restore is done.
                var failure = tx.GetFailureHandlingOptions();
                failure.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failure);
            }
            catch { /* never let option wiring break the run */ }

            GroupConvertOutcome converted = null;
            string ambiguous = null;
            try
            {
                // Converter exceptions are captured as text instead of propagating, so the group
                // ends in the rollback branch with the message as its cause.
                converted = _mapper.ConvertServiceGroup(serviceId, groupMappings, groupRequested, settings, claims);
            }
            catch (Exception ex)
            {
                ambiguous = ex.Message;
            }

            // A missing outcome or an explicit rollback request from the converter undoes the
            // whole group, and every source element stays as design.
            if (converted == null || converted.ShouldRollBack)
            {
                // Roll the whole service-group transaction back and surface a rolled-back
                // finding carrying the converter's reason when one is present.
                tx.RollBack();
                summary.RolledBack = true;
                // The summary reads "Exception" when there was no outcome or no converter result,
                // and "RolledBack" when the converter returned a result but asked for rollback.
                summary.ConverterResult = converted == null || !converted.ConverterResult.HasValue ? "Exception" : "RolledBack";
                result.AnyGroupRolledBack = true;

                string convertReason = null;
                try
                {
                    // Only the last recorded mapping error is quoted as the reason.
                    var errs = converted?.Result?.ErrorsSnapshot;
                    if (errs != null && errs.Count > 0)
                        convertReason = errs[errs.Count - 1].Item2;
                }
                catch { /* snapshot unavailable */ }

                var consumed = converted?.Result?.TotalConverted ?? 0;
                // Cause precedence: the thrown message first, then the converter's last error,
                // then a consumed-but-nothing-produced count, and finally a plain zero-parts
                // statement.
                var cause = ambiguous != null
                    ? "the converter threw: " + ambiguous
                    : !string.IsNullOrEmpty(convertReason)
                        ? "the converter reported: " + convertReason
                        : consumed > 0
                            // Source elements were consumed but no replacement parts were generated.
                            ? $"{consumed} source element(s) were consumed but " +
                              "0 fabrication parts were produced"
                            : "the converter produced 0 fabrication parts";

                // The finding is scope-level but tagged with the service name, so it groups with
                // that service's rows.
                var rolledBack = MakeScopeFinding(
                    "Convert", FindingCode.ConsumedZeroParts_RolledBack, FindingSeverity.Block,
                    $"Service group '{serviceName}' ({groupMappings.Count} mapping(s)) rolled back: {cause}.",
                    "The group transaction was rolled back and every source element was restored; " +
                    "there is nothing to undo. Check the service selection and button mappings for " +
                    "this group.");
                rolledBack.ServiceName = serviceName;
                result.Findings.Add(rolledBack);
            }
            else if (!converted.ConverterResult.HasValue
                     && converted.ConvertedPartIds.Count == 0
                     && converted.SurvivorSourceIds.Count == 0)
            {
                // No mapping matched: nothing converts, so roll back to be inert and record why.
                tx.RollBack();
                // When nothing matched, there is nothing to keep. The transaction has already been
                // rolled back, and the group is recorded as NoMatch rather than as rolled back, so
                // AnyGroupRolledBack stays unchanged.
                summary.ConverterResult = "NoMatch";
                AddMappingMessageFindings(converted, serviceName, result.Findings);
                // The generic NoMapping row is added only when no mapping reported errors.
                // Otherwise the error rows from AddMappingMessageFindings already explain the
                // empty result.
                if ((converted.Result?.MappingsWithErrors ?? 0) == 0)
                {
                    var noMatch = MakeScopeFinding(
                        "Convert", FindingCode.NoMapping, FindingSeverity.Info,
                        "Mappings for service '" + serviceName + "' matched no elements in the converted scope.",
                        null);
                    noMatch.ServiceName = serviceName;
                    result.Findings.Add(noMatch);
                }
            }
            else
            {
                // Revit failure handling can still undo the group at commit, so the returned
                // status decides whether the work is kept.
                var status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    // Anything that is not Committed is treated as a rolled-back group.
                    summary.RolledBack = true;
                    summary.ConverterResult = "RolledBack";
                    result.AnyGroupRolledBack = true;
                    // A failed commit contributes nothing to the run totals, the same as a
                    // converter rollback.
                    outcome = null;
                    var commitFailed = MakeScopeFinding(
                        "Convert", FindingCode.ConsumedZeroParts_RolledBack, FindingSeverity.Block,
                        $"Service group '{serviceName}' was rolled back by Revit failure handling at commit (status {status}); every source element was restored.",
                        "Review the Revit warning shown at commit, resolve or exclude the offending elements, and re-run preflight.");
                    commitFailed.ServiceName = serviceName;
                    result.Findings.Add(commitFailed);
                }
                else
                {
                    // The converter's own result value is recorded only for a group that committed
                    // successfully.
                    summary.ConverterResult = converted.ConverterResult?.ToString();
                    summary.PartsCreated = converted.ConvertedPartIds.Count;
                    outcome = converted;

                    // The validation sweep runs after commit, so it reads the parts as saved to
                    // the model.
                    if (options.ValidateParts)
                        SweepValidationStatus(converted.ConvertedPartIds, serviceName, result.Findings, validationDedupe);

                    // Mapping warnings and errors are harvested for committed groups as well as
                    // no-match groups, but not for rolled-back ones.
                    AddMappingMessageFindings(converted, serviceName, result.Findings);
                }
            }
        }
        catch (Exception ex)
        {
            // The transaction may still be open; roll it back defensively.
            try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
            // Any exception here, including one from RollBack or Commit, ends the group as rolled
            // back with its message in a Block finding.
            summary.RolledBack = true;
            summary.ConverterResult = "Exception";
            result.AnyGroupRolledBack = true;
            outcome = null;
            var failed = MakeScopeFinding(
                "Convert", FindingCode.ConsumedZeroParts_RolledBack, FindingSeverity.Block,
                $"Service group '{serviceName}' rolled back: {ex.Message}.",
                "The group transaction was rolled back and every source element was restored.");
            failed.ServiceName = serviceName;
            result.Findings.Add(failed);
        }

        // Exactly one summary is added per group, whatever the branch.
        result.Groups.Add(summary);
        return outcome;
    }

    /// <summary>
    /// Per-element findings pulled from a converter run: failed sources with open neighbours,
    /// offset rejections, invalid connections, open-connector survivors, partial-failure codes,
    /// and the survivor list. Rows already anchored are skipped so an element reads as one row.
    /// </summary>
    private void AddConvertFindings(
        GroupConvertOutcome outcome,
        string serviceName,
        SystemScope scope,
        List<ConversionFinding> findings,
        HashSet<long> rowAnchoredIds)
    {
        // Design-intent source that failed with open fabrication neighbours.
        foreach (var kv in outcome.FailedDesignToOpenFabParts)
        {
            // Open-neighbour failures are written first and without an anchored check, so they
            // take precedence over every later row kind for the same element.
            findings.Add(MakeElementFinding(
                "Convert", kv.Key, FindingCode.FailedToConvert_OpenConnectors, FindingSeverity.Block,
                serviceName,
                $"Design element failed to convert; {kv.Value?.Count ?? 0} neighbouring fabrication part(s) were left with open connectors.",
                "The fitting failed to convert and its neighbours were left open. Check the service's button mapping and Item Conditions for this family, then re-run on the survivors."));
            rowAnchoredIds.Add(kv.Key);
        }

        // Eccentric transition/tap rejections, anchored to the source element.
        foreach (var kv in outcome.FailedDesignToOffsetFabParts)
        {
            // An element already anchored, by this group or an earlier one, gets no offset row.
            if (rowAnchoredIds.Contains(kv.Key)) continue;
            findings.Add(MakeElementFinding(
                "Convert", kv.Key, FindingCode.FailedToConvert_OffsetTransitionsOrTaps, FindingSeverity.Block,
                serviceName,
                $"Design element failed to convert on unsupported fitting offsets; {kv.Value?.Count ?? 0} related fabrication part(s) affected.",
                "Unsupported eccentric or offset geometry. Re-align the transition or tap offsets, or convert this fitting manually."));
            rowAnchoredIds.Add(kv.Key);
        }

        // Converted part reports an invalid connection.
        foreach (var id in outcome.InvalidConnectionPartIds)
        {
            // The invalid-connection row is a Warn, and like the others it is skipped when the
            // part already has a row.
            if (rowAnchoredIds.Contains(id)) continue;
            findings.Add(MakeElementFinding(
                "Convert", id, FindingCode.InvalidConnections, FindingSeverity.Warn,
                serviceName, "Converted fabrication part reports an invalid connection.",
                "Inspect the joint on this part; re-route or reconnect in Revit if it is wrong."));
            rowAnchoredIds.Add(id);
        }

        // Open-connector survivors.
        var blockedOpenIds = new HashSet<long>(outcome.FailedDesignToOpenFabParts.Values.Where(v => v != null).SelectMany(v => v));
        foreach (var id in outcome.OpenConnectorIds)
        {
            if (rowAnchoredIds.Contains(id) || blockedOpenIds.Contains(id)) continue;
            findings.Add(MakeElementFinding(
                "Convert", id, FindingCode.HaveOpenConnectors, FindingSeverity.Warn,
                serviceName, "Element was left with an open connector after conversion.",
                "Stitching will attempt to close coincident open ends; remaining gaps need Route and Fill."));
            rowAnchoredIds.Add(id);
        }

        // Partial-failure codes — service-anchored rows, deduped per group.
        foreach (var raw in outcome.PartialFailureCodes.Distinct())
        {
            // Distinct collapses repeated raw codes within one group. The same code from two
            // groups still produces two rows, each tagged with its own service.
            var (code, hint) = TranslatePartialFailureCode(raw);
            var f = MakeScopeFinding("Convert", code, FindingSeverity.Warn,
                "Converter reported: " + raw + ".", hint);
            f.ServiceName = serviceName;
            findings.Add(f);
        }

        // Survivors not already anchored.
        foreach (var id in outcome.SurvivorSourceIds)
        {
            if (rowAnchoredIds.Contains(id)) continue;
            // Flex, terminal and doctrine-excluded elements are expected to stay as design, so
            // they drop to Info and get no fix hint.
            var expected = (scope.FlexOrTerminalIds != null && scope.FlexOrTerminalIds.Contains(id))
                           || (scope.ExcludedByDoctrine != null && scope.ExcludedByDoctrine.ContainsKey(id));
            findings.Add(MakeElementFinding(
                "Convert", id, FindingCode.NotConverted,
                expected ? FindingSeverity.Info : FindingSeverity.Warn,
                serviceName,
                expected
                    ? "Design element remained after conversion (expected: flex or doctrine-excluded category; connections to converted parts are maintained)."
                    : "Design element remained after conversion.",
                expected ? null : "Check the service definition and button mapping for this family and type, then re-run on the survivors."));
            rowAnchoredIds.Add(id);
        }
    }

    /// <summary>Translate a raw converter reason-code string into (code, hint).</summary>
    private static (FindingCode code, string hint) TranslatePartialFailureCode(string raw)
    {
        // A null code becomes empty and falls through to NotAllPartsConverted. Checks run in order
        // and the first match wins, so "OffsetOpenConnector" maps to HaveDifferentOffsets.
        var r = raw ?? string.Empty;
        if (r.IndexOf("NoMatchingSize", StringComparison.OrdinalIgnoreCase) >= 0
            || r.IndexOf("MatchingSize", StringComparison.OrdinalIgnoreCase) >= 0)
            return (FindingCode.NoMatchingSize,
                    "Add the size to the ITM's product list or widen the service button's Item Conditions in the fabrication configuration, then reload the configuration.");
        if (r.IndexOf("Offset", StringComparison.OrdinalIgnoreCase) >= 0)
            return (FindingCode.HaveDifferentOffsets,
                    "Unsupported eccentric or offset geometry. Re-align the transition or tap offsets, or convert the fitting manually.");
        if (r.IndexOf("OpenConnector", StringComparison.OrdinalIgnoreCase) >= 0)
            return (FindingCode.HaveOpenConnectors, "One or more elements were left open; see the per-element rows above.");
        return (FindingCode.NotAllPartsConverted,
                "Not every element in the group converted; see the per-element rows for the specific failures.");
    }

    #endregion

    #region Export-validity + post-pass sweeps

    /// <summary>
    /// Export-validity sweep: re-checks every created part's validation status and reports
    /// invalid parts and parts with invalid dimensions.
    /// </summary>
    private void SweepValidationStatus(
        IEnumerable<long> partIds,
        string serviceName,
        List<ConversionFinding> findings,
        HashSet<string> dedupe)
    {
        // Each part is handled inside its own try, so one unreadable part does not stop the sweep.
        foreach (var id in partIds)
        {
            try
            {
                var part = _doc.GetElement(new ElementId(id)) as FabricationPart;
                // Parts deleted or invalidated since creation are skipped rather than reported.
                if (part == null || !part.IsValidObject) continue;

                ValidationStatus status;
                // If the status cannot be read, the part is skipped instead of being flagged.
                try { status = part.ValidationStatus; } catch { continue; }
                if (status == ValidationStatus.Valid) continue;

                // Invalid becomes a Block export finding. Any other non-Valid status becomes a
                // Warn about dimensions.
                var invalid = status == ValidationStatus.Invalid;
                var code = invalid ? FindingCode.ExportInvalidParts : FindingCode.ValidationErrors;
                // The dedupe key pairs the element id with the numeric code. The same part can
                // therefore carry one row per code, but never two rows with the same code across
                // both sweeps.
                var key = id + ":" + (int)code;
                if (!dedupe.Add(key)) continue;

                findings.Add(MakeElementFinding(
                    "PostPass", id, code,
                    invalid ? FindingSeverity.Block : FindingSeverity.Warn,
                    serviceName,
                    invalid
                        ? "Part is invalid for fabrication: no Material or Specification is assigned to its ITM."
                        : "Part reports invalid dimensions after regeneration.",
                    invalid
                        ? "Assign a Material and Specification to the ITM in the fabrication configuration, then reload the configuration; ITMs without Material or Spec will not place."
                        : "Open the part with Edit Part or the CADmep item editor and correct the failing dimension, then regenerate and re-check."));
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Returns true only when the reconnect service ran without throwing. No resolvable parts, or a
    /// failure, returns false, and a failure also adds a StitchUnresolved Warn.
    /// </summary>
    private bool TryStitch(List<long> convertedPartIds, List<ConversionFinding> findings)
    {
        var parts = new List<Element>();
        foreach (var id in convertedPartIds)
        {
            try
            {
                var el = _doc.GetElement(new ElementId(id));
                if (el != null) parts.Add(el);
            }
            catch { /* skip unresolvable */ }
        }
        // When every id failed to resolve, nothing is attempted and nothing is reported.
        if (parts.Count == 0) return false;

        try
        {
            var reconnect = new FabReconnectService(_doc);
            reconnect.ReconnectFromElements(parts);
            return true;
        }
        catch (Exception ex)
        {
            findings.Add(MakeScopeFinding(
                "PostPass", FindingCode.StitchUnresolved, FindingSeverity.Warn,
                "Stitch pass failed: " + ex.Message + ". Open connectors were left as-is.",
                "Use Route and Fill to close the remaining gaps."));
            return false;
        }
    }

    /// <summary>
    /// Post-stitch validation pass: one more regeneration + validation re-check of the final part
    /// set inside its own transaction, then any surviving open end connector is surfaced.
    /// </summary>
    private void PostStitchValidation(
        List<long> stitchedPartIds,
        FullSystemConvertOptions options,
        List<ConversionFinding> findings,
        HashSet<string> dedupe)
    {
        // Opens its own transaction inside the still-open group, so the regeneration is included
        // when the group is assimilated.
        using var tx = new Transaction(_doc, "Post-convert validation");
        try
        {
            tx.Start();
            // If regeneration fails, the transaction is rolled back and both sweeps are skipped
            // without adding any finding.
            try { _doc.Regenerate(); }
            catch
            {
                try { tx.RollBack(); } catch { }
                return;
            }

            // The post-stitch rows carry no service name because the part list spans all groups.
            if (options.ValidateParts)
                SweepValidationStatus(stitchedPartIds, null, findings, dedupe);

            // The open-end scan runs whether or not ValidateParts is set.
            ScanUnresolvedOpenEnds(stitchedPartIds, findings);

            // Any failure here or in the sweeps is swallowed, and the transaction is rolled back
            // if still open. Findings already added stay in the list.
            tx.Commit();
        }
        catch
        {
            try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
        }
    }

    /// <summary>Flags converted parts that still carry an open end connector after stitching.</summary>
    private void ScanUnresolvedOpenEnds(List<long> partIds, List<ConversionFinding> findings)
    {
        foreach (var id in partIds)
        {
            try
            {
                var part = _doc.GetElement(new ElementId(id)) as FabricationPart;
                if (part == null || !part.IsValidObject) continue;

                bool open = false;
                // A single unconnected End connector is enough. The loop stops at the first one
                // found.
                foreach (var c in ConnectorHelper.GetConnectors(part, true))
                {
                    // Only End connectors are checked. Other connector types do not count as open
                    // ends here.
                    if (c.ConnectorType == ConnectorType.End && !c.IsConnected)
                    {
                        open = true;
                        break;
                    }
                }
                if (!open) continue;

                findings.Add(MakeElementFinding(
                    "PostPass", id, FindingCode.StitchUnresolved, FindingSeverity.Warn,
                    null, "Converted part still has an open end connector after stitching.",
                    "Use Route and Fill to close the gap (single plane, at most two bends, 90 degrees or less). Size-mismatched seams need a transition or coupling placed manually."));
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Uniform-length heuristic: when at least 80% of produced straights (at least 5 sampled)
    /// share the identical rounded length, record an INFO finding pointing at manual
    /// verification. Read-only; never mutates a part.
    /// </summary>
    private void AddUniformLengthFinding(List<long> convertedPartIds, List<ConversionFinding> findings)
    {
        // counts holds the number of straights per length key. sample holds the last length read
        // for each key and is used only for the displayed value.
        var counts = new Dictionary<long, int>();
        var sample = new Dictionary<long, double>();
        int straightCount = 0;

        foreach (var id in convertedPartIds)
        {
            try
            {
                var part = _doc.GetElement(new ElementId(id)) as FabricationPart;
                if (part == null || !part.IsValidObject) continue;

                double length = 0.0;
                // The part's length dimension is preferred. Parts without one fall back to
                // centerline length.
                var lengthDim = ConnectorHelper.FindLengthDimension(part);
                if (lengthDim != null)
                {
                    try { length = part.GetDimensionValue(lengthDim); }
                    catch { continue; }
                }
                else
                {
                    try { length = part.CenterlineLength; }
                    catch { continue; }
                    if (length < MinStraightLengthFt) continue; // fittings/caps are not the sample
                }
                // Anything under one foot is left out of the sample whichever source gave the
                // length, so short fittings and caps do not weigh on the share.
                if (length < MinStraightLengthFt) continue;

                // For example, 8.0 ft gives 8.0 × 384 = 3072 as the bucket key.
                var key = (long)Math.Round(length * LengthKeyUnitsPerFoot);
                straightCount++;
                counts.TryGetValue(key, out var c);
                counts[key] = c + 1;
                sample[key] = length;
            }
            catch { /* skip unreadable parts */ }
        }

        // With fewer than five sampled straights, no uniform-length finding is made.
        if (straightCount < MinStraightSample || counts.Count == 0) return;

        // OrderByDescending is stable, so when two keys tie the one first inserted is taken.
        var top = counts.OrderByDescending(kv => kv.Value).First();
        // Example: 10 straights need at least 8 sharing a key. 8 ≥ 8.0 passes, while 7 returns
        // without a finding.
        if (top.Value < straightCount * DominantLengthShare) return;

        // Lengths are in feet, so multiplying by 12 reports inches, formatted to at most two
        // decimals.
        var drawnInches = sample[top.Key] * 12.0;
        findings.Add(MakeScopeFinding(
            "PostPass", FindingCode.UniformLengthSuspect, FindingSeverity.Info,
            $"{top.Value} of {straightCount} produced straight(s) share the identical length {drawnInches:0.##}\". " +
            "This is the fixed-length signature of a locked, product-list, Value-not-Auto, or missing-spec-default Length dimension.",
            "Verify straight lengths are spec driven. Fix the ITM in the CADmep item editor or with an " +
            "Edit Part round trip; do not bulk-write Length values from the API."));
    }

    #endregion

    #region Survivor sweep

    /// <summary>
    /// Every requested element re-fetched after convert. Anything still present is a convert
    /// survivor. Rows already anchored are not duplicated.
    /// </summary>
    private void SurvivorSweep(
        HashSet<long> requested,
        HashSet<long> seenSurvivors,
        HashSet<long> rowAnchoredIds,
        SystemScope scope,
        FullSystemConvertResult result,
        bool aborted)
    {
        // Counts every requested element still present, whether or not it already has a row. This
        // becomes result.Survivors.
        int survived = 0;
        foreach (var id in requested)
        {
            Element el = null;
            try { el = _doc.GetElement(new ElementId(id)); }
            catch { /* element vanished */ }
            // Elements the convert replaced no longer resolve and are not survivors.
            if (el == null) continue;

            survived++;
            // On abort, and for elements already covered by the converter's survivor list or an
            // anchored row, the element is counted but gets no new finding.
            if (aborted || seenSurvivors.Contains(id) || rowAnchoredIds.Contains(id))
                continue;

            var expected = (scope.FlexOrTerminalIds != null && scope.FlexOrTerminalIds.Contains(id))
                           || (scope.ExcludedByDoctrine != null && scope.ExcludedByDoctrine.ContainsKey(id));
            // Expected categories are Info. Any group rollback also lowers the severity to Info,
            // because a survivor may simply have been restored rather than left unmatched.
            var severity = expected || result.AnyGroupRolledBack
                ? FindingSeverity.Info
                : FindingSeverity.Warn;

            result.Findings.Add(MakeElementFinding(
                "Convert", id, FindingCode.NotConverted, severity, null,
                result.AnyGroupRolledBack
                    ? "Design element remained: restored by a group rollback, or not matched by any mapping in the converted scope."
                    : "Design element was not matched by any mapping in the converted scope.",
                expected ? null : "Add or fix the parts-mapper mapping for this family and type, then re-run."));
            // The anchor set is updated so the element does not get a second row.
            rowAnchoredIds.Add(id);
        }

        // This overwrites any earlier value with the count from this sweep.
        result.Survivors = survived;
    }

    #endregion

    #region Mapping message extraction

    /// <summary>
    /// Turns the converter result's per-mapping error and warning snapshots into findings.
    /// </summary>
    private static void AddMappingMessageFindings(GroupConvertOutcome outcome, string serviceName, List<ConversionFinding> findings)
    {
        // If the outcome or its result is missing, there is nothing to harvest.
        var result = outcome?.Result;
        if (result == null) return;

        try
        {
            // Inline-type-map failures: name the cause explicitly.
            foreach (var (mapping, msg) in result.ErrorsSnapshot)
            {
                var f = MakeScopeFinding(
                    "Convert", FindingCode.InlineTypeMapUnsupported, FindingSeverity.Warn,
                    string.IsNullOrEmpty(msg)
                        ? "Inline type-map resolution failed for a mapping in this group; its elements were withheld and remain design."
                        : msg,
                    "Only valve, strainer, damper, smoke detector and end cap inline families support a type map. Fix or clear the ITM assignment on this mapping, or map it by service only.");
                f.ServiceName = serviceName;
                ApplyMappingIdentity(f, mapping);
                findings.Add(f);
            }

            foreach (var (mapping, msg) in result.WarningsSnapshot)
            {
                var text = msg ?? "";
                // A warning whose text mentions "workset", in any case, becomes an Info workset
                // row. Every other warning is reported as a size-condition mismatch.
                var f = text.IndexOf("workset", StringComparison.OrdinalIgnoreCase) >= 0
                    ? MakeScopeFinding(
                        "Convert", FindingCode.WorksetNotApplied, FindingSeverity.Info,
                        text,
                        "Give every mapping in this service group the same target workset, or assign worksets manually after converting.")
                    : MakeScopeFinding(
                        "Convert", FindingCode.SizeConditionMismatch, FindingSeverity.Warn,
                        text,
                        "Map to a class-specific palette, or put the SDR class in the mapping's spec or type name so condition selection is deterministic.");
                f.ServiceName = serviceName;
                ApplyMappingIdentity(f, mapping);
                findings.Add(f);
            }
        }
        catch { /* notification harvesting is best-effort */ }
    }

    /// <summary>
    /// Copies family, type and the "Family|Type" key from the mapping onto the finding. A null
    /// mapping leaves the finding unchanged.
    /// </summary>
    private static void ApplyMappingIdentity(ConversionFinding f, PartMapping mapping)
    {
        if (mapping == null) return;
        f.Family = mapping.FamilyName;
        f.Type = mapping.TypeName;
        f.MappingKey = mapping.FamilyName + "|" + mapping.TypeName;
        // An explicit service name already on the finding wins, and the mapping's service name
        // only fills an empty one.
        if (string.IsNullOrEmpty(f.ServiceName) && !string.IsNullOrEmpty(mapping.ServiceName))
            f.ServiceName = mapping.ServiceName;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// A null or failing service lookup must not fail the run — group names fall back to "Service n".
    /// </summary>
    private Dictionary<int, string> SafeServiceNames()
    {
        // The mapper's exceptions and null results both become an empty map.
        try { return _mapper.GetAvailableServices() ?? new Dictionary<int, string>(); }
        catch { return new Dictionary<int, string>(); }
    }

    /// <summary>True when preflight ran with no fabrication configuration loaded (probes skipped).</summary>
    private static bool PreflightRanWithoutConfig(PreflightReport preflight)
    {
        try
        {
            // A null finding list, a null entry, or an exception all count as "ran with a
            // configuration", so a malformed report never triggers this refusal.
            return (preflight.Findings ?? new List<ConversionFinding>())
                .Any(f => f != null && f.Code == FindingCode.NoFabConfig);
        }
        catch { return false; }
    }

    /// <summary>
    /// Groups effective mappings by service, preserving first-seen order. A mapping with
    /// no service becomes a ServiceMissing finding and is left unconverted.
    /// </summary>
    private static List<KeyValuePair<int, List<PartMapping>>> BuildServiceGroups(
        PreflightReport preflight, List<ConversionFinding> findings)
    {
        // The ordered list and the dictionary share the same list instances. Adding to the
        // dictionary's entry also grows the entry in the list, keeping groups in first-seen
        // service order.
        var order = new List<KeyValuePair<int, List<PartMapping>>>();
        var byService = new Dictionary<int, List<PartMapping>>();

        foreach (var m in preflight.EffectiveMappings ?? new List<PartMapping>())
        {
            if (m == null) continue;
            // A service id of zero or below marks a mapping with no service. It is reported once
            // per mapping and withheld.
            if (m.ServiceId <= 0)
            {
                findings.Add(new ConversionFinding
                {
                    Phase = "Convert",
                    Code = FindingCode.ServiceMissing,
                    Severity = FindingSeverity.Warn,
                    Message = "A mapping with no service reached convert and was withheld.",
                    FixHint = "Assign a fabrication service to the mapping and re-run preflight."
                });
                continue;
            }
            if (!byService.TryGetValue(m.ServiceId, out var list))
            {
                list = new List<PartMapping>();
                byService[m.ServiceId] = list;
                // A new service is added to the ordered list only the first time it is seen, so
                // later mappings for that service join the existing group.
                order.Add(new KeyValuePair<int, List<PartMapping>>(m.ServiceId, list));
            }
            list.Add(m);
        }
        return order;
    }

    private bool IsFabConfigLoaded()
    {
        // A lookup that throws is treated as no configuration, which makes Convert refuse.
        try { return FabricationConfiguration.GetFabricationConfiguration(_doc) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Number of distinct requested elements that still carry an unexcluded Block finding.
    /// Convert refuses outright while this is > 0.
    /// </summary>
    private static int CountUnexcludedElementBlocks(PreflightReport preflight, HashSet<long> requested)
    {
        try
        {
            // Scope rows carry element id 0 and are ignored here. Distinct makes an element with
            // three Block findings count once.
            return (preflight.Findings ?? new List<ConversionFinding>())
                .Where(f => f != null && f.Severity == FindingSeverity.Block && f.ElementId != 0L
                            && requested.Contains(f.ElementId))
                .Select(f => f.ElementId)
                .Distinct()
                .Count();
        }
        catch { return 0; }
    }

    /// <summary>
    /// Element id 0 marks a run-wide row. The block count and the grid rely on 0 meaning "not
    /// anchored to an element".
    /// </summary>
    private static ConversionFinding MakeScopeFinding(
        string phase, FindingCode code, FindingSeverity severity, string message, string fixHint)
        => new ConversionFinding
        {
            Phase = phase,
            ElementId = 0L,
            Code = code,
            Severity = severity,
            Message = message,
            FixHint = fixHint
        };

    /// <summary>Element-anchored finding with category/size/type/mapping identity from the Revit element.</summary>
    private ConversionFinding MakeElementFinding(
        string phase, long elementId, FindingCode code, FindingSeverity severity,
        string serviceName, string message, string fixHint)
    {
        // Fields are filled from the arguments, then enriched from the live element when it still
        // exists.
        var f = new ConversionFinding
        {
            Phase = phase,
            ElementId = elementId,
            Code = code,
            Severity = severity,
            ServiceName = serviceName,
            Message = message,
            FixHint = fixHint
        };
        // Identity is read at the moment the finding is created. For a converted-away element, the
        // lookup finds nothing and the fields stay empty.
        PopulateIdentity(f);
        return f;
    }

    /// <summary>
    /// Fills category, size, family, type and mapping key from the element with this finding's id.
    /// A missing element or any failure leaves those fields as they were.
    /// </summary>
    private void PopulateIdentity(ConversionFinding f)
    {
        try
        {
            var el = _doc.GetElement(new ElementId(f.ElementId));
            if (el == null) return;
            f.Category = el.Category?.Name;
            // Size is read in its own try, so a failed size description does not prevent the
            // family and type from being filled.
            try { f.Size = FabricationMapperService.GetSizeDescription(el); } catch { }
            f.Family = FabricationMapperService.GetFamilyNamePublic(el);
            f.Type = FabricationMapperService.GetTypeNamePublic(el);
            // The key is built only when family or type is known, with a missing side written as
            // empty, for example "Tee|" when the type is absent.
            if (!string.IsNullOrEmpty(f.Family) || !string.IsNullOrEmpty(f.Type))
                f.MappingKey = (f.Family ?? "") + "|" + (f.Type ?? "");
        }
        catch { /* best-effort identity enrichment */ }
    }

    /// <summary>
    /// Persist the run under the user data folder: &lt;UserDataDir&gt;\SystemConvert\&lt;doc&gt;\runs\
    /// as indented JSON, keeping only the newest run logs.
    /// </summary>
    private string TryWriteRunLog(FullSystemConvertResult result)
    {
        // Any IO or serialization error returns null, so run-log persistence can never fail or
        // stop a convert.
        try
        {
            // The document title is made filesystem-safe so each document gets its own folder,
            // with "untitled" used when there is no title.
            var docName = SanitizeForPath(_doc.Title ?? "untitled");
            var runDir = Path.Combine(App.UserDataDir, "SystemConvert", docName, "runs");
            if (!Directory.Exists(runDir)) Directory.CreateDirectory(runDir);

            // The file name is the UTC timestamp to the second, for example 20240101T120000Z.json,
            // so names sort in time order.
            var path = Path.Combine(runDir, DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(result, Formatting.Indented));

            // Retention: keep the newest N run logs for this document.
            var dir = new DirectoryInfo(runDir);
            // Every .json file in the folder is ranked newest first by last-write time, including
            // the one just written.
            var logs = dir.GetFiles("*.json").OrderByDescending(fi => fi.LastWriteTimeUtc).ToList();
            // Indices from the retention count upward are the oldest files. With 25 logs, indices
            // 20–24, the five oldest, are deleted, and a file that fails to delete is left in
            // place.
            for (int i = RunLogRetention; i < logs.Count; i++)
            {
                try { logs[i].Delete(); } catch { }
            }
            return path;
        }
        catch
        {
            return null; // run-log persistence must never fail the run
        }
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore, one for one,
    /// so the length is unchanged.
    /// </summary>
    private static string SanitizeForPath(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        return sb.ToString();
    }

    #endregion
}

#endregion
