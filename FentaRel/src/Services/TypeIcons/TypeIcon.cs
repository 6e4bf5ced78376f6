using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.TypeIcons;

/// <summary>
/// The type image of FentaRel's DirectShape types: a PNG shipped with the add-in
/// (Content\TypeIcons), loaded once per document as an image type named after the file and set
/// as the type's image. Inside an updater no image type is made; the wanted icon is remembered
/// and Backfill applies it once the run is over.
/// </summary>
internal static class TypeIcon
{
    private const string Prefix = "TypeIcon_";

    // Icons wanted for types that could not get their image yet, by document and type UniqueId.
    private static readonly Dictionary<string, string> pending = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Full path of a shipped icon file.</summary>
    internal static string PreviewFile(string icon) =>
        Path.Combine(Path.GetDirectoryName(typeof(TypeIcon).Assembly.Location) ?? "", "Content", "TypeIcons", icon);

    /// <summary>
    /// Sets the icon as the type's image. With createImage off, only an image already loaded in
    /// the document is used; otherwise the icon is remembered for Backfill.
    /// </summary>
    internal static void Apply(Document doc, ElementType type, string icon, bool createImage)
    {
        if (doc == null || type == null || string.IsNullOrEmpty(icon)) return;
        ImageType image = FindImage(doc, icon);
        if (image == null && createImage)
        {
            string path = PreviewFile(icon);
            if (!File.Exists(path)) throw new FileNotFoundException("The type icon is not installed.", path);
            image = ImageType.Create(doc, new ImageTypeOptions(path, false, ImageTypeSource.Import));
        }
        string key = Key(doc, type);
        if (image == null)
        {
            lock (pending) pending[key] = icon;
            return;
        }
        Parameter p = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_IMAGE);
        if (p == null || p.IsReadOnly) throw new InvalidOperationException("The type has no settable type image.");
        p.Set(image.Id);
        lock (pending) pending.Remove(key);
    }

    /// <summary>Applies the icons remembered for these types, making image types as needed.</summary>
    internal static void Backfill(Document doc, IEnumerable<ElementType> types)
    {
        foreach (ElementType type in types ?? Enumerable.Empty<ElementType>())
        {
            if (type == null || !type.IsValidObject) continue;
            string icon;
            lock (pending)
            {
                if (!pending.TryGetValue(Key(doc, type), out icon)) continue;
            }
            Apply(doc, type, icon, true);
        }
    }

    /// <summary>The icon file the type's image was made from, or null when it has no FentaRel icon.</summary>
    internal static string CurrentIcon(Document doc, ElementType type)
    {
        ImageType image = OwnImage(doc, type);
        string name = image?.Name;
        return name != null && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? name : null;
    }

    /// <summary>Whether the type has an image of its own set.</summary>
    internal static bool HasOwnImage(Document doc, ElementType type) => OwnImage(doc, type) != null;

    private static ImageType OwnImage(Document doc, ElementType type)
    {
        if (doc == null || type == null) return null;
        ElementId id = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_IMAGE)?.AsElementId();
        return id == null || id == ElementId.InvalidElementId ? null : doc.GetElement(id) as ImageType;
    }

    private static ImageType FindImage(Document doc, string icon) =>
        new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>()
            .FirstOrDefault(i => string.Equals(i.Name, icon, StringComparison.OrdinalIgnoreCase));

    private static string Key(Document doc, Element type) => (doc.PathName ?? doc.Title) + "|" + type.UniqueId;
}
