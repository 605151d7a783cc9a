using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Prisavel.Serialization
{
    /// <summary>
    /// Reads and writes objects as XML through the <see cref="XmlSerializer"/>.
    /// </summary>
    public static class GenericSerializer
    {
        // a serializer with extra types is generated anew each time it is made: each one is made once
        private static readonly Dictionary<string, XmlSerializer> _serializers = new Dictionary<string, XmlSerializer>();

        /// <summary>
        /// Reads an object of type <typeparamref name="T"/> from its XML.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="xml">The XML to read.</param>
        /// <returns>The object.</returns>
        public static T Deserialize<T>(string xml)
        {
            // An empty extra list still goes through the cache, keyed on T alone.
            return Deserialize<T>(xml, new Type[0]);
        }

        /// <summary>
        /// Reads an object of type <typeparamref name="T"/> from its XML.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="xml">The XML to read.</param>
        /// <param name="extraTypes">Further types the XML may hold.</param>
        /// <returns>The object.</returns>
        public static T Deserialize<T>(string xml, Type[] extraTypes)
        {
            XmlSerializer serializer;
            // The key is T's assembly-qualified name followed by the extra types' names in order,
            // joined by "|". The same types in another order get their own serializer. extraTypes
            // must not be null.
            string key = string.Join("|", new[] { typeof(T) }.Concat(extraTypes).Select(t => t.AssemblyQualifiedName));
            // Lookup and creation share the lock, so two threads cannot both build a serializer
            // for the same key.
            lock (_serializers)
            {
                if (!_serializers.TryGetValue(key, out serializer))
                    _serializers[key] = serializer = new XmlSerializer(typeof(T), extraTypes);
            }
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Writes an object as XML.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="value">The object to write.</param>
        /// <returns>The XML.</returns>
        public static string Serialize<T>(T value)
        {
            // A serializer built from a type alone is reused by the framework, so it is not cached
            // here.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
