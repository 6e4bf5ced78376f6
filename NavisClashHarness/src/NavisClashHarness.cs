/*
 * Holds the harness command-line options and the shared log. Options.Parse reads the arguments in
 * order into one Options object. Log stamps every message with elapsed seconds and sends it to the
 * console, an optional file and an in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Controls;
using Autodesk.Navisworks.Api.Plugins;
using FentaRel.Services.Clash;

namespace NavisClashHarness
{
    /// <summary>
    /// Field defaults apply when a flag is absent: both selections auto, tolerance 0, at most 20000
    /// JSON results, property dumps for 3 results, summary depth 2 and PumpMs 250.
    /// </summary>
    internal sealed class Options
    {
        public string NwdPath, OutJson, LogPath, NavisDir;
        public string SelA = "auto", SelB = "auto";   // selection specs; unset falls back to "auto"
        public double Tolerance = 0.0;
        public bool ListOnly, ProbeOnly, NoClashFallback, LoadPlugins, ListPlugins, SelfIntersect;
        public string RerunExisting;                  // regex of existing test names to re-run
        public string ExportMesh;
        public bool ListModels;                       // introspect model roots only; no geometry
        public string SourceSha256;
        public string ModelIds;
        /// <summary>
        /// When set, ModelScope.Describe uses this value as the source hash instead of hashing the
        /// file before discovery.
        /// </summary>
        public string OpenSourceHash;
        public string SelectionFile;
        public int MaxJsonResults = 20000, DumpProps = 3, SummaryDepth = 2, PumpMs = 250;

        public const string Usage =
@"NavisClashHarness (in-process Navisworks Api.Controls clash harness)
  --nwd <file.nwd>           model to open (never saved)
  --out <file.json>          results JSON (default: results\<nwd name>.clashes.json next to the exe)
  --log <file.log>           tee console output to this file
  --navis-dir <dir>          override the Navisworks install dir (default from registry, major must match build)
  --tol <double>             clash tolerance in model units (default 0.0)
  --selA <spec> --selB <spec>  selection specs (default auto). Forms:
       auto | all | root:<regex> | name:<regex>[@depth] | class:<regex>[@depth] | prop:<Category>/<Property>=<regex>[@depth]
  --list-only                open the file, print the model summary, exit
  --probe-only               initialise the engine, report licensing + clash part, exit (no file)
  --no-clash-fallback        do not call ClashImpl.InitialiseApi when Document.Clash is null
  --load-plugins             call ApplicationImpl.LoadPlugins() after Initialize (experiment)
  --list-plugins             enumerate Application.Plugins.PluginRecords (experiment)
  --max-json <n>             cap results written to JSON (default 20000)
  --dump-props <n>           dump every property category of item1/item2 for the first n results (default 3)
  --self-intersect           set SelfIntersect on both selections
  --rerun-existing <regex>   also re-run the tests already stored in the file whose name matches (stored vs fresh counts)
";

        /// <summary>
        /// Flags match case-insensitively, and a repeated flag keeps its last value. Numbers parse
        /// with the invariant culture, so "--tol 0.5" reads the same on any locale, while a
        /// malformed number throws FormatException. Help flags throw an ArgumentException whose
        /// message is "help".
        /// </summary>
        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // next advances the shared loop index, so the value is skipped. Example: for
                // {"--tol","0.5"}, at i=0 next checks 1<2, returns args[1] and leaves i=1, then
                // the loop's i++ makes i=2 and the loop ends. A flag at the end throws "Missing
                // value after".
                Func<string> next = () => { if (i + 1 >= args.Length) throw new ArgumentException("Missing value after " + a); return args[++i]; };
                switch (a.ToLowerInvariant())
                {
                    case "--nwd": o.NwdPath = next(); break;
                    case "--out": o.OutJson = next(); break;
                    case "--log": o.LogPath = next(); break;
                    case "--navis-dir": o.NavisDir = next(); break;
                    case "--tol": o.Tolerance = double.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--sela": o.SelA = next(); break;
                    case "--selb": o.SelB = next(); break;
                    case "--list-only": o.ListOnly = true; break;
                    case "--probe-only": o.ProbeOnly = true; break;
                    case "--no-clash-fallback": o.NoClashFallback = true; break;
                    case "--load-plugins": o.LoadPlugins = true; break;
                    case "--list-plugins": o.ListPlugins = true; break;
                    case "--max-json": o.MaxJsonResults = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--dump-props": o.DumpProps = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--summary-depth": o.SummaryDepth = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--self-intersect": o.SelfIntersect = true; break;
                    case "--rerun-existing": o.RerunExisting = next(); break;
                    case "--export-mesh": o.ExportMesh = next(); break;
                    case "--list-models": o.ListModels = true; break;
                    case "--source-sha256": o.SourceSha256 = next(); break;
                    case "--model-ids": o.ModelIds = next(); break;
                    case "--selection": o.SelectionFile = next(); break;
                    case "--pump-ms": o.PumpMs = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--help": case "-h": case "/?": throw new ArgumentException("help");
                    default: throw new ArgumentException("Unknown argument: " + a);
                }
            }
            // Only --probe-only lets a run proceed without --nwd.
            if (!o.ProbeOnly && string.IsNullOrEmpty(o.NwdPath)) throw new ArgumentException("--nwd <file> is required (or --probe-only)");
            return o;
        }
    }

    /// <summary>
    /// Writes happen under one lock. Lines keeps every logged line for the life of the process,
    /// whether or not a file is open.
    /// </summary>
    internal static class Log
    {
        private static readonly Stopwatch _sw = Stopwatch.StartNew();
        private static readonly object _lock = new object();
        public static readonly List<string> Lines = new List<string>();
        private static StreamWriter _file;
        /// <summary>
        /// Does nothing for an empty path. Otherwise it creates the parent directory and truncates
        /// any existing file. It writes UTF-8 without a byte-order mark and flushes after each
        /// line.
        /// </summary>
        public static void Open(string path) { if (string.IsNullOrEmpty(path)) return; Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); _file = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true }; }
        /// <summary>
        /// The timestamp is taken before the lock, so lines from racing threads can appear slightly
        /// out of time order. The format shows seconds to three decimals, right-aligned in nine
        /// characters: 12.3456 s gives "[   12.346s] msg".
        /// </summary>
        public static void Info(string msg) { string line = string.Format(CultureInfo.InvariantCulture, "[{0,9:F3}s] {1}", _sw.Elapsed.TotalSeconds, msg); lock (_lock) { Console.WriteLine(line); if (_file != null) _file.WriteLine(line); Lines.Add(line); } }
        /// <summary>
        /// After closing, later Info calls still reach the console and Lines, and calling Close
        /// again does nothing.
        /// </summary>
        public static void Close() { lock (_lock) { if (_file != null) { _file.Flush(); _file.Dispose(); _file = null; } } }
    }
}
