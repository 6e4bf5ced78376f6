/*
 * Turns a whole-project conduit request into a deterministic plan. The request holds panel network
 * snapshots, schedule size bindings, controls and optional resume receipts. Plan first checks the
 * inputs and builds one Circuit state per active circuit. It then groups unblocked circuits by
 * panel, source, role, mode, compatibility, size and level set, cuts each group into capped banks,
 * and emits level, riser or atomic multi-level tasks. Last, it matches resume receipts against the
 * input fingerprint and each task's coverage. Canon and Hash keep every key and fingerprint stable
 * whatever the input order, and every failure is recorded as a blocker that keeps the result not
 * ok.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Build-free strict planner for simultaneous full-project conduit request snapshots.
    ///
    /// This coordinates work packages, but never imports clearance/support/fit verification,
    /// physical handoff proof, or electrical/load/clash design authority.
    /// </summary>
    public static class ConduitProjectBatchPlanner
    {
        /// <summary>
        /// Property names whose arrays Canon treats as unordered sets: their items are sorted by
        /// compact JSON text, so a reordered list gives the same fingerprint and compares equal in
        /// receipt checks.
        /// </summary>
        static readonly HashSet<string> Sets = new HashSet<string>(new[] { "panels", "circuits", "members", "levelBindings", "sizeBindings", "circuitKeys", "memberKeys", "loadClassificationKeys", "receivingEquipmentKeys", "sources", "circuitLayoutRoles" }, StringComparer.Ordinal);
        /// <summary>
        /// Mutable planning state for one active circuit; Levels is sorted so its joined keys form
        /// a stable part of the grouping key, Ledger is the same object placed in the coverage
        /// array and is updated in place, and Blocked keeps the circuit in coverage but out of
        /// every bank.
        /// </summary>
        sealed class Circuit
        {
            internal string Key;
            internal string Panel;
            internal string Source;
            internal string Role;
            internal string Mode;
            internal string Compatibility;
            internal JObject Size;
            internal string SizeKey;
            internal string PanelLevel;
            internal readonly SortedDictionary<string, List<string>> Levels = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            internal readonly List<string> Occurrences = new List<string>();
            internal JObject Ledger;
            internal bool Blocked;
        }
        /// <summary>
        /// Yields a value only for JSON string tokens; numbers, booleans, null and missing tokens
        /// all give null, so every later string check also rejects wrong types.
        /// </summary>
        static string Text(JToken t) => t != null && t.Type == JTokenType.String ? (string)t : null;
        /// <summary>
        /// Accepts only finite, strictly positive integer or float tokens; zero, negatives and
        /// strings return false, which the size and voltage checks rely on.
        /// </summary>
        static bool Number(JToken t, out double n)
        {
            n = double.NaN;
            if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer)) return false;
            n = (double)t;
            return !double.IsNaN(n) && !double.IsInfinity(n) && n > 0;
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters; null is hashed as the
        /// empty string.
        /// </summary>
        static string Hash(string s)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Recursive canonical copy: object properties are ordered ordinally, and an array is
        /// sorted only when its parent property name is in Sets. Array items are canonicalised with
        /// an empty field name, so an array nested directly in an array keeps its order. Example:
        /// under "panels", [{"x":2},{"x":1}] becomes [{"x":1},{"x":2}], while the same array under
        /// "schedule" stays as given.
        /// </summary>
        static JToken Canon(JToken token, string field = "")
        {
            if (token is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Canon(p.Value, p.Name))));
            if (token is JArray a)
            {
                var items = a.Select(t => Canon(t)).ToList();
                return new JArray(Sets.Contains(field) ? items.OrderBy(t => t.ToString(Formatting.None), StringComparer.Ordinal) : (IEnumerable<JToken>)items);
            }
            return token?.DeepClone() ?? JValue.CreateNull();
        }
        /// <summary>
        /// A present projectPersistentIdentity must be an object and takes over fingerprinting;
        /// otherwise only panels, schedule and controls are hashed, so resume receipts never change
        /// the fingerprint they are checked against.
        /// </summary>
        public static string Fingerprint(JObject request)
        {
            var id = request?["projectPersistentIdentity"];
            if (id != null)
            {
                if (!(id is JObject o)) throw new InvalidOperationException("Server project identity must be an object.");
                return ConduitProjectPersistentIdentity.Fingerprint(request, o);
            }
            var material = new JObject { ["panels"] = request?["panels"]?.DeepClone(), ["schedule"] = request?["schedule"]?.DeepClone(), ["controls"] = request?["controls"]?.DeepClone() };
            return Hash(Canon(material).ToString(Formatting.None));
        }
        /// <summary>
        /// Phases run in a fixed order: input gates, size bindings, per-panel circuit inventory,
        /// banking, receipt checks, then the final flags. Later phases depend on state filled by
        /// earlier ones.
        /// </summary>
        public static JObject Plan(JObject request)
        {
            // These arrays are placed into result below and then filled in place, so even an early
            // return carries the blockers raised so far.
            var tasks = new JArray(); var ledgers = new JArray(); var blockers = new JArray(); var excluded = new JArray();
            var resume = new JObject { ["verifiedTaskKeys"] = new JArray(), ["pendingTaskKeys"] = new JArray(), ["rejectedReceipts"] = new JArray() };
            var fingerprint = Fingerprint(request);
            // Every flag starts false, so any early return is a fail-closed plan that holds only
            // blockers.
            var result = new JObject
            {
                ["ok"] = false, ["completeInventory"] = false, ["executionComplete"] = false, ["complete"] = false, ["canApply"] = false,
                ["inputFingerprint"] = fingerprint, ["tasks"] = tasks, ["coverage"] = ledgers, ["excludedRecords"] = excluded, ["blockers"] = blockers, ["resume"] = resume,
                ["scope"] = "User-prescribed layout work packages only. Native fit, clearance, supports, physical handoffs and electrical design remain separate verification requirements."
            };
            // Any blocker, from any phase, forces ok, completeInventory and executionComplete to
            // false at the end.
            Action<string, string> issue = (key, reason) => blockers.Add(new JObject { ["key"] = key, ["reason"] = reason });
            var panels = request?["panels"] as JArray; var bindings = request?["schedule"]?["sizeBindings"] as JArray; var controls = request?["controls"] as JObject;
            string mode = Text(controls?["installationMode"]);
            // The bank cap is read only from a JSON integer; 2.0 or "2" becomes 0 and is then
            // rejected by the 1..3 gate.
            int maxPerBank = controls?["maximumCircuitsPerBank"]?.Type == JTokenType.Integer ? (int)controls["maximumCircuitsPerBank"] : 0;
            // Top-level gate: 1 to 256 panel objects, a present size-binding array of at most
            // 10000 objects, a bank cap of 1 to 3 and a known installation mode.
            if (panels == null || panels.Count == 0 || panels.Count > 256 || panels.Any(p => !(p is JObject)) || bindings == null || bindings.Count > 10000 || bindings.Any(b => !(b is JObject))
                || maxPerBank < 1 || maxPerBank > 3 || (mode != "overhead" && mode != "underground"))
            {
                issue("input", "Require 1..256 complete panel snapshots, explicit per-circuit size bindings and installation mode with bank cap 1..3.");
                return result;
            }
            // The feeder mode is optional; if the property is present but not one of the two
            // strings, including a non-string token, planning stops.
            string feederMode = Text(controls["feederInstallationMode"]);
            if (controls["feederInstallationMode"] != null &&
                feederMode != "overhead" && feederMode != "underground")
            {
                issue("feederInstallationMode", "Explicit feeder installation mode must be overhead or underground.");
                return result;
            }
            // Any value other than "whole-bank" stops planning; leaving it out selects the
            // level-plus-riser packaging further down.
            string packageMode = Text(controls["nativePackageMode"]);
            if (controls["nativePackageMode"] != null && packageMode != "whole-bank")
            {
                issue("nativePackageMode", "Only explicit whole-bank atomic packaging is supported; omit to preserve legacy packaging.");
                return result;
            }
            // Indexes size bindings by circuit key. The first binding for a key wins, and each
            // later duplicate or blank key adds a blocker.
            var sizeByCircuit = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject b in bindings.OfType<JObject>())
            {
                string key = Text(b["circuitKey"]);
                if (string.IsNullOrWhiteSpace(key) || sizeByCircuit.ContainsKey(key)) issue(key ?? "schedule", "Missing or duplicate circuit size binding.");
                else sizeByCircuit.Add(key, b);
            }
            var panelKeys = new HashSet<string>(StringComparer.Ordinal);
            var circuits = new SortedDictionary<string, Circuit>(StringComparer.Ordinal);
            int memberOccurrences = 0;
            int totalCircuits = 0;
            // Panels are visited in ordinal order of selected panel key, so blocker, ledger and
            // exclusion order do not depend on input order.
            foreach (JObject packet in panels.OfType<JObject>().OrderBy(w => (string)w["network"]?["selectedPanelKey"], StringComparer.Ordinal))
            {
                var network = packet["network"] as JObject;
                string panelKey = Text(network?["selectedPanelKey"]);
                var circuitTokens = network?["circuits"] as JArray;
                var memberTokens = network?["members"] as JArray;
                // A duplicate panel key skips the whole second snapshot; the first one is kept.
                if (string.IsNullOrWhiteSpace(panelKey) || !panelKeys.Add(panelKey)) { issue(panelKey ?? "panel", "Missing or duplicate selected panel identity."); continue; }
                // The snapshot must report ok true and truncated explicitly false (missing counts
                // as incomplete), carry a fingerprint, and list only objects; otherwise none of
                // its circuits are inventoried.
                if (network == null || (bool?)network["ok"] != true || (bool?)network["truncated"] != false || string.IsNullOrWhiteSpace(Text(network["fingerprint"])) || circuitTokens == null || memberTokens == null || circuitTokens.Any(c => !(c is JObject)) || memberTokens.Any(m => !(m is JObject)))
                { issue(panelKey, "Incomplete/unfingerprinted native network; all assigned circuits cannot be certified inventoried."); continue; }
                // Totals add up across panels before the check, so one large panel can end the
                // whole plan. Example: three panels of 4000 circuits reach 12000 at the third and
                // return at once.
                totalCircuits += circuitTokens.Count; memberOccurrences += memberTokens.Count;
                if (totalCircuits > 10000 || memberOccurrences > 30000) { issue(panelKey, "Whole-project circuit/member cap exceeded; inventory incomplete."); return result; }
                // Member lookup for this panel only; a duplicate key keeps the first record and
                // adds a blocker.
                var members = new Dictionary<string, JObject>(StringComparer.Ordinal);
                foreach (JObject m in memberTokens.OfType<JObject>())
                {
                    string key = Text(m["key"]);
                    if (string.IsNullOrWhiteSpace(key) || members.ContainsKey(key)) issue(panelKey, "Missing/duplicate native member identity."); else members.Add(key, m);
                }
                // Maps owner key to "source|levelUid", used for both the panel's own level (keyed
                // by panel key) and each member's level. Example: owner "S1|M4", source "S1", uid
                // "L2" gives "S1|L2". The owner must start with the source followed by "|".
                var actualLevels = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (JObject b in (packet["levelBindings"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string owner = Text(b["ownerKey"]); string uid = Text(b["levelUniqueId"]); string source = Text(b["sourceKey"]);
                    if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(source) || !owner.StartsWith(source + "|", StringComparison.Ordinal) || actualLevels.ContainsKey(owner)) issue(owner ?? panelKey, "Missing/duplicate actual level binding.");
                    else actualLevels.Add(owner, source + "|" + uid);
                }
                // Only circuits and members whose key arrays are all strings are passed to role
                // classification; any circuit left out gets no role and ends as "unresolved".
                var roleCircuits = new JArray(circuitTokens.OfType<JObject>().Where(c => (c["members"] as JArray)?.All(k => k.Type == JTokenType.String) == true));
                var roleMembers = new JArray(memberTokens.OfType<JObject>().Where(m => (m["circuitKeys"] as JArray)?.All(k => k.Type == JTokenType.String) == true));
                var roleByCircuit = ConduitLightingRolePolicy.Classify(roleCircuits, roleMembers)["roles"] as JArray ?? new JArray();
                // Only the first role returned for a circuit key is used; entries without a string
                // circuitKey are dropped.
                var roleByKey = roleByCircuit.OfType<JObject>().Where(r => Text(r["circuitKey"]) != null).GroupBy(r => Text(r["circuitKey"]), StringComparer.Ordinal).ToDictionary(g => g.Key, g => Text(g.First()["role"]), StringComparer.Ordinal);
                foreach (JObject c in circuitTokens.OfType<JObject>().OrderBy(c => Text(c["key"]), StringComparer.Ordinal))
                {
                    string key = Text(c["key"]);
                    string circuitType = Text(c["circuitType"]);
                    var directMembers = c["members"] as JArray;
                    // Spare and Space records, and Circuit records with an explicitly empty
                    // members array, are set aside before any identity check; a missing members
                    // array is not excluded and fails later instead.
                    if (circuitType == "Spare" || circuitType == "Space" || (circuitType == "Circuit" && directMembers != null && directMembers.Count == 0))
                    {
                        excluded.Add(new JObject { ["panelKey"] = panelKey, ["circuitKey"] = key, ["reason"] = "native-spare-space-or-empty-circuit-record", ["circuitType"] = circuitType });
                        continue;
                    }
                    // A circuit key already taken by another panel is skipped with no ledger
                    // entry, while the first occurrence is kept.
                    if (string.IsNullOrWhiteSpace(key) || circuits.ContainsKey(key)) { issue(key ?? panelKey, "Missing or duplicate actual circuit identity across panel snapshots."); continue; }
                    string source = Text(c["sourceKey"]);
                    // Without a sourceKey, the source is the key text before the first "|":
                    // "S1|C7" gives "S1". A key with no "|" or a leading "|" gives null, which
                    // then fails the provenance check.
                    if (string.IsNullOrWhiteSpace(source)) { int i = key.IndexOf('|'); source = i > 0 ? key.Substring(0, i) : null; }
                    var state = new Circuit { Key = key, Panel = panelKey, Source = source, Role = roleByKey.TryGetValue(key, out var r) ? r : "unresolved" };
                    // Only equipment-feed circuits take the feeder mode, and only when one was
                    // given; all others use the main installation mode.
                    state.Mode = state.Role == "equipment-feed" && feederMode != null ? feederMode : mode;
                    circuits.Add(key, state);
                    // The ledger is added before validation, so blocked circuits still appear in
                    // coverage along with their reasons.
                    state.Ledger = new JObject { ["circuitKey"] = key, ["panelKey"] = panelKey, ["sourceKey"] = source, ["role"] = state.Role, ["installationMode"] = state.Mode, ["memberOccurrences"] = new JArray(), ["taskKeys"] = new JArray(), ["status"] = "pending" };
                    ledgers.Add(state.Ledger);
                    // Checks go on after a failure, so one circuit can add several blockers, one
                    // per reason.
                    Action<string> fail = reason => { state.Blocked = true; issue(key, reason); };
                    // Requires type "Circuit" and a non-empty list of distinct string member keys.
                    if (circuitType != "Circuit" || directMembers == null || directMembers.Count == 0 || directMembers.Any(k => k.Type != JTokenType.String) || directMembers.Values<string>().Distinct(StringComparer.Ordinal).Count() != directMembers.Count)
                        fail("Active circuit type/member inventory unreadable or duplicate; no targets dropped.");
                    if (string.IsNullOrWhiteSpace(source) || Text(c["panelKey"]) != panelKey || Text(c["baseEquipmentKey"]) != panelKey || Text(c["membershipStatus"]) != "read")
                        fail("Native source/base-panel/membership provenance incomplete.");
                    if (state.Role != "lighting" && state.Role != "branch-load" && state.Role != "equipment-feed") fail("Native circuit load role unresolved.");
                    // The panel's level is looked up by panel key in the level bindings, not from
                    // the circuit record.
                    if (!actualLevels.TryGetValue(panelKey, out state.PanelLevel)) fail("Actual source panel level UID missing: " + panelKey);
                    // Requires a conduit type UID and positive nominal and outside diameters, with
                    // the outside diameter at least the nominal one.
                    if (!sizeByCircuit.TryGetValue(key, out state.Size) || string.IsNullOrWhiteSpace(Text(state.Size?["conduitTypeUniqueId"])) || !Number(state.Size?["nominalDiameterFt"], out var nominalFt) || !Number(state.Size?["outerDiameterFt"], out var outsideFt) || outsideFt < nominalFt)
                        fail("Explicit loaded nominal diameter/type/actual outside diameter binding missing or invalid.");
                    // The size identity leaves out circuitKey, so circuits with identical bindings
                    // share a SizeKey and can share a bank.
                    if (state.Size != null) { var sizeIdentity = (JObject)state.Size.DeepClone(); sizeIdentity.Remove("circuitKey"); state.SizeKey = Canon(sizeIdentity).ToString(Formatting.None); }
                    if (directMembers != null)
                        foreach (string memberKey in directMembers.Where(k => k.Type == JTokenType.String).Values<string>().OrderBy(k => k, StringComparer.Ordinal))
                        {
                            // Occurrence keys hash "circuit|member"; banking later rebuilds the
                            // same keys from Levels with this formula, so both must stay in step.
                            string occurrence = Hash(key + "|" + memberKey); state.Occurrences.Add(occurrence);
                            var ledgerMember = new JObject { ["key"] = occurrence, ["memberKey"] = memberKey, ["levelKey"] = null };
                            ((JArray)state.Ledger["memberOccurrences"]).Add(ledgerMember);
                            // A missing member leaves its occurrence in the ledger with a null
                            // levelKey and skips level placement.
                            if (memberKey == null || !members.TryGetValue(memberKey, out var m)) { fail("Actual member missing: " + memberKey); continue; }
                            // The member must list this circuit in its own circuitKeys; a failure
                            // blocks the circuit but the member's level is still recorded.
                            var back = m["circuitKeys"] as JArray; if (back == null || !back.Where(k => k.Type == JTokenType.String).Values<string>().Contains(key, StringComparer.Ordinal)) fail("Reciprocal member/circuit membership missing: " + memberKey);
                            if (!actualLevels.TryGetValue(memberKey, out var level)) { fail("Actual member level UID missing: " + memberKey); continue; }
                            ledgerMember["levelKey"] = level;
                            if (!state.Levels.ContainsKey(level)) state.Levels.Add(level, new List<string>());
                            state.Levels[level].Add(memberKey);
                        }
                    // An unreadable voltage or missing system type blocks the circuit.
                    if (string.IsNullOrWhiteSpace(Text(c["systemType"])) || Text(c["voltageStatus"]) != "read" || !Number(c["voltageV"], out var voltage)) fail("Native service system/voltage unavailable; explicit review required.");
                    if (state.Blocked) state.Ledger["status"] = "blocked";
                    // Compatibility also requires poles 1..3, read pole and classification
                    // statuses, and at least one classification. A circuit can pass the voltage
                    // gate above yet fail here and remain unblocked.
                    bool compatible = Text(c["voltageStatus"]) == "read" && Number(c["voltageV"], out voltage) && Text(c["polesStatus"]) == "read" && (int?)c["poles"] >= 1 && (int?)c["poles"] <= 3 && Text(c["classificationStatus"]) == "read" && ((c["loadClassificationKeys"] as JArray)?.Count ?? 0) > 0 && !string.IsNullOrWhiteSpace(Text(c["systemType"]));
                    // A compatible circuit gets a canonical key over voltage, poles, system type
                    // and sorted classifications, so only like circuits share a bank. An
                    // incompatible one gets a key unique to itself and is always banked alone.
                    state.Compatibility = compatible ? Canon(new JObject { ["voltageV"] = c["voltageV"].DeepClone(), ["poles"] = c["poles"].DeepClone(), ["systemType"] = c["systemType"].DeepClone(), ["classifications"] = new JArray(((JArray)c["loadClassificationKeys"]).Values<string>().OrderBy(k => k, StringComparer.Ordinal)) }).ToString(Formatting.None)
                                      : "dedicated-unresolved-compatibility:" + key;
                    state.Ledger["compatibilityStatus"] = compatible ? "read" : "dedicated-native-compatibility-unavailable";
                    state.Ledger["status"] = state.Blocked ? "blocked" : "planned-native-verification-required";
                }
            }
            // Bindings for circuits not in the inventory also block, including ones that matched
            // excluded spare records or skipped duplicates.
            foreach (string bound in sizeByCircuit.Keys.Where(k => !circuits.ContainsKey(k))) issue(bound, "Schedule binding refers to a circuit outside the active project inventory.");
            // Do not dilute source classes or cross anchor/system/size boundaries. Complete each class, then split to cap.
            foreach (var group in circuits.Values.Where(c => !c.Blocked)
                .GroupBy(c => c.Panel + "|" + c.Source + "|" + c.Role + "|" + c.Mode + "|" + c.Compatibility + "|" + c.SizeKey + "|" + c.PanelLevel + "|" + string.Join(";", c.Levels.Keys), StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Circuits in a group share every grouping field, so bank[0] stands for the whole
                // bank. Equipment feeds are banked one per task; other roles use the cap. Example:
                // 7 lighting circuits with cap 3 form banks of 3, 3 and 1.
                var ordered = group.OrderBy(c => c.Key, StringComparer.Ordinal).ToList();
                int taskCap = ordered[0].Role == "equipment-feed" ? 1 : maxPerBank;
                for (int offset = 0; offset < ordered.Count; offset += taskCap)
                {
                    // The bank key hashes the member circuit keys and the group key, so it changes
                    // whenever either changes.
                    var bank = ordered.Skip(offset).Take(taskCap).ToList(); string bankKey = "bank-" + Hash(string.Join("|", bank.Select(c => c.Key)) + "|" + group.Key);
                    var taskKeys = new List<string>();
                    // The member levels plus the panel level, distinct and sorted; whole-bank
                    // packaging applies only when this spans more than one level.
                    var levels = bank[0].Levels.Keys.Concat(new[] { bank[0].PanelLevel }).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
                    if (packageMode == "whole-bank" && levels.Count > 1)
                    {
                        string key = "task-" + Hash(bankKey + "|atomic-whole-bank|" + string.Join("|", levels));
                        var handoffGraph = new JArray();
                        foreach (string level in levels)
                        {
                            var scoped = bank.Where(c => c.Levels.ContainsKey(level)).ToList();
                            // The panel-level entry lists every circuit in the bank, while other
                            // levels list only circuits with members there; occurrence keys come
                            // only from circuits that have members on that level.
                            handoffGraph.Add(new JObject { ["levelKey"] = level, ["panelLevel"] = level == bank[0].PanelLevel, ["circuitKeys"] = new JArray((level == bank[0].PanelLevel ? bank : scoped).Select(c => c.Key)), ["memberOccurrenceKeys"] = new JArray(scoped.SelectMany(c => c.Levels[level].Select(m => Hash(c.Key + "|" + m))).OrderBy(k => k, StringComparer.Ordinal)) });
                        }
                        // Size is never null here, because a missing binding blocks the circuit
                        // and blocked circuits are never banked.
                        tasks.Add(new JObject { ["key"] = key, ["kind"] = "multi-level-bank", ["bankKey"] = bankKey, ["panelKey"] = bank[0].Panel, ["sourceKey"] = bank[0].Source, ["role"] = bank[0].Role, ["installationMode"] = bank[0].Mode, ["compatibilityKey"] = bank[0].Compatibility, ["sizeBinding"] = bank[0].Size.DeepClone(), ["circuitKeys"] = new JArray(bank.Select(c => c.Key)), ["memberOccurrenceKeys"] = new JArray(bank.SelectMany(c => c.Occurrences).OrderBy(k => k, StringComparer.Ordinal)), ["levelKeys"] = new JArray(levels), ["panelLevelKey"] = bank[0].PanelLevel, ["handoffRequirements"] = handoffGraph, ["requiredHandoffTaskKeys"] = new JArray(), ["status"] = "requires-atomic-native-bank-route-and-full-graph-verification" });
                        // Each circuit's ledger points to this single atomic task; continue skips
                        // the per-level path.
                        foreach (var member in bank) member.Ledger["taskKeys"] = new JArray(key);
                        continue;
                    }
                    // One level-bank task per member level. A panel level with no members of its
                    // own gets no level task and appears only in the riser.
                    foreach (var level in bank[0].Levels.Keys)
                    {
                        var occurrences = bank.SelectMany(c => c.Levels[level].Select(m => Hash(c.Key + "|" + m))).OrderBy(k => k, StringComparer.Ordinal).ToList();
                        var task = new JObject { ["kind"] = "level-bank", ["bankKey"] = bankKey, ["panelKey"] = bank[0].Panel, ["sourceKey"] = bank[0].Source, ["levelKey"] = level, ["installationMode"] = bank[0].Mode, ["role"] = bank[0].Role, ["compatibilityKey"] = bank[0].Compatibility, ["circuitKeys"] = new JArray(bank.Select(c => c.Key)), ["memberOccurrenceKeys"] = new JArray(occurrences), ["sizeBinding"] = bank[0].Size.DeepClone(), ["requiredHandoffTaskKeys"] = new JArray(), ["status"] = "native-layout-not-built" };
                        string key = "task-" + Hash(bankKey + "|level|" + level);
                        task["key"] = key; tasks.Add(task); taskKeys.Add(key);
                    }
                    // Same level set as above. A riser is added when the panel level and member
                    // levels differ. Example: panel level A with members on A and B gives two
                    // level tasks plus one riser, which each level task then lists as a required
                    // handoff.
                    var levelOrder = bank[0].Levels.Keys.Concat(new[] { bank[0].PanelLevel }).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
                    if (levelOrder.Count > 1)
                    {
                        string key = "task-" + Hash(bankKey + "|riser|" + string.Join("|", levelOrder));
                        var riser = new JObject { ["key"] = key, ["kind"] = "riser-handoff", ["bankKey"] = bankKey, ["panelKey"] = bank[0].Panel, ["sourceKey"] = bank[0].Source, ["installationMode"] = bank[0].Mode, ["role"] = bank[0].Role, ["circuitKeys"] = new JArray(bank.Select(c => c.Key)), ["memberOccurrenceKeys"] = new JArray(), ["fromLevelKey"] = bank[0].PanelLevel, ["requiredLevelKeys"] = new JArray(levelOrder), ["dependentLevelTaskKeys"] = new JArray(taskKeys), ["status"] = "requires-explicit-native-riser-route-and-physical-handoff" };
                        tasks.Add(riser);
                        // Task keys are hashed with this bank's key, so this search only ever
                        // matches the level tasks created for this bank.
                        foreach (var dependent in tasks.OfType<JObject>().Where(t => taskKeys.Contains((string)t["key"]))) ((JArray)dependent["requiredHandoffTaskKeys"]).Add(key);
                        taskKeys.Add(key);
                    }
                    // Every circuit in the bank needs all of the bank's level tasks and its riser
                    // verified.
                    foreach (var member in bank) member.Ledger["taskKeys"] = new JArray(taskKeys);
                }
            }
            var tasksByKey = tasks.OfType<JObject>().ToDictionary(t => (string)t["key"], StringComparer.Ordinal);
            var verified = new HashSet<string>(StringComparer.Ordinal);
            // Each receipt is checked in order, and the first failed check gives the reason: wrong
            // fingerprint, unknown task, repeat, missing verification, then coverage.
            foreach (JToken token in request?["resumeReceipts"] as JArray ?? new JArray())
            {
                string taskKey = token is JObject ? Text(token["taskKey"]) : null;
                string reason = null;
                // A fingerprint mismatch means the receipt was issued for different panels,
                // schedule or controls, or that it is not an object.
                if (!(token is JObject) || Text(token["inputFingerprint"]) != fingerprint) reason = "stale-or-malformed-receipt";
                else if (taskKey == null || !tasksByKey.TryGetValue(taskKey, out var task)) reason = "foreign-task";
                else if (verified.Contains(taskKey)) reason = "duplicate-task-receipt";
                else if (Text(token["status"]) != "native-verified" || string.IsNullOrWhiteSpace(Text(token["verificationReceiptId"]))) reason = "native-verification-receipt-required";
                else if (!JToken.DeepEquals(Canon(token["circuitKeys"], "circuitKeys"), Canon(task["circuitKeys"], "circuitKeys")) || !JToken.DeepEquals(Canon(token["memberOccurrenceKeys"], "memberKeys"), Canon(task["memberOccurrenceKeys"], "memberKeys"))) reason = "receipt-coverage-mismatch";
                // The coverage comparison ignores order but needs exactly the same circuit and
                // occurrence keys. A rejected receipt is also a blocker, so one bad receipt stops
                // completion even if other receipts verify every task.
                if (reason != null) { ((JArray)resume["rejectedReceipts"]).Add(new JObject { ["taskKey"] = taskKey, ["reason"] = reason }); issue(taskKey ?? "resume", reason); }
                else verified.Add(taskKey);
            }
            resume["verifiedTaskKeys"] = new JArray(verified.OrderBy(k => k, StringComparer.Ordinal));
            // Pending means every planned task without an accepted receipt.
            resume["pendingTaskKeys"] = new JArray(tasksByKey.Keys.Where(k => !verified.Contains(k)).OrderBy(k => k, StringComparer.Ordinal));
            // An unblocked circuit counts as verified only if its task list is non-empty and fully
            // verified; blocked circuits keep the "blocked" status.
            foreach (Circuit c in circuits.Values.Where(c => !c.Blocked)) { var keys = ((JArray)c.Ledger["taskKeys"]).Values<string>().ToList(); c.Ledger["status"] = keys.Count > 0 && keys.All(verified.Contains) ? "all-required-native-tasks-verified" : "pending-required-native-tasks"; }
            result["activeCircuitCount"] = circuits.Count;
            // Counts occurrences of blocked circuits too, including members found missing.
            result["memberOccurrenceCount"] = circuits.Values.Sum(c => c.Occurrences.Count);
            result["panelCount"] = panelKeys.Count;
            result["ok"] = blockers.Count == 0;
            // A nonblocked work packet is only a planned ledger until a native worker verifies the actual
            // layout, fit, anchor, support, physical handoff and review gates. This fail-closed project
            // boundary must not advertise whole-project construction completion from string packets alone.
            result["completeInventory"] = blockers.Count == 0;
            // Execution is complete only with no blockers, at least one circuit and task, and
            // every task verified; complete mirrors this value.
            result["executionComplete"] = blockers.Count == 0 && circuits.Count > 0 && tasksByKey.Count > 0 && verified.Count == tasksByKey.Count;
            result["complete"] = result["executionComplete"].DeepClone();
            return result;
        }
    }
}
