// Stand-in for the Revit API: tags, text notes, dimensions and detail/model curves, kept as elements of the document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps tags, text notes, curve elements and dimensions as document elements whose state lives
    /// in each element's Data object, read and written through ModelJson helpers. The Create and
    /// Make methods add the element through NewElement, set its owner view, type or location, and
    /// then fill Data; most getters fall back to a default when a key is missing. A dimension
    /// stores its references as stable strings and works out their positions along its line on
    /// every read, so its values and segments follow the referenced elements.
    /// </summary>
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum LeaderEndCondition { Attached, Free }
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public partial class IndependentTag : Element
    {
        protected IndependentTag() { }

        internal ElementId TaggedId => ModelJson.ReadId(Data["tagged"]);
        public XYZ TagHeadPosition { get => ModelJson.ReadXYZ(Data["head"]) ?? XYZ.Zero; set => Data["head"] = ModelJson.WriteXYZ(value); }
        public bool HasLeader { get => (bool?)Data["leader"] ?? false; set => Data["leader"] = value; }
        public TagOrientation TagOrientation
        {
            get => Data["orientation"] == null ? TagOrientation.Horizontal : (TagOrientation)Enum.Parse(typeof(TagOrientation), (string)Data["orientation"]);
            set => Data["orientation"] = value.ToString();
        }
        public LeaderEndCondition LeaderEndCondition
        {
            get => Data["leaderEnd"] == null ? LeaderEndCondition.Attached : LeaderEndCondition.Free;
            set { if (value == LeaderEndCondition.Attached) Data.Remove("leaderEnd"); else Data["leaderEnd"] = ModelJson.WriteXYZ(TaggedPoint()); }
        }
        public bool IsOrphaned => Document.GetElement(TaggedId) == null;
        public ElementId MultiReferenceAnnotationId => ModelJson.ReadId(Data["multiReference"]);

        // the tag shows the tagged element's mark, or its name
        public string TagText
        {
            // Revit takes tag text from the tag family's label. This stub uses the tagged
            // element's mark, or its name when the mark is empty, and gives an empty string for an
            // orphaned tag.
            get
            {
                var e = Document.GetElement(TaggedId);
                if (e == null) return "";
                var mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                return string.IsNullOrEmpty(mark) ? e.Name : mark;
            }
        }

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId> { TaggedId };
        public ICollection<Element> GetTaggedLocalElements() => new List<Element> { Document.GetElement(TaggedId) }.Where(e => e != null).ToList();
        public IList<Reference> GetTaggedReferences() => new List<Reference> { new Reference(TaggedId, "") };

        private XYZ TaggedPoint()
        {
            var e = Document.GetElement(TaggedId);
            var box = e?.get_BoundingBox(null);
            return box == null ? TagHeadPosition : (box.Min + box.Max) / 2;
        }

        public XYZ GetLeaderEnd(Reference referenceTagged) => ModelJson.ReadXYZ(Data["leaderEnd"]) ?? TaggedPoint();
        public void SetLeaderEnd(Reference referenceTagged, XYZ pntEnd) => Data["leaderEnd"] = ModelJson.WriteXYZ(pntEnd);
        public XYZ GetLeaderElbow(Reference referenceTagged) => ModelJson.ReadXYZ(Data["elbow"]) ?? (GetLeaderEnd(referenceTagged) + TagHeadPosition) / 2;
        public void SetLeaderElbow(Reference referenceTagged, XYZ pntElbow) => Data["elbow"] = ModelJson.WriteXYZ(pntElbow);
        public bool HasLeaderElbow(Reference referenceTagged) => Data["elbow"] != null;

        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ point)
        {
            var tagged = document.GetElement(referenceToTag.ElementId) ?? throw new Exceptions.ArgumentException("The reference does not point at an element.");
            var type = document.GetElement(tagTypeId);
            var tag = document.NewElement<IndependentTag>(type != null ? type.CategoryKey : TagCategoryFor(tagged.CategoryKey), type?.Name ?? "Tag");
            tag.ChangeTypeId(tagTypeId);
            tag.OwnerViewId = ownerDBViewId;
            tag.Data["tagged"] = tagged.Id.Value;
            tag.Data["host"] = tagged.Id.Value;
            tag.TagHeadPosition = point;
            tag.HasLeader = addLeader;
            tag.TagOrientation = tagOrientation;
            return tag;
        }

        /// <summary>
        /// The tag mode is ignored here: the first family symbol whose category is the tag category
        /// matching the tagged element is used, so a multi-category or material mode does not
        /// change the choice as it does in Revit.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ point)
        {
            var tagged = document.GetElement(referenceToTag.ElementId);
            var category = tagged == null ? BuiltInCategory.INVALID : TagCategoryFor(tagged.CategoryKey);
            var type = document.ElementsById.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.CategoryKey == category);
            return Create(document, type?.Id ?? ElementId.InvalidElementId, ownerDBViewId, referenceToTag, addLeader, tagOrientation, point);
        }

        private static BuiltInCategory TagCategoryFor(BuiltInCategory category)
        {
            BuiltInCategory tags;
            string name = category.ToString();
            if (name.EndsWith("s")) name = name.Substring(0, name.Length - 1);
            return Enum.TryParse(name + "Tags", out tags) ? tags : BuiltInCategory.INVALID;
        }
    }

    public class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public double Rotation { get; set; }
    }

    public partial class TextElement : Element
    {
        protected TextElement() { }
        public string Text { get => (string)Data["text"] ?? ""; set => Data["text"] = value; }
        public XYZ Coord { get => ModelJson.ReadXYZ(Data["coord"]) ?? XYZ.Zero; set => Data["coord"] = ModelJson.WriteXYZ(value); }
        public double Width { get => (double?)Data["width"] ?? 0; set => Data["width"] = value; }
        public HorizontalTextAlignment HorizontalAlignment
        {
            get => Data["align"] == null ? HorizontalTextAlignment.Left : (HorizontalTextAlignment)Enum.Parse(typeof(HorizontalTextAlignment), (string)Data["align"]);
            set => Data["align"] = value.ToString();
        }
    }

    public partial class TextNote : TextElement
    {
        protected TextNote() { }
        public TextNoteType TextNoteType => Document.GetElement(GetTypeId()) as TextNoteType;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            Create(document, viewId, position, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options) =>
            Create(document, viewId, position, 0, text, options);

        /// <summary>
        /// Only the type, text, width and horizontal alignment are kept, and the type and view ids
        /// are not checked. The options' vertical alignment and rotation are dropped, while Revit
        /// applies them.
        /// </summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            var note = document.NewElement<TextNote>(BuiltInCategory.OST_TextNotes, "Text");
            note.OwnerViewId = viewId;
            note.ChangeTypeId(options.TypeId);
            note.Coord = position;
            note.Text = text;
            if (width > 0) note.Width = width;
            note.HorizontalAlignment = options.HorizontalAlignment;
            return note;
        }
    }

    public class TextNoteType : ElementType
    {
        protected TextNoteType() { }
    }

    public class CurveElement : Element
    {
        protected CurveElement() { }
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;
        public SketchPlane SketchPlane => Document.GetElement(ModelJson.ReadId(Data["sketchPlane"])) as SketchPlane;
        public GraphicsStyle LineStyle
        {
            get => Document.GetElement(ModelJson.ReadId(Data["lineStyle"])) as GraphicsStyle;
            set => Data["lineStyle"] = value.Id.Value;
        }

        internal static T Make<T>(Document document, BuiltInCategory category, Curve curve) where T : CurveElement
        {
            var e = document.NewElement<T>(category, "");
            e.Location = new LocationCurve { Owner = e, Curve = curve };
            return e;
        }
    }

    public class DetailCurve : CurveElement { protected DetailCurve() { } }
    public class DetailLine : DetailCurve { protected DetailLine() { } }
    public class ModelCurve : CurveElement { protected ModelCurve() { } }
    public class ModelLine : ModelCurve { protected ModelLine() { } }

    public class GraphicsStyle : Element
    {
        protected GraphicsStyle() { }
        public Category GraphicsStyleCategory => Category;
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Reference item) => _items.Add(item);
        public Reference get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Reference this[int index] => _items[index];
        public void Clear() => _items.Clear();
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed }

    public class DimensionType : ElementType
    {
        protected DimensionType() { }
        public DimensionStyleType StyleType => Data["style"] == null ? DimensionStyleType.Linear : (DimensionStyleType)Enum.Parse(typeof(DimensionStyleType), (string)Data["style"]);
    }

    // A dimension measures its references' positions along its line.
    public partial class Dimension : Element
    {
        protected Dimension() { }

        public Curve Curve => (Location as LocationCurve)?.Curve;
        public DimensionType DimensionType { get => Document.GetElement(GetTypeId()) as DimensionType; set => ChangeTypeId(value.Id); }
        public ReferenceArray References
        {
            get
            {
                var refs = new ReferenceArray();
                foreach (var s in (Data["references"] as JArray ?? new JArray())) refs.Append(Reference.ParseFromStableRepresentation(Document, (string)s));
                return refs;
            }
        }
        public int NumberOfSegments => References.Size > 2 ? References.Size - 1 : 0;
        public DimensionSegmentArray Segments
        {
            get
            {
                var array = new DimensionSegmentArray();
                var positions = Positions();
                if (positions.Count > 2)
                    for (int i = 0; i + 1 < positions.Count; i++) array.Append(new DimensionSegment(this, positions[i], positions[i + 1]));
                return array;
            }
        }
        public double? Value => Positions().Count == 2 ? Math.Abs(Positions()[1] - Positions()[0]) : (double?)null;
        /// <summary>
        /// Revit formats this with the document's units. This stub always gives feet and inches
        /// rounded to 1/256 inch: 3.5 feet becomes 42 inches, 3 whole feet, shown as 3' - 6".
        /// </summary>
        public string ValueString => Value.HasValue ? FormatFeet(Value.Value) : null;
        public XYZ Origin
        {
            get
            {
                var p = Positions();
                var line = Curve as Line;
                return line == null || p.Count == 0 ? XYZ.Zero : line.Origin + line.Direction * ((p.First() + p.Last()) / 2);
            }
        }
        public XYZ TextPosition { get => ModelJson.ReadXYZ(Data["text"]) ?? Origin; set => Data["text"] = ModelJson.WriteXYZ(value); }
        public void ResetTextPosition() => Data.Remove("text");
        public bool AreReferencesAvailable => References.All(r => Document.GetElement(r.ElementId) != null);
        public View View => Document.GetElement(OwnerViewId) as View;

        internal List<double> Positions()
        {
            var line = Curve as Line;
            var list = new List<double>();
            if (line == null) return list;
            foreach (var r in References)
            {
                var p = ReferencePoint(r);
                if (p != null) list.Add((p - line.Origin).DotProduct(line.Direction));
            }
            list.Sort();
            return list;
        }

        private XYZ ReferencePoint(Reference r)
        {
            if (r.GlobalPoint != null) return r.GlobalPoint;
            var e = Document.GetElement(r.ElementId);
            if (e == null) return null;
            if (e.Location is LocationPoint lp) return lp.Point;
            if (e.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
            var box = e.get_BoundingBox(null);
            return box == null ? null : (box.Min + box.Max) / 2;
        }

        internal static string FormatFeet(double feet)
        {
            int sign = feet < 0 ? -1 : 1;
            double inches = Math.Round(Math.Abs(feet) * 12 * 256) / 256;
            int ft = (int)(inches / 12);
            return (sign < 0 ? "-" : "") + ft + "' - " + (inches - ft * 12).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "\"";
        }

        internal static Dimension Make(Document document, View view, Line line, ReferenceArray references, DimensionType type)
        {
            if (references.Size < 2) throw new Exceptions.ArgumentException("A dimension needs two references.");
            var d = document.NewElement<Dimension>(BuiltInCategory.OST_Dimensions, type?.Name ?? "Linear Dimension");
            d.OwnerViewId = view.Id;
            if (type != null) d.ChangeTypeId(type.Id);
            d.Location = new LocationCurve { Owner = d, Curve = line };
            d.Data["references"] = new JArray(references.Select(r => r.ConvertToStableRepresentation(document)));
            return d;
        }
    }

    public class DimensionSegment
    {
        private readonly Dimension _dimension;
        private readonly double _start, _end;
        internal DimensionSegment(Dimension dimension, double start, double end) { _dimension = dimension; _start = start; _end = end; }
        public double? Value => Math.Abs(_end - _start);
        public string ValueString => Dimension.FormatFeet(_end - _start);
        public XYZ Origin
        {
            get { var line = (Line)_dimension.Curve; return line.Origin + line.Direction * ((_start + _end) / 2); }
        }
        /// <summary>
        /// Here a segment's text position starts null and is held only on this object, so it is
        /// lost on the next Segments read. In Revit it is the segment's stored text location.
        /// </summary>
        public XYZ TextPosition { get; set; }
        public void ResetTextPosition() => TextPosition = null;
    }

    public class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> _items = new List<DimensionSegment>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(DimensionSegment item) => _items.Add(item);
        public DimensionSegment get_Item(int index) => _items[index];
        public IEnumerator<DimensionSegment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
