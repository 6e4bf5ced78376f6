/*
 * Entry point of a command-line harness that runs a clash job inside this process and records a
 * JSON report about it. Main parses options, derives default output and log paths, and opens the
 * log. It then resolves the Navisworks install dir and prepares native and assembly loading before
 * RunIsolated hands off to ClashRunner. Report fields and timings accumulate in shared JObj
 * instances. The finally block adds window and process observations, writes the JSON and logs the
 * exit summary. Describe, FailureSummary and OneLine turn exceptions into nested report objects
 * and back into a single log line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace NavisClashHarness
{
    /// <summary>
    /// Raised when a Win32 call fails; the code is appended to the message, e.g. "SetDllDirectory
    /// failed for C:\Nw (Win32 error 5)".
    /// </summary>
    internal sealed class Win32Exception : Exception
    {
        public Win32Exception(int code, string msg)
            : base(msg + " (Win32 error " + code + ")")
        {
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Options opt;
            // A parse failure prints usage and returns 2. A message of exactly "help" prints a
            // blank line instead of an ERROR line.
            try { opt = Options.Parse(args); }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message == "help" ? "" : "ERROR: " + ex.Message);
                Console.Error.WriteLine(
                    "NavisClashHarness (in-process Navisworks Api.Controls clash harness)\n" +
                    "  --nwd <file.nwd>           model to open (never saved)\n" +
                    "  --out <file.json>          results JSON (default: results\\<nwd name>.clashes.json next to the exe)\n" +
                    "  --log <file.log>           tee console output to this file\n" +
                    "  --navis-dir <dir>          override the Navisworks install dir (default from registry, major must match build)\n" +
                    "  --tol <double>             clash tolerance in model units (default 0.0)\n" +
                    "  --selA <spec> --selB <spec>  selection specs (default auto). Forms:\n" +
                    "       auto | all | root:<regex> | name:<regex>[@depth] | class:<regex>[@depth] | prop:<Category>/<Property>=<regex>[@depth]\n" +
                    "  --list-only                open the file, print the model summary, exit\n" +
                    "  --probe-only               initialise the engine, report licensing + clash part, exit (no file)\n" +
                    "  --no-clash-fallback        do not call ClashImpl.InitialiseApi when Document.Clash is null\n" +
                    "  --load-plugins             call ApplicationImpl.LoadPlugins() after Initialize (experiment)\n" +
                    "  --list-plugins             enumerate Application.Plugins.PluginRecords (experiment)\n" +
                    "  --max-json <n>             cap results written to JSON (default 20000)\n" +
                    "  --dump-props <n>           dump every property category of item1/item2 for the first n results (default 3)\n" +
                    "  --self-intersect           set SelfIntersect on both selections\n" +
                    "  --rerun-existing <regex>   also re-run the tests already stored in the file whose name matches (stored vs fresh counts)\n");
                return 2;
            }

            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Without --out the JSON goes under results next to the exe. model.nwd gives
            // results\model.clashes.json, and --probe-only gives results\probe.clashes.json. The
            // log then defaults to the same path with .log.
            if (string.IsNullOrEmpty(opt.OutJson))
            {
                string stem = opt.ProbeOnly ? "probe" : Path.GetFileNameWithoutExtension(opt.NwdPath);
                opt.OutJson = Path.Combine(exeDir, "results", stem + ".clashes.json");
            }
            if (string.IsNullOrEmpty(opt.LogPath))
                opt.LogPath = Path.ChangeExtension(opt.OutJson, ".log");
            Log.Open(opt.LogPath);

            var report = new JObj();
            var timings = new JObj();
            report.Set("harness", "NavisClashHarness (Api.Controls in-process)");
            report.Set("startedUtc", DateTime.UtcNow);
            report.Set("pid", Process.GetCurrentProcess().Id);
            report.Set("is64BitProcess", Environment.Is64BitProcess);
            report.Set("clrVersion", Environment.Version.ToString());
            report.Set("entryAssembly", Assembly.GetEntryAssembly()?.FullName);
            report.Set("args", args);
            report.Set("timingsMs", timings);

            // The API major comes from this assembly's own reference metadata, so the registry
            // lookup matches the build. It stays 0 when no such reference exists.
            int compiledMajor = 0;
            foreach (var r in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                if (r.Name == "Autodesk.Navisworks.Api") compiledMajor = r.Version.Major;
            report.Set("compiledAgainstApiMajor", compiledMajor);

            var totalSw = Stopwatch.StartNew();
            int code = 0;
            WindowWatcher watcher = null;
            try
            {
                Log.Info("pid=" + Process.GetCurrentProcess().Id + " x64=" + Environment.Is64BitProcess + " CLR=" + Environment.Version + " apiMajor=" + compiledMajor);
                Log.Info("Navisworks-like processes before: " + ProcessList());
                report.Set("navisProcessesBefore", ProcessList());

                var swPath = Stopwatch.StartNew();
                string source, installDir = NativeLoader.ResolveInstallDir(opt.NavisDir, compiledMajor, out source);
                // The resolved dir must exist; otherwise the exception reaches the catch below and
                // the run ends with exit 1.
                if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir))
                    throw new DirectoryNotFoundException("Navisworks install dir not found for API major " + compiledMajor + " (source " + source + ")");
                installDir = Path.GetFullPath(installDir);
                Log.Info("installDir=" + installDir + " (from " + source + ")");
                report.Set("installDir", installDir);
                report.Set("installDirSource", source);
                // The search path and resolve hook are installed before RunIsolated, so Navisworks
                // loads during the clash run look in the install dir.
                NativeLoader.PrepareNativeSearchPath(installDir);
                NativeLoader.HookAssemblyResolve(installDir);
                timings.Set("nativePathSetup", swPath.Elapsed.TotalMilliseconds);

                // The watcher starts just before the run, so it records windows the engine creates
                // in this process.
                watcher = new WindowWatcher();
                code = RunIsolated(opt, report, timings, watcher);
            }
            catch (Exception ex)
            {
                code = 1;
                report.Set("fatal", Describe(ex));
                Log.Info("FATAL: " + ex);
            }
            finally
            {
                // Dispose takes a final sample, so the counts below include windows still open at
                // the end.
                if (watcher != null)
                {
                    watcher.Dispose();
                    report.Set("windowSamples", watcher.Samples);
                    report.Set("windowSightings", watcher.Sightings);
                    report.Set("visibleWindowsSeen", watcher.VisibleCount);
                    Log.Info("Window watcher: samples=" + watcher.Samples + " sightings=" + watcher.Sightings.Count + " visible=" + watcher.VisibleCount);
                }
                report.Set("navisProcessesAfter", ProcessList());
                Log.Info("Navisworks-like processes after: " + ProcessList());
                timings.Set("total", totalSw.Elapsed.TotalMilliseconds);
                report.Set("exitCode", code);
                report.Set("finishedUtc", DateTime.UtcNow);
                try
                {
                    // Creates the output folder first. A write failure is only logged and leaves
                    // the exit code unchanged.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(opt.OutJson)));
                    File.WriteAllText(opt.OutJson, Json.Serialize(report), new UTF8Encoding(false));
                    Log.Info("JSON written: " + opt.OutJson);
                }
                catch (Exception ex) { Log.Info("Could not write JSON: " + ex); }
                LogExitSummary(report, code);
                Log.Close();
            }
            return code;
        }

        // Manual probes commonly filter stdout to "exit=<code>"; keep that contract last, after any failure.
        internal static void LogExitSummary(JObj report, int exit)
        {
            if (exit != 0) Log.Info("FAILED: " + FailureSummary(report, exit));
            Log.Info("exit=" + exit);
        }

        /// <summary>
        /// Walks the report keys in priority order and builds the summary from the first key that
        /// yields any message. For each key it follows up to four inner links and adds each
        /// distinct message. For example, fatal = {message: "A", inner: {message: "B"}} gives "A
        /// B". A plain string value counts as a message with no inner. When nothing is found, a
        /// generic text names the exit code.
        /// </summary>
        internal static string FailureSummary(JObj report, int exit)
        {
            string summary = "";
            foreach (string key in new[] { "error", "fatal", "engineInitializeError", "openError", "clashError", "selectionError" })
            {
                object value = report == null ? null : report.Get(key);
                for (int depth = 0; value != null && depth < 4; depth++)
                {
                    JObj failure = value as JObj;
                    string message = OneLine(failure == null ? value as string : failure.Get("message") as string);
                    if (message.Length > 0 && summary.IndexOf(message, StringComparison.Ordinal) < 0) summary = summary.Length == 0 ? message : summary + " " + message;
                    value = failure == null ? null : failure.Get("inner");
                }
                if (summary.Length > 0) break;
            }
            return summary.Length > 0 ? OneLine(summary) : "Navisworks operation failed (exit " + exit + "). See the preceding log for details.";
        }

        /// <summary>
        /// Collapses runs of whitespace and control characters into single spaces and drops leading
        /// ones. It stops at 1000 kept characters and appends "...", so the result is at most 1003
        /// characters before the final trim.
        /// </summary>
        private static string OneLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var output = new StringBuilder();
            foreach (char c in value)
            {
                bool separator = char.IsWhiteSpace(c) || char.IsControl(c);
                if (separator && (output.Length == 0 || output[output.Length - 1] == ' ')) continue;
                if (output.Length == 1000) { output.Append("..."); break; }
                output.Append(separator ? ' ' : c);
            }
            return output.ToString().Trim();
        }

        /// <summary>
        /// Keeping the call in a separate, non-inlined method means the code reaching ClashRunner
        /// is compiled only when it is called. By then the install dir, search path and
        /// AssemblyResolve hook are already in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunIsolated(Options opt, JObj report, JObj timings, WindowWatcher watcher)
        {
            return ClashRunner.Run(opt, report, timings, watcher);
        }

        /// <summary>
        /// Lists processes whose name contains Roamer or Navisworks as name(pid)[title], separated
        /// by spaces, or returns (none). A title that cannot be read stays empty.
        /// </summary>
        public static string ProcessList()
        {
            var sb = new StringBuilder();
            foreach (var p in Process.GetProcesses())
            {
                // A process that exited since the listing has no name (reading it throws); it is skipped.
                string n; try { n = p.ProcessName; } catch (InvalidOperationException) { continue; }
                if (n.IndexOf("Roamer", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Navisworks", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string title = "";
                    try { title = p.MainWindowTitle; } catch { }
                    sb.Append(n).Append('(').Append(p.Id).Append(")[").Append(title).Append("] ");
                }
            }
            return sb.Length == 0 ? "(none)" : sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Converts an exception chain into nested JObj records, recursing through InnerException
        /// under inner. HResult is formatted as 0x plus eight hex digits. A
        /// ReflectionTypeLoadException also lists its loader exceptions, keeping null entries as
        /// null.
        /// </summary>
        public static JObj Describe(Exception ex)
        {
            if (ex == null) return null;
            var o = new JObj()
                .Set("type", ex.GetType().FullName)
                .Set("message", ex.Message)
                .Set("hresult", "0x" + ex.HResult.ToString("X8"))
                .Set("stack", ex.StackTrace);
            var rt = ex as ReflectionTypeLoadException;
            if (rt != null)
            {
                var loader = new System.Collections.Generic.List<string>();
                foreach (var le in rt.LoaderExceptions) loader.Add(le == null ? null : le.ToString());
                o.Set("loaderExceptions", loader);
            }
            if (ex.InnerException != null) o.Set("inner", Describe(ex.InnerException));
            return o;
        }
    }
}
