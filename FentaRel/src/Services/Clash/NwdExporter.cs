/*
 * Finds a Navisworks helper executable for an installed Navisworks year, runs it as a hidden child
 * process, and turns its output files into either a model catalog or an exported geometry file.
 * ReadModels asks the helper for a JSON model list, while ExportSelected, ExportSelection,
 * ImportFile and Export all reach ExportCore. ExportCore picks the helper, starts it with quoted
 * arguments, polls it every two seconds for cancellation, timeout and progress, and kills it if
 * waiting fails or is cancelled. When a source hash is expected, an export is accepted only if the
 * output header and a fresh hash of the source both match it. Failure messages come from the
 * helper's JSON report, then its log tail, then its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.IO;

namespace FentaRel.Services.Clash
{
    /// <summary>
    /// Runs the Navisworks helper (NavisClashHarness.exe) as a child process to list the
    /// models of a Navisworks file and to export their clash geometry. The helper is
    /// process-isolated so a Navisworks failure fails this child only, not the add-in.
    /// </summary>
    public static class NwdExporter
    {
        /// <summary>
        /// Names the environment variable that may hold a full helper path. Locate tries it before
        /// any other location, and LocateYear uses it only when its path maps to the requested
        /// year.
        /// </summary>
        public const string EnvOverride = "FENTAREL_NAVIS_HARNESS";
        /// <summary>
        /// Order matters: InstalledNavisworksYears yields years in this order, so Locate prefers
        /// newer years, and YearOf's substring fallback returns the first year found in this order.
        /// </summary>
        private static readonly int[] Years = { 2026, 2025, 2024 }; // newest first

        /// <summary>Navisworks Manage 2024-2026 installed, regardless of whether its helper
        /// is present in this particular checkout.</summary>
        public static IEnumerable<int> InstalledNavisworksYears()
        {
            // A year counts as installed only when its API assembly exists under this process's
            // Program Files folder.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (int y in Years)
            {
                string api = Path.Combine(pf, "Autodesk", "Navisworks Manage " + y,
                    "Autodesk.Navisworks.Api.dll");
                // This is a lazy iterator, so each enumeration checks the disk again.
                if (File.Exists(api)) yield return y;
            }
        }

        public static string Locate(out int year)
        {
            year = 0;
            // An override that names an existing file wins even if that year is not installed. Its
            // year comes from YearOf and is 0 when the path names no supported year.
            string over = Environment.GetEnvironmentVariable(EnvOverride);
            if (!string.IsNullOrWhiteSpace(over) && File.Exists(over))
            {
                year = YearOf(over);
                return over;
            }

            var installed = InstalledNavisworksYears().ToList();
            string shippedRoot = ShippedHarnessRoot();
            string spikeDir = @"O:" + Path.DirectorySeparatorChar + @"Revit Development"
                              + Path.DirectorySeparatorChar + "_spikes" + Path.DirectorySeparatorChar
                              + "navis-clash-oop" + Path.DirectorySeparatorChar + "harness"
                              + Path.DirectorySeparatorChar + "NavisClashHarness"
                              + Path.DirectorySeparatorChar + "bin";

            // The outer loop runs over years, newest first, so a newer year's helper in any
            // location beats an older year's shipped helper. Within one year it tries the add-in
            // folder, then the user data tools folder, then the fixed build folder.
            foreach (int y in installed)
            {
                foreach (string candidate in new[]
                {
                    shippedRoot == null ? null : Path.Combine(shippedRoot, y.ToString(), "NavisClashHarness.exe"),
                    Path.Combine(App.UserDataDir, "tools", "NavisClashHarness", y.ToString(), "NavisClashHarness.exe"),
                    Path.Combine(spikeDir, y.ToString(), "Release", "NavisClashHarness.exe") // dev-machine fallback
                })
                {
                    // A null shipped root yields a null candidate, which is skipped here instead
                    // of being passed to File.Exists.
                    if (candidate == null || !File.Exists(candidate)) continue;
                    year = y;
                    return candidate;
                }
            }
            // Returns null with year still 0 when no installed year has a helper in any location;
            // callers turn this into an error.
            return null;
        }

        /// <summary>The NavisClashHarness folder shipped beside the running add-in.</summary>
        private static string ShippedHarnessRoot()
        {
            try
            {
                // Any exception while resolving the assembly folder drops the shipped location
                // from the search instead of failing the lookup.
                string asmDir = App.AssemblyDir;
                return string.IsNullOrWhiteSpace(asmDir)
                    ? null
                    : Path.Combine(asmDir, "NavisClashHarness");
            }
            catch { return null; }
        }

        /// <summary>The Navisworks year from the helper's parent directory name, or from any
        /// supported year that appears in the path.</summary>
        private static int YearOf(string path)
        {
            try
            {
                // The parent folder name is tried first: a path ending in
                // 2025\NavisClashHarness.exe gives 2025. A number not listed in Years is ignored.
                string owner = Path.GetFileName(Path.GetDirectoryName(path));
                if (int.TryParse(owner, out int y) && Array.IndexOf(Years, y) >= 0) return y;
            }
            catch { }
            // The fallback scans the whole path, newest year first, so a path containing both 2024
            // and 2026 gives 2026.
            foreach (int y in Years)
                if (path.IndexOf(y.ToString(), StringComparison.Ordinal) >= 0) return y;
            return 0;
        }

        /// <summary>Where an NWD's prepared geometry is cached (.ffclash file).</summary>
        public static string DefaultOutputPath(string nwdPath)
        {
            // The folder is created on every call so the returned path's folder exists. The name
            // depends only on the source file name, so two sources with the same name map to the
            // same cache file.
            string dir = Path.Combine(App.UserDataDir, "nwd-exports");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(nwdPath) + ".ffclash");
        }

        /// <summary>Lists a file's models through the installed Navisworks reader: no
        /// geometry is prepared. The first model is preselected.</summary>
        public static NwdModelScope.Catalog ReadModels(string nwdPath, Action<string> status,
                                                       TimeSpan timeout,
                                                       CancellationToken cancellation = default)
        {
            // Cancellation and the file-type check run before any helper is located or started.
            cancellation.ThrowIfCancellationRequested();
            RequireSelfContained(nwdPath);
            int year;
            string harness = Locate(out year);
            if (harness == null)
                throw new InvalidOperationException("Install the current FentaRel update and " +
                    "Navisworks Manage to choose models for a new clash check.");

            // Each listing gets a fresh random JSON name with a log beside it, so repeated or
            // concurrent listings never read each other's output.
            string modelListRoot = Path.Combine(App.UserDataDir, "nwd-exports", "model-lists");
            Directory.CreateDirectory(modelListRoot);
            string output = Path.Combine(modelListRoot, Guid.NewGuid().ToString("N") + ".json");
            string log = Path.ChangeExtension(output, ".log");
            // Q quotes every value, so a path containing spaces reaches the helper as a single
            // argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = harness,
                Arguments = Q("--nwd", nwdPath) + " --list-models " + Q("--out", output) + " " +
                            Q("--log", log),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(harness)
            };
            var sw = Stopwatch.StartNew();
            if (status != null)
                status("Reading model names with Navisworks " + year +
                       ". No geometry is being prepared.");
            cancellation.ThrowIfCancellationRequested();

            using (Process runner = Process.Start(startInfo))
            {
                if (runner == null)
                    throw new InvalidOperationException("The Navisworks model reader could not start.");
                try
                {
                    // Polls in 2-second slices so cancellation, the timeout and the status text
                    // are checked while the helper runs. The timeout is measured from just before
                    // the process starts.
                    while (!runner.WaitForExit(2000))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (sw.Elapsed > timeout)
                            throw new TimeoutException("Reading model names took too long. See " + log);
                        if (status != null)
                            status("Opening " + Path.GetFileName(nwdPath) + " to read model names (" +
                                   (int)sw.Elapsed.TotalSeconds + " s). No triangles are being prepared.");
                    }
                    // Checked again after exit so a cancellation that arrived during the last wait
                    // still wins over a successful result.
                    cancellation.ThrowIfCancellationRequested();
                    // A zero exit code is not enough on its own; the JSON output must also exist.
                    if (runner.ExitCode != 0 || !File.Exists(output))
                        throw new InvalidOperationException(FailureMessage(
                            "The model list could not be read", output, log, runner.ExitCode));
                }
                catch
                {
                    // Any exception above, including cancellation and timeout, kills the running
                    // helper before rethrowing, so the helper does not outlive the request.
                    StopOwnedHelper(runner);
                    throw;
                }
            }
            // Only the modelScope property is read. When that property is missing the catalog is
            // null, and the message below asks for an update.
            NwdModelScope.Catalog catalog = JObject.Parse(File.ReadAllText(output))["modelScope"]
                ?.ToObject<NwdModelScope.Catalog>();
            if (catalog == null)
                throw new InvalidOperationException("The installed Navisworks reader needs the " +
                    "current FentaRel update before it can list models.");
            // Full paths are compared case-insensitively, so a relative or differently cased path
            // to the same file still matches. A null SourcePath becomes an empty string, which
            // GetFullPath rejects with an exception.
            if (!string.Equals(Path.GetFullPath(catalog.SourcePath ?? ""), Path.GetFullPath(nwdPath),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The returned model list belongs to another file.");
            // Preselects at most the first model by passing a one-element id sequence; with a null
            // model list it passes a null sequence.
            NwdModelScope.Select(catalog, catalog.SourceSha256,
                catalog.Models == null ? null : catalog.Models.Take(1).Select(m => m.Id));
            return catalog;
        }

        private static void RequireSelfContained(string path)
        {
            // Only .nwd and .nwc pass, compared case-insensitively. A null path becomes an empty
            // string, which has no extension and is rejected.
            string extension = Path.GetExtension(path ?? "");
            if (!string.Equals(extension, ".nwd", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".nwc", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Choose an NWD or NWC. For an NWF, publish an NWD " +
                    "first so the selected models cannot change through separate linked files.");
            }
            // Existence is checked after the extension, so a missing NWF still reports the type
            // error.
            if (!File.Exists(path))
                throw new FileNotFoundException("Navisworks file not found.", path);
        }

        /// <summary>Exports the models chosen by the current user. The output file must be
        /// new (never an overwrite of earlier prepared geometry), and the result is accepted
        /// only after its embedded source hash matches the expected one.</summary>
        public static Result ExportSelected(string nwdPath, string outPath, string sourceSha256,
                                            IEnumerable<string> modelIds, Action<string> status,
                                            TimeSpan timeout,
                                            CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            RequireSelfContained(nwdPath);
            // The ids are materialised once so the same values feed both the selection key and the
            // helper arguments.
            string[] modelIdArray = modelIds == null ? null : modelIds.ToArray();
            // The key is used only to name a default output file.
            string key = NwdModelScope.SelectionKey(sourceSha256, modelIdArray);
            if (string.IsNullOrWhiteSpace(outPath))
            {
                string dir = Path.Combine(App.UserDataDir, "nwd-exports");
                Directory.CreateDirectory(dir);
                // Example: Site.nwd with a key starting abcdef012345 becomes Site-abcdef012345-
                // followed by eight random hex digits and .ffclash. The Substring call needs a key
                // of at least 12 characters.
                outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(nwdPath) + "-" +
                    key.Substring(0, 12) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) +
                    ".ffclash");
            }
            // Refusing an existing file means the cleanup in the catch below deletes only a file
            // that this call produced.
            if (File.Exists(outPath))
                throw new InvalidOperationException("Choose a new geometry output file. " +
                    "Earlier prepared models are preserved.");
            try
            {
                return ExportCore(nwdPath, outPath, status, timeout, sourceSha256, modelIdArray,
                                  null, 0, cancellation);
            }
            catch
            {
                // A partial or rejected output, including one that failed the hash checks, is
                // removed before the error propagates.
                TryDelete(outPath);
                throw;
            }
        }

        /// <summary>Compatibility entry for a legacy wizard path after the Models step. Every
        /// model in the file is selected.</summary>
        public static Result ImportFile(string nwdPath, Action<string> status, TimeSpan timeout,
                                        CancellationToken cancellation = default)
        {
            // The listing step uses a fixed five-minute limit; the caller's timeout applies only
            // to the export.
            var list = ReadModels(nwdPath, status, TimeSpan.FromMinutes(5), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Every listed model is selected. The returned list is what gets exported, so the
            // count in the status text matches the ids passed on.
            var selected = NwdModelScope.Select(list, list.SourceSha256,
                                                list.Models.Select(model => model.Id));
            if (status != null)
                status("Importing all " + selected.Count + " model(s) in " +
                       Path.GetFileName(nwdPath) + ".");
            return ExportSelected(nwdPath, null, list.SourceSha256,
                                  selected.Select(model => model.Id), status, timeout,
                                  cancellation);
        }

        /// <summary>Exports a captured model selection, using the Navisworks year it was
        /// captured with.</summary>
        public static Result ExportSelection(NwdModelScope.Selection selection, string outPath,
                                             Action<string> status, TimeSpan timeout,
                                             CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            // Validation and the type check run before any folder or temporary file is created.
            NwdModelScope.ValidateSelection(selection);
            RequireSelfContained(selection.SourcePath);
            string dir = Path.Combine(App.UserDataDir, "nwd-exports");
            Directory.CreateDirectory(dir);
            // One random id names both the default output, using its first 12 hex digits, and the
            // temporary selection file.
            string selectionId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(outPath))
            {
                outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(selection.SourcePath) +
                    "-selected-" + selectionId.Substring(0, 12) + ".ffclash");
            }
            if (File.Exists(outPath))
                throw new InvalidOperationException("Choose a new geometry output file. " +
                    "Earlier prepared models are preserved.");

            string selectionPath = Path.Combine(dir, "selection-" + selectionId + ".json");
            // Written as UTF-8 without a byte-order mark; the helper receives it through
            // --selection.
            File.WriteAllText(selectionPath, Newtonsoft.Json.JsonConvert.SerializeObject(
                               selection), new System.Text.UTF8Encoding(false));
            try
            {
                // The captured NavisYear pins the helper year. A value of 0 makes ExportCore fall
                // back to Locate's newest-year search.
                return ExportCore(selection.SourcePath, outPath, status, timeout,
                                  selection.SourceSha256, null, selectionPath,
                                  selection.NavisYear, cancellation);
            }
            catch
            {
                TryDelete(outPath);
                throw;
            }
            finally
            {
                // The temporary selection file is removed whether the export succeeds or fails.
                TryDelete(selectionPath);
            }
        }

        public static Result Export(string nwdPath, string outPath, Action<string> status,
                                    TimeSpan timeout)
        {
            // With no expected hash, ids or selection, the helper gets no --source-sha256 argument
            // and no post-export hash checks run.
            return ExportCore(nwdPath, outPath, status, timeout, null, null, null, 0,
                              CancellationToken.None);
        }

        private static string LocateYear(int wantedYear)
        {
            // Unlike Locate, a pinned year must be installed, and the override is used only when
            // YearOf maps it to that same year.
            if (!InstalledNavisworksYears().Contains(wantedYear)) return null;
            string over = Environment.GetEnvironmentVariable(EnvOverride);
            if (!string.IsNullOrWhiteSpace(over) && File.Exists(over) && YearOf(over) == wantedYear)
                return over;
            string shippedRoot = ShippedHarnessRoot();
            // Tries the same three locations as Locate, in the same order, but for one year only.
            // Returns null when none of them exists.
            return new[]
            {
                shippedRoot == null ? null : Path.Combine(shippedRoot, wantedYear.ToString(), "NavisClashHarness.exe"),
                Path.Combine(App.UserDataDir, "tools", "NavisClashHarness", wantedYear.ToString(), "NavisClashHarness.exe"),
                @"O:\Revit Development\_spikes\navis-clash-oop\harness\NavisClashHarness\bin\"
                    + wantedYear + @"\Release\NavisClashHarness.exe"
            }.FirstOrDefault(p => p != null && File.Exists(p));
        }

        private static Result ExportCore(string nwdPath, string outPath, Action<string> status,
                                         TimeSpan timeout, string expectedHash, string[] modelIds,
                                         string selectionFile, int requiredYear,
                                         CancellationToken cancellation)
        {
            // Checked here because Export reaches this method without RequireSelfContained.
            if (!File.Exists(nwdPath))
                throw new FileNotFoundException("Navisworks file not found", nwdPath);

            int year = requiredYear;
            // A requiredYear of 0 accepts any installed year. Otherwise only that year's helper is
            // acceptable, and year keeps the requested value.
            string harness = requiredYear == 0 ? Locate(out year) : LocateYear(requiredYear);
            if (harness == null)
            {
                var installed = InstalledNavisworksYears().ToList();
                // The message separates a machine with no Navisworks at all from one where a year
                // is installed but no helper was found.
                throw new InvalidOperationException(installed.Count == 0
                    ? "Navisworks Manage is not installed on this machine. Export the .ffclash " +
                      "on a machine that has it, then use Add export here."
                    : "NavisClashHarness.exe was not found for Navisworks " +
                      string.Join("/", installed) + ". Set FENTAREL_NAVIS_HARNESS to its path.");
            }

            outPath = string.IsNullOrWhiteSpace(outPath) ? DefaultOutputPath(nwdPath) : outPath;
            // The log and report sit beside the output: a.ffclash in a folder gives a.export.log
            // and a.export.json in the same folder.
            string logBase = Path.Combine(Path.GetDirectoryName(outPath), Path.GetFileNameWithoutExtension(outPath));
            var r = new Result
            {
                HarnessPath = harness,
                NavisYear = year,
                FfClashPath = outPath,
                LogPath = logBase + ".export.log",
                ReportPath = logBase + ".export.json"
            };
            // Any log and report left by an earlier run with the same name are removed first, so
            // progress and failure text come only from this run.
            TryDelete(r.LogPath);
            TryDelete(r.ReportPath);
            // The expected hash is sent only together with model ids or a selection file. With
            // neither, the helper exports without a hash argument.
            var psi = new ProcessStartInfo
            {
                FileName = harness,
                Arguments = Q("--nwd", nwdPath) + " " + Q("--export-mesh", outPath) + " " +
                            Q("--out", r.ReportPath) + " " + Q("--log", r.LogPath) +
                            (modelIds == null ? "" : " " + Q("--source-sha256", expectedHash) + " " +
                                                     Q("--model-ids", string.Join(",", modelIds))) +
                            (selectionFile == null ? "" : " " + Q("--source-sha256", expectedHash) + " " +
                                                          Q("--selection", selectionFile)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(harness)
            };

            var sw = Stopwatch.StartNew();
            if (status != null) status("Starting Navisworks " + year + " (headless)");
            cancellation.ThrowIfCancellationRequested();
            using (Process p = Process.Start(psi))
            {
                if (p == null) throw new InvalidOperationException("could not start " + harness);
                try
                {
                    // Uses the same 2-second polling as ReadModels. The status text adds the
                    // latest export-mesh progress read from the log.
                    while (!p.WaitForExit(2000))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (sw.Elapsed > timeout)
                            throw new TimeoutException("Navisworks export exceeded " +
                                timeout.TotalMinutes + " minutes; see " + r.LogPath);
                        if (status != null)
                            status("Exporting " + Path.GetFileName(nwdPath) + " (" +
                                   (int)sw.Elapsed.TotalSeconds + " s) " + LastLogLine(r.LogPath));
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // The exit code is recorded here, and success is judged only after the process
                    // has been disposed.
                    r.ExitCode = p.ExitCode;
                }
                catch
                {
                    StopOwnedHelper(p);
                    throw;
                }
            }
            // Seconds covers start-up, export and waiting, but not the checks below.
            r.Seconds = sw.Elapsed.TotalSeconds;
            // Exit code 0 without an output file still counts as a failure.
            if (r.ExitCode != 0 || !File.Exists(outPath))
                throw new InvalidOperationException(FailureMessage(
                    "Navisworks export failed", r.ReportPath, r.LogPath, r.ExitCode));
            if (expectedHash != null)
            {
                // First check: the hash the helper embedded in the output header must equal the
                // expected hash.
                if (FfClashFile.ReadHeader(outPath).SourceSha256 != expectedHash)
                    throw new InvalidDataException("The prepared geometry does not match the " +
                        "selected source file. Nothing was added to the project.");
                cancellation.ThrowIfCancellationRequested();
                // Second check: length and last-write time are captured before and after a fresh
                // hash of the source. If the hash differs or either value changed while hashing,
                // the export is rejected.
                var start = new FileInfo(nwdPath);
                long beforeLength = start.Length;
                long beforeTicks = start.LastWriteTimeUtc.Ticks;
                string observedHash = NwdModelScope.HashFile(nwdPath);
                cancellation.ThrowIfCancellationRequested();
                var finish = new FileInfo(nwdPath);
                if (observedHash != expectedHash || finish.Length != beforeLength ||
                    finish.LastWriteTimeUtc.Ticks != beforeTicks)
                    throw new InvalidDataException("The Navisworks file changed while it was being " +
                        "imported. Earlier geometry is unchanged; import the saved file again.");
                // The source identity fields are filled only on this checked path; otherwise they
                // keep their default values.
                r.SourceSha256 = expectedHash;
                r.SourceLength = beforeLength;
                r.SourceLastWriteUtcTicks = beforeTicks;
            }
            return r;
        }

        private static string Q(string flag, string value)
        {
            // Double quotes are stripped because the value is wrapped in them. Trailing
            // backslashes are doubled, so a value ending in one backslash ends with two before the
            // closing quote, and the Windows argument parser reads one backslash followed by a
            // real closing quote.
            string quoted = (value ?? "").Replace("\"", "");
            int trailing = quoted.Length - quoted.TrimEnd('\\').Length;
            quoted += new string('\\', trailing);
            return flag + " \"" + quoted + "\"";
        }

        private static void StopOwnedHelper(Process process)
        {
            try
            {
                // Exceptions are swallowed because the helper may exit between the check and Kill.
                // Waiting up to 5 seconds lets it finish exiting before the Process is disposed.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Best-effort delete: a missing file or a failed delete is ignored.
        /// </summary>
        private static void TryDelete(string p)
        { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        private static string LastLogLine(string log)
        {
            try
            {
                if (!File.Exists(log)) return "";
                // Opened with ReadWrite sharing because the helper may still have the log open for
                // writing.
                using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string last = "";
                    string line;
                    // The whole log is scanned on each poll to find the last non-empty line.
                    while ((line = reader.ReadLine()) != null)
                        if (line.Length > 0) last = line;
                    const string marker = "export-mesh:";
                    var start = last.IndexOf(marker, StringComparison.Ordinal);
                    // Only the text after export-mesh: is shown, so a last line ending in
                    // export-mesh: step 3 yields step 3. Any other last line yields an empty
                    // string.
                    return start >= 0 ? last.Substring(start + marker.Length).Trim() : "";
                }
            }
            catch { return ""; }
        }

        internal static string FailureMessage(string operation, string report, string log,
                                               int exitCode)
        {
            // Detail sources in order: the JSON report, then the log's FAILED lines, then a
            // generic sentence with the exit code.
            string detail = ReportFailure(report) ?? LogFailure(log) ??
                "The Navisworks helper exited with code " + exitCode +
                " without the expected output.";
            string message = operation + ". " + detail;
            if (!string.IsNullOrWhiteSpace(log))
            {
                string safeLog;
                try
                {
                    // The log is shown as a full path when it can be resolved; a path that cannot
                    // be resolved is shown as given.
                    safeLog = Path.GetFullPath(log);
                }
                catch
                {
                    safeLog = log;
                }
                message += " Log: " + safeLog;
            }
            return message;
        }

        /// <summary>The helper report's first error, in priority order. Bounded so a valid
        /// but pathological report cannot turn a failure statement into a large one.</summary>
        private static string ReportFailure(string report)
        {
            try
            {
                using (var fileStream = new FileStream(report, FileMode.Open, FileAccess.Read,
                           FileShare.Read))
                {
                    // A report over 1 MiB is ignored, so the caller falls back to the log.
                    if (fileStream.Length > 1024 * 1024) return null;
                    // MaxDepth 32 and no date parsing keep loading bounded and keep string values
                    // as they were written.
                    using (var stream = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                    using (var reader = new Newtonsoft.Json.JsonTextReader(stream)
                           { MaxDepth = 32, DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                    {
                        var root = JObject.Load(reader);
                        // Any content after the first JSON object rejects the whole report.
                        if (reader.Read()) return null;
                        // Keys are tried in this order, and the first one that yields any text
                        // wins.
                        string[] keys = { "error", "fatal", "engineInitializeError", "openError",
                                          "clashError", "selectionError" };
                        for (int keyIndex = 0; keyIndex < keys.Length; keyIndex++)
                        {
                            string key = keys[keyIndex];
                            var detail = new List<string>();
                            var token = root[key];
                            // Follows at most four levels. An object contributes its message
                            // string and moves on to its inner member, and a string contributes
                            // itself and ends the chain. For example, message open failed with
                            // inner message disk gives open failed disk.
                            for (int i = 0; token != null && i < 4; i++)
                            {
                                var value = token.Type == JTokenType.Object
                                    ? token["message"] : token;
                                string text = value == null || value.Type
                                               != JTokenType.String
                                    ? "" : FailureLine((string)value);
                                // A text repeated within one chain is kept once.
                                if (text.Length > 0 && !detail.Contains(text)) detail.Add(text);
                                token = token.Type == JTokenType.Object ? token["inner"] : null;
                            }
                            if (detail.Count > 0)
                                return FailureLine(string.Join(" ", detail));
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>When the helper exits before writing its structured report, the log
        /// carries the statement: take the freshest FAILED line in the bounded log tail.</summary>
        private static string LogFailure(string log)
        {
            const string marker = "FAILED:";
            try
            {
                using (var fileStream = new FileStream(log, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite))
                {
                    // Reads at most the last 64 KiB; for a 10 KiB log it seeks to the start and
                    // reads everything.
                    int bytes = (int)Math.Min(fileStream.Length, 64 * 1024);
                    fileStream.Seek(-bytes, SeekOrigin.End);
                    byte[] buffer = new byte[bytes];
                    int got = 0;
                    int read;
                    // Loops because one Read may return fewer bytes than requested.
                    while (got < bytes && (read = fileStream.Read(buffer, got, bytes - got)) > 0)
                        got += read;
                    // Splitting on \n leaves any \r, which Trim removes. The first line may be cut
                    // partway by the seek and is still examined.
                    string[] lines = System.Text.Encoding.UTF8.GetString(buffer, 0, got)
                                                    .Split('\n');
                    // Scans from the end, so the most recent FAILED line wins.
                    for (int line = lines.Length - 1; line >= 0; line--)
                    {
                        string value = lines[line].Trim();
                        // A leading bracketed prefix is dropped before the marker test, so [t]
                        // FAILED: cannot open yields cannot open.
                        if (value.StartsWith("[", StringComparison.Ordinal))
                        {
                            var closeBracket = value.IndexOf(']');
                            if (closeBracket >= 0) value = value.Substring(closeBracket + 1).TrimStart();
                        }
                        if (!value.StartsWith(marker, StringComparison.Ordinal)) continue;
                        value = FailureLine(value.Substring(marker.Length));
                        // A FAILED line with nothing after the marker is skipped in favour of an
                        // earlier one.
                        if (value.Length > 0) return value;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>One line of at most 1000 characters: whitespace, control and format
        /// characters collapse to single spaces.</summary>
        private static string FailureLine(string value)
        {
            // Null, empty or blank input gives an empty string, which callers treat as no detail.
            if (string.IsNullOrWhiteSpace(value)) return "";
            var text = new StringBuilder();
            foreach (char ch in value)
            {
                bool blank = char.IsWhiteSpace(ch) || char.IsControl(ch) ||
                             char.GetUnicodeCategory(ch) == UnicodeCategory.Format;
                // Blanks at the start and blanks after another blank are dropped, so a, CR, LF,
                // tab, b becomes a b.
                if (blank && (text.Length == 0 || text[text.Length - 1] == ' ')) continue;
                // Once 1000 characters are kept, ... is appended only if another character is
                // about to be added, so the result is at most 1003 characters.
                if (text.Length == 1000)
                {
                    text.Append("...");
                    break;
                }
                text.Append(blank ? ' ' : ch);
            }
            // Trim removes a trailing space left by a final blank.
            return text.ToString().Trim();
        }

        /// <summary>
        /// Filled by ExportCore: the paths and year before the helper starts, the exit code and
        /// duration after it exits, and the source identity only when a hash was expected.
        /// </summary>
        public sealed class Result
        {
            public int ExitCode;
            public double Seconds;
            public int NavisYear;
            public string SourceSha256;
            public long SourceLength;
            /// <summary>
            /// Ticks of the source's UTC last-write time, captured around the hash check.
            /// </summary>
            public long SourceLastWriteUtcTicks;
            /// <summary>
            /// Paths default to an empty string rather than null.
            /// </summary>
            public string FfClashPath = "";
            public string LogPath = "";
            public string ReportPath = "";
            public string HarnessPath = "";
        }
    }
}
