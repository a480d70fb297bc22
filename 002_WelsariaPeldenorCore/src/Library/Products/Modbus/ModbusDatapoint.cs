using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Modbus
{
    //******************************************************************
    /// <summary>
    /// Modeling of the Modbus configuration of a channel datapoint.
    /// </summary>
    public class ModbusDatapoint : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region Class attributes
        //------------------------------------------------------------------
        // ATTRIBUTES
        private string busId;
        //------------------------------------------------------------------

        #endregion Class attributes

        #region Properties

        /// <summary>
        /// The channel for the Modbus configuration.
        /// </summary>
        public Channel Channel { get; private set; }
        //------------------------------------------------------------------
        /// <summary>
        /// The datapoint.
        /// </summary>
        public Datapoint Datapoint { get; set; }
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
                if (busId != value)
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
        public string Path { get { return Channel.Path + "/modbus/datapoint[" + Datapoint.Id + "]"; } }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Creates a new Modbus datapoint.
        /// </summary>
        /// <param name="chan"></param>
        public ModbusDatapoint(Channel chan)
        {
            Channel = chan;
        }

        #endregion Constructor

        #region Operations

        /// <summary>
        /// Clones the source object into this one.
        /// </summary>
        /// <param name="source"></param>
        internal void Clone(ModbusDatapoint source)
        {   // clone bus ID
            // BusId goes through the setter and raises PropertyChanged. Datapoint is a plain
            // auto-property and raises nothing.
            BusId = source.BusId;
            // clone datapoint--datapoints are NEVER created, 
            // so no chance to do a deep clone--use the same object
            Datapoint = source.Datapoint;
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
                    case "Datapoint":
                        if (Datapoint == null)
                            return "Modbus: The datapoint is mandatory";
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
        /// Reads the bus ID for this channel's datapoint,
        /// from the given reader.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="datapoints">the available channel datapoints</param>
        internal void Read(XmlReader reader, ICollection<Datapoint> datapoints)
        {
            // The reader is disposed on exit, so the caller must pass a reader it does not reuse.
            using (reader)
            {
                reader.MoveToContent();
                // First throws InvalidOperationException when no datapoint has the id. An absent
                // id attribute gives null, which matches only an item whose Id is null.
                Datapoint = datapoints.First(i => i.Id == reader.GetAttribute(AT_ID));
                // A missing busId attribute sets BusId to null.
                BusId = reader.GetAttribute(AT_BUS_ID);
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Writes this datapoint configuration to the given XML writer.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="export"></param>
        internal void Write(XmlWriter writer, bool export)
        {
            // id
            writer.WriteAttributeString(AT_ID, Datapoint.Id);
            // A blank bus ID is left out, so it reads back as null.
            if (!string.IsNullOrWhiteSpace(BusId))
                writer.WriteAttributeString(AT_BUS_ID, BusId);
        }

        #endregion I/O
    }
}
