/*
 * Maps one parameter of a product or channel to Zigbee bus settings: bus ID, cluster ID, endpoint
 * and two flags, each raising a change notification when it changes. Read takes these from an
 * element's attributes and resolves the parameter by id, Write emits them back, and Clone copies
 * them to a new owner. The indexer checks only configurable parameters, reporting a missing bus ID
 * or a zero cluster ID.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Zigbee
{
    public partial class ZigbeeParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region Properties

        /// <summary>
        /// The owner, used for Path and, when it is a Product, to resolve the parameter during
        /// Clone.
        /// </summary>
        public IModelObject ProductOrChannel { get; private set; }
        public Commons.Parameter Parameter { get; set; }
        private string busId;
        /// <summary>
        /// This and the settings below notify only on a real change; setting an equal value raises
        /// nothing.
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
        private int clusterId;
        public int ClusterId
        {
            get => clusterId;
            set
            {
                if (clusterId != value)
                {
                    clusterId = value;
                    OnPropertyChanged("ClusterId");
                }
            }
        }
        private bool isManufacturerSpecific;
        public bool IsManufacturerSpecific
        {
            get => isManufacturerSpecific;
            set
            {
                if (isManufacturerSpecific != value)
                {
                    isManufacturerSpecific = value;
                    OnPropertyChanged("IsManufacturerSpecific");
                }
            }
        }
        private int endPoint;
        public int EndPoint
        {
            get => endPoint;
            set
            {
                if (endPoint != value)
                {
                    endPoint = value;
                    OnPropertyChanged("EndPoint");
                }
            }
        }
        private bool needsAttributesUpdate;
        public bool NeedsAttributesUpdate
        {
            get => needsAttributesUpdate;
            set
            {
                if (needsAttributesUpdate != value)
                {
                    needsAttributesUpdate = value;
                    OnPropertyChanged("NeedsAttributesUpdate");
                }
            }
        }
        /// <summary>
        /// Needs Parameter set; an owner path P and parameter id p1 give P/zigbee/param[p1].
        /// </summary>
        public string Path => this.ProductOrChannel.Path + "/zigbee/param[" + this.Parameter.Id + "]";

        #endregion

        #region Constructors

        public ZigbeeParameter(IModelObject productOrChannel)
        {
            this.ProductOrChannel = productOrChannel;
        }

        #endregion

        #region Functions

        /// <summary>
        /// When the owner is a Product, the parameter is looked up by id in that product's own
        /// Parameters, so the copy refers to the new product's object and is null if none matches;
        /// source.Parameter must then be set. For any other owner, the source's Parameter object is
        /// shared.
        /// </summary>
        internal void Clone(ZigbeeParameter source)
        {
            BusId = source.BusId;
            ClusterId = source.ClusterId;
            IsManufacturerSpecific = source.IsManufacturerSpecific;
            NeedsAttributesUpdate = source.NeedsAttributesUpdate;
            EndPoint = source.EndPoint;

            if (this.ProductOrChannel is Product prod)
            {
                Parameter = prod.Parameters.FirstOrDefault(i => i.Id == source.Parameter.Id);
            }
            else
            {
                Parameter = source.Parameter;
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion
    }

    // INotifyPropertyChanged
    public partial class ZigbeeParameter
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    // IdataErrorInfo
    public partial class ZigbeeParameter
    {
        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                // Any column passes when Parameter is null or not configurable; only configurable
                // parameters need a bus ID and a nonzero cluster ID.
                if (this.Parameter?.IsConfigurable == true)
                {
                    switch (columnName)
                    {
                        case "Parameter":
                            if (Parameter == null)
                            {
                                return "Zigbee: The parameter is mandatory";
                            }
                            break;
                        case "BusId":
                            if (string.IsNullOrWhiteSpace(BusId))
                            {
                                return "Zigbee: The bus ID is mandatory";
                            }
                            break;
                        case "ClusterId":
                            // Zero counts as unset, so a cluster ID of 0 can never be valid.
                            if (ClusterId == 0)
                            {
                                return "Zigbee: The cluster ID is mandatory";
                            }
                            break;
                    }
                }

                return null;
            }
        }
    }

    // Read/Write
    public partial class ZigbeeParameter
    {
        #region Constants

        private const string AT_ID = "id";
        private const string AT_BUS_ID = "busId";
        private const string AT_CLUSTER_ID = "clusterId";
        private const string AT_MANUFACTURER_SPECIFIC = "manufacturerSpecific";
        private const string AT_NEEDS_ATTRIBUTE_UPDATE = "needsAttributesUpdate";
        private const string AT_ENDPOINT = "endpoint";

        #endregion

        internal void Read(XmlReader reader, ICollection<Commons.Parameter> parameters)
        {
            using (reader)
            {
                reader.MoveToContent();

                // Parameter becomes null when the pool has no parameter with the element's id;
                // ZigbeeChannel.Read then skips the element.
                Parameter = parameters.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
                BusId = reader.GetAttribute(AT_BUS_ID);
                // Absent attributes leave the current values in place; present numbers must parse
                // as integers, or int.Parse throws.
                if (reader.GetAttribute(AT_CLUSTER_ID) != null)
                {
                    ClusterId = int.Parse(reader.GetAttribute(AT_CLUSTER_ID));
                }
                if (reader.GetAttribute(AT_MANUFACTURER_SPECIFIC) != null)
                {
                    // Only the exact text true sets the flag, so True or 1 read as false.
                    IsManufacturerSpecific = reader.GetAttribute(AT_MANUFACTURER_SPECIFIC) == "true";
                }
                if (reader.GetAttribute(AT_NEEDS_ATTRIBUTE_UPDATE) != null)
                {
                    NeedsAttributesUpdate = reader.GetAttribute(AT_NEEDS_ATTRIBUTE_UPDATE) == "true";
                }
                if (reader.GetAttribute(AT_ENDPOINT) != null)
                {
                    EndPoint = int.Parse(reader.GetAttribute(AT_ENDPOINT));
                }
            }
        }

        internal void Write(XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Parameter?.Id);
            if (!string.IsNullOrWhiteSpace(BusId))
            {
                writer.WriteAttributeString(AT_BUS_ID, BusId);
            }
            // Cluster ID and endpoint are always written, but the flags only when true; when a
            // flag is absent, Read leaves a fresh entry's flag at false.
            writer.WriteAttributeString(AT_CLUSTER_ID, ClusterId.ToString());
            if (IsManufacturerSpecific)
            {
                writer.WriteAttributeString(AT_MANUFACTURER_SPECIFIC, "true");
            }
            if (NeedsAttributesUpdate)
            {
                writer.WriteAttributeString(AT_NEEDS_ATTRIBUTE_UPDATE, "true");
            }
            writer.WriteAttributeString(AT_ENDPOINT, EndPoint.ToString());
        }
    }
}
