/*
 * Holds an auxiliary power supply's power and supply type as an extension of a Product, and moves
 * both to and from XML attributes. The public constructor ties the extension to its Product and
 * presets the type; Read later overwrites both values from an element. Write and WriteCatalog emit
 * the same attributes. Validation is per property through the IDataErrorInfo indexer, while Error
 * stays empty.
 */
using System.ComponentModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply
{
    public class AuxiliaryPowerSupplyProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        /// <summary>
        /// Written as the xsi:type value of the extension element, which is how the element is
        /// tagged as this extension kind.
        /// </summary>
        public const string EXT_TYPE = "AuxiliaryPowerSupplyProductExtension"; // Don't localize

        public Product Product { get; private set; }

        public int Power { get; set; }

        public AuxiliaryPowerSupplyType Type { get; set; }

        #region IModelObject Members

        public string Path
        {
            get { return Product.Path + "/auxiliaryPowerSupply"; }
        }

        #endregion

        internal AuxiliaryPowerSupplyProduct()
        {

        }

        public AuxiliaryPowerSupplyProduct(Product prod)
        {
            Product = prod;
            // New extensions start as _24VDC, so the Type check in the indexer passes until
            // someone sets None.
            Type = AuxiliaryPowerSupplyType._24VDC;
        }

        #region IExtension Members

        public void Clone(IExtension source)
        {
            AuxiliaryPowerSupplyProduct auxExt = source as AuxiliaryPowerSupplyProduct;
            Power = auxExt.Power;
            Type = auxExt.Type;
        }

        #endregion

        #region IProductVisitable Members

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Starts with an empty handler so OnPropertyChanged can raise the event without a null
        /// check.
        /// </summary>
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

        /// <summary>
        /// Gives an error text for Power when it is 0 and for Type when it is None; any other
        /// column, or a valid value, gives null, meaning no error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Power":
                        return Power == 0 ? "Auxiliary Power Supply: The power is mandatory" : null;
                    case "Type":
                        return Type == AuxiliaryPowerSupplyType.None ? "Auxiliary Power Supply: The type is mandatory" : null;
                }
                return null;
            }
        }

        #endregion

        #region Serialization

        private const string AT_POWER = "power";
        private const string AT_TYPE = "type";

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                // int.Parse throws when the power attribute is missing or not a whole number, so
                // every stored element must carry it.
                Power = int.Parse(reader.GetAttribute(AT_POWER));

                int type;
                // A missing or unparsable type attribute leaves type at 0, and 0 maps to _24VAC;
                // for example type="3" becomes the enum member whose value is 3.
                int.TryParse(reader.GetAttribute(AT_TYPE), out type);
                Type = type != 0 ? (AuxiliaryPowerSupplyType)type : AuxiliaryPowerSupplyType._24VAC;
            }
        }

        public void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString("xsi", AT_TYPE, "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
            writer.WriteAttributeString(AT_POWER, Power.ToString());
            // The enum is stored as its integer value, the form that Read parses back.
            writer.WriteAttributeString(AT_TYPE, ((int)Type).ToString());
        }

        internal void ReadCatalog(XmlReader reader)
        {
            Read(reader);
        }

        public void WriteCatalog(XmlWriter writer)
        {
            Write(writer, true);
        }

        #endregion
    }
}
