using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Models
{
    /// <summary>
    /// Hanger placement settings: rod lengths, placement references, coordination
    /// avoidance, run spacing and the per-size hanger rules.
    /// </summary>
    public class HangerSettings
    {
        public string HangerFamilyName { get; set; } = "";
        public string HangerTypeName { get; set; } = "";

        /// <summary>UTC timestamp stamped by callers before SaveToProject.  Drives the freshness tie-break
        /// when a project carries the same settings in both the document and the sidecar.</summary>
        public string SavedAtUtc { get; set; } = "";

        public double MinRodLengthFeet { get; set; } = 0.5;
        public double MaxRodLengthFeet { get; set; } = 8.0;
        public double DefaultRodLengthFeet { get; set; } = 3.0;
        public bool ExtendRodsToLevelAbove { get; set; } = true;
        public double ClearanceInches { get; set; } = 3.0;

        public bool UseDirectShapeAutoPlace { get; set; } = true;

        /// <summary>When ON and structural framing or structural columns are chosen as placement references,
        /// AutoPlaceHangers also uses the Autodesk Strut Length Adjustment hangers if they're loaded.</summary>
        public bool AutoPlaceRfaEnabled { get; set; } = true;

        /// <summary>
        /// When ON (Hanger mode only), the tools in FabricationPart assemblies that are family instances are moved/rotated in lock-step with the
        /// hanger (Z unlocked; elevation stays on the family). Structural Hanger mode never runs this.
        /// </summary>
        public bool ShapeForgeHangerSyncEnabled { get; set; } = true;

        public bool UseStructuralFraming { get; set; } = true;
        public bool UseStructuralColumns { get; set; } = true;
        public bool UseFloors { get; set; } = true;
        public bool UseRoofs { get; set; } = true;
        public bool IncludeLinkedStructure { get; set; } = true;

        public bool AvoidWalls { get; set; } = true;
        public bool AvoidLinkedFab { get; set; } = true;

        /// <summary>Other ducts / pipes / etc. in the host model.</summary>
        public bool AvoidHostMep { get; set; } = true;

        /// <summary>Marker that the one-time switch of AvoidHostMep to ON has been applied;
        /// a file that carries it is never switched again.</summary>
        public bool AvoidHostMepSwitchedOnOnce { get; set; } = true;
        public bool AvoidBranchConnections { get; set; } = true;
        public bool SkipHangersAtJoints { get; set; } = true;
        public bool GuaranteeMidHanger { get; set; } = true;

        /// <summary>Optional riser clamp (Revit family .rfa) applied at riser-level joints when enabled.</summary>
        public string RiserClampFamilyPath { get; set; } = "";

        /// <summary>Optional loaded family name for riser clamps.</summary>
        public string RiserClampFamilyName { get; set; } = "";

        /// <summary>When true, riser clamp detection also includes elbow/tee bottoms.</summary>
        public bool RiserClampPerLevel { get; set; } = true;

        /// <summary>Minimum absolute Z component of connector direction to treat it as vertical for riser clamp detection.</summary>
        public double RiserVerticalityThreshold { get; set; } = 0.95;

        /// <summary>
        /// When Auto-Place Hangers computes strut width for solid hangers (Strut Length Adjustment RFA or Direct Shape),
        /// treat that value as a minimum and widen it to span typical duct insulation OD plus a small gap.
        /// </summary>
        public bool AutoAdjustStrutWidth { get; set; } = true;

        /// <summary>
        /// Extra clearance added between the rod-attach axis and the nearest insulation OD when the strut is too narrow.
        /// </summary>
        public double StrutRodBufferInches { get; set; } = 0.5;

        /// <summary>Strut width increment (inches) for Strut Length Adjustment family "Nominal Length" (must be multiples of this).</summary>
        public double StrutIncrementInches { get; set; } = 0.25;

        /// <summary>
        /// Minimum radial distance (inches) between the jacket OD and the outer face of the hanger connector;
        /// zero or negative leaves the tight-tangent placement.
        /// </summary>
        public double RodToInsulationClearanceInches { get; set; } = 0.5;

        /// <summary>
        /// Starts as three defaults: two Duct bands split at 30 in (8 ft span) and one Pipe band up
        /// to 100 in (10 ft span). Load replaces this list instead of appending to it.
        /// </summary>
        public List<HangerRule> Rules { get; set; } = DefaultRules();

        /// <summary>When ON (default), hangers are spaced across the whole continuous run
        /// instead of being packed along each straight segment independently.</summary>
        public bool SpaceByWholeRun { get; set; } = true;

        /// <summary>
        /// "rule"  = space by the rule's Max Span.
        /// "even"  = equal spans across the run.
        /// </summary>
        public string HangerSpacingStyle { get; set; } = "rule";

        /// <summary>
        /// Elbow support: "oneArm" (one hanger near the throat), "bothArms" (one hanger on each
        /// leg near that leg's end), "off" (skip elbows entirely).
        /// </summary>
        public string ElbowSupport { get; set; } = "oneArm";

        /// <summary>
        /// Minimum clear distance from a hanger to an elbow / tee / cross, in inches.
        /// </summary>
        public double FittingDistanceInches { get; set; } = 12.0;

        /// <summary>
        /// Align nearby, roughly-perpendicular hangers to the same station when their connection
        /// points are within this distance on the trunk run.
        /// </summary>
        public double AlignToleranceInches { get; set; } = 6.0;

        // ---- hard numeric bounds (ranges so a bad value can't be saved into the JSON) ----
        public const double MinFittingDistanceInches = 6.0;
        public const double MaxFittingDistanceInches = 60.0;
        public const double MaxEndOverhangLimitInches = 240.0;
        public const double MinAlignToleranceInches = 1.0;
        public const double MaxAlignToleranceInches = 60.0;

        /// <summary>
        /// Longest a straight run end can stick out past the last hanger, in inches.
        /// 0 = never overhang.
        /// </summary>
        public double MaxEndOverhangInches { get; set; }
        public bool AlignWithNeighbours { get; set; }

        /// <summary>Toolbar / command checkboxes.</summary>
        public bool AutoPlaceEnabled { get; set; } = false;
        public bool CreateLayoutPoints { get; set; } = false;
        public bool ClashAwareRodPath { get; set; } = false;
        public bool AutoPlaceRiserClampsEnabled { get; set; } = false;
        public bool SkipAlternateJoints { get; set; } = false;

        public static string DefaultPath =>
            App.ResolveConfigPath("HangerSettings.json");

        /// <summary>Where Save() writes — the user's folder (always writable).</summary>
        public static string UserWritePath =>
            App.UserConfigPath("HangerSettings.json");

        /// <summary>Clears the migration marker before a read, so a file that lacks the key
        /// is recognised as not yet migrated.</summary>
        [OnDeserializing]
        private void BeforeJsonRead(StreamingContext context)
        {
            // Runs before any JSON values are applied, so the marker stays false unless the file
            // carries the key as true. A new instance still defaults to true, so fresh settings
            // are never migrated.
            AvoidHostMepSwitchedOnOnce = false;
        }

        /// <summary>
        /// Files saved before the marker existed are switched once to Avoid host MEP ON;
        /// the marker then keeps later loads from switching a deliberate change again.
        /// </summary>
        [OnDeserialized]
        private void AfterJsonRead(StreamingContext context)
        {
            // Only files without the marker, or with it false, fall through. AvoidHostMep is then
            // forced ON and the marker set, so the next save stops this from running again.
            if (AvoidHostMepSwitchedOnOnce) return;

            AvoidHostMep = true;
            AvoidHostMepSwitchedOnOnce = true;
        }

        /// <summary>Reads settings from a JSON file; a missing file gives the defaults.</summary>
        public static HangerSettings Load(string path)
        {
            if (!File.Exists(path)) return new HangerSettings();
            string json = File.ReadAllText(path);
            // Replace, so the saved rule list replaces the default rules instead of being appended to them.
            var sett = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
            // A JSON literal "null" deserializes to null, so the defaults stand in. Malformed JSON
            // throws here; only the project path catches parse errors.
            var result = JsonConvert.DeserializeObject<HangerSettings>(json, sett) ?? new HangerSettings();
            // Dedupe runs before support migration, so rule keys come from the legacy
            // single-support fields as well as the Supports list. SupportsSignature folds both in,
            // so the order does not change the key.
            result.DedupeRules();
            result.EnsureSupportsMigrated();
            return result;
        }

        /// <summary>
        /// Resolve the settings for an open project.  The embedded copy and the sidecar
        /// are the same batch; the sidecar wins only when its SavedAtUtc is strictly later,
        /// or when the document's stamp is missing and the sidecar's parses.
        /// Neither is present → global → defaults, with the scope saying which.
        /// </summary>
        public static (HangerSettings settings, ConfigScope scope) LoadForProject(Document doc)
        {
            // A null document skips both stores, so resolution falls to the global file or the
            // defaults.
            string embedded = doc != null ? HangerSettingsStorage.Read(doc) : null;
            string sidecar = doc != null ? HangerSidecarStore.Read(doc) : null;
            return LoadProjectData(embedded, sidecar);
        }

        /// <summary>
        /// The parse + tie-break half of LoadForProject, working on two raw JSON strings.
        /// </summary>
        internal static (HangerSettings settings, ConfigScope scope) LoadProjectData(
            string embeddedJson, string sidecarJson)
        {
            // With both strings null, the project is skipped entirely. Whitespace-only strings
            // still enter here, but they parse to null and fall through to global.
            if (embeddedJson != null || sidecarJson != null)
            {
                HangerSettings doc = TryParseProject(embeddedJson);
                HangerSettings side = TryParseProject(sidecarJson);

                HangerSettings chosen = null;
                if (doc != null && side != null)
                {
                    // The sidecar wins only when its stamp counts as strictly newer; otherwise the document.
                    chosen = IsStrictlyNewer(side.SavedAtUtc, doc.SavedAtUtc) ? side : doc;
                }
                else
                {
                    // When one copy failed to parse, the other is used whatever its stamp says.
                    chosen = doc ?? side;
                }

                if (chosen != null)
                {
                    chosen.DedupeRules();
                    chosen.EnsureSupportsMigrated();
                    return (chosen, ConfigScope.Project);
                }
            }

            // A global file that exists but holds malformed JSON throws out of Load; only project
            // strings are parsed tolerantly.
            if (File.Exists(DefaultPath))
                return (Load(DefaultPath), ConfigScope.Global);

            return (new HangerSettings(), ConfigScope.Defaults);
        }

        /// <summary>Parses a project batch; null when empty or unreadable.</summary>
        private static HangerSettings TryParseProject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                // Unlike Load, this does not dedupe or migrate. LoadProjectData does that only for
                // the copy it picks.
                return JsonConvert.DeserializeObject<HangerSettings>(json,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when candidate is a parseable stamp strictly later than incumbent, or when
        /// incumbent is missing.  A missing or unparseable candidate, or an unparseable incumbent → false.</summary>
        private static bool IsStrictlyNewer(string candidate, string incumbent)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            // A candidate stamp with a blank incumbent wins without being parsed, so even a
            // malformed candidate beats a missing stamp.
            if (string.IsNullOrWhiteSpace(incumbent)) return true;

            DateTimeOffset candidateAt;
            if (!DateTimeOffset.TryParse(candidate, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out candidateAt))
                return false;

            DateTimeOffset incumbentAt;
            if (!DateTimeOffset.TryParse(incumbent, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out incumbentAt))
                return false;

            // The comparison is on absolute instants, so stamps with different offsets compare
            // correctly.
            return candidateAt > incumbentAt;
        }

        /// <summary>Write settings into the project so they travel with it.</summary>
        public void SaveToProject(Document doc)
        {
            // SavedAtUtc is stamped by the caller, not here.
            if (doc == null) return;

            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            HangerSettingsStorage.Write(doc, json);
        }

        /// <summary>
        /// Moves the legacy FabSupportServiceName/ButtonName pair into Supports when the list has
        /// no usable entry. The legacy fields are left set, and running this twice adds nothing
        /// more.
        /// </summary>
        public void EnsureSupportsMigrated()
        {
            if (Rules == null) return;
            foreach (var r in Rules)
            {
                if (r == null) continue;
                if (r.Supports == null)
                    r.Supports = new List<FabSupport>();
                bool any = false;
                foreach (var s in r.Supports)
                {
                    if (s == null) continue;
                    if (!string.IsNullOrEmpty(s.ServiceName) || !string.IsNullOrEmpty(s.ButtonName)) { any = true; break; }
                }

                if (!any)
                {
                    if (!string.IsNullOrEmpty(r.FabSupportServiceName) || !string.IsNullOrEmpty(r.FabSupportButtonName))
                    {
                        r.Supports.Add(new FabSupport
                        {
                            ServiceName = r.FabSupportServiceName ?? "",
                            ButtonName = r.FabSupportButtonName ?? "",
                        });
                    }

                }

                // Once a rule has a non-empty support, its SystemNameFilter is cleared, because
                // GetRule derives the filter from the matched support. A single blank support
                // keeps the filter.
                if (r.Supports.Count > 1 || (r.Supports.Count == 1 && r.Supports[0] != null
                        && (!string.IsNullOrEmpty(r.Supports[0].ServiceName) || !string.IsNullOrEmpty(r.Supports[0].ButtonName))))
                {
                    if (!string.IsNullOrEmpty(r.SystemNameFilter))
                        r.SystemNameFilter = "";
                }

            }

        }

        /// <summary>Adds a support for each loaded service that offers one of a rule's button names
        /// (solid-catalog rules excluded); returns how many were added.</summary>
        public int SyncSupportsFromLoadedServices(IList<FabSupportInfo> loaded)
        {
            if (loaded == null || loaded.Count == 0 || Rules == null) return 0;
            int added = 0;

            foreach (var r in Rules)
            {
                if (r == null || r.UsesSolidCatalog) continue;
                if (r.Supports == null) r.Supports = new List<FabSupport>();

                var preferred = new List<string>();
                foreach (var s in r.Supports)
                {
                    // Button names are gathered in the rule's own order, so the first preferred
                    // name a service offers is the one added.
                    if (s != null && !string.IsNullOrEmpty(s.ButtonName) && !preferred.Contains(s.ButtonName, StringComparer.OrdinalIgnoreCase))
                        preferred.Add(s.ButtonName);
                }

                if (!string.IsNullOrEmpty(r.FabSupportButtonName)
                    && !preferred.Contains(r.FabSupportButtonName, StringComparer.OrdinalIgnoreCase))
                    preferred.Add(r.FabSupportButtonName);

                if (preferred.Count == 0) continue;

                foreach (var svc in loaded)
                {
                    if (svc == null || string.IsNullOrEmpty(svc.ServiceName)) continue;
                    // Skips the service already named by the legacy field, which SupportsSignature
                    // and the migration treat as an existing support.
                    if (string.Equals(r.FabSupportServiceName, svc.ServiceName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (r.Supports.Any(s => s != null && string.Equals(s.ServiceName, svc.ServiceName, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    string choice = preferred.FirstOrDefault(bn =>
                        svc.ButtonNames != null && svc.ButtonNames.Contains(bn, StringComparer.OrdinalIgnoreCase));
                    if (choice == null) continue;

                    r.Supports.Add(new FabSupport { ServiceName = svc.ServiceName, ButtonName = choice });
                    added++;
                }

            }

            return added;
        }

        public void DedupeRules()
        {
            if (Rules == null || Rules.Count <= 1) return;
            var map = new Dictionary<string, HangerRule>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Rules)
            {
                if (r == null) continue;
                string supSig = SupportsSignature(r);
                // The key covers category, filter, size band to two decimals and the support set.
                // Bands 0–30 and 0–30.001 collide, and the later rule is dropped unless it adds a
                // button name.
                string key = $"{r.Category}|{r.SystemNameFilter ?? ""}|{r.MinSizeInches:F2}|{r.MaxSizeInches:F2}|{supSig}|{(r.UsesSolidCatalog ? r.DirectShapeId : "")}";
                if (r.UsesSolidCatalog)
                {
                    // For solid-catalog rules, the rod diameter and span ("R" round-trip format)
                    // plus the fit and anchor options also separate otherwise equal rules.
                    key += "|" + r.DirectShapeRodDiameterInches.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        + "|" + r.DirectShapeAutoFit
                        + "|" + r.DirectShapeSpringLocation
                        + "|" + r.DirectShapeAnchorType
                        + "|" + r.MaxSpanFeet.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                }

                if (map.TryGetValue(key, out var prev))
                {
                    // The first rule with a key is kept, and is replaced only when it lacks a
                    // legacy button name and the newcomer has one.
                    if (string.IsNullOrEmpty(prev.FabSupportButtonName) && !string.IsNullOrEmpty(r.FabSupportButtonName))
                        map[key] = r;
                }
                else
                    map[key] = r;
            }

            // Dictionary enumeration order is not guaranteed, so rule order may change. GetRule
            // picks by band width, not by position, except when two bands tie.
            Rules = map.Values.ToList();
        }

        internal static string SupportsSignature(HangerRule r)
        {
            if (r == null) return "";
            var pairs = new List<string>();
            if (r.Supports != null)
            {
                foreach (var s in r.Supports)
                {
                    if (s == null) continue;
                    string a = (s.ServiceName ?? "").Trim();
                    string b = (s.ButtonName ?? "").Trim();
                    if (a.Length == 0 && b.Length == 0) continue;
                    pairs.Add(a + "|" + b);
                }
            }
            string a2 = (r.FabSupportServiceName ?? "").Trim();
            string b2 = (r.FabSupportButtonName ?? "").Trim();
            if (a2.Length != 0 || b2.Length != 0)
            {
                string synth = a2 + "|" + b2;
                if (!pairs.Contains(synth, StringComparer.OrdinalIgnoreCase))
                    pairs.Add(synth);
            }

            // Lower-cased and sorted, so the same supports in any order or case give one
            // signature. Example: "B|x;a|Y" becomes "a|y;b|x".
            pairs = pairs.Select(t => t.ToLowerInvariant()).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();
            return string.Join(";", pairs);
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>Default save target: the user's folder so it's always writable.</summary>
        public void Save() => Save(UserWritePath);

        private static List<HangerRule> DefaultRules()
        {
            return new List<HangerRule>
            {
                new HangerRule { Category = "Duct", MinSizeInches = 0,  MaxSizeInches = 30,  MaxSpanFeet = 8, HangerSource = "Palette" },
                new HangerRule { Category = "Duct", MinSizeInches = 30, MaxSizeInches = 200, MaxSpanFeet = 8, HangerSource = "Palette" },
                new HangerRule { Category = "Pipe", MinSizeInches = 0,  MaxSizeInches = 100, MaxSpanFeet = 10, HangerSource = "Palette" },
            };
        }

        public HangerRule GetRule(string category, double sizeInches) =>
            GetRule(category, sizeInches, null);

        public HangerRule GetRule(string category, double sizeInches, string systemName) =>
            GetRule(category, sizeInches, systemName, null, null);

        /// <param name="shape">Fabrication shape filter: "Round", "Rectangular", "Oval", or null to skip.</param>
        /// <param name="nominalSizeForSolid">Size used for the size band of solid-catalog rules; null uses sizeInches.</param>
        public HangerRule GetRule(string category, double sizeInches, string systemName, string shape, double? nominalSizeForSolid = null)
        {
            // In-band rows that match the system, the shape or a shaped duct category.
            HangerRule bestMatch = null;
            double bestMatchSpan = double.MaxValue;

            // In-band rows without a system or shape filter.
            HangerRule bestGeneric = null;
            double bestGenericSpan = double.MaxValue;

            // Out-of-band rows that still match the system or shape; closest size wins.
            HangerRule bestNearSize = null;
            double bestNearSizeGap = double.MaxValue;

            // Any other out-of-band row; closest size wins.
            HangerRule bestFallback = null;
            double bestFallbackGap = double.MaxValue;

            string shapeIntent = shape ?? "";

            foreach (var rule in Rules)
            {
                // MatchedSupport is cleared on every rule on every call, so it reflects only the
                // most recent lookup. Callers read it off the returned rule.
                rule.MatchedSupport = null;

                FabSupport first = null;
                bool matched = false;

                if (rule.Supports != null)
                {
                    foreach (var s in rule.Supports)
                    {
                        if (s == null) continue;
                        // Solid-catalog supports need a service name to count; a support with only
                        // a button name is ignored for them.
                        if (rule.UsesSolidCatalog && string.IsNullOrWhiteSpace(s.ServiceName))
                            continue;
                        if (string.IsNullOrEmpty(s.ServiceName) && string.IsNullOrEmpty(s.ButtonName))
                            continue;

                        if (first == null) first = s;

                        // With no system name, only the first usable support is noted, which locks
                        // the rule without matching it.
                        if (string.IsNullOrEmpty(systemName))
                            continue;

                        string tok = DeriveMatchTokenFromServiceName(s.ServiceName);
                        if (ServiceTokenMatches(systemName, tok))
                        {
                            rule.MatchedSupport = s;
                            matched = true;
                            break;
                        }
                    }
                }

                // A locked rule that matched nothing gets a filter no system name can contain. It
                // then counts as a system-filtered row, so it never wins as generic.
                bool locked = rule.Supports != null && rule.Supports.Count > 0 && first != null;
                string filter;
                if (matched)
                    filter = DeriveMatchTokenFromServiceName(rule.MatchedSupport.ServiceName);
                else if (locked)
                    filter = "\0__NO_MATCH__\0";
                else
                    filter = string.IsNullOrEmpty(rule.SystemNameFilter)
                        ? DeriveSystemFilterFromServiceName(rule.FabSupportServiceName)
                        : rule.SystemNameFilter;
                bool catExact = string.Equals(rule.Category, category, StringComparison.OrdinalIgnoreCase);
                bool generalDuct = !string.IsNullOrEmpty(category)
                    && (string.Equals(category, "Duct", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(category, "Round Duct", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(category, "Rectangular Duct", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(category, "Oval Duct", StringComparison.OrdinalIgnoreCase));
                // A rule of plain "Duct" also serves "Round Duct", "Rectangular Duct" and "Oval
                // Duct" requests. The reverse is not true.
                bool ruleParentDuct = !catExact
                    && string.Equals(rule.Category, "Duct", StringComparison.OrdinalIgnoreCase)
                    && generalDuct;
                // A rule whose category equals the system name is accepted as a category match of
                // its own.
                bool systemAsCat = !catExact && !ruleParentDuct
                    && !string.IsNullOrEmpty(rule.Category) && !string.IsNullOrEmpty(systemName)
                    && string.Equals(rule.Category, systemName, StringComparison.OrdinalIgnoreCase);

                if (!catExact && !ruleParentDuct && !systemAsCat)
                    continue;

                string filterForShape = filter ?? "";
                bool filterIsShape = string.Equals(filterForShape, "Round", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(filterForShape, "Rectangular", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(filterForShape, "Oval", StringComparison.OrdinalIgnoreCase);
                // A shape-valued filter rejects every request whose shape differs, including a
                // null shape.
                if (filterIsShape && !string.Equals(filterForShape, shapeIntent, StringComparison.OrdinalIgnoreCase))
                    continue;

                double sizeForRange = rule.UsesSolidCatalog && nominalSizeForSolid.HasValue
                    ? nominalSizeForSolid.Value
                    : sizeInches;
                if (rule.UsesSolidCatalog && nominalSizeForSolid.HasValue)
                {
                    // A NaN, infinite or non-positive nominal size skips solid rules outright
                    // instead of ranking them by gap.
                    if (double.IsNaN(sizeForRange) || double.IsInfinity(sizeForRange) || sizeForRange <= 0)
                        continue;
                }

                // The 1e-5 tolerance applies only to solid rules sized by nominal, so a 12.000001
                // in nominal size still fits a 0–12 band.
                double sizeRangeEpsilon = (rule.UsesSolidCatalog && nominalSizeForSolid.HasValue) ? 0.00001 : 0;
                bool inSizeBand = sizeForRange >= rule.MinSizeInches - sizeRangeEpsilon
                    && sizeForRange <= rule.MaxSizeInches + sizeRangeEpsilon;
                if (!inSizeBand)
                {
                    // Locked on a selected service but no support matched the system:
                    // skip so GetRule never surfaces an unrelated service's row.
                    if (locked && !matched)
                        continue;

                    // Unlocked rows with a system filter only fall through when that filter matches.
                    bool filterMatches = locked || filterIsShape || string.IsNullOrEmpty(filterForShape)
                        || (!string.IsNullOrEmpty(systemName)
                            && systemName.IndexOf(filterForShape, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!filterMatches)
                        continue;

                    // Distance to the nearer edge. Example: size 34 against band 0–30 gives gap 4;
                    // size 2 against band 6–10 gives gap 4.
                    double gap = sizeForRange > rule.MaxSizeInches
                        ? sizeForRange - rule.MaxSizeInches
                        : (rule.MinSizeInches - sizeForRange);
                    bool isShapedDuctRule = catExact
                        && (string.Equals(rule.Category, "Round Duct", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(rule.Category, "Rectangular Duct", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(rule.Category, "Oval Duct", StringComparison.OrdinalIgnoreCase));
                    bool nearMatch = systemAsCat || filterIsShape
                        || (!string.IsNullOrEmpty(filterForShape)
                            && !string.IsNullOrEmpty(systemName)
                            && systemName.IndexOf(filterForShape, StringComparison.OrdinalIgnoreCase) >= 0)
                        || isShapedDuctRule;
                    if (nearMatch)
                    {
                        if (gap < bestNearSizeGap)
                        {
                            bestNearSize = rule;
                            bestNearSizeGap = gap;
                        }
                    }
                    else if (gap < bestFallbackGap)
                    {
                        bestFallback = rule;
                        bestFallbackGap = gap;
                    }
                    continue;
                }

                // The narrowest band wins within each tier. On ties, the first rule in list order
                // is kept because the comparison is strict.
                double span = rule.MaxSizeInches - rule.MinSizeInches;

                if (systemAsCat)
                {
                    if (span < bestMatchSpan)
                    {
                        bestMatch = rule;
                        bestMatchSpan = span;
                    }
                    continue;
                }

                if (catExact && (string.Equals(rule.Category, "Round Duct", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rule.Category, "Rectangular Duct", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rule.Category, "Oval Duct", StringComparison.OrdinalIgnoreCase)))
                {
                    if (span < bestMatchSpan)
                    {
                        bestMatch = rule;
                        bestMatchSpan = span;
                    }
                    continue;
                }

                if (filterIsShape)
                {
                    if (span < bestMatchSpan)
                    {
                        bestMatch = rule;
                        bestMatchSpan = span;
                    }
                    continue;
                }

                // A rule with a system filter that the system name lacks is dropped. It never
                // falls back to generic while in band.
                if (!string.IsNullOrEmpty(filterForShape))
                {
                    if (!string.IsNullOrEmpty(systemName) && systemName.IndexOf(filterForShape, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (span < bestMatchSpan)
                        {
                            bestMatch = rule;
                            bestMatchSpan = span;
                        }
                    }
                    continue;
                }

                if (span < bestGenericSpan)
                {
                    bestGeneric = rule;
                    bestGenericSpan = span;
                }
            }

            // The tiers are tried in order: specific in-band, generic in-band, near-size,
            // any-size. It returns null only when no rule's category applies.
            return bestMatch ?? bestGeneric ?? bestNearSize ?? bestFallback;
        }

        /// <summary>
        /// Case-insensitive token check: either exact string equality (after trim), or a token of at least
        /// three characters contained in the system name.
        /// </summary>
        public static bool ServiceTokenMatches(string systemName, string token)
        {
            if (string.IsNullOrEmpty(systemName) || string.IsNullOrEmpty(token))
                return false;
            if (string.Equals(systemName.Trim(), token.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            // Tokens under three characters must equal the name exactly, so "HW" does not match
            // "CHW Supply".
            if (token.Trim().Length < 3)
                return false;
            return systemName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Derive a system-filter token from a support ServiceName: the text after the first
        /// <c>:</c>, cut at any <c>(…)</c> qualifier and trimmed. Empty when there is no colon or fewer than three characters remain.</summary>
        public static string DeriveSystemFilterFromServiceName(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName)) return "";
            int colon = serviceName.IndexOf(':');
            if (colon < 0) return "";
            string rest = serviceName.Substring(colon + 1);
            int paren = rest.IndexOf('(');
            string core = (paren >= 0 ? rest.Substring(0, paren) : rest).Trim();
            // Example: "Dept: Chilled Water (CHW)" gives "Chilled Water"; "Plant:AB" gives ""
            // because fewer than three characters remain.
            return core.Length >= 3 ? core : "";
        }

        /// <summary>Name→token derivation: the derived system filter when there is one,
        /// otherwise the whole trimmed name.</summary>
        public static string DeriveMatchTokenFromServiceName(string serviceName)
        {
            string derived = DeriveSystemFilterFromServiceName(serviceName);
            return !string.IsNullOrEmpty(derived) ? derived : (serviceName ?? "").Trim();
        }

        /// <summary>Copies the run-spacing options from a JSON payload onto cfg, ignoring missing or
        /// mistyped keys and clamping numbers to their bounds.</summary>
        public static void ApplyRunSpacing(HangerSettings cfg, JObject p)
        {
            if (cfg == null || p == null) return;

            if (p["spaceByWholeRun"]?.Type == JTokenType.Boolean)
                cfg.SpaceByWholeRun = (bool)p["spaceByWholeRun"];

            string style = p["spacingStyle"]?.Type == JTokenType.String ? (string)p["spacingStyle"] : null;
            // An unknown style or elbow value leaves the current setting unchanged; the comparison
            // is case-sensitive.
            if (style == "rule" || style == "even")
                cfg.HangerSpacingStyle = style;

            string elbow = p["elbowSupport"]?.Type == JTokenType.String ? (string)p["elbowSupport"] : null;
            if (elbow == "oneArm" || elbow == "bothArms" || elbow == "off")
                cfg.ElbowSupport = elbow;

            double? fitting = Number(p["fittingDistanceInches"]);
            if (fitting.HasValue)
                cfg.FittingDistanceInches = Math.Max(MinFittingDistanceInches, Math.Min(MaxFittingDistanceInches, fitting.Value));

            double? overhang = Number(p["maxEndOverhangInches"]);
            if (overhang.HasValue)
                cfg.MaxEndOverhangInches = overhang.Value <= 0
                    ? 0
                    : Math.Max(6.0, Math.Min(MaxEndOverhangLimitInches, overhang.Value));

            if (p["alignHangers"]?.Type == JTokenType.Boolean)
                cfg.AlignWithNeighbours = (bool)p["alignHangers"];

            double? tolerance = Number(p["alignToleranceInches"]);
            if (tolerance.HasValue)
                cfg.AlignToleranceInches = Math.Max(MinAlignToleranceInches, Math.Min(MaxAlignToleranceInches, tolerance.Value));
        }

        /// <summary>A finite JSON number, or null.</summary>
        private static double? Number(JToken token)
        {
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer))
                return null;
            // JSON integers are accepted and widened to double.
            double value = (double)token;
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;
            return value;
        }

        /// <summary>Where a batch of hanger settings lives.</summary>
        public enum ConfigScope
        {
            /// <summary>Resolved from the active project — the document itself or the sidecar
            /// that sits beside it on disk.</summary>
            Project,

            /// <summary>The shared HangerSettings.json in Config.</summary>
            Global,

            /// <summary>Nothing saved anywhere yet — built-in defaults.</summary>
            Defaults,
        }
    }
}
