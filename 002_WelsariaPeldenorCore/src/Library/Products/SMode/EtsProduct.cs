/*
 * Holds the S-Mode settings shared by concrete product kinds: order number, H2P, mask version and
 * the S-Mode parameter mappings of one Product. Setting the H2P derives AppNumber and AppVersion
 * through GetAppInfo, and the setters raise PropertyChanged so the IDataErrorInfo indexer and
 * bound views stay current. The base Read, Write, Clone and catalog methods handle the shared
 * fields and then call the abstract hooks for subclass data. Removing a parameter from the owning
 * product drops its mappings here.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.SMode
{
    public abstract class EtsProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        private string orderNumber;
        private string h2p;
        /// <summary>
        /// Zero means unset: the indexer reports it as missing, and Read leaves it at zero when the
        /// attribute is absent or not a valid ushort.
        /// </summary>
        private ushort maskVersion;

        private const string AT_ORDER_NUMBER = "orderNumber";

        private const string AT_H2P = "h2p";

        private const string AT_MASK_VERSION = "maskVersion";

        private const string EL_PARAMETER = "parameter";

        internal const string AT_APP_VERSION = "appVersion";

        public Product Product { get; private set; }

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
                if (h2p != value)
                {
                    h2p = value;
                    // Both derived values are cleared first, so a blank H2P, or one GetAppInfo
                    // cannot parse, leaves them null instead of keeping the previous values.
                    AppNumber = null;
                    AppVersion = null;
                    if (!string.IsNullOrWhiteSpace(h2p))
                    {
                        var info = GetAppInfo(h2p);
                        AppNumber = info?.Item1;
                        AppVersion = info?.Item2;
                    }
                    OnPropertyChanged(nameof(H2p));
                    OnPropertyChanged(nameof(AppNumber));
                    OnPropertyChanged(nameof(AppVersion));
                }
            }
        }

        public string AppNumber { get; private set; }

        public string AppVersion { get; private set; }

        public ushort MaskVersion
        {
            get => maskVersion;
            set
            {
                if (value != maskVersion)
                {
                    maskVersion = value;
                    OnPropertyChanged(nameof(MaskVersion));
                }
            }
        }

        public ObservableCollection<SModeParameter> Parameters { get; private set; }

        public abstract string Path { get; }

        protected abstract string ExtensionType { get; }

        internal EtsProduct()
        {
            Parameters = new ObservableCollection<SModeParameter>();
        }

        public EtsProduct(Product prod) : this()
        {
            Product = prod;
            // Keeps Parameters in step with the product; the parameterless constructor leaves
            // Product null and attaches nothing.
            Product.Parameters.CollectionChanged += ProductParameters_CollectionChanged;
        }

        public void Clone(IExtension source)
        {
            EtsProduct src = source as EtsProduct;
            OrderNumber = src.OrderNumber;
            H2p = src.H2p;
            // Assigning H2p above already recomputed AppVersion; this line replaces that result
            // with the source's stored value.
            AppVersion = src.AppVersion;
            MaskVersion = src.MaskVersion;
            foreach (var par in src.Parameters)
            {
                // Each copy is bound to this instance's Product, not the source's, and is added
                // before its content is cloned.
                var cpy = new SModeParameter(Product);
                Parameters.Add(cpy);
                cpy.Clone(par);
            }
            // Since src is statically EtsProduct, overload resolution picks the abstract
            // Clone(EtsProduct) hook, not this method, so subclasses copy their own fields last.
            Clone(src);
        }

        protected abstract void Clone(EtsProduct source);

        private void ProductParameters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (Commons.Parameter par in e.OldItems)
                    {
                        // Walks backwards so RemoveAt does not shift entries still to be checked,
                        // dropping every mapping of the removed parameter. Add, Replace and Move
                        // are ignored.
                        for (int i = Parameters.Count - 1; i >= 0; i--)
                        {
                            SModeParameter prm = Parameters[i];
                            if (prm.Parameter == par)
                            {
                                Parameters.RemoveAt(i);
                            }
                        }
                    }
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    // Resets are unsupported with ObservableCollection
                    throw new NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// Returns null for null input, fewer than three '_' parts, or no "M-" prefix. Otherwise
        /// the second part is cut to nine characters, e.g. "M-aa_bbbbbbbbbbbb_cc_dd" gives
        /// "M-aa_bbbbbbbbb_cc_dd"; a shorter second part makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetUniqueSid(string etsId)
        {
            var parts = etsId?.Split('_');
            if (parts != null && parts.Length > 2 && etsId.StartsWith("M-"))
            {
                return parts[0] + "_" + parts[1].Substring(0, 9) + "_" + string.Join("_", parts.Skip(2));
            }
            return null;
        }

        public virtual void Accept(IProductVisitor visitor)
        {
            foreach (var param in Parameters)
            {
                param.Accept(visitor);
            }
        }

        /// <summary>
        /// Needs exactly three '_' parts, a third part with at least three '-' pieces, and a third
        /// piece of at least two characters; otherwise null. E.g. "x_y_A-0123-45-Z" yields ("0123",
        /// "4.5"); "456" as third piece still gives "4.5".
        /// </summary>
        internal static Tuple<string, string> GetAppInfo(string h2p)
        {
            var splits = h2p.Split('_');
            if (splits.Length == 3)
            {
                var appParts = splits[2].Split('-');
                if (appParts.Length >= 3 && appParts[2].Length >= 2)
                {
                    return new Tuple<string, string>(appParts[1], appParts[2][0] + "." + appParts[2][1]);
                }
            }
            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Error => "";

        public virtual string this[string columnName]
        {
            get
            {
                if (Product.Tags.Contains("dummy")) return null;
                switch (columnName)
                {
                    case nameof(H2p):
                        if (string.IsNullOrWhiteSpace(H2p))
                            return "S-Mode: The H2P is mandatory";
                        break;
                    case nameof(MaskVersion):
                        if (MaskVersion == 0)
                            return "S-Mode: The Mask version is mandatory";
                        break;
                    case nameof(Parameters):
                        // Only counts are compared, so this passes once the mappings reach the
                        // number of configurable product parameters, whichever ones they map.
                        if (Parameters.Count < Product.Parameters.Where(p => p.IsConfigurable).Count())
                            return "S-Mode: Some parameters are not mapped";
                        break;
                }
                return null;
            }
        }

        internal void Read(XmlReader reader, System.Collections.Generic.ICollection<Commons.Parameter> parameters)
        {
            // The reader given in is disposed on return, so the caller must not use it afterwards;
            // a reader from ReadSubtree suits this.
            using (reader)
            {
                reader.MoveToContent();
                OrderNumber = reader.GetAttribute(AT_ORDER_NUMBER);
                H2p = reader.GetAttribute(AT_H2P);
                // Parses straight into the field, so no MaskVersion notification is raised;
                // TryParse writes 0 on a missing or invalid value.
                ushort.TryParse(reader.GetAttribute(AT_MASK_VERSION), out maskVersion);

                // Subclass attributes are read while the reader still sits on the root element,
                // before the loop moves into child nodes.
                ReadAttributes(reader);
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_PARAMETER:
                                var prm = new SModeParameter(Product);
                                prm.Read(reader.ReadSubtree(), parameters);
                                // Mappings whose Parameter is still null after reading are not
                                // added.
                                if (prm.Parameter != null)
                                    Parameters.Add(prm);
                                break;
                        }
                    }
                }
            }
        }

        protected abstract void ReadAttributes(XmlReader reader);

        public void Write(XmlWriter writer, bool export)
        {
            // Every attribute, including those from WriteAttributes, must come before the first
            // parameter element, since an XmlWriter cannot add attributes after child content.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);
            if (!string.IsNullOrWhiteSpace(OrderNumber))
                writer.WriteAttributeString(AT_ORDER_NUMBER, OrderNumber);

            if (!string.IsNullOrWhiteSpace(H2p))
                writer.WriteAttributeString(AT_H2P, H2p);

            // Unlike the string attributes, the mask version is always written, even as "0".
            writer.WriteAttributeString(AT_MASK_VERSION, MaskVersion.ToString());

            WriteAttributes(writer);

            foreach (SModeParameter param in Parameters)
            {
                if (string.IsNullOrWhiteSpace(param.Sid))
                    continue;
                writer.WriteStartElement(EL_PARAMETER);
                param.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        protected abstract void WriteAttributes(XmlWriter writer);

        internal void ReadCatalog(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                // Only the H2P and subclass catalog attributes are read; order number and mask
                // version keep their current values.
                H2p = reader.GetAttribute(AT_H2P);
                ReadCatalogAttributes(reader);
            }
        }

        protected abstract void ReadCatalogAttributes(XmlReader reader);

        public void WriteCatalog(XmlWriter writer)
        {
            // Typed with the catalog entry's name rather than ExtensionType; appVersion below is
            // written only when GetAppInfo can parse the H2P.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", SModeCatalogEntry.EXT_TYPE);

            if (!string.IsNullOrWhiteSpace(OrderNumber))
                writer.WriteAttributeString(AT_ORDER_NUMBER, OrderNumber);

            if (!string.IsNullOrWhiteSpace(H2p))
            {
                writer.WriteAttributeString(AT_H2P, H2p);
                var app = GetAppInfo(H2p);
                if (app?.Item2 != null)
                {
                    writer.WriteAttributeString(AT_APP_VERSION, app.Item2);
                }
            }
            WriteCatalogAttributes(writer);
        }

        protected abstract void WriteCatalogAttributes(XmlWriter writer);
    }
}
