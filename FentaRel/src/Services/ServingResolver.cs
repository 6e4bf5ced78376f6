using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using FentaRel.Services.Electrical;

namespace FentaRel.Services
{
    /// <summary>
    /// Given a Schedule "Serving" text, attempts to locate the Revit element(s) that
    /// it refers to.
    ///
    /// The serving text is first parsed into an intent (spare, sub-panel, equipment mark,
    /// room receptacles, room lighting, ...) and then matched against panels, equipment
    /// names / marks, or fixtures located in the referenced rooms.
    ///
    /// Returns element IDs of matches. If nothing matches, returns an empty result
    /// with strategy "unresolved".
    /// </summary>
    public partial class ServingResolver
    {
        private readonly Document _doc;
        private Dictionary<BuiltInCategory, List<Element>> _byCategory;

        // Per-category + per-room index.
        // Key: BuiltInCategory. Value: room id → elements.
        private Dictionary<BuiltInCategory, Dictionary<long, List<Element>>> _byCategoryByRoom;

        // Room-number index for matching room numbers in serving strings. Room numbers
        // are NOT unique in a multi-story model — "101" can appear on several levels.
        //
        // This index stores ALL rooms with a given number, from the active document and
        // from every loaded linked Revit model.
        private Dictionary<string, List<Room>> _roomsByNumber;

        // Panel-by-name index, built from the panel name parameter of electrical equipment.
        private Dictionary<string, FamilyInstance> _panelsByName;

        public ServingResolver(Document doc)
        {
            _doc = doc;
        }

        public class ResolveResult
        {
            public string OriginalText { get; set; }
            public List<long> ElementIds { get; set; } = new List<long>();
            public string Strategy { get; set; }        // "equipment", "room-scope", "subpanel", "skip", "unresolved"
            public string Note { get; set; }
            public string IntentType { get; set; }       // "RoomReceptacles", "RoomLighting", "SatOutlet", etc.
        }

        private static readonly ServingTextParser _parser = new ServingTextParser();

