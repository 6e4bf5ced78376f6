/*
 * Links coordination model files (.nwc and .nwd) into a Revit document through reflection, so the
 * code loads and runs even where the API lacks the link types. Utils looks up the utilities type
 * on each access, and IsLinkableFile asks it about the file type, falling back on the extension.
 * LinkedSourcePaths and IsAlreadyLinked detect duplicates by full path. Link builds options,
 * chooses positioning and invokes the link method, reporting every outcome in a LinkResult instead
 * of throwing. Describe turns that result into a message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Clash
{
    public static class CoordinationModelLink
    {
        private const string UtilsType = "Autodesk.Revit.DB.ExternalData.CoordinationModelLinkUtils";
        private const string OptionsType = "Autodesk.Revit.DB.ExternalData.CoordinationModelLinkOptions";
        private const string PositioningType = "Autodesk.Revit.DB.ExternalData.CoordinationModelPositioning";

        /// <summary>
        /// Lookup does not throw and yields null when the type is absent; it runs again on every
        /// access.
        /// </summary>
        private static Type Utils => typeof(Document).Assembly.GetType(UtilsType, false);

        /// True when this Revit build can link a coordination model.
        public static bool IsSupported => Utils != null;

        public static bool IsLinkableFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var utils = Utils;
            // Without the API, the file is judged by a case-insensitive extension match.
            if (utils == null) return path.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase) ||
                                      path.EndsWith(".nwd", StringComparison.OrdinalIgnoreCase);
            try
            {
                // The method is resolved by its exact string-parameter signature; if it is missing
                // or throws, the extension check below decides.
                var m = utils.GetMethod("IsFileTypeValidForLinkingLocalCoordinationModel", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (m != null) return (bool)m.Invoke(null, new object[] { path });
            }
            catch { }
            return path.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".nwd", StringComparison.OrdinalIgnoreCase);
        }

        /// Source paths of every coordination model already linked into the document.
        public static List<string> LinkedSourcePaths(Document doc)
        {
            var paths = new List<string>();
            var utils = Utils;
            // Returns an empty list when the API is absent or doc is null; errors are caught per
            // type so one bad type does not drop the rest.
            if (utils == null || doc == null) return paths;
            try
            {
                var getIds = utils.GetMethod("GetAllCoordinationModelTypeIds", BindingFlags.Public | BindingFlags.Static);
                var typeIds = getIds?.Invoke(null, new object[] { doc }) as IEnumerable;
                if (typeIds == null) return paths;
                var getData = utils.GetMethod("GetCoordinationModelTypeData", BindingFlags.Public | BindingFlags.Static);
                foreach (ElementId typeId in typeIds)
                {
                    var type = doc.GetElement(typeId) as ElementType;
                    if (type == null) continue;
                    try
                    {
                        var data = getData?.Invoke(null, new object[] { doc, type });
                        // SourcePath is read by reflection; null or empty values are skipped.
                        var prop = data?.GetType().GetProperty("SourcePath");
                        var value = prop?.GetValue(data) as string;
                        if (!string.IsNullOrEmpty(value)) paths.Add(value);
                    }
                    catch { }
                }
            }
            catch { }
            return paths;
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath (falling back to the raw string when that
        /// throws) and compared case-insensitively.
        /// </summary>
        public static bool IsAlreadyLinked(Document doc, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full;
            try { full = System.IO.Path.GetFullPath(path); } catch { full = path; }
            foreach (var existing in LinkedSourcePaths(doc))
            {
                string existingFull;
                try { existingFull = System.IO.Path.GetFullPath(existing); } catch { existingFull = existing; }
                if (string.Equals(existingFull, full, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// An empty Error means none was recorded; TypeId stays -1 when no type id came back.
        /// </summary>
        public sealed class LinkResult
        {
            public bool Supported;
            public bool Linked;
            public bool AlreadyLinked;
            public string Positioning = "";
            public string Error = "";
            public long TypeId = -1;
        }

        public static LinkResult Link(Document doc, string path, string exportCoordinates)
        {
            // Each early exit below sets either Error or AlreadyLinked, and Linked is set only
            // after the link call returns.
            var result = new LinkResult { Supported = IsSupported };
            if (doc == null) { result.Error = "no document"; return result; }
            if (!result.Supported) { result.Error = "This Revit does not expose the coordination model link API (Revit 2026 or later is required)."; return result; }
            if (!IsLinkableFile(path)) { result.Error = "Revit links .nwc and .nwd only."; return result; }
            if (IsAlreadyLinked(doc, path)) { result.AlreadyLinked = true; result.Positioning = "(already linked)"; return result; }

            try
            {
                var asm = typeof(Document).Assembly;
                var optionsType = asm.GetType(OptionsType, false);
                var posType = asm.GetType(PositioningType, false);
                if (optionsType == null || posType == null) { result.Error = "link option types missing from this Revit."; return result; }

                // Only "shared", case-insensitively, selects shared coordinates; any other value,
                // null included, selects origin to internal origin.
                var preferShared = string.Equals(exportCoordinates, "shared", StringComparison.OrdinalIgnoreCase);
                var posName = preferShared ? "BySharedCoordinates" : "OriginToInternalOrigin";
                object position;
                try { position = Enum.Parse(posType, posName); }
                catch { position = Enum.Parse(posType, "OriginToInternalOrigin"); posName = "OriginToInternalOrigin"; }

                var options = Activator.CreateInstance(optionsType);
                var positioningProp = optionsType.GetProperty("Positioning");
                // Positioning is applied only when the property exists and is writable; otherwise
                // the options keep their default.
                if (positioningProp != null && positioningProp.CanWrite) positioningProp.SetValue(options, position);
                result.Positioning = posName;

                var linkMethod = Utils.GetMethod("LinkCoordinationModelFromLocalPath", BindingFlags.Public | BindingFlags.Static);
                if (linkMethod == null) { result.Error = "LinkCoordinationModelFromLocalPath not found."; return result; }
                // The full path is passed, matching the normalisation used by IsAlreadyLinked.
                var typeId = linkMethod.Invoke(null, new object[] { doc, System.IO.Path.GetFullPath(path), options }) as ElementId;
                if (typeId != null) result.TypeId = typeId.Value;
                result.Linked = true;
                return result;
            }
            catch (TargetInvocationException tie)
            {
                result.Error = tie.InnerException?.Message ?? tie.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Already-linked takes precedence over linked, then unsupported, and any other case
        /// reports the stored error.
        /// </summary>
        public static string Describe(LinkResult r, string fileName)
        {
            if (r == null) return "";
            if (r.AlreadyLinked) return $"{fileName} was already linked in this model.";
            if (r.Linked) return $"Linked {fileName} into the model ({(r.Positioning == "BySharedCoordinates" ? "shared coordinates" : "origin to origin")}).";
            if (!r.Supported) return "Geometry imported for clash checking. To see the Navisworks model in Revit, use Insert > Coordination Model > Local. Geometry imported for clash checking can be used without this visual link.";
            return "Geometry imported for clashing, but the model could not be linked: " + r.Error;
        }
    }
}
