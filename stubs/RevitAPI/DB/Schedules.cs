// Stand-in for the Revit API: schedules. The definition is kept with the view; the table is computed from the document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType { Instance, ElementType, Count }
    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, EndsWith, HasValue, HasNoValue }
    public enum ScheduleSortOrder { Ascending, Descending }
    public enum SectionType { None, Header, Body, Summary, Footer }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ScheduleFieldId f && f.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public class SchedulableField
    {
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId) { }
        internal string ParameterName;
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string GetName(Document document) => FieldType == ScheduleFieldType.Count ? "Count" : ParameterName ?? ParameterId.ToString();
    }

    public partial class ScheduleField
    {
        internal readonly JObject Data;
        internal ScheduleField(JObject data) { Data = data; }
        public ScheduleFieldId FieldId => new ScheduleFieldId((int)Data["id"]);
        public ScheduleFieldType FieldType => (ScheduleFieldType)Enum.Parse(typeof(ScheduleFieldType), (string)Data["type"]);
        public ElementId ParameterId => ModelJson.ReadId(Data["param"]);
        internal string ParameterName => (string)Data["name"];
        public string ColumnHeading { get => (string)Data["heading"] ?? GetName(); set => Data["heading"] = value; }
        public bool IsHidden { get => (bool?)Data["hidden"] ?? false; set => Data["hidden"] = value; }
        public string GetName() => FieldType == ScheduleFieldType.Count ? "Count" : ParameterName ?? "";
        public SchedulableField GetSchedulableField() => new SchedulableField(FieldType, ParameterId) { ParameterName = ParameterName };
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { Value = value.Value; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        internal object Value;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleSortOrder SortOrder { get; }
    }

    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule _view;
        internal ScheduleDefinition(ViewSchedule view) { _view = view; }
        private JObject Data => _view.Data["schedule"] as JObject ?? (JObject)(_view.Data["schedule"] = new JObject());
        private JArray Fields => Data["fields"] as JArray ?? (JArray)(Data["fields"] = new JArray());
        private JArray Filters => Data["filters"] as JArray ?? (JArray)(Data["filters"] = new JArray());
        private JArray Sorts => Data["sort"] as JArray ?? (JArray)(Data["sort"] = new JArray());

        public ElementId CategoryId => ModelJson.ReadId(Data["category"]);
        public bool IsItemized { get => (bool?)Data["itemized"] ?? true; set => Data["itemized"] = value; }
        public bool ShowTitle { get => (bool?)Data["showTitle"] ?? true; set => Data["showTitle"] = value; }
        public bool ShowHeaders { get => (bool?)Data["showHeaders"] ?? true; set => Data["showHeaders"] = value; }
        /// <summary>
        /// This stub has no key schedules, so this is always false. Revit reports true for a key
        /// schedule.
        /// </summary>
        public bool IsKeySchedule => false;

        // what the category's elements and their types carry
        public IList<SchedulableField> GetSchedulableFields()
        {
            // The list comes only from parameters carried by elements now in the schedule and by
            // their types, so an empty category gives only Count. Revit offers the category's
            // fields whether or not any elements exist.
            var list = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count) };
            var elements = _view.Rows().ToList();
            foreach (var p in elements.SelectMany(e => e.Parameters).GroupBy(p => p.Id).Select(g => g.First()))
                list.Add(new SchedulableField(ScheduleFieldType.Instance, p.Id) { ParameterName = p.Definition.Name });
            foreach (var p in elements.Select(e => _view.Document.GetElement(e.GetTypeId())).Where(t => t != null).SelectMany(t => t.Parameters).GroupBy(p => p.Id).Select(g => g.First()))
                list.Add(new SchedulableField(ScheduleFieldType.ElementType, p.Id) { ParameterName = p.Definition.Name });
            return list;
        }

        public ScheduleField AddField(SchedulableField field)
        {
            if (field.FieldType != ScheduleFieldType.Count && Fields.Any(f => (long?)f["param"] == field.ParameterId.Value && (string)f["type"] == field.FieldType.ToString()))
                throw new Exceptions.ArgumentException("The field is already in the schedule.");
            var data = new JObject { ["id"] = Fields.Select(f => (int)f["id"]).DefaultIfEmpty(-1).Max() + 1, ["type"] = field.FieldType.ToString() };
            if (field.FieldType != ScheduleFieldType.Count)
            {
                data["param"] = field.ParameterId.Value;
                data["name"] = field.ParameterName ?? GetSchedulableFields().FirstOrDefault(f => f.ParameterId == field.ParameterId)?.ParameterName ?? field.ParameterId.ToString();
            }
            Fields.Add(data);
            return new ScheduleField(data);
        }

        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField(fieldType));
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) => AddField(new SchedulableField(fieldType, parameterId));
        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) => new ScheduleField((JObject)Fields[index]);
        public ScheduleField GetField(ScheduleFieldId fieldId) => Fields.OfType<JObject>().Where(f => (int)f["id"] == fieldId.IntegerValue).Select(f => new ScheduleField(f)).FirstOrDefault();
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => new ScheduleFieldId((int)f["id"])).ToList();
        public void RemoveField(ScheduleFieldId fieldId) { Fields.Where(f => (int)f["id"] == fieldId.IntegerValue).ToList().ForEach(f => f.Remove()); }
        public void ClearFields() { Fields.Clear(); Filters.Clear(); Sorts.Clear(); }
        public bool CanFilterByValue(ScheduleFieldId fieldId) => GetField(fieldId) != null && GetField(fieldId).FieldType != ScheduleFieldType.Count;

        public void AddFilter(ScheduleFilter filter)
        {
            if (GetField(filter.FieldId) == null) throw new Exceptions.ArgumentException("The field is not in the schedule.");
            Filters.Add(new JObject { ["field"] = filter.FieldId.IntegerValue, ["type"] = filter.FilterType.ToString(), ["value"] = filter.Value == null ? null : JToken.FromObject(filter.Value) });
        }

        public int GetFilterCount() => Filters.Count;
        public void ClearFilters() => Filters.Clear();
        public void AddSortGroupField(ScheduleSortGroupField field) => Sorts.Add(new JObject { ["field"] = field.FieldId.IntegerValue, ["order"] = field.SortOrder.ToString() });
        public void ClearSortGroupFields() => Sorts.Clear();
        public int GetSortGroupFieldCount() => Sorts.Count;

        internal IEnumerable<JObject> FilterData => Filters.OfType<JObject>();
        internal IEnumerable<JObject> SortData => Sorts.OfType<JObject>();
    }

    public partial class ViewSchedule : View
    {
        protected ViewSchedule() { }

        public ScheduleDefinition Definition => new ScheduleDefinition(this);

        /// <summary>
        /// Any value defined in BuiltInCategory passes here, as does the invalid id used for a
        /// multi-category schedule. Revit accepts only categories that can be scheduled.
        /// </summary>
        public static bool IsValidCategoryForSchedule(ElementId categoryId) =>
            categoryId == ElementId.InvalidElementId || Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value);

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryForSchedule(categoryId)) throw new Exceptions.ArgumentException("The category cannot be scheduled.");
            var category = categoryId == ElementId.InvalidElementId ? null : Category.GetCategory(document, categoryId);
            var view = document.NewElement<ViewSchedule>(BuiltInCategory.OST_Views, (category?.Name ?? "Multi-Category") + " Schedule");
            view.Data["viewType"] = ViewType.Schedule.ToString();
            view.Data["schedule"] = new JObject { ["category"] = categoryId.Value };
            return view;
        }

        public static string GetDefaultNameForKeynoteLegend(Document document)
        {
            int n = 1;
            while (document.ElementsById.Values.OfType<ViewSchedule>().Any(v => v.Name == "Keynote Legend " + n)) n++;
            return "Keynote Legend " + n;
        }

        public static ViewSchedule CreateKeynoteLegend(Document document)
        {
            var view = CreateSchedule(document, ElementId.InvalidElementId);
            view.Name = GetDefaultNameForKeynoteLegend(document);
            view.Data["viewType"] = ViewType.Legend.ToString();
            return view;
        }

        public TableData GetTableData() => new TableData(this);

        internal IEnumerable<Element> Rows()
        {
            var category = ModelJson.ReadId((Data["schedule"] as JObject)?["category"]);
            // an assembly's schedule lists the assembly's members only
            var assembly = ModelJson.ReadId(Data["assembly"]);
            return Document.ElementsById.Values.Where(e => !(e is ElementType) && e.OwnerViewId == ElementId.InvalidElementId && e.CategoryKey != BuiltInCategory.INVALID
                && (category == ElementId.InvalidElementId || (long)e.CategoryKey == category.Value)
                && (assembly == ElementId.InvalidElementId || e.AssemblyInstanceId == assembly));
        }

        internal string Cell(Element element, ScheduleField field)
        {
            if (field.FieldType == ScheduleFieldType.Count) return "1";
            var owner = field.FieldType == ScheduleFieldType.ElementType ? Document.GetElement(element.GetTypeId()) : element;
            var p = owner?.Parameters.FirstOrDefault(x => x.Id == field.ParameterId) ?? (owner == null ? null : owner.LookupParameter(field.ParameterName ?? ""));
            if (p == null) return "";
            return p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }

        // rows of cells: filtered, sorted, and grouped into one row per sort key when not itemized
        internal List<string[]> Table()
        {
            var definition = Definition;
            var fields = Enumerable.Range(0, definition.GetFieldCount()).Select(definition.GetField).ToList();
            var rows = Rows().Where(e => definition.FilterData.All(f => Passes(e, definition.GetField(new ScheduleFieldId((int)f["field"])), f))).ToList();
            IOrderedEnumerable<Element> ordered = rows.OrderBy(e => 0);
            foreach (var s in definition.SortData)
            {
                var field = definition.GetField(new ScheduleFieldId((int)s["field"]));
                // Sorting compares cell text ordinally without case, so numbers sort as strings:
                // "10" comes before "9". Revit orders numeric fields by their value.
                ordered = (string)s["order"] == "Descending" ? ordered.ThenByDescending(e => Cell(e, field), StringComparer.OrdinalIgnoreCase) : ordered.ThenBy(e => Cell(e, field), StringComparer.OrdinalIgnoreCase);
            }
            var visible = fields.Where(f => !f.IsHidden).ToList();
            var table = new List<string[]> { visible.Select(f => f.ColumnHeading).ToArray() };
            if (definition.IsItemized) table.AddRange(ordered.Select(e => visible.Select(f => Cell(e, f)).ToArray()));
            else
            {
                var keys = definition.SortData.Select(s => definition.GetField(new ScheduleFieldId((int)s["field"]))).ToList();
                foreach (var g in ordered.GroupBy(e => string.Join("\u0001", keys.Select(k => Cell(e, k)))))
                    table.Add(visible.Select(f => f.FieldType == ScheduleFieldType.Count ? g.Count().ToString(CultureInfo.InvariantCulture)
                        : g.Select(e => Cell(e, f)).Distinct().Count() == 1 ? Cell(g.First(), f) : "<varies>").ToArray());
            }
            return table;
        }

        private bool Passes(Element e, ScheduleField field, JObject filter)
        {
            if (field == null) return true;
            string text = Cell(e, field);
            string value = filter["value"]?.Type == JTokenType.Null ? null : (string)filter["value"];
            double a, b;
            bool numeric = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out a) & double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out b);
            int compare = numeric ? a.CompareTo(b) : string.Compare(text, value ?? "", StringComparison.OrdinalIgnoreCase);
            switch ((ScheduleFilterType)Enum.Parse(typeof(ScheduleFilterType), (string)filter["type"]))
            {
                case ScheduleFilterType.Equal: return compare == 0;
                case ScheduleFilterType.NotEqual: return compare != 0;
                case ScheduleFilterType.GreaterThan: return compare > 0;
                case ScheduleFilterType.GreaterThanOrEqual: return compare >= 0;
                case ScheduleFilterType.LessThan: return compare < 0;
                case ScheduleFilterType.LessThanOrEqual: return compare <= 0;
                case ScheduleFilterType.Contains: return text.IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case ScheduleFilterType.NotContains: return text.IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) < 0;
                case ScheduleFilterType.BeginsWith: return text.StartsWith(value ?? "", StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.EndsWith: return text.EndsWith(value ?? "", StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.HasValue: return text.Length > 0;
                default: return text.Length == 0;
            }
        }
    }

    public class TableData
    {
        private readonly ViewSchedule _view;
        internal TableData(ViewSchedule view) { _view = view; }
        public TableSectionData GetSectionData(SectionType sectionType) =>
            new TableSectionData(sectionType == SectionType.Body ? _view.Table() : sectionType == SectionType.Header ? new List<string[]> { new[] { _view.Name } } : new List<string[]>());
    }

    public class TableSectionData
    {
        private readonly List<string[]> _rows;
        internal TableSectionData(List<string[]> rows) { _rows = rows; }
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _rows.Count == 0 ? 0 : _rows[0].Length;
        public int FirstRowNumber => 0;
        public int LastRowNumber => _rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public string GetCellText(int row, int column) => _rows[row][column];
    }

    public class ScheduleSheetInstance : Element
    {
        protected ScheduleSheetInstance() { }
        public ElementId ScheduleId => ModelJson.ReadId(Data["schedule"]);
        public XYZ Point { get => ModelJson.ReadXYZ(Data["point"]) ?? XYZ.Zero; set => Data["point"] = ModelJson.WriteXYZ(value); }
        /// <summary>
        /// Always false here. Revit reports true for a revision schedule placed in a title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Exceptions.ArgumentException("Not a sheet.");
            var schedule = document.GetElement(scheduleId) as ViewSchedule ?? throw new Exceptions.ArgumentException("Not a schedule.");
            var instance = document.NewElement<ScheduleSheetInstance>(BuiltInCategory.INVALID, schedule.Name);
            instance.OwnerViewId = viewSheetId;
            instance.Data["schedule"] = scheduleId.Value;
            instance.Point = origin;
            return instance;
        }
    }
}
