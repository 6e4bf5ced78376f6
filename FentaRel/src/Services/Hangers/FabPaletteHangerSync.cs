using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Auto-populates the Hanger Catalog from the document's loaded fabrication profile.
    ///
    /// Walks <c>FabricationConfiguration</c>; for each part button, classifies it by its name,
    /// by its palette name, or, as a last resort, by creating a temporary
    /// <c>FabricationPart</c> in the active document and asking <c>IsAHanger()</c>. A
    /// <see cref="HangerCatalogEntry"/> is written for each match. Temp parts are
    /// deleted before the transaction rolls back, leaving no stray geometry.
    ///
    /// Run once per document. Re-running removes any prior fab-palette entries and re-imports
    /// so name aliases track profile changes.
    /// </summary>
    public static class FabPaletteHangerSync
    {
        public sealed class SyncReport
        {
            public int    ServicesScanned    { get; set; }
            public int    ButtonsScanned     { get; set; }
            public int    HangersByName      { get; set; }  // matched by button name or hanger palette name
            public int    HangersByPlacementTest { get; set; }  // matched placement-test only (different naming)
            public int    NonHangersSkipped  { get; set; }
            public int    PlacementFailed    { get; set; }
            public List<string> Notes        { get; set; } = new();
            public string FabProfileName     { get; set; }
            public int    TotalImported => HangersByName + HangersByPlacementTest;
        }

        /// <summary>
        /// Run the sync. Caller passes a document; we use it as the discovery host for
        /// temporary FabricationPart instances (Create() needs a live doc).
        /// </summary>
        public static SyncReport Sync(Document doc, HangerCatalog catalog = null)
        {
            var report = new SyncReport();
            if (doc is null)
            {
                report.Notes.Add("No document.");
                return report;
            }

            var cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
            if (cfg is null)
            {
                report.Notes.Add("No fabrication configuration loaded in this document.");
                return report;
            }

            report.FabProfileName = SafeFabProfileName(cfg);
            // When no catalog is passed in, the stored one is loaded so the sync adds to it
            // instead of starting empty.
            catalog = catalog ?? HangerCatalog.Load();

            // Find a level for temp placement — the lowest one.
            var levelId = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).FirstOrDefault();
            if (levelId is null)
            {
                report.Notes.Add("No levels in document — cannot place temp parts.");
                return report;
            }

            // Replace prior fab-palette entries (lets users re-run after editing the fab profile).
            int removed = catalog.RemoveBySource("fab-palette");
            if (removed > 0) report.Notes.Add($"Replaced {removed} stale fab-palette entries.");

            using var tx = new Transaction(doc, "Sync Hanger Palette (rollback)");
            tx.Start();

            foreach (var svc in cfg.GetAllServices())
            {
                report.ServicesScanned++;
                for (int p = 0; p < svc.PaletteCount; p++)
                {
                    string paletteName = "";
                    // A palette whose name cannot be read gets an empty name, which never counts
                    // as a hanger palette; its buttons can still match by name or placement.
                    try { paletteName = svc.GetPaletteName(p) ?? ""; } catch { }
                    bool paletteIsHangers = IsHangerPaletteName(paletteName);

                    int btnCount;
                    // A palette whose button count cannot be read is skipped whole, and its
                    // buttons are not counted as scanned.
                    try { btnCount = svc.GetButtonCount(p); } catch { continue; }

                    for (int b = 0; b < btnCount; b++)
                    {
                        report.ButtonsScanned++;
                        FabricationServiceButton btn;
                        try { btn = svc.GetButton(p, b); }
                        catch { report.PlacementFailed++; continue; }
                        // A null button counts as a placement failure, so PlacementFailed also
                        // covers buttons that could not be read, not only parts that refused
                        // creation.
                        if (btn is null) { report.PlacementFailed++; continue; }

                        // Three-step classification:
                        //  1. Discovery by name: the button name is classified by keywords;
                        //     fittings (tap, tee, gasket, transition, valve, etc.) come out as
                        //     "Other", clear hanger keywords (clevis, strut, trapeze, rod,
                        //     riser, etc.) give a category.
                        //  2. Discovery by palette: buttons in a palette whose name looks like
                        //     a hanger palette are imported as "Hanger".
                        //  3. Placement-test fallback: ask Revit's IsAHanger() on a temporary
                        //     part. Last resort only.
                        string byName = ClassifyButtonName(btn.Name);
                        // Any category other than "Other" is a confident keyword match, so the
                        // palette-name and placement tests are skipped for this button.
                        if (!string.Equals(byName, "Other", StringComparison.OrdinalIgnoreCase))
                        {
                            catalog.Upsert(BuildEntry(svc, btn, p, b, byName, paletteName, report.FabProfileName));
                            report.HangersByName++;
                            continue;
                        }

                        // Custom services name their palette buttons with part-number-style
                        // codes the keyword classifier can't read. Those are imported only
                        // when the palette itself looks like a hanger palette, so that
                        // generic/linear/shape services don't leak random shapes into the
                        // catalog.
                        if (paletteIsHangers)
                        {
                            catalog.Upsert(BuildEntry(svc, btn, p, b, "Hanger", paletteName, report.FabProfileName));
                            report.HangersByName++;
                            continue;
                        }

                        FabricationPart probe;
                        try
                        {
                            // Zero is passed as the creation index; the part lands on the lowest
                            // level, which is why that level is looked up before the transaction
                            // starts.
                            probe = FabricationPart.Create(doc, btn, 0, levelId.Id);
                        }
                        catch
                        {
                            // Some button types refuse single-click creation. Skip silently.
                            report.PlacementFailed++;
                            continue;
                        }
                        if (probe is null) { report.PlacementFailed++; continue; }

                        bool isHanger;
                        try { isHanger = probe.IsAHanger(); } catch { isHanger = false; }

                        if (isHanger)
                        {
                            catalog.Upsert(BuildEntry(svc, btn, p, b, "Hanger", paletteName, report.FabProfileName));
                            report.HangersByPlacementTest++;
                        }
                        else
                        {
                            report.NonHangersSkipped++;
                        }

                        // Deleting each probe as it goes keeps temp parts from piling up at the
                        // same spot while the scan runs; a failed delete is left to the rollback
                        // below.
                        try { doc.Delete(probe.Id); } catch { /* will be rolled back anyway */ }
                    }
                }
            }

            // Rolling back discards every temp part along with anything else the scan touched, so
            // the document is left as it was; the catalog is saved only after this, outside the
            // transaction.
            tx.RollBack();

            try { catalog.Save(); }
            catch (Exception ex) { report.Notes.Add($"Catalog save failed: {ex.Message}"); }
            return report;
        }

        /// <summary>
        /// Build the canonical ShapeId for a fab palette button. Used for self-consistent
        /// id construction only — lookups go through FabButtonIndex + FabServiceId, not
        /// the id. Name slugs can collide (e.g. 'X8' vs 'X 8' both slugging to 'X_8'),
        /// so the palette and button indices are appended to disambiguate.
        /// </summary>
        public static string MakeShapeId(string serviceName, string buttonName, int p, int b)
        {
            // Example: service "Pipe Hangers", button "Clevis 4\"", palette 2, button 5 gives
            // FAB_PIPE_HANGERS_CLEVIS_4_P2B5.
            string svc  = Slug(serviceName);
            string btn  = Slug(buttonName);
            // p + b suffix guarantees uniqueness within a service even if slugs collide.
            return $"FAB_{svc}_{btn}_P{p}B{b}".ToUpperInvariant();
        }

        private static readonly Regex _slugRx =
            new Regex(@"[^A-Za-z0-9]+", RegexOptions.Compiled);

        private static string Slug(string s)
        {
            if (string.IsNullOrEmpty(s)) return "X";
            // Runs of non-alphanumerics collapse to one underscore and edge underscores are
            // dropped; a name with no letters or digits falls back to "X".
            var slug = _slugRx.Replace(s, "_").Trim('_');
            // Slugs are capped at 32 characters, so two long names sharing a prefix produce the
            // same slug and rely on the P/B suffix.
            if (slug.Length > 32) slug = slug.Substring(0, 32);
            return string.IsNullOrEmpty(slug) ? "X" : slug;
        }

        /// <summary>
        /// Keyword-based discovery over the lower-cased button name. Fitting keywords and
        /// standalone tap/tee forms short-circuit to "Other"; then clear hanger terms
        /// (clevis, riser, trapeze, rod) claim their category; otherwise a function noun
        /// is required and cross-section keywords pick "Strap" or "Strut".
        /// </summary>
        private static string ClassifyButtonName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Other";
            string n = name.ToLowerInvariant();

            // Step 1: detect ANY keyword that signals 'this is definitely not a hanger'.
            // Even if the button name also says 'clamp' or 'rnd', these keywords mean the
            // button is a fabrication fitting that happens to be in the HGR palette.
            if (ContainsAny(n,
                // Connection / joint types
                "gasket", "transition", "connection", "panel", "valve", "damper",
                "boot", "elbow", "reducer", "o-let", "o let", "press", "plate",
                "flange", "coupling", "nipple", "union", "filter", "strainer",
                "bushing", "plug", "cleanout", "spigot", "spun", "wye", "cross"))
            {
                return "Other";
            }
            // Tap and tee fittings are excluded as well, including combined
            // 'tap and clamp' / 'tee and clamp' buttons.
            if (n.Contains(" tap") || n.StartsWith("tap "))  return "Other";
            if (n.Contains(" tee") || n.StartsWith("tee "))  return "Other";

            // Step 2: positive classification — known hanger terminology.
            if (n.Contains("clevis")) return "Clevis";
            if (n.Contains("riser"))  return "Riser Clamp";
            // Trapeze is filed under "Strut" because trapeze hangers are built from strut channel.
            if (n.Contains("trapeze")) return "Strut";

            // Bare-rod hangers: 'rod' only counts as a separate word.
            if (n.Contains("all-thread") || n.Contains("allthread") || n.Contains("threaded rod")) return "Rod";
            // The space checks stop "rod" inside words such as "product" from matching; a name
            // that is exactly "rod" matches none of these.
            if (n.Contains(" rod") || n.StartsWith("rod ") || n.EndsWith(" rod")) return "Rod";

            // Function noun is required — without one of these the button is something else.
            if (!ContainsAny(n, "hanger", "support", "clamp", "bracket", "strut",
                                "saddle hanger"))
            {
                return "Other";
            }

            // Cross-section detection: round pipe vs rectangular duct/trapeze.
            bool roundish = ContainsAny(n, "round", " rnd", "rnd ", "circular",
                                            "strap", "band", "loop", "ring", "gripple",
                                            "split ring");
            // "strut" here means a name like "strut clamp" passes the noun check above and lands
            // in "Strut" unless a round marker wins.
            bool rectish  = ContainsAny(n, "rectangular", "rect ", " rect", "strut",
                                            "trapeze");

            if (roundish && !rectish) return "Strap";
            // When both signals appear and none of rnd/round/circular is present (e.g. "strap"
            // plus "rect"), control falls through to "Strut".
            if (roundish && rectish)
            {
                // Both signals — some libraries use 'RECT' as a generic family marker even
                // on round hangers. If the name contains an explicit round marker, trust
                // that signal.
                if (n.Contains("rnd") || n.Contains("round") || n.Contains("circular"))
                    return "Strap";
            }
            // Only rectangular signals reach here as true with roundish false, or mixed signals
            // without an explicit round marker.
            if (rectish)  return "Strut";

            return "Other";
        }

        private static bool ContainsAny(string n, params string[] keywords)
        {
            foreach (var k in keywords)
                if (n.Contains(k)) return true;
            return false;
        }

        private static HangerCatalogEntry BuildEntry(FabricationService svc,
            FabricationServiceButton btn, int p, int b, string category, string paletteName,
            string profileName)
        {
            return new HangerCatalogEntry
            {
                ShapeId          = MakeShapeId(svc.Name, btn.Name, p, b),
                DisplayName      = btn.Name,   // raw for UI
                Source           = "fab-palette",
                FabServiceName   = svc.Name,
                FabServiceId     = svc.ServiceId,
                FabPaletteIndex  = p,
                FabPaletteName   = paletteName ?? "",
                FabButtonIndex   = b,
                FabButtonName    = btn.Name,
                FabProfileName   = profileName,
                Category         = category,
                SizeInches       = ParseSizeFromName(btn.Name),
                ImportedUtc      = DateTime.UtcNow
            };
        }

        /// <summary>
        /// True when the palette name itself hints at hanger content (e.g. "Pipe Supports",
        /// "Hangers", "Trapeze"). Custom services whose button names are unhelpful codes
        /// still get imported when their palette name identifies them as support-related.
        /// </summary>
        private static bool IsHangerPaletteName(string paletteName)
        {
            if (string.IsNullOrEmpty(paletteName)) return false;
            string n = paletteName.ToLowerInvariant();
            // "clamp" also matches palettes of fitting clamps, so every button in such a palette
            // is imported as "Hanger" once keyword matching fails.
            return n.Contains("hanger") || n.Contains("support") || n.Contains("clamp")
                || n.Contains("trapeze") || n.Contains("strut")   || n.Contains("riser");
        }

        // ─────────────────────── Size extraction ────────────────────────

        // Patterns ordered most-specific first: '4-1/2', '1/2', '4.5', then whole numbers
        // such as '4'. Within each pattern the first value in the plausible range wins.
        private static readonly Regex _mixedFractionRx  = new Regex(@"(\d+)\s*-\s*(\d+)\s*/\s*(\d+)",
                                                                    RegexOptions.Compiled);
        /// <summary>
        /// The lookbehind stops the tail of "4-1/2" or "4.1/2" from matching again as "1/2"; the
        /// lookahead stops a partial denominator match.
        /// </summary>
        private static readonly Regex _simpleFractionRx = new Regex(@"(?<![\d.])(\d+)\s*/\s*(\d+)(?![\d])",
                                                                    RegexOptions.Compiled);
        private static readonly Regex _decimalRx        = new Regex(@"(?<![\d])(\d*\.\d+)(?![\d])",
                                                                    RegexOptions.Compiled);
        /// <summary>
        /// Excluding a following '/' keeps the numerator of a fraction from matching as a whole
        /// number.
        /// </summary>
        private static readonly Regex _integerRx        = new Regex(@"(?<![\d.])(\d+)(?![\d/])",
                                                                    RegexOptions.Compiled);

        // Range we'll accept as a plausible single dimension (inches). Anything larger is
        // almost certainly a qty or part number that happened to be in the name string.
        private const double MinPlausibleSize = 0.25;
        /// <summary>
        /// Example: "HGR 1200 4" skips 1200 as implausible and returns 4.
        /// </summary>
        private const double MaxPlausibleSize = 36.0;

        /// <summary>
        /// First plausible single dimension in the name, in inches.
        /// Returns 0.0 on no match.
        /// </summary>
        public static double ParseSizeFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0.0;

            // 1) Mixed fraction: '4-1/2' → 4.5. Highest confidence.
            foreach (Match m in _mixedFractionRx.Matches(name))
            {
                if (TryFraction(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value,
                                out double w, out double f))
                {
                    double v = w + f;
                    // A mixed fraction outside the range does not end the search; later patterns
                    // still get a chance.
                    if (Plausible(v)) return v;
                }
            }

            // 2) Simple fraction: '1/2' → 0.5.
            foreach (Match m in _simpleFractionRx.Matches(name))
            {
                if (TryFraction("0", m.Groups[1].Value, m.Groups[2].Value,
                                out _, out double f) && Plausible(f))
                {
                    return f;
                }
            }

            // 3) Decimal: '4.5' → 4.5.
            foreach (Match m in _decimalRx.Matches(name))
            {
                if (double.TryParse(m.Groups[1].Value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v)
                    && Plausible(v))
                {
                    return v;
                }
            }

            // 4) Whole number — LAST resort. Walk every match and return the first one
            // that lands in the plausible range, skipping large quantities or part numbers.
            foreach (Match m in _integerRx.Matches(name))
            {
                // Numbers too long for an int fail TryParse and are skipped rather than throwing.
                if (int.TryParse(m.Groups[1].Value, out int v) && Plausible(v))
                    return v;
            }

            return 0;
        }

        private static bool Plausible(double v) => v >= MinPlausibleSize && v <= MaxPlausibleSize;

        private static bool TryFraction(string whole, string num, string den,
            out double w, out double f)
        {
            w = 0; f = 0;
            if (!int.TryParse(whole, out int ww)) return false;
            if (!int.TryParse(num,   out int nn)) return false;
            // A zero denominator is refused, so "3/0" never produces infinity and the next pattern
            // is tried.
            if (!int.TryParse(den,   out int dd) || dd <= 0) return false;
            w = ww;
            f = (double)nn / dd;
            return true;
        }

        // ─────────────────────── helpers ────────────────────────

        private static string SafeFabProfileName(FabricationConfiguration cfg)
        {
            // Describes the profile by its service count; "unknown" if that can't be read.
            try
            {
                // The profile is described by its service count only, so two different profiles
                // with the same count get the same FabProfileName.
                int serviceCount = cfg.GetAllServices().Count();
                return $"{serviceCount} services";
            }
            catch { return "unknown"; }
        }
    }
}
