/*
 * Runs the NavisClashHarness console program under mono as a separate process and checks its exit
 * code, console text and JSON output. FindRoot locates the solution folder once, and the paths to
 * the built executable, the Navisworks stub binaries and a sample model are all built from it. One
 * test clashes the sample model, and the other checks argument errors and help.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class NavisClashHarnessTests
    {
        internal static readonly string Root = FindRoot();

        static string FindRoot()
        {
            // Climbs parent folders from the test output until one holds FentaRel.sln.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "FentaRel.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        static (int code, string output) Run(params string[] args)
        {
            string exe = Path.Combine(Root, "NavisClashHarness", "bin", "Debug", "net48", "NavisClashHarness.exe");
            // Arguments are joined with spaces, and only the executable path is quoted.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root
            };
            using (var p = Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill and block the child; the error text is appended after the
                // output.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output + err.Result);
            }
        }

        static string NavisDir => Path.Combine(Root, "stubs", "Navisworks", "bin");
        internal static string Sample => Path.Combine(Root, "stubs", "Navisworks", "samples", "overlap.nwd");

        [Fact]
        public void ClashRunReportsTheOverlapOfTheSampleModel()
        {
            // A new GUID folder keeps each run's output separate.
            string output = Path.Combine(Path.GetTempPath(), "fentarel-harness-" + Guid.NewGuid().ToString("N"), "overlap.json");
            var run = Run("--nwd", Sample, "--navis-dir", NavisDir, "--out", output);
            Assert.True(run.code == 0, run.output);
            // $..results searches the JSON at any depth, and the sample's single overlap must name
            // both the duct and the beam.
            var results = (JArray)JObject.Parse(File.ReadAllText(output)).SelectToken("$..results");
            Assert.Single(results);
            Assert.Contains("Duct 1001", results[0].ToString());
            Assert.Contains("Beam 2001", results[0].ToString());
        }

        [Fact]
        public void OptionsRefuseMissingModelAndUnknownArguments()
        {
            var missing = Run("--navis-dir", NavisDir);
            Assert.Equal(2, missing.code);
            Assert.Contains("--nwd <file> is required", missing.output);
            var unknown = Run("--nwd", Sample, "--bogus");
            Assert.Equal(2, unknown.code);
            Assert.Contains("Unknown argument: --bogus", unknown.output);
            var help = Run("--help");
            // Help also exits with 2 but prints no ERROR text.
            Assert.Equal(2, help.code);
            Assert.DoesNotContain("ERROR", help.output);
        }
    }
}
