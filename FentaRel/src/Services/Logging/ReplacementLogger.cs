using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using FentaRel.Models;

namespace FentaRel.Services.Logging
{
/// <summary>
/// Appends replacement decisions to a per-session CSV log.
///
/// Log file location:
///   %APPDATA%\LandeTo\Logs\ReplacementLog_YYYYMMDD_HHmmss.csv
///
/// One file per session (created lazily on first write).
///
/// CSV columns:
///   ElementId, OriginalCid, OriginalItm, ReplacementCid, ReplacementItm,
///   PatternLabel, Reason, UserChoice, Status, Timestamp
/// </summary>
public static class ReplacementLogger
{
private static readonly object _fileLock = new object();

private static string? _sessionFilePath;

private const string CsvHeader =
"ElementId,OriginalCid,OriginalItm,ReplacementCid,ReplacementItm,PatternLabel,Reason,UserChoice,Status,Timestamp";

// ── Public API ────────────────────────────────────────────────────────────

/// <summary>Full path of the current session log file (may be empty if nothing logged yet).</summary>
public static string CurrentSessionLogPath
{
get => _sessionFilePath ?? "";
private set => _sessionFilePath = value;
}

/// <summary>
/// Appends decisions to the session log.
/// </summary>
public static void Log(IList<AdjacencyCandidate> candidates)
{
// Null or empty lists return before the session file is created, so no header-only file appears.
if (candidates == null || candidates.Count == 0) return;

lock (_fileLock)
{
EnsureSessionFile();

try
{
// Checked under the lock so that only the first writer adds the header.
bool needsHeader = !File.Exists(_sessionFilePath!);
using var sw = new StreamWriter(_sessionFilePath!, append: true,
encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

if (needsHeader) sw.WriteLine(CsvHeader);

// All candidates from one call are written through one open writer, as one contiguous block.
foreach (var cand in candidates)
sw.WriteLine(BuildRow(cand));
}
catch
{
// Logging must never crash the caller
}
}
}

// ── Internals ─────────────────────────────────────────────────────────────

private static void EnsureSessionFile()
{
if (!string.IsNullOrEmpty(_sessionFilePath)) return;

string folder = Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
"LandeTo", "Logs");

// CreateDirectory does nothing when the folder already exists. If it fails, the system temp folder
// is used.
try { Directory.CreateDirectory(folder); }
catch { folder = Path.GetTempPath(); }

string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
_sessionFilePath = Path.Combine(folder, $"ReplacementLog_{stamp}.csv");
}

private static string BuildRow(AdjacencyCandidate c)
{
string elementId   = c.OriginalElementId != null ? c.OriginalElementId.Value.ToString() : "";
// Always written, even with no chosen rule. The replacement columns are left empty in that case.
string origCid     = c.OriginalCid.ToString();
string origItm     = c.OriginalItm ?? "";
// With no chosen rule, the replacement columns and Reason are empty, but UserChoice and Status are
// still recorded.
string replCid     = c.ChosenRule != null ? c.ChosenRule.ReplacementCid.ToString() : "";
string replItm     = c.ChosenRule?.ReplacementItm ?? "";
string label       = c.PatternLabel ?? "";
string reason      = c.ChosenRule?.Reason ?? "";
string choice      = c.Decision.ToString();
string statusMsg   = c.StatusMessage ?? "";
// This is the write time, not the time the decision was made.
string ts          = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

var sb = new StringBuilder();
sb.Append(CsvEscape(elementId));    sb.Append(',');
sb.Append(CsvEscape(origCid));      sb.Append(',');
sb.Append(CsvEscape(origItm));      sb.Append(',');
sb.Append(CsvEscape(replCid));      sb.Append(',');
sb.Append(CsvEscape(replItm));      sb.Append(',');
sb.Append(CsvEscape(label));        sb.Append(',');
sb.Append(CsvEscape(reason));       sb.Append(',');
sb.Append(CsvEscape(choice));       sb.Append(',');
sb.Append(CsvEscape(statusMsg));    sb.Append(',');
sb.Append(CsvEscape(ts));
return sb.ToString();
}

/// <summary>
/// Quotes every field and doubles inner quotes, so a"b becomes "a""b".
/// </summary>
private static string CsvEscape(string value)
{
if (value == null) value = "";
return "\"" + value.Replace("\"", "\"\"") + "\"";
}
}
} // namespace FentaRel.Services.Logging
