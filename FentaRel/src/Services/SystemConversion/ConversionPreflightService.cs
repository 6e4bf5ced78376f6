/*
 * Runs a pre-conversion check over a system scope and returns a PreflightReport of findings,
 * tallies, a per-element mapping-key map and the ids left unblocked. Run drives the phases in a
 * fixed order: configuration check, scope-level findings, element and mapping lookup, the
 * effective mapping set and its hash, one button check per distinct mapping, then a probe inside a
 * transaction that is rolled back, followed by dedupe and counting. The phases share
 * ElementInfo.Blocked: ElementFinding sets it for every Block finding, and later phases skip
 * blocked elements, so moving a phase changes which elements receive later findings. The probe
 * groups elements into plans by service, button and size, creates FabricationPart instances,
 * regenerates once, reads validation and length-lock state, and merges straight-button failures
 * per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services.SystemConversion;

/// <summary>
/// The mandatory, unskippable pre-convert gate. It loads NOTHING, changes NOTHING, and exists so
/// design-to-fabrication's opaque per-element failures never waste a click. Checks run against the loaded
/// configuration via the SAME mapper functions Convert uses, and verdicts are keyed by
/// element id -> mapping key so Convert attributes per element (multi-size, one family).
///
/// Phases:
///   Scope walk + classification · element/mapping resolution · configuration checks ·
///   button condition probes · full-engine fidelity notes · verdict map.
/// The probe creates disposable FabricationPart instances inside one fresh,
/// never-committed Transaction; the transaction always rolls back in a finally block.
/// </summary>
public sealed class ConversionPreflightService
{
    /// <summary>
    /// Upper bound on the number of (button, size) plans that get a real FabricationPart in the
    /// probe. Plans past it still count toward each element's planned straight buttons and get a
    /// ProbeSkipped info finding on their first member instead.
    /// </summary>
    private const int ProbeCap = 200;
    /// <summary>Slope tolerance in feet (~1/8 in).</summary>
    private const double SlopeToleranceFt = 0.0104;
    /// <summary>
    /// Shared FixHint for every LengthNotSpecDriven verdict that ReadProbeLengthLock returns,
    /// whether it blocks or warns.
    /// </summary>
    private const string LengthLockHint =
        "Fix the ITM in the CADmep item editor (unlock the Length dimension or remove it from the " +
        "product list), reload the configuration, then re-run preflight. Converted straights with a " +
        "locked or table-driven Length will not stretch.";

    /// <summary>
    /// Document that elements, the system, levels and the fabrication configuration are read from,
    /// and where the probe parts are created.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Supplies the button lookup, TypeMap resolution and TypeMap application used by the button
    /// check and the probe.
    /// </summary>
    private readonly FabricationMapperService _mapper;

    /// <summary>
    /// Both dependencies are required; a null for either throws ArgumentNullException before any
    /// check runs.
    /// </summary>
    public ConversionPreflightService(Document doc, FabricationMapperService mapper)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

#region public

    /// <summary>
    /// Progress callers receive (percent, "Preflight", detail), with percent rising through 2, 6,
    /// 10–40 per element, 42, 46, 52–77 per probe, 82, 96 and finally 100; a null scope throws, and
    /// a null savedMappings list means every element gets NoMapping.
    /// </summary>
    public PreflightReport Run(SystemScope scope, IList<PartMapping>? savedMappings,
        Action<int, string, string>? progress = null)
    {
        // A null progress delegate turns every Report call into a no-op.
        void Report(int pct, string detail) => progress?.Invoke(pct, "Preflight", detail);

        if (scope == null) throw new ArgumentNullException(nameof(scope));

        // Each run gets a fresh RunId and UTC timestamp, so two runs over the same scope still
        // produce distinct reports.
        PreflightReport report = new PreflightReport
        {
            RunId = Guid.NewGuid(),
            UtcWhen = DateTime.UtcNow,
            Scope = scope
        };

        // ---- configuration check ----
        Report(2, "Checking fabrication configuration");
        // A null configuration and a throwing lookup both leave this false; the probe phase later
        // depends on it.
        bool configLoaded = false;
        try
        {
            configLoaded = FabricationConfiguration.GetFabricationConfiguration(_doc) != null;
        }
        catch
        {
            /* treated as not loaded */
        }

        if (!configLoaded)
        {
            // This is a scope-level finding with ElementId 0, so it raises BlockCount but does not
            // set Blocked on any element; the rest of the checks still run, only the probe is
            // skipped.
            report.Findings.Add(ScopeFinding(FindingCode.NoFabConfig, FindingSeverity.Block,
                "No fabrication configuration is loaded; Convert throws in this state.",
                "Load a fabrication configuration (Manage > Fabrication Settings), then re-run preflight."));
        }

        // ---- system-level findings ----
        Report(6, "Classifying system scope");
        // Adds multi-network, open-end, partial-fabrication and per-id skip notes; none of these
        // mark any convertible element as blocked.
        AddScopeLevelFindings(scope, report.Findings);

        // ---- element + mapping resolution ----
        Report(10, "Reading element identity and mappings");
        // Case-insensitive "Family|Type" index in which the first saved row for a key wins.
        Dictionary<string, PartMapping> byKey = BuildMappingIndex(savedMappings);
        // Besides reading identity, this emits NoMapping and ServiceMissing blocks, flex and slope
        // warnings, and reports progress from 10 to 40.
        List<ElementInfo> infos = BuildElementInfos(scope, byKey, report.Findings, progress);

        Report(42, "Resolving effective mappings");
        // Must run after mapping resolution: it copies each distinct usable mapping into
        // EffectiveMappings and notes those flagged full-engine.
        BuildEffectiveMappings(infos, report);
        // MappingKeyById uses the resolved mapping's own key, so an element matched through an
        // all-types row is keyed by that row rather than by its own "Family|Type"; elements whose
        // mapping lacks a service still get an entry.
        foreach (ElementInfo info in infos)
        {
            if (info.Mapping != null)
            {
                report.MappingKeyById[info.Id] = FabricationMapperService.MappingKey(info.Mapping);
            }
        }

        // Runs before any button check so the exact-row versus all-types-row warning is attached
        // while elements are still unblocked by buttons.
        AddClaimConflictFindings(infos, byKey, report.Findings);

        // Hash covers only EffectiveMappings, so unused or serviceless saved rows do not change
        // it.
        report.MappingSetHash = ComputeMappingSetHash(report.EffectiveMappings);

        // ---- button checks (one query per distinct mapping, not per element) ----
        Report(46, "Checking service buttons");
        // Mappings without a button, or without a service, have no entry in the returned map; the
        // probe treats an absent entry like a failed button.
        Dictionary<PartMapping, bool> buttonOkByMapping = CheckButtons(infos, report.Findings);

        // ---- probe (only with a loaded configuration) ----
        if (configLoaded)
        {
            // The probe needs a loaded configuration to create parts, so without one no size,
            // material, TypeMap or length checks happen.
            Report(52, "Probing button conditions and part validity");
            RunProbeTransaction(infos, buttonOkByMapping, report.Findings, progress);
        }

        // Runs after every phase so scope-level findings raised more than once, such as one
        // FullEngineForcedSimple note per flagged mapping with identical text, collapse to the
        // first.
        DedupeScopeFindings(report.Findings);

        // ---- tallies ----
        Report(96, "Summarizing");
        // Counts are taken after dedupe; any severity other than Block or Warn is counted as Info.
        foreach (ConversionFinding f in report.Findings)
        {
            switch (f.Severity)
            {
                case FindingSeverity.Block:
                    report.BlockCount++;
                    break;
                case FindingSeverity.Warn:
                    report.WarnCount++;
                    break;
                default:
                    report.InfoCount++;
                    break;
            }
        }

        // Only elements that reached infos can be clean; ids whose element lookup failed or
        // returned null appear neither here nor in any finding.
        foreach (ElementInfo info in infos)
        {
            if (!info.Blocked)
            {
                report.CleanIds.Add(info.Id);
            }
        }

        // The final message reports counts from the deduped findings and the clean list.
        Report(100, $"{report.BlockCount} blocks, {report.WarnCount} warnings, {report.CleanIds.Count} clean");
        return report;
    }

    /// <summary>
    /// Removes byte-identical findings that carry no element id (scope-level: configuration, classification,
    /// probe skip, pass-through notes) IN PLACE. Element-scoped findings are NEVER deduped
    /// (one per element is required for per-element red marking). PRESERVES THE ORIGINAL RELATIVE ORDER of the
    /// surviving findings (stable first-seen keep).
    /// </summary>
    public static void DedupeScopeFindings(List<ConversionFinding> findings)
    {
        // Nothing to collapse with fewer than two entries; a null list is left alone.
        if (findings == null || findings.Count < 2)
        {
            return;
        }

        // Ordinal comparison, so findings whose messages differ only in letter case both survive.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        // Two-index in-place compaction: read scans every entry, write marks where the next
        // survivor goes, keeping the original order without allocating a new list.
        int write = 0;
        for (int read = 0; read < findings.Count; read++)
        {
            ConversionFinding? f = findings[read];
            // Null entries and element-scoped findings always survive; a scope finding survives
            // only the first time its key is seen. Example: [A(0), E(id 5), A'(0, same key), B(0)]
            // compacts to [A, E, B] with write ending at 3.
            if (f == null || f.ElementId != 0 || seen.Add(ScopeFindingKey(f)))
            {
                findings[write++] = f!;
            }
        }

        // Drops the tail left behind after compaction; when nothing was removed the list is
        // unchanged.
        if (write < findings.Count)
        {
            findings.RemoveRange(write, findings.Count - write);
        }
    }

    /// <summary>
    /// The identity used to collapse an exact-string duplicate scope-level finding: Phase, Code, Severity
    /// and Message only (FixHint is deliberately excluded).
    /// </summary>
    public static string ScopeFindingKey(ConversionFinding f) =>
        f.Phase + "|" + f.Code + "|" + f.Severity + "|" + f.Message;

    #endregion

    #region prep

    /// <summary>
    /// Emits findings about the system and the non-convertible ids; any failure while reading the
    /// MEPSystem only drops the multi-network warning.
    /// </summary>
    private void AddScopeLevelFindings(SystemScope scope, List<ConversionFinding> findings)
    {
        try
        {
            // Elements that are not an MEPSystem, or ids with no element, skip the multi-network
            // check.
            MEPSystem? sys = _doc.GetElement(new ElementId(scope.SystemId)) as MEPSystem;
            if (sys != null && sys.IsMultipleNetwork)
            {
                // If the network count throws or returns zero, the message falls back to the word
                // "multiple".
                int nets = 0;
                try
                {
                    nets = sys.GetPhysicalNetworksNumber();
                }
                catch
                {
                }

                findings.Add(ScopeFinding(FindingCode.MultipleNetworks, FindingSeverity.Warn,
                    $"System has {(nets > 0 ? nets.ToString() : "multiple")} disconnected networks and converts as that many runs.",
                    "Expect open ends at network boundaries; close disconnects first if a single run is required."));
            }
        }
        catch
        {
            /* single scope only */
        }

        // OpenEndCount is taken from the scope as given; no connector walk happens here.
        if (scope.OpenEndCount > 0)
        {
            findings.Add(ScopeFinding(FindingCode.OpenEndsPreExisting, FindingSeverity.Warn,
                $"{scope.OpenEndCount} disconnected end connector(s) exist before conversion.",
                "Run Show Disconnects and close open ends before converting; pre-existing disconnects stay open in the fabrication model."));
        }

        // Warns only when both groups are non-empty, so an all-fabrication system with nothing to
        // convert gets only the per-id info notes below.
        if (scope.AlreadyFabIds.Count > 0 && scope.ConvertibleIds.Count > 0)
        {
            findings.Add(ScopeFinding(FindingCode.AlreadyFabrication, FindingSeverity.Warn,
                $"System is partially fabrication already: {scope.AlreadyFabIds.Count} fabrication part(s) alongside {scope.ConvertibleIds.Count} design element(s).",
                "Existing fabrication parts are never sent to the converter; new-to-existing seams are stitched in the post-pass."));
        }

        // One info finding per existing fabrication id in ascending order; ElementId is set, so
        // dedupe keeps each one, and FillIdentity adds category, family, type and size.
        foreach (long id in scope.AlreadyFabIds.OrderBy(id => id))
        {
            ConversionFinding f = ScopeFinding(FindingCode.AlreadyFabrication, FindingSeverity.Info,
                "Already a fabrication part; skipped by the converter.",
                "Service or size changes on existing fabrication parts are a network-change operation, not a conversion.");
            f.ElementId = id;
            FillIdentity(f, id);
            findings.Add(f);
        }

        // The scope's stored reason becomes the message, with a default sentence when the reason
        // is null or empty.
        foreach (KeyValuePair<long, string> skipped in scope.ExcludedByDoctrine.OrderBy(kv => kv.Key))
        {
            ConversionFinding f = ScopeFinding(FindingCode.UnconvertibleCategory, FindingSeverity.Info,
                string.IsNullOrEmpty(skipped.Value)
                    ? "Category is not converted by design-to-fabrication."
                    : skipped.Value,
                "Stays a design element; connections to converted neighbors are maintained by the converter.");
            f.ElementId = skipped.Key;
            FillIdentity(f, skipped.Key);
            findings.Add(f);
        }
    }

    /// <summary>
    /// Keys are "FamilyName|TypeName" compared case-insensitively; a null name concatenates as
    /// empty, so an all-types row with empty TypeName keys as "Family|".
    /// </summary>
    private static Dictionary<string, PartMapping> BuildMappingIndex(IList<PartMapping>? savedMappings)
    {
        Dictionary<string, PartMapping> byKey = new Dictionary<string, PartMapping>(StringComparer.OrdinalIgnoreCase);
        if (savedMappings == null)
        {
            return byKey;
        }

        foreach (PartMapping m in savedMappings)
        {
            if (m == null)
            {
                continue;
            }

            // First saved mapping for a key wins.
            string key = m.FamilyName + "|" + m.TypeName;
            // First row wins: given "Duct|Standard" then "DUCT|standard", only the first is
            // indexed.
            if (!byKey.ContainsKey(key))
            {
                byKey[key] = m;
            }
        }

        return byKey;
    }

    /// <summary>
    /// Walks ConvertibleIds in ascending id order so findings and ElementInfo order do not depend
    /// on the scope's set order.
    /// </summary>
    private List<ElementInfo> BuildElementInfos(SystemScope scope, Dictionary<string, PartMapping> byKey,
        List<ConversionFinding> findings, Action<int, string, string>? progress = null)
    {
        List<ElementInfo> infos = new List<ElementInfo>(scope.ConvertibleIds.Count);

        int total = scope.ConvertibleIds.Count;
        int done = 0;
        int lastPct = -1;
        foreach (long eid in scope.ConvertibleIds.OrderBy(i => i))
        {
            done++;
            // Per-element progress, reported only when the percentage changes.
            int pct = total > 0 ? 10 + (int)(done * 30L / total) : 40;
            if (pct != lastPct)
            {
                progress?.Invoke(pct, "Preflight", $"{done} / {total} elements");
                lastPct = pct;
            }

            Element? e = null;
            try
            {
                // A lookup that throws or returns null drops the id silently: no ElementInfo and
                // no finding is made for it.
                e = _doc.GetElement(new ElementId(eid));
            }
            catch
            {
            }

            if (e == null)
            {
                continue;
            }

            ElementInfo info = new ElementInfo { Id = eid, Element = e };
            // One try for all identity reads: a throw part way leaves the later fields null, and
            // the mapping key below then concatenates them as empty.
            try
            {
                info.Category = e.Category?.Name ?? "";
                info.Family = FabricationMapperService.GetFamilyNamePublic(e);
                info.Type = FabricationMapperService.GetTypeNamePublic(e);
                info.Size = FabricationMapperService.GetSizeDescription(e);
            }
            catch
            {
            }

            // Built even when Family or Type is null; the lookup below tries this exact key first.
            info.MappingKey = info.Family + "|" + info.Type;
            info.IsStraight = IsStraightCurve(e);
            infos.Add(info);

            if (!byKey.TryGetValue(info.MappingKey, out PartMapping? m))
            {
                // "ALL TYPES" rows use TypeName "".
                byKey.TryGetValue(info.Family + "|", out m);
            }

            info.Mapping = m;
            // Both outcomes are Block element findings, so ElementFinding marks the element
            // Blocked and every later phase skips it.
            if (m == null)
            {
                findings.Add(ElementFinding(info, FindingCode.NoMapping, FindingSeverity.Block,
                    $"No saved mapping for '{info.Family} : {info.Type}'.",
                    "Add a mapping for this family/type in the Parts Mapper panel (Auto-Suggest can propose one)."));
            }
            else if (m.ServiceId <= 0)
            {
                findings.Add(ElementFinding(info, FindingCode.ServiceMissing, FindingSeverity.Block,
                    $"Mapping for '{info.Family} : {info.Type}' has no fabrication service selected.",
                    "Pick a fabrication service on this mapping in the Parts Mapper panel."));
            }

            // Flex membership comes from the scope; this warning does not block.
            if (scope.FlexOrTerminalIds.Contains(eid))
            {
                findings.Add(ElementFinding(info, FindingCode.FlexOrTerminalUncertain, FindingSeverity.Warn,
                    "Flex duct/pipe conversion behavior is Revit-year-dependent.",
                    "Verify flex conversion on this Revit year before relying on it, or exclude these elements."));
            }

            // Slope is checked only for straight duct and pipe curves; fittings and accessories
            // never get this warning.
            if (info.IsStraight && IsSloped(e))
            {
                findings.Add(ElementFinding(info, FindingCode.SlopedRun, FindingSeverity.Warn,
                    "Sloped run: curve endpoints differ in elevation.",
                    "Sloped systems are not fully supported by design-to-fabrication conversion; verify converted geometry on this run."));
            }
        }

        return infos;
    }

    /// <summary>
    /// Needs both an MEPCurve and a duct or pipe curve category; other MEPCurve categories, and any
    /// exception, give false.
    /// </summary>
    private static bool IsStraightCurve(Element e)
    {
        try
        {
            if (!(e is MEPCurve))
            {
                return false;
            }

            // IntegerValueCompat comes from FentaRel.Helpers; a null category or id yields 0,
            // which matches neither category.
            long catId = e.Category?.Id?.IntegerValueCompat() ?? 0;
            return catId == (long)BuiltInCategory.OST_DuctCurves || catId == (long)BuiltInCategory.OST_PipeCurves;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only bound location curves are measured; point-located or unbound elements are never sloped.
    /// </summary>
    private static bool IsSloped(Element e)
    {
        try
        {
            Curve? c = (e.Location as LocationCurve)?.Curve;
            if (c == null || !c.IsBound)
            {
                return false;
            }

            XYZ p0 = c.GetEndPoint(0);
            XYZ p1 = c.GetEndPoint(1);
            // Both rise and plan run must exceed the tolerance. Example: a 10 ft run dropping 0.1
            // ft is sloped, while a vertical riser has planar 0 and is not.
            double dz = Math.Abs(p1.Z - p0.Z);
            double planar = Math.Sqrt(Math.Pow(p1.X - p0.X, 2) + Math.Pow(p1.Y - p0.Y, 2));
            return dz > SlopeToleranceFt && planar > SlopeToleranceFt;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Order-independent fingerprint of the effective mapping set: each mapping becomes one text
    /// line, the lines are sorted and joined, and SHA-256 of the UTF-8 bytes is returned as
    /// lowercase hex.
    /// </summary>
    public static string ComputeMappingSetHash(IEnumerable<PartMapping> mappings)
    {
        // The hash covers the service/ITM/workset/target identity AND the button's palette/button slot
        // when the item id does not already encode it, so a button reassignment within the same service
        // changes the hash.
        List<string> entries = new List<string>();
        // A null sequence is treated as empty, and null entries are skipped.
        foreach (PartMapping m in mappings ?? Enumerable.Empty<PartMapping>())
        {
            if (m == null)
            {
                continue;
            }

            string buttonSlot = "";
            // The slot is added only when both indexes exist and ItemCustomId does not already
            // equal Palette * 100000 + Button. Example: palette 2, button 15 gives 200015; an
            // ItemCustomId of 200015 adds nothing, anything else appends "|P2.B15".
            if (m.PaletteIndex.HasValue && m.ButtonIndex.HasValue && !(m.ItemCustomId > 0 &&
                                 m.PaletteIndex!.Value * 100000L + m.ButtonIndex!.Value == m.ItemCustomId))
            {
                buttonSlot = $"|P{m.PaletteIndex!.Value}.B{m.ButtonIndex!.Value}";
            }

            entries.Add($"{m.FamilyName ?? ""}|{m.TypeName ?? ""}|{m.ServiceId}|{m.ItemCustomId}|{m.WorksetId}|{m.TargetSpecName ?? ""}|{m.ItemDescription ?? ""}{buttonSlot}");
        }

        // Ordinal sort makes the hash independent of the order mappings were found.
        entries.Sort(StringComparer.Ordinal);
        using (SHA256 sha = SHA256.Create())
        {
            // Lines are joined with "\n" before hashing; each byte becomes two hex digits below,
            // giving 64 characters.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", entries)));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Adds one copy per distinct usable mapping, in the order elements first reference them;
    /// distinctness uses PartMapping's own equality through the HashSet.
    /// </summary>
    private static void BuildEffectiveMappings(List<ElementInfo> infos, PreflightReport report)
    {
        HashSet<PartMapping> seen = new HashSet<PartMapping>();
        foreach (ElementInfo info in infos)
        {
            PartMapping? m = info.Mapping;
            // Skips unmapped elements, serviceless mappings and mappings already added.
            if (m == null || m.ServiceId <= 0 || !seen.Add(m))
            {
                continue;
            }

            // Copies the fields a converter run needs; TargetSpecName and the button indexes are
            // carried so the set hash sees them.
            report.EffectiveMappings.Add(new PartMapping
            {
                FamilyName = m.FamilyName,
                TypeName = m.TypeName,
                ServiceId = m.ServiceId,
                ServiceName = m.ServiceName,
                ItemCustomId = m.ItemCustomId,
                PaletteIndex = m.PaletteIndex,
                ButtonIndex = m.ButtonIndex,
                ItemDescription = m.ItemDescription,
                WorksetId = m.WorksetId,
                WorksetName = m.WorksetName,
                UseFullEngine = false, // system conversion always uses the native converter
                TargetSpecName = m.TargetSpecName
            });

            // The note is scope-level with fixed text, so several flagged mappings end as a single
            // finding after dedupe, although Family, Type and MappingKey name the first one.
            if (m.UseFullEngine)
            {
                ConversionFinding f = ScopeFinding(FindingCode.FullEngineForcedSimple, FindingSeverity.Info,
                    "Mapping flagged full-engine; system conversion uses the native converter.",
                    "The full-engine pipeline converts project-wide and skips connection stitching; the native converter keeps system scope.");
                f.Family = m.FamilyName;
                f.Type = m.TypeName;
                f.ServiceName = m.ServiceName;
                f.MappingKey = m.FamilyName + "|" + m.TypeName;
                report.Findings.Add(f);
            }
        }
    }

    /// <summary>
    /// Warns when an element resolved to an exact type row while its family's all-types row also
    /// has a service and is in use by another element.
    /// </summary>
    private static void AddClaimConflictFindings(List<ElementInfo> infos, Dictionary<string, PartMapping> byKey,
        List<ConversionFinding> findings)
    {
        // Effective here means some element in this run resolved to the mapping with a service
        // set.
        HashSet<PartMapping> effective = new HashSet<PartMapping>(infos
            .Where(i => i.Mapping != null && i.Mapping.ServiceId > 0)
            .Select(i => i.Mapping!));
        foreach (ElementInfo info in infos)
        {
            PartMapping? m = info.Mapping;
            // Elements resolved through an all-types row have an empty TypeName and cannot
            // conflict with themselves, so they are skipped.
            if (m == null || m.ServiceId <= 0 || string.IsNullOrEmpty(m.TypeName))
            {
                continue;
            }

            // Conflict needs an all-types row that is a different object from the exact row and is
            // itself in use.
            if (!byKey.TryGetValue(info.Family + "|", out PartMapping? family) || family == null ||
                ReferenceEquals(family, m) || !effective.Contains(family))
            {
                continue;
            }

            // Rows naming the same service, or an all-types row without a service, raise nothing.
            // Example: exact row on service 12 and an in-use all-types row on service 7 warns on
            // each element of the exact row.
            if (family.ServiceId > 0 && family.ServiceId != m.ServiceId)
            {
                findings.Add(ElementFinding(info, FindingCode.SizeConditionMismatch, FindingSeverity.Warn,
                    $"Two mappings claim family '{info.Family}': the exact row for type '{info.Type}' (service " +
                    $"'{m.ServiceName ?? m.ServiceId.ToString()}', used) and the all-types row (service " +
                    $"'{family.ServiceName ?? family.ServiceId.ToString()}'). Convert follows this preflight's attribution to the exact row.",
                    "If the all-types row was meant to cover this type too, remove the exact row; otherwise no action is needed."));
            }
        }
    }

    #endregion

    #region checks

    /// <summary>
    /// Returns ok/not-ok per mapping and blocks every element that shares a failing mapping; the
    /// button lookup runs once per group, not once per element.
    /// </summary>
    private Dictionary<PartMapping, bool> CheckButtons(List<ElementInfo> infos, List<ConversionFinding> findings)
    {
        Dictionary<PartMapping, bool> okByMapping = new Dictionary<PartMapping, bool>();
        // Only mapped elements with a service and a button are checked; grouping relies on
        // PartMapping equality.
        foreach (IGrouping<PartMapping, ElementInfo> byMapping in infos
                     .Where(i => i.Mapping != null && i.Mapping.ServiceId > 0 && i.Mapping.HasButton)
                     .GroupBy(i => i.Mapping!))
        {
            PartMapping m = byMapping.Key;
            FabricationServiceButton? button = null;
            try
            {
                // A throwing lookup leaves button null, which is reported as ButtonMissing below.
                button = _mapper.GetButton(m);
            }
            catch
            {
            }

            FindingCode? blockCode = null;
            string msg = null;
            string fix = null;

            bool missing = false;
            try
            {
                // A button whose object is no longer valid counts as missing; a throwing validity
                // check also counts as missing.
                missing = button == null || !button.IsValidObject;
            }
            catch
            {
                missing = true;
            }

            if (missing)
            {
                blockCode = FindingCode.ButtonMissing;
                msg = $"Mapped service item (service {m.ServiceId}, {m.ButtonAddressText}) was not found in the loaded configuration.";
                fix = "Verify the Service and ITM on this mapping; the loaded configuration may have changed since the mapping was saved.";
            }
            else
            {
                bool excluded = false;
                try
                {
                    // An excluded or invalid button blocks; if either call throws the button is
                    // treated as excluded.
                    excluded = button!.IsExcluded() || !button.IsValid();
                }
                catch
                {
                    excluded = true;
                }

                bool hanger = false;
                try
                {
                    // A throwing hanger query leaves the button treated as a non-hanger.
                    hanger = button!.IsAHanger;
                }
                catch
                {
                }

                // Exclusion is checked before the hanger flag, and both report the ButtonExcluded
                // code, so the message text is the only difference.
                if (excluded)
                {
                    blockCode = FindingCode.ButtonExcluded;
                    msg = "Mapped service button '" + SafeButtonName(button) + "' is excluded or invalid in the loaded configuration.";
                    fix = "Pick a different ITM for this mapping, or un-exclude the button in the fabrication database and reload the configuration.";
                }
                else if (hanger)
                {
                    blockCode = FindingCode.ButtonExcluded;
                    msg = "Mapped service button '" + SafeButtonName(button) + "' is a hanger/support button; FabricationPart.Create cannot place it and the converter cannot target it.";
                    fix = "Pick a non-hanger ITM for this mapping (hangers are placed by the Hanger tools, not by system conversion).";
                }
            }

            // True only when no block code was chosen; the probe creates parts only for mappings
            // stored as true here.
            okByMapping[m] = blockCode == null;
            if (blockCode != null)
            {
                // One Block finding per element in the group, which marks each of them Blocked.
                foreach (ElementInfo info in byMapping)
                {
                    findings.Add(ElementFinding(info, blockCode.Value, FindingSeverity.Block, msg!, fix!));
                }
            }
        }

        return okByMapping;
    }

    /// <summary>
    /// Returns "?" when the button is null, its name is null, or reading it throws, so messages can
    /// always be built.
    /// </summary>
    private static string SafeButtonName(FabricationServiceButton? button)
    {
        try
        {
            return button?.Name ?? "?";
        }
        catch
        {
            return "?";
        }
    }

    #endregion

    #region probe

    /// <summary>
    /// One unit of probing: all elements sharing a plan key get the verdict of a single created
    /// part.
    /// </summary>
    private sealed class ProbePlan
    {
        /// <summary>
        /// Key is "serviceId:buttonKey|size"; it also orders plans and decides which ones fall past
        /// the cap.
        /// </summary>
        public string Key;
        public PartMapping Mapping;
        public string SizeKey;
        /// <summary>
        /// Element of the first member added; every member is probed at the size measured from it.
        /// </summary>
        public Element SizeSource;
        /// <summary>
        /// All elements sharing the key; StraightMembers is the subset whose IsStraight is true and
        /// receives StraightsOnly verdicts.
        /// </summary>
        public List<ElementInfo> Members = new List<ElementInfo>();
        public List<ElementInfo> StraightMembers = new List<ElementInfo>();

        // Straight-only attribution (null for item plans): the plan probes a SPECIFIC straight button of the
        // mapped service instead of resolving the mapped ITM's type.
        public FabricationServiceButton Button;
        public string ButtonKey;
    }

    /// <summary>
    /// A probe result before it is turned into element findings by EmitProbeVerdict.
    /// </summary>
    private sealed class ProbeVerdict
    {
        public FindingCode Code;
        public FindingSeverity Severity;
        public string Message;
        public string FixHint;
        public bool StraightsOnly; // re-tag the verdict to the straight members only
    }

    /// <summary>
    /// Tracks per element how many straight buttons were planned and which ones failed, so
    /// ResolveStraightVerdicts can choose Block or Warn.
    /// </summary>
    private sealed class StraightVerdict
    {
        // Per-element STRAIGHT-ONLY aggregation for multi-button services: each distinct straight button of
        // the service is probed. Block only when every planned straight button failed.
        public int Planned;
        /// <summary>
        /// Distinct failing button keys; a button failing twice, for example on validation and on
        /// length, is counted once.
        /// </summary>
        public HashSet<string> FailedButtons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every failure in arrival order, including repeats from one button; each becomes its own
        /// finding.
        /// </summary>
        public List<(FindingCode Code, string Message, string FixHint)> Failures = new List<(FindingCode, string, string)>();
    }

    /// <summary>
    /// Builds probe plans, caps them, opens one transaction, resolves and applies TypeMaps, creates
    /// a part per plan, regenerates, reads verdicts, merges straight-button results, and always
    /// rolls back in the finally block.
    /// </summary>
    private void RunProbeTransaction(List<ElementInfo> infos, Dictionary<PartMapping, bool> buttonOkByMapping,
        List<ConversionFinding> findings, Action<int, string, string>? progress = null)
    {
        // Probe only valid button-mapped plans, plus the mapped service's valid straight buttons for
        // straight members of service-only mappings. Plans are keyed by (service, button, size).
        Dictionary<string, ProbePlan> plans = new Dictionary<string, ProbePlan>(StringComparer.OrdinalIgnoreCase);
        // Straight buttons are looked up once per service id and reused for every straight element
        // on that service.
        Dictionary<int, List<(string ButtonKey, FabricationServiceButton Button)>> straightButtonsByService =
            new Dictionary<int, List<(string, FabricationServiceButton)>>();
        foreach (ElementInfo info in infos)
        {
            // Elements already blocked by mapping or button checks are never probed.
            if (info.Blocked || info.Mapping == null)
            {
                continue;
            }

            PartMapping m = info.Mapping;
            if (m.ServiceId <= 0)
            {
                continue;
            }

            if (m.HasButton)
            {
                // Only mappings that CheckButtons stored as ok are probed; elements whose mapping
                // has no entry are left out.
                if (buttonOkByMapping.TryGetValue(m, out bool buttonOk) && buttonOk)
                {
                    AddToPlan(plans, $"{m.ServiceId}:{m.ResolvedButtonKey}|{info.Size ?? ""}", m, info);
                }
            }
            else if (info.IsStraight)
            {
                // Service-only mappings probe straight elements only; non-straight elements on
                // such a mapping get no probe at all.
                if (!straightButtonsByService.TryGetValue(m.ServiceId, out List<(string, FabricationServiceButton)> buttons))
                {
                    straightButtonsByService[m.ServiceId] = buttons = GetStraightButtons(m.ServiceId);
                }

                foreach ((string sKey, FabricationServiceButton sButton) in buttons)
                {
                    // Each valid straight button of the service gets its own plan. Example:
                    // service 12 with straight buttons S0.3 and S1.0 puts a straight element into
                    // two plans keyed "12:S0.3|size" and "12:S1.0|size".
                    AddToPlan(plans, $"{m.ServiceId}:{sKey}|{info.Size ?? ""}", m, info, sButton, sKey);
                }
            }
        }

        // No plans means no transaction, no Level lookup and no straight verdicts.
        if (plans.Count == 0)
        {
            return;
        }

        // Deterministic order, then cap: unprobed pairs degrade to an info finding, never a silent pass.
        List<ProbePlan> orderedPlans = plans.Values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // Plans past ProbeCap are never created; ordering by key decides which ones are cut.
        List<ProbePlan> capped = orderedPlans.Take(ProbeCap).ToList();
        // Only the first member of a skipped plan gets the info note; the other members receive no
        // finding for that plan.
        foreach (ProbePlan p in orderedPlans.Skip(ProbeCap))
        {
            ConversionFinding f = ElementFinding(p.Members[0], FindingCode.ProbeSkipped, FindingSeverity.Info,
                $"Probe cap ({ProbeCap}) reached; (button, size) pair '{p.Key}' was not verified pre-convert.",
                "Conversion may still fail on button size conditions for this pair; re-run preflight on a smaller scope to verify it.");
            findings.Add(f);
        }

        // Probe parts are placed on the first Level returned; a failed lookup leaves the id
        // invalid.
        ElementId probeLevelId = ElementId.InvalidElementId;
        try
        {
            probeLevelId = new FilteredElementCollector(_doc).OfClass(typeof(Level)).FirstElementId();
        }
        catch
        {
        }

        // With no Level the whole probe is skipped, including TypeMap checks and straight
        // verdicts.
        if (probeLevelId == null || probeLevelId == ElementId.InvalidElementId)
        {
            findings.Add(ScopeFinding(FindingCode.ProbeSkipped, FindingSeverity.Info,
                "No Level exists in the document; probe creation was skipped entirely.",
                "Size-condition, material/spec and length-lock checks were not verified pre-convert."));
            return;
        }

        // Count every planned straight button per element, including plans beyond the cap, so an element
        // whose straight buttons were not all probed is never blocked.
        Dictionary<ElementInfo, StraightVerdict> straightVerdicts = new Dictionary<ElementInfo, StraightVerdict>();
        // Counts straight plans from the uncapped list, so an element with an unprobed straight
        // button cannot reach the all-failed count. Example: 3 planned, 2 probed and failed gives
        // 2 < 3 and only warnings.
        foreach (ProbePlan plan in orderedPlans.Where(p => p.Button != null))
        {
            foreach (ElementInfo m in plan.Members)
            {
                VerdictFor(straightVerdicts, m).Planned++;
            }
        }

        // Nothing done inside this transaction is committed; created parts, TypeMap changes and
        // dimension writes are all discarded by the rollback.
        using (Transaction tx = new Transaction(_doc, "FentaRel — Preflight probe (auto-rollback)"))
        {
            try
            {
                // A failing Start throws out of Run; the finally block only rolls back a
                // transaction that actually started.
                tx.Start();
                try
                {
                    // Asks Revit not to show modal failure dialogs and to clear failures after
                    // rollback; if the options cannot be set the probe continues with the
                    // defaults.
                    FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                    fho.SetForcedModalHandling(false);
                    fho.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(fho);
                }
                catch
                {
                }

                // Resolve and apply the TypeMap once per item mapping.
                Dictionary<PartMapping, TypeMapResolution> resolvedByMapping = new Dictionary<PartMapping, TypeMapResolution>();
                // TypeMaps are resolved once per distinct item mapping among the capped
                // non-straight plans, which is exactly the set the plan loop indexes below.
                foreach (PartMapping itemMapping in capped.Where(p => p.Button == null).Select(p => p.Mapping)
                             .Distinct())
                {
                    TypeMapResolution resolution;
                    try
                    {
                        // An exception becomes a resolution whose Error holds the message.
                        resolution = _mapper.ResolveTypeMap(itemMapping);
                    }
                    catch (Exception ex)
                    {
                        resolution = new TypeMapResolution { Error = ex.Message };
                    }

                    // Apply the TypeMap INSIDE the rolled-back transaction so maps Revit rejects are
                    // vetoed before Convert.
                    if (resolution.Success)
                    {
                        string? typeMapError = null;
                        bool typeMapAccepted = false;
                        try
                        {
                            // A throw counts as rejection, with its message kept as the error.
                            typeMapAccepted = _mapper.TryApplyTypeMap(resolution, out typeMapError);
                        }
                        catch (Exception ex)
                        {
                            typeMapError = ex.Message;
                        }

                        // On rejection the resolution is rebuilt with the error but keeps the
                        // button, condition and condition warning for later messages.
                        if (!typeMapAccepted)
                        {
                            resolution = new TypeMapResolution
                            {
                                Error = typeMapError ?? "Revit rejected the family-symbol map for the selected ITM.",
                                Button = resolution.Button,
                                Condition = resolution.Condition,
                                ConditionWarning = resolution.ConditionWarning
                            };
                        }
                    }

                    // Every capped item mapping ends with an entry, whether or not it succeeded.
                    resolvedByMapping[itemMapping] = resolution;

                    // Surface an ambiguous condition selection instead of letting one row pattern-match the whole service.
                    if (!string.IsNullOrEmpty(resolution.ConditionWarning))
                    {
                        // Targets all unblocked elements using this mapping, including members of
                        // plans past the cap, matched by reference; the warning does not block.
                        foreach (ElementInfo info in infos.Where(i =>
                                     ReferenceEquals(i.Mapping, itemMapping) && !i.Blocked))
                        {
                            findings.Add(ElementFinding(info, FindingCode.SizeConditionMismatch, FindingSeverity.Warn,
                                resolution.ConditionWarning,
                                "Map to a class-specific palette, or put the SDR class in the mapping's spec or type name so condition selection is deterministic."));
                        }
                    }

                    // An unresolved or rejected TypeMap blocks every unblocked element of that
                    // mapping, so their plans produce no further findings.
                    if (!resolution.Success)
                    {
                        string? error = resolution.Error ?? "Could not resolve fabrication part type for the selected ITM.";
                        foreach (ElementInfo info in infos.Where(i => ReferenceEquals(i.Mapping, itemMapping) && !i.Blocked))
                        {
                            findings.Add(ElementFinding(info, FindingCode.InlineTypeMapUnsupported, FindingSeverity.Block, error,
                                "Revit's converter accepts family-symbol maps only for supported inline content (valves, strainers, dampers, smoke detectors, end caps and similar). Map this family by service only (no ITM), or pick a supported inline ITM."));
                        }
                    }
                }

                // Parts that were created, paired with their plans, for reading after one
                // regeneration.
                List<(ProbePlan Plan, FabricationPart Part)> created = new List<(ProbePlan, FabricationPart)>();
                int probed = 0;
                int lastPct = -1;
                foreach (ProbePlan plan in capped)
                {
                    // Straight-button plans fail per straight button (aggregated per element below);
                    // everything else fails alone.
                    void Fail(FindingCode code, string message, string hint)
                    {
                        // Straight-button failures go to the per-element aggregate; item-plan
                        // failures block each still-unblocked member directly.
                        if (plan.Button != null)
                        {
                            RecordStraightFailure(straightVerdicts, plan, code, message, hint);
                        }
                        else
                        {
                            foreach (ElementInfo m in plan.Members.Where(i => !i.Blocked))
                            {
                                findings.Add(ElementFinding(m, code, FindingSeverity.Block, message, hint));
                            }
                        }
                    }

                    probed++;
                    // Progress band 52..77, reported only when the percentage changes.
                    int pct = 52 + (int)((long)probed * 25 / capped.Count);
                    if (pct != lastPct)
                    {
                        progress?.Invoke(pct, "Preflight", $"Probing {probed} / {capped.Count} (button, size) pairs");
                        lastPct = pct;
                    }

                    FabricationServiceButton button; // verdict subject: the plan's straight button when set
                    TypeMapResolution res = null;
                    if (plan.Button != null)
                    {
                        button = plan.Button;
                    }
                    else
                    {
                        // Present for every item plan because the resolution loop covered the same
                        // capped item mappings.
                        res = resolvedByMapping[plan.Mapping];
                        if (!res.Success)
                        {
                            continue; // the TypeMap block above already reported it
                        }

                        button = res.Button;
                    }

                    string bName = SafeButtonName(button);

                    // A false result means neither connectors nor size parameters gave a usable
                    // size.
                    bool sizeOk = TryGetProbeSizeFeet(plan.SizeSource, out double pw, out double pd);
                    // Size-matched creation when the element size is known; otherwise the resolved
                    // condition, or the button's first unrestricted condition.
                    FabricationPart part = null;
                    string createError = null;
                    // True when a size-carrying Create threw a native error other than "does not exist":
                    // the button has no condition for this element size.
                    bool defaultPartFallback = false;
                    try
                    {
                        // With a size, Create is size-matched; without one, item plans use the
                        // resolved condition and straight plans use the first unrestricted
                        // condition.
                        part = sizeOk
                            ? FabricationPart.Create(_doc, button, pw, pd, probeLevelId)
                            : FabricationPart.Create(_doc, button, res != null ? res.Condition : FirstUnrestrictedCondition(button), probeLevelId);
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                    {
                        createError = ex.Message;
                        // Only a size-carrying create that fails with a message lacking "does not
                        // exist" is read as a size-condition miss; other failures are reported as
                        // an unplaceable button.
                        defaultPartFallback = sizeOk && ex.Message.IndexOf(
                            "does not exist", StringComparison.OrdinalIgnoreCase) < 0;
                    }
                    catch (Exception ex)
                    {
                        createError = ex.Message;
                    }

                    if (part == null)
                    {
                        // Three outcomes: a size that matches no condition, a button that cannot
                        // be placed, or an unparsable size, which only gives an info note on the
                        // first member and records no straight failure.
                        if (defaultPartFallback)
                        {
                            Fail(FindingCode.SizeConditionMismatch,
                                $"Size {plan.SizeKey} matches no condition on button '{bName}'.{(string.IsNullOrEmpty(createError) ? "" : " (" + createError + ")")}",
                                "Add this size to the button's product list / Item Conditions in the fabrication database (CADmep), reload the configuration, then re-run preflight.");
                        }
                        else if (sizeOk)
                        {
                            Fail(FindingCode.ButtonExcluded,
                                $"Button '{bName}' cannot be placed by FabricationPart.Create: {createError}",
                                "Pick a different ITM for this mapping (hanger/support buttons and buttons containing invalid fittings cannot be converted to). If the message says the part type does not exist, reload the fabrication configuration and re-run preflight.");
                        }
                        else
                        {
                            // No Fail call here, so a straight plan that lands in this branch
                            // stays counted as planned without a failure, and its element cannot
                            // reach a Block.
                            findings.Add(ElementFinding(plan.Members[0], FindingCode.ProbeSkipped, FindingSeverity.Info,
                                $"Probe create failed for button '{bName}' (element size unparsable, condition fallback threw).{(string.IsNullOrEmpty(createError) ? "" : " (" + createError + ")")}",
                                "Size-condition, material/spec and length-lock checks were not verified for this (button, size) pair."));
                        }

                        continue;
                    }

                    // Only item plans have a resolution; straight plans keep the part they
                    // created.
                    if (res != null)
                    {
                        // Multi-condition buttons: probe the resolved condition Convert will use.
                        int condCount = 0;
                        try { condCount = button.ConditionCount; } catch { }
                        if (condCount > 1)
                        {
                            try
                            {
                                // With several conditions, a part made from the resolved condition
                                // replaces the size-matched one for the checks below; if it throws
                                // or returns null the size-matched part is kept.
                                FabricationPart crPart = FabricationPart.Create(_doc, button, res.Condition, probeLevelId);
                                if (crPart != null)
                                {
                                    part = crPart;
                                }
                            }
                            catch
                            {
                                // keep probing the size-matched part only
                            }
                        }

                        created.Add((plan, part));
                    }
                    else
                    {
                        created.Add((plan, part));
                    }
                }

                // Validation status and dimensions are read only after this one regeneration; when
                // it throws, no validation or length verdicts are produced, though straight
                // failures from creation are still merged.
                if (created.Count > 0)
                {
                    bool regenOk = false;
                    try
                    {
                        _doc.Regenerate();
                        regenOk = true;
                    }
                    catch (Exception ex)
                    {
                        findings.Add(ScopeFinding(FindingCode.ProbeSkipped, FindingSeverity.Info,
                            $"Probe regeneration failed ({ex.Message}); material/spec and length-lock checks were not verified pre-convert.",
                            "Re-run preflight; if it repeats, check the mapped ITMs' geometry in the fabrication database."));
                    }

                    if (regenOk)
                    {
                        if (progress != null)
                        {
                            progress.Invoke(82, "Preflight", "Reading probe validation status");
                        }

                        // Each created part can yield both a validation verdict and a length
                        // verdict.
                        foreach ((ProbePlan plan, FabricationPart part) in created)
                        {
                            ProbeVerdict v = ReadProbeValidation(plan, part);
                            if (v != null)
                            {
                                EmitProbeVerdict(plan, v, findings, straightVerdicts);
                            }

                            // Only plans with straight members can produce a length verdict.
                            ProbeVerdict lengthVerdict = ReadProbeLengthLock(plan, part);
                            if (lengthVerdict != null)
                            {
                                EmitProbeVerdict(plan, lengthVerdict, findings, straightVerdicts);
                            }
                        }
                    }
                }

                // Aggregate straight-button failures per element.
                ResolveStraightVerdicts(straightVerdicts, findings);
            }
            finally
            {
                // Probes never persist: the transaction is never committed.
                try
                {
                    // Rolls back only a started, unfinished transaction; an exception during
                    // rollback is swallowed so the original error or the report still comes out.
                    if (tx.HasStarted() && !tx.HasEnded())
                    {
                        tx.RollBack();
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The first element reaching a key fixes the plan's mapping, size text, size source and
    /// button; later elements are only appended, so two mappings sharing service, button and size
    /// are probed with the first mapping's resolution.
    /// </summary>
    private static void AddToPlan(
        Dictionary<string, ProbePlan> plans,
        string key,
        PartMapping mapping,
        ElementInfo info,
        FabricationServiceButton button = null,
        string buttonKey = null)
    {
        // The plan is created lazily on first use of a key.
        if (!plans.TryGetValue(key, out ProbePlan plan))
        {
            plan = new ProbePlan
            {
                Key = key,
                Mapping = mapping,
                SizeKey = info.Size ?? "",
                SizeSource = info.Element,
                Button = button,
                ButtonKey = buttonKey
            };
            plans[key] = plan;
        }

        // Every member goes into Members; IsStraight members are also added to StraightMembers.
        plan.Members.Add(info);
        if (info.IsStraight)
        {
            plan.StraightMembers.Add(info);
        }
    }

    /// <summary>
    /// Walks every palette and button of the service and keeps valid, non-excluded straight buttons
    /// keyed "S{palette}.{button}", so palette 1 button 4 becomes "S1.4".
    /// </summary>
    private List<(string ButtonKey, FabricationServiceButton Button)> GetStraightButtons(int serviceId)
    {
        // Valid straight buttons of the mapped service: each gets its own probe plan, so a service whose
        // straights are not interchangeable is never judged by its first button alone.
        List<(string, FabricationServiceButton)> buttons = new List<(string, FabricationServiceButton)>();
        try
        {
            FabricationService? service = FabricationConfiguration.GetFabricationConfiguration(_doc)?.GetService(serviceId);
            if (service == null)
            {
                return buttons;
            }

            int paletteCount = 0;
            // A throwing palette count means zero palettes and an empty result.
            try { paletteCount = service.PaletteCount; } catch { }
            for (int p = 0; p < paletteCount; p++)
            {
                // Excluded palettes are skipped, and so is a palette whose exclusion check throws.
                try { if (service.IsPaletteExcluded(p)) continue; } catch { continue; }
                int buttonCount = 0;
                try { buttonCount = service.GetButtonCount(p); } catch { continue; }

                for (int b = 0; b < buttonCount; b++)
                {
                    try
                    {
                        // Invalid indexes, missing or invalid objects, excluded or invalid buttons
                        // and non-straight buttons are all passed over.
                        if (!service.IsValidButtonIndex(p, b))
                        {
                            continue;
                        }

                        FabricationServiceButton button = service.GetButton(p, b);
                        if (button == null || !button.IsValidObject)
                        {
                            continue;
                        }

                        if (button.IsExcluded() || !button.IsValid())
                        {
                            continue;
                        }

                        if (!button.IsStraight)
                        {
                            continue;
                        }

                        // Palette/button address key.
                        buttons.Add(($"S{p}.{b}", button));
                    }
                    catch
                    {
                        // Skip a button that cannot be queried.
                    }
                }
            }
        }
        catch
        {
            // Best-effort: no straight buttons means no straight plans.
        }

        // An exception after some buttons were found still returns those found so far.
        return buttons;
    }

    /// <summary>
    /// Returns the index of the first unrestricted condition, or 0 when there is none or the count
    /// cannot be read.
    /// </summary>
    private static int FirstUnrestrictedCondition(FabricationServiceButton button)
    {
        int count = 0;
        try
        {
            count = button.ConditionCount;
        }
        catch
        {
            return 0;
        }

        // A condition whose check throws is passed over, not treated as unrestricted.
        for (int i = 0; i < count; i++)
        {
            try
            {
                if (button.IsUnrestrictedCondition(i))
                {
                    return i;
                }
            }
            catch
            {
            }
        }

        return 0;
    }

    /// <summary>
    /// Get-or-create by ElementInfo reference, since ElementInfo does not override equality.
    /// </summary>
    private static StraightVerdict VerdictFor(Dictionary<ElementInfo, StraightVerdict> verdicts,
        ElementInfo info)
    {
        if (!verdicts.TryGetValue(info, out StraightVerdict v))
        {
            verdicts[info] = v = new StraightVerdict();
        }

        return v;
    }

    /// <summary>
    /// Records the failure on every still-unblocked member; the button key falls back to the plan
    /// key when it is null.
    /// </summary>
    private static void RecordStraightFailure(Dictionary<ElementInfo, StraightVerdict> verdicts,
        ProbePlan plan, FindingCode code, string message, string fixHint)
    {
        foreach (ElementInfo m in plan.Members.Where(i => !i.Blocked))
        {
            StraightVerdict v = VerdictFor(verdicts, m);
            // FailedButtons is a set, so repeated failures of the same button do not raise the
            // count compared with Planned.
            v.FailedButtons.Add(plan.ButtonKey ?? plan.Key);
            v.Failures.Add((code, message, fixHint));
        }
    }

    /// <summary>
    /// Block verdicts of straight-button plans are deferred to the per-element merge; warnings and
    /// all item-plan verdicts are written at once.
    /// </summary>
    private static void EmitProbeVerdict(ProbePlan plan, ProbeVerdict v,
        List<ConversionFinding> findings, Dictionary<ElementInfo, StraightVerdict> straightVerdicts)
    {
        // Blocking verdicts of straight-button plans go into the per-element aggregate.
        if (plan.Button != null && v.Severity == FindingSeverity.Block)
        {
            RecordStraightFailure(straightVerdicts, plan, v.Code, v.Message, v.FixHint);
            return;
        }

        // StraightsOnly verdicts, the length-lock ones, go only to straight members; blocked
        // members receive nothing.
        foreach (ElementInfo m in (v.StraightsOnly ? plan.StraightMembers : plan.Members).Where(i => !i.Blocked))
        {
            findings.Add(ElementFinding(m, v.Code, v.Severity, v.Message, v.FixHint));
        }
    }

    /// <summary>
    /// Turns each element's straight-button failures into findings, in ascending element id order
    /// so output order is stable.
    /// </summary>
    private static void ResolveStraightVerdicts(Dictionary<ElementInfo, StraightVerdict> verdicts,
        List<ConversionFinding> findings)
    {
        // Block per element only when every planned straight button of its service failed; otherwise emit
        // warnings so the convert path stays unblocked.
        foreach (KeyValuePair<ElementInfo, StraightVerdict> kv in verdicts.OrderBy(kv => kv.Key.Id))
        {
            ElementInfo m = kv.Key;
            StraightVerdict v = kv.Value;
            if (m.Blocked || v.Failures.Count == 0)
            {
                continue;
            }

            // Block only when distinct failed buttons reach the planned count. Example: planned 2,
            // one button failing twice gives 1 < 2, so both failures are emitted as Warn.
            bool allFailed = v.FailedButtons.Count >= v.Planned;
            FindingSeverity severity = allFailed ? FindingSeverity.Block : FindingSeverity.Warn;
            // When the vote was not unanimous, say so in the message.
            foreach ((FindingCode code, string nm, string fix) in v.Failures)
            {
                // Warnings get a sentence appended saying other straight buttons passed or were
                // not probed.
                string message = allFailed
                    ? nm
                    : nm + " Not every straight button on this service failed (others passed or were not probed); " +
                      "Revit picks the straight button at convert, so verify which one the converted straights use.";
                findings.Add(ElementFinding(m, code, severity, message, fix));
            }
        }
    }

    /// <summary>
    /// Maps the probe part's ValidationStatus to a verdict: NoMaterial blocks, InvalidDimensions
    /// warns, and any other status or a throwing read gives none.
    /// </summary>
    private static ProbeVerdict ReadProbeValidation(ProbePlan plan, FabricationPart part)
    {
        ValidationStatus status;
        try
        {
            status = part.ValidationStatus;
        }
        catch
        {
            return null;
        }

        string subject = plan.Button != null ? $"Straight button '{SafeButtonName(plan.Button)}'" : "Target ITM";

        // For item plans this blocks every unblocked member, since StraightsOnly is left false.
        if (status == ValidationStatus.NoMaterial)
        {
            return new ProbeVerdict
            {
                Code = FindingCode.NoMaterialOrSpec,
                Severity = FindingSeverity.Block,
                Message = $"{subject} has no Material/Spec (probe part reports NoMaterial); such ITMs will not place at all.",
                FixHint = "Assign a Material and Spec to the ITM in the fabrication database, reload the configuration, then re-run preflight."
            };
        }

        // InvalidDimensions on an unconnected probe part is only a warning.
        if (status == ValidationStatus.InvalidDimensions)
        {
            // A warning only, so straight-button plans emit it directly instead of merging it.
            return new ProbeVerdict
            {
                Code = FindingCode.InvalidDimensionsProbe,
                Severity = FindingSeverity.Warn,
                Message = plan.Button != null
                    ? $"Probe part from straight button '{SafeButtonName(plan.Button)}' reports InvalidDimensions."
                    : "Probe part reports InvalidDimensions.",
                FixHint = "The probe is unconnected, so this can be benign; verify the ITM's dimensions in the fabrication database if converted parts also report it."
            };
        }

        // Every other status produces no finding.
        return null;
    }

    /// <summary>
    /// Checks that the probe straight has a Length dimension that is modifiable, not taken from a product
    /// list, and accepts a write. Returns a verdict for a failing shape and null otherwise.
    /// </summary>
    private static ProbeVerdict ReadProbeLengthLock(ProbePlan plan, FabricationPart part)
    {
        // Item plans with straight members are checked too; plans without straight members skip
        // the length checks.
        if (plan.StraightMembers.Count == 0)
        {
            return null;
        }

        string subject = plan.Button != null
            ? $"straight button '{SafeButtonName(plan.Button)}'"
            : "the target straight ITM";
        string subjectPrefix = plan.Button != null
            ? $"Straight button '{SafeButtonName(plan.Button)}': "
            : "";

        // Helper from FentaRel.Helpers; a null result or a throw is treated as no usable Length
        // dimension.
        FabricationDimensionDefinition length = null;
        try
        {
            length = ConnectorHelper.FindLengthDimension(part);
        }
        catch
        {
        }

        // Checks run in order — no Length, locked, product list, refused write — and the first
        // that applies wins.
        if (length == null)
        {
            return new ProbeVerdict
            {
                Code = FindingCode.LengthNotSpecDriven,
                Severity = FindingSeverity.Block,
                Message = subjectPrefix + "FentaRel could not find a Length dimension it can change on this ITM.",
                FixHint = LengthLockHint,
                StraightsOnly = true
            };
        }
        bool lengthLocked = false;
        try
        {
            // A throwing IsModifiable leaves the dimension treated as unlocked.
            lengthLocked = !length.IsModifiable;
        }
        catch
        {
        }

        if (lengthLocked)
        {
            return new ProbeVerdict
            {
                Code = FindingCode.LengthNotSpecDriven,
                Severity = FindingSeverity.Block,
                Message = subjectPrefix + "The Length dimension is locked in this ITM. Clear that lock in the CADmep item editor.",
                FixHint = LengthLockHint,
                StraightsOnly = true
            };
        }

        // Any of the three product-list signals is enough; each throwing probe is simply ignored.
        bool productListLength = false;
        try
        {
            if (part.ProductListEntry >= 0) productListLength = true;
        }
        catch
        {
        }

        try
        {
            if (part.GetProductListEntryCount() > 0) productListLength = true;
        }
        catch
        {
        }

        // The third query runs only when the first two found nothing.
        if (!productListLength)
        {
            try
            {
                if (part.IsProductList()) productListLength = true;
            }
            catch
            {
            }
        }

        // Product-list length is a warning, not a block, unlike the other length outcomes.
        if (productListLength)
        {
            return new ProbeVerdict
            {
                Code = FindingCode.LengthNotSpecDriven,
                Severity = FindingSeverity.Warn,
                Message = subjectPrefix + "This straight takes its length from a product list, so converted runs will not cut to length. Clear the Length column of the product list in the item editor.",
                FixHint = LengthLockHint,
                StraightsOnly = true
            };
        }

        // Used only to extend the refused-write message; it does not decide the verdict.
        bool isCalculated = false;
        try
        {
            isCalculated = part.IsDimensionCalculated(length);
        }
        catch
        {
        }

        // A successful write returns null; no restore is needed because the whole transaction is
        // discarded.
        try
        {
            // A real write of one inch more; the part is rolled back with the transaction.
            double original = part.GetDimensionValue(length);
            part.SetDimensionValue(length, original + 2.0 / 24.0);
        }
        catch (Exception ex)
        {
            // If Revit calculates the Length, the message drops its trailing period and adds a
            // sentence, so "…refused a write: Out of range." becomes "…Out of range. Revit
            // calculates this Length…".
            string message = $"Length dimension on {subject} refused a write: " + (ex.Message ?? "").Trim();
            if (isCalculated)
            {
                message = message.TrimEnd('.') + ". Revit calculates this Length from other dimensions, so it cannot be set directly.";
            }

            return new ProbeVerdict
            {
                Code = FindingCode.LengthNotSpecDriven,
                Severity = FindingSeverity.Block,
                Message = message,
                FixHint = LengthLockHint,
                StraightsOnly = true
            };
        }

        return null;
    }

    /// <summary>
    /// Reads the element's width and depth in feet from its first connector or its size parameters.
    /// </summary>
    private static bool TryGetProbeSizeFeet(Element e, out double widthFt, out double depthFt)
    {
        // Outputs start at zero so every early return leaves defined values.
        widthFt = 0;
        depthFt = 0;
        if (e == null)
        {
            return false;
        }

        try
        {
            // For family instances only the first connector is read: round gives diameter as twice
            // the radius, rectangular or oval give width and height, and any other shape falls
            // through to the parameters below.
            if (e is FamilyInstance fi)
            {
                ConnectorManager? cm = fi.MEPModel?.ConnectorManager;
                if (cm != null)
                {
                    foreach (Connector c in cm.Connectors)
                    {
                        // A round connector with zero radius returns false at once, without trying
                        // the parameters.
                        ConnectorProfileType shape = c.Shape;
                        if (shape == ConnectorProfileType.Round)
                        {
                            widthFt = depthFt = c.Radius * 2.0;
                            return widthFt > 1E-9;
                        }

                        // Other profiles break out of the loop rather than trying further
                        // connectors.
                        if (shape != ConnectorProfileType.Rectangular && shape != ConnectorProfileType.Oval)
                        {
                            break;
                        }

                        widthFt = c.Width;
                        depthFt = c.Height;
                        return widthFt > 1E-9 && depthFt > 1E-9;
                    }
                }
            }

            // Fall back to the size parameters of curves and fabrication parts.
            Parameter dia = e.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            // Duct diameter is tried first, then pipe diameter when that parameter is absent or
            // empty.
            if (dia == null || !dia.HasValue)
            {
                dia = e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            }
            if (dia != null && dia.HasValue)
            {
                widthFt = depthFt = dia.AsDouble();
                if (widthFt > 1E-9)
                {
                    return true;
                }
            }

            // Width and height are used only as a pair, and both must be positive.
            Parameter wPrm = e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            Parameter hPrm = e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (wPrm != null && hPrm != null && wPrm.HasValue && hPrm.HasValue)
            {
                widthFt = wPrm.AsDouble();
                depthFt = hPrm.AsDouble();
                if (widthFt > 1E-9 && depthFt > 1E-9)
                {
                    return true;
                }
            }

            // Last fallback is the fabrication part's equal diameter.
            Parameter eqPrm = e.get_Parameter(BuiltInParameter.FABRICATION_PART_EQUALDIAMETER);
            if (eqPrm != null && eqPrm.HasValue)
            {
                widthFt = depthFt = eqPrm.AsDouble();
                if (widthFt > 1E-9)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        // Any failure or exception ends with zeros and false, which makes the probe use
        // condition-based creation.
        widthFt = depthFt = 0;
        return false;
    }

    /// <summary>
    /// ElementId 0 makes the finding scope-level for dedupe; unlike ElementFinding it never marks
    /// an element Blocked.
    /// </summary>
    private static ConversionFinding ScopeFinding(FindingCode code, FindingSeverity severity,
        string message, string fixHint) => new ConversionFinding
    {
        Phase = "Preflight",
        ElementId = 0,
        Code = code,
        Severity = severity,
        Message = message,
        FixHint = fixHint
    };

    /// <summary>
    /// Builds a finding stamped with the element's identity; for Block it also sets info.Blocked,
    /// which every later phase uses to skip the element.
    /// </summary>
    private static ConversionFinding ElementFinding(ElementInfo info, FindingCode code, FindingSeverity severity,
        string message, string fixHint)
    {
        // Setting the flag here is what lets a Block in one phase hide the element from later
        // phases and remove it from CleanIds.
        if (severity == FindingSeverity.Block)
        {
            info.Blocked = true;
        }

        return new ConversionFinding
        {
            Phase = "Preflight",
            ElementId = info.Id,
            Category = info.Category,
            Family = info.Family,
            Type = info.Type,
            Size = info.Size,
            ServiceName = info.Mapping?.ServiceName,
            MappingKey = info.MappingKey,
            Code = code,
            Severity = severity,
            Message = message,
            FixHint = fixHint
        };
    }

    /// <summary>
    /// Fills identity for ids that have no ElementInfo; a missing element or a throwing read leaves
    /// the fields as they were.
    /// </summary>
    private void FillIdentity(ConversionFinding f, long elementId)
    {
        try
        {
            Element? e = _doc.GetElement(new ElementId(elementId));
            if (e == null)
            {
                return;
            }

            f.Category = e.Category?.Name ?? "";
            f.Family = FabricationMapperService.GetFamilyNamePublic(e);
            f.Type = FabricationMapperService.GetTypeNamePublic(e);
            f.Size = FabricationMapperService.GetSizeDescription(e);
            f.MappingKey = f.Family + "|" + f.Type;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Per-element state shared across phases; used as a dictionary key by reference.
    /// </summary>
    private sealed class ElementInfo
    {
        /// <summary>
        /// Raw element id, the value findings carry as ElementId.
        /// </summary>
        public long Id;
        public Element? Element;
        public string? Category;
        public string? Family;
        public string? Type;
        public string? Size;
        public string? MappingKey;
        public PartMapping? Mapping;
        /// <summary>
        /// Set only by ElementFinding on a Block; never cleared during a run.
        /// </summary>
        public bool Blocked;
        // True for straight duct and pipe curves.
        public bool IsStraight;
    }

#endregion
}
