/*
 * Builds and parses the SOAP 1.1 envelopes the service framework exchanges. CreateEnvelope writes
 * an Envelope, a Header with the sid when one is given, and a Body whose single element holds one
 * child per value written by WriteValue. ReadBodyElement loads a stream and returns the first
 * element under Body, which ReadValue then searches by child name. Types that IsSimple accepts
 * travel as element text through ToText and FromText. Other types go through XmlSerializer
 * instances that GetSerializer keeps in a shared cache. A value round-trips only when writer and
 * reader pass the same name and type.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Welrano.Net.ObjectSerialization
{
    /// <summary>
    /// Writes and reads the SOAP 1.1 document/literal envelopes that services and proxies
    /// exchange: primitives and strings as XmlConvert text, other values through XmlSerializer.
    /// </summary>
    public class SoapSerializer
    {
        #region Constants
        /// <summary>
        /// ReadBodyElement and ServiceProxy match Body and Fault against this namespace exactly, by
        /// namespace URI.
        /// </summary>
        public const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Used for the SIDHeader, the body element, every value element and the root of each
        /// cached XmlSerializer.
        /// </summary>
        public const string ServiceNamespace = "http://tempuri.org/";
        #endregion

        #region Private Members
        /// <summary>
        /// Keyed by type and element name; the synchronized wrapper guards single reads and writes,
        /// so two threads may both build a serializer for one key, and the last store wins.
        /// </summary>
        private static Hashtable _serializers = Hashtable.Synchronized(new Hashtable());
        #endregion

        #region Public Methods
        /// <summary>
        /// An envelope whose body element is elementName holding the values by name; a null
        /// value is left out. The SIDHeader is written when sid is given.
        /// </summary>
        public static MemoryStream CreateEnvelope(string sid, string elementName, string[] names, Type[] types, object[] values)
        {
            // CloseOutput keeps its default of false, so disposing the writer flushes it but
            // leaves this stream open for the caller, who owns it.
            MemoryStream stream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            // UTF8Encoding(false) writes no byte-order mark, so the bytes start with the XML
            // declaration; CreateRequest counts these bytes for Content-Length.
            settings.Encoding = new UTF8Encoding(false);

            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("soap", "Envelope", SoapNamespace);

                // A null or empty sid writes no Header at all, only the Body.
                if (sid != null && sid.Length > 0)
                {
                    writer.WriteStartElement("Header", SoapNamespace);
                    writer.WriteStartElement("SIDHeader", ServiceNamespace);
                    writer.WriteElementString("sid", ServiceNamespace, sid);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                writer.WriteStartElement("Body", SoapNamespace);
                writer.WriteStartElement(elementName, ServiceNamespace);

                // names, types and values are read by the same index, so types and values must be
                // at least as long as names.
                for (int i = 0; i < names.Length; i++)
                {
                    WriteValue(writer, names[i], types[i], values[i]);
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // Rewinds so the caller reads the envelope from its first byte.
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }

        /// <summary>
        /// The first element inside the envelope's body.
        /// </summary>
        public static XmlElement ReadBodyElement(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(stream);

            // Only direct children of the root are searched, so a Header is passed over; the
            // root's own name is not checked.
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "Body" && node.NamespaceURI == SoapNamespace)
                {
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child is XmlElement)
                        {
                            return (XmlElement)child;
                        }
                    }
                }
            }

            // Reached when there is no Body in the SOAP namespace, or it holds no element.
            throw new XmlException("The SOAP message has no body element");
        }

        /// <summary>
        /// The empty prefix mapped to the service namespace keeps XmlSerializer from adding its
        /// default xsi and xsd declarations.
        /// </summary>
        public static void WriteValue(XmlWriter writer, string name, Type type, object value)
        {
            if (value == null)
            {
                return;
            }

            // The declared type, not the runtime type of value, picks the branch.
            if (IsSimple(type))
            {
                writer.WriteElementString(name, ServiceNamespace, ToText(value));
            }
            else
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("", ServiceNamespace);
                GetSerializer(name, type).Serialize(writer, value, ns);
            }
        }

        /// <summary>
        /// The value of the child element called name, or the type's default when it is absent.
        /// </summary>
        public static object ReadValue(XmlElement parent, string name, Type type)
        {
            XmlElement element = null;

            // Matches by local name only, ignoring the namespace, and stops at the first match.
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child is XmlElement && child.LocalName == name)
                {
                    element = (XmlElement)child;
                    break;
                }
            }

            if (element == null)
            {
                // Absent means null for reference types and the zero value for value types, e.g.
                // 0, false or the enum's zero member.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (IsSimple(type))
            {
                // An empty element gives an empty string, which a string returns as is and a
                // number fails to parse with a FormatException.
                return FromText(element.InnerText, type);
            }

            return GetSerializer(name, type).Deserialize(new XmlNodeReader(element));
        }

        public static bool IsSimple(Type type)
        {
            // IsPrimitive also admits char and IntPtr; Guid, TimeSpan, arrays and nullable types
            // go to XmlSerializer.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// XmlConvert gives bool, double, float and DateTime their XML Schema text, such as true or
        /// INF; enums, integers and decimal use invariant Convert.ToString, so an enum is written
        /// by its member name.
        /// </summary>
        private static string ToText(object value)
        {
            if (value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }

            if (value is double)
            {
                return XmlConvert.ToString((double)value);
            }

            if (value is float)
            {
                return XmlConvert.ToString((float)value);
            }

            if (value is DateTime)
            {
                // RoundtripKind keeps the DateTimeKind: UTC gets a Z suffix and local time its
                // offset.
                return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                // Accepts the member names ToText writes, as well as numeric text, and is case
                // sensitive.
                return Enum.Parse(type, text);
            }

            if (type == typeof(bool))
            {
                return XmlConvert.ToBoolean(text);
            }

            if (type == typeof(double))
            {
                return XmlConvert.ToDouble(text);
            }

            if (type == typeof(float))
            {
                return XmlConvert.ToSingle(text);
            }

            if (type == typeof(DateTime))
            {
                return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static XmlSerializer GetSerializer(string name, Type type)
        {
            // The name is part of the key because each serializer has its root name built in. For
            // example, int[] used both as parameter items and as AddResult needs two serializers.
            string key = type.AssemblyQualifiedName + "|" + name;
            XmlSerializer serializer = _serializers[key] as XmlSerializer;

            if (serializer == null)
            {
                XmlRootAttribute root = new XmlRootAttribute(name);
                root.Namespace = ServiceNamespace;
                serializer = new XmlSerializer(type, root);
                _serializers[key] = serializer;
            }

            return serializer;
        }
        #endregion
    }
}
