using System.IO;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// The hanger settings file kept beside a saved project ("Project.FentaRel.Hangers.json"),
    /// read together with the copy stored in the project.
    /// </summary>
    public static class HangerSidecarStore
    {
        /// <summary>The sidecar path for the document; null for a document never saved to disk.</summary>
        public static string PathFor(Document doc)
        {
            string path = doc?.PathName;
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
            return Path.Combine(Path.GetDirectoryName(path) ?? "",
                Path.GetFileNameWithoutExtension(path) + ".FentaRel.Hangers.json");
        }

        /// <summary>The sidecar's JSON, or null when there is none or it cannot be read.</summary>
        public static string Read(Document doc)
        {
            try
            {
                string path = PathFor(doc);
                return path != null && File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch { return null; }
        }
    }
}
