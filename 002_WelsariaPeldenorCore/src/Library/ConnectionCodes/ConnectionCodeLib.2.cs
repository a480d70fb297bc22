/*
 * Loads and saves a library of connection codes as XML, with localized texts kept in separate
 * documents, one per language. Parse appends a ConnectionCode for every code element. ParseL10N
 * then attaches translations by numeric id to codes already loaded, so it must run after Parse.
 * Persist and PersistL10N write the same structure back, the latter only for codes that have texts
 * in the requested language, and read errors are rethrown with the source name and position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ConnectionCodes.L10N;

namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    public class ConnectionCodeLib : ILibraryL10N<ConnectionCode>, ILibrary<ConnectionCode>
    {
        /// <summary>
        /// Reader settings shared by both parse methods. CloseInput makes disposing the reader also
        /// close the StreamReader, and with it the caller's stream.
        /// </summary>
        private static XmlReaderSettings SETTINGS;
        private const string EL_LIB = "library";
        private const string EL_CODE = "code";
        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        static ConnectionCodeLib()
        {
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        public ObservableCollection<ConnectionCode> Items { get; private set; }

        public ConnectionCodeLib()
        {
            this.Items = new ObservableCollection<ConnectionCode>();
        }

        /// <summary>
        /// A null stream is ignored. Codes are appended to Items, which is never cleared, so
        /// parsing twice adds every code twice.
        /// </summary>
        public void Parse(Stream data)
        {
            if (data == null)
            {
                return;
            }

            using (XmlReader reader = XmlReader.Create(new StreamReader(data, System.Text.Encoding.UTF8), SETTINGS))
            {
                try
                {
                    while (reader.Read())
                    {
                        if (!reader.IsStartElement())
                        {
                            continue;
                        }

                        string elementName = reader.LocalName;

                        switch (elementName)
                        {
                            case ConnectionCodeLib.EL_CODE:
                                ConnectionCode code = new ConnectionCode();
                                code.Read(reader.ReadSubtree());
                                Items.Add(code);
                                break;
                            default:
                                continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including one thrown by ConnectionCode.Read, is wrapped
                    // together with a source name and the reader's current line and column. The
                    // source name is the file name when the stream is a FileStream, otherwise the
                    // stream's type name.
                    FileStream fileStream = data as FileStream;
                    IXmlLineInfo info = reader as IXmlLineInfo;
                    throw new XMLReaderException(fileStream?.Name ?? data.GetType().ToString(),
                        info.LineNumber, info.LinePosition, ex);
                }
            }
        }

        public void ParseL10N(Stream data)
        {
            if (data == null)
            {
                return;
            }

            using (XmlReader reader = XmlReader.Create(new StreamReader(data, System.Text.Encoding.UTF8), SETTINGS))
            {
                try
                {
                    // This default applies until a library element supplies its lang attribute; a
                    // library element without that attribute sets lang to null.
                    string lang = "en-US";

                    while (reader.Read())
                    {
                        if (!reader.IsStartElement())
                        {
                            continue;
                        }

                        string elementName = reader.LocalName;

                        switch (elementName)
                        {
                            case ConnectionCodeLib.EL_LIB:
                                lang = reader.GetAttribute(ConnectionCodeLib.AT_LANG);
                                break;
                            case ConnectionCodeLib.EL_CODE:
                                // Looks up the code by its numeric id attribute among the codes
                                // parsed so far. An unknown id makes First throw
                                // InvalidOperationException, and a non-numeric id makes int.Parse
                                // throw FormatException; both are wrapped below.
                                ConnectionCode code = Items.First(i => i.Id == int.Parse(reader.GetAttribute(ConnectionCodeLib.AT_ID)));
                                code.ReadL10N(lang, reader.ReadSubtree());
                                break;
                            default:
                                continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    FileStream fileStream = data as FileStream;
                    IXmlLineInfo info = reader as IXmlLineInfo;
                    throw new XMLReaderException(fileStream?.Name ?? data.GetType().ToString(),
                        info.LineNumber, info.LinePosition, ex);
                }
            }
        }

        /// <summary>
        /// Persist the library.
        /// </summary>
        /// <param name="items">The items to be persisted.</param>
        /// <param name="data">The <see cref="Stream"/> where the data will be written.</param>
        /// <param name="prettyPrint">controls the pretty print of the XmlWriter.</param>
        /// <param name="export">True to export, i.e. to be used by the update functioanlity. false to persist locally on tool,
        /// i.e. for editing.</param>
        public void Persist(IEnumerable<ConnectionCode> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            // CloseOutput is false, so the caller's stream stays open. The UTF-8 encoding is
            // created without a byte order mark, and the XML declaration is written by hand as a
            // processing instruction.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new System.Text.UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(ConnectionCodeLib.EL_LIB, "http://welsaria.com/peldenor/connectionCode");
                Exception ex = null;
                // A failing code still has its element closed, and the remaining codes are still
                // written. Only the last error is kept, and it is rethrown, wrapped, after the
                // library element is closed.
                foreach (ConnectionCode code in items)
                {
                    writer.WriteStartElement(ConnectionCodeLib.EL_CODE);
                    try
                    {
                        code.Write(writer, export);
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

        /// <summary>
        /// Writes the lang attribute on the root, then one code element for each code that has
        /// texts in lang; the other codes are skipped.
        /// </summary>
        public void PersistL10N(string lang, IEnumerable<ConnectionCode> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new System.Text.UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(ConnectionCodeLib.EL_LIB, "http://welsaria.com/peldenor/connectionCode-localization");
                writer.WriteAttributeString(ConnectionCodeLib.AT_LANG, lang);
                foreach (ConnectionCode code in items)
                {
                    if (code.HasLocalization(lang))
                    {
                        writer.WriteStartElement(ConnectionCodeLib.EL_CODE);
                        code.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }
    }
}
