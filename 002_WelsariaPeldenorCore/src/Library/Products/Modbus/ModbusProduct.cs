/*
 * Adds Modbus data to a Product: a bus id, the baud rates, parities and duplex modes the product
 * supports, a smartlink flag, and one ModbusParameter for each of the product's configurable
 * parameters. The public constructor subscribes to the product's parameter collection, so adding
 * or removing a product parameter keeps Parameters in step. Read fills the object from XML and
 * merges parameter elements into entries that already exist. Write derives the supported lists
 * from the product's list parameters rather than from the Supported collections. Validation is
 * skipped for products tagged "dummy".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.Modbus
{
    public class ModbusProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        /// <summary>
        /// Ids of the product parameters whose list items define the supported serial settings,
        /// used by both validation and Write.
        /// </summary>
        internal const string PARAM_BAUD_RATE = "baud-rate";
        internal const string PARAM_PARITY = "parity";
        internal const string PARAM_DUPLEX = "duplex";

        public const string EXT_TYPE = "ModbusProductExtension"; // Don't localize

        public Product Product { get; private set; }

        public string BusId { get; set; }

        public ObservableCollection<int> SupportedBaudRates { get; private set; }

        public ObservableCollection<string> SupportedParities { get; private set; }

        public ObservableCollection<string> SupportedDuplex { get; private set; }

        public bool IsSmartlink { get; set; }

        /// <summary>
        /// Holds at most one entry per product Parameter while Read and the collection handler are
        /// the only writers, because Read merges by Parameter.
        /// </summary>
        public ObservableCollection<ModbusParameter> Parameters { get; private set; }

        #region IModelObject Members

        public string Path
        {
            get { return Product.Path + "/modbus"; }
        }

        #endregion

        protected string ExtensionType
        {
            get { return EXT_TYPE; }
        }

        /// <summary>
        /// Creates the collections empty; this constructor alone leaves Product unset and hooks no
        /// events.
        /// </summary>
        internal ModbusProduct() 
		{
			Parameters = new ObservableCollection<ModbusParameter>();
            SupportedBaudRates = new ObservableCollection<int>();
            SupportedParities = new ObservableCollection<string>();
            SupportedDuplex = new ObservableCollection<string>();
        }

        public ModbusProduct(Product prod) : this()
        {
            Product = prod;
            // From here on every Add or Remove on the product's parameters is mirrored into
            // Parameters by ProductParameters_CollectionChanged.
            Product.Parameters.CollectionChanged += new NotifyCollectionChangedEventHandler(ProductParameters_CollectionChanged);
        }

        #region IExtension Members

        /// <summary>
        /// Appends the source's lists to this object's collections, so they hold copies of the
        /// source values only when they start empty.
        /// </summary>
        public void Clone(IExtension source)
        {
            ModbusProduct modExt = source as ModbusProduct;
            BusId = modExt.BusId;
            foreach (int bitRate in modExt.SupportedBaudRates)
            {
                SupportedBaudRates.Add(bitRate);
            }
            foreach (string parity in modExt.SupportedParities)
            {
                SupportedParities.Add(parity);
            }
            foreach (string duplex in modExt.SupportedDuplex)
            {
                SupportedDuplex.Add(duplex);
            }
            IsSmartlink = modExt.IsSmartlink;

            foreach (ModbusParameter param in modExt.Parameters)
            {
                // Each copy is bound to this object's Product, not the source's, and gets its
                // values from the source parameter through Clone.
                ModbusParameter clone = new ModbusParameter(Product);
                Parameters.Add(clone);
                clone.Clone(param);
            }
        }

        #endregion

        /// <summary>
        /// Only Add and Remove actions change Parameters; on Add only configurable parameters get a
        /// ModbusParameter, and on Remove the entry wrapping that Parameter, if any, is dropped.
        /// </summary>
        private void ProductParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Parameter param in e.NewItems)
                    {
                        if (param.IsConfigurable)
                        {
                            ModbusParameter mbParam = new ModbusParameter(Product) { Parameter = param };
                            Parameters.Add(mbParam);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Parameter param in e.OldItems)
                    {
                        ModbusParameter mbParam = Parameters.FirstOrDefault(p => p.Parameter == param);
                        if (mbParam != null)
                            Parameters.Remove(mbParam);
                    }
                    break;
            }
        }

        #region IProductVisitable Members

        /// <summary>
        /// The parameters are visited only when the visitor's Visit returns true for this object.
        /// </summary>
        public void Accept(IProductVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (ModbusParameter param in Parameters)
                {
                    param.Accept(visitor);
                }
            }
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
                // A product tagged "dummy" reports no Modbus errors for any property.
                if (!Product.HasTag("dummy"))
                {
                    switch (columnName)
                    {
                        case "BusId":
                            return string.IsNullOrWhiteSpace(BusId)
                                    ? "Modbus: The Bus Id is mandatory"
                                    : null;
                        case "SupportedBaudRates":
                            return GetSupportedSerialError(PARAM_BAUD_RATE);
                        case "SupportedParities":
                            return GetSupportedSerialError(PARAM_PARITY);
                        case "SupportedDuplex":
                            return GetSupportedSerialError(PARAM_DUPLEX);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns an error when the product has no parameter with the given id or that parameter's
        /// type has no list parameter; for "baud-rate" the text reads "Modbus: The baud-rate
        /// parameter is mandatory in the product".
        /// </summary>
        private string GetSupportedSerialError(string paramId)
        {
            Parameter param = Product.Parameters.FirstOrDefault(p => p.Id == paramId) as Parameter;
            return param is null || param.Type?.ListParameter is null
                    ? String.Format("Modbus: The {0} parameter is mandatory in the product", paramId)
                    : null;
        }

        #endregion

        #region Serialization

        private const string AT_BUS_ID = "busId";

        private const string AT_SMARTLINK = "smartlink";

        private const string AT_BAUD_RATES = "baudRates";

        private const string AT_PARITIES = "parities";

        private const string AT_DUPLEX = "duplex";

        private const string EL_PARAMETER = "parameter";

        internal void Read(XmlReader reader, ICollection<Parameter> parameters)
        {
            // The reader is disposed when this method returns, so the caller must not use it
            // again.
            using (reader)
            {
                reader.MoveToContent();

                BusId = reader.GetAttribute(AT_BUS_ID);

                // Attributes hold space-separated lists, for example baudRates="9600 19200" adds
                // 9600 and 19200; each baud-rate token must be an integer or int.Parse throws, and
                // a missing attribute adds nothing.
                string[] bitRates = reader.GetAttribute(AT_BAUD_RATES)?.Split(' ');
                if (bitRates != null)
                {
                    foreach (string bitRate in bitRates)
                    {
                        SupportedBaudRates.Add(int.Parse(bitRate));
                    }
                }
                string[] parities = reader.GetAttribute(AT_PARITIES)?.Split(' ');
                if (parities != null)
                {
                    foreach (string parity in parities)
                    {
                        SupportedParities.Add(parity);
                    }
                }
                string[] duplex = reader.GetAttribute(AT_DUPLEX)?.Split(' ');
                if (duplex != null)
                {
                    foreach (string dplx in duplex)
                    {
                        SupportedDuplex.Add(dplx);
                    }
                }

                // Only the exact text "true" sets the flag; "True", "1" or a missing attribute
                // give false.
                IsSmartlink = reader.GetAttribute(AT_SMARTLINK) == "true";

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_PARAMETER:
                                {
                                    ModbusParameter prm = new ModbusParameter(Product);
                                    // The subtree is matched against the given product parameters;
                                    // when no match is found Parameter stays null and the element
                                    // is skipped.
                                    prm.Read(reader.ReadSubtree(), parameters);
                                    if (prm.Parameter != null)
                                    {
                                        // We need to merge the Bus Ids
                                        ModbusParameter exist = Parameters.FirstOrDefault(p => p.Parameter == prm.Parameter);
                                        // An entry created earlier for the same Parameter, for
                                        // example by the collection handler, keeps its object and
                                        // only takes the read BusId, so no duplicate is added.
                                        if (exist == null)
                                            Parameters.Add(prm);
                                        else
                                            exist.BusId = prm.BusId;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        public void Write(XmlWriter writer, bool export)
        {
            // Marks the element with the extension type so it can be told apart from other product
            // extensions.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);
            if (!string.IsNullOrWhiteSpace(BusId))
            {
                writer.WriteAttributeString(AT_BUS_ID, BusId);
            }

            // The supported baud rates are written from the product parameter's list item values,
            // so the Supported collections themselves are not saved; the attribute is left out
            // when the parameter or its list is missing.
            Parameter product_param = Product.Parameters.FirstOrDefault(p => p.Id == PARAM_BAUD_RATE) as Parameter;
            if (product_param?.Type?.ListParameter != null)
            {
                string bitRates = string.Join(" ", product_param.Type.ListParameter.Items.Select(i => i.Value));
                writer.WriteAttributeString(AT_BAUD_RATES, bitRates);
            }

            product_param = Product.Parameters.FirstOrDefault(p => p.Id == PARAM_PARITY);
            if (product_param?.Type?.ListParameter != null)
            {
                string parities = string.Join(" ", product_param.Type.ListParameter.Items.Select(i => i.Value));
                writer.WriteAttributeString(AT_PARITIES, parities);
            }

            product_param = Product.Parameters.FirstOrDefault(p => p.Id == PARAM_DUPLEX);
            if (product_param?.Type?.ListParameter != null)
            {
                string duplex = string.Join(" ", product_param.Type.ListParameter.Items.Select(i => i.Value));
                writer.WriteAttributeString(AT_DUPLEX, duplex);
            }

            if (IsSmartlink)
            {
                writer.WriteAttributeString(AT_SMARTLINK, "true");
            }

            foreach (ModbusParameter param in Parameters)
            {
                // Parameters with a blank BusId are not written, so after a save and reload only
                // entries that had a bus id come back from XML.
                if (!string.IsNullOrWhiteSpace(param.BusId))
                {
                    writer.WriteStartElement(EL_PARAMETER);
                    param.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
        }

		#endregion

		#region Catalog Read/Write

		/// <summary>
		/// Catalog output carries only the extension type, without bus id, lists or parameters.
		/// </summary>
		public void WriteCatalog(XmlWriter writer)
        {
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);
        }

        #endregion

    }
}
