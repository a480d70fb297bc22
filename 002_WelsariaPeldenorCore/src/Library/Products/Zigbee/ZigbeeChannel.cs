/*
 * Attaches Zigbee bus mapping to a product channel: one ZigbeeDatapoint per datapoint and one
 * ZigbeeParameter per parameter of the channel's current type, each carrying a bus ID and related
 * settings. The lists follow the channel: a Type change saves the current entries under the type
 * being left and rebuilds them for the new type, reusing saved entries, while collection events on
 * the type add or remove entries. Read fills bus settings into entries that must already exist,
 * Write emits only mapped entries, and the indexer reports unmapped ones for validation.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Zigbee
{
    public partial class ZigbeeChannel : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region Properties

        public int EndPoint { get; set; }

        public Channel Channel { get; private set; }

        public ObservableCollection<ZigbeeDatapoint> Datapoints { get; private set; }

        public ObservableCollection<ZigbeeParameter> Parameters { get; private set; }

        public string Path => this.Channel.Path + "/zigbee";

        #endregion

        #region Constants

        public const string EXT_TYPE = "ZigbeeChannelExtension";

        #endregion

        #region Fields

        /// <summary>
        /// Per channel type, the entries the channel had while that type was set, so switching from
        /// A to B and back to A restores A's bus IDs instead of blank entries.
        /// </summary>
        private readonly Dictionary<ChannelType, List<ZigbeeDatapoint>> oldTypeDatapoints;
        private readonly Dictionary<ChannelType, List<ZigbeeParameter>> oldTypeParameters;

        #endregion

        #region Constructors

        /// <summary>
        /// The lists start empty and are not built here even when the channel already has a type;
        /// they fill only through a Type change, Clone or the type's collection events.
        /// </summary>
        public ZigbeeChannel(Channel chan)
        {
            Channel = chan;
            Datapoints = new ObservableCollection<ZigbeeDatapoint>();
            Parameters = new ObservableCollection<ZigbeeParameter>();
            oldTypeDatapoints = new Dictionary<ChannelType, List<ZigbeeDatapoint>>();
            oldTypeParameters = new Dictionary<ChannelType, List<ZigbeeParameter>>();

            // The lists are built when Type changes. With a type already set (a clone, whose lists
            // Clone fills), its datapoint and parameter collections are followed.
            Channel.PropertyChanged += Channel_PropertyChanged;
            if (Channel.Type != null)
            {
                Channel.Type.Datapoints.CollectionChanged += ChannelDatapoints_CollectionChanged;
                Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Acts only on a Type change to a non-null type; Channel.OldType is taken as the type
        /// being left.
        /// </summary>
        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Type" && Channel.Type != null)
            {
                // Save Datapoints for OldType
                if (Channel.OldType != null)
                {
                    // The old type's handlers come off so that its later edits no longer change
                    // this channel's lists.
                    Channel.OldType.Datapoints.CollectionChanged -= ChannelDatapoints_CollectionChanged;
                    // Copies are stored because Datapoints and Parameters are cleared just below;
                    // storing the collections themselves would leave the saved lists empty.
                    oldTypeDatapoints[Channel.OldType] = new List<ZigbeeDatapoint>(Datapoints);
                    Channel.OldType.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
                    oldTypeParameters[Channel.OldType] = new List<ZigbeeParameter>(Parameters);
                }

                // Load Datapoints for NewType
                oldTypeDatapoints.TryGetValue(Channel.Type, out var oldDatapoints);
                Datapoints.Clear();
                foreach (var dp in Channel.Type.Datapoints)
                {
                    // Saved entries are matched by reference to the type's datapoint; a datapoint
                    // without one, or a type never seen before (oldDatapoints null), gets a fresh
                    // unmapped entry.
                    var zigbeeDp = oldDatapoints?.FirstOrDefault(d => d.Datapoint == dp);
                    if (zigbeeDp != null)
                    {
                        Datapoints.Add(zigbeeDp);
                    }
                    else
                    {
                        Datapoints.Add(new ZigbeeDatapoint(Channel) { Datapoint = dp });
                    }
                }

                // Load Parameters for NewType
                oldTypeParameters.TryGetValue(Channel.Type, out var oldParameters);
                Parameters.Clear();
                // Every parameter of the new type gets an entry here, whether or not it is
                // configurable.
                foreach (var param in Channel.Type.Parameters)
                {
                    var zigbeeParam = oldParameters?.FirstOrDefault(p => p.Parameter == param);
                    if (zigbeeParam != null)
                    {
                        Parameters.Add(zigbeeParam);
                    }
                    else
                    {
                        Parameters.Add(new ZigbeeParameter(Channel) { Parameter = param });
                    }
                }

                // Add collection handlers for new type
                Channel.Type.Datapoints.CollectionChanged += ChannelDatapoints_CollectionChanged;
                Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
            }
        }

        /// <summary>
        /// Keeps Datapoints in step with edits to the current type's datapoint list: added
        /// datapoints get a new unmapped entry at the end, and removed ones drop their entry if
        /// present; other actions such as Reset or Replace change nothing.
        /// </summary>
        private void ChannelDatapoints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Datapoint item in e.NewItems)
                    {
                        var datapoint = new ZigbeeDatapoint(Channel) { Datapoint = item };
                        Datapoints.Add(datapoint);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Datapoint item in e.OldItems)
                    {
                        var datapoint = Datapoints.FirstOrDefault(p => p.Datapoint == item);
                        if (datapoint != null)
                        {
                            Datapoints.Remove(datapoint);
                        }
                    }
                    break;
            }
        }

        private void ChannelParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Parameter item in e.NewItems)
                    {
                        // Only configurable parameters added to the type get an entry, matching
                        // the count the Parameters validation expects.
                        if (item.IsConfigurable)
                        {
                            var parameter = new ZigbeeParameter(Channel) { Parameter = item };
                            Parameters.Add(parameter);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Parameter item in e.OldItems)
                    {
                        var parameter = Parameters.FirstOrDefault(p => p.Parameter == item);
                        if (parameter != null)
                        {
                            Parameters.Remove(parameter);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The source must be a ZigbeeChannel, because the cast result is used without a check.
        /// Entries are appended to this channel's lists, which are empty after construction, and
        /// each copy is bound to this Channel while taking the source entry's settings.
        /// </summary>
        public void Clone(IExtension source)
        {
            var sourceChannel = source as ZigbeeChannel;

            EndPoint = sourceChannel.EndPoint;

            foreach (var param in sourceChannel.Parameters)
            {
                var zigbeeParam = new ZigbeeParameter(Channel);
                Parameters.Add(zigbeeParam);
                zigbeeParam.Clone(param);
            }

            foreach (var dp in sourceChannel.Datapoints)
            {
                var zigbeeDp = new ZigbeeDatapoint(Channel);
                Datapoints.Add(zigbeeDp);
                zigbeeDp.Clone(dp);
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            // Visit's result decides whether the visitor goes on into the datapoints and then the
            // parameters.
            if (visitor.Visit(this))
            {
                foreach (var dp in Datapoints)
                {
                    dp.Accept(visitor);
                }
                foreach (var param in Parameters)
                {
                    param.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// Detaches this extension from the channel's Type changes and from the current type's
        /// parameter list.
        /// </summary>
        public void CleanUp()
        {
            Channel.PropertyChanged -= Channel_PropertyChanged;

            // Remove collection changed handler
            if (Channel.Type != null)
            {
                Channel.Type.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
            }
        }

        #endregion
    }

    // INotifyPropertyChanged
    public partial class ZigbeeChannel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    // IdataErrorInfo
    public partial class ZigbeeChannel
    {
        public string Error => "";

        /// <summary>
        /// Validates by property name: null means valid, and any other name always passes.
        /// Channel.Type must be set for both checks.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Datapoints":
                        // Fails when the type has more datapoints than there are entries, or when
                        // any entry lacks a bus ID. For example, 3 datapoints with 3 entries, one
                        // of them with a blank BusId, report an error.
                        if (Datapoints.Count < this.Channel.Type.Datapoints.Count ||
                            Datapoints.Any(a => string.IsNullOrWhiteSpace(a.BusId)))
                        {
                            return "Zigbee: Some datapoints are not mapped";
                        }
                        break;
                    case "Parameters":
                        // Only counts are compared. With 4 parameters of which 3 are configurable,
                        // 2 entries give an error and 3 entries pass, whatever their bus IDs.
                        if (Parameters.Count < this.Channel.Type.Parameters.Count(p => p.IsConfigurable))
                        {
                            return "Zigbee: Some parameters are not mapped";
                        }
                        break;
                }

                return null;
            }
        }
    }

    // Read/Write
    public partial class ZigbeeChannel
    {
        private const string AT_ENDPOINT = "endpoint";
        private const string EL_DATAPOINT = "datapoint";
        private const string EL_PARAMETER = "parameter";

        /// <summary>
        /// Entries for the current type must exist before reading, because each element only
        /// updates the matching entry's settings. The datapoints and parameters passed in are the
        /// pool used to resolve ids.
        /// </summary>
        internal void Read(XmlReader reader,
            ObservableCollection<Datapoint> datapoints,
            ObservableCollection<Parameter> parameters)
        {
            using (reader)
            {
                reader.MoveToContent();

                // Extension-specific attributes
                if (reader.GetAttribute(AT_ENDPOINT) != null)
                {
                    // An absent attribute keeps the current EndPoint; a non-integer value makes
                    // int.Parse throw.
                    EndPoint = int.Parse(reader.GetAttribute(AT_ENDPOINT));
                }

                // Extension specific sub-elements
                while (reader.Read())
                {
                    // Walks every descendant. Each datapoint or parameter element is handed over
                    // as a subtree, after which the outer reader continues past that element.
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                var dp = new ZigbeeDatapoint(Channel);
                                dp.Read(reader.ReadSubtree(), datapoints);
                                // Elements whose id matches no known datapoint are skipped.
                                // Otherwise First throws when no entry exists for that id, so the
                                // lists must have been built for the type first.
                                if (dp.Datapoint != null)
                                {
                                    var item = Datapoints.First(d => d.Datapoint.Id == dp.Datapoint.Id);
                                    item.BusId = dp.BusId;
                                }
                                break;
                            case EL_PARAMETER:
                                var prm = new ZigbeeParameter(Channel);
                                prm.Read(reader.ReadSubtree(), parameters);
                                // Only the read values are copied onto the existing entry, which
                                // keeps its own Parameter and owner; First throws when there is no
                                // such entry.
                                if (prm.Parameter != null)
                                {
                                    var item = Parameters.First(p => p.Parameter.Id == prm.Parameter.Id);
                                    item.BusId = prm.BusId;
                                    item.ClusterId = prm.ClusterId;
                                    item.IsManufacturerSpecific = prm.IsManufacturerSpecific;
                                    item.NeedsAttributesUpdate = prm.NeedsAttributesUpdate;
                                    item.EndPoint = prm.EndPoint;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Must be called while the extension's start element is still open, because attributes are
        /// written before any child elements. EndPoint is always written; entries without a bus ID
        /// are left out, and Read then leaves them unmapped.
        /// </summary>
        public void Write(XmlWriter writer, bool export)
        {
            // Extension type
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);

            // Extension specific attributes
            writer.WriteAttributeString(AT_ENDPOINT, EndPoint.ToString());

            // Extension specific sub-elements

            // Datapoints
            foreach (var datapoint in Datapoints)
            {
                if (!string.IsNullOrWhiteSpace(datapoint.BusId))
                {
                    writer.WriteStartElement(EL_DATAPOINT);
                    datapoint.Write(writer);
                    writer.WriteEndElement();
                }
            }

            // Parameters
            foreach (var param in Parameters)
            {
                if (!string.IsNullOrWhiteSpace(param.BusId))
                {
                    writer.WriteStartElement(EL_PARAMETER);
                    param.Write(writer);
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Catalog output carries only the extension type, with no endpoint or mappings.
        /// </summary>
        public void WriteCatalog(XmlWriter writer)
        {
            // Extension type
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
        }
    }
}
