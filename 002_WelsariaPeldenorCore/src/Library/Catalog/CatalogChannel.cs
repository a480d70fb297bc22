/*
 * Maps a product channel to and from XML. Write puts a library Channel's identity, the semantics
 * of its type's presets and its type's attributes onto the current element, and IsWritable says
 * whether there is any of that to write. Read loads the same shape into this object, with the
 * semantics carried as one space-separated list.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    public class CatalogChannel
    {
        #region Constants

        const string AT_IDENTITY = "identity";
        const string AT_SEMANTICS = "semantics";
        const string AT_ID = "id";
        const string AT_VALUE = "value";
        const string EL_ATTRIBUTE = "attribute";

        #endregion Constants

        #region Fields

        private List<string> m_semantics;
        private Dictionary<string, string> m_attributes;

        #endregion Fields

        public CatalogProduct Product { get; private set; }
        public string Identity { get; private set; }
        public IReadOnlyCollection<string> Semantics { get { return m_semantics; } }
        public IReadOnlyDictionary<string, string> Attributes { get { return m_attributes; } }

        public CatalogChannel(CatalogProduct product)
        {
            Product = product;
            m_semantics = new List<string>();
            m_attributes = new Dictionary<string, string>();
        }

        public bool HasSemantic(string semantic)
        {
            return m_semantics.Contains(semantic);
        }

        #region Xml Serialization

        /// <summary>
        /// True when Write would emit anything: a non-blank identity, at least one preset, or at
        /// least one attribute. A type with presets but no semantics still counts, so an element
        /// with no content may be written.
        /// </summary>
        internal static bool IsWritable(Channel channel)
        {
            return !string.IsNullOrWhiteSpace(channel.Identity)
                || channel.Type.Presets.Count > 0
                || channel.Type.Attributes.Count > 0;
        }

        /// <summary>
        /// Writes onto an element the caller has already started. Both XML attributes come before
        /// the child elements because an XmlWriter can only add attributes before any content.
        /// </summary>
        internal static void Write(XmlWriter writer, Channel channel)
        {
            if (!string.IsNullOrWhiteSpace(channel.Identity))
            {
                writer.WriteAttributeString(AT_IDENTITY, channel.Identity);
            }
            // Blank semantics are dropped, so presets with semantics "on", "" and "dim" give "on
            // dim".
            var semantics = string.Join(" ", channel.Type.Presets.Select(i => i.Semantic).Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(semantics))
            {
                writer.WriteAttributeString(AT_SEMANTICS, semantics);
            }
            foreach (var attribute in channel.Type.Attributes)
            {
                writer.WriteStartElement(EL_ATTRIBUTE);
                writer.WriteAttributeString(AT_ID, attribute.Id);
                writer.WriteAttributeString(AT_VALUE, attribute.Value);
                writer.WriteEndElement();
            }
        }

        internal void Read(XmlReader reader)
        {
            // The using disposes the reader passed in, so the caller cannot go on reading from it
            // after this returns.
            using (reader)
            {
                reader.MoveToContent();
                if (reader.GetAttribute(AT_IDENTITY) != null)
                {
                    Identity = reader.GetAttribute(AT_IDENTITY);
                }
                if (reader.GetAttribute(AT_SEMANTICS) != null)
                {
                    // Splits on single spaces, the separator Write joins with. Repeated calls to
                    // Read append to the list rather than replace it.
                    m_semantics.AddRange(reader.GetAttribute(AT_SEMANTICS).Split(' '));
                }
                // Reads to the end of the reader, so every "attribute" start element after the
                // root is added, at any depth. A repeated id makes Dictionary.Add throw.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ATTRIBUTE:
                                m_attributes.Add(reader.GetAttribute(AT_ID), reader.GetAttribute(AT_VALUE));
                                break;
                        }
                    }
                }
            }
        }

        #endregion Xml Serialization
    }
}
