/*
 * Holds named text entries per locale for a localized item and moves them to and from XML. Entries
 * live in one private string dictionary reached through the indexer. Write emits every entry
 * except the description as an attribute on the element the writer is currently on, then emits the
 * description as a child element holding CDATA. Derived types fill the dictionary from attributes
 * through ReadAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library
{
    public abstract class AbstractL10N
    {
        public const String LABEL = "label";
        public const String BASIC_LABEL = "basicLabel";
        public const String SHORT_LABEL = "shortLabel";
        public const String DESC = "desc";

        public const String EL_DESC = "description";

        private readonly Dictionary<string, string> items = new Dictionary<string, string>();

        /// <summary>
        /// Reading a key that was never set returns null instead of throwing, because TryGetValue
        /// leaves result at its default.
        /// </summary>
        public string this[string key]
        {
            get
            {
                items.TryGetValue(key, out var result);
                return result;
            }

            set { items[key] = value; }
        }

        public AbstractL10N()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">An <see cref="AbstractL10N"/> object to copy.</param>
        public AbstractL10N(AbstractL10N source)
            : this()
        {
            // Copies the entries into this object's own dictionary, so later edits to either
            // object do not affect the other.
            foreach (var item in source.items)
            {
                items[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// True when there are no entries, or when every value is null or empty.
        /// </summary>
        public bool IsEmpty => items.All(item => string.IsNullOrEmpty(item.Value));

        /// <summary>
        /// Attributes must be written before the description element, since an XmlWriter cannot add
        /// attributes once a child element has started.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            foreach (var item in items)
            {
                if (item.Key != DESC)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        writer.WriteAttributeString(item.Key, item.Value);
                    }
                }
            }

            // A whitespace-only description is skipped here, while a whitespace-only attribute
            // value is still written above.
            if (items.ContainsKey(DESC) && !string.IsNullOrWhiteSpace(items[DESC]))
            {
                writer.WriteStartElement(EL_DESC);
                writer.WriteCData(items[DESC]);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// A missing attribute leaves any existing entry for that key unchanged.
        /// </summary>
        protected void ReadAttribute(XmlReader reader, string attribute)
        {
            string val = reader.GetAttribute(attribute);
            if (val != null)
            {
                this[attribute] = val;
            }
        }
    }
}