        public ResolveResult Resolve(string serving)
        {
            // A null input is stored as "" so OriginalText is never null, even on the skip path.
            var result = new ResolveResult { OriginalText = serving ?? "" };

            // Blank or whitespace-only rows are skipped before parsing, so the parser never sees
            // them.
            if (string.IsNullOrWhiteSpace(serving))
            {
                result.Strategy = "skip";
                result.Note = "(empty)";
                return result;
            }

            // ==================== INTENT PARSING ====================
            var intent = _parser.Parse(serving);
            result.IntentType = intent.Type.ToString();

            // Each case either returns on a match or breaks to the shared "unresolved" result at
            // the end.
            switch (intent.Type)
            {
                case IntentType.Spare:
                    result.Strategy = "skip";
                    result.Note = "SPARE";
                    return result;

                case IntentType.Space:
                    result.Strategy = "skip";
                    result.Note = "SPACE";
                    return result;

                case IntentType.FooterRollup:
                    result.Strategy = "skip";
                    result.Note = "footer-rollup";
                    return result;

                case IntentType.SubPanel:
                {
                    // Sub-panel serving ("Elec. Panel MDP", "EXISTING PANEL 42-S", etc.) —
                    // resolve to the panel FamilyInstance directly, case-insensitively.
                    var panel = FindPanelByName(intent.PanelName)
                             ?? (intent.ViaTransformer != null ? FindPanelByName(intent.ViaTransformer) : null);
                    if (panel != null)
                    {
                        result.Strategy = "subpanel";
                        result.ElementIds.Add(panel.Id.Value);
                        result.Note = "matched sub-panel '" + panel.Name + "'";
                        return result;
                    }
                    // Falls through to "unresolved" when neither the panel nor its transformer is
                    // in the index.
                    break;
                }

                case IntentType.EquipmentMark:
                case IntentType.SatOutlet:
                case IntentType.DataOutlet:
                {
                    var matches = FindEquipmentByName(intent.Mark);
                    if (matches.Count > 0)
                    {
                        result.Strategy = "equipment";
                        // Element ids are only replaced when there are matches, so an unmatched
                        // case leaves the list empty for the "unresolved" result.
                        result.ElementIds = matches.Select(e => e.Id.Value).ToList();
                        result.Note = $"matched {matches.Count} equipment element(s) for '{intent.Mark}'";
                        return result;
                    }

                    // For SatOutlet / DataOutlet that have no equipment by mark name (e.g.
                    // "Elec. 1275 - SAT" where SAT is just the outlet type, not a named device),
                    // also try room scoping against data devices.
                    if (intent.Type == IntentType.SatOutlet || intent.Type == IntentType.DataOutlet)
                    {
                        if (intent.RoomNumbers.Count > 0)
                        {
                            var dataHits = FindFixturesInRooms(
                                intent.RoomNumbers,
                                BuiltInCategory.OST_DataDevices);
                            if (dataHits.Count > 0)
                            {
                                result.Strategy = "room-scope";
                                result.ElementIds = dataHits.Select(e => e.Id.Value).ToList();
                                result.Note = $"matched {dataHits.Count} data device(s) in room(s) {
                                    string.Join(",", intent.RoomNumbers)}";
                                return result;
                            }
                        }
                    }
                    break;
                }

                case IntentType.EquipmentRoomGrouped:
                {
                    // Descriptor narrows the candidate set to elements whose name contains it
                    // (e.g. "FIBER").
                    if (intent.RoomNumbers.Count > 0)
                    {
                        // No category hint is given, so the room lookup is not limited to one
                        // fixture category.
                        var hits = FindFixturesInRooms(intent.RoomNumbers);
                        // With a descriptor, only room elements whose name contains it
                        // (case-insensitive) are kept. Without one, every element found in the
                        // rooms counts.
                        if (!string.IsNullOrEmpty(intent.Descriptor))
                        {
                            var descU = intent.Descriptor.ToUpperInvariant();
                            hits = hits.Where(e => (e.Name ?? "").ToUpperInvariant().Contains(descU)).ToList();
                        }
                        if (hits.Count > 0)
                        {
                            result.Strategy = "room-scope";
                            result.ElementIds = hits.Select(e => e.Id.Value).ToList();
                            result.Note = $"matched {hits.Count} {intent.Descriptor} in room(s) {
                                string.Join(",", intent.RoomNumbers)}";
                            return result;
                        }
                    }
                    break;
                }

                case IntentType.RoomReceptacles:
                {
                    // Every receptacle in each referenced room is collected.
                    var hits = FindFixturesInRooms(intent.RoomNumbers,
                        BuiltInCategory.OST_ElectricalFixtures);
                    if (hits.Count > 0)
                    {
                        result.Strategy = "room-scope";
                        result.ElementIds = hits.Select(e => e.Id.Value).ToList();
                        result.Note = $"matched {hits.Count} receptacle(s) in room(s) {
                            string.Join(",", intent.RoomNumbers)}" +
                            (intent.SubArea != null ? " [" + intent.SubArea + "]" : "");
                        return result;
                    }
                    break;
                }

