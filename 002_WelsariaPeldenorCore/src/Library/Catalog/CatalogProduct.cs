/*
 * Holds one product as it appears in the built catalog and moves it between XML and memory. The
 * static Write takes an editable CatalogEntry together with its Product and flattens both into the
 * attributes and child elements of one catalog element. Read parses that element back into a
 * CatalogProduct, and ReadL10N and WriteL10N do the same for one language's texts. Id, ProductId
 * and the collections are filled only by Read, so an object is empty until Read has run. Setting
 * BusType creates the bus-specific extension object, which Read later fills from the extension
 * element.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ProductCategories;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply;
using Welsaria.Peldenor.Core.Library.Products.CBus;
using Welsaria.Peldenor.Core.Library.Products.Modbus;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply;
using Welsaria.Peldenor.Core.Library.Products.Virtual;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;


namespace Welsaria.Peldenor.Core.Library.Catalog
{
    /// <summary>
    /// A catalog product is identified by the pair of Id and ProductId, which Equals, GetHashCode
    /// and the debugger display all use.
    /// </summary>
    [DebuggerDisplay("{Id} - {ProductId}")]
    public class CatalogProduct
    {                
        #region Attributes for reading/writing

        private const string AT_ID = "id";
        private const string AT_PRODUCT_ID = "productId";
        private const string AT_MODEL = "model";
        private const string AT_VERSION = "version";
        private const string AT_ICON = "icon";
        private const string AT_MOUNTING = "mounting";
        private const string AT_DINSIZE = "dinSize";
        private const string AT_CATEGORIES = "categories";
        private const string AT_TAGS = "tags";
        private const string AT_PRODUCT_TYPE = "productType";
        private const string AT_BUS_TYPE = "busType";
        private const string AT_THIRD_PARTY = "thirdParty";
        private const string AT_VALUE = "value";
        /// <summary>
        /// Read passes this qualified name to GetAttribute to tell which extension type an
        /// extension element holds.
        /// </summary>
        private const string AT_EXT_TYPE = "xsi:type";
        private const string AT_REQUIRED_DEVICE_TYPE = "requiredDeviceType";

        #endregion

        #region Elements for reading/writing

        internal const string EL_REFERENCE = "reference";
        private const string EL_ATTRIBUTE = "attribute";
        private const string EL_CHANNEL = "channel";
        private const string EL_EXTENSION = "extension";

        #endregion

        /// <summary>
        /// These backing lists are exposed only through read-only views. Read appends to them and
        /// nothing here clears them.
        /// </summary>
        private List<ProductReference> m_references;
        private List<string> m_categories;
        private List<string> m_tags;
        private BusType m_busType;
        /// <summary>
        /// Maps attribute id to value and is filled from attribute elements. A repeated id in the
        /// XML makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> m_attributes;
        private List<CatalogChannel> m_channels;
        /// <summary>
        /// Cached hash value, where zero means it has not been computed yet.
        /// </summary>
        private int m_hashCode;

        public string Id { get; private set; }
        public string ProductId { get; private set; }
        public BusType BusType
        {
            get
            {
                return m_busType;
            }
            set
            {
                // The setter also runs when Extension is still null. Assigning the current enum
                // value, for example the default on a fresh object, still creates an extension.
                if (m_busType != value || this.Extension == null)
                {
                    m_busType = value;
                    // Each listed bus gets a new empty extension that replaces any earlier one. A
                    // bus type without a case leaves Extension as it was.
                    switch (m_busType)
                    {
                        case BusType.Zigbee:
                            this.Extension = new ZigbeeProduct();
                            break;
                        case BusType.SMode:
                            this.Extension = new SModeCatalogEntry();
                            break;
                        case BusType.CBus:
                            this.Extension = new CBusCatalogEntry();
                            break;
                        case BusType.Modbus:
                            this.Extension = new ModbusProduct();
                            break;
                        case BusType.Tp1PowerSupply:
                            this.Extension = new Tp1PowerSupplyProduct();
                            break;
                        case BusType.AuxiliaryPowerSupply:
                            this.Extension = new AuxiliaryPowerSupplyProduct();
                            break;
                        case BusType.Virtual:
                            this.Extension = new VirtualProduct();
                            break;
                    }
                }
            }
        }
        public ProductType ProductType { get; private set; }
        public string Model { get; set; }
        /// <summary>
        /// Version of the related product
        /// </summary>
        public string Version { get; private set; }
        public double DinSize { get; private set; }

        public IReadOnlyCollection<ProductReference> References
        {
            get
            {
                return m_references;
            }
        }

        public Icon Icon { get; private set; }

        public Mounting Mounting { get; private set; }

        public IReadOnlyCollection<string> Categories
        {
            get
            {
                return m_categories;
            }
        }

        public IReadOnlyCollection<string> Tags
        {
            get
            {
                return m_tags;
            }
        }

        /// <summary>
        /// Only an SModeCatalogEntry extension carries a consumption value; any other extension, or
        /// none, gives 0.
        /// </summary>
        public double Consumption
        {
            get
            {
                if (this.Extension is SModeCatalogEntry smode)
                    return smode.Consumption;
                return 0;
            }
        }

        public IReadOnlyDictionary<string, string> Attributes
        {
            get
            {
                return m_attributes;
            }
        }

        public IExtension Extension { get; private set; }

        public IReadOnlyCollection<CatalogChannel> Channels
        {
            get
            {
                return m_channels;
            }
        }

        /// <summary>
        /// Localized data keyed by language and filled by ReadL10N.
        /// </summary>
        public Dictionary<string, AbstractL10N> Localizations { get; private set; }

        public CatalogProduct()
        {
            m_references = new List<ProductReference>();
            m_categories = new List<string>();
            m_tags = new List<string>();
            m_channels = new List<CatalogChannel>();
            m_attributes = new Dictionary<string, string>();
            Localizations = new Dictionary<string, AbstractL10N>();
        }

        internal bool HasTag(string tag)
        {
            return m_tags.Contains(tag);
        }

        internal bool HasCategory(string categoryId)
        {
            return m_categories.Contains(categoryId);
        }

        /// <summary>
        /// This check is recursive: it is true when the product lists the category's Id or the Id
        /// of any category beneath it. Example: if the categories contain "b" and category "a" has
        /// subcategory "b", IsInCategory(a) finds "b" one level down and returns true.
        /// </summary>
        public bool IsInCategory(ProductCategory category)
        {
            if (m_categories.Contains(category.Id))
                return true;
            return category.SubCategories.Any(c => IsInCategory(c));
        }

        public override bool Equals(object obj)
        {
            // Both ProductId and Id must match, the same pair that GetHashCode hashes.
            return obj is CatalogProduct cat && cat.ProductId == ProductId && cat.Id == Id;
        }

        public override int GetHashCode()
        {
            // The tuple hash is computed once and then reused. A tuple hash that happens to be 0
            // is recomputed on each call.
            if (m_hashCode == 0)
                m_hashCode = (ProductId, Id).GetHashCode();
            return m_hashCode;
        }

        /// <summary>
        /// Writes an editable entry into the current catalog element. Entry-level values (Id,
        /// Model, Icon, Mounting, DinSize, References, Extension) come from the CatalogEntry and
        /// the rest from its Product. It must be called right after the element is opened, because
        /// XmlWriter accepts attributes only before any child content, so all attributes come
        /// before the loops.
        /// </summary>
        internal static void Write(XmlWriter writer, CatalogEntry entry)
        {
            writer.WriteAttributeString(AT_ID, entry.Id);
            writer.WriteAttributeString(AT_PRODUCT_ID, entry.Product.Id);
            writer.WriteAttributeString(AT_MODEL, entry.Model);
            writer.WriteAttributeString(AT_VERSION, entry.Product.Version);
            if (entry.Icon != null)
                writer.WriteAttributeString(AT_ICON, entry.Icon.Id);
            // Enums are stored as their integer values, which Read turns back with int.Parse and a
            // cast.
            writer.WriteAttributeString(AT_MOUNTING, ((int)entry.Mounting).ToString());
            // DinSize is written only for DIN mounting, and Read leaves DinSize at 0 when the
            // attribute is absent.
            if (entry.Mounting == Mounting.DIN)
                writer.WriteAttributeString(AT_DINSIZE, entry.DinSize.ToString("", NumberFormatInfo.InvariantInfo));
            // Categories are always written, even when there are none, as one space-separated list
            // that Read splits on spaces.
            writer.WriteAttributeString(AT_CATEGORIES, string.Join(" ", entry.Product.Categories));
            // Tags are omitted when the list is empty, and Read handles this by checking for null.
            if (entry.Product.Tags.Count > 0)
                writer.WriteAttributeString(AT_TAGS, string.Join(" ", entry.Product.Tags));
            writer.WriteAttributeString(AT_PRODUCT_TYPE, ((int)entry.Product.ProductType).ToString());
            if (entry.Product.IsThirdParty)
                writer.WriteAttributeString(AT_THIRD_PARTY, "true");
            writer.WriteAttributeString(AT_BUS_TYPE, ((int)entry.Product.BusType).ToString());
            // The product attribute with id required-device-type is also written as its own
            // catalog attribute, which Read puts into RequiredDeviceType. It still appears again
            // below as an attribute element.
            var attr = entry.Product.Attributes.FirstOrDefault((i) => i.Id == "required-device-type");
            if (attr != null)
                writer.WriteAttributeString(AT_REQUIRED_DEVICE_TYPE, attr.Value);
            foreach (var r in entry.References)
            {
                writer.WriteStartElement(EL_REFERENCE);
                r.Write(writer, true);
                writer.WriteEndElement();
            }
            foreach (var productAttribute in entry.Product.Attributes)
            {
                writer.WriteStartElement(EL_ATTRIBUTE);
                writer.WriteAttributeString(AT_ID, productAttribute.Id);
                writer.WriteAttributeString(AT_VALUE, productAttribute.Value);
                writer.WriteEndElement();
            }
            // Only channels that CatalogChannel.IsWritable accepts are written.
            foreach (var productChannel in entry.Product.Channels.Where((c) => CatalogChannel.IsWritable(c)))
            {
                writer.WriteStartElement(EL_CHANNEL);
                CatalogChannel.Write(writer, productChannel);
                writer.WriteEndElement();
            }
            // At most one extension element is written. The entry's own extension wins, and the
            // product's extension is used only when the entry has none.
            if (entry.Extension != null)
            {
                writer.WriteStartElement(EL_EXTENSION);
                entry.Extension.WriteCatalog(writer);
                writer.WriteEndElement();
            }
            else if (entry.Product.Extension != null)
            {
                writer.WriteStartElement(EL_EXTENSION);
                entry.Product.Extension.WriteCatalog(writer);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Fills this object from one catalog element and disposes the given reader at the end.
        /// Nested references, channels and extensions are handed to their own readers through
        /// ReadSubtree.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                ProductId = reader.GetAttribute(AT_PRODUCT_ID);
                Model = reader.GetAttribute(AT_MODEL);
                Version = reader.GetAttribute(AT_VERSION);
                if (reader.GetAttribute(AT_ICON) != null)
                    Icon = new Icon { Id = reader.GetAttribute(AT_ICON) };

                // The mounting attribute holds the enum's integer value as written by Write.
                Mounting = (Mounting)int.Parse(reader.GetAttribute(AT_MOUNTING));
                if (reader.GetAttribute(AT_DINSIZE) != null)
                    DinSize = float.Parse(reader.GetAttribute(AT_DINSIZE), NumberFormatInfo.InvariantInfo);
                // Splits on single spaces, mirroring the join in Write. An empty attribute gives
                // one empty-string category.
                m_categories.AddRange(reader.GetAttribute(AT_CATEGORIES).Split(' '));
                if (reader.GetAttribute(AT_TAGS) != null)
                    m_tags.AddRange(reader.GetAttribute(AT_TAGS).Split(' '));
                ProductType = (ProductType)int.Parse(reader.GetAttribute(AT_PRODUCT_TYPE));
                // BusType must be set before the element loop, because its setter creates the
                // extension object that the extension case below casts and fills.
                BusType = (BusType)int.Parse(reader.GetAttribute(AT_BUS_TYPE));
                // Only the exact text "true" sets the flag; Write either writes that text or omits
                // the attribute.
                IsThirdParty = reader.GetAttribute(AT_THIRD_PARTY) == "true";
                RequiredDeviceType = reader.GetAttribute(AT_REQUIRED_DEVICE_TYPE);
                // Walks every following node. Each start element is dispatched by local name, and
                // unknown names are skipped.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                        switch (reader.LocalName)
                        {
                            case EL_REFERENCE:
                                // The reference is tied to this product's ProductId and parsed
                                // from its own subtree.
                                var reference = new ProductReference(ProductId);
                                reference.Read(reader.ReadSubtree());
                                m_references.Add(reference);
                                break;
                            case EL_ATTRIBUTE:
                                // A repeated attribute id makes Dictionary.Add throw.
                                m_attributes.Add(reader.GetAttribute(AT_ID), reader.GetAttribute(AT_VALUE));
                                break;
                            case EL_CHANNEL:
                                var channel = new CatalogChannel(this);
                                channel.Read(reader.ReadSubtree());
                                m_channels.Add(channel);
                                break;
                            case EL_EXTENSION:
                                // The reader is chosen by the xsi:type text, and the cast relies
                                // on BusType having already created the matching extension. Any
                                // other type text is ignored.
                                switch (reader.GetAttribute(AT_EXT_TYPE))
                                {
                                    case "SModeCatalogEntryExtension":
                                        var smodeExt = Extension as SModeCatalogEntry;
                                        smodeExt.ReadCatalog(reader.ReadSubtree());
                                        break;
                                    case "CBusCatalogEntryExtension":
                                        var cbusExt = Extension as CBusCatalogEntry;
                                        cbusExt.ReadCatalog(reader.ReadSubtree());
                                        break;
                                    case "Tp1PowerSupplyProductExtension":
                                        var tp1Ext = Extension as Tp1PowerSupplyProduct;
                                        tp1Ext.ReadCatalog(reader.ReadSubtree());
                                        break;
                                    case "AuxiliaryPowerSupplyProductExtension":
                                        var apsExt = Extension as AuxiliaryPowerSupplyProduct;
                                        apsExt.ReadCatalog(reader.ReadSubtree());
                                        break;
                                    case "ZigbeeProductExtension":
                                        var zbExt = Extension as ZigbeeProduct;
                                        zbExt.ReadCatalog(reader.ReadSubtree());
                                        break;
                                }
                                break;
                        }
                }
            }
            // A product counts as deprecated only when every reference is. With no references All
            // returns true, so such a product is marked deprecated.
            IsDeprecated = References.All(r => r.IsDeprecated);
        }

        /// <summary>
        /// Adds one language's texts. Dictionary.Add throws if that language was already read.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            var loc = new CatalogProductL10N();
            loc.Read(lang, reader, this);
            Localizations.Add(lang, loc);
        }

        /// <summary>
        /// Writes one language's texts for an entry in this order: the product's, then the entry's,
        /// then one reference element per reference with non-empty text in that language.
        /// References with empty text leave no element.
        /// </summary>
        internal static void WriteL10N(string lang, XmlWriter writer, CatalogEntry entry)
        {
            writer.WriteAttributeString(AT_ID, entry.Id);
            if (entry.Product.Localizations.ContainsKey(lang))
                entry.Product.Localizations[lang].Write(writer);
            if (entry.Localizations.ContainsKey(lang))
                entry.Localizations[lang].Write(writer);
            foreach (var r in entry.References)
            {
                if (r.Localizations.ContainsKey(lang) && !r.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_REFERENCE);
                    r.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
        }

        internal string ProductSource { get; set; }
        /// <summary>
        /// Set by Read from the requiredDeviceType attribute.
        /// </summary>
        internal string RequiredDeviceType { get; set; }
        internal bool IsDeprecated { get; private set; }
        public bool IsThirdParty { get; set; }
    }
}
