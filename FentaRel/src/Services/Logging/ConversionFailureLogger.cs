/*
 * Appends one CSV row per conversion context to a single session file, marking the row Converted
 * when the context was committed and Failed otherwise. Log works out the status, and AppendRow
 * takes a shared lock before it lazily fixes the file path through EnsureSessionFile. The path is
 * static, so every row in the process goes to the same file. The header is written only when that
 * file does not yet exist. Any write error is swallowed.
 */
using System;
using System.IO;
using System.Text;
using FentaRel.Models;

namespace FentaRel.Services.Logging
{
/// <summary>
/// Records elementId + status + stage + warnings for every conversion attempt,
/// converted or failed, in one session log.
///
/// Rows are written to:
///   %APPDATA%\LandeTo\Logs\SystemConversionFailures_YYYYMMDD_HHmmss.csv
/// </summary>
public static class ConversionFailureLogger
{
private static readonly object _fileLock = new object();

/// <summary>
/// Null until the first row is written and never cleared afterwards, so the name chosen on the
/// first call holds for the whole session.
/// </summary>
private static string? _sessionFilePath;

private const string CsvHeader =
"ElementId,Status,ResultElementId,RevitFamily,RevitType,SystemType,PatternGroup,TargetService,TargetSpec,FailureStage,Warnings,Timestamp";

public static string CurrentSessionLogPath
{
get => _sessionFilePath ?? "";
private set => _sessionFilePath = value;
}

public static void Log(FabConversionContext ctx)
{
var status = ctx.WasCommitted
? "Converted"
: "Failed";

AppendRow(ctx, status);
}

private static void AppendRow(FabConversionContext ctx, string status)
{
if (ctx == null) return;

lock (_fileLock)
{
EnsureSessionFile();

try
{
// Checked before the StreamWriter opens, because opening in append mode creates the file and the
// header would then never be written.
var needsHeader = !File.Exists(_sessionFilePath);

using var sw = new StreamWriter(
_sessionFilePath!,
append: true,
encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

if (needsHeader)
sw.WriteLine(BuildHeader());

sw.WriteLine(BuildRow(ctx, status));
}
catch
{
// Logging must never crash conversion.
}
}
}

private static void EnsureSessionFile()
{
if (!string.IsNullOrEmpty(_sessionFilePath))
return;

var folder = Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
"LandeTo",
"Logs");

try
{
if (!Directory.Exists(folder))
Directory.CreateDirectory(folder);
}
catch
{
// If the app-data folder cannot be created, the log falls back to the user's temp folder.
folder = Path.GetTempPath();
}

var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

_sessionFilePath = Path.Combine(
folder,
$"SystemConversionFailures_{stamp}.csv");
}

private static string BuildHeader()
{
return CsvHeader;
}

private static string BuildRow(
FabConversionContext ctx,
string status)
{
var elementId =
ctx.SourceElementId?.Value.ToString() ?? "";

var resultId =
ctx.ResultElementId?.Value.ToString() ?? "";

var sourceFamily =
ctx.SourceFamilyName ?? "";

var sourceType =
ctx.SourceTypeName ?? "";

var systemType =
ctx.SystemType ?? "";

var patternGroup =
ctx.PatternGroup ?? "";

var targetService =
ctx.Mapping?.ServiceName ?? "";

var targetSpec =
ctx.TargetSpecName ?? "";

var failureStage =
ctx.FailureStage ?? "";

// Warnings are joined into one field with " | " so that each row keeps exactly twelve columns.
var warnings =
ctx.Warnings != null
? string.Join(" | ", ctx.Warnings)
: "";

var timestamp =
DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

var sb = new StringBuilder();

// Field order must match CsvHeader column for column.
sb.Append(CsvEscape(elementId));
sb.Append(',');
sb.Append(CsvEscape(status));
sb.Append(',');
sb.Append(CsvEscape(resultId));
sb.Append(',');
sb.Append(CsvEscape(sourceFamily));
sb.Append(',');
sb.Append(CsvEscape(sourceType));
sb.Append(',');
sb.Append(CsvEscape(systemType));
sb.Append(',');
sb.Append(CsvEscape(patternGroup));
sb.Append(',');
sb.Append(CsvEscape(targetService));
sb.Append(',');
sb.Append(CsvEscape(targetSpec));
sb.Append(',');
sb.Append(CsvEscape(failureStage));
sb.Append(',');
sb.Append(CsvEscape(warnings));
sb.Append(',');
sb.Append(CsvEscape(timestamp));

return sb.ToString();
}

private static string CsvEscape(string value)
{
if (value == null) value = "";

// Every field is quoted and inner quotes are doubled, so a"b is written as "a""b".
return "\"" + value.Replace("\"", "\"\"") + "\"";
}
}
}
