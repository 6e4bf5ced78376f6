using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Turns text typed by the user into parameter values: numbers with units are read in the
    /// document's units, integers as whole numbers (yes/no accepted), strings as they are.
    /// </summary>
    public static class ParameterValueParser
    {
        /// <summary>
        /// The element's parameter by id first, then by shared-parameter GUID, then by name.
        /// </summary>
        public static Parameter Resolve(Element el, long? paramId, string paramGuid, string paramName)
        {
            if (el == null) return null;
            if (paramId.HasValue)
            {
                // An id match wins even when a GUID or a name is also given.
                foreach (Parameter p in el.Parameters)
                    if (p?.Id != null && p.Id.Value == paramId.Value) return p;
            }
            // A GUID that does not parse is skipped, and the lookup falls through to the name.
            if (!string.IsNullOrEmpty(paramGuid) && Guid.TryParse(paramGuid, out Guid guid))
            {
                var p = el.get_Parameter(guid);
                if (p != null) return p;
            }
            return string.IsNullOrEmpty(paramName) ? null : el.LookupParameter(paramName);
        }

        /// <summary>
        /// Writes the text into the parameter. changed is false when the value was already that;
        /// on refusal the method returns false with the reason in why.
        /// </summary>
        public static bool TryWrite(Document doc, Parameter p, string value, out bool changed, out string why)
        {
            changed = false;
            why = null;
            if (p == null) { why = "The parameter was not found."; return false; }
            string name = p.Definition?.Name ?? "The parameter";
            if (p.IsReadOnly) { why = name + " is read-only."; return false; }
            string text = (value ?? "").Trim();
            switch (p.StorageType)
            {
                case StorageType.String:
                    // Strings are compared and written as typed, untrimmed and case-sensitive, so
                    // "abc " counts as a change from "abc".
                    if (string.Equals(p.AsString() ?? "", value ?? "", StringComparison.Ordinal)) return true;
                    changed = p.Set(value ?? "");
                    if (!changed) why = "Revit refused the text for " + name + ".";
                    return changed;
                case StorageType.Integer:
                    int i;
                    // Words map to 1 and 0 in any case; any other whole number is written as is,
                    // not limited to 0 or 1. Thousands separators are rejected.
                    if (string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) i = 1;
                    else if (string.Equals(text, "no", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) i = 0;
                    else if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                    {
                        why = name + " takes a whole number.";
                        return false;
                    }
                    if (p.AsInteger() == i) return true;
                    changed = p.Set(i);
                    if (!changed) why = "Revit refused " + text + " for " + name + ".";
                    return changed;
                case StorageType.Double:
                    ForgeTypeId spec = null;
                    // If the data type cannot be read, the exception is dropped and the text is
                    // read as a plain number.
                    try { spec = p.Definition?.GetDataType(); } catch { }
                    double d;
                    string error;
                    // Without a spec the number is stored as typed, in internal units, with no
                    // unit conversion.
                    bool parsed = spec != null && !string.IsNullOrEmpty(spec.TypeId)
                        ? TryParseDouble(doc, spec, text, out d, out error)
                        : TryParsePlain(text, out d, out error);
                    if (!parsed) { why = name + ": " + error; return false; }
                    // Differences under 1e-9 internal units count as unchanged, so changed stays
                    // false.
                    if (Math.Abs(p.AsDouble() - d) < 1e-9) return true;
                    changed = p.Set(d);
                    if (!changed) why = "Revit refused " + text + " for " + name + ".";
                    return changed;
                default:
                    why = name + " cannot be set from typed text.";
                    return false;
            }
        }

        /// <summary>
        /// Reads a number in the document's units for the given spec ("10' 6\"", "3.5 in"); the
        /// value comes back in Revit's internal units.
        /// </summary>
        public static bool TryParseDouble(Document doc, ForgeTypeId spec, string s, out double value, out string error)
        {
            value = 0.0;
            error = null;
            if (string.IsNullOrWhiteSpace(s)) { error = "value is empty."; return false; }
            try
            {
                string message;
                // For a length spec the result is in feet, so "6 in" gives 0.5.
                if (UnitFormatUtils.TryParse(doc.GetUnits(), spec, s.Trim(), out value, out message)) return true;
                error = string.IsNullOrEmpty(message) ? "value not understood: " + s.Trim() : message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static bool TryParsePlain(string s, out double value, out string error)
        {
            error = null;
            // Float allows an exponent such as "1e3" and only a dot as the decimal mark.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            error = "value not numeric.";
            return false;
        }

        /// <summary>The value as Revit shows it, in display units; "" when unreadable.</summary>
        public static string Display(Parameter p)
        {
            if (p == null) return "";
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    // When Revit has no display string, the raw internal value is shown instead.
                    case StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Integer: return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return p.AsValueString() ?? p.AsElementId()?.ToString() ?? "";
                    default: return "";
                }
            }
            catch { return ""; }
        }
    }
}
