using System;
using System.Collections.Generic;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library
{
    public abstract class LocalizedItem
    {
        protected const String EL_LOCALIZED_STRING = "localizedString";

        private const String AT_ID = "id";
        private const String AT_REFERENCE = "ref";

        /// <summary>
        /// The multilanguage descriptions
        /// </summary>
        public IDictionary<string, AbstractL10N> Localizations { get; private set; }

        /// <summary>
        /// This maps a localized string id to its reference.
        /// </summary>
        internal IDictionary<string, String> StringReferences { get; private set; }

        public LocalizedItem()
            : base()
        {
            this.Localizations = new Dictionary<string, AbstractL10N>();
            this.StringReferences = new Dictionary<string, string>();
        }
        #region Clonable Members

        /// <summary>
        /// Copies the string references of another item.
        /// </summary>
        /// <param name="source">An object of the current type to copy.</param>
        protected void Clone(LocalizedItem source)
        {
            foreach (var reference in source.StringReferences)
            {
                this.StringReferences.Add(reference.Key, reference.Value);
            }
        }

        #endregion

        protected bool ValidateLocalizedString(String stringId)
        {
            return this.StringReferences.ContainsKey(stringId);
        }

        #region XML Persistance

        /// <summary>
        /// The reader must be positioned on a localizedString element. A repeated id keeps the last
        /// ref, and a missing id attribute throws on the null key.
        /// </summary>
        protected void ReadLocalizedItem(XmlReader reader)
        {
            StringReferences[reader.GetAttribute(AT_ID)] = reader.GetAttribute(AT_REFERENCE);
        }

        /// <summary>
        /// Reads the text of the element the reader is on through a subtree reader, so the reader
        /// itself stays on that element and the read loop moves on to the next sibling.
        /// </summary>
        protected static string ReadElementText(XmlReader reader)
        {
            using (XmlReader elementReader = reader.ReadSubtree())
            {
                elementReader.MoveToContent();
                return elementReader.ReadElementContentAsString();
            }
        }

        /// <summary>
        /// This writes one localizedString element with id and ref attributes per entry, the form
        /// ReadLocalizedItem reads back.
        /// </summary>
        protected void WriteLocalizedItem(XmlWriter writer)
        {
            foreach (KeyValuePair<string, string> entry in StringReferences)
            {
                writer.WriteStartElement(EL_LOCALIZED_STRING);
                writer.WriteAttributeString(AT_ID, entry.Key);
                writer.WriteAttributeString(AT_REFERENCE, entry.Value);
                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
