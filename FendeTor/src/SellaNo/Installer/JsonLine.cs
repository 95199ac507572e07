/*
 * Builds compact JSON text by hand from an ordered list of key/value pairs, so keys come out
 * exactly in list order and without whitespace. Object walks the list, and WriteValue chooses a
 * form by runtime type: strings, bools, ints, longs, doubles, nested pair lists (recursing through
 * Object) and string arrays each get their JSON form, and anything else is written as its ToString
 * text. WriteString does all the quoting and escaping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SellaNo.Installer
{
    /// <summary>
    /// Minimal compact JSON serializer for small documents (install identity
    /// file, registrar handoff file). Fields are an ORDERED list, not a
    /// dictionary, so the key order is kept.
    /// </summary>
    internal static class JsonLine
    {
        internal static string Object(IList<KeyValuePair<string, object>> fields)
        {
            // For example, [("a", 1), ("b", "x")] becomes {"a":1,"b":"x"}.
            StringBuilder b = new StringBuilder("{");
            for (int i = 0; i < fields.Count; i++)
            {
                // A comma goes before every field except the first, so there is never a trailing
                // comma.
                if (i > 0) { b.Append(','); }
                WriteString(b, fields[i].Key);
                b.Append(':');
                WriteValue(b, fields[i].Value);
            }
            return b.Append('}').ToString();
        }

        private static void WriteValue(StringBuilder b, object value)
        {
            if (value == null) { b.Append("null"); return; }
            string s = value as string;
            if (s != null) { WriteString(b, s); return; }
            if (value is bool) { b.Append(((bool)value) ? "true" : "false"); return; }
            if (value is int) { b.Append(((int)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (value is long) { b.Append(((long)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (value is double)
            {
                double d = (double)value;
                // NaN and the infinities have no JSON literal and become null; the "R" format
                // keeps enough digits to round-trip the value.
                b.Append(double.IsNaN(d) || double.IsInfinity(d)
                    ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            IList<KeyValuePair<string, object>> nested =
                value as IList<KeyValuePair<string, object>>;
            // Nested pair lists recurse, so inner objects keep their key order too.
            if (nested != null) { b.Append(Object(nested)); return; }
            string[] array = value as string[];
            if (array != null)
            {
                b.Append('[');
                for (int i = 0; i < array.Length; i++)
                {
                    if (i > 0) { b.Append(','); }
                    WriteString(b, array[i]);
                }
                b.Append(']');
                return;
            }
            // Unknown shapes serialize as their string form, still escaped.
            WriteString(b, value.ToString());
        }

        private static void WriteString(StringBuilder b, string s)
        {
            // A null string, including a null element of a string array, becomes the bare null
            // literal.
            if (s == null) { b.Append("null"); return; }
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') { b.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { b.Append(c); }
                        break;
                }
            }
            b.Append('"');
        }
    }
}
