/*
 * Reads and writes the product library as XML. Parse fills Items with products or attaches them to
 * a given package. ParseL10N then adds per-language strings to products already in Items, and the
 * Persist methods write products and their localizations back out. ParseL10N finds products by id
 * among Items, so Parse must run first. Both readers close the stream they are given, while the
 * writers leave it open. Read failures are reported as XMLReaderException, carrying the stream's
 * name and the line and column reached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products.L10N;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class ProductLib : ILibraryL10N<Product>, ILibrary<Product>
    {
        /// <summary>
        /// CloseInput makes disposing the reader close the StreamReader, and with it the caller's
        /// stream.
        /// </summary>
        private static readonly XmlReaderSettings SETTINGS = new XmlReaderSettings { CloseInput = true };
        private const string EL_LIB = "library";
        private const string EL_PRODUCT = "product";
        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        public ObservableCollection<Product> Items { get; private set; }

        public ProductLib()
        {
            Items = new ObservableCollection<Product>();
        }

        public void Persist(IEnumerable<Product> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            var settings = new XmlWriterSettings
            {
                CloseOutput = false,
                Indent = prettyPrint
            };
            // UTF8Encoding(false) writes no byte order mark. Because CloseOutput is false, the
            // StreamWriter, and so the caller's stream, stays open after the writer is disposed.
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.com/peldenor/product");
                // Declares the a and xsi prefixes once on the root element so the product content
                // can use them without redeclaring them.
                writer.WriteAttributeString("xmlns", "a", null, "http://welsaria.com/peldenor/activation");
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                // Holds the most recent failure. Earlier ones are overwritten, so when several
                // products fail only the last is rethrown.
                Exception error = null;
                foreach (var item in items)
                {
                    writer.WriteStartElement(EL_PRODUCT);
                    // Catching here lets the product element still be closed and the remaining
                    // products be written before the error surfaces.
                    try
                    {
                        item.Write(writer, export);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                // Raised only after the root is closed. The new exception keeps the message and
                // wraps the original as its inner exception.
                if (error != null)
                    throw new Exception(error.Message, error);
            }
        }

        public void Parse(Stream data, IEnumerable<Package> packages, ICollection<ChannelType> chanTypes, ICollection<ParameterType> paramTypes, ICollection<WidgetType> widgetTypes, Package package)
        {
            // A null stream is treated as nothing to load and leaves Items unchanged.
            if (data == null)
                return;

            using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
            {
                try
                {
                    while (reader.Read())
                    {
                        // Product elements are matched at any depth. ReadSubtree limits
                        // Product.Read to that one product's element.
                        if (reader.IsStartElement())
                        {
                            string name = reader.LocalName;

                            if (name == EL_PRODUCT)
                            {
                                var prod = new Product();
                                prod.Read(reader.ReadSubtree(), packages, chanTypes, paramTypes, widgetTypes);

                                // When a package is given, the product is tied to it instead of
                                // being added to Items, so Items stays unchanged.
                                if (package != null)
                                {
                                    prod.Package = package;
                                }
                                else
                                {
                                    Items.Add(prod);
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // The source name is the file path for a FileStream and the stream's type name
                    // otherwise.
                    var fs = data as FileStream;
                    var info = reader as IXmlLineInfo;
                    throw new XMLReaderException(fs != null ? fs.Name : data.GetType().ToString(), info.LineNumber, info.LinePosition, err);
                }
            }
        }

        public void PersistL10N(string lang, IEnumerable<Product> items, Stream data, bool prettyPrint = false)
        {
            var settings = new XmlWriterSettings
            {
                CloseOutput = false,
                Indent = prettyPrint
            };
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.com/peldenor/product-localization");
                writer.WriteAttributeString(AT_LANG, lang);

                foreach (Product item in items)
                {
                    // Products with no localization for this language are left out entirely.
                    if (item.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_PRODUCT);
                        item.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }
        }

        public void ParseL10N(Stream data)
        {
            if (data == null)
                return;

            using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
            {
                try
                {
                    // Used until the library element supplies its lang attribute. If that
                    // attribute is missing, lang becomes null.
                    string lang = "en-US";

                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            switch (reader.LocalName)
                            {
                                case EL_LIB:
                                    lang = reader.GetAttribute(AT_LANG);
                                    continue;
                                case EL_PRODUCT:
                                    // Throws when no loaded product has this id, and the catch
                                    // below turns that into an XMLReaderException.
                                    var prod = Items.First(i => i.Id == reader.GetAttribute(AT_ID));
                                    prod.ReadL10N(lang, reader.ReadSubtree());
                                    continue;
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    var fs = data as FileStream;
                    var info = reader as IXmlLineInfo;
                    throw new XMLReaderException(fs != null ? fs.Name : data.GetType().ToString(), info.LineNumber, info.LinePosition, err);
                }
            }
        }

        /// <summary>
        /// Passes export=true to each product's Write, so presets and references drop their inline
        /// localized strings.
        /// </summary>
        public void PersistExport(IEnumerable<Product> items, Stream data)
        {
            // Writes in export form with no indentation.
            Persist(items, data, false, true);
        }

        /// <summary>
        /// Same as PersistL10N without indentation.
        /// </summary>
        public void PersistExportL10N(string lang, IEnumerable<Product> items, Stream data)
        {
            PersistL10N(lang, items, data);
        }
    }
}
