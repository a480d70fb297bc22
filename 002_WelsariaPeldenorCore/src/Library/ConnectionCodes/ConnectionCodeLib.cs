/*
 * Loads and saves a library of connection codes as XML. Parse appends a ConnectionCode to Items
 * for every code element. ParseL10N then finds those codes by Id and has each read its localized
 * content for the language declared on the library element, so Parse must run first. Persist and
 * PersistL10N write the same layout back; PersistL10N includes only codes that have a localization
 * for the requested language. Read failures are rethrown as XMLReaderException with the source
 * name and line position.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    public class ConnectionCodeLib : ILibraryL10N<ConnectionCode>, ILibrary<ConnectionCode>
    {
        static ConnectionCodeLib()
        {
            // CloseInput makes disposing the reader close the StreamReader and, with it, the
            // passed stream. A stream given to Parse or ParseL10N cannot be read again afterwards.
            SETTINGS = new XmlReaderSettings();
            SETTINGS.CloseInput = true;
        }

        public ConnectionCodeLib()
        {
            Items = new ObservableCollection<ConnectionCode>();
        }

        #region ILibrary Members

        public ObservableCollection<ConnectionCode> Items { get; private set; }

        /// <summary>
        /// A null stream is ignored. Codes are appended to Items, not replaced, so parsing twice
        /// adds every code twice.
        /// </summary>
        public void Parse(Stream data)
        {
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
                                    case EL_CODE:
                                        ConnectionCode code = new ConnectionCode();
                                        code.Read(reader.ReadSubtree());
                                        this.Items.Add(code);
                                        break;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // The line and column mark where reading stopped. The source is named by
                        // file name for a FileStream and by type name for any other stream.
                        System.Xml.IXmlLineInfo info = (System.Xml.IXmlLineInfo)reader;
                        throw new XMLReaderException(data is FileStream ? ((FileStream)data).Name : data.GetType().ToString(), info.LineNumber, info.LinePosition, ex);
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
                        // Language used until a library element sets one. If that element has no
                        // lang attribute, lang becomes null.
                        string lang = "en-US";
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.LocalName)
                                {
                                    //Changing the lang for the entire lib file
                                    case EL_LIB:
                                        lang = reader.GetAttribute(AT_LANG);
                                        break;
                                    case EL_CODE:
                                        // The code must already be in Items. An unmatched id makes
                                        // First throw and a non-numeric id makes int.Parse throw;
                                        // both are reported as XMLReaderException.
                                        ConnectionCode code = (from i in this.Items where i.Id == int.Parse(reader.GetAttribute(AT_ID)) select i).First();
                                        code.ReadL10N(lang, reader.ReadSubtree());
                                        break;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Xml.IXmlLineInfo info = (System.Xml.IXmlLineInfo)reader;
                        throw new XMLReaderException(data is FileStream ? ((FileStream)data).Name : data.GetType().ToString(), info.LineNumber, info.LinePosition, ex);
                    }
                }
            }
        }

        public void Persist(IEnumerable<ConnectionCode> items, Stream data, bool prettyPrint = false, bool export = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // The caller's stream is left open, and UTF8Encoding(false) writes no byte order mark.
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;

            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new System.Text.UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.com/peldenor/connectionCode");

                // A failing code does not stop the loop. Its end element is still written so the
                // document stays well formed, and only the last error is rethrown once the library
                // element is closed.
                System.Exception error = null;
                foreach (ConnectionCode code in items)
                {
                    writer.WriteStartElement(EL_CODE);
                    try
                    {
                        code.Write(writer, export);
                    }
                    catch (System.Exception ex)
                    {
                        error = ex;
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                if (error != null)
                {
                    throw new System.Exception(error.Message, error);
                }
            }
        }

        public void PersistL10N(string lang, IEnumerable<ConnectionCode> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.Indent = prettyPrint;

            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new System.Text.UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                writer.WriteStartElement(EL_LIB, "http://welsaria.com/peldenor/connectionCode-localization");
                writer.WriteAttributeString(AT_LANG, lang);

                // Codes without a localization in lang produce no element at all.
                foreach (ConnectionCode code in items)
                {
                    if (code.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_CODE);
                        code.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }
        }
        #endregion
        #region Static read/write members

        /// <summary>
        /// Shared by all instances and set once in the static constructor.
        /// </summary>
        private static System.Xml.XmlReaderSettings SETTINGS;
        const string EL_LIB = "library";
        const string EL_CODE = "code";
        const string AT_ID = "id";
        const string AT_LANG = "lang";

        #endregion
    }
}
