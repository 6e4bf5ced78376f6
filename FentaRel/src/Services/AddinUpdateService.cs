/*
 * Checks a remote JSON manifest for a newer release, downloads and hash-checks its installer into
 * a staging folder, and later hands installation to a generated PowerShell helper that keeps
 * running after the host exits. CheckAndStageAsync fills the static properties that
 * RunStagedInstaller reads, so staging must succeed before running does anything.
 * RunStagedInstaller writes the script from AddinUpdateScript.Build to disk, launches it hidden,
 * and can ask the Revit main window to close. The script waits for the host processes to exit,
 * runs the installer silently under a machine-wide mutex, reports progress through a small form
 * and a status file, and may reopen Revit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FentaRel.Services.TypeIcons;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Produces the helper script text; every caller-supplied string is embedded inside a
    /// single-quoted PowerShell literal after its quotes are doubled.
    /// </summary>
    internal static class AddinUpdateScript
    {
        /// <summary>
        /// The pid is the process the script first waits on and also names the status file, e.g.
        /// pid 4120 gives update-status-4120.txt beside the script; the reopen block is emitted
        /// only when closeRevitNow is true and revitExe is non-empty.
        /// </summary>
        internal static string Build(int pid, string installer, string product, string version,
            bool closeRevitNow, string revitExe)
        {
            var s = new System.Text.StringBuilder();
            // Non-terminating errors are silenced so a failed step, such as querying a process
            // that is gone, does not stop the script.
            s.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
            s.AppendLine("$statusPath = Join-Path (Split-Path -Parent $PSCommandPath) 'update-status-" + pid + ".txt'");
            s.AppendLine("$ui = $null; $lbl = $null; $bar = $null");
            // The form is optional: if WinForms cannot load, $ui stays null and Say only writes
            // the status file.
            s.AppendLine("try {");
            s.AppendLine("  Add-Type -AssemblyName System.Windows.Forms");
            s.AppendLine("  Add-Type -AssemblyName System.Drawing");
            s.AppendLine("  $ui = New-Object System.Windows.Forms.Form");
            s.AppendLine("  $ui.Text = '" + PsLit(product) + " Update'");
            s.AppendLine("  $ui.ClientSize = New-Object System.Drawing.Size(460,118)");
            s.AppendLine("  $ui.StartPosition = 'CenterScreen'");
            s.AppendLine("  $ui.FormBorderStyle = 'FixedDialog'");
            s.AppendLine("  $ui.MaximizeBox = $false");
            s.AppendLine("  $ui.MinimizeBox = $false");
            s.AppendLine("  $ui.TopMost = $true");
            s.AppendLine("  $lbl = New-Object System.Windows.Forms.Label");
            s.AppendLine("  $lbl.SetBounds(18,18,424,46)");
            s.AppendLine("  $ui.Controls.Add($lbl)");
            s.AppendLine("  $bar = New-Object System.Windows.Forms.ProgressBar");
            s.AppendLine("  $bar.SetBounds(18,72,424,14)");
            s.AppendLine("  $bar.Style = 'Marquee'");
            s.AppendLine("  $ui.Controls.Add($bar)");
            s.AppendLine("  $ui.Show(); [void]$ui.Activate()");
            s.AppendLine("} catch { $ui = $null }");
            // Writes the status file first, then mirrors the text on the form; $done turns the
            // marquee into a full solid bar to mark a final state.
            s.AppendLine("function Say($t, $done) {");
            s.AppendLine("  try { [System.IO.File]::WriteAllText($statusPath, [string]$t) } catch { }");
            s.AppendLine("  if (-not $ui) { return }");
            s.AppendLine("  try {");
            s.AppendLine("    $lbl.Text = $t");
            s.AppendLine("    if ($done) { $bar.Style = 'Blocks'; $bar.Value = 100 }");
            s.AppendLine("    [System.Windows.Forms.Application]::DoEvents()");
            s.AppendLine("  } catch { }");
            s.AppendLine("}");
            // Waits by calling DoEvents every 60 ms rather than sleeping in one block, so the form
            // keeps repainting during long waits.
            s.AppendLine("function Pump($ms) {");
            s.AppendLine("  $end = (Get-Date).AddMilliseconds($ms)");
            s.AppendLine("  while ((Get-Date) -lt $end) {");
            s.AppendLine("    try { [System.Windows.Forms.Application]::DoEvents() } catch { }");
            s.AppendLine("    Start-Sleep -Milliseconds 60");
            s.AppendLine("  }");
            s.AppendLine("}");
            // Keeps the final message visible for $secs seconds before closing the form.
            s.AppendLine("function Bye($secs) {");
            s.AppendLine("  if ($secs -gt 0) { Pump ($secs * 1000) }");
            s.AppendLine("  try { if ($ui) { $ui.Close(); $ui.Dispose() } } catch { }");
            s.AppendLine("}");
            s.AppendLine("Say 'Waiting for Revit to close...' $false");
            // Waits up to 600 seconds for the launching process; if it is still alive afterwards,
            // $promptClose is false and Revit is never reopened below.
            s.AppendLine("$trigDeadline = (Get-Date).AddSeconds(600)");
            s.AppendLine("while ((Get-Process -Id " + pid + " -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $trigDeadline)) { Pump 500 }");
            s.AppendLine("$promptClose = -not (Get-Process -Id " + pid + " -ErrorAction SilentlyContinue)");
            // Each helper drops a lock file named after its own PowerShell PID so helpers started
            // from several sessions can detect one another.
            s.AppendLine("$lockDir = Join-Path $env:TEMP 'FentaRel-update-helpers'");
            s.AppendLine("New-Item -ItemType Directory -Force -Path $lockDir | Out-Null");
            s.AppendLine("$myLock = Join-Path $lockDir (\"$PID.lock\")");
            s.AppendLine("Set-Content -Path $myLock -Value $PID");
            // Then waits up to three hours for all Revit and Roamer processes to exit, refreshing
            // the counts about every 900 ms.
            s.AppendLine("$limit = (Get-Date).AddHours(3)");
            s.AppendLine("function RunningHosts { @(Get-Process -Name Revit,Roamer -ErrorAction SilentlyContinue) }");
            s.AppendLine("while ((RunningHosts) -and ((Get-Date) -lt $limit)) {");
            s.AppendLine("  $n = @(Get-Process -Name Revit -ErrorAction SilentlyContinue).Count");
            s.AppendLine("  $nav = @(Get-Process -Name Roamer -ErrorAction SilentlyContinue).Count");
            s.AppendLine("  Say (\"Waiting for Revit and Navisworks to close... ($n Revit, $nav Navisworks)\") $false");
            s.AppendLine("  Pump 900");
            s.AppendLine("}");
            // If hosts are still running at the limit, the installer is not run and the staged
            // file stays where it is.
            s.AppendLine("if (RunningHosts) {");
            s.AppendLine("  Remove-Item $myLock -ErrorAction SilentlyContinue");
            s.AppendLine("  Say 'Update postponed - Revit or Navisworks is still open. Close both applications and retry the update.' $true");
            s.AppendLine("  Bye 8");
            s.AppendLine("  exit");
            s.AppendLine("}");
            s.AppendLine("Pump 2000");
            s.AppendLine("Say '" + PsLit("Installing " + product + " " + version + "...") + "' $false");
            // The named global mutex lets only one helper run setup at a time when several
            // sessions staged an update; WaitOne has no timeout.
            s.AppendLine("$mtx = New-Object System.Threading.Mutex($false, 'Global\\FentaRelUpdateHelper')");
            s.AppendLine("try { [void]$mtx.WaitOne() } catch {}");
            s.AppendLine("$proc = $null");
            // If setup cannot be started, $proc stays null and $code stays -1, which the check
            // below reports as a failure.
            s.AppendLine("try { $proc = Start-Process -FilePath " + PsQuote(installer) + " -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART' -PassThru -ErrorAction Stop } catch { }");
            s.AppendLine("while ($proc -and -not $proc.HasExited) { Pump 300 }");
            s.AppendLine("$code = -1");
            s.AppendLine("try { if ($proc) { $code = $proc.ExitCode } } catch { }");
            s.AppendLine("try { $mtx.ReleaseMutex() } catch {}");
            s.AppendLine("Remove-Item $myLock -ErrorAction SilentlyContinue");
            // Any non-zero exit code, including -1 for a setup that never started, is shown as a
            // failure for 25 seconds.
            s.AppendLine("if ($code -ne 0) {");
            s.AppendLine("  $msg = '" + PsLit(product + " " + version + " setup did not confirm completion (exit code ") + "' + $code + '). Close Revit and Navisworks, then run the downloaded installer again. Check updates.example if this keeps happening.'");
            s.AppendLine("  Say $msg $true");
            s.AppendLine("  Bye 25");
            s.AppendLine("  exit");
            s.AppendLine("}");
            s.AppendLine("Say '" + PsLit(product + " " + version + " installed.") + "' $true");
            if (closeRevitNow && !string.IsNullOrEmpty(revitExe))
            {
                // Reopening needs three things: the launching process exited during the first
                // wait, no other helper lock belongs to a live process, and no host is running, so
                // a helper does not reopen Revit while other installs are still pending.
                s.AppendLine("$others = @(Get-ChildItem $lockDir -Filter *.lock -ErrorAction SilentlyContinue | Where-Object { $_.BaseName -ne \"$PID\" -and (Get-Process -Id ([int]$_.BaseName) -ErrorAction SilentlyContinue) })");
                s.AppendLine("if ($promptClose -and $others.Count -eq 0 -and -not (RunningHosts)) {");
                s.AppendLine("  Say '" + PsLit(product + " " + version + " installed. Reopening Revit...") + "' $true");
                s.AppendLine("  Pump 1200");
                s.AppendLine("  Start-Process -FilePath " + PsQuote(revitExe));
                s.AppendLine("}");
            }
            s.AppendLine("Bye 4");
            return s.ToString();
        }

        /// <summary>
        /// Wraps a value as a single-quoted PowerShell literal with embedded quotes doubled, so
        /// a'b.exe becomes 'a''b.exe'; null becomes ''.
        /// </summary>
        private static string PsQuote(string value) =>
            "'" + (value ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// Same escaping without outer quotes, for text spliced into a literal whose quotes the
        /// script line already supplies.
        /// </summary>
        private static string PsLit(string value) => (value ?? "").Replace("'", "''");
    }

    public static class AddinUpdateService
    {
        private const string ManifestUrl = "https://updates.example/downloads/fentarel-latest.json";
        /// <summary>
        /// Set after the helper starts so repeated calls in the same session do not launch a second
        /// helper.
        /// </summary>
        private static bool _launched;

        public static bool UpdateReady { get; private set; }
        public static string AvailableVersion { get; private set; }
        public static string ReleaseNotes { get; private set; }
        public static bool Mandatory { get; private set; }
        public static string StagedInstaller { get; private set; }
        public static bool InstallOnExit { get; set; }

        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Holds a single skipped version; each SkipVersion call replaces it.
        /// </summary>
        private static string SkipFilePath => Path.Combine(App.UserDataDir, "update-skip.txt");

        private static string StageDir => Path.Combine(App.TempDataDir, "update");

        /// <summary>
        /// Every failure (network, parse, file IO) is swallowed and leaves the public state
        /// unchanged, so callers check UpdateReady instead of catching exceptions; the properties
        /// are set only once the installer sits under its final name.
        /// </summary>
        public static async Task CheckAndStageAsync(string runningVersion)
        {
            try
            {
                var raw = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
                // Leading BOM, zero-width spaces and whitespace are removed so they do not reach
                // JObject.Parse.
                raw = raw?.TrimStart('\uFEFF', '\u200B', ' ', '\t', '\r', '\n');
                if (string.IsNullOrEmpty(raw)) return;
                var j = JObject.Parse(raw);
                string latest = (string)j["version"];
                string url = (string)j["url"];
                // Dashes are removed and HashMatches ignores case, so AB-CD and abcd forms both
                // match.
                string sha256 = ((string)j["sha256"] ?? "").Replace("-", "").Trim();
                bool mandatory = (bool?)j["mandatory"] ?? false;
                string notes = (string)j["notes"] ?? "";

                // The nativePreviewOff list is applied on every successful fetch, even when no
                // update follows; missing or null passes an empty list, and an array with any
                // non-string element is ignored. Its own catch keeps a failure here from ending
                // the update check.
                try
                {
                    var jt = j["nativePreviewOff"];
                    if (jt == null || jt.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                    {
                        Services.TypeIcons.NativeTypePreview.ApplyRemoteOff(new string[0]);
                    }
                    else if (jt is Newtonsoft.Json.Linq.JArray arr)
                    {
                        var ids = new string[arr.Count];
                        bool allStrings = true;
                        for (int i = 0; i < ids.Length && allStrings; i++)
                        {
                            allStrings = arr[i].Type == Newtonsoft.Json.Linq.JTokenType.String;
                            if (allStrings) ids[i] = (string)arr[i];
                        }
                        if (allStrings) Services.TypeIcons.NativeTypePreview.ApplyRemoteOff(ids);
                    }
                }
                catch { }
                // A release is staged only when it parses as newer than the running version, and a
                // mandatory release ignores the user's skip choice.
                if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(url)) return;
                if (!IsNewer(latest, runningVersion)) return;
                if (!mandatory && IsSkipped(latest)) return;

                Directory.CreateDirectory(StageDir);
                // Version 2.4.1 stages FentaRel-Setup-2.4.1.exe.
                string dest = Path.Combine(StageDir, "FentaRel-Setup-" + latest + ".exe");

                // An existing file with a matching hash is reused without downloading; with no
                // expected hash, any existing file is reused.
                if (!File.Exists(dest) || !HashMatches(dest, sha256))
                {
                    // The body goes to a .part file first so a partial download never sits under
                    // the final name.
                    string tmp = dest + ".part";
                    // ResponseHeadersRead streams the body to disk instead of buffering all of it
                    // in memory.
                    using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
                        }
                    }
                    // On a hash mismatch the download is deleted and no update is marked ready.
                    if (!string.IsNullOrEmpty(sha256) && !HashMatches(tmp, sha256))
                    {
                        try { File.Delete(tmp); } catch { }
                        return;
                    }
                    // File.Move fails when the target exists, so an old copy whose hash did not
                    // match is removed first.
                    if (File.Exists(dest)) { try { File.Delete(dest); } catch { } }
                    File.Move(tmp, dest);
                }

                AvailableVersion = latest;
                ReleaseNotes = notes;
                Mandatory = mandatory;
                StagedInstaller = dest;
                UpdateReady = true;
            }
            catch { }
        }

        /// <summary>
        /// Returns true when a helper was started now or earlier in this process, false when
        /// nothing is staged or launching throws. closeRevitNow both permits reopening in the
        /// script and posts WM_CLOSE so the script's first wait can end.
        /// </summary>
        public static bool RunStagedInstaller(bool closeRevitNow = false)
        {
            try
            {
                if (_launched) return true;
                if (string.IsNullOrEmpty(StagedInstaller) || !File.Exists(StagedInstaller)) return false;

                var me = Process.GetCurrentProcess();
                int pid = me.Id;
                string revitExe = null;
                // If reading the executable path fails, revitExe stays null and the script leaves
                // out the reopen block.
                try { revitExe = me.MainModule?.FileName; } catch { }

                Directory.CreateDirectory(StageDir);
                // The pid in the name keeps helpers from separate sessions from overwriting each
                // other's script.
                string helper = Path.Combine(StageDir, $"apply-update-{pid}.ps1");
                string installer = StagedInstaller;
                string product = "FentaRel";
                string version = AvailableVersion ?? "";

                File.WriteAllText(helper, AddinUpdateScript.Build(
                    pid, installer, product, version, closeRevitNow, revitExe));

                // Bypass lets the generated, unsigned script run under any execution policy; the
                // console is hidden and the script shows its own form.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + helper + "\"",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
                _launched = true;

                if (closeRevitNow)
                {
                    try
                    {
                        // PostMessage queues WM_CLOSE and returns at once, so Revit closes as if
                        // the user closed its window, after this method returns.
                        var handle = App.SharedUIApp?.MainWindowHandle ?? IntPtr.Zero;
                        if (handle != IntPtr.Zero)
                        {
                            PostMessage(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        }
                    }
                    catch { }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// False if either string fails to parse, so an unreadable version never triggers an
        /// update; v2.5 against 2.4.9 compares 2.5.0 with 2.4.9 and returns true.
        /// </summary>
        internal static bool IsNewer(string candidate, string running)
        {
            return TryVer(candidate, out var c) && TryVer(running, out var r) && c > r;
        }

        /// <summary>
        /// Normalises a tag for Version.TryParse by trimming, dropping a leading v or V, cutting at
        /// the first '-', '+' or space past the first character, and padding two parts to three.
        /// v2.5.0-beta becomes 2.5.0, and 2.5 becomes 2.5.0, so it equals 2.5.0 instead of sorting
        /// below it.
        /// </summary>
        private static bool TryVer(string s, out Version v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().TrimStart('v', 'V');
            int cut = s.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut > 0) s = s.Substring(0, cut);
            if (s.Split('.').Length == 2) s += ".0";
            return Version.TryParse(s, out v);
        }

        private static bool HashMatches(string path, string expectedHex)
        {
            // An empty expected hash counts as a match; an unreadable file counts as a mismatch.
            if (string.IsNullOrEmpty(expectedHex)) return true;
            try
            {
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    var hex = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    return string.Equals(hex, expectedHex, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        private const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Overwrites the file, so only the most recently skipped version is remembered; null
        /// stores an empty string.
        /// </summary>
        public static void SkipVersion(string version)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SkipFilePath));
                File.WriteAllText(SkipFilePath, version ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Compares the trimmed file text case-insensitively with the raw manifest string, so a
        /// skipped 2.4.1 does not match v2.4.1.
        /// </summary>
        private static bool IsSkipped(string version)
        {
            try
            {
                return File.Exists(SkipFilePath)
                    && string.Equals(File.ReadAllText(SkipFilePath).Trim(), version,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
