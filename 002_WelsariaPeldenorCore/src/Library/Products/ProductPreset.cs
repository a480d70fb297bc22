/*
 * Models a named set of parameter values within a product, where each ProductPresetParameter names
 * a product-level or channel parameter and the value to apply. Presets load from and save to the
 * product XML. Localized labels are written inline except in export form, and per language through
 * the L10N methods. Changes to Id and Order raise PropertyChanged, and the indexer supplies
 * validation messages for an editor. Clone copies another preset's content into this one and
 * rebinds each parameter to this preset's product.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.L10N;

namespace Welsaria.Peldenor.Core.Library.Products
{
    [DebuggerDisplay("{Id}")]
    public class ProductPreset : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IProductVisitable
    {
        private string id;
        private int order;

        private const string AT_ID = "id";
        private const string AT_ORDER = "order";
        private const string AT_DEFAULT = "default";
        private const string AT_SEMANTIC = "semantic";

        private const string EL_PARAMETER = "parameter";

        public Product Product { get; internal set; }
        public string Id
        {
            get { return id; }
            set
            {
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }
        public int Order
        {
            get { return order; }
            set
            {
                if (value != order)
                {
                    order = value;
                    OnPropertyChanged(nameof(Order));
                }
            }
        }
        public bool IsDefault { get; set; }
        public string Semantic { get; set; }
        public ObservableCollection<ProductPresetParameter> Parameters { get; private set; }

        /// <summary>
        /// For example, a preset with Id "eco" under a product whose path is P yields
        /// "P/preset[eco]".
        /// </summary>
        public string Path
        {
            get { return Product.Path + "/preset[" + Id + "]"; }
        }

        public ProductPreset(Product prod, string id = null, int order = 0)
        {
            Product = prod;
            Id = id;
            Order = order;
            Parameters = new ObservableCollection<ProductPresetParameter>();
        }

        /// <summary>
        /// An Id or Order given to the constructor is kept. Only a null Id or a zero Order falls
        /// back to the source's value.
        /// </summary>
        internal void Clone(ProductPreset source)
        {
            Clone((LocalizedItem)source);

            if (Id == null)
            {
                Id = source.Id;
            }
            if (Order == 0)
            {
                Order = source.Order;
            }

            IsDefault = false; // we cannot have 2 default presets
            Semantic = source.Semantic;
            foreach (var param in source.Parameters)
            {
                // Each copy is created with this preset as owner, so its Clone resolves parameters
                // and channels in this preset's product rather than the source's.
                var newParam = new ProductPresetParameter(this);
                Parameters.Add(newParam);
                newParam.Clone(param);
            }
        }

        /// <summary>
        /// Child parameters are visited only when the visitor's Visit returns true for the preset.
        /// </summary>
        public void Accept(IProductVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (var param in Parameters)
                {
                    param.Accept(visitor);
                }
            }
        }

        #region IDataErrorInfo

        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(Id):
                        // Checks run in order and the first failing one is reported. Uniqueness is
                        // checked against the other presets of the same product, compared by
                        // reference to exclude this one.
                        if (string.IsNullOrWhiteSpace(Id))
                            return "The Id is mandatory";
                        if (Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        if (Product.Presets.Any(i => i.Id == Id && i != this))
                            return "The Id must be unique";
                        if (Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;

                    case nameof(Order):
                        // Zero is treated as unset, matching the constructor's default.
                        if (Order == 0)
                            return "The order is mandatory";
                        break;

                    // Label is a localized string, so it is checked through
                    // ValidateLocalizedString with the label key rather than a property here.
                    case "Label":
                        if (!ValidateLocalizedString("label"))
                            return "The label is mandatory";
                        break;
                }
                return null;
            }
        }

        #endregion
        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
        #region Read/write xml

        internal void Read(XmlReader reader, ICollection<Parameter> parameters, ICollection<Channel> channels)
        {
            // Disposes the subtree reader on exit.
            using (reader)
            {
                reader.MoveToContent();

                Id = reader.GetAttribute(AT_ID);
                // Throws if the order attribute is missing or not an integer.
                Order = int.Parse(reader.GetAttribute(AT_ORDER));

                // Without the attribute, IsDefault keeps its current value. Any value other than
                // exactly "true" sets it false.
                if (reader.GetAttribute(AT_DEFAULT) != null)
                {
                    IsDefault = reader.GetAttribute(AT_DEFAULT) == "true";
                }

                Semantic = reader.GetAttribute(AT_SEMANTIC);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        string name = reader.LocalName;

                        if (name == EL_PARAMETER)
                        {
                            // Parameters are resolved against the given collections, so both must
                            // already hold the product's parameters and channels.
                            var param = new ProductPresetParameter(this);
                            param.Read(reader.ReadSubtree(), parameters, channels);
                            Parameters.Add(param);
                        }
                        else if (name == EL_LOCALIZED_STRING)
                        {
                            ReadLocalizedItem(reader);
                        }
                    }
                }
            }
        }

        internal void ReadL10N(string lang, XmlReader reader)
        {
            var l10n = new ProductPresetL10N();
            l10n.Read(lang, reader);
            Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Attributes are written before any child element, as XmlWriter requires. Default and
        /// semantic are omitted when false or blank.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_ORDER, Order.ToString());

            if (IsDefault)
            {
                writer.WriteAttributeString(AT_DEFAULT, "true");
            }

            if (!string.IsNullOrWhiteSpace(Semantic))
            {
                writer.WriteAttributeString(AT_SEMANTIC, Semantic);
            }

            foreach (var param in Parameters)
            {
                writer.WriteStartElement(EL_PARAMETER);
                param.Write(writer, export);
                writer.WriteEndElement();
            }

            // Export form leaves out the inline localized strings.
            if (!export)
            {
                WriteLocalizedItem(writer);
            }
        }

        /// <summary>
        /// Writes the id followed by this language's localized content.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            Localizations[lang].Write(writer);
        }

        #endregion
    }
}
