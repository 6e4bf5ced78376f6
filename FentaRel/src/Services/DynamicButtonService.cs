/*
 * Keeps user-defined ribbon buttons in a JSON index, compiles script buttons with Roslyn into
 * per-button DLLs, runs chains of existing commands, and adds push buttons to a Revit ribbon
 * panel. The index and the compiled DLLs share one storage directory, and LoadAll and SaveAll
 * always read or rewrite the whole index. CompileScript wraps the user's code in an
 * IExternalCommand class and records the DLL path and class name on the definition, which the
 * caller must then save. AddToRibbon reads those two fields to point a script button at its
 * compiled class, while other modes go to a runner command in the add-in's own assembly.
 */
using Autodesk.Revit.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json;
using FentaRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FentaRel.Services
{
    /// <summary>
    /// Manages the lifecycle of user-defined (custom) ribbon buttons:
    /// persistence to JSON, Roslyn compilation of scripts, and ribbon
    /// button injection.
    /// </summary>
    public class DynamicButtonService
    {
        /// <summary>
        /// Set once in the constructor, and used both for buttons.json and for every
        /// UserScript_*.dll, so one directory holds the index and all compiled scripts.
        /// </summary>
        private readonly string _storageDir;

        // ── Default script template ──────────────────────────────────────────
        public const string ScriptTemplate =
            "// ─── Custom Shop Tool Script ────────────────────────────────────────────────\r\n" +
            "// Available variables (injected automatically):\r\n" +
            "//   Document  doc    – the active Revit document\r\n" +
            "//   UIDocument uidoc – the UI document\r\n" +
            "//   View       view  – the currently active view\r\n" +
            "//\r\n" +
            "// All FentaRel services are available, e.g.:\r\n" +
            "//   var svc = new FentaRel.Services.TagPlacementService(doc, view);\r\n" +
            "//\r\n" +
            "// Wrap model changes in a using-Transaction block:\r\n" +
            "//   using (var tx = new Transaction(doc, \"My Change\")) {\r\n" +
            "//       tx.Start(); /* ... */ tx.Commit();\r\n" +
            "//   }\r\n" +
            "// ────────────────────────────────────────────────────────────────────────────\r\n" +
            "\r\n" +
            "// Example: tag all fabrication parts, then run QC checks\r\n" +
            "var tagSvc = new FentaRel.Services.TagPlacementService(doc, view);\r\n" +
            "int tagged;\r\n" +
            "using (var tx = new Autodesk.Revit.DB.Transaction(doc, \"Custom: Tag Fab Parts\")) {\r\n" +
            "    tx.Start();\r\n" +
            "    tagged = tagSvc.TagFabricationParts();\r\n" +
            "    tx.Commit();\r\n" +
            "}\r\n" +
            "TaskDialog.Show(\"My Script\", $\"{tagged} fabrication part(s) tagged.\");\r\n";

        public DynamicButtonService()
        {
            _storageDir = CustomButtonDef.DefaultStoragePath;
            // Does nothing if the folder already exists. Later writes of the index or of a DLL
            // would fail if the folder were missing.
            Directory.CreateDirectory(_storageDir);
        }

        private string IndexPath => Path.Combine(_storageDir, "buttons.json");

        // ── Load / Save ──────────────────────────────────────────────────────

        public List<CustomButtonDef> LoadAll()
        {
            // A missing or unreadable index yields an empty list. Saving after such a load would
            // replace the index, so one that could not be parsed is first copied to a backup file.
            if (!File.Exists(IndexPath)) return new List<CustomButtonDef>();
            try
            {
                // A file whose JSON is the literal null deserializes to null, which is also turned
                // into an empty list.
                return JsonConvert.DeserializeObject<List<CustomButtonDef>>(
                    File.ReadAllText(IndexPath)) ?? new List<CustomButtonDef>();
            }
            catch
            {
                // The overwrite flag replaces any earlier backup, so only the most recent
                // unreadable index is kept. A failed copy is ignored, and the load still returns
                // an empty list.
                try { File.Copy(IndexPath, IndexPath + ".bak", true); } catch { }
                return new List<CustomButtonDef>();
            }
        }

        /// <summary>
        /// Rewrites the whole index from the given list with no merge, so entries missing from the
        /// list are lost. Write exceptions reach the caller.
        /// </summary>
        public void SaveAll(List<CustomButtonDef> buttons)
        {
            File.WriteAllText(IndexPath,
                JsonConvert.SerializeObject(buttons, Newtonsoft.Json.Formatting.Indented));
        }

        public void Delete(CustomButtonDef btn)
        {
            // DLL removal comes first and ignores failures. The index entry is still removed even
            // if the file stays on disk.
            if (!string.IsNullOrEmpty(btn.CompiledDllPath) && File.Exists(btn.CompiledDllPath))
            {
                try { File.Delete(btn.CompiledDllPath); } catch { }
            }

            var all = LoadAll();
            // The match is by Id, not by reference, so a separate copy of the definition still
            // removes the stored entry, along with any duplicates sharing that Id.
            all.RemoveAll(b => b.Id == btn.Id);
            SaveAll(all);
        }

        // ── Script compilation ───────────────────────────────────────────────

        /// <summary>
        /// Compiles the script stored in <paramref name="btn"/>, saves the
        /// resulting DLL, and updates <c>btn.CompiledDllPath</c>.
        /// Returns an error string, or null on success.
        /// </summary>
        public string? CompileScript(CustomButtonDef btn)
        {
            // Both names come from the Id, so recompiling a button overwrites its earlier DLL. For
            // example, Id "abc" gives class UserScript_abc in UserScript_abc.dll. An Id with
            // characters not allowed in a C# identifier makes compilation fail.
            string className = "UserScript_" + btn.Id;
            string dllPath   = Path.Combine(_storageDir, className + ".dll");
            string wrapped   = WrapScript(btn.ScriptCode, className, btn.Name);

            var tree = CSharpSyntaxTree.ParseText(wrapped);

            var ownAssembly = typeof(App).Assembly;
            // References every non-dynamic loaded assembly that has a file location. Assemblies
            // whose names start with FentaRel are left out, except the add-in's own assembly.
            var refs = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                .Where(a => a == ownAssembly ||
                            !a.GetName().Name!.StartsWith("FentaRel", StringComparison.OrdinalIgnoreCase))
                .Select(a => (MetadataReference)MetadataReference.CreateFromFile(a.Location))
                .ToList();

            var opts = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                .WithOptimizationLevel(OptimizationLevel.Release);

            var compilation = CSharpCompilation.Create(className, new[] { tree }, refs, opts);

            using var ms     = new MemoryStream();
            // Emitting into memory means nothing is written on failure, and any DLL from an
            // earlier successful compile stays in place.
            var result       = compilation.Emit(ms);

            if (!result.Success)
            {
                var errors = result.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Select(d =>
                    {
                        var pos = d.Location.GetLineSpan().StartLinePosition;
                        int line = pos.Line + 1 - 17;
                        return $"Line {line}: {d.GetMessage()}";
                    })
                    .ToList();
                // Only errors are reported. Warnings are dropped, and a build with warnings counts
                // as success.
                return "Compilation errors:\n\n" + string.Join("\n", errors);
            }

            ms.Seek(0, SeekOrigin.Begin);
            File.WriteAllBytes(dllPath, ms.ToArray());

            // Only the in-memory definition changes here. The caller must pass it to SaveAll to
            // keep the new path and class.
            btn.CompiledDllPath = dllPath;
            btn.CompiledClass   = className;
            return null;
        }

        /// <summary>
        /// The header must stay exactly 17 lines before the user code, or the line offset in
        /// CompileScript drifts. The user code runs inside try, so any exception becomes
        /// Result.Failed with its message. Code that returns its own Result ends Execute early.
        /// </summary>
        private static string WrapScript(string userCode, string className, string buttonName)
            => "using Autodesk.Revit.Attributes;\r\n" +
               "using Autodesk.Revit.DB;\r\n" +
               "using Autodesk.Revit.UI;\r\n" +
               "using FentaRel.Services;\r\n" +
               "using System;\r\n" +
               "\r\n" +
               "[Transaction(TransactionMode.Manual)]\r\n" +
               "[Regeneration(RegenerationOption.Manual)]\r\n" +
               $"public class {className} : IExternalCommand\r\n" +
               "{\r\n" +
               "    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)\r\n" +
               "    {\r\n" +
               "        var uidoc = commandData.Application.ActiveUIDocument;\r\n" +
               "        var doc   = uidoc.Document;\r\n" +
               "        var view  = uidoc.ActiveView;\r\n" +
               "        try\r\n" +
               "        {\r\n" +
               $"            {userCode}\r\n" +
               "            return Result.Succeeded;\r\n" +
               "        }\r\n" +
               "        catch (Exception ex)\r\n" +
               "        {\r\n" +
               "            message = ex.Message;\r\n" +
               "            return Result.Failed;\r\n" +
               "        }\r\n" +
               "    }\r\n" +
               "}\r\n";

        // ── Blueprint / Chain execution ──────────────────────────────────────

        /// <summary>
        /// Runs each built-in FentaRel command in sequence within the current session.
        /// Stops the chain if any command fails or cancels.
        /// </summary>
        public void ExecuteChain(IList<string> chain, ExternalCommandData commandData)
        {
            // Names resolve in list order, and a name that matches no type is skipped without any
            // message.
            foreach (string typeName in chain)
            {
                Type? cmdType = FindCommandType(typeName);
                if (cmdType == null) continue;

                IExternalCommand cmd;
                // The catch also covers a type that has no public parameterless constructor or
                // does not implement IExternalCommand, since the cast is inside the try.
                try { cmd = (IExternalCommand)Activator.CreateInstance(cmdType)!; }
                catch (Exception ex)
                {
                    TaskDialog.Show("Blueprint - Error",
                        $"Command '{typeName}' failed to instantiate:\n{ex.Message}\n\nSkipping and continuing chain.");
                    continue;
                }

                string msg       = "";
                // Each command gets a fresh message and element set. The same commandData is
                // shared by all commands in the chain.
                var    elements  = new Autodesk.Revit.DB.ElementSet();

                Result r = cmd.Execute(commandData, ref msg, elements);
                // A failure shows a dialog and ends the chain. A cancel ends it silently, and only
                // Succeeded or any other result moves on to the next name.
                if (r == Result.Failed)
                {
                    TaskDialog.Show("Blueprint – Error",
                        $"Command '{typeName}' failed:\n{msg}\n\nStopping chain execution.");
                    return;
                }

                if (r == Result.Cancelled) return;
            }
        }

        /// <summary>
        /// Assembly.GetType needs the namespace-qualified name. The add-in's assembly is searched
        /// first, so its type wins over a same-named type elsewhere. Otherwise the first loaded
        /// assembly with a match is used.
        /// </summary>
        private static Type? FindCommandType(string className)
        {
            // Try FentaRel assembly first
            try
            {
                var t = typeof(App).Assembly.GetType(className);
                if (t != null) return t;
            }
            catch { }

            // Fallback: search all loaded assemblies
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(className);
                    if (t != null) return t;
                }
                catch { }
            }

            return null;
        }

        // ── Ribbon injection ─────────────────────────────────────────────────

        /// <summary>
        /// Adds a push-button for <paramref name="btn"/> to <paramref name="panel"/>.
        /// </summary>
        public void AddToRibbon(RibbonPanel panel, Models.CustomButtonDef btn)
        {
            // The default target is the runner command in the add-in's own assembly.
            string assemblyPath  = App.AssemblyPath;
            string engineType    = "FentaRel.Commands.CustomButtonRunnerCommand";

            // File.Exists is false for a null or missing path, so a script button that was never
            // compiled, or whose DLL was deleted, falls back to the runner.
            if (btn.Mode == Models.CustomButtonMode.Script &&
                System.IO.File.Exists(btn.CompiledDllPath))
            {
                assemblyPath = btn.CompiledDllPath;
                engineType   = btn.CompiledClass; // e.g. "UserScript_<Id>"
            }

            // Chain and Blueprint buttons always use the runner, even if a compiled DLL is
            // recorded on the definition.
            if (btn.Mode == Models.CustomButtonMode.Chain ||
                btn.Mode == Models.CustomButtonMode.Blueprint)
            {
                assemblyPath = App.AssemblyPath;
                engineType   = "FentaRel.Commands.CustomButtonRunnerCommand";
            }

            var largeIcon = Helpers.IconFactory.CustomIcon(btn.IconLabel, btn.IconColor, 32);
            var smallIcon = Helpers.IconFactory.CustomIcon(btn.IconLabel, btn.IconColor, 16);

            // The button's internal name comes from the Id. Any exception while building or adding
            // the button, such as a name already used in the panel, is swallowed, and the button
            // is simply not added.
            string uiName = "Custom_" + btn.Id;

            try
            {
                var pdata = new PushButtonData(uiName, FormatText(btn.Name),
                    assemblyPath, engineType)
                {
                    ToolTip           = btn.Name,
                    LongDescription   = string.IsNullOrEmpty(btn.Description) ? btn.Name : btn.Description,
                    LargeImage        = largeIcon,
                    Image             = smallIcon,
                };
                // The as-cast leaves contextual help unset if AddItem returns something other than
                // a PushButton. The help context id is the button's Id.
                var item = panel.AddItem(pdata);
                (item as PushButton)?.SetContextualHelp(
                    new ContextualHelp(ContextualHelpType.ContextId, btn.Id));
            }
            catch { }
        }

        /// <summary>
        /// Splits a long label onto two lines for the ribbon. LastIndexOf(' ', 10) searches
        /// backward from index 10. For "Tag Fabrication Parts" it finds the space at index 3,
        /// giving "Tag" and "Fabrication Parts". With no usable space, a 12-letter word is cut
        /// after 10 characters, giving "Reconnecti" and "on".
        /// </summary>
        private static string FormatText(string name)
        {
            if (name.Length <= 10) return name;
            int mid = name.LastIndexOf(' ', 10);
            // The space itself is dropped. A space at index 0 gives mid 0, which fails the check,
            // so a hard split is used instead.
            if (mid > 0) return name[..mid] + "\n" + name[(mid + 1)..];
            return name[..10] + "\n" + name[10..];
        }
    }
}
