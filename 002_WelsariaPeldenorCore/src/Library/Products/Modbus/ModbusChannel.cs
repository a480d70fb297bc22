using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.Modbus
{
    //******************************************************************
    /// <summary>
    /// Modbus configuration for a channel.
    /// </summary>
    public class ModbusChannel : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        #region Class attributes

        /// <summary>
        /// Type of extension.
        /// </summary>
        public const string EXT_TYPE = "ModbusChannelExtension";
        //------------------------------------------------------------------
        // ATTRIBUTES
        private Dictionary<ChannelType, List<ModbusDatapoint>> oldTypeDatapoints;
        /// <summary>
        /// These two caches hold, for each channel type the channel has had, the Modbus objects it
        /// held while that type was active. Switching back to a type then restores the same objects
        /// with their bus IDs. Nothing in this class removes entries.
        /// </summary>
        private Dictionary<ChannelType, List<ModbusParameter>> oldTypeParameters;

        #endregion Class attributes

        #region Properties

        /// <summary>
        /// The channel with the Modbus configuration.
        /// </summary>
        public Channel Channel { get; private set; }
        //------------------------------------------------------------------
        /// <summary>
        /// The Modbus datapoints.
        /// </summary>
        public ObservableCollection<ModbusDatapoint> Datapoints { get; private set; }
        //------------------------------------------------------------------
        /// <summary>
        /// The Modbus parameters.
        /// </summary>
        public ObservableCollection<ModbusParameter> Parameters { get; private set; }
        //------------------------------------------------------------------
        /// <summary>
        /// The path to this configuration object.
        /// </summary>
        public string Path { get { return Channel.Path + "/modbus"; } }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Creates a new Modbus configuration instance.
        /// </summary>
        /// <param name="chan"></param>
        public ModbusChannel(Channel chan)
        {   // parameters
            Channel = chan;
            // datapoints
            Datapoints = new ObservableCollection<ModbusDatapoint>();
            // parameters
            Parameters = new ObservableCollection<ModbusParameter>();
            // extra
            oldTypeDatapoints = new Dictionary<ChannelType, List<ModbusDatapoint>>();
            oldTypeParameters = new Dictionary<ChannelType, List<ModbusParameter>>();
            // The Type change handler builds both lists and hooks the type's collections on each
            // type change. With a type already set (a clone, whose lists Clone fills), the type's
            // collections are hooked here.
            // add property change listener
            Channel.PropertyChanged += Channel_PropertyChanged;
            if (Channel.Type != null)
            {   // add event listener
                Channel.Type.Datapoints.CollectionChanged += ChannelDatapoints_CollectionChanged;
                // add event listener
                Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
            }
        }

        #endregion Constructor

        #region Events
        //------------------------------------------------------------------
        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to a non-null type rebuilds. A change to null leaves the lists and
            // subscriptions as they are.
            if (e.PropertyName == "Type" && Channel.Type != null)
            {   // is there an old type?
                // Snapshot the current lists under the old type before rebuilding. They are copied
                // into new lists because Datapoints and Parameters are cleared below.
                if (Channel.OldType != null)
                {   // remove event listener
                    // Detach from the old type so its later collection changes no longer edit this
                    // channel's lists.
                    Channel.OldType.Datapoints.CollectionChanged -= ChannelDatapoints_CollectionChanged;
                    // preserve the old datapoints
                    oldTypeDatapoints[Channel.OldType] = new List<ModbusDatapoint>(Datapoints);
                    // remove event listener
                    Channel.OldType.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
                    // preserve the old parameters
                    oldTypeParameters[Channel.OldType] = new List<ModbusParameter>(Parameters);
                }
                // re-create the datapoints
                List<ModbusDatapoint> oldDatapoints;
                // get the old datapoints of this type, if any
                oldTypeDatapoints.TryGetValue(Channel.Type, out oldDatapoints);
                // The rebuilt list follows the order of Channel.Type.Datapoints.
                Datapoints.Clear();
                foreach (Datapoint dp in Channel.Type.Datapoints)
                {   // do we have an old configuration?
                    // Reuse is by reference equality on the Datapoint. For a type never seen
                    // before, oldDatapoints is null, so a new entry with no bus ID is created.
                    // Example: switching type A to B and back to A restores A's entries and their
                    // bus IDs.
                    var existingDp = oldDatapoints?.FirstOrDefault(d => d.Datapoint == dp);
                    if (existingDp != null)
                        // re-add configuration
                        Datapoints.Add(existingDp);
                    else
                        Datapoints.Add(new ModbusDatapoint(Channel) { Datapoint = dp });
                }
                // re-create the parameters
                List<ModbusParameter> oldParameters;
                // get the old parameters of this type, if any
                oldTypeParameters.TryGetValue(Channel.Type, out oldParameters);
                Parameters.Clear();
                // Every parameter of the type gets an entry here, whether or not it is
                // configurable. Only the collection-change handler filters on IsConfigurable.
                foreach (Parameter param in Channel.Type.Parameters)
                {   // do we have an old configuration?
                    var existingParam = oldParameters?.FirstOrDefault(p => p.Parameter == param);
                    if (existingParam != null)
                        // re-add configuration
                        Parameters.Add(existingParam);
                    else
                        Parameters.Add(new ModbusParameter(Channel) { Parameter = param });
                }
                // add new event listener
                Channel.Type.Datapoints.CollectionChanged += ChannelDatapoints_CollectionChanged;
                // add new event listener
                Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Listens to changes in the channel type datapoints.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChannelDatapoints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled. Replace, Move and Reset leave Datapoints unchanged.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // New entries are appended at the end with no bus ID, whatever index the
                    // type's collection used.
                    foreach (Datapoint datapoint in e.NewItems)
                    {
                        ModbusDatapoint newMbDatapoint = new ModbusDatapoint(Channel) { Datapoint = datapoint };
                        // add
                        Datapoints.Add(newMbDatapoint);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (Datapoint datapoint in e.OldItems)
                    {
                        // Matching is by reference. An item with no entry here is skipped.
                        ModbusDatapoint oldDp = Datapoints.FirstOrDefault(p => p.Datapoint == datapoint);
                        if (oldDp != null)
                        {   // remove object
                            Datapoints.Remove(oldDp);
                        }
                    }
                    break;

            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Listens to changes in the channel type parameters.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChannelParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // only add configurable parameters
                    foreach (Parameter param in e.NewItems)
                        if (param.IsConfigurable)
                        {
                            ModbusParameter newModbusParam = new ModbusParameter(Channel) { Parameter = param };
                            // add
                            Parameters.Add(newModbusParam);
                        }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (Parameter param in e.OldItems)
                    {
                        ModbusParameter oldParam = Parameters.FirstOrDefault(p => p.Parameter == param);
                        if (oldParam != null)
                        {   // remove object
                            Parameters.Remove(oldParam);
                        }
                    }
                    break;

            }
        }

        #endregion Events

        #region Operations

        /// <summary>
        /// Clones the source extension into this object.
        /// </summary>
        /// <param name="source"></param>
        public void Clone(IExtension source)
        {
            // The source must be a ModbusChannel: for any other type, "as" yields null and the
            // loop throws NullReferenceException. Entries are appended, and existing ones are
            // kept.
            ModbusChannel mbChan = source as ModbusChannel;
            // scan parameters
            foreach (ModbusParameter srcParam in mbChan.Parameters)
            {   // clone parameter
                // The new entry is owned by this channel, and ModbusParameter.Clone resolves its
                // Parameter according to that owner.
                ModbusParameter newParam = new ModbusParameter(Channel);
                // add parameter
                Parameters.Add(newParam);
                // clone the source object
                newParam.Clone(srcParam);
            }
            // scan datapoints
            foreach (ModbusDatapoint srcDatapoint in mbChan.Datapoints)
            {   // clone datapoint
                ModbusDatapoint newDatapoint = new ModbusDatapoint(Channel);
                // add datapoint
                Datapoints.Add(newDatapoint);
                // clone the source object
                newDatapoint.Clone(srcDatapoint);
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Lets the given visitor visit this model object. 
        /// </summary>
        /// <param name="visitor">the visitor who is welcome to visit this model object</param> 
        public void Accept(IProductVisitor visitor)
        {
            // Children are visited only when the visitor accepts the channel, datapoints before
            // parameters.
            if (visitor.Visit(this))
            {
                // visit datapoints
                foreach (ModbusDatapoint mbp in Datapoints)
                {
                    mbp.Accept(visitor);
                }
                // visit parameters
                foreach (ModbusParameter mbp in Parameters)
                {
                    mbp.Accept(visitor);
                }
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Cleans up all the event bindings of this product.
        /// </summary>
        public void CleanUp()
        {
            // remove property change listener
            Channel.PropertyChanged -= Channel_PropertyChanged;
            // Only the current type is still hooked here, because a type switch already detached
            // the old one.
            if (Channel.Type != null)
            {   // remove event listeners
                Channel.Type.Datapoints.CollectionChanged -= ChannelDatapoints_CollectionChanged;
                Channel.Type.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
            }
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

        /// <summary>
        /// Channel-level validation reports no errors. The checks live in ModbusDatapoint and
        /// ModbusParameter.
        /// </summary>
        public string Error { get { return ""; } }
        //------------------------------------------------------------------
        /// <summary>
        /// Validation method.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName] { get { return null; } }

        #endregion IDataErrorInfo Members

        #region I/O
        //----------------------------------------------------------------------
        private const string EL_DATAPOINT = "datapoint";
        private const string EL_PARAMETER = "parameter";
        //------------------------------------------------------------------
        /// <summary>
        /// Reads the bus IDs for this channel's Modbus objects,
        /// from the given reader.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="datapoints"></param>
        /// <param name="parameters">the product parameters (generic ones)</param>
        internal void Read(XmlReader reader, ObservableCollection<Datapoint> datapoints, ObservableCollection<Parameter> parameters)
        {
            // The reader is disposed here, so callers must pass a reader they do not reuse, such
            // as a subtree.
            using (reader)
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                ModbusDatapoint dp = new ModbusDatapoint(Channel);
                                // Disposing the subtree reader leaves the outer reader on this
                                // element's end tag, so the loop continues with the next sibling.
                                dp.Read(reader.ReadSubtree(), datapoints);
                                if (dp.Datapoint!=null)
                                {   // get the corresponding datapoint
                                    // Matching is by Id, not reference, because the read object
                                    // resolves against the passed collection. First throws
                                    // InvalidOperationException when no entry with that Id exists,
                                    // so Datapoints must already hold the current type's entries.
                                    // Only the bus ID is copied, and the temporary object is
                                    // dropped.
                                    var mbDatapoint = Datapoints.First(d => d.Datapoint.Id == dp.Datapoint.Id);
                                    // assign ID
                                    mbDatapoint.BusId = dp.BusId;
                                }
                                break;

                            case EL_PARAMETER:
                                // read parameter
                                ModbusParameter prm = new ModbusParameter(Channel);
                                // ModbusParameter.Read uses FirstOrDefault, so an unknown
                                // parameter Id leaves Parameter null and the element is skipped.
                                prm.Read(reader.ReadSubtree(), parameters);
                                if (prm.Parameter != null)
                                {   // get the corresponding parameter
                                    // First throws InvalidOperationException if Parameters has no
                                    // entry with this Id.
                                    var mbParameter = Parameters.First(p => p.Parameter.Id == prm.Parameter.Id);
                                    // assign ID
                                    mbParameter.BusId = prm.BusId;
                                }
                                break;
                        }
                    }
                }
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Writes this extension to the given XML writer.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="export"></param>
        public void Write(XmlWriter writer, bool export)
        {
            // This attribute goes on the element the caller has just opened, so it must be written
            // before any child element.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
            // write datapoints
            foreach (ModbusDatapoint mbp in Datapoints)
            {   // ignore datapoints with no ID
                // Entries without a bus ID are not written. Read updates only the entries it
                // finds, so these keep their current bus ID on load.
                if (!string.IsNullOrWhiteSpace(mbp.BusId))
                {
                    writer.WriteStartElement(EL_DATAPOINT);
                    mbp.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
            // write parameters
            foreach (ModbusParameter mbp in Parameters)
            {   // ignore parameters with no ID
                if (!string.IsNullOrWhiteSpace(mbp.BusId))
                {
                    writer.WriteStartElement(EL_PARAMETER);
                    mbp.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Writes the catalog information.
        /// </summary>
        /// <param name="writer"></param>
        public void WriteCatalog(XmlWriter writer)
        {
            // The catalog form carries only the extension type, with no datapoints or parameters.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
        }

        #endregion I/O
    }
}
