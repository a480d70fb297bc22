/*
 * Maps one channel datapoint to a Zigbee bus ID and raises a change notification when the bus ID
 * changes. ZigbeeChannel creates one per datapoint of the channel type, fills bus IDs from XML
 * through Read and writes them back through Write; the indexer reports a missing datapoint or bus
 * ID.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Zigbee
{
    public partial class ZigbeeDatapoint : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region Properties

        public Channel Channel { get; private set; }
        public Datapoint Datapoint { get; set; }
        private string busId;
        /// <summary>
        /// Raises PropertyChanged only on a real change, so setting the same value again notifies
        /// nobody.
        /// </summary>
        public string BusId
        {
            get => busId;
            set
            {
                if (busId != value)
                {
                    busId = value;
                    OnPropertyChanged("BusId");
                }
            }
        }
        /// <summary>
        /// Needs Datapoint set; a channel path P and datapoint id d1 give P/zigbee/datapoint[d1].
        /// </summary>
        public string Path => this.Channel.Path + "/zigbee/datapoint[" + this.Datapoint.Id + "]";
        #endregion

        #region Constructors

        public ZigbeeDatapoint(Channel chan)
        {
            this.Channel = chan;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Copies the bus ID and shares the same Datapoint object, while Channel stays the one this
        /// entry was built with.
        /// </summary>
        internal void Clone(ZigbeeDatapoint source)
        {
            BusId = source.BusId;
            Datapoint = source.Datapoint;
        }
        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion
    }

    // INotifyPropertyChanged
    public partial class ZigbeeDatapoint
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    // IdataErrorInfo
    public partial class ZigbeeDatapoint
    {
        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Datapoint":
                        if (Datapoint == null)
                        {
                            return "Zigbee: The datapoint is mandatory";
                        }
                        break;
                    case "BusId":
                        if (string.IsNullOrWhiteSpace(BusId))
                        {
                            return "Zigbee: The bus ID is mandatory";
                        }
                        break;
                }

                return null;
            }
        }
    }

    // Read/Write
    public partial class ZigbeeDatapoint
    {
        #region Constants

        private const string AT_ID = "id";
        private const string AT_BUS_ID = "busId";

        #endregion

        internal void Read(XmlReader reader, ICollection<Datapoint> datapoints)
        {
            using (reader)
            {
                reader.MoveToContent();

                // Datapoint becomes null when no datapoint in the pool has the element's id. BusId
                // takes the attribute as it is, and is null when the attribute is absent.
                Datapoint = datapoints.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
                BusId = reader.GetAttribute(AT_BUS_ID);
            }
        }

        internal void Write(XmlWriter writer)
        {
            // Requires Datapoint to be set. A blank bus ID is left out, so Read then gives null.
            writer.WriteAttributeString(AT_ID, Datapoint.Id);
            if (!string.IsNullOrWhiteSpace(BusId))
            {
                writer.WriteAttributeString(AT_BUS_ID, BusId);
            }
        }
    }
}
