/*
 * Loads and saves a library of channel types as XML, plus separate per-language localization
 * files. Parse builds ChannelType objects from channelType elements and resolves their references
 * against the parameter types, connection codes and widget types it is given. ParseL10N then
 * attaches translations to the items that Parse put in Items, matching them by id, so Parse must
 * run first. Persist and PersistL10N write the same two document kinds back out. A read failure in
 * either parse method is rethrown as an XMLReaderException that carries the source name and the
 * reader's line and column.
 */
using System.Xml;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;

using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public class ChannelTypeLib : ILibraryL10N<ChannelType>, ILibrary<ChannelType>
    {

        /// <summary>
        /// Both parse methods share these settings. CloseInput makes disposing the XmlReader also
        /// close the StreamReader, and with it the caller's stream.
        /// </summary>
        private static XmlReaderSettings SETTINGS;
        private const string EL_LIB = "library";
        private const string EL_CHANNELTYPE = "channelType";
        private const string AT_ID = "id";
        private const string AT_LANG = "lang";
        /// <summary>
        /// Parse fills this when no package is given, and ParseL10N searches it by id.
        /// </summary>
        public ObservableCollection<ChannelType> Items { get; private set; }

        public ChannelTypeLib()
        {
            Items = new ObservableCollection<ChannelType>();
        }

        static ChannelTypeLib ()
        {
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        /// <summary>
        /// A null stream is ignored. Every start element named channelType, at any depth, is passed
        /// as a subtree to ChannelType.Read, and other elements are skipped. When package is
        /// non-null, the new model only gets its Package set here and is not added to Items. With a
        /// null package it is appended to Items.
        /// </summary>
        public void Parse (Stream data, ICollection<ParameterType> types, ICollection<ConnectionCode> connectionCodes, ICollection<WidgetType> widgetTypes, Package package)
        {
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create (new StreamReader (data, Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    case EL_CHANNELTYPE:
                                        ChannelType model = new ChannelType ();
                                        model.Read (reader.ReadSubtree (), types, connectionCodes, widgetTypes);
                                        if (package != null)
                                        {
                                            model.Package = package;
                                        }
                                        else
                                        {
                                            Items.Add (model);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The reader still sits where the failure happened, so its line and column
                        // are reported. A FileStream is named by its path and any other stream by
                        // its type name. The original exception is kept as the inner one.
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new XMLReaderException (
                            data is FileStream ? ((FileStream)data).Name : data.GetType ().ToString (),
                            lineInfo.LineNumber, lineInfo.LinePosition, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Expects a library element whose lang attribute sets the language for the channelType
        /// elements that follow. Until that element is seen the language is en-US, and a library
        /// element without lang sets it to null.
        /// </summary>
        public void ParseL10N (Stream data)
        {
            if (data != null)
            {
                using (XmlReader reader = XmlReader.Create (new StreamReader (data, Encoding.UTF8), SETTINGS))
                {
                    try
                    {
                        string lang = "en-US";
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    case EL_LIB:
                                        lang = reader.GetAttribute (AT_LANG);
                                        break;
                                    case EL_CHANNELTYPE:
                                        // First throws when no item in Items has this id, for
                                        // example a translation for a channel type that Parse
                                        // never loaded. That error is caught below and reported
                                        // with the current line.
                                        ChannelType item = Items.First (i => i.Id == reader.GetAttribute (AT_ID));
                                        item.ReadL10N (lang, reader.ReadSubtree());
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new XMLReaderException (
                            data is FileStream ? ((FileStream)data).Name : data.GetType ().ToString (),
                            lineInfo.LineNumber, lineInfo.LinePosition, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes into the caller's stream without closing it, because CloseOutput is false. The
        /// XML declaration is written as a processing instruction, and the root element also
        /// declares the prefix a, bound to the activation namespace.
        /// </summary>
        public void Persist (IEnumerable<ChannelType> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings ();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create (new StreamWriter(data, new UTF8Encoding (false)), settings))
            {
                writer.WriteProcessingInstruction ("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement (EL_LIB, "http://welsaria.com/peldenor/channelType");
                writer.WriteAttributeString ("xmlns", "a", null, "http://welsaria.com/peldenor/activation");
                Exception expt = null;
                // A failing item does not stop the loop. Its exception is stored, its element is
                // still closed so the document stays balanced, and the remaining items are
                // written. Only the last stored exception is kept, and it is rethrown, wrapped,
                // after the root is closed.
                foreach (ChannelType s in items)
                {
                    writer.WriteStartElement (EL_CHANNELTYPE);
                    try
                    {
                        s.Write (writer, export);
                    }
                    catch (Exception ex)
                    {
                        expt = ex;
                    }
                    writer.WriteEndElement ();
                }
                writer.WriteEndElement ();

                if (expt != null)
                {
                    throw new Exception (expt.Message, expt);
                }
            }
        }

        /// <summary>
        /// Writes one channelType element for each item that has a localization for lang; items
        /// without one are left out. The root carries lang, which ParseL10N reads back as the
        /// language for all entries.
        /// </summary>
        public void PersistL10N (String lang, IEnumerable<ChannelType> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings ();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create (new StreamWriter(data, new UTF8Encoding (false)), settings))
            {
                writer.WriteProcessingInstruction ("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement (EL_LIB, "http://welsaria.com/peldenor/channelType-localization");
                writer.WriteAttributeString (AT_LANG, lang);
                foreach (ChannelType s in items)
                {
                    if (s.HasLocalization (lang))
                    {
                        writer.WriteStartElement (EL_CHANNELTYPE);
                        s.WriteL10N (lang, writer);
                        writer.WriteEndElement ();
                    }
                }
                writer.WriteEndElement ();
            }
        }

    }
}
