/*
 * Stores C-Bus catalog data, a catalog number and a per-device consumption, as an extension
 * attached to a CatalogEntry. Setters raise PropertyChanged only when a value really changes. The
 * string indexer supplies IDataErrorInfo validation messages. Read and Write move both values to
 * and from attributes of one XML element using invariant number formatting. Clone copies values
 * from another extension, and Accept hands the object to a product visitor.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace Welsaria.Peldenor.Core.Library.Products.CBus
{
    public class CBusCatalogEntry : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        public const string EXT_TYPE = "CBusCatalogEntryExtension";

        private string catalogNumber;

        private double consumption;

        private const string AT_CATALOG_NUMBER = "catalogNumber";
        private const string AT_CONSUMPTION = "consumption";

        /// <summary>
        /// The catalog entry this extension is attached to
        /// </summary>
        public CatalogEntry CatalogEntry { get; }

        public string CatalogNumber
        {
            get => catalogNumber;
            set
            {
                if (value != catalogNumber)
                {
                    catalogNumber = value;
                    OnPropertyChanged(nameof(CatalogNumber));
                }
            }
        }

        /// <summary>
        /// The consumption of a single device.
        /// </summary>
        public double Consumption
        {
            get => consumption;
            set
            {
                if (consumption != value)
                {
                    consumption = value;
                    OnPropertyChanged(nameof(Consumption));
                }
            }
        }

        /// <summary>
        /// The path to the extensions element.
        /// </summary>
        public string Path => CatalogEntry.Path + "/smode";

        /// <summary>
        /// Leaves CatalogEntry null, so Path and the validation indexer need an entry before they
        /// can be used.
        /// </summary>
        internal CBusCatalogEntry() { }

        public CBusCatalogEntry(CatalogEntry entry) { CatalogEntry = entry; }

        /// <summary>
        /// Expects the source to be a CBusCatalogEntry, and assigns through the setters so
        /// listeners see each changed value.
        /// </summary>
        public void Clone(IExtension source)
        {
            var x = source as CBusCatalogEntry;

            CatalogNumber = x.CatalogNumber;
            Consumption = x.Consumption;
        }

        public void Accept(IProductVisitor visitor) { visitor.Visit(this); }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region IDataErrorInfo

        [XmlIgnore]
        public string Error { get => ""; }

        /// <summary>
        /// Returns an error message for the named property, or null when it is valid or the product
        /// carries the "dummy" tag. A Consumption of exactly 0 counts as not entered.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // NOTE: the dummy tag was added so that we could turn off the error states during bulk edit
                if (!CatalogEntry.Product.Tags.Contains("dummy"))
                {
                    switch (columnName)
                    {
                        case nameof(CatalogNumber):
                            if (string.IsNullOrWhiteSpace(CatalogNumber))
                            {
                                return "C-Bus: The Catalog number is mandatory";
                            }
                            break;
                        case nameof(Consumption):
                            if (Consumption == 0)
                            {
                                return "C-Bus: The consumption is mandatory";
                            }
                            break;
                    }
                }

                return null;
            }
        }

        #endregion

        internal void Read(XmlReader reader)
        {
            // Disposing here closes the reader passed in, so callers cannot go on using it
            // afterwards.
            using (reader)
            {
                reader.MoveToContent();

                CatalogNumber = reader.GetAttribute(AT_CATALOG_NUMBER);
                // The consumption attribute is optional, and when it is missing the current
                // Consumption is kept.
                if (reader.GetAttribute(AT_CONSUMPTION) != null)
                {
                    // Invariant parsing means "1.5" is read as 1.5 whatever the current culture.
                    Consumption = double.Parse(reader.GetAttribute(AT_CONSUMPTION), NumberFormatInfo.InvariantInfo);
                }
            }
        }

        internal void ReadCatalog(XmlReader reader) { Read(reader); }

        public void Write(XmlWriter writer, bool export)
        {
            // Writes xsi:type so a reader can tell which extension class the element holds.
            writer.WriteAttributeString("xsi", "type", System.Xml.Schema.XmlSchema.InstanceNamespace, EXT_TYPE);
            // A blank catalog number is left out, but consumption is always written, so 0 becomes
            // consumption="0".
            if (!string.IsNullOrWhiteSpace(CatalogNumber))
            {
                writer.WriteAttributeString(AT_CATALOG_NUMBER, CatalogNumber);
            }
            writer.WriteAttributeString(AT_CONSUMPTION, Consumption.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <summary>
        /// Catalog output is the same as a non-export Write.
        /// </summary>
        public void WriteCatalog(XmlWriter writer) { Write(writer, false); }
    }
}
