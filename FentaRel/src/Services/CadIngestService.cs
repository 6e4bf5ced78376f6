/*
 * Stages uploaded drawings and documents in timestamp-named session folders under a per-user data
 * root, gives each file a role, and extracts structure from DXF text. Classify works from the
 * extension and a sheet number in the file name. For DXF files it then refines that role from a
 * view name sniffed out of the BLOCKS section. ParseDxf loads the whole file and walks the
 * ENTITIES section for histograms, per-block instances, level and grid markers and category
 * guesses. ParseDxfLabels streams the file to bucket TEXT and MTEXT labels and estimate duct
 * headings; the static ToJson helpers flatten each result into a JObject.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    public class CadIngestService
    {
        /// <summary>
        /// Role assigned by Classify; Unknown is the starting value and the fallback for unlisted
        /// extensions, and Ignore marks plot configuration files.
        /// </summary>
        public enum FileRole
        {
            Unknown, Plan, Schedule, Detail, Diagram, Legend, Spec, Reference, Ignore
        }

        /// <summary>Content category used to pick which label patterns apply when parsing a DXF.</summary>
        public enum ContentHint
        {
            /// <summary>
            /// Only MechDuctPlan and MechPipingPlan switch on extra patterns in ClassifyLabel; Auto
            /// and ElectricalPlan get just the tag and room-number checks.
            /// </summary>
            Auto, MechDuctPlan, MechPipingPlan, ElectricalPlan
        }

        /// <summary>
        /// Category returned by GuessCategory for a block; blocks that come out Unknown are left
        /// out of DxfSummary.Elements.
        /// </summary>
        public enum ElementGuess
        {
            Unknown,
            Footing,
            SteelColumn,
            ConcreteColumn,
            BarJoist,
            Wall,
            Slab,
            GridHead,
            SectionHead,
            ColumnTag,
            Annotation,
            Level,
            SpotElevation,
            Duct,
            DuctFitting,
            DuctAccessory,
            FlexDuct,
            AirTerminal,
            MechanicalEquipment,
            FabricationDuctwork,
            WoodColumn,
            UnknownColumn,
            Fixture
        }

        /// <summary>Stable category for an MTEXT/TEXT label. Drives bucketing via
        /// per-hit JSON; lets the chat see "RectDuct: 14"  "PipeDiameter: 47" without
        /// re-running regex in the consumer.</summary>
        public enum LabelCategory
        {
            /// <summary>
            /// Other is the default value; ClassifyLabel returns null for unmatched text rather
            /// than building an Other hit.
            /// </summary>
            Other, RectDuct, RoundDuct, PipeDiameter, EquipmentTag, RoomNumber
        }

        /// <summary>
        /// Computed once when the type is first used; every session folder is a direct child of
        /// this path, and SessionDir rejects ids that resolve anywhere else.
        /// </summary>
        public static readonly string AppDataRoot =
            Path.Combine(App.UserDataDir, "CadIngest");

        // ---------- session helpers (used by chat upload widget + MCP tools) ----------

        /// <summary>Create a new per-session staging folder. Returns the session id (folder name).</summary>
        public string CreateSession()
        {
            // UTC time down to milliseconds in a fixed-width, zero-padded form, so ids sort as
            // strings in creation order, which ListSessions relies on; CreateDirectory also
            // succeeds if the folder already exists.
            var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            Directory.CreateDirectory(Path.Combine(AppDataRoot, id));
            return id;
        }

        /// <summary>
        /// Resolves a session id to its folder. A non-empty id is fully resolved against the root
        /// and must land strictly inside it: ..\other resolves beside the root and throws, and "."
        /// resolves to the root itself and fails the prefix test. A null or empty id skips the
        /// check and returns the root.
        /// </summary>
        public string SessionDir(string sessionId)
        {
            if (!string.IsNullOrEmpty(sessionId))
            {
                // Trailing separators are stripped so the prefix test below adds exactly one
                // separator whether or not the configured root ends in one.
                var root = Path.GetFullPath(AppDataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var full = Path.GetFullPath(Path.Combine(root, sessionId));
                // Ordinal, case-insensitive prefix comparison; the second test rejects ids that
                // normalise to the root followed only by a separator.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length <= root.Length)
                    throw new ArgumentException("sessionId must name a folder inside the CadIngest root", nameof(sessionId));
            }
            // The unnormalised AppDataRoot is combined here, so the returned path keeps the root's
            // original form rather than the full path used for the check.
            return Path.Combine(AppDataRoot, sessionId ?? "");
        }

        /// <summary>Write a single staged file into a session folder. Returns the absolute path.</summary>
        public string StageFile(string sessionId, string fileName, byte[] content)
        {
            // Both arguments are required; an empty session id would resolve to the root itself
            // and the file would land outside any session folder.
            if (string.IsNullOrEmpty(sessionId)) throw new ArgumentException("sessionId required", nameof(sessionId));
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentException("fileName required", nameof(fileName));
            // Splitting on invalid file-name characters and rejoining with underscores replaces
            // each one; directory separators are among them, so the name cannot add subfolders. On
            // Windows, for example, "a/b:c.dxf" becomes "a_b_c.dxf".
            var safeName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            var dir = SessionDir(sessionId);
            // Creates the folder when StageFile is called with an id that CreateSession never
            // made.
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, safeName);
            // Overwrites any earlier file with the same cleaned name; null content writes an empty
            // file.
            File.WriteAllBytes(path, content ?? Array.Empty<byte>());
            return path;
        }

        public void DeleteSession(string sessionId)
        {
            // Unlike SessionDir, an empty id is refused here, because it would resolve to the root
            // and the recursive delete would remove every session.
            if (string.IsNullOrEmpty(sessionId)) throw new ArgumentException("sessionId required", nameof(sessionId));
            var dir = SessionDir(sessionId);
            if (Directory.Exists(dir))
            {
                // Failures such as a file still held open are swallowed, so the call returns
                // normally while the folder may remain partly or wholly in place.
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }

        public IEnumerable<string> ListSessions()
        {
            // A missing root means no sessions yet, returned as an empty list instead of letting
            // the enumeration throw.
            if (!Directory.Exists(AppDataRoot)) return Array.Empty<string>();
            // Yields folder names, not full paths, newest first, because timestamp ids like those
            // from CreateSession sort chronologically as strings. The sequence is lazy, so the
            // folders are read when the caller enumerates it.
            return Directory.EnumerateDirectories(AppDataRoot)
                            .Select(Path.GetFileName).OrderByDescending(n => n!);
        }

        // -------- classification + sniffing --------

        public class ClassifiedFile
        {
            /// <summary>
            /// Path is stored exactly as passed to Classify; Name, SizeBytes and the lower-cased
            /// Extension come from FileInfo.
            /// </summary>
            public string Path;
            public string Name;
            public long SizeBytes;
            public string Extension;
            /// <summary>
            /// Role and Reason are set together by Classify, with Reason giving a short
            /// human-readable cause for the chosen role.
            /// </summary>
            public FileRole Role;
            public string Reason;
            public string SheetName;     // For DXFs: the view name from the first matching block.
            public string SheetNumber;   // A-206, M-201, etc., if regex matches.
            /// <summary>
            /// Classify does not set Hint, so it stays Auto unless a caller assigns it.
            /// </summary>
            public ContentHint Hint;     // Content category for DXF label parsing.
        }

        /// <summary>
        /// Splits an exported block name into family, type, element id and view. E.g. "Duct Fitting
        /// - Mitered Elbow-412345-Level 1" gives family "Duct Fitting", type "Mitered Elbow", id
        /// "412345" and view "Level 1". The id may also be V followed by digits.
        /// </summary>
        private static readonly Regex BlockNameRegex = new Regex(
            @"^(?<family>.+) - (?<type>.+?)-(?<id>\d+|V\d+)-(?<view>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Rectangular duct size: two integers separated by x or X with optional spaces, e.g. "36 X
        /// 12"; ClassifyLabel reassembles the groups as "36x12".
        /// </summary>
        private static readonly Regex RxRectDuct = new Regex(
            @"^\s*(\d+)\s*[xX]\s*(\d+)\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Round duct size: an integer, an optional quote mark, then a diameter symbol or the
        /// letter o, e.g. 20ø or 8"O.
        /// </summary>
        private static readonly Regex RxRoundDuct = new Regex(
            "^\\s*(\\d+)\\s*[\"\"'']?\\s*[øØ⌀oO]\\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Pipe size: a whole number or a compound such as 1-1/2 or 3/4, which must be followed by
        /// a quote mark; a bare number does not match.
        /// </summary>
        private static readonly Regex RxPipeDia = new Regex(
            "^\\s*(\\d+(?:[-/]\\d+)?)\\s*[\"\"'']\\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Tag reference: one to four capital letters, an optional hyphen and digits (AHU-1, RTU3),
        /// or two digit runs joined by a hyphen (12-4). The pattern is case-sensitive, so "ahu-1"
        /// does not match.
        /// </summary>
        private static readonly Regex RxTagRef = new Regex(
            @"^\s*([A-Z]{1,4}-?\d+|\d+-\d+)\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Room number: two digits, a hyphen, three digits and an optional capital letter, e.g.
        /// 01-105A.
        /// </summary>
        private static readonly Regex RxRoomNum = new Regex(
            @"^\s*(\d{2}-\d{3}[A-Z]?)\s*$",
            RegexOptions.Compiled);

        // --- "Classify" ---
        public ClassifiedFile Classify(string filePath)
        {
            // FileInfo.Length throws if the file does not exist, so Classify needs a real file;
            // the extension is lower-cased so .DXF and .dxf take the same branch.
            var fi = new FileInfo(filePath);
            var extra = new ClassifiedFile
            {
                Path = filePath,
                Name = fi.Name,
                SizeBytes = fi.Length,
                Extension = fi.Extension.ToLowerInvariant(),
                Role = FileRole.Unknown,
                Reason = ""
            };

            // Filename hints first — these apply across formats.
            var sheetNumMatch = Regex.Match(fi.Name, @"\b([A-Z])-(\d{3})\b");
            // Groups[0] is the whole match, e.g. "M-201" from "M-201 HVAC Level 1.dxf"; the word
            // boundaries stop a match inside a longer token such as "AM-2014".
            if (sheetNumMatch.Success) extra.SheetNumber = sheetNumMatch.Groups[0].Value;

            // Only .dwg and .dxf consult the sheet number; every other branch assigns a fixed role
            // from the extension alone.
            switch (extra.Extension)
            {
                case ".dwg":
                    extra.Role = FileRole.Plan;
                    extra.Reason = "DWG: assumed plan/sheet — convert to DXF for parsing";
                    // Runs after the Plan default so a recognised sheet number can replace it; the
                    // DWG content itself is never opened.
                    SeedSheetRoleFromNumber(extra);
                    break;
                case ".dxf":
                    extra.Role = FileRole.Plan;
                    extra.Reason = "DXF: parseable directly";
                    // The number-based role is applied first, and a view name found below
                    // overrides it through its keywords.
                    SeedSheetRoleFromNumber(extra);
                    // Cheap view-name sniff from the BLOCKS section — fast and
                    // strongly informative when present.
                    try
                    {
                        // Any read or parse failure in the sniff is swallowed, leaving the
                        // number-based role and the plain DXF reason in place.
                        var view = SniffDxfViewName(filePath);
                        if (!string.IsNullOrEmpty(view))
                        {
                            extra.SheetName = view;
                            // The current role is passed as the fallback, so a view name with no
                            // known keyword keeps the number-based role.
                            extra.Role = RoleFromSheetName(view, extra.Role);
                            extra.Reason = $"DXF view: {view}";
                        }
                    }
                    catch { /* keep defaults */ }
                    break;
                case ".xls":
                case ".csv":
                case ".xlsx":
                    extra.Role = FileRole.Schedule;
                    extra.Reason = "Spreadsheet";
                    break;
                case ".pdf":
                    extra.Role = FileRole.Spec;
                    extra.Reason = "PDF — sniff for plan/spec/schedule TBD";
                    break;
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".webp":
                    extra.Role = FileRole.Reference;
                    extra.Reason = "Image / screenshot";
                    break;
                case ".txt":
                case ".doc":
                case ".docx":
                case ".md":
                    extra.Role = FileRole.Spec;
                    extra.Reason = "Document";
                    break;
                case ".rvt":
                case ".ifc":
                    extra.Role = FileRole.Reference;
                    extra.Reason = "3D reference model";
                    break;
                case ".plt":
                case ".pcp":
                case ".ctb":
                case ".stb":
                    extra.Role = FileRole.Ignore;
                    extra.Reason = "Plot configuration — not modeling content";
                    break;
                default:
                    extra.Role = FileRole.Unknown;
                    extra.Reason = "Unrecognized extension";
                    break;
            }
            return extra;
        }

        /// <summary>Apply a sheet-role policy derived from a structured A-SXXX naming convention.
        /// Used by <see cref="Classify"/>.</summary>
        private static void SeedSheetRoleFromNumber(ClassifiedFile c)
        {
            // Nothing happens without a sheet number. Only the first digit picks the range, e.g.
            // "S-301" gives 3 and becomes Detail, while "M-401" gives 4 and becomes Schedule.
            if (string.IsNullOrEmpty(c.SheetNumber)) return;
            // Re-matches the stored number anchored at both ends so each digit can be read from
            // its own group.
            var m = Regex.Match(c.SheetNumber, @"^([A-Z])-(\d)(\d)(\d)$");
            if (!m.Success) return;
            var disc = m.Groups[1].Value;
            int range = int.Parse(m.Groups[2].Value);
            // Disciplines other than S, M, H and P, and digits with no case (S-8xx, M-9xx), leave
            // the role as the caller set it.
            if (disc == "S")
                switch (range)
                {
                    case 0: c.Role = FileRole.Reference; break;          // General
                    case 1: c.Role = FileRole.Diagram; break;            // Wind bracing / diagrams
                    case 2: c.Role = FileRole.Plan; break;               // Framing plans
                    case 3: c.Role = FileRole.Detail; break;             // Reinforced-concrete details
                    case 4: case 5: case 6: c.Role = FileRole.Detail; break; // Steel framing / details
                    case 7: c.Role = FileRole.Schedule; break;           // Schedules
                }
            else if (disc == "M" || disc == "H" || disc == "P")
                switch (range)
                {
                    case 0: c.Role = FileRole.Reference; break;          // Symbols
                    case 1: c.Role = FileRole.Plan; break;               // Plans (HVAC/Plumbing)
                    case 2: c.Role = FileRole.Plan; break;               // Plans (cont.)
                    case 3: c.Role = FileRole.Plan; break;               // Large-scale plans
                    case 4: c.Role = FileRole.Schedule; break;           // Schedules / equipment tables
                    case 5: case 6: c.Role = FileRole.Detail; break;     // Details
                    case 7: c.Role = FileRole.Detail; break;             // Isometrics
                    case 8: c.Role = FileRole.Diagram; break;            // One-line / diagrams
                }
        }

        /// <summary>Refine a file role from keywords in the sniffed view name.</summary>
        private static FileRole RoleFromSheetName(string viewName, FileRole fallback)
        {
            // Checks run in a fixed order and the first keyword found wins, so "MECHANICAL
            // SCHEDULE" returns Schedule, not Plan, and "FOUNDATION DETAILS" returns Detail.
            // Matching on the upper-cased name makes it case-insensitive; null is treated as empty
            // and returns the fallback.
            var upper = (viewName ?? "").ToUpperInvariant();
            if (upper.Contains("WIND")) return FileRole.Diagram;
            if (upper.Contains("LEGEND")) return FileRole.Legend;
            if (upper.Contains("SCHEDULE")) return FileRole.Schedule;
            if (upper.Contains("DETAIL")) return FileRole.Detail;
            if (upper.Contains("SECTION")) return FileRole.Detail;
            if (upper.Contains("RISER") || upper.Contains("ONE LINE") || upper.Contains("ONE-LINE"))
                return FileRole.Diagram;
            // Mechanical keywords map to Plan only after the schedule, detail and diagram words
            // have been ruled out.
            if (upper.Contains("HVAC") || upper.Contains("MECH") || upper.Contains("DUCT")
                || upper.Contains("VENTILATION") || upper.Contains("EXHAUST")
                || upper.Contains("SUPPLY") || upper.Contains("RETURN"))
                return FileRole.Plan;
            if (upper.Contains("PLAN") || upper.Contains("FRAMING") || upper.Contains("FOUNDATION"))
                return FileRole.Plan;
            return fallback;
        }

        /// <summary>Strip MTEXT formatting: keep the text after the last ';' code,
        /// turn paragraph / tab / space codes into spaces and drop grouping braces.</summary>
        private static string CleanMtextLabel(string raw)
        {
            // Null gives an empty string and empty input is returned as is, so the result is never
            // null.
            if (string.IsNullOrEmpty(raw)) return raw ?? "";
            int semi = raw.LastIndexOf(';');
            // Everything up to the last semicolon is treated as formatting codes; a trailing
            // semicolon or none keeps the whole string. E.g. "{\fArial|b0;A\PB}" keeps "A\PB}",
            // becomes "A B}" after the code replacement and "A B" once braces are dropped.
            var body = semi >= 0 && semi < raw.Length - 1 ? raw.Substring(semi + 1) : raw;
            // Replaces a backslash followed by P, N, T or ~ with a space; other backslash codes
            // stay in the text.
            body = Regex.Replace(body, @"\\[PNT~]", " ");
            return Regex.Replace(body, @"\{|\}", "").Trim();
        }

        // --- DXF entity parser ---
        // DXF is group-code-driven (no nesting). Group codes pair with values:
        //   (0, ENTITYNAME)        — entity start
        //   (8, layer)             — layer
        //   (10/20/30, x/y/z)      — primary point
        //   (1, text)              — text value for TEXT/MTEXT
        //   (62, color)            — color
        // Block references look like:
        //   (0,"INSERT", (8,layer), (2,blockname), (10/20, pos), (50,rotation))

        /// <summary>Detect the VIEW name from the first BLOCK in the BLOCKS section of a DXF
        /// whose name matches the FAMILY - TYPE-IDs-VIEW form. Returns null if no such
        /// block is present.</summary>
        public string SniffDxfViewName(string dxfPath)
        {
            // Opens with FileShare.ReadWrite so the file may still be open for writing elsewhere;
            // the read goes line by line and stops as soon as a view name is found.
            using var stream = File.Open(dxfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            string? line;
            bool inBlocks = false;
            while ((line = reader.ReadLine()) != null)
            {
                // Look for "SECTION" / "BLOCKS" header pair.
                if (line.Trim() == "SECTION")
                {
                    // Read the next pair: (2, name)
                    reader.ReadLine();
                    var sectionName = reader.ReadLine();
                    // Once BLOCKS has been seen the flag stays set, so BLOCK headers in any later
                    // section are examined as well.
                    if (sectionName != null && sectionName.Trim() == "BLOCKS")
                        inBlocks = true;
                }
                else if (inBlocks && line.Trim() == "0")
                {
                    // A line reading 0 is taken as a group code and the following line as the
                    // entity type; only BLOCK headers are searched further.
                    var entType = reader.ReadLine();
                    if (entType != null && entType.Trim() == "BLOCK")
                    {
                        // Read up to 30 lines, look for code 2
                        for (int k = 0; k < 30; k++)
                        {
                            // The 30-line window counts raw lines, so it covers about 15
                            // code/value pairs of the block header.
                            var groupCode = reader.ReadLine();
                            if (groupCode == null) break;
                            if (groupCode.Trim() == "2")
                            {
                                var name = reader.ReadLine();
                                if (name == null) break;
                                var m = BlockNameRegex.Match(name);
                                // A block whose name does not fit the pattern ends the search for
                                // that block only; scanning resumes and the next BLOCK gets its
                                // chance.
                                if (m.Success) return m.Groups["view"].Value;
                                break;
                            }
                        }
                    }
                }
            }
            // No BLOCKS section, or no block name in the expected form, yields null.
            return null;
        }

        public DxfSummary ParseDxf(string dxfPath)
        {
            // Any read failure is recorded in Error and the summary is returned with empty
            // collections and TotalLines 0.
            var s = new DxfSummary { FilePath = dxfPath };
            string[] lines;
            try
            {
                using var fs = File.Open(dxfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var r = new StreamReader(fs);
                // The whole file is held in memory as lines; splitting on both CRLF and LF handles
                // either line ending.
                lines = r.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }
            catch (Exception ex)
            {
                s.Error = $"read: {ex.Message}";
                return s;
            }
            s.TotalLines = lines.Length;

            // First pass: locate SECTION ... ENDSEC boundaries so we can iterate the
            // ENTITIES section specifically. The DXF format uses (0, "SECTION"),
            // (2, name), then many entities, then (0, "ENDSEC").
            var sectionIndex = new Dictionary<string, int>(); // section name -> starting line idx
            // Any line that trims to SECTION counts, and the name two lines on is stored with the
            // index of its group-code line; if a name repeats, the later section wins.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim() == "SECTION" && i + 2 < lines.Length)
                {
                    sectionIndex[lines[i + 2].Trim()] = i + 1;
                }
            }
            // eStart - 1 points back at the SECTION line. Without an ENTITIES section the walk
            // starts at the first line, and without an OBJECTS section it runs to the end of the
            // file.
            int entStart = sectionIndex.TryGetValue("ENTITIES", out int eStart) ? eStart - 1 : 0;
            int entEnd = sectionIndex.TryGetValue("OBJECTS", out int oStart) ? oStart - 1 : lines.Length;

            // Second pass: walk the ENTITIES section pairing.
            var blockMap = new Dictionary<string, DxfBlockSummary>();
            var labelCandidates = new List<(double X, double Y, string Text)>(); // MTEXT/TEXT contents for level/grid extraction
            var gridHeadCandidates = new List<(double X, double Y, string BlockName)>(); // INSERTs whose name contains "Grid"

            // Every line is visited, not just pair starts; a line counts as an entity start only
            // when it reads 0 and the next line is a type IsValidEntityType accepts, which skips
            // ENDSEC, SEQEND, VERTEX and other headers.
            for (int i = entStart; i < entEnd && i < lines.Length; i++)
            {
                var code = lines[i].Trim();
                if (code != "0" || i + 1 >= lines.Length) continue;
                var entType = lines[i + 1].Trim();
                if (!IsValidEntityType(entType)) continue;

                if (!s.EntityHistogram.ContainsKey(entType)) s.EntityHistogram[entType] = 0;
                s.EntityHistogram[entType]++;

                string layer = "", blockName = "";
                // Coordinates and rotation stay 0 when their group codes are missing, and TryParse
                // also leaves 0 when a value does not parse.
                double x = 0, y = 0, rot = 0;
                string textValue = "";

                // Reads code/value pairs from the line after the type until the next 0 code, the
                // walk's end or the last complete pair. A repeated code overwrites the earlier
                // value, so for a multi-point entity the last 10/20 pair is what survives.
                for (int j = i + 2; j < entEnd && j + 1 < lines.Length; j += 2)
                {
                    var c = lines[j].Trim();
                    if (c == "0") break; // next entity
                    var v = lines[j + 1].Trim();
                    switch (c)
                    {
                        case "8": layer = v; break;
                        // Code 2 is read as the block name only for INSERT; for other entity types
                        // it carries different data and is ignored.
                        case "2": if (entType == "INSERT") blockName = v; break;
                        case "10": double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x); break;
                        case "20": double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y); break;
                        case "50": if (entType == "INSERT") double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rot); break;
                        case "1":
                            // TEXT / MTEXT carry their content in (1,...). Capture for
                            // grid label extraction below.
                            if (entType == "MTEXT" || entType == "TEXT") textValue = v;
                            break;
                    }
                }

                // TEXT / MTEXT — stash for the post-pass grid label join.
                if ((entType == "MTEXT" || entType == "TEXT") && !string.IsNullOrEmpty(textValue))
                {
                    // Text is kept raw here and cleaned only when it is picked for a grid head.
                    labelCandidates.Add((x, y, textValue));
                }

                // Layer histogram (only count layered entities)
                if (!string.IsNullOrEmpty(layer))
                {
                    // Entities without a layer code are counted in the type histogram but not
                    // here.
                    if (!s.LayerEntityCounts.ContainsKey(layer)) s.LayerEntityCounts[layer] = 0;
                    s.LayerEntityCounts[layer]++;
                }

                if (entType == "INSERT" && !string.IsNullOrEmpty(blockName))
                {
                    // The first INSERT of a block name fixes its layer, sample position, rotation
                    // and parsed name parts; later INSERTs of that name only raise Count and
                    // append a position.
                    if (!blockMap.TryGetValue(blockName, out var bs))
                    {
                        bs = new DxfBlockSummary
                        {
                            BlockName = blockName,
                            Layer = layer,
                            SampleX = x,
                            SampleY = y,
                            SampleRotation = rot,
                        };
                        // Names that do not fit BlockNameRegex leave Family, Type, ElementId and
                        // ViewName null, so GuessCategory later has only the layer to go on.
                        var m = BlockNameRegex.Match(blockName);
                        if (m.Success)
                        {
                            bs.Family = m.Groups["family"].Value;
                            bs.Type = m.Groups["type"].Value;
                            bs.ElementId = m.Groups["id"].Value;
                            bs.ViewName = m.Groups["view"].Value;
                        }
                        blockMap[blockName] = bs;
                    }
                    bs.Count++;
                    bs.Positions.Add(new DxfInstance { X = x, Y = y, Rotation = rot });

                    // Track level marker INSERTs — Revit exports put level
                    // labels as INSERTs of a "Level Head" family.
                    if (bs.Family != null && bs.Family.IndexOf("Level Head", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Every INSERT of a Level Head block is added, duplicates included, with
                        // its Y coordinate taken as the elevation; SummaryToJson later merges
                        // entries that round to the same inch.
                        s.LevelHeads.Add(new LevelHit
                        {
                            X = x,
                            YInches = y,
                            SourceBlockName = blockName,
                        });
                    }

                    // Grid head INSERTs — same logic, but remember for label join below.
                    if (blockName.IndexOf("GRID HEAD", StringComparison.OrdinalIgnoreCase) >= 0
                        || (bs.Family != null && bs.Family.IndexOf("Grid", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Heads are recognised by raw block name or by parsed family, so a GRID
                        // HEAD block is kept even when its name does not fit BlockNameRegex.
                        gridHeadCandidates.Add((x, y, blockName));
                    }
                }
            }

            // Join grid head positions with nearby MTEXT to produce gridline names.
            // For each grid head, pick the closest MTEXT/TEXT candidate. 60-unit radius
            // tolerance covers Revit's offset between head and outline text.
            const double gridMatchRadius = 60.0;
            // Each head takes the single nearest label by squared distance, and the radius is
            // applied only to that winner. E.g. a head at (0,0) with labels at (30,40) and (50,50)
            // picks (30,40) at distance 50, within 60; if only (50,50) existed, its 70.7 would
            // leave the head unnamed. One label may name several heads.
            foreach (var gh in gridHeadCandidates)
            {
                string bestName = null;
                double bestDist = double.MaxValue;
                foreach (var lc in labelCandidates)
                {
                    double dx = lc.X - gh.X, dy = lc.Y - gh.Y;
                    double d = dx * dx + dy * dy;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestName = lc.Text;
                    }
                }
                // A head with no label candidates keeps bestName null and is skipped; a label that
                // cleans to empty text is dropped as well.
                if (bestName != null && Math.Sqrt(bestDist) <= gridMatchRadius)
                {
                    var cleaned = CleanMtextLabel(bestName);
                    if (!string.IsNullOrEmpty(cleaned))
                    {
                        s.Grids.Add(new GridHit
                        {
                            Name = cleaned,
                            X = gh.X,
                            Y = gh.Y,
                            SourceBlockName = gh.BlockName,
                        });
                    }
                }
            }

            // Blocks are ordered by instance count, largest first, so ViewName comes from the
            // most-inserted block that carries a view name rather than from file order.
            s.Blocks = blockMap.Values.OrderByDescending(b => b.Count).ToList();
            s.ViewName = s.Blocks.Select(b => b.ViewName).FirstOrDefault(v => !string.IsNullOrEmpty(v));

            // Element roll-up
            foreach (var b in s.Blocks)
            {
                // Each element guess is handed the block's own Positions list object, not a copy,
                // so both refer to the same instances.
                var cat = GuessCategory(b.Family, b.Type, b.Layer);
                if (cat == ElementGuess.Unknown) continue; // skip non-structural / non-MEP detail
                s.Elements.Add(new DxfElementGuess
                {
                    Category = cat,
                    Family = b.Family,
                    Type = b.Type,
                    ElementId = b.ElementId,
                    X = b.SampleX,
                    Y = b.SampleY,
                    Rotation = b.SampleRotation,
                    Layer = b.Layer,
                    Count = b.Count,
                    Positions = b.Positions,
                    SourceView = b.ViewName,
                });
            }
            return s;
        }

        /// <summary>Heuristic mapping of Revit family + layer names to a categorical guess.</summary>
        public static ElementGuess GuessCategory(string family, string type, string layer)
        {
            // Nulls become empty strings, so any argument may be null. Family and type are
            // searched together, case-insensitively, and the first rule that matches wins.
            var f = family ?? "";
            var t = type ?? "";
            var l = layer ?? "";
            var ft = f + " " + t;

            bool Has(string needle) => ft.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

            // Structural — check before MEP so a slab on A-SLAB doesn't get hijacked.
            if (Has("Footing")) return ElementGuess.Footing;
            // Rule order settles overlaps across the whole list: "Rectangular Duct Damper" returns
            // DuctAccessory because dampers are tested before straight duct, and a family with
            // both Concrete and Column returns ConcreteColumn only when no footing, HSS or joist
            // word came first.
            if (Has("HSS")) return ElementGuess.SteelColumn;
            if (Has("Concrete") && Has("Column")) return ElementGuess.ConcreteColumn;
            if (Has("Bar Joist") || Has("K-Series") || Has("LH-Series") || Has("LH Series") || Has("Joist"))
                return ElementGuess.BarJoist;
            if (Has("Wall")) return ElementGuess.Wall;
            if (Has("Slab")) return ElementGuess.Slab;
            if (Has("Grid")) return ElementGuess.GridHead;
            if (Has("Section") || Has("Detail View") || Has("Callout")) return ElementGuess.SectionHead;
            if (Has("Column Tag")) return ElementGuess.ColumnTag;
            // "Level " needs its trailing space, so it matches "Level 2 Marker" but not a name
            // that ends in "Level" or a word such as "Leveling".
            if (Has("Level Head") || Has("Level ")) return ElementGuess.Level;
            if (Has("Spot Elev")) return ElementGuess.SpotElevation;

            // MEP — duct family names from Revit Mechanical content.
            // Air terminals (diffusers, registers, grilles)
            if (Has("Diffuser") || Has("Register") || Has("Grille") || Has("Linear Slot") || Has("Air Terminal"))
                return ElementGuess.AirTerminal;
            // Duct accessories (dampers, VAV/CAV boxes, silencers)
            if (Has("VAV") || Has("Variable Air Volume") || Has("CAV ") || Has("Constant Air")
                || Has("Damper") || Has("Smoke Damper") || Has("Fire Damper")
                || Has("Duct Accessory") || Has("Silencer"))
                return ElementGuess.DuctAccessory;
            // Mechanical equipment (RTU/AHU/fan coil/furnace/exhaust fan/heat pump)
            if (Has("RTU") || Has("AHU") || Has("Air Handler") || Has("Air Handling")
                || Has("Fan Coil") || Has("FCU") || Has("Furnace")
                || Has("Exhaust Fan") || Has("Supply Fan") || Has("Make Up Air") || Has("Make-Up Air")
                || Has("Heat Pump") || Has("Rooftop Unit") || Has("Mechanical Equipment"))
                return ElementGuess.MechanicalEquipment;
            // Duct fittings (elbows, tees, transitions, takeoffs)
            if (Has("Duct Fitting") || Has("Mitered Elbow") || Has("Mitered Tee") || Has("Duct Tee")
                || Has("Duct Elbow") || Has("Tap Adapter") || Has("Square Bend") || Has("Radius Bend")
                || Has("Square Elbow") || Has("Spin In") || Has("Spin-In") || Has("Conical Tee")
                || Has("Branch Take") || Has("Boot") || Has("Transition")
                || Has("Eccentric Transition") || Has("Concentric Transition"))
                return ElementGuess.DuctFitting;
            // Flex duct (suspended tap downs)
            if (Has("Flex Duct") || Has("Flexible Duct"))
                return ElementGuess.FlexDuct;
            // Fabrication ductwork
            if (Has("Fabrication Ductwork"))
                return ElementGuess.FabricationDuctwork;
            // Parametric straight ducts (round/rectangular/oval, incl. lined and double-wall)
            if (Has("Round Duct") || Has("Rectangular Duct") || Has("Oval Duct")
                || Has("Lined Duct") || Has("Double Wall") || Has("Spiral Duct"))
                return ElementGuess.Duct;

            // Fall back to layer-name parsing for cases where the family name doesn't resolve.
            if (l.StartsWith("S-COLS")) return ElementGuess.SteelColumn;
            // The layer fallback runs only when no family or type keyword matched; these
            // StartsWith calls are case-sensitive, so an unnamed block on layer S-FNDN-FTG returns
            // Footing but one on s-fndn-ftg does not.
            if (l.StartsWith("S-FNDN")) return ElementGuess.Footing;
            if (l.StartsWith("S-BEAM")) return ElementGuess.BarJoist;
            if (l.StartsWith("S-GRID")) return ElementGuess.GridHead;
            if (l.StartsWith("M-DIFF") || l.StartsWith("M-AIRT")) return ElementGuess.AirTerminal;
            if (l.StartsWith("M-DAMP") || l.StartsWith("M-VAV")) return ElementGuess.DuctAccessory;
            if (l.StartsWith("M-EQPM") || l.StartsWith("M-EQUP") || l.StartsWith("M-RTU") || l.StartsWith("M-AHU"))
                return ElementGuess.MechanicalEquipment;
            if (l.StartsWith("M-FLEX")) return ElementGuess.FlexDuct;
            // The fitting and connection prefixes are tested before plain M-DUCT, which would
            // otherwise claim every M-DUCT-FITT layer as straight Duct.
            if (l.StartsWith("M-DUCT-FITT") || l.StartsWith("M-DUCT-CONN") || l.StartsWith("M-DUCT-FIT"))
                return ElementGuess.DuctFitting;
            if (l.StartsWith("M-DUCT")) return ElementGuess.Duct;

            // ParseDxf leaves Unknown blocks out of DxfSummary.Elements.
            return ElementGuess.Unknown;
        }

        /// <summary>
        /// ParseDxf treats a 0 line as an entity start only when the next line names one of these
        /// 17 types; any other type, including BLOCK, SEQEND and VERTEX, is neither counted nor
        /// walked.
        /// </summary>
        private static bool IsValidEntityType(string type)
        {
            switch (type)
            {
                case "LINE":
                case "TEXT":
                case "MTEXT":
                case "HATCH":
                case "SOLID":
                case "POINT":
                case "INSERT":
                case "CIRCLE":
                case "ATTRIB":
                case "SPLINE":
                case "3DFACE":
                case "ARC":
                case "POLYLINE":
                case "VIEWPORT":
                case "LWPOLYLINE":
                case "DIMENSION":
                case "ELLIPSE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// One entry per distinct INSERT block name in the walked range; the Sample fields, Layer
        /// and name parts come from that name's first INSERT.
        /// </summary>
        public class DxfBlockSummary
        {
            public string BlockName;
            public string Family;
            public string Type;
            public string ElementId;
            public string ViewName;
            /// <summary>
            /// Count equals Positions.Count, since ParseDxf increments one and appends to the other
            /// together.
            /// </summary>
            public int Count;
            public string Layer;
            public double SampleX, SampleY, SampleRotation;

            // All instance positions of this block. Used for structural elements
            // (footings, columns) — the chat counts and locates them via these coords.
            // For mechanical blocks (e.g. duct fittings) the families are placed at
            // export time with no Revit sizing parameters exposed, so this list
            // carries position only — count via the layer histogram is more reliable
            // for those categories.
            public List<DxfInstance> Positions = new List<DxfInstance>();
        }

        /// <summary>
        /// Insertion point and rotation of one INSERT, in drawing units and degrees as stored in
        /// the DXF.
        /// </summary>
        public class DxfInstance
        {
            public double X;
            public double Y;
            public double Rotation;
        }

        /// <summary>
        /// Roll-up row built from one DxfBlockSummary whose category is not Unknown; Count and
        /// Positions carry that block's totals, and X, Y and Rotation its first instance.
        /// </summary>
        public class DxfElementGuess
        {
            public ElementGuess Category;
            public string Family;
            public string Type;
            public string ElementId;
            public double X;
            public double Y;
            public double Rotation;
            public string Layer;
            public int Count;
            public string SourceView;
            public List<DxfInstance> Positions = new List<DxfInstance>();
        }

        /// <summary>One level label captured from an INSERT (Revit "Level Head"
        /// family). Y is in drawing units (typically inches for FentaRel-exported
        /// plans). The chat surfaces these directly so it can answer "which levels
        /// does this plan reference" without a re-parse.</summary>
        public class LevelHit
        {
            public double X;
            /// <summary>Elevation in inches — matches the plan's drawing units.</summary>
            public double YInches;
            public string SourceBlockName; // block name of the source INSERT
            /// <summary>
            /// Converts the Y value to feet assuming inch units, e.g. 120 gives 10.
            /// </summary>
            public double FeetFromOrigin => YInches / 12.0;
        }

        /// <summary>One gridline head, with the resolved label name when one could
        /// be associated by proximity.</summary>
        public class GridHit
        {
            /// <summary>Label resolved from nearby MTEXT.</summary>
            public string Name;
            /// <summary>
            /// X and Y are the grid head's insertion point, not the position of its label.
            /// </summary>
            public double X;
            public double Y;
            public string SourceBlockName;
        }

        public class DxfSummary
        {
            public string FilePath;
            public string ViewName; // First block's view name, e.g. "HVAC 3D"
            public int TotalLines;
            /// <summary>
            /// Keyed by layer name, counting only entities that carried a layer code.
            /// </summary>
            public Dictionary<string, int> LayerEntityCounts = new Dictionary<string, int>();
            /// <summary>
            /// Keyed by entity type name, for the types IsValidEntityType accepts.
            /// </summary>
            public Dictionary<string, int> EntityHistogram = new Dictionary<string, int>();
            public List<DxfBlockSummary> Blocks = new List<DxfBlockSummary>();
            public List<DxfElementGuess> Elements = new List<DxfElementGuess>();
            /// <summary>Level markers found on this sheet. Multi-level plan exports
            /// hit this list with one entry per level head.</summary>
            public List<LevelHit> LevelHeads = new List<LevelHit>();
            /// <summary>Gridline heads with paired MTEXT labels (e.g. "5", "A", "AA").</summary>
            public List<GridHit> Grids = new List<GridHit>();
            /// <summary>
            /// Set only when the file cannot be read; the other fields then keep their empty
            /// defaults.
            /// </summary>
            public string Error;
        }


        /// <summary>One MTEXT or TEXT entity, with a coarse category if the regex
        /// matches the FentaRel annotation style. The chat reads these buckets to
        /// answer "how many 36x12 ducts on this sheet" without scanning hex strings.</summary>
        public class LabelHit
        {
            public string Text;            // Label text after MTEXT formatting is stripped
            public string CanonicalSize;   // "36x12", "20\"ø", "1-1/2\"" — null if not parsed
            public LabelCategory Category;
            public double X;
            public double Y;
            public double Height;          // Annotation text height — useful for filtering scale
            public double DirectionDeg;    // 0..180 — direction of the nearby linear geometry, or 0 when unknown. For RectDuct / RoundDuct labels this refines the duct's heading without reinspecting the DXF.
            public int NearbySegmentCount; // How many line/polyline segments were within the duct-orientation radius. Zero when not measured (non-duct categories).
        }

        public class LabelSummary
        {
            public string FilePath;
            public ContentHint Hint;
            public int TotalText;          // Every non-empty MTEXT/TEXT entity scanned
            public List<LabelHit> Hits = new List<LabelHit>();
            /// <summary>
            /// Set when reading fails; hits gathered before the failure stay in Hits.
            /// </summary>
            public string Error;
        }

        /// <summary>
        /// Endpoint pair collected from LINE and LWPOLYLINE entities for the duct-heading pass.
        /// </summary>
        private struct Seg
        {
            public double X1;
            public double Y1;
            public double X2;
            public double Y2;

            /// <summary>
            /// Euclidean length; the heading pass skips segments shorter than 1e-9.
            /// </summary>
            public double Length()
            {
                double dx = X2 - X1;
                double dy = Y2 - Y1;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        /// <summary>
        /// Serialises a LabelSummary with a compact roll-up ahead of the full hit list; enums are
        /// written by name.
        /// </summary>
        public static JObject LabelSummaryToJson(LabelSummary ls)
        {
            var jo = new JObject
            {
                ["filePath"] = ls.FilePath,
                ["hint"] = ls.Hint.ToString(),
                ["totalText"] = ls.TotalText,
                ["hitCount"] = ls.Hits.Count,
                ["error"] = ls.Error,
            };
            // Roll-up first — much smaller payload than raw hit list for chat.
            var rollup = ls.Hits
                .GroupBy(h => new { h.Category, h.CanonicalSize })
                .OrderBy(g => g.Key.Category.ToString())
                .ThenByDescending(g => g.Count())
                .Select(g => new JObject
                {
                    ["category"] = g.Key.Category.ToString(),
                    ["size"] = g.Key.CanonicalSize,
                    ["count"] = g.Count(),
                });
            // Rows are grouped by category and canonical size, ordered alphabetically by category
            // name and then by count; e.g. three 36x12 hits and one 20x10 hit under RectDuct give
            // 36x12:3 before 20x10:1.
            jo["rollup"] = new JArray(rollup);

            // Every hit is still listed in full and in file order, so this part grows with the
            // label count.
            var hits = new JArray();
            foreach (var h in ls.Hits)
            {
                hits.Add(new JObject
                {
                    ["text"] = h.Text,
                    ["size"] = h.CanonicalSize,
                    ["category"] = h.Category.ToString(),
                    ["x"] = h.X,
                    ["y"] = h.Y,
                    ["h"] = h.Height,
                    ["dirDeg"] = h.DirectionDeg,
                    ["nearbySegments"] = h.NearbySegmentCount,
                });
            }
            jo["hits"] = hits;
            return jo;
        }

        /// <summary>Stream the DXF and classify every MTEXT/TEXT label in the ENTITIES
        /// section. Duct size labels also get a heading estimated from the nearby
        /// LINE/LWPOLYLINE segments. Disk read uses FileShare.ReadWrite so this can
        /// run while the file is open elsewhere.</summary>
        public LabelSummary ParseDxfLabels(string dxfPath, ContentHint hint)
        {
            // All segments are collected before any heading is computed, because a label may come
            // before the lines drawn around it; the initial capacity only preallocates.
            var s = new LabelSummary { FilePath = dxfPath, Hint = hint };
            var segs = new List<Seg>(65536);
            try
            {
                using (var fs = File.Open(dxfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(fs))
                {
                    // Holds the current section name, "?" while waiting for the name after
                    // SECTION, and empty outside any section.
                    string section = "";
                    string entType = "";
                    string textVal = "";
                    double tx = 0, ty = 0, th = 0;
                    var verts = new List<(double X, double Y)>(64);
                    // An LWPOLYLINE vertex is a 10 code followed by a 20 code; this flag and
                    // pendingX hold the X until its Y arrives.
                    bool currentVertHasX = false;
                    double pendingX = 0;
                    double lineX1 = 0, lineY1 = 0, lineX2 = 0, lineY2 = 0;

                    // Turns the current LINE or LWPOLYLINE into segments: consecutive polyline
                    // vertices give one segment each, so four vertices give three segments, and
                    // fewer than two vertices add nothing.
                    void EmitGeometry()
                    {
                        if (entType == "LWPOLYLINE" && verts.Count >= 2)
                        {
                            for (int k = 1; k < verts.Count; k++)
                            {
                                segs.Add(new Seg { X1 = verts[k - 1].X, Y1 = verts[k - 1].Y, X2 = verts[k].X, Y2 = verts[k].Y });
                            }
                            return;
                        }
                        if (entType == "LINE")
                        {
                            segs.Add(new Seg { X1 = lineX1, Y1 = lineY1, X2 = lineX2, Y2 = lineY2 });
                        }
                    }

                    // Runs when an entity ends and reads that entity's type and captured values,
                    // so it must be called before the next header overwrites them.
                    void FlushEntity()
                    {
                        // Only non-empty text is counted; TotalText includes labels that
                        // ClassifyLabel leaves uncategorised.
                        if ((entType == "MTEXT" || entType == "TEXT") && !string.IsNullOrEmpty(textVal))
                        {
                            s.TotalText++;
                            var hit = ClassifyLabel(textVal, hint, tx, ty, th);
                            if (hit != null) s.Hits.Add(hit);
                        }
                        else if (entType == "LWPOLYLINE" || entType == "LINE")
                        {
                            EmitGeometry();
                        }
                        // Vertex and line state is reset here, while text state is reset at each 0
                        // code in the loop.
                        verts.Clear();
                        currentVertHasX = false;
                        lineX1 = 0; lineY1 = 0; lineX2 = 0; lineY2 = 0;
                    }

                    // Reads the file strictly as code/value line pairs; end of file or a missing
                    // value line ends the loop.
                    while (true)
                    {
                        var codeLine = r.ReadLine();
                        if (codeLine == null) break;
                        var valueLine = r.ReadLine();
                        if (valueLine == null) break;
                        var code = codeLine.Trim();
                        var value = valueLine.Trim();

                        if (code == "0")
                        {
                            // The 0 code that ends an entity, including the ENDSEC of ENTITIES,
                            // flushes it while section still reads ENTITIES.
                            if (section == "ENTITIES") FlushEntity();
                            entType = value;
                            textVal = "";
                            tx = 0; ty = 0; th = 0;
                            // SECTION starts the wait for a name and ENDSEC closes the section;
                            // any other value is just the next entity type.
                            if (value == "SECTION") section = "?";
                            else if (value == "ENDSEC") section = "";
                        }
                        else if (section == "?" && code == "2")
                        {
                            section = value;
                        }
                        else if (section == "ENTITIES")
                        {
                            // Other group codes, and entities of other types, are skipped.
                            if (entType == "MTEXT" || entType == "TEXT")
                            {
                                switch (code)
                                {
                                    // Text is cleaned as it is read, so ClassifyLabel sees the
                                    // label without MTEXT codes.
                                    case "1": textVal = CleanMtextLabel(value); break;
                                    case "10": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tx); break;
                                    case "20": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ty); break;
                                    case "40": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out th); break;
                                }
                            }
                            else if (entType == "LWPOLYLINE")
                            {
                                if (code == "10")
                                {
                                    double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pendingX);
                                    currentVertHasX = true;
                                }
                                else if (code == "20" && currentVertHasX)
                                {
                                    // A 20 code without a preceding 10 is ignored, so a Y never
                                    // pairs with a stale X.
                                    double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var vy);
                                    verts.Add((pendingX, vy));
                                    currentVertHasX = false;
                                }
                            }
                            else if (entType == "LINE")
                            {
                                switch (code)
                                {
                                    case "10": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lineX1); break;
                                    case "20": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lineY1); break;
                                    case "11": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lineX2); break;
                                    case "21": double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lineY2); break;
                                }
                            }
                        }
                    }
                    // Flushes whatever entity was still open when the file ended without a final 0
                    // code.
                    FlushEntity();
                }

                // Duct heading: principal axis of the length-weighted direction tensor
                // of segments whose midpoints fall within a few text heights of the label.
                foreach (var hit in s.Hits)
                {
                    // Only duct size labels get a heading; other hits keep DirectionDeg and
                    // NearbySegmentCount at 0.
                    if (hit.Category != LabelCategory.RectDuct && hit.Category != LabelCategory.RoundDuct) continue;
                    // Four text heights with a floor of 0.5 drawing units: height 3 gives 12,
                    // while height 0.1 or a missing height gives 0.5.
                    double radius = Math.Max(0.5, 4.0 * hit.Height);
                    double radiusSq = radius * radius;
                    double sxx = 0, syy = 0, sxy = 0;
                    int nearby = 0;
                    // Every segment is checked for every duct label, so the work grows with labels
                    // times segments.
                    foreach (var seg in segs)
                    {
                        double mx = 0.5 * (seg.X1 + seg.X2);
                        double my = 0.5 * (seg.Y1 + seg.Y2);
                        double dx = mx - hit.X, dy = my - hit.Y;
                        // Segments are selected by midpoint only, so a long line passing the label
                        // with a distant midpoint is left out.
                        if (dx * dx + dy * dy > radiusSq) continue;
                        double vx = seg.X2 - seg.X1, vy = seg.Y2 - seg.Y1;
                        double len = seg.Length();
                        if (len < 1e-9) continue;
                        // Scaling the unit vector by the square root of the length makes each term
                        // in sxx, syy and sxy proportional to the length itself, so a 4-unit
                        // segment weighs four times a 1-unit one. Reversing a segment flips both
                        // components and leaves the sums unchanged, so only the axis matters.
                        double weight = Math.Sqrt(len);
                        double ux = vx / len * weight, uy = vy / len * weight;
                        sxx += ux * ux;
                        syy += uy * uy;
                        sxy += ux * uy;
                        nearby++;
                    }
                    hit.NearbySegmentCount = nearby;
                    // With fewer than three nearby segments the heading is reported as 0, the same
                    // value used for unknown.
                    if (nearby < 3)
                    {
                        hit.DirectionDeg = 0;
                        continue;
                    }
                    // Largest eigenvalue of the 2x2 tensor from its trace and determinant; (sxy,
                    // lambda - sxx) is an eigenvector for it.
                    double trace = sxx + syy;
                    double det = sxx * syy - sxy * sxy;
                    double disc = Math.Sqrt(Math.Max(0, trace * trace / 4.0 - det));
                    double lambda = trace / 2.0 + disc;
                    double ex = sxy, ey = lambda - sxx;
                    // The vector vanishes when sxy is 0 and sxx is the larger diagonal:
                    // all-horizontal segments of total length L give sxx L, syy 0, lambda L and
                    // the zero vector, so 0 degrees is set directly. All-vertical ones give sxx 0,
                    // lambda L, vector (0, L) and 90 degrees.
                    if (Math.Abs(ex) < 1e-9 && Math.Abs(ey) < 1e-9)
                    {
                        hit.DirectionDeg = 0;
                        continue;
                    }
                    // Atan2 returns -180 to 180; folding into [0, 180) reports an axis, so -45
                    // becomes 135.
                    double deg = Math.Atan2(ey, ex) * 180.0 / Math.PI;
                    if (deg < 0) deg += 180.0;
                    if (deg >= 180.0) deg -= 180.0;
                    hit.DirectionDeg = deg;
                }
            }
            catch (Exception ex)
            {
                s.Error = $"read: {ex.Message}";
            }
            return s;
        }

        /// <summary>
        /// Returns null for text that fits no pattern. Hint-specific duct or pipe patterns are
        /// tried first, then tags and room numbers for every hint; e.g. "36 x 12" on a MechDuctPlan
        /// gives RectDuct 36x12, but under Auto it is neither tag nor room number and returns null.
        /// </summary>
        private static LabelHit ClassifyLabel(string text, ContentHint hint, double x, double y, double h)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            if (hint == ContentHint.MechDuctPlan)
            {
                var rect = RxRectDuct.Match(text);
                if (rect.Success)
                    return new LabelHit { Text = text, CanonicalSize = rect.Groups[1].Value + "x" + rect.Groups[2].Value, Category = LabelCategory.RectDuct, X = x, Y = y, Height = h };
                var round = RxRoundDuct.Match(text);
                if (round.Success)
                    return new LabelHit { Text = text, CanonicalSize = round.Groups[1].Value + "\"ø", Category = LabelCategory.RoundDuct, X = x, Y = y, Height = h };
            }
            if (hint == ContentHint.MechPipingPlan)
            {
                var pipe = RxPipeDia.Match(text);
                if (pipe.Success)
                    return new LabelHit { Text = text, CanonicalSize = pipe.Groups[1].Value + "\"", Category = LabelCategory.PipeDiameter, X = x, Y = y, Height = h };
            }
            var tag = RxTagRef.Match(text);
            // Tags longer than 8 characters are refused even when the pattern fits, e.g.
            // ABCD-12345 at 10 characters.
            if (tag.Success && text.Length <= 8)
                return new LabelHit { Text = text, CanonicalSize = tag.Groups[1].Value, Category = LabelCategory.EquipmentTag, X = x, Y = y, Height = h };
            var room = RxRoomNum.Match(text);
            if (room.Success)
                return new LabelHit { Text = text, CanonicalSize = room.Groups[1].Value, Category = LabelCategory.RoomNumber, X = x, Y = y, Height = h };
            return null;
        }

        /// <summary>Format a value in inches into Revit-style "X'-Y\"" string. Used by
        /// chat-facing JSON so the model gets human-readable level offsets directly.
        /// Round to the nearest inch.</summary>
        private static string FormatFeetInches(double inches)
        {
            // Splits the absolute value into feet and inches, rounds the inch part with halves
            // going up, then carries 12 inches into a foot. E.g. 150.6 gives 12 ft and 6.6 in,
            // shown as 12'-7"; 143.7 rounds 11.7 to 12 in and carries to 12'-0"; -18 gives -1'-6".
            int sign = inches < 0 ? -1 : 1;
            double absIn = Math.Abs(inches);
            int ft = (int)(absIn / 12.0);
            double remainIn = absIn - ft * 12;
            int whole = (int)remainIn;
            double frac = remainIn - whole;
            string frac128 = "";
            if (frac >= 0.5) whole += 1; // round up
            if (whole >= 12) { ft += 1; whole -= 12; }
            string fwSign = sign < 0 ? "-" : "";
            return $"{fwSign}{ft}'-{whole}\"{frac128}".TrimEnd();
        }

        /// <summary>
        /// Flattens a DxfSummary into the chat-facing JObject; a JObject keeps insertion order, so
        /// the histogram and layer objects list the largest counts first.
        /// </summary>
        public static JObject SummaryToJson(DxfSummary s)
        {
            var jo = new JObject
            {
                ["filePath"] = s.FilePath,
                ["viewName"] = s.ViewName,
                ["totalLines"] = s.TotalLines,
                ["error"] = s.Error,
            };
            var hist = new JObject();
            foreach (var kv in s.EntityHistogram.OrderByDescending(p => p.Value)) hist[kv.Key] = kv.Value;
            jo["entityHistogram"] = hist;
            var lcs = new JObject();
            foreach (var kv in s.LayerEntityCounts.OrderByDescending(p => p.Value)) lcs[kv.Key] = kv.Value;
            jo["layerCounts"] = lcs;
            // Block rows carry counts and the first instance's position but not the Positions list
            // or rotation, keeping the payload small.
            var blocks = new JArray();
            foreach (var b in s.Blocks)
            {
                blocks.Add(new JObject
                {
                    ["blockName"] = b.BlockName,
                    ["family"] = b.Family,
                    ["type"] = b.Type,
                    ["elementId"] = b.ElementId,
                    ["viewName"] = b.ViewName,
                    ["count"] = b.Count,
                    ["layer"] = b.Layer,
                    ["sampleX"] = b.SampleX,
                    ["sampleY"] = b.SampleY,
                });
            }
            jo["blocks"] = blocks;

            // Element roll-up — one entry per ElementGuess bucket summed across blocks
            // in that bucket, with per-type counts.
            var byCategory = s.Elements.GroupBy(e => e.Category);
            // Each category total sums block Counts, with types grouped by type name inside it;
            // e.g. two Duct blocks with counts 5 and 3 give one Duct entry with count 8. Blocks
            // whose name did not fit BlockNameRegex have a null type and group together.
            var elementRollup = byCategory.OrderByDescending(g => g.Sum(e => e.Count)).Select(g => new JObject
            {
                ["category"] = g.Key.ToString(),
                ["count"] = g.Sum(e => e.Count),
                ["types"] = new JArray(g.GroupBy(e => e.Type).OrderByDescending(t => t.Sum(e => e.Count)).Select(t => new JObject
                {
                    ["type"] = t.Key,
                    ["count"] = t.Sum(e => e.Count),
                })),
            });
            jo["elementRollup"] = new JArray(elementRollup);

            // Levels — small dedup'd list. Drawing-unit elevation plus a feet/inches
            // display string the chat can drop straight into Revit feedback. Useful for
            // multi-level plans.
            if (s.LevelHeads != null && s.LevelHeads.Count > 0)
            {
                // Dedup by rounding to the whole inch so labels for the same level
                // collapse into one entry.
                var deduped = s.LevelHeads
                    .Select(lh => lh.YInches)
                    .Select(y => Math.Round(y, 0)) // inches — collapse fractional drift
                    .GroupBy(y => y)
                    .Select(g => g.Average())      // average within a half-inch cluster
                    .OrderBy(y => y)
                    .ToList();
                // Values are rounded to whole inches before grouping, so each group holds equal
                // values and its average is that rounded value: 119.6 and 120.3 both become 120
                // and give one level. Math.Round sends halves to the even neighbour by default, so
                // 120.5 also becomes 120.
                var levelsArray = new JArray();
                foreach (var yIn in deduped)
                {
                    // Each level is written in inches, in feet and as a rounded feet-inches
                    // string.
                    levelsArray.Add(new JObject
                    {
                        ["yInches"] = yIn,
                        ["feet"] = yIn / 12.0,
                        ["display"] = FormatFeetInches(yIn),
                    });
                }
                // The levels and grids keys are added only when there is something to list, so
                // consumers must handle their absence.
                jo["levels"] = levelsArray;
            }

            // Grids — name + world position. Same dedup discipline as levels: many
            // exports duplicate grid heads, so collapse same-name entries at the same
            // rounded position.
            if (s.Grids != null && s.Grids.Count > 0)
            {
                var gridsArray = new JArray();
                // Grid heads with the same name and the same position rounded to whole units keep
                // only the first; the rest are sorted by name with ordinal, case-insensitive
                // comparison, so "10" sorts before "2".
                foreach (var g in s.Grids.GroupBy(gg => gg.Name + "|" + Math.Round(gg.X, 0) + "|" + Math.Round(gg.Y, 0))
                                          .Select(grp => grp.First())
                                          .OrderBy(gg => gg.Name, StringComparer.OrdinalIgnoreCase))
                {
                    gridsArray.Add(new JObject
                    {
                        ["name"] = g.Name,
                        ["x"] = g.X,
                        ["y"] = g.Y,
                    });
                }
                jo["grids"] = gridsArray;
            }

            return jo;
        }

        /// <summary>
        /// Serialises a ClassifiedFile field for field; Role and Hint are written as enum names and
        /// unset sheet fields as JSON null.
        /// </summary>
        public static JObject ClassifiedToJson(ClassifiedFile c)
        {
            return new JObject
            {
                ["path"] = c.Path,
                ["name"] = c.Name,
                ["sizeBytes"] = c.SizeBytes,
                ["extension"] = c.Extension,
                ["role"] = c.Role.ToString(),
                ["reason"] = c.Reason,
                ["sheetName"] = c.SheetName,
                ["sheetNumber"] = c.SheetNumber,
                ["hint"] = c.Hint.ToString(),
            };
        }
    }
}
