/*
 * Reads and writes widget type libraries as XML. Parse builds each widgetType element into a
 * WidgetType and registers it with the given package. ParseL10N then adds one language's text to
 * types already in Items, looked up by id. Persist and PersistL10N write a library root with one
 * widgetType element per item. Read failures are rethrown with the stream's name and the reader's
 * line and column.
 */
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes.L10N;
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
        private const string EL_LIB = "library";
        private const string EL_WIDGET = "widgetType";

        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        /// <summary>
        /// Shared by both parsers. CloseInput makes disposing the reader close the stream that was
        /// passed in.
        /// </summary>
        private static XmlReaderSettings SETTINGS;
        static WidgetTypeLib()
        {
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        public ObservableCollection<WidgetType> Items
        {
            get;
            private set;
        }

        public WidgetTypeLib()
        {
            this.Items = new ObservableCollection<WidgetType>();
        }

        public void Parse(Stream data, ICollection<ParameterType> types, ICollection<ConnectionCode> connectionCodes, Package package)
        {
            // A null stream is ignored; any other stream is closed when parsing ends.
            if (data == null)
                return;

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
                                    WidgetType item = new WidgetType();
                                    item.Read(reader.ReadSubtree(), types, connectionCodes);
                                    // Parse adds nothing to Items itself. The Package setter adds
                                    // the type to package.WidgetTypeLib.Items, so with a null
                                    // package the type is not kept anywhere.
                                    item.Package = package;
                                    break;
                                default:
                                    // Other elements, including the library root, are skipped.
                                    continue;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Names the source by its file path for a FileStream, or otherwise by the
                    // stream's type name, and records where the reader stopped.
                    String file = null;
                    if (data is FileStream)
                        file = ((FileStream)data).Name;
                    if (file == null)
                        file = data.GetType().ToString();
                    IXmlLineInfo info = (IXmlLineInfo)reader;
                    throw new XMLReaderException(file, info.LineNumber, info.LinePosition, e);
                }
            }
        }

        public void ParseL10N(Stream data)
        {
            // Must run after the types are in Items. An id with no match makes First throw, and
            // that error is reported with the file position.
            if (data == null)
                return;

            using (XmlReader reader = XmlReader.Create(new StreamReader(data, Encoding.UTF8), SETTINGS))
            {
                try
                {
                    // Used until a library element supplies its lang attribute; a library element
                    // without one sets this to null.
                    String lang = "en-US";
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            switch (reader.LocalName)
                            {
                                case WidgetTypeLib.EL_LIB:
                                    lang = reader.GetAttribute(WidgetTypeLib.AT_LANG);
                                    break;
                                case WidgetTypeLib.EL_WIDGET:
                                    {
                                        WidgetType item = this.Items.First(i => i.Id == reader.GetAttribute(WidgetTypeLib.AT_ID));
                                        item.ReadL10N(lang, reader.ReadSubtree());
                                    }
                                    break;
                                default:
                                    continue;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    String file = null;
                    if (data is FileStream)
                        file = ((FileStream)data).Name;
                    if (file == null)
                        file = data.GetType().ToString();
                    IXmlLineInfo info = (IXmlLineInfo)reader;
                    throw new XMLReaderException(file, info.LineNumber, info.LinePosition, e);
                }
            }
        }

        public void Persist(IEnumerable<WidgetType> items, Stream data, bool prettyPrint, bool export = false)
        {
            // CloseOutput false leaves the caller's stream open. The encoding writes UTF-8 without
            // a byte order mark, and the declaration is written by hand as a processing
            // instruction.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(WidgetTypeLib.EL_LIB, "http://vendor.example/peldenor/widgetType");
                Exception exception = null;
                // A failing item is caught so that its element is still closed and writing moves
                // on to the next item. Only the last failure is kept and rethrown, after the root
                // is closed. With three items where the second fails, the third is still attempted
                // and the second's message is thrown.
                foreach (WidgetType item in items)
                {
                    writer.WriteStartElement(WidgetTypeLib.EL_WIDGET);
                    try
                    {
                        item.Write(writer, export);
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                if (exception != null)
                    throw new Exception(exception.Message, exception);
            }
        }

        public void Persist(IEnumerable<WidgetType> items, Stream data)
        {
            // Compact output, with the export flag off.
            this.Persist(items, data, false, false);
        }

        public void PersistL10N(String lang, IEnumerable<WidgetType> items, Stream data, bool prettyPrint)
        {
            // Writes a root carrying the lang attribute, then one element per item that has text
            // in this language. Items with no text in it are left out.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/widgetType-localization");
                writer.WriteAttributeString(AT_LANG, lang);
                foreach (WidgetType item in items)
                {
                    if (item.HasLocalization(lang))
                    {
                        writer.WriteStartElement(WidgetTypeLib.EL_WIDGET);
                        item.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }

        public void PersistL10N(String lang, IEnumerable<WidgetType> items, Stream data)
        {
            // Compact output.
            this.PersistL10N(lang, items, data, false);
        }
    }
}
