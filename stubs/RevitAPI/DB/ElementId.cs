// Stand-in for the Revit API: element ids (categories and built-in parameters use their enum value).
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (long)id; }
        public ElementId(BuiltInParameter id) { Value = (long)id; }

        public long Value { get; }
        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
        public static bool operator <(ElementId left, ElementId right) => left.CompareTo(right) < 0;
        public static bool operator >(ElementId left, ElementId right) => left.CompareTo(right) > 0;
        public static bool operator <=(ElementId left, ElementId right) => left.CompareTo(right) <= 0;
        public static bool operator >=(ElementId left, ElementId right) => left.CompareTo(right) >= 0;
    }
}
