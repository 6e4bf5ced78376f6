#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    public class FamilyLibraryService
    {
        private readonly Document _doc;
        public static readonly string CacheRoot = Path.Combine(App.UserDataDir, "Families");

        // User-configurable family library folder
        public static string UserFamilyFolder { get; set; } = "";

        // Every member here dereferences _doc only at call time, so the ctor is safe.
        public FamilyLibraryService(Document doc)
        {
            // The document is stored but not touched here. Only the cache folders are created, so
            // construction works without an open transaction.
            _doc = doc;
            EnsureCacheFolder();
        }

        public static string ProjectExportDir => Path.Combine(CacheRoot, "FromProject");
        public static string DownloadDir => Path.Combine(CacheRoot, "Downloaded");
        public static string UpgradedDir => Path.Combine(CacheRoot, "Upgraded");

        // ══════════════════════════════════════════════════════════════════════
        // Known family catalogue — official download links by manufacturer
        // All sourced from official product pages / BIM CONTENT links
        // Bell & Gossett = B&G Brand, part of Xylem. RFA files require
        // ESP-Systemwize account (free sign-up). URLs point to the B&G
        // Brand section of Xylem's website where BIM content is listed.
        // ══════════════════════════════════════════════════════════════════════

        static string _libraryRoot = @"O:\Revit Development\FentaRel-Revit Family Browser\Library";
        public static string BundledLibraryRoot { get => _libraryRoot; set => _libraryRoot = value; }

        static string _masterDbRoot = "";
        public static string MasterDatabaseRoot { get => _masterDbRoot; set => _masterDbRoot = value; }
        public static List<FamilyCatalogEntry> GetCatalog()
        {
            return new List<FamilyCatalogEntry>
            {
                // ── Taco — Suction Diffuser (official BIM revit page) ──
                new()
                {
                    Type = ComponentType.SuctionDiffuser, Manufacturer = "Taco",
                    ProductName = "Taco Suction Diffuser (SD Series)",
                    WebUrl = "https://www.tacocomfort.com/product/suction-diffuser/",
                    RequiresAuth = false,
                    Notes = "Download RFA from product page — BIM section"
                },

                // ── Taco — Air Separator (official BIM revit page) ──
                new()
                {
                    Type = ComponentType.AirSeparator, Manufacturer = "Taco",
                    ProductName = "Taco 4900 Series Air Separator",
                    WebUrl = "https://www.tacocomfort.com/product/4900-series-air-separator/",
                    RequiresAuth = false,
                    Notes = "Download RFA from product page — BIM section"
                },

                // ── Taco — Expansion Tank (official BIM revit page) ──
                new()
                {
                    Type = ComponentType.ExpansionTank, Manufacturer = "Taco",
                    ProductName = "Taco CBX Expansion Tank",
                    WebUrl = "https://www.tacocomfort.com/product/cbx-expansion-tank/",
                    RequiresAuth = false,
                    Notes = "Download RFA from product page — BIM section"
                },

                // ── Bell & Gossett — Triple Duty Valve (B&G Brand — Xylem) ──
                new()
                {
                    Type = ComponentType.TripleDutyValve, Manufacturer = "Bell & Gossett",
                    ProductName = "B&G Triple Duty Valve",
                    WebUrl = "https://www.xylem.com/en-us/brands/bell-and-gossett/",
                    RequiresAuth = true,
                    Notes = "Requires ESP-Systemwize account — search 'Triple Duty Valve'"
                },

                // ── Bell & Gossett — Suction Diffuser ──
                new()
                {
                    Type = ComponentType.SuctionDiffuser, Manufacturer = "Bell & Gossett",
                    ProductName = "B&G Suction Diffuser",
                    WebUrl = "https://www.xylem.com/en-us/brands/bell-and-gossett/",
                    RequiresAuth = true,
                    Notes = "Requires ESP-Systemwize account — search 'Suction Diffuser'"
                },

                // ── Bell & Gossett — Balancing Valve ──
                new()
                {
                    Type = ComponentType.BalancingValve, Manufacturer = "Bell & Gossett",
                    ProductName = "B&G Circuit Setter Plus",
                    WebUrl = "https://www.xylem.com/en-us/brands/bell-and-gossett/",
                    RequiresAuth = true,
                    Notes = "Requires ESP-Systemwize account — search 'Circuit Setter'"
                },

                // ── Bell & Gossett — Air Separator ──
                new()
                {
                    Type = ComponentType.AirSeparator, Manufacturer = "Bell & Gossett",
                    ProductName = "B&G Rolairtrol Air Separator",
                    WebUrl = "https://www.xylem.com/en-us/brands/bell-and-gossett/",
                    RequiresAuth = true,
                    Notes = "Requires ESP-Systemwize account — search 'Rolairtrol'"
                },

                // ── Caleffi — PRV (official catalogue) ──
                new()
                {
                    Type = ComponentType.PressureReducingValve, Manufacturer = "Caleffi",
                    ProductName = "Caleffi 535H PRV (High Performance)",
                    WebUrl = "https://www.caleffi.com/usa/en-us/catalogue",
                    RequiresAuth = false,
                    Notes = "Search catalogue for '535H' — BIM files in product details"
                },

                // ── Caleffi — Balancing Valve ──
                new()
                {
                    Type = ComponentType.BalancingValve, Manufacturer = "Caleffi",
                    ProductName = "Caleffi 132 Balancing Valve",
                    WebUrl = "https://www.caleffi.com/usa/en-us/catalogue",
                    RequiresAuth = false,
                    Notes = "Search catalogue for '132' — BIM files in product details"
                },

                // ── Caleffi — Air Separator (DISCAL) ──
                new()
                {
                    Type = ComponentType.AirSeparator, Manufacturer = "Caleffi",
                    ProductName = "Caleffi DISCAL Air Separator",
                    WebUrl = "https://www.caleffi.com/usa/en-us/catalogue",
                    RequiresAuth = false,
                    Notes = "Search catalogue for 'DISCAL' — BIM files in product details"
                },

                // ── Caleffi — Strainer ──
                new()
                {
                    Type = ComponentType.Strainer, Manufacturer = "Caleffi",
                    ProductName = "Caleffi 567 Y-Strainer",
                    WebUrl = "https://www.caleffi.com/usa/en-us/catalogue",
                    RequiresAuth = false,
                    Notes = "Search catalogue for '567' — BIM files in product details"
                },

                // ── Caleffi — Expansion Tank ──
                new()
                {
                    Type = ComponentType.ExpansionTank, Manufacturer = "Caleffi",
                    ProductName = "Caleffi 557 Expansion Vessel",
                    WebUrl = "https://www.caleffi.com/usa/en-us/catalogue",
                    RequiresAuth = false,
                    Notes = "Search catalogue for '557' — BIM files in product details"
                },

                // ── Victaulic — Butterfly Valve ──
                new()
                {
                    Type = ComponentType.ButterflyValve, Manufacturer = "Victaulic",
                    ProductName = "Victaulic Series 761 Butterfly Valve",
                    WebUrl = "https://www.victaulic.com/bim-revit/",
                    RequiresAuth = true,
                    Notes = "Requires Victaulic Tools for Revit or website login"
                },

                // ── Victaulic — Check Valve ──
                new()
                {
                    Type = ComponentType.CheckValve, Manufacturer = "Victaulic",
                    ProductName = "Victaulic Series 716 Check Valve",
                    WebUrl = "https://www.victaulic.com/bim-revit/",
                    RequiresAuth = true,
                    Notes = "Requires Victaulic Tools for Revit or website login"
                },

                // ── Victaulic — Flex Coupling ──
                new()
                {
                    Type = ComponentType.FlexConnector, Manufacturer = "Victaulic",
                    ProductName = "Victaulic Flexible Coupling Style 77",
                    WebUrl = "https://www.victaulic.com/bim-revit/",
                    RequiresAuth = true,
                    Notes = "Requires Victaulic Tools for Revit or website login"
                },

                // ── Victaulic — Flange Adapter ──
                new()
                {
                    Type = ComponentType.Flange, Manufacturer = "Victaulic",
                    ProductName = "Victaulic Flange Adapter Style 741",
                    WebUrl = "https://www.victaulic.com/bim-revit/",
                    RequiresAuth = true,
                    Notes = "Requires Victaulic Tools for Revit or website login"
                },

                // ── Watts — PRV ──
                new()
                {
                    Type = ComponentType.PressureReducingValve, Manufacturer = "Watts",
                    ProductName = "Watts LFN223B PRV",
                    WebUrl = "https://www.watts.com/resources/bim-revit",
                    RequiresAuth = false,
                    Notes = "Search Watts BIM library for 'LFN223B'"
                },

                // ── Watts — Strainer ──
                new()
                {
                    Type = ComponentType.Strainer, Manufacturer = "Watts",
                    ProductName = "Watts 77F-DI Y-Strainer",
                    WebUrl = "https://www.watts.com/resources/bim-revit",
                    RequiresAuth = false,
                    Notes = "Search Watts BIM library for '77F-DI'"
                },

                // ── Watts — Check Valve ──
                new()
                {
                    Type = ComponentType.CheckValve, Manufacturer = "Watts",
                    ProductName = "Watts 007 Check Valve",
                    WebUrl = "https://www.watts.com/resources/bim-revit",
                    RequiresAuth = false,
                    Notes = "Search Watts BIM library for 'check valve'"
                },

                // ── Watts — Gate Valve ──
                new()
                {
                    Type = ComponentType.GateValve, Manufacturer = "Watts",
                    ProductName = "Watts Gate Valve",
                    WebUrl = "https://www.watts.com/resources/bim-revit",
                    RequiresAuth = false,
                    Notes = "Search Watts BIM library for 'gate valve'"
                },

                // ── Watts — Ball Valve ──
                new()
                {
                    Type = ComponentType.BallValve, Manufacturer = "Watts",
                    ProductName = "Watts FBV-3C Ball Valve",
                    WebUrl = "https://www.watts.com/resources/bim-revit",
                    RequiresAuth = false,
                    Notes = "Search Watts BIM library for 'FBV-3C'"
                },

                // ── Belimo — Control Valve ──
                new()
                {
                    Type = ComponentType.ControlValve, Manufacturer = "Belimo",
                    ProductName = "Belimo Pressure Independent CCV",
                    WebUrl = "https://www.belimo.com/en-us/products/find",
                    RequiresAuth = false,
                    Notes = "Search Belimo product finder for 'CCV' — download Revit files"
                },

                // ── Belimo — 6-Way Valve ──
                new()
                {
                    Type = ComponentType.ControlValve, Manufacturer = "Belimo",
                    ProductName = "Belimo 6-Way Characterized Control Valve",
                    WebUrl = "https://www.belimo.com/en-us/products/find",
                    RequiresAuth = false,
                    Notes = "Search Belimo product finder for '6-way' — download Revit files"
                },

                // ── Belimo — Butterfly Valve ──
                new()
                {
                    Type = ComponentType.ButterflyValve, Manufacturer = "Belimo",
                    ProductName = "Belimo Butterfly Valve + Actuator",
                    WebUrl = "https://www.belimo.com/en-us/products/find",
                    RequiresAuth = false,
                    Notes = "Search Belimo product finder for 'butterfly' — download Revit files"
                },

                // ── Generic — Temperature Sensor ──
                new()
                {
                    Type = ComponentType.TemperatureSensor, Manufacturer = "Generic",
                    ProductName = "Temperature Sensor (Thermowell)",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for 'temperature sensor' — free account required"
                },

                // ── Generic — Pressure Gauge ──
                new()
                {
                    Type = ComponentType.PressureGauge, Manufacturer = "Generic",
                    ProductName = "Pressure Gauge",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for 'pressure gauge' — free account required"
                },

                // ── Generic — Flow Switch ──
                new()
                {
                    Type = ComponentType.FlowSwitch, Manufacturer = "Generic",
                    ProductName = "Flow Switch / Paddle Type",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for 'flow switch' — free account required"
                },

                // ── Generic — Flow Meter ──
                new()
                {
                    Type = ComponentType.FlowMeter, Manufacturer = "Generic",
                    ProductName = "Flow Meter (Insertion / Ultrasonic)",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for 'flow meter' — free account required"
                },

                // ── Generic — Union ──
                new()
                {
                    Type = ComponentType.Union, Manufacturer = "Generic",
                    ProductName = "Pipe Union",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for 'pipe union' — free account required"
                },

                // ── Generic — Damper ──
                new()
                {
                    Type = ComponentType.Damper, Manufacturer = "Generic",
                    ProductName = "Round / Rectangular Damper",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for 'damper' — free account required"
                },

                // ── Generic — Equipment (chillers, AHUs, etc.) ──
                new()
                {
                    Type = ComponentType.Equipment, Manufacturer = "Generic",
                    ProductName = "Mechanical Equipment (Chillers, AHUs, etc.)",
                    WebUrl = "https://www.mepcontent.com/en-us",
                    RequiresAuth = true,
                    Notes = "Search MEPcontent for equipment category — free account required"
                }
            };
        }

        /// <summary>
        /// Build the full status list: catalog entries + project state + local cache.
        /// </summary>
        public List<FamilyStatusRow> GetAllStatuses()
        {
            var catalog = GetCatalog();
            var projectFamilies = GetProjectFamilyNames();
            var cached = GetCachedFamilies();

            // Types are ordered by enum name, not by display name, so the row order follows
            // identifiers such as "AirSeparator".
            var allTypes = catalog.Select(c => c.Type).Distinct().OrderBy(t => t.ToString()).ToList();
            var rows = new List<FamilyStatusRow>();

            foreach (var type in allTypes)
            {
                var row = new FamilyStatusRow
                {
                    Type = type,
                    TypeName = FormatTypeName(type),
                    AvailableSources = catalog.Where(c => c.Type == type).ToList()
                };

                // Check project first
                var inProject = FindInProject(type, projectFamilies);
                if (inProject != null)
                {
                    row.Status = FamilyStatus.Loaded;
                    row.FamilyName = inProject;
                    row.Source = "Revit Project";
                }
                else
                {
                    // Check local cache
                    var cachedMatch = FindInCache(type, cached);
                    if (cachedMatch != null)
                    {
                        row.Status = FamilyStatus.Cached;
                        row.FamilyName = cachedMatch.FileName;
                        row.Source = cachedMatch.Manufacturer ?? "Local Cache";
                    }
                    else
                    {
                        row.Status = FamilyStatus.Missing;
                        row.FamilyName = "—";
                        row.Source = "Not Available";
                    }
                }

                rows.Add(row);
            }

            return rows;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Project family scan
        // ══════════════════════════════════════════════════════════════════════

        private HashSet<string> GetProjectFamilyNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var symbols = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>();

                foreach (var sym in symbols)
                {
                    // Both family and type names are added, so the keyword match in FindInProject
                    // can hit either of them.
                    names.Add(sym.Family.Name);
                    names.Add(sym.Name);
                }
            }
            catch { /* ignore collector exceptions */ }
            return names;
        }

        /// <summary>
        /// Try to match a ComponentType to a project family by keyword search.
        /// </summary>
        private static string FindInProject(ComponentType type, HashSet<string> projectFamilies)
        {
            var terms = GetSearchTerms(type);

            // HashSet order is unspecified, so when several names match, the one reported is
            // arbitrary. Terms are already lower case, and the name is lowered to compare.
            foreach (var name in projectFamilies)
            {
                var lower = name.ToLowerInvariant();
                foreach (var term in terms)
                    if (lower.Contains(term)) return name;
            }
            return null;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Folder scanner — walk a root tree, detect families, match categories
        // The root can contain subfolders for categories, versions, locales, etc.
        // e.g.  Annin/Circulators/2025/Single_Impeller_In-Line_Backward_w_Shadow.rfa
        //       Adams/Pumps/2024/General/Booster_Pumps.rfa
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Recursively discover every .rfa file under <paramref name="rootPath"/>,
        /// de-duplicate by file name (prefer the newest Revit version folder), match to a
        /// ComponentType, and return the set — no need to know the folder layout
        /// in advance.
        /// </summary>
        public static List<CachedFamily> ScanFolderForFamilies(string rootPath = null)
        {
            // A null argument falls back to the configured folder. An empty or missing folder
            // yields an empty list rather than an error.
            rootPath = rootPath ?? UserFamilyFolder;
            var found = new List<CachedFamily>();
            if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath))
                return found;

            // ── Pass 1: discover ALL .rfa files under root (skip "Zipped Families") ──
            string[] allRfas;
            try
            {
                // One unreadable subfolder makes GetFiles throw for the whole tree, and the scan
                // then returns nothing.
                allRfas = Directory.GetFiles(rootPath, "*.rfa", SearchOption.AllDirectories);
            }
            catch { return found; }

            // Group by leaf filename (de-duplicate across version folders)
            var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in allRfas)
            {
                // Skip zipped duplicates that clutter some manufacturer folders
                if (path.IndexOf("Zipped Families", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Grouping is by stem without extension and ignores case, so "Valve.rfa" under
                // 2019 and "valve.rfa" under 2025 form one group.
                var stem = Path.GetFileNameWithoutExtension(path);
                if (!grouped.ContainsKey(stem))
                    grouped[stem] = new List<string>();
                grouped[stem].Add(path);
            }

            // ── Pass 2: for each unique stem, pick best file and match type ──
            foreach (var kvp in grouped)
            {
                var paths = kvp.Value;

                // Prefer the version closest to Revit 2025
                var best = PickBestRevitVersion(paths);
                var stem = Path.GetFileNameWithoutExtension(best);

                // Build a context string from parent folders:
                // e.g. "annin circulators 2025 single impeller in line backward w shadow"
                var folderContext = BuildFolderContext(rootPath, best);

                // Combine leaf name + folder context for keyword matching
                var leafLower  = stem.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
                // The stem and folder text are normalised the same way so that multi-word rules
                // such as "air separator" match "Air_Separator" or "air-separator".
                var fullText   = (folderContext + " " + leafLower).ToLowerInvariant()
                                                                   .Replace('_', ' ')
                                                                   .Replace('-', ' ');

                var type = MatchComponentType(fullText);
                var mfg  = ExtractManufacturer(fullText);

                found.Add(new CachedFamily
                {
                    Type = type ?? ComponentType.Equipment,
                    FileName = Path.GetFileName(best),
                    FilePath = best,
                    Manufacturer = mfg,
                    ProductName = stem.Replace('_', ' ').Replace('-', ' ')
                });
            }

            return found;
        }

        /// <summary>
        /// Recursively find all .rfa files under <paramref name="folderPath"/>
        /// and save a copy of each in the current Revit version into the
        /// Upgraded cache folder. Files already present there are skipped.
        ///
        /// When a family exists in multiple Revit version folders (e.g.,
        /// "family 2019/custom/elem.rfa" and "family 2025/custom/elem.rfa"),
        /// the copy in the newest Revit version folder is used.
        ///
        /// Returns (upgraded, alreadyUpgraded, failed, messages).
        /// </summary>
        public (int upgraded, int skipped, int failed, List<string> messages)
            UpgradeFamiliesToCache(string folderPath = null)
        {
            folderPath = folderPath ?? UserFamilyFolder;
            int upgraded   = 0, skipped = 0, failed = 0;
            var messages   = new List<string>();

            var allFamilies = ScanFolderForFamilies(folderPath);
            var upgradeDir = UpgradedDir;
            if (!Directory.Exists(upgradeDir)) Directory.CreateDirectory(upgradeDir);

            messages.Add($"Upgrading families from: {folderPath}");
            messages.Add($"Saving to: {upgradeDir}");

            var app = _doc.Application;

            foreach (var cf in allFamilies)
            {
                // The destination key is the stem only, so two sources with the same stem share
                // one upgraded file. The first one saved wins, and the others are skipped.
                var dest = Path.Combine(upgradeDir,
                    Path.GetFileNameWithoutExtension(cf.FilePath) + ".rfa");

                if (File.Exists(dest))
                {
                    // Already upgraded — skip
                    skipped++;
                    continue;
                }

                // Open the original family file
                Document fam = null;
                try
                {
                    // OpenDocumentFile converts an older-version file in memory. SaveAs then
                    // writes it in the running Revit version.
                    fam = app.OpenDocumentFile(cf.FilePath);
                    if (fam != null)
                    {
                        // Save a copy in the current Revit version
                        var opts = new SaveAsOptions { OverwriteExistingFile = true };
                        fam.SaveAs(dest, opts);
                        upgraded++;
                        messages.Add($"  Upgraded: {cf.FileName}");
                    }
                    else
                    {
                        failed++;
                        messages.Add($"  FAILED (null doc): {cf.FileName}");
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    messages.Add($"  FAILED: {cf.FileName} — {ex.Message}");
                }
                finally
                {
                    // Close(false) discards the in-memory document without saving over the source
                    // file. Errors during close are swallowed so that one bad file cannot end the
                    // loop.
                    try { fam?.Close(false); } catch { }
                }
            }

            messages.Add($"\nDone: {upgraded} upgraded, {skipped} already cached, {failed} failed");
            return (upgraded, skipped, failed, messages);
        }

        /// <summary>
        /// Make sure a family for each required ComponentType is in the project,
        /// loading missing ones from the Library folder tree (or the Upgraded cache).
        ///
        /// Steps:
        ///   1. ScanFolderForFamilies → find all RFAs + assign ComponentTypes
        ///   2. GetUpgradedFamilies   → upgraded cache entries replace folder entries of the same type
        ///   3. For each required type not yet in the project, load the matching RFA
        /// Returns (newLoaded, alreadyInProject, failed, messages).
        /// </summary>
        public (int newLoaded, int skipped, int failed, List<string> messages)
            LoadFamiliesForBuild(IEnumerable<ComponentType> requiredTypes,
                                 string folderPath = null)
        {
            folderPath = folderPath ?? UserFamilyFolder;
            var messages = new List<string>();

            // ── Scan the Library folder ──
            var folderFamilies = ScanFolderForFamilies(folderPath);
            // Upgraded cache entries replace folder entries of the same type
            foreach (var uc in GetUpgradedFamilies())
            {
                // Each upgraded entry replaces only the first folder entry of the same Type, and
                // the rest stay in the list. The first match wins at the FirstOrDefault lookup
                // below, so the upgraded copy takes precedence for that type.
                var idx = folderFamilies.FindIndex(s => s.Type == uc.Type);
                if (idx >= 0) folderFamilies[idx] = uc;
                else folderFamilies.Add(uc);
            }
            var projectNames = GetProjectFamilyNames();

            int newLoaded = 0, skipped = 0, failed = 0;

            messages.Add($"Scanned folder: {folderPath}");
            messages.Add($"Found {folderFamilies.Count} RFA file(s) (including upgraded cache)");

            foreach (var type in requiredTypes.Distinct())
            {
                // Pipe is skipped because pipes are system types, not loadable families.
                if (type == ComponentType.Pipe) continue;
                var typeName = FormatTypeName(type);

                // ── Already in project? ──
                var projName = FindInProject(type, projectNames);
                if (projName != null)
                {
                    skipped++;
                    messages.Add($"  {typeName}: already in project as '{projName}'");
                    continue;
                }

                // ── Find matching RFA in the Library folder scan ──
                var match = folderFamilies.FirstOrDefault(f => f.Type == type);
                if (match == null)
                {
                    failed++;
                    messages.Add($"  {typeName}: no RFA found in folder");
                    continue;
                }

                var stem = Path.GetFileNameWithoutExtension(match.FilePath);
                // FindInProject works by keyword and can miss a family whose name lacks the search
                // terms. This exact stem check catches a file that is already loaded under its own
                // name.
                if (projectNames.Contains(stem))
                {
                    skipped++;
                    messages.Add($"  {typeName}: '{stem}' already loaded");
                    continue;
                }

                // ── Load the matched file from disk ──
                bool loaded = false;
                string loadErr = null;
                try
                {
                    Family fam;
                    loaded = _doc.LoadFamily(match.FilePath, new FentaRelFamilyLoadOptions(), out fam);
                    if (loaded && fam != null)
                    {
                        newLoaded++;
                        // The loaded family's name is added to the set so that later types in this
                        // loop treat it as present.
                        projectNames.Add(fam.Name);
                        messages.Add($"  {typeName}: LOADED '{fam.Name}' from {match.FileName}");
                    }
                    else if (!loaded)
                    {
                        // Retry without load options — some families actually fail on first attempt.
                        Family fam2;
                        loaded = _doc.LoadFamily(match.FilePath, out fam2);
                        if (loaded && fam2 != null)
                        {
                            newLoaded++;
                            projectNames.Add(fam2.Name);
                            messages.Add($"  {typeName}: LOADED '{fam2.Name}' (retry)");
                        }
                        else
                        {
                            loadErr = "LoadFamily returned false";
                        }
                    }
                }
                catch (Exception ex)
                {
                    loadErr = ex.Message;
                }

                if (!loaded)
                {
                    failed++;
                    messages.Add($"  {typeName}: FAILED to load '{match.FileName}' — {loadErr ?? "unknown"}");
                }
            }

            return (newLoaded, skipped, failed, messages);
        }

        /// <summary>
        /// Scan the family folder tree, then load ALL families found there into
        /// the project regardless of whether they're currently needed.
        /// Already-loaded families are skipped automatically.
        /// Returns (loaded, alreadyInProject/failed) counts.
        /// </summary>
        public (int loaded, int failed) LoadAllFromFolder(string folderPath = null)
        {
            folderPath = folderPath ?? UserFamilyFolder;
            var allFound  = ScanFolderForFamilies(folderPath);
            // Always include upgraded cache
            foreach (var uc in GetUpgradedFamilies())
            {
                // This uses the same replace-by-first-Type rule as LoadFamiliesForBuild. Because
                // it works per type rather than per file, one folder family per matched type is
                // dropped from the bulk load, and the upgraded file is loaded in its place.
                var idx = allFound.FindIndex(s => s.Type == uc.Type);
                if (idx >= 0) allFound[idx] = uc;
                else allFound.Add(uc);
            }
            var projectNames = GetProjectFamilyNames();
            int loaded = 0, failed = 0;

            foreach (var cached in allFound)
            {
                var stemName = Path.GetFileNameWithoutExtension(cached.FilePath);
                if (projectNames.Contains(stemName))
                {
                    // Families already in the project by stem are counted under "failed", so the
                    // returned failed count mixes skips with real load errors.
                    failed++;  // counting already-present as "skipped"
                    continue;
                }

                try
                {
                    Family fam;
                    if (_doc.LoadFamily(cached.FilePath, new FentaRelFamilyLoadOptions(), out fam))
                    {
                        loaded++;
                        projectNames.Add(fam?.Name ?? stemName);
                    }
                    else
                    {
                        Family fam2;
                        if (_doc.LoadFamily(cached.FilePath, out fam2))
                            loaded++;
                        else
                            failed++;
                    }
                }
                catch { failed++; }
            }

            return (loaded, failed);
        }

        /// <summary>
        /// From a list of .rfa paths sharing the same leaf name, choose the one
        /// whose parent folder names the highest Revit year (2017–2025).
        /// Falls back to the first entry if nothing identifies as a version.
        /// </summary>
        private static string PickBestRevitVersion(List<string> candidates)
        {
            // For two or more paths, the version year is read from the whole directory path. The
            // first year found from 2025 downward is used, so "x/2019/y/2025" counts as 2025.
            if (candidates.Count == 1) return candidates[0];

            string best    = null;
            int    bestNum = 0;

            foreach (var p in candidates)
            {
                var folder  = (Path.GetDirectoryName(p) ?? "").ToLowerInvariant();
                int num     = 0;

                if      (folder.Contains("2025")) num = 2025;
                else if (folder.Contains("2024")) num = 2024;
                else if (folder.Contains("2023")) num = 2023;
                else if (folder.Contains("2022")) num = 2022;
                else if (folder.Contains("2021")) num = 2021;
                else if (folder.Contains("2020")) num = 2020;
                else if (folder.Contains("2019")) num = 2019;
                else if (folder.Contains("2018")) num = 2018;
                else if (folder.Contains("2017")) num = 2017;
                else                              num = 2000; // no version in folder name

                if (num > bestNum) { bestNum = num; best = p; }
            }

            return best ?? candidates[0];
        }

        /// <summary>
        /// Take the .rfa's parent folder path relative to the scan root and
        /// turn it into a space-separated string like "Annin Circulators 2025".
        /// Used as keyword context when matching to ComponentTypes.
        /// </summary>
        private static string BuildFolderContext(string root, string rfaPath)
        {
            try
            {
                var parent = Path.GetDirectoryName(rfaPath) ?? "";
                // This returns empty when the file sits directly in root. It assumes rfaPath
                // begins with root, which holds for paths produced by GetFiles on that root.
                if (parent.Length <= root.Length) return "";

                // Strip root prefix and turn separators into spaces
                var relative = parent.Substring(root.Length).Trim('\\', '/');
                return relative.Replace('\\', ' ').Replace('/', ' ');
            }
            catch { return ""; }
        }

        /// <summary>
        /// Match a filename to a ComponentType using the existing search term logic.
        /// Returns null if no match found.
        /// </summary>
        private static ComponentType? MatchComponentType(string fileName)
        {
            // Rules are tested top to bottom and the first hit returns, so the order decides the
            // type. For example "taco suction diffuser" returns SuctionDiffuser before the later
            // "diffuser" rule. A "flex coupling expansion joint" name returns FlexConnector before
            // "expansion" can map it to ExpansionTank.
            var text = fileName.ToLowerInvariant();

            // ── Order matters: most specific matches first to avoid
            //    generic terms like "union" / "pump" matching too early. ──

            if (text.Contains("suction diffuser")) return ComponentType.SuctionDiffuser;

            // Flex Connector — expansion joints / flexible coupling terms
            if (text.Contains("expansion joint") || text.Contains("doublesphere")
                || text.Contains("dynamic movement"))
                return ComponentType.FlexConnector;

            if (text.Contains("expansion tank")) return ComponentType.ExpansionTank;
            if (text.Contains("tank expansion")) return ComponentType.ExpansionTank;

            if (text.Contains("air separator"))  return ComponentType.AirSeparator;

            // Valves (specific to general)
            if (text.Contains("control valve") || text.Contains("vlv cont")) return ComponentType.ControlValve;
            if (text.Contains("butterfly valve") || text.Contains("butterfly")
                || text.Contains("vlv btfl") || text.Contains("btfl"))
                return ComponentType.ButterflyValve;
            if (text.Contains("gate valve") || text.Contains("vlv gate")
                || text.Contains("knife gate") || text.Contains("knife valve"))
                return ComponentType.GateValve;
            if (text.Contains("ball valve") || text.Contains("vlv ball")) return ComponentType.BallValve;
            if (text.Contains("check valve") || text.Contains("non return")
                || text.Contains("vic check") || text.Contains("swing check")
                || text.Contains("venturi check"))
                return ComponentType.CheckValve;
            if (text.Contains("multi purpose") || text.Contains("triple duty")
                || text.Contains("plus two"))
                return ComponentType.TripleDutyValve;
            if (text.Contains("balancing") || text.Contains("circuit setter"))
                return ComponentType.BalancingValve;
            // The leading space in " prv" requires a word break before the letters. It therefore
            // fails when "prv" begins the text, with no folder context in front of it.
            if (text.Contains("pressure reducing") || text.Contains(" prv")
                || text.Contains("pressure relief"))
                return ComponentType.PressureReducingValve;

            // Instruments
            if (text.Contains("pressure gauge") || text.Contains("manometer")) return ComponentType.PressureGauge;
            if (text.Contains("flow meter") || text.Contains("flowmeter")
                || text.Contains("orifice meter") || text.Contains("orifice"))
                return ComponentType.FlowMeter;
            if (text.Contains("flow switch")) return ComponentType.FlowSwitch;

            // Accessories
            if (text.Contains("flex connector") || text.Contains("flexible connector")
                || text.Contains("flex coupling"))
                return ComponentType.FlexConnector;
            if (text.Contains("y strainer") || text.Contains("strainer") || text.Contains("ystrainer"))
                return ComponentType.Strainer;
            if (text.Contains("temperature") || text.Contains("thermowell")
                || text.Contains("thermometer"))
                return ComponentType.TemperatureSensor;
            if (text.Contains("flange adapter") || text.Contains("vic flange"))
                return ComponentType.Flange;
            if (text.Contains("union port") || text.Contains("union ball"))
                return ComponentType.Union;

            // Ductwork
            if (text.Contains("damper")) return ComponentType.Damper;

            // ── Broader single-word terms ──
            if (text.Contains("diffuser"))       return ComponentType.SuctionDiffuser;
            if (text.Contains("separator"))      return ComponentType.AirSeparator;
            // The "joint" exclusion keeps expansion joints out of ExpansionTank when none of the
            // FlexConnector phrases above matched. A name with both words falls through to the
            // catch-all rules or returns null.
            if (text.Contains("expansion") && !text.Contains("joint"))  return ComponentType.ExpansionTank;

            // ── General equipment / catch-all groups ──
            // (Placed last — specific matches above always win first)
            if (text.Contains("circulator") || text.Contains("pump")) return ComponentType.Equipment;
            if (text.Contains("heat exchanger") || text.Contains("plate and frame")) return ComponentType.Equipment;
            if (text.Contains("buffer"))         return ComponentType.Equipment;
            if (text.Contains("vertical turbine")) return ComponentType.Equipment;
            if (text.Contains("flange"))         return ComponentType.Flange;
            if (text.Contains("union"))          return ComponentType.Union;

            return null;
        }

        /// <summary>
        /// Detect manufacturer from path segments.
        /// </summary>
        private static string ExtractManufacturer(string fileName)
        {
            var text = fileName.ToLowerInvariant();
            if (text.Contains("taco"))                      return "Taco";
            if (text.Contains("metraflex"))                 return "Metraflex";
            if (text.Contains("belimo"))                    return "Belimo";
            if (text.Contains("victaulic"))                 return "Victaulic";
            if (text.Contains("caleffi"))                  return "Caleffi";
            if (text.Contains("watts"))                    return "Watts";
            if (text.Contains("gossett"))                  return "Bell & Gossett";
            return "Generic";
        }

        private void EnsureCacheFolder()
        {
            try
            {
                if (!Directory.Exists(CacheRoot))
                    Directory.CreateDirectory(CacheRoot);
                // Each folder is checked separately, so a deleted subfolder is recreated on the
                // next construction.
                if (!Directory.Exists(ProjectExportDir))
                    Directory.CreateDirectory(ProjectExportDir);
                if (!Directory.Exists(DownloadDir))
                    Directory.CreateDirectory(DownloadDir);
                if (!Directory.Exists(UpgradedDir))
                    Directory.CreateDirectory(UpgradedDir);
            }
            catch { /* ignore folder creation failures */ }
        }

        /// <summary>
        /// Get upgraded RFA files from the Upgraded cache folder.
        /// </summary>
        public static List<CachedFamily> GetUpgradedFamilies()
        {
            var result = new List<CachedFamily>();
            try
            {
                if (!Directory.Exists(UpgradedDir)) return result;
                foreach (var file in Directory.GetFiles(UpgradedDir, "*.rfa"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    var lowerName = name.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
                    // Upgraded files lack folder context, so the stem alone goes through the
                    // ordered rules. The term-table guess runs only when no rule matches.
                    var type = MatchComponentType(lowerName) ?? GuessTypeFromFileName(name);
                    result.Add(new CachedFamily
                    {
                        Type = type ?? ComponentType.Equipment,
                        FileName = Path.GetFileName(file),
                        FilePath = file,
                        Manufacturer = ExtractManufacturer(lowerName),
                        ProductName = name.Replace('_', ' ').Replace('-', ' ')
                    });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Get all cached families from the cache root and its direct subfolders.
        /// </summary>
        public static List<CachedFamily> GetCachedFamilies()
        {
            var result = new List<CachedFamily>();
            try
            {
                if (!Directory.Exists(CacheRoot))
                    return result;

                // Search the root cache folder AND its direct subfolders
                var searchDirs = new List<string> { CacheRoot };
                searchDirs.AddRange(Directory.GetDirectories(CacheRoot));

                foreach (var dir in searchDirs)
                {
                    foreach (var file in Directory.GetFiles(dir, "*.rfa"))
                    {
                        var name = Path.GetFileNameWithoutExtension(file);
                        // Files directly in the root get "Local". Files in a subfolder take its
                        // name as the manufacturer, so "FromProject", "Upgraded" and "Downloaded"
                        // appear as manufacturers. Files deeper than one level are not listed.
                        var mfgFolder = dir == CacheRoot ? "Local" : Path.GetFileName(dir);
                        var type = GuessTypeFromFileName(name);
                        
                        result.Add(new CachedFamily
                        {
                            Type = type ?? ComponentType.Equipment,
                            FileName = Path.GetFileName(file),
                            FilePath = file,
                            Manufacturer = mfgFolder,
                            ProductName = name
                        });
                    }
                }
            }
            catch { /* ignore file access errors */ }
            return result;
        }

        /// <summary>
        /// Two-stage lookup: an exact Type match anywhere in the list beats a keyword hit, so the
        /// keyword pass only runs when no cached entry carries the type. Keyword hits test
        /// FileName, which includes the ".rfa" extension, and the first entry in list order wins.
        /// </summary>
        private static CachedFamily FindInCache(
            ComponentType type, List<CachedFamily> cached)
        {
            // Direct type match first
            var directMatch = cached.FirstOrDefault(c => c.Type == type);
            if (directMatch != null) return directMatch;

            // Keyword fallback: match family filename against known search terms
            var terms = GetSearchTerms(type);
            foreach (var c in cached)
            {
                var nameLower = c.FileName.ToLowerInvariant();
                foreach (var term in terms)
                    if (nameLower.Contains(term.ToLowerInvariant()))
                        return c;
            }

            return null;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Import RFA into cache from a user-selected file
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Copy a local .rfa into the cache root, or into a manufacturer subfolder
        /// (e.g. "Taco") when <paramref name="manufacturer"/> is given. Created if missing.
        /// Returns destination path. Throws InvalidOperationException on failure.
        /// </summary>
        public string ImportToCache(string sourceRfaPath, string manufacturer = null)
        {
            EnsureCacheFolder();
            var cacheDir = CacheRoot;
            if (!string.IsNullOrEmpty(manufacturer))
            {
                // The manufacturer text is sanitised so it always forms a single folder name
                // directly under CacheRoot.
                cacheDir = Path.Combine(CacheRoot, SanitizeFolderName(manufacturer));
                if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);
            }

            var destName = Path.GetFileName(sourceRfaPath);
            var dest = Path.Combine(cacheDir, destName);
            try
            {
                // An existing cached file of the same name is overwritten. A null or bad source
                // path throws here and is wrapped in the error.
                File.Copy(sourceRfaPath, dest, overwrite: true);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to copy '{destName}' to cache: {ex.Message}", ex);
            }
            return dest;
        }

        /// <summary>Remove a cached family file. Non-destructive to project.</summary>
        public static bool RemoveFromCache(string cachedFilePath)
        {
            try
            {
                if (File.Exists(cachedFilePath))
                {
                    File.Delete(cachedFilePath);
                    return true;
                }
            }
            catch { }
            return false;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Load a cached family into the current project
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Load a family from a local .rfa file into this project. Must be
        /// called on the Revit UI thread (inside ExternalEvent.Run). Returns
        /// true if the family is in the project after the call
        /// — whether newly loaded OR already loaded from a previous session.
        /// False when the file is missing, the load throws, or the load is
        /// rejected and no family of that name is in the project.
        /// </summary>
        public bool LoadFamilyIntoProject(string rfaPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(rfaPath)) { error = "Empty path."; return false; }
            if (!File.Exists(rfaPath)) { error = $"File not found: {rfaPath}"; return false; }

            try
            {
                // IFamilyLoadOptions tells Revit to OVERWRITE parameters with
                // the family's shipped values instead of preserving existing
                // project overrides.
                Family loaded;
                var ok = _doc.LoadFamily(rfaPath,
                    new FentaRelFamilyLoadOptions(), out loaded);
                // LoadFamily returns false when a family of that name is already present and
                // nothing changed. That case is handled as success below.
                if (ok) return true;

                // The family may already be in the project from an earlier
                // load (refresh, retry, re-run). Treat that as success.
                var famName = Path.GetFileNameWithoutExtension(rfaPath);
                var existing = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Any(f => string.Equals(f.Name, famName, StringComparison.OrdinalIgnoreCase));
                if (existing) return true;

                error = "Revit rejected the family — likely authored in a newer Revit version, " +
                        "or the .rfa is corrupt.";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Back-compat overload for callers that don't need the detail.</summary>
        public bool LoadFamilyIntoProject(string rfaPath)
        {
            return LoadFamilyIntoProject(rfaPath, out _);
        }

        // ══════════════════════════════════════════════════════════════════════
        // Auto-Load pipeline — locate an RFA by family name across all known
        // roots, load it into the project, and (optionally) activate a specific
        // type.
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Find an RFA for <paramref name="familyName"/> by sweeping every known
        /// data root, load it into the project (idempotent — safe to call when
        /// the family is already loaded), then resolve a FamilySymbol by family
        /// name and (when supplied) type name. Prefers the copy with a sibling
        /// .txt manifest when present.
        ///
        /// Returns null if the family can't be found anywhere; populates
        /// <paramref name="error"/> with a short explanation.
        /// </summary>
        public FamilySymbol AutoLoadByName(string familyName, string typeName, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(familyName)) { error = "AutoLoadByName: familyName is empty."; return null; }

            // ── Already loaded? Resolve from collector first to avoid a redundant
            //    LoadFamily round trip. ──
            var existingSym = ResolveLoadedSymbol(familyName, typeName);
            if (existingSym != null && (string.IsNullOrEmpty(typeName)
                || string.Equals(existingSym.Name, typeName, StringComparison.OrdinalIgnoreCase)))
                return existingSym;

            // ── Sweep roots for a matching .rfa. The bundled library is searched first. ──
            string rfaPath = null;
            foreach (var root in GetSearchRoots())
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                rfaPath = FindRfaByFamilyName(root, familyName);
                if (rfaPath != null) break;
            }

            if (rfaPath == null)
            {
                if (existingSym != null) return existingSym;
                error = $"AutoLoadByName: '{familyName}.rfa' not found in any configured library root.";
                return null;
            }

            // The manifest check uses the path chosen by FindRfaByFamilyName, which already
            // prefers a copy that has a sibling .txt.
            var manifestExists = File.Exists(Path.ChangeExtension(rfaPath, ".txt"));

            // ── Try named type first if a manifest exists and the .rfa carries the
            //    requested type — saves a resolve pass. Fall back to plain LoadFamily
            //    otherwise. ──
            try
            {
                if (manifestExists && !string.IsNullOrEmpty(typeName))
                {
                    // LoadFamilySymbol loads only the requested type. A newly loaded type may be
                    // inactive, and activation plus Regenerate is needed before the symbol can be
                    // placed.
                    if (_doc.LoadFamilySymbol(rfaPath, typeName, out var sym) && sym != null)
                    {
                        if (!sym.IsActive) { sym.Activate(); _doc.Regenerate(); }
                        return sym;
                    }
                }

                // The return value is ignored on purpose. A false result usually means the family
                // is already present, and the resolve below decides success.
                _doc.LoadFamily(rfaPath, new FentaRelFamilyLoadOptions(), out _);
                var resolved = ResolveLoadedSymbol(familyName, typeName);
                if (resolved != null) return resolved;

                // This is reached when no symbol of that family exists after the load. When
                // typeName matches no type, ResolveLoadedSymbol falls back to the first type of
                // the family instead.
                error = $"AutoLoadByName: loaded '{familyName}' but type '{typeName}' not in family.";
                return null;
            }
            catch (Exception ex)
            {
                error = $"AutoLoadByName: {ex.Message}";
                return null;
            }
        }

        /// <summary>Convenience overload — drops the error out-parameter.</summary>
        public FamilySymbol AutoLoadByName(string familyName, string typeName)
        {
            return AutoLoadByName(familyName, typeName, out _);
        }

        /// <summary>
        /// Find any currently-loaded FamilySymbol whose family name matches
        /// (case-insensitive). When typeName is supplied, prefer exact match
        /// and fall back to family-only match.
        /// </summary>
        private FamilySymbol ResolveLoadedSymbol(string familyName, string typeName)
        {
            var matches = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s => string.Equals(s.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0) return null;

            if (!string.IsNullOrEmpty(typeName))
            {
                var exact = matches.FirstOrDefault(s =>
                    string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
            }
            // With no exact type match, the first collector hit is returned, so the caller may get
            // a different type than the one requested.
            return matches[0];
        }

        /// <summary>
        /// Library roots, searched in this order:
        ///   1. Bundled Library.
        ///   2. User Families (Settings-configured).
        ///   3. Master database root.
        ///   4. Local cache folders (ProjectExportDir, UpgradedDir, DownloadDir).
        /// </summary>
        private static IEnumerable<string> GetSearchRoots()
        {
            yield return BundledLibraryRoot;
            yield return UserFamilyFolder;
            yield return MasterDatabaseRoot;
            yield return ProjectExportDir;
            yield return UpgradedDir;
            yield return DownloadDir;
        }

        /// <summary>
        /// First .rfa under any search root whose filename stem contains
        /// <paramref name="hint"/>, or null if none.
        /// </summary>
        public string FindRfaByNameContains(string hint)
        {
            var matches = FindAllRfaByNameContains(hint, 1);
            return matches.Count > 0 ? matches[0] : null;
        }

        /// <summary>
        /// Up to <paramref name="max"/> .rfa paths across all search roots whose
        /// filename stem contains <paramref name="hint"/> (case-insensitive).
        /// </summary>
        public List<string> FindAllRfaByNameContains(string hint, int max = 25)
        {
            var results = new List<string>();
            if (string.IsNullOrWhiteSpace(hint)) return results;

            var needle = hint.Trim();
            foreach (var root in GetSearchRoots())
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(root, "*.rfa", SearchOption.AllDirectories))
                    {
                        var stem = Path.GetFileNameWithoutExtension(file);
                        if (stem != null && stem.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            results.Add(file);
                            // The search stops as soon as max results are found, so later roots
                            // are never walked once earlier roots supply enough matches.
                            if (results.Count >= max) return results;
                        }
                    }
                }
                catch { }
            }
            return results;
        }

        /// <summary>
        /// Find the first .rfa whose filename stem EXACTLY matches the given family name.
        /// Used by AutoLoadByName (which wants a specific family, not a fuzzy match).
        /// </summary>
        private static string FindRfaByFamilyName(string rootPath, string familyName)
        {
            if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath)) return null;
            try
            {
                // The family name is used as a search pattern, so '*' or '?' inside it would act
                // as wildcards.
                var files = Directory.GetFiles(rootPath, familyName + ".rfa",
                    SearchOption.AllDirectories);
                if (files.Length == 0) return null;

                // Prefer a copy that sits next to a same-named .txt manifest.
                foreach (var f in files)
                {
                    if (File.Exists(Path.ChangeExtension(f, ".txt"))) return f;
                }
                return files[0];
            }
            catch { return null; }
        }

        // ══════════════════════════════════════════════════════════════════════
        // Auto-load into project from the local cache
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Load every cached .rfa whose family isn't already in the project.
        /// Must run on Revit UI thread.
        /// Returns count of families loaded.
        /// </summary>
        public int AutoLoadMissingFamilies()
        {
            var projectNames = GetProjectFamilyNames();
            var cached = GetCachedFamilies();
            int loaded = 0;

            // For each cached family, check if its type family isn't already loaded
            foreach (var cf in cached)
            {
                var stemName = Path.GetFileNameWithoutExtension(cf.FilePath);
                if (projectNames.Contains(stemName))
                    continue;

                try
                {
                    Family fam;
                    if (_doc.LoadFamily(cf.FilePath, out fam))
                    {
                        loaded++;
                        projectNames.Add(stemName);
                    }
                }
                catch
                {
                    // Family might not load — skip silently
                }
            }

            return loaded;
        }

        /// <summary>
        /// Load only the specific families needed for a set of ComponentTypes.
        /// Checks cache for each needed type and loads if missing from project.
        /// Returns count of families loaded.
        /// </summary>
        public int AutoLoadForComponents(IEnumerable<ComponentType> requiredTypes)
        {
            var projectNames = GetProjectFamilyNames();
            var cached = GetCachedFamilies();
            int loaded = 0;

            foreach (var type in requiredTypes.Distinct())
            {
                // Check if family with this type is already in project
                var projName = FindInProject(type, projectNames);
                if (projName != null) continue;

                // Look for it in the cache
                var cf = FindInCache(type, cached);
                if (cf == null) continue;

                var famName = Path.GetFileNameWithoutExtension(cf.FilePath);
                if (projectNames.Contains(famName)) continue;

                try
                {
                    Family fam;
                    if (_doc.LoadFamily(cf.FilePath, out fam))
                    {
                        loaded++;
                        projectNames.Add(famName);
                    }
                }
                catch { }
            }

            return loaded;
        }

        /// <summary>
        /// Export all compatible families from the project to the cache
        /// for future offline use. Returns (exported, failed).
        /// </summary>
        public (int exported, int failed) ExportProjectFamiliesToCache()
        {
            EnsureCacheFolder();
            var exportDir = ProjectExportDir;
            if (!Directory.Exists(exportDir)) Directory.CreateDirectory(exportDir);

            var famList = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => IsMepFamily(f))
                .ToList();

            int exported = 0, failed = 0;

            foreach (var fam in famList)
            {
                try
                {
                    // Two family names that sanitise to the same text map to one file, and the
                    // second is then counted as already cached.
                    var safeName = SanitizeFolderName(fam.Name);
                    var savePath = Path.Combine(exportDir, safeName + ".rfa");

                    // An existing export file is never replaced and is counted as failed. A stale
                    // copy therefore stays until it is deleted.
                    if (File.Exists(savePath)) { failed++; continue; } // already cached

                    // EditFamily cannot run while a transaction is open on the project document.
                    // That exception is caught and counted as failed.
                    var famDoc = _doc.EditFamily(fam);
                    if (famDoc == null) { failed++; continue; }

                    try
                    {
                        var opts = new SaveAsOptions { OverwriteExistingFile = true };
                        famDoc.SaveAs(savePath, opts);
                        exported++;
                    }
                    finally
                    {
                        // The family document must be closed without saving in every case,
                        // otherwise an extra document stays open in the session.
                        famDoc.Close(false);
                    }
                }
                catch
                {
                    failed++;
                }
            }

            return (exported, failed);
        }

        /// <summary>
        /// Export a single family from the current project to the cache.
        /// Returns the cache path on success, null on failure.
        /// </summary>
        public string ExportSingleFamily(Family family, string subFolder = null)
        {
            EnsureCacheFolder();
            var dir = string.IsNullOrEmpty(subFolder)
                ? ProjectExportDir
                : Path.Combine(CacheRoot, SanitizeFolderName(subFolder));
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var safeName = SanitizeFolderName(family.Name);
            var savePath = Path.Combine(dir, safeName + ".rfa");

            try
            {
                var famDoc = _doc.EditFamily(family);
                if (famDoc == null) return null;

                try
                {
                    var opts = new SaveAsOptions { OverwriteExistingFile = true };
                    famDoc.SaveAs(savePath, opts);
                    return savePath;
                }
                finally
                {
                    famDoc.Close(false);
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool IsMepFamily(Family family)
        {
            if (family == null || !family.IsEditable) return false;
            var cat = family.FamilyCategory;
            if (cat == null) return false;

            // This compares the category id with built-in category values. Custom categories have
            // positive ids that never match these negative values.
            int catInt = (int)cat.Id.Value;
            // MEP-relevant built-in categories
            return catInt == (int)BuiltInCategory.OST_PipeAccessory
                || catInt == (int)BuiltInCategory.OST_PipeFitting
                || catInt == (int)BuiltInCategory.OST_MechanicalEquipment
                || catInt == (int)BuiltInCategory.OST_PlumbingFixtures
                || catInt == (int)BuiltInCategory.OST_PipeCurves
                || catInt == (int)BuiltInCategory.OST_DuctAccessory
                || catInt == (int)BuiltInCategory.OST_DuctFitting
                || catInt == (int)BuiltInCategory.OST_Sprinklers;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Download logic — files are at direct URLs on manufacturer websites
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Attempt to download a family RFA from its direct URL.
        /// Returns the local file path on success, or null if the entry has no
        /// direct URL or the download fails.
        /// </summary>
        public static string DownloadFamily(FamilyCatalogEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.DirectDownloadUrl))
                return null;

            try
            {
                var mfgFolder = Path.Combine(DownloadDir,
                    SanitizeFolderName(entry.Manufacturer ?? "Generic"));
                if (!Directory.Exists(mfgFolder))
                    Directory.CreateDirectory(mfgFolder);

                var fileName = SanitizeFolderName(entry.ProductName ?? entry.Type.ToString()) + ".rfa";
                var destPath = Path.Combine(mfgFolder, fileName);

                if (File.Exists(destPath))
                    return destPath; // already downloaded

                // The download goes to a ".part" file first. A broken transfer then never leaves a
                // partial file at the final path, which the existence check above would treat as
                // complete.
                var tempPath = destPath + ".part";
                try
                {
                    using (var client = new System.Net.Http.HttpClient())
                    {
                        client.DefaultRequestHeaders.UserAgent.ParseAdd(
                            "FentaRel-Revit-Plugin/1.0 (Family Library Downloader)");
                        client.Timeout = TimeSpan.FromSeconds(60);

                        // Blocking on .Result keeps the method synchronous on the calling thread
                        // for up to the 60 s timeout per request.
                        using (var response = client.GetAsync(entry.DirectDownloadUrl).Result)
                        {
                            response.EnsureSuccessStatusCode();

                            using (var contentStream = response.Content.ReadAsStreamAsync().Result)
                            using (var fileStream = File.Create(tempPath))
                            {
                                contentStream.CopyTo(fileStream);
                            }
                        }
                    }

                    // Reject files too small to be a valid RFA
                    var downloadedFile = new FileInfo(tempPath);
                    // Anything under 1 KB, such as an error page or an empty body, is discarded
                    // and reported as a failure.
                    if (downloadedFile.Length < 1024)
                    {
                        File.Delete(tempPath);
                        return null;
                    }

                    // Move into place
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tempPath, destPath);
                    return destPath;
                }
                catch
                {
                    // Clean up temp file on failure
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Download all missing families that have direct URLs.
        /// Returns (downloaded, skippedNoUrl, failed).
        /// </summary>
        public DownloadResult DownloadMissingFamilies()
        {
            var result = new DownloadResult();
            var catalog = GetCatalog();
            var projectFamilies = GetProjectFamilyNames();
            var cached = GetCachedFamilies();

            // Build a set of types to download: what's missing + what we can download
            var byType = catalog.GroupBy(c => c.Type);

            foreach (var group in byType)
            {
                var type = group.Key;
                var typeName = FormatTypeName(type);

                // If already available, skip
                if (FindInProject(type, projectFamilies) != null ||
                    FindInCache(type, cached) != null)
                {
                    result.AlreadyAvailable.Add(typeName);
                    continue;
                }

                // Try to download — try each entry for this type
                bool downloaded = false;
                // No entry in GetCatalog sets DirectDownloadUrl, so with this catalogue every
                // missing type ends up in NeedsBrowser.
                foreach (var entry in group.Where(e => !string.IsNullOrEmpty(e.DirectDownloadUrl)))
                {
                    var path = DownloadFamily(entry);
                    if (path != null)
                    {
                        result.Downloaded.Add($"{typeName} ({entry.Manufacturer})");
                        downloaded = true;
                        break;
                    }
                }

                if (!downloaded)
                {
                    var firstEntry = group.FirstOrDefault();
                    if (firstEntry != null)
                        result.NeedsBrowser.Add($"{typeName} — {firstEntry.Manufacturer}: {firstEntry.WebUrl}");
                    else
                        result.Failed.Add(typeName);
                }
            }

            return result;
        }

        /// <summary>
        /// Open a URL in the system default browser.
        /// </summary>
        public static void OpenInBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // UseShellExecute is required on .NET 8 so that a URL opens in the default
                // browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Open the family cache folder in Windows Explorer.
        /// </summary>
        public static void OpenCacheFolder()
        {
            try
            {
                if (!Directory.Exists(CacheRoot))
                    Directory.CreateDirectory(CacheRoot);
                // The folder is created first so that Explorer opens it rather than failing on a
                // missing path.
                Process.Start("explorer.exe", CacheRoot);
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════════════
        // Search term mapping
        // ══════════════════════════════════════════════════════════════════════

        private static List<string> GetSearchTerms(ComponentType type)
        {
            // Match project families by type name keywords
            return type switch
            {
                // Valves
                ComponentType.ButterflyValve => new() { "butterfly", "bfv" },
                ComponentType.GateValve       => new() { "gate valve", "gate" },
                ComponentType.BallValve       => new() { "ball valve", "ball" },
                ComponentType.CheckValve      => new() { "check valve", "check", "non-return" },
                ComponentType.ControlValve    => new() { "control valve", "control", "ccv", "picv", "ml122" },
                // Accessories
                ComponentType.Strainer        => new() { "strainer", "y-strainer", "basket" },
                ComponentType.FlexConnector   => new() { "flex", "flexible", "braided", "expansion joint", "expansion_joint", "doublesphere", "metraflex" },
                ComponentType.Flange          => new() { "flange" },
                ComponentType.Union           => new() { "union" },
                // Instruments
                ComponentType.TemperatureSensor => new() { "temperature", "thermowell", "thermometer" },
                ComponentType.PressureGauge    => new() { "pressure gauge", "gauge", "manometer" },
                ComponentType.FlowSwitch        => new() { "flow switch" },
                ComponentType.FlowMeter         => new() { "flow meter", "flowmeter" },
                // Manufacturer-specific
                ComponentType.SuctionDiffuser  => new() { "suction diffuser", "suction", "rsp", "taco suction" },
                ComponentType.BalancingValve   => new() { "balancing", "circuit setter" },
                ComponentType.AirSeparator     => new() { "air separator", "separator", "tangential", "act series", "taco air" },
                ComponentType.TripleDutyValve  => new() { "triple duty", "multi-purpose", "multi purpose", "plus two" },
                ComponentType.PressureReducingValve => new() { "pressure reducing", "prv" },
                ComponentType.ExpansionTank    => new() { "expansion tank", "expansion", "cbx", "taco tank", "taco expansion", "cx series", "ps series", "cw expansion" },
                ComponentType.Damper           => new() { "damper" },
                ComponentType.Equipment        => new() { "equipment", "chiller", "ahu", "pump", "boiler" },
                _ => new() { type.ToString().ToLowerInvariant() }
            };
        }

        private static ComponentType? GuessTypeFromFileName(string fileName)
        {
            var lower = fileName.ToLowerInvariant();

            // Collapse underscores / hyphens to spaces so "ball_valve" becomes "ball valve"
            var textSpaced = lower.Replace('_', ' ').Replace('-', ' ');

            // Enum order sets priority here: the first type whose term appears wins. Short terms
            // like "ball" or "check" can claim names meant for other types.
            foreach (ComponentType type in Enum.GetValues(typeof(ComponentType)))
            {
                // Skip Pipe and Equipment — those match too broadly
                if (type == ComponentType.Pipe || type == ComponentType.Equipment) continue;

                var terms = GetSearchTerms(type);
                foreach (var term in terms)
                {
                    var t = term.ToLowerInvariant();
                    // Both the raw and the spaced forms are tested, so hyphenated terms such as
                    // "y-strainer" and spaced ones both match.
                    if (lower.Contains(t) || textSpaced.Contains(t))
                        return type;
                }
            }
            return null;
        }

        public static string FormatTypeName(ComponentType type)
        {
            return type switch
            {
                ComponentType.ButterflyValve => "Butterfly Valve",
                ComponentType.GateValve => "Gate Valve",
                ComponentType.BallValve => "Ball Valve",
                ComponentType.CheckValve => "Check Valve",
                ComponentType.ControlValve => "Control Valve",
                ComponentType.Strainer => "Strainer",
                ComponentType.FlexConnector => "Flex Connector",
                ComponentType.Flange => "Flange",
                ComponentType.Union => "Union",
                ComponentType.TemperatureSensor => "Temperature Sensor",
                ComponentType.PressureGauge => "Pressure Gauge",
                ComponentType.FlowSwitch => "Flow Switch",
                ComponentType.FlowMeter => "Flow Meter",
                ComponentType.SuctionDiffuser => "Suction Diffuser",
                ComponentType.BalancingValve => "Balancing Valve",
                ComponentType.AirSeparator => "Air Separator",
                ComponentType.TripleDutyValve => "Triple Duty Valve",
                ComponentType.PressureReducingValve => "Pressure Reducing Valve",
                ComponentType.ExpansionTank => "Expansion Tank",
                ComponentType.Damper => "Damper",
                ComponentType.Equipment => "Equipment",
                _ => type.ToString()
            };
        }

        private static string SanitizeFolderName(string name)
        {
            // A null name throws here. The callers guard the download path with a "Generic"
            // fallback.
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

    }

    /// <summary>
    /// IFamilyLoadOptions implementation that tells Revit to ALWAYS overwrite
    /// family parameter values with the loaded family's shipped values, so
    /// re-loading a family that is already in the project proceeds instead of
    /// keeping the project's existing parameter values.
    /// </summary>
    internal class FentaRelFamilyLoadOptions : IFamilyLoadOptions
    {
        /// <summary>
        /// Returning true with overwrite set makes a reload of an existing family proceed. The
        /// project's edited parameter values are replaced by the file's values.
        /// </summary>
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            // Force parameter overwrite even if the family is already loaded.
            overwriteParameterValues = true;
            return true; // proceed with load
        }

        public bool OnSharedFamilyFound(
            Family sharedFamily,
            bool familyInUse,
            out FamilySource source,
            out bool overwriteParameterValues)
        {
            // Nested shared families are taken from the loaded file, not from the version already
            // in the project.
            source = FamilySource.Family;
            overwriteParameterValues = true;
            return true; // proceed with load
        }
    }
}
