/*
 * Holds a solution's top-level product categories, each owning its subcategory tree. Parse loads
 * the tree from an XML stream into Items. ParseL10N then attaches localized strings for one
 * language, matching top-level categories by id. Parse must therefore run first. Persist and
 * PersistL10N write the matching documents back. Both readers wrap any failure in an
 * XMLReaderException carrying the source name and the line and position where reading stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ProductCategories
{
    /// <summary>
    /// Represents the library of product categories for a solution.
    /// </summary>
    public class ProductCategoryLib : ILibraryL10N<ProductCategory>
    {
        /// <summary>
        /// Shared reader settings, built once by the static constructor and used by ParseL10N;
        /// Parse creates an equivalent local instance.
        /// </summary>
        private static XmlReaderSettings SETTINGS;
        private const string EL_LIB = "library";
        private const string EL_CATEGORY = "category";
        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        /// <summary>
        /// Gets the categories
        /// </summary>
        public ObservableCollection<ProductCategory> Items { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProductCategoryLib()
        {
            this.Items = new ObservableCollection<ProductCategory>();
        }

        static ProductCategoryLib()
        {
            SETTINGS = new XmlReaderSettings();
            // With CloseInput, disposing the reader also closes the StreamReader and so the
            // caller's stream.
            SETTINGS.CloseInput = true;
        }

        #region ILibrary impl
        /// <summary>
        /// load categories from the specified data.
        /// </summary>
        /// <param name="data">the input stream</param>
        /// <exception cref="XMLReaderException">if article deserialization fails, some details having to be added by the caller</exception>
        public void Parse(Stream data)
        {
            if (data != null)
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true;
                // The stream is decoded as UTF-8, and a null stream leaves Items untouched.
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), settings))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    // ReadSubtree consumes the whole element, so when the
                                    // category's reader is disposed the outer reader sits on its
                                    // end tag. Nested categories are therefore added to
                                    // SubCategories, never to Items.
                                    case EL_CATEGORY:
                                        ProductCategory category = new ProductCategory();
                                        category.Read(reader.ReadSubtree());
                                        this.Items.Add(category);
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The source is named by file path when the stream is a FileStream,
                        // otherwise by the stream's type name.
                        FileStream fs = data as FileStream;
                        IXmlLineInfo lineInfo = reader as IXmlLineInfo;
                        throw new XMLReaderException(fs != null ? fs.Name : data.GetType().ToString(), lineInfo.LineNumber, lineInfo.LinePosition, ex);
                    }
                }
            }
        }
        #endregion
        #region ILibraryL10N impl
        /// <summary>
        /// load L10N from the specified data.
        /// </summary>
        /// <param name="data">the input stream</param>
        /// <exception cref="XMLReaderException">if article deserialization fails, some details having to be added by the caller</exception>
        public void ParseL10N(Stream data)
        {
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        // Used only if no library element appears first; a library element without
                        // a lang attribute sets lang to null.
                        String lang = "en-US";
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    case EL_LIB:
                                        lang = reader.GetAttribute(AT_LANG);
                                        break;
                                    case EL_CATEGORY:
                                        // Only top-level categories are searched here; nested ones
                                        // are matched inside ProductCategoryL10N.Read. An id with
                                        // no match makes First throw, which the catch below wraps.
                                        ProductCategory cat = this.Items.First(i => i.Id == reader.GetAttribute(AT_ID));
                                        cat.ReadL10N(lang, reader.ReadSubtree());
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FileStream fs = data as FileStream;
                        IXmlLineInfo lineInfo = reader as IXmlLineInfo;
                        throw new XMLReaderException(fs != null ? fs.Name : data.GetType().ToString(), lineInfo.LineNumber, lineInfo.LinePosition, ex);
                    }
                }
            }
        }
        #endregion

        #region persistence
        /// <summary>
        /// Serialize the categories into XML.
        /// </summary>
        /// <param name="items">categories collection</param>
        /// <param name="data">the output stream</param>
        /// <param name="prettyPrint">true to produce pretty print indentation, false to produce compact output</param>
        /// <param name="export">true to produce output for localization export, false otherwise</param>
        /// <exception cref="Exception">if persistence fails</exception>
        public void Persist(IEnumerable<ProductCategory> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false; // client code is responsible for stream opening/closing
            settings.Indent = prettyPrint;
            // The encoding is UTF-8 without a byte order mark, and disposing the writer flushes
            // output but leaves data open.
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.com/peldenor/productCategory");
                // A failing category still gets its end tag, and the remaining categories are
                // still written. Only the last failure captured is rethrown, after the root
                // element is closed.
                Exception ex = null;
                foreach (ProductCategory category in items)
                {
                    writer.WriteStartElement(EL_CATEGORY);
                    try
                    {
                        category.Write(writer, export);
                    }
                    catch (Exception e)
                    {
                        ex = e;
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                if (ex != null)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }
        #endregion

        #region L10N persistence
        /// <summary>
        /// Writes one language's strings under a root tagged with that language, which ParseL10N
        /// reads back. Categories with no strings for it, themselves or in any descendant, are
        /// skipped.
        /// </summary>
        public void PersistL10N(string lang, IEnumerable<ProductCategory> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false; // client code is responsible for stream opening/closing
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.com/peldenor/productCategory-localization");
                writer.WriteAttributeString(AT_LANG, lang);
                foreach (ProductCategory item in items)
                {
                    if (item.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_CATEGORY);
                        item.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
