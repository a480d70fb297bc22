/*
 * Loads and saves the product library as XML streams and keeps parsed products in the observable
 * Items collection. Parse reads each product element into a new Product, resolving it against the
 * supplied packages and type collections. ParseL10N then attaches per-language text to products
 * that are already in Items, so it has to run after Parse. Persist and PersistL10N write the main
 * document and the localization document, and the export variants call them with export mode on or
 * indentation off. Read failures are rethrown with the stream's name and the current line and
 * column.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Widgets;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class ProductLib : ILibraryL10N<Product>, ILibrary<Product>
    {
        public ObservableCollection<Product> Items { get; private set; }

        public ProductLib()
        {
            this.Items = new ObservableCollection<Product>();
        }

        /// <summary>
        /// These reader settings are shared by both parsers. CloseInput makes disposing the reader
        /// also close the stream wrapper, and with it the caller's stream.
        /// </summary>
        private static XmlReaderSettings SETTINGS;
        private const string EL_LIB = "library";
        private const string EL_PRODUCT = "product";
        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        static ProductLib()
        {
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        public void Persist(IEnumerable<Product> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // CloseOutput is false so the caller's stream stays open after the writer is disposed.
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;

            // The UTF8Encoding(false) instance writes UTF-8 without a byte order mark.
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new System.Text.UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/product");
                writer.WriteAttributeString("xmlns", "a", null, "http://vendor.example/peldenor/activation");
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                // A failing product does not stop the loop. Its end element is still written so
                // the document stays well formed, the exception is kept, and only the last one is
                // rethrown once the library element is closed.
                Exception ex = null;
                foreach (Product i in items)
                {
                    writer.WriteStartElement(EL_PRODUCT);
                    try
                    {
                        i.Write(writer, export);
                    }
                    catch (Exception ex2)
                    {
                        ex = ex2;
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

        public void Parse(Stream data, IEnumerable<Package> packages, ICollection<ChannelType> chanTypes, ICollection<ParameterType> paramTypes, ICollection<WidgetType> widgetTypes, Package package)
        {            
            // A null stream is ignored and leaves Items unchanged.
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, System.Text.Encoding.UTF8), SETTINGS))
                {
                    // Any exception raised here, including one from Product.Read, is wrapped
                    // below. For streams that are not files, the source is named by the stream's
                    // type.
                    try
                    {
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                // Only product start elements are acted on; the library element
                                // and all other elements fall through the switch.
                                switch (reader.LocalName)
                                {
                                    case EL_PRODUCT:
                                        Product p = new Product();
                                        p.Read(reader.ReadSubtree(), packages, chanTypes, paramTypes, widgetTypes);
                                        // if package isn't null, it's mean that the user want reload package's data, so we don't add new items but directly set package
                                        if (package != null)
                                        {
                                            p.Package = package;
                                        }
                                        else
                                        {
                                            this.Items.Add(p);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // we replace the exception to add additional information, like current line, no need to keep the same type
                        throw new XMLReaderException((data as FileStream)?.Name ?? data.GetType().ToString(), ((IXmlLineInfo)reader).LineNumber, ((IXmlLineInfo)reader).LinePosition, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the localization document for one language. The root element carries the lang
        /// attribute, and only products that report a localization for that language get a product
        /// element.
        /// </summary>
        public void PersistL10N(string lang, IEnumerable<Product> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;

            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new System.Text.UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/product-localization");
                writer.WriteAttributeString(AT_LANG, lang);
                foreach (Product i in items)
                {
                    if (i.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_PRODUCT);
                        i.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }

        public void ParseL10N(Stream data)
        {
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, System.Text.Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        // This language applies until the library element supplies its lang
                        // attribute. A library element without that attribute sets lang to null
                        // for the products that follow.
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
                                    case EL_PRODUCT:
                                        // Products are matched by id among the Items already
                                        // loaded. First throws when no product matches, and that
                                        // error is reported through the wrapping exception below.
                                        Product p = this.Items.First(i => i.Id == reader.GetAttribute(AT_ID));
                                        p.ReadL10N(lang, reader.ReadSubtree());
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // we replace the exception to add additional information, like current line, no need to keep the same type
                        throw new XMLReaderException((data as FileStream)?.Name ?? data.GetType().ToString(), ((IXmlLineInfo)reader).LineNumber, ((IXmlLineInfo)reader).LinePosition, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Export output is compact and written in export mode, which the preset and reference
        /// writers use to leave out localized strings.
        /// </summary>
        public void PersistExport(IEnumerable<Product> items, Stream data)
        {
            this.Persist(items, data, false, true);
        }

        /// <summary>
        /// Localization export is PersistL10N with indentation off.
        /// </summary>
        public void PersistExportL10N(string lang, IEnumerable<Product> items, Stream data)
        {
            this.PersistL10N(lang, items, data);
        }
    }
}
