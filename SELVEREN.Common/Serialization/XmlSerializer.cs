/*
 * Serializes and deserializes one type T with a single serializer that each instance builds once.
 */
using System.IO;
using System.Xml.Serialization;

namespace SELVEREN.Common.Serialization
{
    /// <summary>
    /// Typed wrapper over System.Xml.Serialization.XmlSerializer.
    /// </summary>
    public class XmlSerializer<T>
    {
        private readonly System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

        public T Deserialize(TextReader reader)
        {
            // Text that does not match T makes the underlying serializer throw
            // InvalidOperationException.
            return (T)_serializer.Deserialize(reader);
        }

        public void Serialize(string path, T value)
        {
            Serialize(path, value, null);
        }

        public void Serialize(string path, T value, XmlSerializerNamespaces namespaces)
        {
            // With false, StreamWriter overwrites an existing file instead of appending to it.
            using (var writer = new StreamWriter(path, false))
            {
                _serializer.Serialize(writer, value, namespaces);
            }
        }
    }
}
