/*
 * Holds the Zigbee settings of a Product: supported model, a receiving-when-idle flag, free
 * metadata text and ZigbeeParameter mappings for configurable product parameters. A handler on the
 * product's parameter collection adds a mapping for each configurable parameter added and drops
 * mappings of removed ones. Read merges parsed parameter entries into mappings that already exist,
 * and Write emits attributes, parameter children and CDATA metadata in that order. Unlike the
 * S-Mode classes, the plain properties raise no change notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Zigbee
{
    public class ZigbeeProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {

        private const string AT_SUPPORTED_MODEL = "supportedModel";

        private const string AT_RECEIVING_WHEN_IDLE = "receivingWhenIdle";

        private const string EL_PARAMETER = "parameter";

        private const string EL_METADATA = "metadata";

        public const string EXT_TYPE = "ZigbeeProductExtension";

        public Product Product { get; private set; }

        public string SupportedModel { get; set; }

        public bool IsReceivingWhenIdle { get; set; }

        public ObservableCollection<ZigbeeParameter> Parameters { get; private set; }

        public string Metadata { get; set; }

        public string Path => Product.Path + "/zigbee";

        protected string ExtensionType => EXT_TYPE;

        /// <summary>
        /// Leaves Product null with no collection handler, while Path, the indexer and parameter
        /// copies all depend on Product.
        /// </summary>
        internal ZigbeeProduct()
        {
            Parameters = new ObservableCollection<ZigbeeParameter>();
        }

        public ZigbeeProduct(Product prod) : this()
        {
            Product = prod;
            Product.Parameters.CollectionChanged += ProductParameters_CollectionChanged;
        }

        public void Clone(IExtension source)
        {
            var src = source as ZigbeeProduct;
            SupportedModel = src.SupportedModel;
            IsReceivingWhenIdle = src.IsReceivingWhenIdle;
            Metadata = src.Metadata;
            foreach (var par in src.Parameters)
            {
                var cpy = new ZigbeeParameter(Product);
                Parameters.Add(cpy);
                cpy.Clone(par);
            }
        }

        private void ProductParameters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // Only configurable parameters get a mapping, which is the count the indexer
                    // checks against.
                    foreach (Commons.Parameter par in e.NewItems)
                    {
                        if (!par.IsConfigurable)
                            continue;
                        var prm = new ZigbeeParameter(Product);
                        prm.Parameter = par;
                        Parameters.Add(prm);
                    }
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    // FirstOrDefault removes only the first mapping of each removed parameter.
                    // Reset, Replace and Move change nothing.
                    foreach (Commons.Parameter par in e.OldItems)
                    {
                        var prm = Parameters.FirstOrDefault(p => p.Parameter == par);
                        if (prm != null)
                        {
                            Parameters.Remove(prm);
                        }
                    }
                    break;
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (var prm in Parameters)
                {
                    prm.Accept(visitor);
                }
            }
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
                // Products tagged "dummy" skip Zigbee validation.
                if (Product.HasTag("dummy")) return null;
                switch (columnName)
                {
                    case nameof(SupportedModel):
                        if (string.IsNullOrWhiteSpace(SupportedModel))
                            return "Zigbee: The supported models are mandatory";
                        break;
                    case nameof(Parameters):
                        // Compares counts only, against configurable product parameters.
                        if (Parameters.Count < Product.Parameters.Count(p => p.IsConfigurable))
                            return "Zigbee: Some parameters are not mapped";
                        break;
                }
                return null;
            }
        }

        internal void Read(XmlReader reader, System.Collections.Generic.ICollection<Commons.Parameter> parameters)
        {
            using (reader)
            {
                reader.MoveToContent();
                SupportedModel = reader.GetAttribute(AT_SUPPORTED_MODEL);
                // An absent attribute keeps the current flag; any present value other than exactly
                // "true" (case-sensitive) sets it false.
                if (reader.GetAttribute(AT_RECEIVING_WHEN_IDLE) != null)
                {
                    IsReceivingWhenIdle = reader.GetAttribute(AT_RECEIVING_WHEN_IDLE) == "true";
                }
                while (reader.Read())
                {
                    if (!reader.IsStartElement()) continue;
                    switch (reader.LocalName)
                    {
                        case EL_PARAMETER:
                            var prm = new ZigbeeParameter(Product);
                            prm.Read(reader.ReadSubtree(), parameters);
                            if (prm.Parameter != null)
                            {
                                // A mapping for the same parameter may already exist, such as one
                                // made by the Add handler; its bus, cluster, manufacturer flag,
                                // attribute-update flag and endpoint are overwritten instead of
                                // adding a duplicate.
                                var found = Parameters.FirstOrDefault(p => p.Parameter == prm.Parameter);
                                if (found != null)
                                {
                                    found.BusId = prm.BusId;
                                    found.ClusterId = prm.ClusterId;
                                    found.IsManufacturerSpecific = prm.IsManufacturerSpecific;
                                    found.NeedsAttributesUpdate = prm.NeedsAttributesUpdate;
                                    found.EndPoint = prm.EndPoint;
                                }
                                else
                                {
                                    Parameters.Add(prm);
                                }
                            }
                            break;

                        case EL_METADATA:
                            // Reads the element's text, CDATA included, as one string.
                            Metadata = reader.ReadElementContentAsString();
                            break;
                    }
                }
            }
        }

        internal void ReadCatalog(XmlReader reader)
        {
            // Parses the same XML as Read, but with an empty parameter collection, so parameter
            // entries have no product parameters to be matched against.
            Read(reader, System.Array.Empty<Commons.Parameter>());
        }

        public void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);

            if (!string.IsNullOrWhiteSpace(SupportedModel))
                writer.WriteAttributeString(AT_SUPPORTED_MODEL, SupportedModel);

            // Written only when true; Read treats a missing attribute as leaving the flag
            // unchanged.
            if (IsReceivingWhenIdle)
            {
                writer.WriteAttributeString(AT_RECEIVING_WHEN_IDLE, "true");
            }

            foreach (var param in Parameters)
            {
                // Mappings without a BusId are not persisted.
                if (string.IsNullOrWhiteSpace(param.BusId))
                    continue;
                writer.WriteStartElement(EL_PARAMETER);
                param.Write(writer);
                writer.WriteEndElement();
            }

            if (!string.IsNullOrWhiteSpace(Metadata))
            {
                writer.WriteStartElement(EL_METADATA);
                // CDATA keeps markup inside the metadata from being escaped.
                writer.WriteCData(Metadata);
                writer.WriteEndElement();
            }
        }

        public void WriteCatalog(XmlWriter writer)
        {
            // Catalog output holds only the type and supported model; parameters and metadata are
            // left out.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);

            if (!string.IsNullOrWhiteSpace(SupportedModel))
                writer.WriteAttributeString(AT_SUPPORTED_MODEL, SupportedModel);
        }
    }
}
