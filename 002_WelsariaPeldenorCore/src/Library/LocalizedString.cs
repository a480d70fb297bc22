/*
 * Keeps one string's translations, keyed by locale, and identifies the string by its Reference.
 * Equality and hashing depend only on Reference, so two instances with different translations but
 * the same reference count as the same string. Read and Write handle one language at a time: a ref
 * attribute plus that language's text as element content.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Catalog;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// Holds the multi-language value of a string.
    /// The specific value is retrieved through this[Language].
    /// </summary>
    public class LocalizedString
    {
        private const String AT_REFERENCE = "ref";
        public string Reference { get; set; }

        /// <summary>
        /// Getting a locale with no translation returns null rather than throwing.
        /// </summary>
        public string this[string locale]
        {
            get
            {
                LocalizedValues.TryGetValue(locale, out var result);
                return result;
            }

            set
            {
                LocalizedValues[locale] = value;
            }
        }

        public IDictionary<string, string> LocalizedValues { get; private set; }

        public LocalizedString()
            : base()
        {
            LocalizedValues = new Dictionary<string, String>();
        }

        public override bool Equals(object obj)
        {
            var castedObj = obj as LocalizedString;
            return castedObj != null && castedObj.Reference == Reference;
        }

        /// <summary>
        /// Equal references give equal hash codes; with no Reference it falls back to the object's
        /// own hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (Reference == null)
                return base.GetHashCode();
            else
                return Reference.GetHashCode();
        }

        /// <summary>
        /// Reference must be set, because Trim is called on it. The text is written as CDATA only
        /// when that language has a non-empty translation.
        /// </summary>
        public void Write(string language, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_REFERENCE, Reference.Trim());
            if (LocalizedValues.TryGetValue(language, out var transaltion) && !String.IsNullOrEmpty(transaltion))
                writer.WriteCData(transaltion);
        }

        /// <summary>
        /// The attribute is read first, since ReadElementContentAsString moves the reader past the
        /// element. The reader is disposed at the end.
        /// </summary>
        public void Read(string language, XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Reference = reader.GetAttribute(AT_REFERENCE);
                this[language] = reader.ReadElementContentAsString();
            }
        }

    }
}
