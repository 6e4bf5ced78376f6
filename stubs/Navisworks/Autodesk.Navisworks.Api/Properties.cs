// Stand-in for Navisworks' Autodesk.Navisworks.Api property categories, properties and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>Internal names of the categories the stand-in's model files use.</summary>
    public static class PropertyCategoryNames
    {
        public const string Item = "Item";
        public const string RevitElementId = "LcRevitId";
        public const string Geometry = "Geometry";
        public const string AutoCadEntityHandle = "EntityHandle";
    }

    /// <summary>Internal names of the properties the stand-in's model files use.</summary>
    public static class DataPropertyNames
    {
        public const string RevitElementIdValue = "Value";
        public const string ItemGuid = "Guid";
        public const string ItemSourceFileName = "SourceFileName";
        public const string ItemSourceFile = "SourceFile";
        public const string ItemName = "Name";
        public const string ItemType = "Type";
        public const string ItemInternalType = "InternalType";
        public const string AutoCadEntityHandleValue = "Value";
    }

    public class PropertyCategoryCollection : IEnumerable<PropertyCategory>
    {
        internal readonly List<PropertyCategory> Categories = new List<PropertyCategory>();

        public DataProperty FindPropertyByName(string categoryName, string propertyName) =>
            Categories.Where(c => c.Name == categoryName).SelectMany(c => c.PropertyList).FirstOrDefault(p => p.Name == propertyName);

        public DataProperty FindPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName) =>
            Categories.Where(c => c.DisplayName == categoryDisplayName).SelectMany(c => c.PropertyList).FirstOrDefault(p => p.DisplayName == propertyDisplayName);

        public PropertyCategory FindCategoryWithStableId() => Categories.FirstOrDefault(c => c.HasStableId);

        public IEnumerator<PropertyCategory> GetEnumerator() => Categories.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyCategory
    {
        internal readonly List<DataProperty> PropertyList = new List<DataProperty>();
        // A long or a string, or null when the category carries no stable id.
        internal object StableId;

        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public IEnumerable<DataProperty> Properties => PropertyList.AsReadOnly();

        public bool HasStableId => StableId != null;
        public bool HasInt64StableId => StableId is long;
        public bool HasStringStableId => StableId is string;

        public long GetInt64StableId() => StableId is long id ? id : throw new InvalidOperationException("The category has no Int64 stable id.");

        public string GetStringStableId() => StableId as string ?? throw new InvalidOperationException("The category has no string stable id.");
    }

    public class DataProperty
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public VariantData Value { get; internal set; }
    }

    public enum VariantDataType
    {
        None,
        Boolean,
        Int32,
        Int64,
        Double,
        DisplayString
    }

    public class NamedConstant
    {
        public string DisplayName { get; internal set; }
    }

    /// <summary>A property value: a bool, an Int32, an Int64, a double or a display string.</summary>
    public class VariantData
    {
        private readonly object _value;

        /// <summary>
        /// Here the constructor is internal and accepts any object, giving None for types other
        /// than the five listed (a list, for example). The Navisworks API instead builds values
        /// through public factory methods such as FromDisplayString.
        /// </summary>
        internal VariantData(object value)
        {
            _value = value;
            DataType = value is bool ? VariantDataType.Boolean
                : value is int ? VariantDataType.Int32
                : value is long ? VariantDataType.Int64
                : value is double ? VariantDataType.Double
                : value is string ? VariantDataType.DisplayString
                : VariantDataType.None;
        }

        public VariantDataType DataType { get; }

        public bool IsNone => DataType == VariantDataType.None;
        public bool IsBoolean => DataType == VariantDataType.Boolean;
        public bool IsInt32 => DataType == VariantDataType.Int32;
        public bool IsInt64 => DataType == VariantDataType.Int64;
        public bool IsAnyDouble => DataType == VariantDataType.Double;
        // The model files hold no unsigned numbers, dates or named constants.
        public bool IsNat32 => false;
        public bool IsNat64 => false;
        public bool IsDateTime => false;
        public bool IsNamedConstant => false;

        public bool ToBoolean() => (bool)_value;
        public int ToInt32() => (int)_value;
        public long ToInt64() => (long)_value;
        public double ToAnyDouble() => (double)_value;
        public uint ToNat32() => throw new InvalidOperationException("The value is not an unsigned 32-bit number.");
        public ulong ToNat64() => throw new InvalidOperationException("The value is not an unsigned 64-bit number.");
        public DateTime ToDateTime() => throw new InvalidOperationException("The value is not a date.");
        public NamedConstant ToNamedConstant() => throw new InvalidOperationException("The value is not a named constant.");

        public string ToDisplayString() => _value == null ? "" : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
