// Stand-in for the Revit API: collectors and filters select from the document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private IEnumerable<Element> _elements;

        /// <summary>
        /// Iterating, counting or calling ToElements on a collector that has had no filter applied
        /// returns every element of the document in this stub. Revit instead throws an
        /// InvalidOperationException until at least one filter is applied.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            _document = document;
            _elements = document.ElementsById.Values;
        }

        // elements drawn in the view: model elements and the view's own annotation
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document;
            // An id that does not name a view leaves view null here, so only the owner-view test
            // narrows the elements. Revit instead throws an ArgumentException when viewId is not a
            // view.
            var view = document.GetElement(viewId) as View;
            _elements = document.ElementsById.Values.Where(e => !(e is ElementType) && !(e is View)
                && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId)
                && (view == null || view.Shows(e)));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _document = document;
            var ids = new HashSet<long>(elementIds.Select(i => i.Value));
            _elements = document.ElementsById.Values.Where(e => ids.Contains(e.Id.Value));
        }

        private FilteredElementCollector Add(Func<Element, bool> condition)
        {
            var previous = _elements;
            _elements = previous.Where(condition);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Add(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(e => e.CategoryKey == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Add(e => e.CategoryKey != BuiltInCategory.INVALID && (long)e.CategoryKey == categoryId.Value);
        public FilteredElementCollector WhereElementIsElementType() => Add(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Add(e => e.OwnerViewId == ElementId.InvalidElementId);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Add(e => e.OwnerViewId == viewId);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.PassesFilter);

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var ids = new HashSet<long>(idsToExclude.Select(i => i.Value));
            return Add(e => !ids.Contains(e.Id.Value));
        }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var mine = _elements.ToList();
            var seen = new HashSet<long>(mine.Select(e => e.Id.Value));
            _elements = mine.Concat(other.Where(e => !seen.Contains(e.Id.Value))).ToList();
            return this;
        }

        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var theirs = new HashSet<long>(other.Select(e => e.Id.Value));
            return Add(e => theirs.Contains(e.Id.Value));
        }

        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public ElementId FirstElementId() => _elements.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _elements.Count();
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(ToElementIds());
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(ToElements());

        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly IEnumerator<Element> _inner;
        internal FilteredElementIterator(IList<Element> elements) { _inner = elements.GetEnumerator(); }
        public Element Current => _inner.Current;
        object IEnumerator.Current => _inner.Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => _inner.Reset();
        public void Dispose() => _inner.Dispose();
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly IEnumerator<ElementId> _inner;
        internal FilteredElementIdIterator(ICollection<ElementId> ids) { _inner = ids.GetEnumerator(); }
        public ElementId Current => _inner.Current;
        object IEnumerator.Current => _inner.Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => _inner.Reset();
        public void Dispose() => _inner.Dispose();
    }

    public abstract class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }
        protected ElementFilter() { }

        public bool Inverted { get; }
        internal abstract bool Passes(Element element);

        public bool PassesFilter(Element element) => Passes(element) != Inverted;
        public bool PassesFilter(Document document, ElementId id) { var e = document.GetElement(id); return e != null && PassesFilter(e); }
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter
    {
        protected ElementQuickFilter(bool inverted) : base(inverted) { }
    }

    public abstract class ElementSlowFilter : ElementFilter
    {
        protected ElementSlowFilter(bool inverted) : base(inverted) { }
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly long _category;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : base(inverted) { _category = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { _category = categoryId.Value; }
        internal override bool Passes(Element element) => element.CategoryKey != BuiltInCategory.INVALID && (long)element.CategoryKey == _category;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _categories = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        internal override bool Passes(Element element) => element.CategoryKey != BuiltInCategory.INVALID && _categories.Contains((long)element.CategoryKey);
    }

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { _type = type; }
        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementMulticlassFilter : ElementQuickFilter
    {
        private readonly List<Type> _types;
        public ElementMulticlassFilter(IList<Type> types) : this(types, false) { }
        public ElementMulticlassFilter(IList<Type> types, bool inverted) : base(inverted) { _types = types.ToList(); }
        internal override bool Passes(Element element) => _types.Any(t => t.IsInstanceOfType(element));
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : base(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Passes(Element element) => element is ElementType;
    }

    public class ExclusionFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<long>(ids.Select(i => i.Value)); }
        internal override bool Passes(Element element) => !_ids.Contains(element.Id.Value);
    }

    public class ElementLevelFilter : ElementQuickFilter
    {
        private readonly ElementId _level;
        public ElementLevelFilter(ElementId levelId) : this(levelId, false) { }
        public ElementLevelFilter(ElementId levelId, bool inverted) : base(inverted) { _level = levelId; }
        internal override bool Passes(Element element) => element.LevelId == _level;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        internal override bool Passes(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        internal override bool Passes(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        private readonly double _tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _outline = outline; _tolerance = tolerance; }
        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && _outline.Intersects(new Outline(box.Min, box.Max), _tolerance);
        }
    }

    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : base(inverted) { _outline = outline; }
        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && _outline.ContainsOtherOutline(new Outline(box.Min, box.Max), 0);
        }
    }

    public class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        private readonly XYZ _point;
        public BoundingBoxContainsPointFilter(XYZ point) : this(point, false) { }
        public BoundingBoxContainsPointFilter(XYZ point, bool inverted) : base(inverted) { _point = point; }
        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && new Outline(box.Min, box.Max).Contains(_point, 0);
        }
    }

    // Intersection is judged on the boxes the stand-in keeps (no real solids).
    public class ElementIntersectsElementFilter : ElementSlowFilter
    {
        private readonly Element _element;
        public ElementIntersectsElementFilter(Element element) : this(element, false) { }
        public ElementIntersectsElementFilter(Element element, bool inverted) : base(inverted) { _element = element; }
        internal override bool Passes(Element element)
        {
            if (element.Id == _element.Id) return false;
            BoundingBoxXYZ a = _element.get_BoundingBox(null), b = element.get_BoundingBox(null);
            return a != null && b != null && new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0);
        }
    }

    public class ElementIntersectsSolidFilter : ElementSlowFilter
    {
        private readonly Solid _solid;
        public ElementIntersectsSolidFilter(Solid solid) : this(solid, false) { }
        public ElementIntersectsSolidFilter(Solid solid, bool inverted) : base(inverted) { _solid = solid; }
        internal override bool Passes(Element element)
        {
            // Only bounding boxes are compared in this stub. The solid's box, with its two corners
            // mapped through the box transform, is tested against the element's box, so
            // overlapping boxes pass even when the shapes do not meet. Revit tests the solid
            // itself against the element's geometry.
            BoundingBoxXYZ a = _solid.GetBoundingBox(), b = element.get_BoundingBox(null);
            if (a == null || b == null) return false;
            return new Outline(a.Transform.OfPoint(a.Min), a.Transform.OfPoint(a.Max)).Intersects(new Outline(b.Min, b.Max), 0);
        }
    }

    public class ElementParameterFilter : ElementSlowFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : this(rule, false) { }
        public ElementParameterFilter(FilterRule rule, bool inverted) : base(inverted) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) : base(false) { _rules = rules.ToList(); }
        internal override bool Passes(Element element) => _rules.All(r => r.ElementPasses(element));
    }

    public abstract class FilterRule
    {
        internal abstract bool ElementPasses(Element element);

        internal static Parameter Find(Element element, ElementId parameterId) =>
            element.Parameters.FirstOrDefault(p => p.Id == parameterId)
            ?? (Enum.IsDefined(typeof(BuiltInParameter), (int)parameterId.Value) ? element.get_Parameter((BuiltInParameter)(int)parameterId.Value) : null);
    }

    public class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public ElementId Parameter { get; }
    }

    public abstract class FilterStringRuleEvaluator
    {
        internal abstract bool Evaluate(string value, string rule, bool caseSensitive);
    }

    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string rule, bool caseSensitive) =>
            string.Equals(value, rule, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public class FilterStringBeginsWith : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string rule, bool caseSensitive) =>
            value.StartsWith(rule, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public class FilterStringContains : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string rule, bool caseSensitive) =>
            value.IndexOf(rule, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class FilterStringRule : FilterRule
    {
        private readonly ParameterValueProvider _provider;
        private readonly FilterStringRuleEvaluator _evaluator;
        private readonly string _value;
        private readonly bool _caseSensitive;

        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString) : this(valueProvider, evaluator, ruleString, false) { }
        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString, bool caseSensitive)
        {
            _provider = valueProvider; _evaluator = evaluator; _value = ruleString; _caseSensitive = caseSensitive;
        }

        internal override bool ElementPasses(Element element)
        {
            var p = Find(element, _provider.Parameter);
            return p != null && _evaluator.Evaluate(p.AsString() ?? p.AsValueString() ?? "", _value, _caseSensitive);
        }
    }

    internal class FilterValueRule : FilterRule
    {
        private readonly ElementId _parameter;
        private readonly Func<Parameter, bool> _test;
        internal FilterValueRule(ElementId parameter, Func<Parameter, bool> test) { _parameter = parameter; _test = test; }
        internal override bool ElementPasses(Element element) { var p = Find(element, _parameter); return p != null && _test(p); }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringEquals(), value);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringEquals(), value, caseSensitive);
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterValueRule(parameter, p => p.AsInteger() == value);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new FilterValueRule(parameter, p => Math.Abs(p.AsDouble() - value) <= epsilon);
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterValueRule(parameter, p => p.AsElementId() == value);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringContains(), value);
        public static FilterRule CreateContainsRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringContains(), value, caseSensitive);
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringBeginsWith(), value);
    }
}
