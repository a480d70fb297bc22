using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Peldenor.Core.Runtime.Serialization
{
    /// <summary>
    /// Provides methods for serializing and deserializing objects to/from Xml.
    /// </summary>
    public class XmlObjectSerializer
    {
        /// <summary>
        /// A factory instance of the class.
        /// </summary>
        public static readonly XmlObjectSerializer Default = new XmlObjectSerializer();

        /// <summary>
        /// Serializes the specified object to a file.
        /// </summary>
        /// <param name="instance">The object.</param>
        /// <param name="file">The file.</param>
        public void SerializeToFile(object instance, string file)
        {
            // Built from the runtime type, so the reading side must pass that same type as T.
            var serializer = new XmlSerializer(instance.GetType());

            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t"
            };

            // Creating the writer with a path creates the file, or overwrites an existing one.
            var writer = XmlWriter.Create(file, settings);

            try
            {
                serializer.Serialize(writer, instance);
            }
            finally
            {
                // Disposed even when serialization throws, which flushes the writer and releases
                // the file; a partly written file can remain.
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes an object from a file.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="file">The file.</param>
        /// <returns>The object from Xml.</returns>
        public T DeserializeFromFile<T>(string file)
        {
            // T must match the type the XML was written from; otherwise Deserialize throws
            // InvalidOperationException.
            var serializer = new XmlSerializer(typeof(T));

            using (var reader = new StreamReader(file))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Serializes the specified instance to string.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>The instance in Xml format.</returns>
        public string SerializeToString(object instance)
        {
            // A StringWriter reports UTF-16, so the XML declaration produced names utf-16.
            var serializer = new XmlSerializer(instance.GetType());

            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, instance);
                // ToString still returns the written text after Close.
                writer.Close();
                return writer.ToString();
            }
        }

        /// <summary>
        /// Deserializes an object from a string.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="data">The data.</param>
        /// <returns>The object from Xml.</returns>
        public T DeserializeFromString<T>(string data)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var reader = new StringReader(data))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
