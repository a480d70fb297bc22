using Welsaria.Peldenor.Core.Library.ProductCategories.L10N;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ProductCategories
{
    /// <summary>
    /// Represents a product category.
    /// </summary>
    /// <seealso cref="LocalizedItem"/>
    /// <seealso cref="IOrdered"/>
    /// <seealso cref="IProductCategoryVisitable"/>
    /// <seealso cref="IWithLocalizations"/>
    [DebuggerDisplay("{Id}")]
    public class ProductCategory : LocalizedItem, IOrdered, IProductCategoryVisitable, IWithLocalizations
    {
        private const string AT_ID = "id";
        private const string AT_ORDER = "order";

        private string m_id;
        private int m_order;
        private const string EL_CATEGORY = "category";

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public string Id
        {
            get { return m_id; }
            internal set
            {
                if (value != m_id)
                {
                    m_id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Gets the order.
        /// </summary>
        public int Order
        {
            get { return m_order; }
            set
            {
                if (value != m_order)
                {
                    m_order = value;
                    OnPropertyChanged("Order");
                }
            }
        }

        /// <summary>
        /// Gets the parent (if any)
        /// </summary>
        public ProductCategory Parent { get; private set; }

        /// <summary>
        /// Gets the subcategories
        /// </summary>
        public ObservableCollection<ProductCategory> SubCategories { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        internal ProductCategory()
        {
            this.SubCategories = new ObservableCollection<ProductCategory>();
        }

        /// <summary>
        /// Determines if the product category has the specified category in its children.
        /// </summary>
        /// <param name="id">the category id</param>
        /// <returns>true if the category has the specified subcategory</returns>
        public bool HasSubCategory(string id)
        {
            // Depth-first search over the whole subtree, not just direct children. This category's
            // own id is not matched.
            foreach (ProductCategory sub in this.SubCategories)
            {
                if (sub.Id == id)
                {
                    return true;
                }
                if (sub.HasSubCategory(id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds specified category as sub category
        /// </summary>
        /// <param name="sub">the category to add</param>
        internal void AddSubCategory(ProductCategory sub)
        {
            // Detaching from the previous parent first keeps a category in at most one
            // SubCategories list. Adding it again to the same parent moves it to the end.
            if (sub.Parent != null)
            {
                sub.Parent.RemoveSubCategory(sub);
            }
            this.SubCategories.Add(sub);
            sub.Parent = this;
        }

        /// <summary>
        /// Removes the specified subcategory from this one
        /// </summary>
        /// <param name="sub">the subcategory</param>
        internal void RemoveSubCategory(ProductCategory sub)
        {
            this.SubCategories.Remove(sub);
            sub.Parent = null;
        }

        #region IProductCategoryVisitable impl
        /// <summary>
        /// Accept visiting to hierarchy of product categories.
        /// </summary>
        /// <param name="visitor">the visitor</param>
        public void Accept(IProductCategoryVisitor visitor)
        {
            visitor.Visit(this);
            foreach (ProductCategory sub in this.SubCategories)
            {
                sub.Accept(visitor);
            }
        }
        #endregion

        #region IWithLocalization impl
        internal bool HasLocalization(string lang)
        {
            // True also when only a descendant has the language, so ancestors are written out to
            // reach it.
            return this.Localizations.Keys.Any(l => l == lang) || this.SubCategories.Any(c => c.HasLocalization(lang));
        }

        /// <summary>
        /// Gets the supported languages
        /// </summary>
        /// <returns>the supported languages</returns>
        public IEnumerable<string> GetSupportedLanguages()
        {
            // Union of this category's languages and those of every descendant, without
            // duplicates.
            HashSet<string> res = new HashSet<string>();
            // set langs from our L10n
            res.UnionWith(this.Localizations.Keys);
            // gather supported langs from children
            res.UnionWith(this.SubCategories.SelectMany(r => r.GetSupportedLanguages()));
            return res;
        }
        #endregion

        /// <summary>
        /// Determines if the specified instance is equal to this one
        /// </summary>
        /// <param name="obj">the tested object</param>
        /// <returns>true if product categories have the same id</returns>
        public override bool Equals(object obj)
        {
            ProductCategory objAsPart = obj as ProductCategory;
            // Equality is by Id only; parent, order and localizations are ignored.
            return objAsPart != null && objAsPart.Id == this.Id;
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>the hashcode</returns>
        public override int GetHashCode()
        {
            // The hash code is the hash code of the string variable (for equality)
            if (this.Id == null)
                return base.GetHashCode();
            return this.Id.GetHashCode();
        }

        #region IDataErrorInfo impl, to help user while editing
        /// <summary>
        /// Unused implicit member of IDataErrorInfo
        /// </summary>
        public string Error => "";

        /// <summary>
        /// Indexer on properties to get error (from IDataErrorInfo interface).
        /// </summary>
        /// <param name="columnName">the property name</param>
        /// <returns>the error associated with the property</returns>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(Id):
                        // Checks run in order and only the first problem is reported. Null means
                        // the property is valid.
                        if (string.IsNullOrWhiteSpace(this.Id))
                        {
                            return "The Id is mandatory";
                        }
                        if (this.Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        if (this.Id.EndsWith(".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case nameof(Order):
                        // Zero counts as unset, so any non-zero order is accepted.
                        if (this.Order == 0)
                        {
                            return "The order is mandatory";
                        }
                        break;
                    case "Label":
                        if (!ValidateLocalizedString("label"))
                        {
                            return "The label is mandatory";
                        }
                        break;
                }
                return null;
            }
        }
        #endregion

        #region INotifyPropertyChanged impl
        /// <summary>
        /// The event that can be listened to receive change notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies a property change.
        /// </summary>
        /// <param name="name">the property name</param>
        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first avoids a null call if the last handler unsubscribes
            // between the check and the call.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Import/Export
        /// <summary>
        /// this method should progressively read (to avoid storing all XML document into memory) using passed stream.
        /// </summary>
        /// <param name="reader">the opened XML reader</param>
        internal void Read(XmlReader reader)
        {
            // The reader is owned and disposed here. Callers pass a ReadSubtree reader positioned
            // before the category element.
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
                // The order attribute is mandatory. A missing value throws ArgumentNullException
                // and a non-integer one throws FormatException.
                this.Order = Int32.Parse(reader.GetAttribute(AT_ORDER));
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_CATEGORY:
                                ProductCategory subCat = new ProductCategory();
                                subCat.Read(reader.ReadSubtree());
                                // Nested categories are read recursively and attached with their
                                // Parent set.
                                this.AddSubCategory(subCat);
                                break;
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                break;
                        }
                    }
                }
            }
        }

        internal void ReadL10N(String lang, XmlReader reader)
        {
            ProductCategoryL10N loc = new ProductCategoryL10N();

            // Sub-category localizations are read and stored inside this call. They are kept even
            // when this category's own localization turns out empty and is dropped.
            loc.Read(lang, reader, this);
            if (!loc.IsEmpty)
            {
                this.Localizations.Add(lang, loc);
            }
        }

        internal void Write(XmlWriter writer, bool export)
        {
            // Attributes must come before the child elements written below, as XmlWriter accepts
            // no attributes after content.
            writer.WriteAttributeString(AT_ID, this.Id);
            writer.WriteAttributeString(AT_ORDER, this.Order.ToString());
            foreach (ProductCategory sub in this.SubCategories)
            {
                writer.WriteStartElement(EL_CATEGORY);
                sub.Write(writer, export);
                writer.WriteEndElement();
            }
            // Export output leaves out localized strings and keeps only ids, orders and the
            // hierarchy.
            if (!export)
            {
                WriteLocalizedItem(writer);
            }
        }

        internal void WriteL10N(String lang, XmlWriter writer)
        {
            // The id is written even without a localization for this category, so readers can
            // follow the path by id to localized descendants.
            writer.WriteAttributeString(AT_ID, this.Id);
            this.Localizations.TryGetValue(lang, out AbstractL10N temp);
            if (temp != null)
            {
                temp.Write(writer);
            }
            foreach (ProductCategory sub in this.SubCategories)
            {
                if (sub.HasLocalization(lang))
                {
                    writer.WriteStartElement(EL_CATEGORY);
                    sub.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
        } 
        #endregion
    }
}
