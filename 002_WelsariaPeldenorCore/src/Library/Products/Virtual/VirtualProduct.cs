/*
 * Adds a free-text type to a Product and stores it as a single XML attribute. The type is required
 * by the IDataErrorInfo indexer. The catalog form writes only the extension marker, without the
 * type.
 */
using System.ComponentModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.Virtual
{
    public class VirtualProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        public const string EXT_TYPE = "VirtualProductExtension"; // Don't localize

        public Product Product { get; private set; }

        public string Type { get; set; }

        #region IModelObject Members

        public string Path
        {
            get { return Product.Path + "/virtual"; }
        }

        #endregion

        internal VirtualProduct()
        {

        }

        public VirtualProduct(Product prod)
        {
            Product = prod;
        }

        #region IExtension Members

        public void Clone(IExtension source)
        {
            VirtualProduct modExt = source as VirtualProduct;
            Type = modExt.Type;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region IProductVisitable Members

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion

        #region IDataErrorInfo Members

        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get
            {
                // Null, empty or whitespace-only Type is an error; every other column gives null.
                return columnName == "Type" && string.IsNullOrWhiteSpace(Type)
                        ? "Virtual: The type is mandatory"
                        : null;
            }
        }

        #endregion

        #region Serialization

        private const string AT_TYPE = "type";

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                // GetAttribute returns null when the attribute is absent, so Type stays null and
                // the indexer then reports it as missing.
                Type = reader.GetAttribute(AT_TYPE);
            }
        }

        public void Write(XmlWriter writer, bool export)
        {
            // The xsi:type marker and the plain type attribute share the local name "type" but
            // differ in namespace, so both can stand on the same element.
            writer.WriteAttributeString("xsi", AT_TYPE, "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
            writer.WriteAttributeString(AT_TYPE, Type);
        }

        #endregion

		#region Catalog Read/Write

		/// <summary>
		/// Writes only the extension marker; the Type value is not part of catalog output.
		/// </summary>
		public void WriteCatalog(XmlWriter writer)
        {
            writer.WriteAttributeString("xsi", AT_TYPE, "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
        }
        #endregion

    }
}