                case IntentType.RoomLighting:
                {
                    // EXTERIOR lighting → elements named / marked as exterior.
                    if (intent.SubArea == "EXTERIOR")
                    {
                        var extHits = FindEquipmentByName("EXT");
                        if (extHits.Count > 0)
                        {
                            result.Strategy = "equipment";
                            result.ElementIds = extHits.Select(e => e.Id.Value).ToList();
                            result.Note = $"matched {extHits.Count} exterior lighting element(s)";
                            return result;
                        }
                    }

                    var hits = FindFixturesInRooms(intent.RoomNumbers,
                        BuiltInCategory.OST_LightingFixtures);
                    if (hits.Count > 0)
                    {
                        result.Strategy = "room-scope";
                        result.ElementIds = hits.Select(e => e.Id.Value).ToList();
                        result.Note = $"matched {hits.Count} lighting fixture(s) in {
                            string.Join(",", intent.RoomNumbers)}";
                        return result;
                    }
                    break;
                }

                case IntentType.RoomDeviceTyped:
                {
                    // If the equipment mark exists, gate to elements that live IN one of the
                    // referenced rooms. Prevents "fan 101" (AHU in room 101) from matching every
                    // Exhaust Fan Generic instance in the project.
                    var matchesAll = FindEquipmentByName(intent.EquipmentInRoom);
                    if (intent.RoomNumbers.Count > 0)
                    {
                        // Use the room-number index, restricted to rooms of the active document.
                        EnsureRoomCache();
                        // Room keys are upper-cased to match how the index stores them. The index
                        // comparer is also case-insensitive.
                        var roomsForKey = intent.RoomNumbers
                            .SelectMany(n => _roomsByNumber.TryGetValue(n.ToUpperInvariant(), out var l)
                                ? (IEnumerable<Room>)l : Enumerable.Empty<Room>())
                            .Where(rm => rm.Document == _doc)
                            .ToList();
                        if (roomsForKey.Count > 0)
                        {
                            // Only elements with a point location inside one of the referenced
                            // rooms survive. Line-based or locationless elements are dropped even
                            // if their name matched. If the room numbers are found nowhere in the
                            // active document, this filter is skipped and every name match is
                            // kept.
                            matchesAll = matchesAll
                                .Where(d =>
                                {
                                    var lp = d.Location as LocationPoint;
                                    if (lp?.Point == null) return false;
                                    foreach (var rm in roomsForKey)
                                    {
                                        // A room whose geometry makes IsPointInRoom throw is
                                        // treated as not containing the point. The other rooms are
                                        // still tried.
                                        try { if (rm.IsPointInRoom(lp.Point)) return true; }
                                        catch { /* degenerate room geometry */ }
                                    }
                                    return false;
                                })
                                .ToList();
                        }
                    }
                    if (matchesAll.Count > 0)
                    {
                        result.Strategy = "equipment";
                        result.ElementIds = matchesAll.Select(e => e.Id.Value).ToList();
                        result.Note = $"matched {matchesAll.Count} {intent.EquipmentInRoom} in {
                            string.Join(",", intent.RoomNumbers)}";
                        return result;
                    }
                    break;
                }

                case IntentType.GenericSystem:
                {
                    // "HIT", "CP", "MAIN BUS WAY", etc — match by mark/name only.
                    var matches = FindEquipmentByName(intent.Mark);
                    if (matches.Count > 0)
                    {
                        result.Strategy = "equipment";
                        result.ElementIds = matches.Select(e => e.Id.Value).ToList();
                        result.Note = $"matched {matches.Count} {intent.Mark} element(s)";
                        return result;
                    }
                    break;
                }
            }

            // ==================== NO MATCH ====================
            result.Strategy = "unresolved";
            // The note records the parsed intent, so unresolved rows can be told apart by which
            // strategy failed.
            result.Note = $"no match (intent={intent.Type})";
            return result;
        }

        // ---------- helpers ----------

        // Equipment name chunk before any "via <transformer>" or "(via" hint.
        private static string SplitFirst(string text, params string[] separators)
        {
            foreach (var s in separators)
            {
                int idx = text.IndexOf(s, StringComparison.OrdinalIgnoreCase);
                // A separator found at position 0 is ignored (idx > 0), so text that starts with a
                // separator is returned whole, trimmed. Separators are tried in the order given,
                // and the first one found wins, even if a later one appears earlier in the text.
                if (idx > 0) return text.Substring(0, idx).Trim();
            }
            return text.Trim();
        }

        /// <summary>
        /// Resolve a set of room-number tokens to a deduplicated list of Revit
        /// elements found in those rooms, optionally restricted by a category hint.
        /// </summary>
        private List<Element> FindFixturesInRooms(
            IEnumerable<string> roomNumbers,
            BuiltInCategory? hint = null)
        {
            // Ids are deduplicated across room numbers. The first occurrence keeps its place, so
            // the output order follows the input room order.
            var seen = new HashSet<long>();
            var result = new List<Element>();
            // A null room list is treated as empty and gives an empty result.
            foreach (var rn in roomNumbers ?? Enumerable.Empty<string>())
            {
                foreach (var f in FindFixturesInRoom(rn, hint))
                {
                    if (seen.Add(f.Id.Value)) result.Add(f);
                }
            }
            return result;
        }
        /// <summary>
        /// Normalized exact-or-prefix match. Handles things like:
        ///   "HVAC-01" matches element Name "HVAC-01"         (exact)
        ///   "GEN-EQ-01" matches element Mark "GEN-EQ-01"     (exact mark)
        ///   "Exhaust Fan" (prefix) matches "Exhaust Fan Generic"  (family prefix)
        /// Refuses matches on blocklisted header words (e.g. ABOVE).
        /// </summary>
        private List<Element> FindEquipmentByName(string key)
        {
            if (string.IsNullOrEmpty(key)) return new List<Element>();

            var upper = key.Trim().ToUpperInvariant();

            // Blocklist — don't even try to match narrative fragments
            foreach (var bad in HeaderWordBlocklist)
                if (upper.StartsWith(bad, StringComparison.Ordinal))
                    return new List<Element>();

            EnsureCategoryCache();
            // Prefix matching needs at least 4 characters in the key, so a short key such as "CP"
            // or "HIT" only matches an exact name or mark and never every element whose name
            // starts with "C".
            var semanticFamilyPrefix = upper.Length >= 4;
            var matches = new List<Element>();
            foreach (var kv in _byCategory)
            {
                foreach (var elem in kv.Value)
                {
                    if (elem == null) continue;
                    string name = (elem.Name ?? "").ToUpperInvariant();
                    string mark = (TryGetParam(elem,
                        BuiltInParameter.ALL_MODEL_MARK) ?? "").ToUpperInvariant();

                    bool hit = false;
                    // An exact match on name or mark always counts, whatever the length, and it is
                    // tested before the prefix rules.
                    if (name == upper || mark == upper) hit = true;
                    else if (semanticFamilyPrefix)
                    {
                        // The name or mark must also be at least 4 characters, so the prefix test
                        // can run in either direction. Key "EXHAUST FAN 3" matches a name "EXHAUST
                        // FAN", and key "EXHAUST FAN" matches "EXHAUST FAN GENERIC". A blank mark
                        // (length 0) never takes part.
                        if (name.Length >= 4
                            && (upper.StartsWith(name, StringComparison.Ordinal)
                                || name.StartsWith(upper, StringComparison.Ordinal)))
                            hit = true;
                        else if (mark.Length >= 4
                                 && (upper.StartsWith(mark, StringComparison.Ordinal)
                                     || mark.StartsWith(upper, StringComparison.Ordinal)))
                            hit = true;
                    }

                    if (hit) matches.Add(elem);
                }
            }
            return matches;
        }

        private void EnsureCategoryCache()
        {
            // Built once per resolver. Elements added to the model later are not seen by this
            // instance.
            if (_byCategory != null) return;
            _byCategory = new Dictionary<BuiltInCategory, List<Element>>();
            // Scope narrowing — only consider equipment-ish categories to avoid mismatches
            // against random association text strings.
            foreach (var bic in EquipmentCategories)
            {
                try
                {
                    // A category the collector rejects gets an empty list instead of aborting the
                    // scan of the remaining categories.
                    _byCategory[bic] = new FilteredElementCollector(_doc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
                catch { _byCategory[bic] = new List<Element>(); }
            }
        }

        // -----------------------------------------------------------
        // Panel-by-name index (built from the electrical equipment panel name)
        // -----------------------------------------------------------

        private FamilyInstance FindPanelByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var upper = name.Trim().ToUpperInvariant();
            EnsurePanelCache();
            // Both this key and the index keys are trimmed and upper-cased, so "mdp " finds a
            // panel named "MDP".
            return _panelsByName.TryGetValue(upper, out var hit) ? hit : null;
        }

        private void EnsurePanelCache()
        {
            if (_panelsByName != null) return;
            // The comparer already ignores case, so upper-casing the key as well is redundant.
            // Keys stay consistent either way.
            _panelsByName = new Dictionary<string, FamilyInstance>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Scan electrical equipment instances and index them by panel name.
                // If two share the same upper-case name, we keep the first.
                var collector = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType();
                // The foreach cast assumes every non-type electrical equipment element is a
                // FamilyInstance. If one is not, the outer catch ends indexing and keeps whatever
                // was added so far.
                foreach (FamilyInstance fi in collector)
                {
                    var nm = (TryGetParam(fi, BuiltInParameter.RBS_ELEC_PANEL_NAME) ?? "").Trim();
                    if (string.IsNullOrEmpty(nm)) continue;
                    var up = nm.ToUpperInvariant();
                    // With duplicate panel names, the first instance in collector order wins, so
                    // which duplicate is used is not controlled here.
                    if (!_panelsByName.ContainsKey(up))   // first instance wins, dedupe by name
                        _panelsByName[up] = fi;
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Extract candidate panel-name tokens from a natural-language serving string.
        /// E.g. "PANEL 112-DP (via 112-T)" → ["112-DP", "112-T"];
        ///      "EXP-MDP-112-DP-L-V"       → ["EXP-MDP-112-DP-L-V"];
        ///      "BAS-A, BAS-B"              → ["BAS-A", "BAS-B"].
        /// </summary>
        private static IEnumerable<string> ExtractPanelLikeTokens(string text)
        {
            // Connector words are blanked out as whole words only, so "TRANSFORMER" inside a
            // longer token is not cut.
            var cleaned = Regex.Replace(text, @"\b(PANEL|VIA|TRANSFORMER|TRANS)\b", " ",
                                        RegexOptions.IgnoreCase);
            // The pattern has no IgnoreCase, so only upper-case letters form tokens. Lower-case
            // panel names are not extracted.
            foreach (Match m in Regex.Matches(cleaned, @"[A-Z]?-?[A-Z0-9]+[A-Z0-9\-]*"))
            {
                var v = m.Value.Trim('-', ' ');
                // A token needs at least 2 characters, at least one digit and at least one letter.
                // For example, "BAS" alone is rejected, while "112-DP" is kept.
                if (v.Length >= 2 && Regex.IsMatch(v, @"\d") && Regex.IsMatch(v, @"[A-Z]"))
                    yield return v;
            }
        }

        /// <summary>
        /// Return a non-null BuiltInCategory hint when the serving text mentions
        /// a specific fixture category.
        /// </summary>
        private static BuiltInCategory? HintCategoryForServing(string upper)
        {
            // Checks run in order and the first hit wins. For example, "RECEPT" beats "LIGHT" when
            // both appear. "LIGHT" already covers "LIGHTING".
            if (upper.Contains("RECEPT")) return BuiltInCategory.OST_ElectricalFixtures;
            if (upper.Contains("LIGHTING") || upper.Contains("LIGHT") || upper.Contains("FIXTURE"))
                return BuiltInCategory.OST_LightingFixtures;
            if (upper.Contains("FAN") || upper.Contains("AHU") || upper.Contains("RTU")
                || upper.Contains("VAV") || upper.Contains("FCU"))
                return BuiltInCategory.OST_MechanicalEquipment;
            // "FA " needs a trailing space, so a trailing "FA" at the end of the string does not
            // match.
            if (upper.Contains("FACP") || upper.Contains("FA ") || upper.Contains("STROBE")
                || upper.Contains("HORN"))
                return BuiltInCategory.OST_FireAlarmDevices;
            if (upper.Contains("DATA") || upper.Contains("DSSO") || upper.Contains("DSSI"))
                return BuiltInCategory.OST_DataDevices;
            return null;
        }

        /// <summary>
        /// Inverse total transform of each loaded Revit link, keyed by the linked
        /// document's path name. Built once.
        /// </summary>
        private Dictionary<string, Autodesk.Revit.DB.Transform> _linkInverseByLinkedDoc;
        private void EnsureLinkedRoomCache()
        {
            if (_linkInverseByLinkedDoc != null) return;
            _linkInverseByLinkedDoc = new Dictionary<string, Autodesk.Revit.DB.Transform>(
                StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var linkInst in new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance))
                    .Cast<Autodesk.Revit.DB.RevitLinkInstance>())
                {
                    var linkedDoc = linkInst.GetLinkDocument();
                    if (linkedDoc == null) continue;
                    // The inverse maps host coordinates into the linked document's coordinates.
                    var xform = linkInst.GetTotalTransform();
                    if (xform == null) continue;
                    // Links are keyed by the linked file path. Several instances of the same link
                    // keep only the first instance's inverse transform. A null path maps to "".
                    var key = linkedDoc.PathName ?? "";
                    if (!_linkInverseByLinkedDoc.ContainsKey(key))
                        _linkInverseByLinkedDoc[key] = xform.Inverse;
                }
            }
            catch { /* ignore */ }
        }

        private void EnsureRoomCache()
        {
            if (_roomsByNumber != null) return;
            _roomsByNumber = new Dictionary<string, List<Room>>(StringComparer.OrdinalIgnoreCase);
            // Active-doc rooms first, then rooms of every loaded linked model.
            Collect(_doc);
            try
            {
                foreach (var linkInst in new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance))
                    .Cast<Autodesk.Revit.DB.RevitLinkInstance>())
                {
                    var linkedDoc = linkInst.GetLinkDocument();
                    if (linkedDoc == null) continue;
                    Collect(linkedDoc);
                }
            }
            catch { /* ignore — link enumeration is best-effort */ }

            // Local helper: populates _roomsByNumber from a given document.
            void Collect(Autodesk.Revit.DB.Document d)
            {
                try
                {
                    var collector = new FilteredElementCollector(d)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>();
                    foreach (var room in collector)
                    {
                        if (room == null) continue;
                        // Rooms with no number cannot be matched by a serving string, so they are
                        // left out of the index.
                        if (string.IsNullOrEmpty(room.Number)) continue;
                        var key = room.Number.ToUpperInvariant();
                        if (!_roomsByNumber.TryGetValue(key, out var bucket))
                        {
                            bucket = new List<Room>();
                            _roomsByNumber[key] = bucket;
                        }
                        // All rooms sharing a number are kept, not just the first, because numbers
                        // repeat across levels and links.
                        bucket.Add(room);
                    }
                }
                catch { /* ignore — per-doc room enumeration is best-effort */ }
            }
        }

        private static string TryGetParam(Element el, BuiltInParameter bip)
        {
            try
            {
                var p = el.get_Parameter(bip);
                if (p == null) return null;
                string s = null;
                try { s = p.AsString(); } catch { }
                // An empty string value falls back to the display string, so a non-text parameter
                // still yields text. The method returns null only when neither form is available.
                if (string.IsNullOrEmpty(s))
                {
                    try { s = p.AsValueString(); } catch { }
                }
                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Header / narrative wording in schedule rows (e.g. ABOVE).
        /// </summary>
        private static readonly string[] HeaderWordBlocklist = new[]
        {
            "ABOVE"
        };

        /// <summary>Equipment element categories scanned for equipment-mark serving rows.</summary>
        private static readonly BuiltInCategory[] EquipmentCategories = new[]
        {
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_TelephoneDevices,
            BuiltInCategory.OST_FireAlarmDevices,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_NurseCallDevices,
            BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_SpecialtyEquipment,
            BuiltInCategory.OST_MedicalEquipment,
            BuiltInCategory.OST_Elevator,
        };
    }
}
