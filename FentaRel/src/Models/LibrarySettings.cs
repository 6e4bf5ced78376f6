using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FentaRel.Models
{
    /// <summary>
    /// Library Manager configuration - folder scan paths plus per-user UI behaviour.
    /// Persisted to LibrarySettings.json.
    /// </summary>
    public class LibrarySettings
    {
        public static string DefaultPath =>
            App.ResolveConfigPath("LibrarySettings.json");

        /// <summary>Optional explicit roots (one row each). .rfa files are scanned under each root recursively.</summary>
        public List<string> Folders { get; set; } = new List<string>();
        public bool ShowOnlyCompatibleVersion { get; set; } = true;
        public string DefaultCategoryFilter { get; set; } = "";

        /// <summary>Ask "Replace N instances? Yes/No" before running the Replace command.</summary>
        public bool ConfirmBeforeReplace { get; set; } = true;

        /// <summary>Reads settings from a JSON file; a missing or unreadable file gives the defaults.
        /// Well-known library folders that exist are added to Folders.</summary>
        public static LibrarySettings Load(string path)
        {
            // A missing, unreadable or malformed file gives the defaults; errors are swallowed.
            LibrarySettings cfg = null;
            try
            {
                if (File.Exists(path))
                    cfg = JsonConvert.DeserializeObject<LibrarySettings>(File.ReadAllText(path));
            }
            catch { }
            if (cfg == null) cfg = new LibrarySettings();
            // An explicit "Folders": null in the file is replaced with an empty list so the later
            // Exists/Add calls work.
            if (cfg.Folders == null) cfg.Folders = new List<string>();

            // Add well-known library folders that exist and aren't listed yet.
            try
            {
                var candidates = new List<string>
                {
                    // User data folder.
                    Path.Combine(App.UserDataDir, "Families"),
                    // Add-in assembly folder.
                    Path.Combine(App.AssemblyDir, "Families"),
                    // System-wide install path.
                    @"C:\ProgramData\Autodesk\Revit\Addins\2024\FentaRel\Families",
                    @"C:\ProgramData\Autodesk\Revit\Addins\2025\FentaRel\Families",
                };
                string desktopFams = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Revit Families");
                if (Directory.Exists(desktopFams)) candidates.Add(desktopFams);
                string appDataBim = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BIMsmith");
                // These candidates are added only if the folder exists. Saving then writes any
                // auto-found folders back as explicit roots.
                candidates.Add(Path.Combine(appDataBim, "Cache"));
                candidates.Add(Path.Combine(appDataBim, "Data"));
                candidates.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "BIMsmith"));
                foreach (string c in candidates)
                {
                    if (string.IsNullOrEmpty(c)) continue;
                    if (!Directory.Exists(c)) continue;
                    // Compares paths as strings, ignoring case only. A trailing slash or a
                    // relative form of the same folder is added again.
                    if (cfg.Folders.Exists(f => string.Equals(f, c, System.StringComparison.OrdinalIgnoreCase))) continue;
                    cfg.Folders.Add(c);
                }
            }
            catch { }
            return cfg;
        }
        public void Save()
        {
            Save(DefaultPath);
        }

        public void Save(string path)
        {
            try
            {
                // Creates the folder first. Any failure, including a path with no directory part,
                // is swallowed, so Save never reports an error.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch { }
        }
    }
}
