/*
 * Describes one orderable reference of a product: manufacturer, model, catalog id, range and
 * assortment, plus localized texts and an optional image. References are read from and written to
 * the product XML as attributes. Localized strings are written inline unless exporting, and per
 * language through the L10N methods. Id and Model raise PropertyChanged, and the indexer gives
 * validation messages an editor can show. Clone copies another reference and, when the copy stays
 * in the same product, marks the unique fields with a ".changeme" suffix that validation then
 * flags.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.L10N;

namespace Welsaria.Peldenor.Core.Library.Products
{
    [DebuggerDisplay("{Id}")]
    public class ProductReference : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        private string id;
        private string model;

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
        /// Fixed at construction; unlike Product, it cannot be reassigned later.
        /// </summary>
        public string ProductId { get; }
        public string Id
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }
        public string Manufacturer { get; set; }
        public string Model
        {
            get { return model; }
            set
            {
                if (model != value)
                {
                    model = value;
                    OnPropertyChanged(nameof(Model));
                }
            }
        }
        public string CatalogId { get; set; }
        public bool IsTemplate { get; set; }
        public string Range { get; set; }
        public string Assortment { get; set; }
        public bool IsDeprecated { get; set; }
        /// <summary>
        /// Raw image bytes. Clone shares the same array with the source rather than copying it.
        /// </summary>
        public byte[] Image { get; set; }

        public string Path
        {
            get { return Product.Path + "/ref[" + Id + "]"; }
        }

        /// <summary>
        /// Used when only the product id is known. Product stays null, so it must be set before
        /// Path is read or Id and CatalogId are validated.
        /// </summary>
        internal ProductReference(string productId)
        {
            ProductId = productId;
            IsDeprecated = false;
            Image = null;
        }

        /// <summary>
        /// Starts with the product's id as its own id.
        /// </summary>
        public ProductReference(Product prod) : this(prod.Id)
        {
            Product = prod;
            Id = Product.Id;
        }

        internal void Clone(ProductReference source, bool sameProduct)
        {
            Clone(source);

            Id = source.Id;
            Manufacturer = source.Manufacturer;
            Model = source.Model;
            CatalogId = source.CatalogId;
            IsTemplate = source.IsTemplate;

            // For example, Id "X1" becomes "X1.changeme". A null CatalogId becomes ".changeme",
            // since concatenating null gives an empty string.
            if (sameProduct) // same product -> change unique attributes
            {
                Id += ".changeme";
                Model += ".changeme";
                CatalogId += ".changeme";
                // A copy inside the same product is not kept as a template.
                IsTemplate = false;
            }

            Range = source.Range;
            Assortment = source.Assortment;
            Image = source.Image;
            // Each localization is copied into a new ProductReferenceL10N instead of sharing the
            // source's object.
            foreach (var pair in source.Localizations)
            {
                Localizations.Add(pair.Key, new ProductReferenceL10N(pair.Value));
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #region IDataErrorInfo implementation

        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(Id):
                        // Checks run in order and only the first failure is returned. Uniqueness
                        // is checked against the other references of the same product.
                        if (string.IsNullOrWhiteSpace(Id))
                            return "The Id is mandatory";
                        if (Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        if (Product.References.Any(i => i.Id == Id && i != this))
                            return "The Id must be unique";
                        if (Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;

                    case nameof(Manufacturer):
                        if (string.IsNullOrWhiteSpace(Manufacturer))
                            return "The manufacturer is mandatory";
                        break;

                    case nameof(Model):
                        if (string.IsNullOrWhiteSpace(Model))
                            return "The model is mandatory";
                        if (Model.EndsWith(".changeme"))
                            return "The model needs to be changed";
                        break;

                    case nameof(CatalogId):
                        // The catalog id is required only for bus products, but a ".changeme"
                        // suffix is flagged for any product type.
                        if (Product.ProductType == ProductType.Bus && string.IsNullOrWhiteSpace(CatalogId))
                            return "The Zallanex-Electric Catalog ID is mandatory";
                        if (CatalogId != null && CatalogId.EndsWith(".changeme"))
                            return "The Zallanex-Electric Catalog ID needs to be changed";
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

        /// <summary>
        /// Attributes are read before moving into the children, while the reader still sits on the
        /// reference element after MoveToContent.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            // Disposes the subtree reader when done.
            using (reader)
            {
                reader.MoveToContent();

                Id = reader.GetAttribute(AT_ID);
                Manufacturer = reader.GetAttribute(AT_MANUFACTURER);
                Model = reader.GetAttribute(AT_MODEL);
                CatalogId = reader.GetAttribute(AT_CATALOG_ID);
                Range = reader.GetAttribute(AT_RANGE);
                Assortment = reader.GetAttribute(AT_ASSORTMENT);
                // Missing attributes default to false, and any value other than exactly "true"
                // also reads as false.
                IsTemplate = (reader.GetAttribute(AT_TEMPLATE) ?? "false") == "true";
                IsDeprecated = (reader.GetAttribute(AT_DEPRECATED) ?? "false") == "true";

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        string name = reader.LocalName;

                        // Only localized strings are read as children; other child elements are
                        // ignored.
                        if (name == EL_LOCALIZED_STRING)
                        {
                            ReadLocalizedItem(reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call adds a fresh ProductReferenceL10N for the language, read with this reference
        /// passed in.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            var l10n = new ProductReferenceL10N();
            l10n.Read(lang, reader, this);
            Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Id, manufacturer and model are always written. The other attributes are written only
        /// when non-blank or true, so a reader otherwise finds them absent.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_MANUFACTURER, Manufacturer);
            writer.WriteAttributeString(AT_MODEL, Model);
            if (!string.IsNullOrWhiteSpace(CatalogId))
            {
                writer.WriteAttributeString(AT_CATALOG_ID, CatalogId);
            }
            if (!string.IsNullOrWhiteSpace(Range))
            {
                writer.WriteAttributeString(AT_RANGE, Range);
            }
            if (!string.IsNullOrWhiteSpace(Assortment))
            {
                writer.WriteAttributeString(AT_ASSORTMENT, Assortment);
            }
            if (IsTemplate)
            {
                writer.WriteAttributeString(AT_TEMPLATE, "true");
            }
            if (IsDeprecated)
            {
                writer.WriteAttributeString(AT_DEPRECATED, "true");
            }

            // Export form leaves out the inline localized strings.
            if (!export)
            {
                WriteLocalizedItem(writer);
            }
        }

        /// <summary>
        /// The id is written even when this language has no entry, leaving an element with only its
        /// id.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            if (Localizations.ContainsKey(lang))
            {
                Localizations[lang].Write(writer);
            }
        }

        #endregion
    }
}
