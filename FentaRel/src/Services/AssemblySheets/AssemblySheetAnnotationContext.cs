/*
 * Gathers the project's tag family types once, then yields, for a given host category, the ones
 * that still resolve in that same project, with a remembered type first. The constructor snapshots
 * the id, unique id and category of each tag symbol. Candidates filters that snapshot per host
 * category, caches the filtered list, and re-resolves each entry against the document on every
 * call. RememberMatch sets which type Candidates yields first for a category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.AssemblySheets;

internal sealed class AssemblySheetAnnotationReport
{
    public int DimensionCount { get; internal set; }
    public int TagCount { get; internal set; }
    public int CalloutCount { get; internal set; }
    public List<string> Warnings { get; } = new();
}

internal sealed class AssemblySheetAnnotationContext
{
    private readonly Document _document;
    private readonly List<TagType> _types;
    private readonly Dictionary<long, List<TagType>> _byHostCategory = new();
    private readonly Dictionary<long, ElementId> _preferred = new();

    public AssemblySheetAnnotationContext(Document doc)
    {
        if (doc == null || !doc.IsValidObject)
            throw new ArgumentException("A live project is required for annotation families.");
        _document = doc;
        // Sorting by family name and then type name, ignoring case, fixes the order in which
        // candidates are offered.
        _types = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(s => s.Category != null && s.Category.IsTagCategory)
            .OrderBy(s => s.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new TagType { Id = s.Id, UniqueId = s.UniqueId, Category = s.Category.Id.Value })
            .ToList();
    }

    public void ValidateDocument(Document doc)
    {
        if (doc == null || !doc.IsValidObject || !_document.IsValidObject || !_document.Equals(doc))
            throw new InvalidOperationException("The annotation family inventory belongs to a different or closed project. Start a new preview.");
    }

    public IEnumerable<FamilySymbol> Candidates(Document doc, long hostCategory)
    {
        // Candidates is an iterator, so this check runs on first enumeration, not when the method
        // is called.
        ValidateDocument(doc);
        if (!_byHostCategory.TryGetValue(hostCategory, out List<TagType> types))
        {
            types = _types
                .Where(t => AssemblySheetAnnotations.IsTagCategoryFor(t.Category, hostCategory))
                .ToList();
            // The filtered list is cached per host category and reused on later calls.
            _byHostCategory[hostCategory] = types;
        }

        _preferred.TryGetValue(hostCategory, out ElementId preferred);
        if (preferred != null)
        {
            // If the remembered id is not in this category's list, nothing is yielded here, and
            // the loop below returns every type in sorted order.
            TagType match = types.FirstOrDefault(t => t.Id.Equals(preferred));
            FamilySymbol symbol = match == null ? null : Resolve(doc, match);
            if (symbol != null) yield return symbol;
        }
        foreach (TagType type in types)
        {
            // Skips the preferred type so it is not returned twice.
            if (type.Id.Equals(preferred)) continue;
            FamilySymbol symbol = Resolve(doc, type);
            if (symbol != null) yield return symbol;
        }
    }

    private static FamilySymbol Resolve(Document doc, TagType type)
    {
        // The element must still be a live FamilySymbol with the recorded unique id and category.
        // Otherwise null is returned and the caller skips it.
        return doc.GetElement(type.Id) is FamilySymbol symbol &&
            symbol.IsValidObject &&
            symbol.UniqueId == type.UniqueId &&
            symbol.Category?.Id.Value == type.Category
            ? symbol
            : null;
    }

    public void RememberMatch(long hostCategory, ElementId symbolId)
    {
        _preferred[hostCategory] = symbolId;
    }

    private sealed class TagType
    {
        public ElementId Id;
        public string UniqueId;
        public long Category;
    }
}
