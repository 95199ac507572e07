using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SellaNo.Installer
{
    /// <summary>
    /// Tiny JSON reader over System.Runtime.Serialization.Json.JsonReaderWriterFactory.
    /// Only reads small JSON object documents; never a general mapper of
    /// untrusted input.
    /// </summary>
    internal static class JsonRead
    {
        /// <summary>Parses a JSON object document; null when it is not one.</summary>
        internal static XElement Parse(string json)
        {
            // Blank input and any document whose root is not an object (array, string, number)
            // both return null, so callers test a single null.
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, XmlDictionaryReaderQuotas.Max))
                {
                    XElement el = XElement.Load(reader);
                    // The JSON reader maps the root to an element whose type attribute records the
                    // JSON kind.
                    return (string)el.Attribute("type") == "object" ? el : null;
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is ArgumentException
                                       || ex is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Text of a top-level string, number or boolean property (null when
        /// absent); objects and arrays come back null.</summary>
        internal static string TopLevelValue(string json, string name)
        {
            return Value(Parse(json), name);
        }

        internal static XElement Child(XElement obj, string name)
        {
            if (obj == null) { return null; }
            // The JSON reader keeps a property name in the item attribute when it cannot be an XML
            // element name, so that attribute is checked before the local name. The first match
            // wins when a name repeats.
            return obj.Elements().FirstOrDefault(
                e => (((string)e.Attribute("item")) ?? e.Name.LocalName) == name);
        }

        internal static string Value(XElement obj, string name)
        {
            XElement el = Child(obj, name);
            if (el == null) { return null; }
            string type = (string)el.Attribute("type");
            // Objects, arrays and JSON null return null here, so a caller cannot tell them apart
            // from an absent property.
            return type == "string" || type == "number" || type == "boolean" ? el.Value : null;
        }
    }
}
