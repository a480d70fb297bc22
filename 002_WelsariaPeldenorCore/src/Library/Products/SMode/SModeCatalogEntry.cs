/*
 * Stores S-Mode catalog data for one CatalogEntry: order number, H2P and power consumption, with
 * change notifications and a check that consumption is set. Read and ReadCatalog share one
 * attribute parser, with ReadCatalog also picking up the app version. WriteCatalog writes the same
 * attributes as Write and then adds an appVersion derived from the entry's H2P, or from the
 * product's S-Mode H2P when the entry has none.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.SMode
{
    public class SModeCatalogEntry : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        private string orderNumber;
        private string h2p;
        private double consumption;

        private const string AT_ORDER_NUMBER = "orderNumber";

        private const string AT_H2P = "h2p";

        private const string AT_CONSUMPTION = "consumption";

        public const string EXT_TYPE = "SModeCatalogEntryExtension";

        public CatalogEntry CatalogEntry { get; private set; }

        public string OrderNumber
        {
            get => orderNumber;
            set
            {
                if (value != orderNumber)
                {
                    orderNumber = value;
                    OnPropertyChanged(nameof(OrderNumber));
                }
            }
        }

        public string H2p
        {
            get => h2p;
            set
            {
                if (value != h2p)
                {
                    h2p = value;
                    OnPropertyChanged(nameof(H2p));
                }
            }
        }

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
        /// Plain property with no change notification; only ReadCatalog sets it here.
        /// </summary>
        public string AppVersion { get; set; }

        public string Path => CatalogEntry.Path + "/smode";

        /// <summary>
        /// Leaves CatalogEntry null, while Path, the indexer and WriteCatalog all dereference it.
        /// </summary>
        internal SModeCatalogEntry()
        {
        }

        public SModeCatalogEntry(CatalogEntry entry)
        {
            CatalogEntry = entry;
        }

        public void Clone(IExtension source)
        {
            var src = source as SModeCatalogEntry;
            OrderNumber = src.OrderNumber;
            H2p = src.H2p;
            Consumption = src.Consumption;
        }

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                if (CatalogEntry.Product.Tags.Contains("dummy")) return null;
                switch (columnName)
                {
                    case nameof(Consumption):
                        // Exactly zero counts as missing; negative values pass.
                        if (Consumption == 0)
                            return "S-Mode: The consumption is mandatory";
                        break;
                }
                return null;
            }
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttributes(reader);
            }
        }

        internal void ReadCatalog(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                ReadAttributes(reader);

                AppVersion = reader.GetAttribute("appVersion");
            }
        }

        private void ReadAttributes(XmlReader reader)
        {
            OrderNumber = reader.GetAttribute(AT_ORDER_NUMBER);
            H2p = reader.GetAttribute(AT_H2P);
            // An absent consumption attribute keeps the current value; a present one is parsed
            // with invariant culture, so "0.5" reads the same under any locale, and malformed text
            // throws FormatException.
            if (reader.GetAttribute(AT_CONSUMPTION) != null)
            {
                Consumption = double.Parse(reader.GetAttribute(AT_CONSUMPTION), NumberFormatInfo.InvariantInfo);
            }
        }

        public void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);

            if (!string.IsNullOrWhiteSpace(OrderNumber))
                writer.WriteAttributeString(AT_ORDER_NUMBER, OrderNumber);

            if (!string.IsNullOrWhiteSpace(H2p))
                writer.WriteAttributeString(AT_H2P, H2p);

            writer.WriteAttributeString(AT_CONSUMPTION, Consumption.ToString(NumberFormatInfo.InvariantInfo));
        }

        public void WriteCatalog(XmlWriter writer)
        {
            // Write runs first because the appVersion attribute below goes on the same element,
            // which must still accept attributes.
            Write(writer, false);
            var h2p = H2p;
            if (string.IsNullOrWhiteSpace(h2p))
            {
                // The cast assumes the product's extension is an SModeProduct; any other type
                // throws InvalidCastException.
                h2p = ((SModeProduct)CatalogEntry.Product.Extension).H2p;
            }

            if (!string.IsNullOrWhiteSpace(h2p))
            {
                // Uses EtsProduct's H2P parser, so the written version is the dot-joined first two
                // characters of the third dash piece, e.g. "4.5".
                var info = EtsProduct.GetAppInfo(h2p);
                if (info?.Item2 != null)
                {
                    writer.WriteAttributeString("appVersion", info.Item2);
                }
            }
        }
    }
}
