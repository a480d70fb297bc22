/*
 * Loads and saves a tree of product categories as XML, keeping localized strings in separate
 * per-language documents. Parse builds the top-level categories into Items, and each category
 * reads its own sub-categories. ParseL10N then attaches one language's strings by looking
 * categories up by id in Items, so it must run after Parse. Persist writes the given categories,
 * and PersistL10N writes one language's strings for those of them, or their descendants, that have
 * any. The parse methods close the stream they read, while the persist methods leave it open.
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
    /// Product category library.
    /// </summary>
    public class ProductCategoryLib : ILibraryL10N<ProductCategory>
    {

        /// <summary>
        /// Reader settings to extract localized items
        /// </summary>
        private static XmlReaderSettings SETTINGS;

        /// <summary>
        /// Element tag for library
        /// </summary>
        private const String EL_LIB = "library";

        /// <summary>
        /// Element tag for category
        /// </summary>
        private const String EL_CATEGORY = "category";

        /// <summary>
        /// Attribute tag for id
        /// </summary>
        private const String AT_ID = "id";

        /// <summary>
        /// Attribute tag for language
        /// </summary>
        private const String AT_LANG = "lang";

        /// <summary>
        /// <see cref="ILibrary.Items"/>
        /// </summary>
        public ObservableCollection<ProductCategory> Items { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProductCategoryLib()
        {
            Items = new ObservableCollection<ProductCategory>();
        }

        /// <summary>
        /// SETTINGS is built once for ParseL10N; CloseInput makes disposing the XmlReader also
        /// close the StreamReader and the caller's stream.
        /// </summary>
        static ProductCategoryLib()
        {
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        /// <summary>
        /// <see cref="ILibrary.Parse(Stream)"/>
        /// </summary>
        public void Parse(Stream data)
        {
            // A null stream is ignored and Items stays as it was.
            if (data == null)
                return;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CloseInput = true;
            using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), settings))
            {
                try
                {
                    // ProductCategory.Read consumes and disposes each category subtree, which
                    // leaves the outer reader on that category's end element. Nested categories
                    // are therefore not seen here, and only top-level ones join Items.
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            String type = reader.LocalName;
                            switch (type)
                            {
                                case EL_CATEGORY:
                                    ProductCategory pc = new ProductCategory();
                                    pc.Read(reader.ReadSubtree());
                                    // Items is not cleared first, so parsing twice appends the
                                    // categories again.
                                    Items.Add(pc);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including a bad order attribute in Int32.Parse, is rethrown as
                    // XMLReaderException. It carries the file name for a FileStream, otherwise the
                    // stream's type name, plus the reader's current line and position.
                    IXmlLineInfo line = (IXmlLineInfo)reader;
                    throw new XMLReaderException(
                        (data is FileStream) ? ((FileStream)data).Name : data.GetType().ToString(),
                        line.LineNumber,
                        line.LinePosition,
                        e
                    );
                }
            }
        }

        /// <summary>
        /// <see cref="ILibraryL10N.ParseL10N(Stream)"/>
        /// </summary>
        public void ParseL10N(Stream data)
        {
            if (data == null)
                return;

            using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
            {
                try
                {
                    // Used for categories that come before a library element; a library element
                    // replaces it with its lang attribute, which is null when the attribute is
                    // absent.
                    String lang = "en-US";
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            String type = reader.LocalName;
                            switch (type)
                            {
                                case EL_LIB:
                                    lang = reader.GetAttribute(AT_LANG);
                                    break;
                                case EL_CATEGORY:
                                    // Only top-level Items are searched, and nested category
                                    // elements are matched against SubCategories inside
                                    // ProductCategoryL10N.Read. First throws if no item has this
                                    // id, and that surfaces as an XMLReaderException.
                                    ProductCategory pc = Items.First(i => i.Id == reader.GetAttribute(AT_ID));
                                    pc.ReadL10N(lang, reader.ReadSubtree());
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    IXmlLineInfo line = (IXmlLineInfo)reader;
                    throw new XMLReaderException(
                        (data is FileStream) ? ((FileStream)data).Name : data.GetType().ToString(),
                        line.LineNumber,
                        line.LinePosition,
                        e
                    );
                }
            }
        }


        /// <summary>
        /// <see cref="ILibrary.Persist(IEnumerable{T}, Stream, Boolean, Boolean)"/>
        /// </summary>
        public void Persist(IEnumerable<ProductCategory> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // The caller's stream stays open after the writer is disposed.
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            // UTF8Encoding(false) writes no byte-order mark; the declaration is written explicitly
            // on the next line.
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/productCategory");
                // A failing category does not stop the others: its error is kept and its end
                // element is still written, so the document stays balanced. Once the library
                // element is closed, the last error is rethrown wrapped, and earlier errors are
                // not reported.
                Exception lastException = null;
                foreach (ProductCategory category in items)
                {
                    writer.WriteStartElement(EL_CATEGORY);
                    try
                    {
                        // When export is true, ProductCategory.Write leaves out the localized
                        // items.
                        category.Write(writer, export);
                    }
                    catch (Exception e)
                    {
                        lastException = e;
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                if (lastException != null)
                    throw new Exception(lastException.Message, lastException);
            }
        }

        /// <summary>
        /// <see cref="ILibraryL10N.PersistL10N(string, IEnumerable{T}, Stream, bool)"/>
        /// </summary>
        public void PersistL10N(string lang, IEnumerable<ProductCategory> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/productCategory-localization");
                // The language is stored on the root so ParseL10N can read it back from the
                // library element.
                writer.WriteAttributeString(AT_LANG, lang);
                foreach (ProductCategory category in items)
                    if (category.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_CATEGORY);
                        category.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                writer.WriteEndElement();
            }
        }
    }
}
