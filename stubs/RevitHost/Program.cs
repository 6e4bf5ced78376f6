// Stand-in for Revit itself: reads an add-in manifest, loads the add-in, and plays Revit's part around one command.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private const string Usage =
            "usage: RevitHost --addin <FentaRel.addin> [--model <model.json>] [--select id,id,...]\n" +
            "                 [--command <FullOrShortClassName>] [--idle-seconds N] [--save <out.json>]";

        [STAThread]
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--") || i + 1 >= args.Length) { Console.Error.WriteLine(Usage); return 2; }
                options[args[i].Substring(2)] = args[++i];
            }
            if (!options.TryGetValue("addin", out string manifestPath)) { Console.Error.WriteLine(Usage); return 2; }

            var application = new Application();
            var uiApplication = new UIApplication(application);
            var uiControlled = new UIControlledApplication(uiApplication);

            // 1. The manifest names the assembly and the classes Revit starts.
            var addIns = ReadManifest(manifestPath);
            var started = new List<IExternalApplication>();
            Assembly addInAssembly = null;
            foreach (var addIn in addIns)
            {
                Console.WriteLine("[RevitHost] add-in '" + addIn.Name + "' (" + addIn.Type + "): " + addIn.AssemblyPath + " / " + addIn.FullClassName);
                try { addInAssembly = Assembly.LoadFrom(addIn.AssemblyPath); }
                catch (Exception ex) { Console.WriteLine("[RevitHost] could not load " + addIn.AssemblyPath + ": " + ex.Message); return 1; }
                // Entries of any other type, such as Command, are loaded and then dropped here,
                // unlike Revit, which lists a Command entry under External Tools on the Add-Ins
                // tab and starts a DBApplication entry as well.
                if (addIn.Type != "Application") continue;

                // 2. OnStartup builds the ribbon; whatever it built is printed, or what stopped it.
                try
                {
                    var app = (IExternalApplication)Activator.CreateInstance(addInAssembly.GetType(addIn.FullClassName, true));
                    Console.WriteLine("[RevitHost] OnStartup returned " + app.OnStartup(uiControlled));
                    // As in Revit, only an application that started is shut down.
                    started.Add(app);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[RevitHost] OnStartup stopped (OnShutdown will not be called): " + Unwrap(ex));
                }
                PrintRibbon(uiApplication);
            }

            // 3. The model is opened as the active document.
            UIDocument uiDocument = null;
            if (options.TryGetValue("model", out string modelPath))
            {
                var document = application.OpenDocumentFile(modelPath);
                uiDocument = uiApplication.Activate(document);
                Console.WriteLine("[RevitHost] opened " + document.PathName + " (" + document.Title + ")");
            }

            if (options.TryGetValue("select", out string select))
            {
                if (uiDocument == null) { Console.Error.WriteLine("--select needs --model"); return 2; }
                var ids = select.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => new ElementId(long.Parse(s.Trim(), CultureInfo.InvariantCulture))).ToList();
                uiDocument.Selection.SetElementIds(ids);
                Console.WriteLine("[RevitHost] selected " + string.Join(",", ids.Select(id => id.ToString())));
            }

            // 4. A ribbon button was pressed: its command class is created by name and run.
            if (options.TryGetValue("command", out string commandName))
                RunCommand(uiApplication, addInAssembly, commandName);

            // 5. Revit goes idle: Idling is raised and pending external events run.
            if (options.TryGetValue("idle-seconds", out string idle))
            {
                double seconds = double.Parse(idle, CultureInfo.InvariantCulture);
                Console.WriteLine("[RevitHost] idling for " + seconds + " s");
                var clock = Stopwatch.StartNew();
                int handled = 0;
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    handled += uiApplication.Idle();
                    Thread.Sleep(20);
                }
                Console.WriteLine("[RevitHost] idle over; external events run: " + handled);
            }

            // 6. Save, then close down.
            if (options.TryGetValue("save", out string savePath))
            {
                if (uiDocument == null) { Console.Error.WriteLine("--save needs --model"); return 2; }
                uiDocument.Document.SaveAs(savePath);
                Console.WriteLine("[RevitHost] saved " + Path.GetFullPath(savePath));
            }

            uiApplication.RaiseApplicationClosing();
            uiDocument?.Document.Close(false);
            foreach (var app in started)
            {
                try { Console.WriteLine("[RevitHost] OnShutdown returned " + app.OnShutdown(uiControlled)); }
                catch (Exception ex) { Console.WriteLine("[RevitHost] OnShutdown stopped: " + Unwrap(ex)); }
            }
            return 0;
        }

        private sealed class AddIn
        {
            public string Type, Name, AssemblyPath, FullClassName;
        }

        private static List<AddIn> ReadManifest(string manifestPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            return XDocument.Load(manifestPath).Root.Elements("AddIn").Select(e => new AddIn
            {
                Type = (string)e.Attribute("Type"),
                Name = (string)e.Element("Name") ?? (string)e.Element("Text"),
                AssemblyPath = Path.Combine(folder, ((string)e.Element("Assembly")).Trim()),
                FullClassName = ((string)e.Element("FullClassName")).Trim()
            }).ToList();
        }

        private static void PrintRibbon(UIApplication uiApplication)
        {
            foreach (var tab in uiApplication.Tabs)
            {
                Console.WriteLine("Tab " + tab);
                foreach (var panel in uiApplication.Panels.Where(p => p.Tab == tab))
                {
                    Console.WriteLine("  Panel " + panel.Name);
                    foreach (var item in panel.AllItems)
                        Console.WriteLine(item is PushButton button
                            ? "    " + button.Name + " \"" + button.Data.Text.Replace("\n", " ") + "\" -> " + button.Data.ClassName
                            : "    ----");
                }
            }
            foreach (var pane in uiApplication.Panes)
                Console.WriteLine("Dockable pane \"" + pane.Title + "\" " + pane.Id.Guid + (pane.IsShown() ? " (shown)" : ""));
            Console.WriteLine("[RevitHost] ribbon: " + uiApplication.Tabs.Count + " tab(s), " + uiApplication.Panels.Count + " panel(s), "
                + uiApplication.Panels.Sum(p => p.GetItems().Count) + " button(s); " + uiApplication.Panes.Count + " dockable pane(s)");
        }

        private static void RunCommand(UIApplication uiApplication, Assembly addInAssembly, string commandName)
        {
            bool Matches(string className) => className == commandName || className.EndsWith("." + commandName);

            // A button on the ribbon names its assembly, class and availability class.
            var button = uiApplication.Panels.SelectMany(p => p.GetItems()).OfType<PushButton>()
                .FirstOrDefault(b => Matches(b.Data.ClassName));
            Assembly assembly = addInAssembly;
            string className;
            // Without a button the add-in's availability classes all apply, so a run never passes a check a button would make.
            var availabilityClasses = new List<string>();
            if (button != null)
            {
                assembly = Assembly.LoadFrom(button.Data.AssemblyName);
                className = button.Data.ClassName;
            }
            else
            {
                // Names are matched first: Mono cannot set up a class that holds a WPF type.
                Type[] types;
                try { types = addInAssembly?.GetTypes() ?? new Type[0]; }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                var type = types.Where(t => Matches(t.FullName))
                    .FirstOrDefault(t => typeof(IExternalCommand).IsAssignableFrom(t));
                if (type == null) { Console.WriteLine("[RevitHost] no command class named " + commandName); return; }
                className = type.FullName;
                availabilityClasses.AddRange(types.Where(t => { try { return typeof(IExternalCommandAvailability).IsAssignableFrom(t) && !t.IsAbstract; } catch (TypeLoadException) { return false; } }).Select(t => t.FullName));
                Console.WriteLine("[RevitHost] " + className + " has no ribbon button (OnStartup built none): running it by class name");
            }

            try
            {
                if (!string.IsNullOrEmpty(button?.Data.AvailabilityClassName)) availabilityClasses.Add(button.Data.AvailabilityClassName);
                foreach (var availabilityClass in availabilityClasses)
                {
                    var availability = (IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(availabilityClass, true));
                    var categories = new CategorySet();
                    var document = uiApplication.ActiveUIDocument?.Document;
                    if (document != null)
                        foreach (var id in uiApplication.ActiveUIDocument.Selection.GetElementIds())
                            if (document.GetElement(id)?.Category is Category category) categories.Insert(category);
                    if (!availability.IsCommandAvailable(uiApplication, categories))
                    {
                        Console.WriteLine("[RevitHost] " + className + " is not available (" + availabilityClass + ")");
                        return;
                    }
                }

                var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(className, true));
                string message = "";
                var elements = new ElementSet();
                Console.WriteLine("[RevitHost] running " + className);
                var result = command.Execute(new ExternalCommandData { Application = uiApplication }, ref message, elements);
                // This stub only prints the result and message and never reads the element set,
                // unlike Revit, which shows the message to the user and highlights those elements
                // when a command returns Failed.
                Console.WriteLine("[RevitHost] " + className + " returned " + result + (string.IsNullOrEmpty(message) ? "" : ": " + message));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RevitHost] " + className + " threw: " + Unwrap(ex));
            }
        }

        private static Exception Unwrap(Exception ex) => ex is TargetInvocationException t && t.InnerException != null ? t.InnerException : ex;
    }
}
