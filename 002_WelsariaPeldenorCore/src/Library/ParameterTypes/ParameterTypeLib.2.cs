/*
 * Reads and writes parameter type libraries as XML: a main file holds the types, and separate
 * per-language files hold their translations. Parse creates ParameterType objects and either hands
 * them to a package or keeps them in Items. ParseL10N looks types up in this Items by id, so they
 * must already be there. Persist and PersistL10N write a library element with one parameterType
 * element per type and leave the stream open for the caller.
 */
using Welsaria.Peldenor.Core.Library.ParameterTypes.L10N;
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
        #region Read/Write methods

        private const string EL_LIB = "library";
        private const string EL_PARAMTYPE = "parameterType";
        private const string AT_ID = "id";
        private const string AT_LANG = "lang";

        /// <summary>
        /// CloseInput makes disposing the reader also close the stream passed to Parse or
        /// ParseL10N.
        /// </summary>
        private static XmlReaderSettings SETTINGS = new XmlReaderSettings() { CloseInput = true };

        public void Parse(Stream data, Package package)
        {
            // A null stream reads nothing.
            if (data == null) return;
            using (XmlReader xml = XmlReader.Create((new StreamReader(data, Encoding.UTF8)), SETTINGS))
            {
                try
                {
                    while (xml.Read())
                    {
                        if (xml.IsStartElement())
                        {
                            string elName = xml.LocalName;
                            if (elName == EL_PARAMTYPE)
                            {
                                ParameterType t = new ParameterType();
                                t.Read(xml.ReadSubtree());
                                // Setting Package adds the type to that package's
                                // ParameterTypeLib.Items, so it goes into this Items only when no
                                // package is given.
                                if (package != null)
                                    t.Package = package;
                                else
                                    Items.Add(t);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any parse failure is rethrown with the file name (or the stream's type name
                    // for non-file streams) plus the reader's current line and column.
                    FileStream f = data as FileStream;
                    IXmlLineInfo li = (IXmlLineInfo)xml;
                    throw new XMLReaderException((f != null) ? f.Name : data.GetType().ToString(), li.LineNumber, li.LinePosition, e);
                }
            }
        }

        public void ParseL10N(Stream data)
        {
            if (data == null) return;
            using (XmlReader xml = XmlReader.Create((new StreamReader(data, Encoding.UTF8)), SETTINGS))
            {
                try
                {
                    // Default language until a library element supplies a lang attribute; a
                    // library element without one sets lang to null.
                    string lang = "en-US";
                    while (xml.Read())
                    {
                        if (xml.IsStartElement())
                        {
                            string elName = xml.LocalName;
                            switch (elName)
                            {
                                case EL_LIB:
                                    lang = xml.GetAttribute(AT_LANG);
                                    break;
                                case EL_PARAMTYPE:
                                    // First throws when no loaded type has the id; that error is
                                    // wrapped like any other below.
                                    ParameterType t = Items.First(i => i.Id == xml.GetAttribute(AT_ID));
                                    t.ReadL10N(lang, xml.ReadSubtree());
                                    break;
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    FileStream f = data as FileStream;
                    IXmlLineInfo li = (IXmlLineInfo)xml;
                    throw new XMLReaderException((f != null) ? f.Name : data.GetType().ToString(), li.LineNumber, li.LinePosition, e);
                }
            }
        }

        public void Persist(IEnumerable<ParameterType> items, Stream data, bool prettyPrint = false, bool export = false)
        {

            // CloseOutput false leaves the caller's stream open after the writer is disposed.
            XmlWriterSettings settings = new XmlWriterSettings() { CloseOutput = false, Indent = prettyPrint };
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                // The XML declaration is written by hand as a processing instruction.
                writer.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""UTF-8""");
                writer.WriteStartElement(EL_LIB, @"http://welsaria.com/peldenor/parameterType");
                Exception thrownDuringWrite = null;
                foreach (var o in items)
                {
                    writer.WriteStartElement(EL_PARAMTYPE);
                    try
                    {
                        o.Write(writer, export);
                    }
                    catch (Exception e)
                    {
                        // A failing type does not stop the loop: its element is still closed and
                        // later types are written, so the document stays well-formed. Only the
                        // last exception is kept.
                        thrownDuringWrite = e;
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                // Rethrown after the library element is closed, with the original as inner
                // exception.
                if (thrownDuringWrite != null) throw new Exception(thrownDuringWrite.Message, thrownDuringWrite);
            }
        }

        public void PersistL10N(string lang, IEnumerable<ParameterType> items, Stream data, bool prettyPrint = false)
        {
            XmlWriterSettings settings = new XmlWriterSettings() { CloseOutput = false, Indent = prettyPrint };
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(data, new UTF8Encoding(false)), settings))
            {
                writer.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""UTF-8""");
                writer.WriteStartElement(EL_LIB, @"http://welsaria.com/peldenor/parameterType-localization");
                writer.WriteAttributeString(AT_LANG, lang);
                foreach (ParameterType o in items)
                {
                    // Types with no translation at all for lang are skipped.
                    if (o.HasLocalization(lang))
                    {
                        writer.WriteStartElement(EL_PARAMTYPE);
                        o.WriteL10N(lang, writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }
        #endregion

        public ObservableCollection<ParameterType> Items { get; private set; }

        public ParameterTypeLib()
        {
            Items = new ObservableCollection<ParameterType>();
        }
    }
}
