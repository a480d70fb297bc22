/*
 * Converts objects to and from XML with XmlSerializer, either through a file path or through an
 * in-memory string. Serializing uses the instance's runtime type, while deserializing uses T, so
 * the caller must name a type that matches the stored root element.
 */
using System.IO;
using System.Xml.Serialization;

namespace Peldenor.Core.Runtime.Serialization
{
	class XmlFileSerializer
	{
		public void Serialize(object instance, string file)
		{
			XmlSerializer serializer = new XmlSerializer(instance.GetType());

			using ( StreamWriter writer = new StreamWriter(file) )
			{
				serializer.Serialize(writer, instance);
			}
		}

		public T Deserialize<T>(string file)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));

			using ( StreamReader reader = new StreamReader(file) )
			{
				return (T) serializer.Deserialize(reader);
			}
		}

		public string SerializeToString(object instance)
		{
			XmlSerializer serializer = new XmlSerializer(instance.GetType());

			//We use a string writer to avoid the byte-ordermark */
			using ( StringWriter writer = new StringWriter() )
			{
				serializer.Serialize(writer, instance);

				// Closing a StringWriter keeps its buffered text, so ToString still returns the
				// XML.
				writer.Close();

				return writer.ToString();
			}
		}

		public T DeserializeFromString<T>(string data)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));

			using ( StringReader reader = new StringReader(data) )
			{
				return (T) serializer.Deserialize(reader);
			}
		}
	}
}
