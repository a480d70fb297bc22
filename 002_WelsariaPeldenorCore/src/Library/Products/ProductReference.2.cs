/*
 * Describes one reference of a product: its id, manufacturer, model, catalog id, range,
 * assortment, flags and image. It supports change notification, per-property validation, copying,
 * and XML reading and writing. Read takes attributes and localized strings from one element, and
 * ReadL10N and WriteL10N handle per-language text. Write emits the attributes and leaves out
 * localized strings in export mode. Clone copies another reference and appends a ".changeme"
 * suffix to identifiers when the copy stays in the same product, so validation flags them until
 * they are edited.
 */
using Welsaria.Peldenor.Core.Library.Products.L10N;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class ProductReference : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        private const string AT_ID = "id";
        private const string AT_MANUFACTURER = "manufacturer";
        private const string AT_MODEL = "model";
        private const string AT_CATALOG_ID = "catalogId";
        private const string AT_RANGE = "range";
        private const string AT_ASSORTMENT = "assortment";
        private const string AT_DEPRECATED = "deprecated";
        private const string AT_TEMPLATE = "template";

        public Product Product { get; internal set; }

        /// <summary>
        /// The internal constructor records only the product id and leaves Product null until it is
        /// assigned. The public constructor also sets Product and starts Id equal to the product's
        /// id.
        /// </summary>
        public string ProductId { get; }

        private string id;
        public string Id
        {
            get => this.id;
            set
            {
                if (this.id != value)
                {
                    this.id = value;
                    this.OnPropertyChanged("Id");
                }
            }
        }

        public string Manufacturer { get; set; }
        
        private string model;
        public string Model
        {
            get => this.model;
            set
            {
                if (this.model != value)
                {
                    this.model = value;
                    this.OnPropertyChanged("Model");
                }
            }
        }

        public string CatalogId { get; set; }

        public bool IsTemplate { get; set; }

        public string Range { get; set; }

        public string Assortment { get; set; }

        public bool IsDeprecated { get; set; }
        public byte[] Image { get; set; }

        public string Path => this.Product.Path + "/ref[" + this.Id + "]";

        internal ProductReference(string productId)
        {
            this.ProductId = productId;
            this.IsDeprecated = false;
            this.Image = null;
        }

        public ProductReference(Product prod) : this(prod.Id)
        {
            this.Product = prod;
            this.Id = this.Product.Id;
        }

        /// <summary>
        /// Copies every field from the source. With sameProduct, Id, Model and CatalogId get
        /// ".changeme" appended, so "r1" becomes "r1.changeme", and the template flag is cleared. A
        /// null CatalogId becomes just ".changeme" because string concatenation treats null as
        /// empty.
        /// </summary>
        internal void Clone(ProductReference source, Boolean sameProduct)
        {
            this.Clone(source);
            this.Id = source.Id;
            this.Manufacturer = source.Manufacturer;
            this.Model = source.Model;
            this.CatalogId = source.CatalogId;
            this.IsTemplate = source.IsTemplate;
            if (sameProduct)
            {
                this.Id += ".changeme";
                this.Model += ".changeme";
                this.CatalogId += ".changeme";
                this.IsTemplate = false;
            }
            this.Range = source.Range;
            this.Assortment = source.Assortment;
            // The image array is shared with the source rather than duplicated.
            this.Image = source.Image;
            // Each localization is rebuilt as a new ProductReferenceL10N made from the source's
            // entry for that language.
            foreach(KeyValuePair<String, AbstractL10N> l10nPair in source.Localizations)
            {
                this.Localizations.Add(l10nPair.Key, new ProductReferenceL10N(l10nPair.Value));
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
        /// CatalogId is required only for bus products, while the ".changeme" check applies to any
        /// non-null value. Manufacturer has no placeholder check because Clone never adds the
        /// suffix to it.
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
                        if (this.Product.References.Any(i => i.Id == this.Id && i != this))
                        {
                            return "The Id must be unique";
                        }
                        if (this.Id.EndsWith(".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Manufacturer":
                        if (String.IsNullOrWhiteSpace(this.Manufacturer))
                        {
                            return "The manufacturer is mandatory";
                        }
                        break;
                    case "Model":
                        if (String.IsNullOrWhiteSpace(this.Model))
                        {
                            return "The model is mandatory";
                        }
                        if (this.Model.EndsWith(".changeme"))
                        {
                            return "The model needs to be changed";
                        }
                        break;
                    case "CatalogId":
                        if (this.Product.ProductType == ProductType.Bus && String.IsNullOrWhiteSpace(this.CatalogId))
                        {
                            return "The Contoso Catalog ID is mandatory";
                        }
                        if (this.CatalogId != null && this.CatalogId.EndsWith(".changeme"))
                        {
                            return "The Contoso Catalog ID needs to be changed";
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


        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
                this.Manufacturer = reader.GetAttribute(AT_MANUFACTURER);
                this.Model = reader.GetAttribute(AT_MODEL);
                this.CatalogId = reader.GetAttribute(AT_CATALOG_ID);
                this.Range = reader.GetAttribute(AT_RANGE);
                this.Assortment = reader.GetAttribute(AT_ASSORTMENT);
                // A missing flag reads as false, and only the exact text "true" sets it.
                this.IsTemplate = (reader.GetAttribute(AT_TEMPLATE) ?? "false") == "true";
                this.IsDeprecated = (reader.GetAttribute(AT_DEPRECATED) ?? "false") == "true";

                // Inside a reference element only localized-string children are handled; other
                // child elements are skipped.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_LOCALIZED_STRING:
                                this.ReadLocalizedItem(reader);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The reference itself is passed to the localization reader along with the language.
        /// </summary>
        internal void ReadL10N(String lang, XmlReader reader)
        {
            ProductReferenceL10N l10n = new ProductReferenceL10N();
            l10n.Read(lang, reader, this);
            this.Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Manufacturer and model are always written. Optional text attributes are written only
        /// when they are not blank, and flags only when they are true, which matches the defaults
        /// Read applies.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, this.Id);
            writer.WriteAttributeString(AT_MANUFACTURER, this.Manufacturer);
            writer.WriteAttributeString(AT_MODEL, this.Model);
            if (!String.IsNullOrWhiteSpace(this.CatalogId))
            {
                writer.WriteAttributeString(AT_CATALOG_ID, this.CatalogId);
            }
            if (!String.IsNullOrWhiteSpace(this.Range))
            {
                writer.WriteAttributeString(AT_RANGE, this.Range);
            }
            if (!String.IsNullOrWhiteSpace(this.Assortment))
            {
                writer.WriteAttributeString(AT_ASSORTMENT, this.Assortment);
            }
            if (this.IsTemplate)
            {
                writer.WriteAttributeString(AT_TEMPLATE, "true");
            }
            if (this.IsDeprecated)
            {
                writer.WriteAttributeString(AT_DEPRECATED, "true");
            }

            if (!export)
            {
                this.WriteLocalizedItem(writer);
            }
        }

        /// <summary>
        /// The id is written even when there is no localization for lang, so the element may carry
        /// only the id.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, this.Id);

            if (this.Localizations.ContainsKey(lang))
            {
                this.Localizations[lang].Write(writer);
            }
        }
    }
}
