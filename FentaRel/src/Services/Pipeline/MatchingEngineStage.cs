/*
 * Picks one fabrication service button from the target service and records it, with a condition
 * index, as the context's target, setting CanCommitToRevit. Run collects every usable button in
 * that service, scores each one with ComputeScore, and keeps the first button that reaches the
 * highest score, so ties go to the earlier palette and button. Scores run from 6 for an exact ITM
 * name down to 1 for a button that merely passed collection, and BuildNote turns the winning score
 * back into a note. Nothing is done when CanCommitToRevit is already true, or when the
 * configuration or the service cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Pipeline;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Stage 8 — Matching Engine.
    /// Resolves the best FabricationServiceButton in TargetServiceId for the
    /// context's TargetCid + connector signature using ranked strategies.
    /// Only activates when CanCommitToRevit is still false (an earlier stage did not
    /// already set it); otherwise it is a no-op.
    /// </summary>
    public class MatchingEngineStage : IPipelineStage
    {
        private readonly Document _doc;

        public MatchingEngineStage(Document doc)
        {
            _doc = doc;
        }

        public string StageName => "Matching Engine";

        public void Run(FabConversionContext ctx)
        {
            // If an earlier stage already found a committable match, no-op
            if (ctx.CanCommitToRevit) return;

            FabricationConfiguration? config = GetConfig();
            if (config == null)
            {
                ctx.AddNote("MatchingEngine: FabricationConfiguration not available — skipping");
                return;
            }

            FabricationService? svc = null;
            try { svc = config.GetService(ctx.TargetServiceId); }
            catch { }

            if (svc == null)
            {
                ctx.AddNote("MatchingEngine: target service not found — skipping");
                return;
            }

            // Candidates are the valid, non-excluded buttons of non-excluded palettes in this one
            // service only.
            IList<ButtonEntry> candidates = CollectCandidates(svc);
            if (candidates.Count == 0)
            {
                ctx.AddWarning("MatchingEngine: no compatible ITM found in service — element will not be converted");
                return;
            }

            // Score every candidate; track best
            FabricationServiceButton? bestButton = null;
            // ComputeScore gives every candidate at least 1, so a non-empty candidate list yields
            // a button; the strict > keeps the first of equal scores.
            int bestScore = 0;
            int bestCondition = 0;

            foreach (var entry in candidates)
            {
                FabricationServiceButton btn = entry.Button;
                int score = ComputeScore(ctx, btn);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestButton = btn;
                    bestCondition = entry.BestCondition;
                }
            }

            // No candidate scored
            if (bestScore == 0 || bestButton == null)
            {
                ctx.AddWarning("MatchingEngine: no compatible ITM found in service — element will not be converted");
                return;
            }

            // These three fields are set together, and only here in this stage.
            ctx.TargetButton       = bestButton;
            ctx.BestCondition      = bestCondition;
            ctx.CanCommitToRevit   = true;

            string note = BuildNote(bestScore, ctx);
            ctx.AddNote(note);
        }

        // -----------------------------------------------------------------------
        // Scoring
        // -----------------------------------------------------------------------

        private int ComputeScore(FabConversionContext ctx, FabricationServiceButton btn)
        {
            string name = btn.Name ?? "";
            // Null when PatternGroup is empty or is not a key of PatternKeywords; every button
            // that does not match the ITM path then gets the fallback score of 1.
            string[] pgKeywords = GetPatternKeywords(ctx.PatternGroup);
            bool patternMatch = pgKeywords != null && ContainsAnyKeyword(name, pgKeywords);

            // Strategy 1: exact ITM name match
            if (!string.IsNullOrEmpty(ctx.TargetItmPath) &&
                string.Equals(name, ctx.TargetItmPath, StringComparison.OrdinalIgnoreCase))
                return 6;

            // Strategy 2: same-CID keyword match
            if (!string.IsNullOrEmpty(ctx.TargetItmPath) &&
                name.IndexOf(ctx.TargetItmPath, StringComparison.OrdinalIgnoreCase) >= 0)
                return 5;

            // PatternGroup-based strategies 3-5 require a pattern match first
            if (!patternMatch)
                return 1; // Fallback: service-allowed

            // Strategy 5: PatternGroup + connector count hint in button name
            if (ctx.SourceConnectors != null && ctx.SourceConnectors.Count > 0)
            {
                // Shape comes from the first source connector only. For a round source with two
                // connectors, a button named "Round Elbow 2" scores 4, while "Rect Elbow" scores 2
                // because the shape check fails.
                ConnectorProfileType shape = ctx.SourceConnectors[0].Shape;
                if (ButtonMatchesShape(name, shape))
                {
                    // Higher score wins, so the more specific matches here rank higher: shape plus
                    // count scores 4, above pattern-only at 2.
                    if (ConnectorCountHint(name, ctx.SourceConnectors.Count))
                        return 4; // Strategy 5 level

                    // Strategy 4: PatternGroup + connector shape match
                    return 3;
                }
            }

            // Strategy 3: PatternGroup alone
            return 2;
        }

        // -----------------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------------

        private string BuildNote(int score, FabConversionContext ctx)
        {
            // Maps each score back to the strategy that produced it; the default arm covers any
            // other value.
            return score switch
            {
                6 => "MatchingEngine: restored via exact ITM match",
                5 => "MatchingEngine: restored via same-CID keyword match",
                4 => "MatchingEngine: restored via PatternGroup + shape + count: " + ctx.PatternGroup,
                3 => "MatchingEngine: restored via PatternGroup + connector shape: " + ctx.PatternGroup,
                2 => "MatchingEngine: restored via PatternGroup match: " + ctx.PatternGroup,
                1 => "MatchingEngine: service-allowed fallback used",
                _ => "MatchingEngine: match restored (score=" + score + ")"
            };
        }

        private IList<ButtonEntry> CollectCandidates(FabricationService svc)
        {
            var candidates = new List<ButtonEntry>();
            // Excluded palettes are skipped whole, as are palettes whose exclusion flag or button
            // count throws.
            int palCount = svc.PaletteCount;

            for (int pal = 0; pal < palCount; pal++)
            {
                try { if (svc.IsPaletteExcluded(pal)) continue; }
                catch { continue; }

                int btnCount = 0;
                try { btnCount = svc.GetButtonCount(pal); }
                catch { continue; }

                for (int i = 0; i < btnCount; i++)
                {
                    try
                    {
                        if (!svc.IsValidButtonIndex(pal, i)) continue;
                        FabricationServiceButton btn = svc.GetButton(pal, i);
                        // Drops buttons that are null, stale, invalid or excluded; an exception
                        // anywhere in this block drops only that button.
                        if (btn == null || !btn.IsValidObject || !btn.IsValid()) continue;
                        if (btn.IsExcluded()) continue;

                        // Defaults to condition 0 when no condition is unrestricted or
                        // ConditionCount is 0. Otherwise the first unrestricted index is kept:
                        // conditions that are restricted, unrestricted, unrestricted give 1.
                        int condMatch = 0;
                        for (int c = 0; c < btn.ConditionCount; c++)
                        {
                            try
                            {
                                if (btn.IsUnrestrictedCondition(c)) { condMatch = c; break; }
                            }
                            catch { }
                        }

                        candidates.Add(new ButtonEntry { Button = btn, BestCondition = condMatch });
                    }
                    catch { }
                }
            }

            return candidates;
        }

        private static string[] GetPatternKeywords(string patternGroup)
        {
            // The dictionary's comparer ignores case, so "elbow" finds the Elbow entry.
            if (string.IsNullOrEmpty(patternGroup)) return null;
            return PatternKeywords.TryGetValue(patternGroup, out var kw) ? kw : null;
        }

        private static bool ContainsAnyKeyword(string name, string[] keywords)
        {
            // Each keyword is placed into the pattern as written, so it is read as regex text; the
            // current entries are plain letters. "Tee" matches "Main Tee" after the space and
            // "RoundTee" at the d-to-T case change, but not "Steel".
            if (string.IsNullOrEmpty(name) || keywords == null) return false;
            foreach (string kw in keywords)
            {
                // Only at the start of a word: after a non-letter, or a capital after a small letter.
                if (Regex.IsMatch(name, @"(?:(?<!\p{L})|(?<=\p{Ll})(?=\p{Lu}))(?i:" + kw + ")"))
                    return true;
            }
            // Reached when no keyword matched, including when the keyword list is empty.
            return false;
        }

        private static bool ButtonMatchesShape(string btnName, ConnectorProfileType shape)
        {
            // Substring tests with no word boundaries, so "Rectangular" and "Rect" both set
            // hasRect.
            bool hasRound = btnName.IndexOf("round", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasRect  = btnName.IndexOf("rect", StringComparison.OrdinalIgnoreCase) >= 0
                         || btnName.IndexOf("square", StringComparison.OrdinalIgnoreCase) >= 0;

            // A name with no shape word never disqualifies a button, and neither does a source
            // shape other than Round or Rectangular. A name holding both words passes for either
            // shape.
            if (!hasRound && !hasRect) return true; // no shape hint — can't disqualify

            if (shape == ConnectorProfileType.Round) return hasRound;
            if (shape == ConnectorProfileType.Rectangular) return hasRect;
            return true;
        }

        private static bool ConnectorCountHint(string btnName, int count)
        {
            // Looks for the connector count digits anywhere in the button name
            string countStr = count.ToString();
            // An ordinal digit search: a count of 3 matches "Tee 3 Way" and also any other 3 in
            // the name, such as in "30"; a count of 12 needs the run "12".
            return btnName.IndexOf(countStr, StringComparison.Ordinal) >= 0;
        }

        private FabricationConfiguration GetConfig()
        {
            // Any failure reading the configuration becomes null, which Run reports as a note
            // before skipping the stage.
            try { return FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch { return null; }
        }

        /// <summary>
        /// Pairs a candidate button with the condition index chosen in CollectCandidates; Run
        /// copies that index into ctx.BestCondition for the winning button.
        /// </summary>
        private class ButtonEntry
        {
            public FabricationServiceButton Button { get; set; }
            public int BestCondition { get; set; }
        }

        /// <summary>
        /// Keys match without regard to case; keywords are found only at the start of a word, so
        /// "end" matches "End Cap" or "RoundEndCap" but not "bend" or "extended".
        /// </summary>
        private static readonly Dictionary<string, string[]> PatternKeywords
            = new(StringComparer.OrdinalIgnoreCase)
            {
                { "Straight",   new[] { "straight", "duct", "run" } },
                { "Elbow",      new[] { "elbow", "bend", "turn" } },
                { "Tee",        new[] { "tee", "branch" } },
                { "Transition", new[] { "transition", "reducer", "change" } },
                { "Offset",     new[] { "offset" } },
                { "Cap",        new[] { "cap", "end" } },
                { "Flex",       new[] { "flex" } },
                { "Cross",      new[] { "cross" } },
            };
    }
}
