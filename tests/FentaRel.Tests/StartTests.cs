/*
 * One end-to-end test starts the RevitHost stub under mono as its own process. The stub loads the
 * built add-in manifest, opens the sample model, selects element 10, runs RenumberElementsCommand
 * and saves. The test then checks the printed refusal and that the save file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Commands share the console (TaskDialog) and WinForms, which Mono runs safely on one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FentaRel.Tests
{
    public class StartTests
    {
        // The stand-in host does Revit's part: manifest, OnStartup, model, command, save.
        [Fact]
        public void HostLoadsTheAddInAndRunsACommandOnlyBehindTheExpiryCheck()
        {
            // Walks up from the test binaries until the solution file appears, so the relative
            // paths below resolve from the repository root.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "FentaRel.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // A fresh GUID keeps runs from sharing a save file.
            string saved = Path.Combine(Path.GetTempPath(), "fentarel-host-" + Guid.NewGuid().ToString("N") + ".json");
            var info = new ProcessStartInfo("mono", "stubs/RevitHost/bin/Debug/net48/RevitHost.exe --addin FentaRel/bin/Debug/net48/FentaRel.addin"
                + " --model stubs/RevitHost/SampleModel.json --select 10 --command RenumberElementsCommand --idle-seconds 0 --save " + saved)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = root };
            string output;
            using (var p = Process.Start(info))
            {
                // Closing stdin at once ends any prompt input, so the host cannot wait for
                // answers.
                p.StandardInput.Close();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            // The command is refused by the availability check, yet the model is still saved.
            Assert.Contains("RenumberElementsCommand is not available (FentaRel.Commands.BetaCommandAvailability)", output);
            Assert.True(File.Exists(saved), output);
            File.Delete(saved);
        }
    }
}
