/*
 * Turns a tree of JObj objects, dictionaries, lists and plain values into indented JSON text. JObj
 * records a key's position on its first Set and keeps only the latest value, so Pairs yields keys
 * in first-set order with their final values. Serialize starts the recursive Write at depth 0 and
 * adds one line break after the whole value. Write picks a form by runtime type: it sends JObj and
 * dictionaries to WriteObject and walks lists itself, and every string and key passes through
 * Quote. Each nesting level indents by two more spaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NavisClashHarness
{
    /// <summary>
    /// A JSON object under construction: keys keep the order they were first set in, and setting a
    /// key again replaces its value.
    /// </summary>
    internal sealed class JObj
    {
        /// <summary>
        /// Holds each key once, in the order Set first saw it; the values themselves live in
        /// _values.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public JObj Set(string key, object value)
        {
            // Only a new key is appended, so a repeated key keeps its first place: Set("a",1),
            // Set("b",2), Set("a",3) gives the pairs a:3, b:2.
            if (!_values.ContainsKey(key)) _keys.Add(key);
            _values[key] = value;
            return this;
        }

        /// <summary>The value set for the key, or null when it was never set.</summary>
        public object Get(string key)
        {
            object value;
            // A key that was set to null also gives null here, the same as a key never set.
            return _values.TryGetValue(key, out value) ? value : null;
        }

        public IEnumerable<KeyValuePair<string, object>> Pairs
        {
            // This is lazy and reads _keys while it runs, so calling Set with a new key before the
            // enumeration ends makes the list enumerator throw.
            get { foreach (string key in _keys) yield return new KeyValuePair<string, object>(key, _values[key]); }
        }
    }

    /// <summary>
    /// Writes the report: JObj, dictionaries and lists nest; numbers use the invariant culture; dates
    /// are ISO 8601; GUIDs and enums are strings; a number that is not finite is written as null.
    /// </summary>
    internal static class Json
    {
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value, 0);
            return sb.AppendLine().ToString();
        }

        private static void Write(StringBuilder sb, object value, int depth)
        {
            if (value == null) { sb.Append("null"); return; }
            // Strings must be caught before the IEnumerable branch below, which would otherwise
            // write them as a list of characters.
            if (value is string s) { Quote(sb, s); return; }
            if (value is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (value is char || value is Guid || value is Enum) { Quote(sb, value.ToString()); return; }
            if (value is DateTime dt) { Quote(sb, dt.ToString("o", CultureInfo.InvariantCulture)); return; }
            // A float is widened to double before "R" formatting, so 0.1f is written as
            // 0.10000000149011612. NaN and the infinities become null because JSON has no token
            // for them.
            if (value is double || value is float)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // The remaining numeric primitives and decimal go out unquoted in invariant form, so a
            // culture that uses a decimal comma never leaks in. Decimal 1.50m keeps its scale and
            // is written as 1.50.
            if ((value.GetType().IsPrimitive || value is decimal) && value is IFormattable) { sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); return; }
            if (value is JObj o) { WriteObject(sb, o.Pairs, depth); return; }
            // This must come before the IEnumerable test, because a dictionary is also enumerable
            // and would otherwise become an array of entries. Keys are turned into invariant
            // strings, so the keys 1 and "1" would both be written as "1".
            if (value is IDictionary dict)
            {
                var pairs = new List<KeyValuePair<string, object>>();
                foreach (DictionaryEntry e in dict) pairs.Add(new KeyValuePair<string, object>(Convert.ToString(e.Key, CultureInfo.InvariantCulture), e.Value));
                WriteObject(sb, pairs, depth);
                return;
            }
            if (value is IEnumerable list)
            {
                var items = new List<object>();
                // The items are buffered first so that an empty sequence can be detected and
                // written as [] with no line break.
                foreach (object item in list) items.Add(item);
                if (items.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    // The comma goes before the line break. For example, the list {1, 2} at depth
                    // 0 becomes the four lines "[", "  1,", "  2" and "]".
                    sb.Append(i == 0 ? "" : ",").AppendLine().Append(' ', 2 * (depth + 1));
                    Write(sb, items[i], depth + 1);
                }
                sb.AppendLine().Append(' ', 2 * depth).Append(']');
                return;
            }
            // Any other type falls back to its invariant-culture text as a quoted string, so the
            // output is still a JSON string.
            Quote(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void WriteObject(StringBuilder sb, IEnumerable<KeyValuePair<string, object>> pairs, int depth)
        {
            bool first = true;
            sb.Append('{');
            foreach (var kv in pairs)
            {
                sb.Append(first ? "" : ",").AppendLine().Append(' ', 2 * (depth + 1));
                Quote(sb, kv.Key);
                sb.Append(": ");
                Write(sb, kv.Value, depth + 1);
                first = false;
            }
            // Only a non-empty object gets a closing line break and indent; an empty one is
            // written as {}.
            if (!first) sb.AppendLine().Append(' ', 2 * depth);
            sb.Append('}');
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
