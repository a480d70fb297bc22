/*
 * Models a named set of parameter values for a product and the per-parameter entries it holds,
 * with change notification, per-property validation for editing, and XML reading and writing. A
 * preset reads its own attributes and then creates one entry for each parameter element. Each
 * entry resolves its parameter and optional channel against the collections passed down. Writing
 * mirrors reading, except that localized strings are left out in export mode. Clone rebuilds the
 * entries of a source preset against this preset's own product, and both types accept a product
 * visitor, with the preset passing it on to its entries.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.L10N;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class ProductPreset : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IProductVisitable
    {
        private const string AT_ID = "id";
        private const string AT_ORDER = "order";
        private const string AT_DEFAULT = "default";
        private const string AT_SEMANTIC = "semantic";
        private const string EL_PARAMETER = "parameter";

        public Product Product { get; internal set; }

        private string id;
        public string Id
        {
            get => this.id;
            set
            {
                if (value != this.id)
                {
                    this.id = value;
                    this.OnPropertyChanged("Id");
                }
            }
        }

        private int order;
        public int Order
        {
            get => this.order;
            set
            {
                if (value != this.order)
                {
                    this.order = value;
                    this.OnPropertyChanged("Order");
                }
            }
        }

        public bool IsDefault { get; set; }
        public string Semantic { get; set; }

        public ObservableCollection<ProductPresetParameter> Parameters { get; private set; }

        /// <summary>
        /// The path locates the preset inside its product for messages. For example, a product path
        /// "P" and id "x" give "P/preset[x]".
        /// </summary>
        public string Path => this.Product.Path + "/preset[" + this.Id + "]";

        public ProductPreset(Product prod, string id = null, int order = 0)
        {
            this.Product = prod;
            this.Id = id;
            this.Order = order;
            this.Parameters = new ObservableCollection<ProductPresetParameter>();
        }

        /// <summary>
        /// Id and Order are taken from the source only while they are still unset (null and 0), so
        /// values given to the constructor are kept. The copy is never marked as default, and each
        /// parameter entry is recreated for this preset rather than shared.
        /// </summary>
        internal void Clone(ProductPreset source)
        {
            base.Clone(source);
            if (this.Id == null)
            {
                this.Id = source.Id;
            }            
            if (this.Order == 0)
            {
                this.Order = source.Order;
            }
            this.IsDefault = false;
            this.Semantic = source.Semantic;
            foreach (ProductPresetParameter param in source.Parameters)
            {
                // The entry is created with this preset as its owner, so its Clone call looks up
                // channels and parameters in this preset's product.
                ProductPresetParameter paramClone = new ProductPresetParameter(this);
                this.Parameters.Add(paramClone);
                paramClone.Clone(param);
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            // Visit returns whether to go deeper; when it returns false, the parameter entries are
            // not visited.
            if (visitor.Visit(this))
            {
                foreach (ProductPresetParameter i in this.Parameters)
                {
                    i.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// Error is always empty; validation is done per property through the indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the first failing rule for the named property, or null when it is valid. The Id
        /// checks run in this order: blank, contains a space, already used by another preset of the
        /// same product, and ends with the ".changeme" placeholder.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Id":
                        if (String.IsNullOrWhiteSpace(this.Id))
                        {
                            return "The Id is mandatory";
                        }
                        if (this.Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        if (this.Product.Presets.Any(i => i.Id == this.Id && i != this))
                        {
                            return "The Id must be unique";
                        }
                        if (this.Id.EndsWith(".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Order":
                        // Zero counts as no order, the same value the constructor uses by default.
                        if (this.Order == 0)
                        {
                            return "The order is mandatory";
                        }
                        break;
                    case "Label":
                        // The label check is handed to the localized-item base, keyed by "label".
                        if (!this.ValidateLocalizedString("label"))
                        {
                            return "The label is mandatory";
                        }
                        break;
                    default:
                        break;
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            var h = PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// Consumes and disposes the subtree reader it is given. The order attribute must be
        /// present and numeric, because int.Parse throws otherwise. IsDefault changes only when the
        /// default attribute exists, and then only the exact text "true" sets it.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<Library.Commons.Parameter> parameters, ICollection<Channel> channels)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
                this.Order = int.Parse(reader.GetAttribute(AT_ORDER));
                if (reader.GetAttribute(AT_DEFAULT) != null)
                {
                    this.IsDefault = reader.GetAttribute(AT_DEFAULT) == "true";
                }
                this.Semantic = reader.GetAttribute(AT_SEMANTIC);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_PARAMETER:
                                // Each parameter element becomes an entry owned by this preset. It
                                // resolves against the common parameters or, when it names a
                                // channel, against that channel's type.
                                ProductPresetParameter p = new ProductPresetParameter(this);
                                p.Read(reader.ReadSubtree(), parameters, channels);
                                this.Parameters.Add(p);
                                break;
                            case EL_LOCALIZED_STRING:
                                this.ReadLocalizedItem(reader);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the given language's text into a new localization object and registers it under
        /// that language.
        /// </summary>
        internal void ReadL10N(String lang, XmlReader reader)
        {
            ProductPresetL10N l10n = new ProductPresetL10N();
            l10n.Read(lang, reader);
            this.Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Writes attributes onto the element the caller has already opened. Default and semantic
        /// are written only when set, so on a fresh preset they read back as false and null.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, this.Id);
            writer.WriteAttributeString(AT_ORDER, this.Order.ToString());
            if (this.IsDefault)
            {
                writer.WriteAttributeString(AT_DEFAULT, "true");
            }
            if (!String.IsNullOrWhiteSpace(this.Semantic))
            {
                writer.WriteAttributeString(AT_SEMANTIC, this.Semantic);
            }

            foreach (ProductPresetParameter param in this.Parameters)
            {
                writer.WriteStartElement(EL_PARAMETER);
                param.Write(writer, export);
                writer.WriteEndElement();
            }

            // Export mode leaves localized strings out of the main document.
            if (!export)
            {
                this.WriteLocalizedItem(writer);
            }
        }

        /// <summary>
        /// Requires that Localizations already holds an entry for lang.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, this.Id);
            this.Localizations[lang].Write(writer);
        }
    }

    /// <summary>
    /// One parameter value inside a preset. The parameter is either a common product parameter with
    /// no channel, or a parameter of a channel's type together with that channel.
    /// </summary>
    public class ProductPresetParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        private const string AT_ID = "id";
        private const string AT_VALUE = "value";
        private const string AT_CHANNEL = "channel";

        public ProductPreset Preset { get; private set; }
        
        private Library.Commons.Parameter parameter;
        public Library.Commons.Parameter Parameter
        {
            get => this.parameter;
            set
            {
                if (value != this.parameter)
                {
                    this.parameter = value;
                    this.OnPropertyChanged("Parameter");
                }
            }
        }

        private string value;
        public string Value
        {
            get => this.value;
            set
            {
                if (value != this.value)
                {
                    this.value = value;
                    this.OnPropertyChanged("Value");
                }
            }
        }

        public Channel Channel { get; set; }

        /**
         * The parameter key used in the product. 
         * In the case of common parameter Id is used (Channel not allowed)
         * In the case of channel parameter: ChannelId + '|' + ParameterId is used
         */
        public string Key
        {
            get
            {
                if (this.Channel == null)
                {
                    return this.Parameter.Id;
                }
                return this.Channel.Id + '|' + this.Parameter.Id;
            }
        }

        /// <summary>
        /// When no parameter has been chosen yet, the path shows "?" so messages can still be
        /// built.
        /// </summary>
        public string Path => this.Preset.Path + "/param[" + (this.Parameter != null ? this.Parameter.Id : "?") + "]";

        public ProductPresetParameter(ProductPreset preset)
        {
            this.Preset = preset;
        }

        /// <summary>
        /// For a channel parameter, only the channel is looked up by id in the target product, and
        /// the same parameter object is kept because it comes from the channel's type. A common
        /// parameter is looked up by id in the product's Parameters. First throws when the target
        /// product lacks the channel or the parameter.
        /// </summary>
        internal void Clone(ProductPresetParameter source)
        {
            this.Value = source.Value;
            if (source.Channel != null)
            {
                this.Channel = this.Preset.Product.Channels.First(i => i.Id == source.Channel.Id);
                this.Parameter = source.Parameter;
            }
            else
            {
                this.Parameter = this.Preset.Product.Parameters.First(i => i.Id == source.Parameter.Id);
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        public string Error
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// An entry counts as a duplicate when another entry in the same preset has the same
        /// Channel and the same Parameter. The same parameter on two different channels is
        /// therefore allowed. A value made only of whitespace counts as missing.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                String result = null;
                switch (columnName)
                {
                    case "Parameter":
                        if (this.Parameter == null)
                        {
                            result = "The parameter is mandatory";
                        }
                        else if (this.Preset.Parameters.FirstOrDefault(i => i.Channel == this.Channel && i.Parameter == this.Parameter && i != this) != null)
                        {
                            result = "The parameter is already used in this preset";
                        }
                        break;
                    case "Value":
                        if (this.Value == null || this.Value.Trim() == "")
                        {
                            result = "The value is mandatory";
                        }
                        break;
                    default:
                        break;
                }
                return result;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            var h = PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// With a channel attribute, the channel is found among channels and the parameter among
        /// that channel's type parameters. Otherwise the id is matched against the common
        /// parameters. When nothing matches, First throws.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<Library.Commons.Parameter> parameters, ICollection<Channel> channels)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Value = reader.GetAttribute(AT_VALUE);
                if (reader.GetAttribute(AT_CHANNEL) != null)
                {
                    this.Channel = channels.First(i => i.Id == reader.GetAttribute(AT_CHANNEL));
                    this.Parameter = this.Channel.Type.Parameters.First(i => i.Id == reader.GetAttribute(AT_ID));
                }
                else
                {
                    this.Parameter = parameters.First(i => i.Id == reader.GetAttribute(AT_ID));
                }
            }
        }

        /// <summary>
        /// Attributes are skipped when their value is missing, so a blank Value is not written and
        /// reads back as null.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            if (this.Channel != null)
            {
                writer.WriteAttributeString(AT_CHANNEL, this.Channel.Id);
            }
            if (this.Parameter != null)
            {
                writer.WriteAttributeString(AT_ID, this.Parameter.Id);
            }
            if (!String.IsNullOrWhiteSpace(this.Value))
            {
                writer.WriteAttributeString(AT_VALUE, this.Value);
            }
        }
    }
}
