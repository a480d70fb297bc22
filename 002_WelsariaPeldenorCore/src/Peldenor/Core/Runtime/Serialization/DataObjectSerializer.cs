using System;
using System.IO;
using System.Runtime.Serialization;

namespace Peldenor.Core.Runtime.Serialization
{
    /// <summary>
    /// Provides DataContract serialization for <see cref="DataContractAttribute"/> decorated objects.
    /// </summary>
    public class DataObjectSerializer
    {
        /// <summary>
        /// Clona and object and optionally supports known types.
        /// </summary>
        /// <param name="obj">The <see cref="DataContractAttribute"/> decorated object.</param>
        /// <param name="knownTypes">An optional list of known types used in the serialization.</param>
        /// <returns>A deep clone of the object. </returns>
        public T CloneObject<T>(T obj, params Type[] knownTypes)
        {
            // Built from the runtime type of obj rather than T, so a derived instance round-trips
            // as itself. A null obj throws here.
            var serializer = new DataContractSerializer(obj.GetType(), knownTypes);

            var stream = new MemoryStream();
            serializer.WriteObject(stream, obj);

            // Rewound so ReadObject starts at the bytes just written.
            stream.Position = 0;
            var clone = (T)serializer.ReadObject(stream);

            return clone;
        }
    }
}
