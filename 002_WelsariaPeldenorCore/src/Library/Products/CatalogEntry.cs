/*
 * Represents one catalog variant of a Product in the editor, with its own id, model, mounting,
 * icon, references and bus extension, all bound to the owning product. It reads and writes its
 * part of the product configuration XML, checks its fields for a UI through IDataErrorInfo, and
 * raises PropertyChanged for Id, Model and Mounting. The constructor subscribes to the product's
 * reference collection so that references removed there also leave this entry. Clone makes a copy
 * marked with .changeme suffixes, which validation reports until the user renames them.
 */
using Welsaria.Peldenor.Core.Library.Products.CBus;
using Welsaria.Peldenor.Core.Library.Products.L10N;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    [DebuggerDisplay("{Id}")]
    public class CatalogEntry : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region XML attributes and elements

        private const string AT_ID = "id";
        private const string AT_MODEL = "model";
        private const string AT_ICON = "icon";
        private const string AT_MOUNTING = "mounting";
        private const string AT_DINSIZE = "dinSize";
        private const string AT_REFERENCES = "references";
        private const string AT_DEPRECATED = "deprecated";
        private const string AT_EXT_TYPE = "xsi:type";

        private const string EL_EXTENSION = "extension";

        #endregion

        private string id;
        private string model;
        private Mounting mounting;

        /// <summary>
        /// The Id starts as a copy of the product's Id.
        /// </summary>
        public CatalogEntry(Product prod)
        {
            Product = prod;
            Id = Product.Id;
            // Only SMode and CBus products get an extension, and Accept and Clone handle the same
            // two types.
            switch (Product.BusType)
            {
                case BusType.SMode:
                    Extension = new SModeCatalogEntry(this);
                    break;
                case BusType.CBus:
                    Extension = new CBusCatalogEntry(this);
                    break;
            }
            // Keeps References in step with the product: removing a reference from
            // Product.References removes it here too.
            Product.References.CollectionChanged += References_CollectionChanged;
        }

        public Product Product { get; }

        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        public string Model
        {
            get
            {
                return model;
            }
            set
            {
                if (model != value)
                {
                    model = value;
                    OnPropertyChanged(nameof(Model));
                }
            }
        }

        public Mounting Mounting
        {
            get
            {
                return mounting;
            }
            set
            {
                if (mounting != value)
                {
                    mounting = value;
                    OnPropertyChanged(nameof(Mounting));
                }
            }
        }

        public double DinSize { get; set; }

        public Icon Icon { get; set; }

        public bool IsDeprecated { get; set; }

        public IExtension Extension { get; set; }

        /// <summary>
        /// Address of this entry inside its product. For example, product path /p and Id e1 give
        /// /p/catalog[e1].
        /// </summary>
        public string Path => Product.Path + "/catalog[" + Id + "]";

        public ObservableCollection<ProductReference> References { get; } = new ObservableCollection<ProductReference>();

        /// <summary>
        /// Removals on the product are mirrored here, and ObservableCollection.Remove ignores items
        /// this entry never held. Additions are ignored, and Reset throws NotSupportedException.
        /// </summary>
        private void References_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    foreach (ProductReference reference in e.OldItems)
                        References.Remove(reference);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    throw new NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// Copies another entry into this one. The .changeme suffix on Id, and on Model when both
        /// entries share a product, makes the indexer report those fields until they are edited.
        /// References are looked up by Id in this entry's own Product, so each one must exist there
        /// or First throws.
        /// </summary>
        internal void Clone(CatalogEntry source, bool sameProduct)
        {
            Clone(source);
            Id = source.Id + ".changeme";
            Model = source.Model;
            if (sameProduct)
                Model += ".changeme";
            Mounting = source.Mounting;
            DinSize = source.DinSize;
            Icon = source.Icon;
            foreach (ProductReference item in source.References)
                References.Add(Product.References.First(r => r.Id == item.Id));
            if (source.Extension != null)
            {
                // A fresh extension bound to this entry replaces the one the constructor made and
                // then copies the source's data. Only SMode and CBus extensions are recreated.
                if (Extension is SModeCatalogEntry)
                    Extension = new SModeCatalogEntry(this);
                else if (Extension is CBusCatalogEntry)
                    Extension = new CBusCatalogEntry(this);
                Extension.Clone(source.Extension);
            }
            foreach (KeyValuePair<string, AbstractL10N> loc in source.Localizations)
                Localizations.Add(loc.Key, new CatalogEntryL10N(loc.Value));
        }

        /// <summary>
        /// The result of Visit decides whether to descend into the bus extension, and only SMode
        /// and CBus extensions are visited.
        /// </summary>
        public void Accept(IProductVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                switch (Product.BusType)
                {
                    case BusType.SMode:
                        var smodeExt = Extension as SModeCatalogEntry;
                        smodeExt.Accept(visitor);
                        break;
                    case BusType.CBus:
                        var cbusExt = Extension as CBusCatalogEntry;
                        cbusExt.Accept(visitor);
                        break;
                }
            }
        }

        /// <summary>
        /// There is no object-level error; all checks are per property in the indexer.
        /// </summary>
        public string Error => "";

        /// <summary>
        /// Look for objects with missing and mandatory fields
        /// </summary>
        /// <param name="columnName">the property name</param>
        /// <returns>the error message</returns>
        public string this[string columnName]
        {
            get
            {
                // Returns null when the property is valid. Id and Label are checked for every
                // product type, while Model, Icon, Mounting and DinSize are checked only for Bus
                // products. Example: Id "a b" fails the space rule before uniqueness is checked,
                // and "x.changeme" passes the first three checks and fails the last.
                switch (columnName)
                {
                    case nameof(Id):
                        if (string.IsNullOrWhiteSpace(Id))
                            return "The Id is mandatory";
                        if (Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        // Looks for another entry of the same product with this Id; the entry
                        // itself is skipped.
                        if (Product.CatalogEntries.Any(i => i.Id == Id && i != this))
                            return "The Id must be unique";
                        if (Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;
                    case nameof(Model):
                        if (Product.ProductType == ProductType.Bus)
                        {
                            if (string.IsNullOrWhiteSpace(Model))
                                return "The model is mandatory";
                            if (Model.EndsWith(".changeme"))
                                return "The model needs to be changed";
                        }
                        break;
                    case nameof(Icon):
                        if (Product.ProductType == ProductType.Bus && Icon == null)
                            return "The icon is mandatory";
                        break;
                    case nameof(Mounting):
                        // The enum's default value counts as not set.
                        if (Product.ProductType == ProductType.Bus && Mounting == default(Mounting))
                            return "The Mounting is mandatory";
                        break;
                    case nameof(DinSize):
                        if (Product.ProductType == ProductType.Bus && Mounting == Mounting.DIN && DinSize == 0)
                            return "The DIN size is mandatory and must be > 0";
                        break;
                    // Label is not a property here; it is checked among the localized strings.
                    case "Label":
                        if (!ValidateLocalizedString("label"))
                            return "The label is mandatory";
                        break;
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only the Id, Model and Mounting setters call this; the other setters change values
        /// without notice.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Configuration reading

        /// <summary>
        /// Fills the entry from one catalog element and disposes the reader. Which attributes are
        /// read depends on the product type: Bus reads model, icon, mounting, DIN size and
        /// references, and Power reads only the deprecated flag.
        /// </summary>
        internal void Read(XmlReader reader, IEnumerable<ProductReference> references)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                if (Product.ProductType == ProductType.Bus)
                {
                    Model = reader.GetAttribute(AT_MODEL);
                    if (reader.GetAttribute(AT_ICON) != null)
                        Icon = new Icon { Id = reader.GetAttribute(AT_ICON) };
                    Mounting = (Mounting)int.Parse(reader.GetAttribute(AT_MOUNTING));
                    if (reader.GetAttribute(AT_DINSIZE) != null)
                        DinSize = float.Parse(reader.GetAttribute(AT_DINSIZE), NumberFormatInfo.InvariantInfo);
                    // References are resolved by Id against the given list. Unknown ids are
                    // dropped, and a null list skips references altogether. Example: "r1 r9" with
                    // only r1 known adds r1 alone.
                    if (references != null)
                    {
                        string[] refIds = reader.GetAttribute(AT_REFERENCES)?.Split(' ');
                        if (refIds != null)
                        {
                            foreach (string refId in refIds)
                            {
                                ProductReference reference = references.FirstOrDefault(r => r.Id == refId);
                                if (reference != null)
                                    References.Add(reference);
                            }
                        }
                    }
                }
                else if (Product.ProductType == ProductType.Power)
                {
                    IsDeprecated = reader.GetAttribute(AT_DEPRECATED) == "true";
                }

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                        switch (reader.LocalName)
                        {
                            case EL_EXTENSION:
                                // The direct cast expects the extension that the constructor made
                                // for the product's bus type.
                                switch (reader.GetAttribute(AT_EXT_TYPE))
                                {
                                    case "SModeCatalogEntryExtension":
                                        var smodeExt = (SModeCatalogEntry)Extension;
                                        smodeExt.Read(reader.ReadSubtree());
                                        break;
                                    case "CBusCatalogEntryExtension":
                                        var cbusExt = (CBusCatalogEntry)Extension;
                                        cbusExt.Read(reader.ReadSubtree());
                                        break;
                                }
                                break;
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                break;
                        }
                }
            }
        }

        internal void ReadL10N(string lang, XmlReader reader)
        {
            var loc = new CatalogEntryL10N();
            loc.Read(lang, reader, this);
            Localizations.Add(lang, loc);
        }

        #endregion

        #region Writing XML

        /// <summary>
        /// Writes the entry's attributes and children into an already open element. When export is
        /// true, the extension is told so and localized strings are left out.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            if (Product.ProductType == ProductType.Bus)
            {
                writer.WriteAttributeString(AT_MODEL, Model);
                if (Icon != null)
                    writer.WriteAttributeString(AT_ICON, Icon.Id);
                writer.WriteAttributeString(AT_MOUNTING, ((int)Mounting).ToString());
                if (Mounting == Mounting.DIN)
                    writer.WriteAttributeString(AT_DINSIZE, DinSize.ToString(NumberFormatInfo.InvariantInfo));
                if (References.Count > 0)
                    writer.WriteAttributeString(AT_REFERENCES, string.Join(" ", References.Select(r => r.Id)));
                if (Extension != null)
                {
                    writer.WriteStartElement(EL_EXTENSION);
                    Extension.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
            else if (Product.ProductType == ProductType.Power && IsDeprecated)
            {
                writer.WriteAttributeString(AT_DEPRECATED, "true");
            }
            if (!export)
                WriteLocalizedItem(writer);
        }

        /// <summary>
        /// Writes the id and, if present, this language's texts.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            if (Localizations.ContainsKey(lang))
                Localizations[lang].Write(writer);
        }

        #endregion
    }
}
