/*
 * Holds a TP1 power supply's power and auxiliary power as an extension of a Product and stores
 * both as XML attributes. Power is required and always written, while the auxiliary power is
 * optional on both read and write. The catalog methods reuse the same Read and Write, so catalog
 * and project data share one format.
 */
using System.ComponentModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply
{
    public class Tp1PowerSupplyProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        public const string EXT_TYPE = "Tp1PowerSupplyProductExtension"; // Don't localize

        public Product Product { get; private set; }

        public int Power { get; set; }

        public int AuxPower { get; set; }

        #region IModelObject Members

        public string Path
        {
            get { return Product.Path + "/tp1PowerSupply"; }
        }

        #endregion

        internal Tp1PowerSupplyProduct()
        {

        }

        public Tp1PowerSupplyProduct(Product prod)
        {
            Product = prod;
        }

        #region IExtension Members

        public void Clone(IExtension source)
        {
            Tp1PowerSupplyProduct tp1Ext = source as Tp1PowerSupplyProduct;
            Power = tp1Ext.Power;
            AuxPower = tp1Ext.AuxPower;
        }

        #endregion

        #region IProductVisitable Members

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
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
                // Only Power is checked: a value of 0 is an error, and every other column gives
                // null.
                return columnName == "Power" && Power == 0
                        ? "TP1 Power Supply: The power is mandatory"
                        : null;
            }
        }

        #endregion

        #region Serialization

        private const string AT_POWER = "power";
        private const string AT_AUXPOWER = "auxPower";

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                // int.Parse throws when the power attribute is missing or not an integer.
                Power = int.Parse(reader.GetAttribute(AT_POWER));
                // Without an auxPower attribute AuxPower keeps its current value, which is 0 on a
                // new object.
                if (reader.GetAttribute(AT_AUXPOWER) != null)
                    AuxPower = int.Parse(reader.GetAttribute(AT_AUXPOWER));
            }
        }

        public void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
            writer.WriteAttributeString(AT_POWER, Power.ToString());
            // Values of 0 or below are not written, so after a reload they come back as 0; for
            // example AuxPower -5 is saved as nothing and read back as 0.
            if (AuxPower > 0)
                writer.WriteAttributeString(AT_AUXPOWER, AuxPower.ToString());
        }

        internal void ReadCatalog(XmlReader reader)
        {
            Read(reader);
        }

        /// <summary>
        /// Uses the export form of Write, so catalog output has the same attributes as a project.
        /// </summary>
        public void WriteCatalog(XmlWriter writer)
        {
            Write(writer, true);
        }

        #endregion
    }
}
