using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ProductCategories.L10N;

namespace Welsaria.Peldenor.Core.Library.ProductCategories
{
    /// <summary>
    /// Product category. A <see cref="ProductCategoryLib"/> is a tree of categories.
    /// </summary>
    public class ProductCategory : LocalizedItem, IOrdered, IProductCategoryVisitable, IWithLocalizations
    {

        // attribute tags
        private const String AT_ID = "id";
        private const String AT_ORDER = "order";

        // element tags
        private const String EL_CATEGORY = "category";

        /// <summary>
        /// the id
        /// </summary>
        private String m_id;

        /// <summary>
        /// The ID of the product category
        /// </summary>
        public String Id
        {
            get { return m_id; }
            internal set
            {
                // Change notification is raised only when the value really changes.
                if (value != m_id)
                {
                    m_id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// the order in which it should be displayed
        /// </summary>
        private int m_order;

        /// <summary>
        /// The order in which it should be displayed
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
        /// The parent of this category; can be <c>null</c> if <see cref="Library"/> is not <c>null</c>
        /// </summary>
        public ProductCategory Parent { get; private set; }

        /// <summary>
        /// The collection of sub-categories
        /// </summary>
        public ObservableCollection<ProductCategory> SubCategories { get; private set; }

        /// <summary>
        /// Private constructor. It is created internally to ensure a valid hierarchy ca be constructed.
        /// </summary>
        internal ProductCategory()
        {
            SubCategories = new ObservableCollection<ProductCategory>();
        }

        /// <summary>
        /// Tells if the category has the argument as a sub-category, either directly or indirectly
        /// </summary>
        /// <param name="id">the product category id to look for</param>
        /// <returns><c>true</c> if the category has that reference as a sub-category</returns>
        public bool HasSubCategory(String id)
        {
            // Searches depth-first over the whole subtree. The category's own Id is not compared.
            foreach (ProductCategory cat in SubCategories)
            {
                if (cat.Id == id)
                    return true;
                if (cat.HasSubCategory(id))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a sub-category; if it has a parent, it will be removed from it.
        /// </summary>
        /// <param name="sub">the sub-category</param>
        internal void AddSubCategory(ProductCategory sub)
        {
            // Detaching first keeps a category in a single parent's list. Adding an existing child
            // again moves it to the end.
            if (sub.Parent != null)
                sub.Parent.RemoveSubCategory(sub);
            SubCategories.Add(sub);
            sub.Parent = this;
        }

        /// <summary>
        /// Removes a sub-category; if it's not a child, nothing happens.
        /// </summary>
        /// <param name="sub">the sub-category</param>
        internal void RemoveSubCategory(ProductCategory sub)
        {
            SubCategories.Remove(sub);
            sub.Parent = null;
        }

        /// <see cref="IProductCategoryVisitable.Accept(IProductCategoryVisitor)"/>
        public void Accept(IProductCategoryVisitor visitor)
        {
            // Pre-order: the visitor sees a category before any of its subcategories.
            visitor.Visit(this);
            foreach (ProductCategory sub in SubCategories)
                sub.Accept(visitor);
        }

        internal bool HasLocalization(string lang)
        {
            // True when this category or any descendant has the language, so ancestors of a
            // localized subcategory are written too.
            return Localizations.Keys.Any(l => l == lang) || SubCategories.Any(c => c.HasLocalization(lang));
        }

        public IEnumerable<String> GetSupportedLanguages()
        {
            // The set merges the languages of the whole subtree without duplicates.
            HashSet<String> langs = new HashSet<string>();
            langs.UnionWith(Localizations.Keys);
            langs.UnionWith(SubCategories.SelectMany(r => r.GetSupportedLanguages()));
            return langs;
        }

        /// <summary>
        /// If the ID is the same
        /// </summary>
        /// <param name="obj">the other item</param>
        /// <returns><c>true</c> if the IDs are the same</returns>
        public override bool Equals(object obj)
        {
            // Equality depends only on Id, so two categories in different branches with the same
            // Id are equal.
            ProductCategory cat = obj as ProductCategory;
            return cat != null && cat.Id == Id;
        }

        /// <summary>
        /// The hash code of the ID
        /// </summary>
        /// <returns>the id hash code</returns>
        public override int GetHashCode()
        {
            return Id == null ? base.GetHashCode() : Id.GetHashCode();
        }

        /// <summary>
        /// Data validation error
        /// </summary>
        public string Error
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Actual data validation according to the property's name
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName] {
            get {
                switch (columnName)
                {
                    case "Id":
                        // Example: an Id of "a.changeme" passes the empty and space checks but is
                        // rejected as still needing a change.
                        if (String.IsNullOrWhiteSpace(Id))
                            return "The Id is mandatory";
                        else if (Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        else if (Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;
                    case "Order":
                        // Zero counts as unset, so a valid order is non-zero.
                        if (Order == 0)
                            return "The order is mandatory";
                        break;
                    case "Label":
                        if (!ValidateLocalizedString("label"))
                            return "The label is mandatory";
                        break;
                }
                // Null means the property passed validation.
                return null;
            }
        }

        /// <summary>
        /// Event for <see cref="INotifyPropertyChanged"/> implementation.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="name">the changed property name</param>
        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Reads attributes and sub-categories. Note that the <see cref="ProductCategory"/> needs to 
        /// be initialized
        /// </summary>
        /// <param name="reader">the entity reader</param>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                // Int32.Parse throws when the order attribute is missing or is not an integer.
                // ProductCategoryLib.Parse then wraps the error with its position.
                Order = Int32.Parse(reader.GetAttribute(AT_ORDER));

                while (reader.Read())
                    if (reader.IsStartElement())
                        switch (reader.LocalName)
                        {
                            case EL_CATEGORY:
                                // Each nested category is read recursively from its own subtree,
                                // then attached with this category as its parent.
                                ProductCategory cat = new ProductCategory();
                                cat.Read(reader.ReadSubtree());
                                AddSubCategory(cat);
                                break;
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                break;
                        }
            }
        }

        internal void ReadL10N(String lang, XmlReader reader)
        {
            ProductCategoryL10N l10 = new ProductCategoryL10N();
            l10.Read(lang, reader, this);
            // Empty localizations are not stored, so HasLocalization stays false for a language
            // with no text.
            if (!l10.IsEmpty)
                Localizations.Add(lang, l10);
        }

        /// <summary>
        /// With export set, the localized strings are left out and only ids, orders and structure
        /// are written.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            // write attributes
            writer.WriteAttributeString(AT_ID, Id);
            // Attributes must precede the subcategory elements, because XmlWriter cannot add
            // attributes after child content.
            writer.WriteAttributeString(AT_ORDER, Order.ToString());

            // write subs
            foreach (ProductCategory sub in SubCategories)
            {
                writer.WriteStartElement(EL_CATEGORY);
                sub.Write(writer, export);
                writer.WriteEndElement();
            }

            // the localized items
            if (!export)
                WriteLocalizedItem(writer);
        }

        internal void WriteL10N(String lang, XmlWriter writer)
        {
            // write attributes
            writer.WriteAttributeString(AT_ID, Id);

            // the localization
            AbstractL10N l10;
            // A category may lack this language yet still be written as an ancestor of one that
            // has it. In that case only its id is emitted.
            Localizations.TryGetValue(lang, out l10);
            if (l10 != null)
                l10.Write(writer);

            // write subs
            foreach (ProductCategory sub in SubCategories)
                if (sub.HasLocalization(lang))
                {
                    writer.WriteStartElement(EL_CATEGORY);
                    sub.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
        }
    }
}
