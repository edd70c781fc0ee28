// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TP.Library.Helpers
{
    /// <summary>
    /// Turns objects into XML text and back with <see cref="XmlSerializer"/>.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Serialises an object, using its run-time type, to XML text.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>The XML text, with an XML declaration naming UTF-8.</returns>
        public static string ToString(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (Utf8StringWriter writer = new Utf8StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Deserialises XML text into an object of the given type.
        /// </summary>
        /// <param name="xml">The XML text.</param>
        /// <param name="type">The type to create.</param>
        /// <returns>The object; throws when the text does not fit the type.</returns>
        public static object FromString(string xml, Type type)
        {
            if (xml == null)
            {
                throw new ArgumentNullException("xml");
            }

            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            XmlSerializer serializer = new XmlSerializer(type);
            using (StringReader reader = new StringReader(xml))
            {
                return serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Deserialises an XML file into an object of the given type.
        /// </summary>
        /// <param name="filename">The file to read.</param>
        /// <param name="type">The type to create.</param>
        /// <returns>The object; throws when the file is missing or does not fit the type.</returns>
        public static object Read(string filename, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            XmlSerializer serializer = new XmlSerializer(type);
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// A string writer whose XML declaration names UTF-8, the encoding the text is sent in.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }
    }
}
