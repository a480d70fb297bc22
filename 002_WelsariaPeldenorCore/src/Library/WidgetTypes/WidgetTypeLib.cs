/*
 * Loads and saves a whole widget type library as XML, with a separate XML document per language
 * for localizations. Parse creates each widget type and attaches it to a package, ParseL10N
 * attaches texts to types already in Items, and the Persist methods write items or one language's
 * texts back. Read errors are rethrown as XMLReaderException with the stream name and reader
 * position. Parse must run before ParseL10N, because localizations look types up in Items by id.
 */
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public class WidgetTypeLib : ILibraryL10N<WidgetType>, ILibrary<WidgetType>
    {
        private const String EL_LIB = "library";
        private const String EL_WIDGET = "widgetType";
        private const String AT_ID = "id";
        private const String AT_LANG = "lang";

        static XmlReaderSettings SETTINGS;

        public ObservableCollection<WidgetType> Items { get; private set; }

        public WidgetTypeLib()
        {
            this.Items = new ObservableCollection<WidgetType>();
        }

        static WidgetTypeLib()
        {
            SETTINGS = new XmlReaderSettings();
            // Disposing the reader also closes the stream passed to Parse or ParseL10N.
            SETTINGS.CloseInput = true;
        }
        
        /// <summary>
        /// A null stream does nothing. The new types are not added to this.Items directly; they
        /// join package.WidgetTypeLib.Items through the Package setter, so a null package leaves
        /// them unreferenced.
        /// </summary>
        public void Parse(Stream data, ICollection<ParameterType> types, ICollection<ConnectionCode> connectionCodes, Package package)
        {
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    case EL_WIDGET:
                                        var item = new WidgetType();
                                        item.Read(reader.ReadSubtree(), types, connectionCodes);
                                        item.Package = package;
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Names the file for a FileStream, otherwise the stream's type name, and
                        // takes the line and column where the reader stopped.
                        FileStream fs = data as FileStream;

                        IXmlLineInfo li = (IXmlLineInfo)reader;

                        throw new XMLReaderException(fs == null ? data.GetType().ToString() : fs.Name, li.LineNumber, li.LinePosition, e);
                    }
                }
            }
        }

        public void ParseL10N(Stream data)
        {
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        // Used until a library element supplies lang; a library element without
                        // that attribute sets lang to null.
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
                                    case EL_WIDGET:
                                        // First throws if no loaded type has this id, and the
                                        // exception is wrapped with the reader position.
                                        var w = this.Items.First(i => i.Id == reader.GetAttribute(AT_ID));

                                        w.ReadL10N(lang, reader.ReadSubtree());
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        FileStream fs = data as FileStream;

                        IXmlLineInfo li = (IXmlLineInfo)reader;

                        throw new XMLReaderException(fs == null ? data.GetType().ToString() : fs.Name, li.LineNumber, li.LinePosition, e);
                    }
                }
            }
        }

        /// <summary>
        /// The caller's stream stays open because CloseOutput is false, and it gets UTF-8 without a
        /// byte-order mark. An item that fails still gets its end element, so the document stays
        /// well-formed, and after all items only the last failure is rethrown.
        /// </summary>
        public void Persist(IEnumerable<WidgetType> items, Stream data, Boolean prettyPrint, Boolean export = false)
        {
            var settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;

            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.example/peldenor/widgetType");
                Boolean thrown = false;
                Exception toThrow = null;
                foreach (var wt in items)
                {
                    writer.WriteStartElement(EL_WIDGET);
                    try
                    {
                        wt.Write(writer, export);
                    }
                    catch (Exception e)
                    {
                        thrown = true;
                        toThrow = e; 
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                if (thrown)
                {
                    throw new Exception(toThrow.Message, toThrow);
                }
            }
        }

        /// <summary>
        /// Compact output, not in export mode.
        /// </summary>
        public void Persist(IEnumerable<WidgetType> items, Stream data)
        {
            this.Persist(items, data, false, false);
        }

        /// <summary>
        /// Writes one localization document for lang, with a widgetType element only for types that
        /// hold an entry in that language. The stream is left open.
        /// </summary>
        public void PersistL10N(String lang, IEnumerable<WidgetType> items, Stream data, Boolean prettyPrint)
        {
            var settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;

            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.example/peldenor/widgetType-localization");
                writer.WriteAttributeString(AT_LANG, lang);

                foreach (var wt in items)
                {
                    if (wt.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_WIDGET);
                        wt.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// Compact output.
        /// </summary>
        public void PersistL10N(String lang, IEnumerable<WidgetType> items, Stream data)
        {
            this.PersistL10N(lang, items, data, false);
        }
    }
}
