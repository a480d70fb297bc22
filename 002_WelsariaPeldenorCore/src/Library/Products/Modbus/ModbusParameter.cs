using Welsaria.Peldenor.Core.Library.Commons;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Modbus
{
    //******************************************************************
    /// <summary>
    /// Modeling of the Modbus configuration of a product or channel parameter.
    /// </summary>
    public class ModbusParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region Class attributes
        //------------------------------------------------------------------
        // ATTRIBUTES
        private string busId;
        //------------------------------------------------------------------

        #endregion Class attributes

        #region Properties

        /// <summary>
        /// The product or channel for the Modbus configuration.
        /// </summary>
        public IModelObject ProductOrChannel { get; private set; }
        //------------------------------------------------------------------
        /// <summary>
        /// The parameter.
        /// </summary>
        public Parameter Parameter { get; set; }
        //------------------------------------------------------------------
        /// <summary>
        /// The bus ID.
        /// </summary>
        public string BusId 
        { 
            get 
            { 
                return busId; 
            }
            set 
            {
                // String comparison is by value, so PropertyChanged is raised only when the text
                // actually changes.
                if (busId!=value)
                {
                    busId = value;
                    OnPropertyChanged("BusId");
                }
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// The path to this configuration object.
        /// </summary>
        public string Path { get { return ProductOrChannel.Path + "/modbus/param[" + Parameter.Id + "]"; } }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Creates a new Modbus parameter.
        /// </summary>
        /// <param name="productOrChannel"></param>
        public ModbusParameter(IModelObject productOrChannel)
        {
            ProductOrChannel = productOrChannel;
        }

        #endregion Constructor

        #region Operations

        /// <summary>
        /// Clones the source object into this one.
        /// </summary>
        /// <param name="source"></param>
        internal void Clone(ModbusParameter source)
        {   // clone bus ID
            BusId = source.BusId;
            // For a product owner, the parameter is looked up by Id in that product's own list, so
            // the clone points at the target's object. It becomes null if no Id matches. If
            // source.Parameter is null, this throws NullReferenceException.
            if (ProductOrChannel is Product)
                // get same object
                Parameter = ((Product)ProductOrChannel).Parameters.FirstOrDefault(i => i.Id == source.Parameter.Id);
            else
                // clone parameter--generic parameter work with this
                Parameter = source.Parameter;
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Lets the given visitor visit this model object. 
        /// </summary>
        /// <param name="visitor">the visitor who is welcome to visit this model object</param> 
        public void Accept(IProductVisitor visitor)
        { 
            // This is a leaf with no children, so the visitor's result is ignored.
            visitor.Visit(this);
        }

        #endregion Operations

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion INotifyPropertyChanged Members

        #region IDataErrorInfo Members

        public string Error { get { return ""; } }
        //------------------------------------------------------------------
        public string this[string columnName]
        {
            get
            {
                // The cases must match the bound property names exactly. Any other name reports no
                // error.
                switch (columnName)
                {
                    case "Parameter":
                        if (Parameter == null)
                            return "Modbus: The parameter is mandatory";
                        break;
                    case "BusId":
                        if (string.IsNullOrWhiteSpace(BusId))
                            return "Modbus: The bus ID is mandatory";
                        break;
                }
                return null;
            }
        }

        #endregion IDataErrorInfo Members

        #region I/O
        //------------------------------------------------------------------
        private const string AT_ID = "id";
        private const string AT_BUS_ID = "busId";
        //------------------------------------------------------------------
        /// <summary>
        /// Reads the bus ID for this product or channel's parameter,
        /// from the given reader.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="parameters">the available generic parameters</param>
        internal void Read(XmlReader reader, ICollection<Parameter> parameters)
        {
            using (reader)
            {
                reader.MoveToContent();
                // Unlike the datapoint reader, an unknown or missing id leaves Parameter null
                // instead of throwing. Callers skip such entries.
                Parameter = parameters.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
                BusId = reader.GetAttribute(AT_BUS_ID);
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Writes this parameter configuration to the given XML writer.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="export"></param>
        internal void Write(XmlWriter writer, bool export)
        {
            // id
            writer.WriteAttributeString(AT_ID, Parameter?.Id);
            // A blank bus ID is left out, so it reads back as null.
            if (!string.IsNullOrWhiteSpace(BusId))
                writer.WriteAttributeString(AT_BUS_ID, BusId);
        }

        #endregion I/O
    }
}
