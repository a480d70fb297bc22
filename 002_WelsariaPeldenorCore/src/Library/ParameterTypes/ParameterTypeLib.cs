/*
 * Loads and saves a library of parameter types as XML, keeping the main definitions and each
 * language's localizations in separate documents. Parse builds a ParameterType for each
 * parameterType element. ParseL10N then attaches localizations by id to types already in Items, so
 * those types must be present in Items first. Persist and PersistL10N write the reverse, and the
 * localization document holds only types that have texts in the given language. Read errors are
 * rethrown as XMLReaderException carrying the source name and line position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public class ParameterTypeLib : ILibraryL10N<ParameterType>, ILibrary<ParameterType>
    {
        private static XmlReaderSettings SETTINGS;

        private const string EL_LIB = "library";
        private const string EL_PARAMTYPE = "parameterType";

        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        public ObservableCollection<ParameterType> Items { get; private set; }

        public ParameterTypeLib()
        {
            Items = new ObservableCollection<ParameterType>();
        }

        static ParameterTypeLib()
        {
            // CloseInput makes disposing the reader also close the StreamReader and the stream
            // passed in.
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        public void Parse(Stream data, Package package)
        {
            // A null stream loads nothing.
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create(new StreamReader(data, System.Text.Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    case EL_PARAMTYPE:
                                        var c = new ParameterType();
                                        c.Read(reader.ReadSubtree());

                                        // With a package, the Package setter adds the type to that
                                        // package's ParameterTypeLib.Items, which is not
                                        // necessarily this instance. Without a package, the type
                                        // goes into this Items.
                                        if (package != null)
                                        {
                                            c.Package = package;
                                        }
                                        else
                                        {
                                            Items.Add(c);
                                        }

                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        // File streams are named by path and other streams by type name, together
                        // with the reader's current line and column.
                        throw new XMLReaderException(
                            data is FileStream ? ((FileStream)data).Name : data.GetType().ToString(),
                            lineInfo.LineNumber,
                            lineInfo.LinePosition,
                            e);
                    }
                }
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
                        // This default is used until a library element supplies a lang attribute;
                        // if that attribute is missing, lang becomes null.
                        string lang = "en-US";

                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    case EL_LIB:
                                        lang = reader.GetAttribute(AT_LANG);
                                        break;
                                    case EL_PARAMTYPE:
                                        // Looks only in this Items. First throws when no type has
                                        // that id, and the error is wrapped below with position
                                        // information.
                                        var paramtype = Items.First(i => i.Id == reader.GetAttribute(AT_ID));
                                        paramtype.ReadL10N(lang, reader.ReadSubtree());
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new XMLReaderException(
                            data is FileStream ? ((FileStream)data).Name : data.GetType().ToString(),
                            lineInfo.LineNumber,
                            lineInfo.LinePosition,
                            e);
                    }
                }
            }
        }

        public void Persist(IEnumerable<ParameterType> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            XmlWriterSettings ws = new XmlWriterSettings();

            // The caller's stream stays open after the writer is disposed.
            ws.CloseOutput = false;
            ws.Indent = prettyPrint;

            // UTF8Encoding(false) omits the byte order mark; the declaration is written by hand on
            // the next line.
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), ws))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/parameterType");

                Exception exception = null;
                foreach (ParameterType item in items)
                {
                    writer.WriteStartElement(EL_PARAMTYPE);

                    // A failing item is caught, so its end element and the closing library element
                    // are still written and the document stays well formed.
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

                // Only the last failure is rethrown, after the whole document has been written;
                // earlier ones are lost.
                if (exception != null)
                {
                    throw new Exception(exception.Message, exception);
                }
            }
        }

        public void PersistL10N(string lang, IEnumerable<ParameterType> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings ws = new XmlWriterSettings();

            ws.CloseOutput = false;
            ws.Indent = prettyPrint;

            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), ws))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://vendor.example/peldenor/parameterType-localization");
                writer.WriteAttributeString(AT_LANG, lang);

                foreach (ParameterType item in items)
                {
                    // Skips types with no text in lang, either on the type or on any list item.
                    if (item.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_PARAMTYPE);
                        item.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }
        }
    }
}
