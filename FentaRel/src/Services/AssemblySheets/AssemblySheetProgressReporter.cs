/*
 * Two helpers report the progress of assembly sheet operations. AssemblySheetProgressReporter
 * throttles calls to a progress callback. AssemblySheetOperationTrace writes tab-separated lines
 * for the start, phase ends, throttled progress and at most one success or failure line to a sink
 * such as FileSink. Both take an optional elapsed-milliseconds clock, falling back to a stopwatch.
 * Exceptions from callbacks and sinks are swallowed, so reporting cannot abort the operation
 * itself.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace FentaRel.Services.AssemblySheets
{
    /// <summary>Throttles progress reports. Reports from the same phase within
    /// 250 ms are dropped unless they reach 100%; phase changes are delivered
    /// immediately.</summary>
    internal sealed class AssemblySheetProgressReporter
    {
        private readonly Action<int, string, string> _report;
        private readonly Func<long> _elapsed;
        private string _phase;
        private long _lastSent;

        /// <summary>
        /// The elapsed parameter lets callers supply their own clock; otherwise time runs from
        /// construction.
        /// </summary>
        internal AssemblySheetProgressReporter(Action<int, string, string> report, Func<long> elapsed = null)
        {
            _report = report;
            var watch = Stopwatch.StartNew();
            _elapsed = elapsed ?? (() => watch.ElapsedMilliseconds);
        }

        internal void Report(int percent, string phase, string detail)
        {
            long now = _elapsed();
            // Within one phase, reports at 0 ms and 100 ms send only the first; the next one sends
            // at 250 ms or later, or at once for 100%. A new phase name always sends.
            if (phase == _phase && percent != 100 && now - _lastSent < 250) return;
            _phase = phase;
            _lastSent = now;
            try { _report?.Invoke(percent, phase, detail); } catch { }
        }
    }

    /// <summary>Lifecycle and latest-progress trace for an assembly sheet
    /// operation, written as single tab-separated lines to a sink.</summary>
    internal sealed class AssemblySheetOperationTrace : IDisposable
    {
        private readonly Action<string> _sink;
        private readonly Func<long> _elapsed;
        /// <summary>
        /// A short random id ties together the lines of one operation when several operations write
        /// to the same file.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 10);
        private string _phase = "Starting";
        private string _detail = "";
        private long _phaseStarted;
        private long _lastWrite;
        private bool _finished;

        internal AssemblySheetOperationTrace(string operation, int sheetCount, Action<string> sink, Func<long> elapsed = null)
        {
            _sink = sink;
            var watch = Stopwatch.StartNew();
            _elapsed = elapsed ?? (() => watch.ElapsedMilliseconds);
            Write("start", "operation=" + Clean(operation) + "\tsheets=" + sheetCount);
        }

        internal void Report(int percent, string phase, string detail)
        {
            if (_finished) return;
            long now = _elapsed(); string safePhase = Clean(phase);
            _detail = Clean(detail);
            // On a phase change, the previous phase gets its duration, then progress is written at
            // once. The first report ends "Starting", timed from construction.
            if (safePhase != _phase)
            {
                Write("phase-end", "phase=" + _phase + "\tphaseMs=" + (now - _phaseStarted));
                _phase = safePhase; _phaseStarted = now; _lastWrite = now;
                Write("progress", "percent=" + percent + "\tphase=" + _phase + "\tdetail=" + _detail);
                return;
            }
            // Progress in an unchanged phase is written at most once a second, but _detail is
            // still updated, so the final line shows the latest detail.
            if (now - _lastWrite >= 1000) { _lastWrite = now; Write("progress", "percent=" + percent + "\tphase=" + _phase + "\tdetail=" + _detail); }
        }

        /// <summary>
        /// Only the first call writes; later calls to Complete or Report are ignored.
        /// </summary>
        internal void Complete(bool success, string errorType = null, string errorMessage = null)
        {
            if (_finished) return;
            _finished = true;
            Write(success ? "success" : "failed", "phase=" + _phase + "\tphaseMs=" + (_elapsed() - _phaseStarted) + "\tdetail=" + _detail +
                (errorType == null ? "" : "\terrorType=" + Clean(errorType)) + (errorMessage == null ? "" : "\terror=" + Clean(errorMessage)));
        }

        public void Dispose()
        {
            // An operation that was never completed is recorded as a failure.
            if (!_finished) Complete(false, "OperationExited");
        }

        private void Write(string kind, string fields)
        {
            try
            {
                _sink?.Invoke(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\tid=" + _id +
                              "\telapsedMs=" + _elapsed() + "\t" + kind + "\t" + fields);
            }
            catch { }
        }

        /// <summary>
        /// Replacing CR, LF and tab keeps each record on one line with parseable fields; values are
        /// capped at 400 characters.
        /// </summary>
        private static string Clean(string value)
        { string safe = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '); return safe.Length <= 400 ? safe : safe.Substring(0, 400); }

        /// <summary>File sink that appends lines and, when the file would exceed
        /// the size limit, keeps the old content as a ".previous" copy and starts
        /// the file afresh.</summary>
        internal static Action<string> FileSink(Func<string> path, long maximumBytes = 2L * 1024 * 1024)
        {
            return line =>
            {
                try
                {
                    // The path is read for every line, so the trace location can change while the
                    // sink is in use.
                    string traceFile = path();
                    Directory.CreateDirectory(Path.GetDirectoryName(traceFile));
                    // The extra 2 bytes cover the line break. Rotation overwrites any older
                    // ".previous" file, so at most two files exist.
                    if (File.Exists(traceFile) && new FileInfo(traceFile).Length + Encoding.UTF8.GetByteCount(line) + 2 > maximumBytes)
                    {
                        File.Copy(traceFile, traceFile + ".previous", true);
                        File.WriteAllText(traceFile, "", Encoding.UTF8);
                    }
                    File.AppendAllText(traceFile, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            };
        }
    }
}
