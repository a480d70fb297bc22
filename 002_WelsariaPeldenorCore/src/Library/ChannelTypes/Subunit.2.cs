/*
 * Models a subunit of a channel type: an id, an order, a direction and the list of its datapoints,
 * with localized text from LocalizedItem. Read builds the subunit and its Datapoint children from
 * a subunit element. Clone deep-copies another subunit's datapoints into this one, and Accept
 * passes a visitor down to each datapoint. The IDataErrorInfo indexer keeps ids unique among the
 * channel type's subunits.
 */
using System;
using System.Xml;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public class Subunit : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable
    {

        private string id;
        private int order;

        private const string AT_ID = "id";
        private const string AT_DIRECTION = "direction";
        private const string AT_ORDER = "order";
        private const string EL_DATAPOINT = "datapoint";

        /// <summary>
        /// Attribute texts for Direction. Read maps all three of them, while Write emits only input
        /// and output.
        /// </summary>
        private const string DIR_INPUT = "input";
        private const string DIR_OUTPUT = "output";
        private const string DIR_NEUTRAL = "neutral";

        /// <summary>
        /// Set in the constructor. Path, validation and the datapoints' own checks all reach the
        /// channel type through it.
        /// </summary>
        public ChannelType ChannelType { get; private set; }
        public string Id { get { return this.id; } set { if (value != this.id) { this.id = value; OnPropertyChanged ("Id"); } } }
        public int Order { get { return this.order; } set { if (value != this.order) { this.order = value; OnPropertyChanged ("Order"); } } }

        public SubunitDirection Direction { get; set; }
        public ObservableCollection<Datapoint> Datapoints { get; private set; }
        /// <summary>
        /// Appends subunit[Id] to the channel type's path; datapoint paths are built on top of this
        /// one.
        /// </summary>
        public string Path
        {
            get
            {
                return ChannelType.Path + "/subunit[" + Id + "]";
            }
        }
        /// <summary>
        /// Direction starts as Neutral and Datapoints as an empty list, so both are set before Read
        /// or Clone runs.
        /// </summary>
        public Subunit(ChannelType chanType, string id = null, int order = 0)
        {
            this.ChannelType = chanType;
            Id = id;
            Order = order;
            Direction = SubunitDirection.Neutral;
            Datapoints = new ObservableCollection<Datapoint> ();
        }

        /// <summary>
        /// An Id and Order set through the constructor are kept, and everything else comes from
        /// source. Each datapoint is recreated with this subunit as its owner before it is cloned.
        /// That way the channel type comparison in Datapoint.Clone sees this subunit's channel
        /// type.
        /// </summary>
        internal void Clone (Subunit source)
        {
            base.Clone (source);
            if (Id == null) Id = source.Id;
            if (Order == 0) Order = source.Order;
            Direction = source.Direction;
            foreach (Datapoint dp in source.Datapoints)
            {
                Datapoint newDp = new Datapoint (this);
                Datapoints.Add (newDp);
                newDp.Clone (dp);
            }
        }

        /// <summary>
        /// Datapoints are visited only when Visit returns true for this subunit.
        /// </summary>
        public void Accept (IChannelTypeVisitor visitor)
        {
            if (visitor.Visit (this))
            {
                foreach (Datapoint dp in Datapoints)
                {
                    dp.Accept (visitor);
                }
            }
        }

        #region IModelObject

        public string Error
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the first failing rule for a property, or null. Direction fails when it holds
        /// the enum's zero value, and Order fails at 0.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace (Id))
                        {
                            return "The Id is mandatory";
                        }
                        if (Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        if (ChannelType.Subunits.Any (i => i.Id == Id && i != this))
                        {
                            return "The Id must be unique";
                        }
                        if (Id.EndsWith (".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Direction":
                        if (Direction == 0)
                        {
                            return "The direction is mandatory";
                        }
                        break;
                    case "Order":
                        if (Order == 0)
                        {
                            return "The order is mandatory";
                        }
                        break;

                }
                return null;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler (this, new PropertyChangedEventArgs (name));
            }
        }

        #endregion

        #region model serialization

        /// <summary>
        /// A missing direction attribute means Neutral. An unknown direction text leaves the
        /// current value, which is Neutral for a new subunit. Order is optional here and keeps its
        /// constructed value when absent, unlike in Datapoint.Read.
        /// </summary>
        internal void Read (XmlReader reader, ICollection<ConnectionCode> connectionCodes)
        {
            using (reader)
            {
                reader.MoveToContent ();
                Id = reader.GetAttribute (AT_ID);
                if (reader.GetAttribute (AT_DIRECTION) != null)
                {
                    switch (reader.GetAttribute (AT_DIRECTION))
                    {
                        case DIR_INPUT:
                            Direction = SubunitDirection.Input;
                            break;
                        case DIR_OUTPUT:
                            Direction = SubunitDirection.Output;
                            break;
                        case DIR_NEUTRAL:
                            Direction = SubunitDirection.Neutral;
                            break;
                    }
                }
                else
                {
                    Direction = SubunitDirection.Neutral;
                }
                if (reader.GetAttribute (AT_ORDER) != null)
                {
                    Order = int.Parse (reader.GetAttribute (AT_ORDER));
                }
                while (reader.Read ())
                {
                    if (reader.IsStartElement ())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                Datapoint newDp = new Datapoint (this);
                                newDp.Read (reader.ReadSubtree (), connectionCodes);
                                Datapoints.Add (newDp);
                                break;
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem (reader);
                                break;
                        }
                    }
                }
                // Runs once, after every datapoint element has been read, on the complete list.
                Utils.ReOrder (Datapoints);
            }
        }

        internal void ReadL10N (String lang, XmlReader reader)
        {
            L10N.SubunitL10N item = new L10N.SubunitL10N ();
            item.Read (lang, reader);
            Localizations.Add (lang, item);
        }

        /// <summary>
        /// Neutral has no case, so it is written without a direction attribute, and Read turns the
        /// missing attribute back into Neutral. Datapoints are written in list order, and localized
        /// strings are left out when export is set.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString (AT_ID, Id);
            switch (Direction)
            {
                case SubunitDirection.Input:
                    writer.WriteAttributeString (AT_DIRECTION, DIR_INPUT);
                    break;
                case SubunitDirection.Output:
                    writer.WriteAttributeString (AT_DIRECTION, DIR_OUTPUT);
                    break;
            }
            writer.WriteAttributeString (AT_ORDER, Order.ToString ());
            foreach (Datapoint dp in Datapoints)
            {
                writer.WriteStartElement (EL_DATAPOINT);
                dp.Write (writer, export);
                writer.WriteEndElement ();
            }
            if (!export)
            {
                WriteLocalizedItem (writer);
            }
        }

        /// <summary>
        /// Uses the localizations indexer directly, so a localization for lang must already be
        /// stored.
        /// </summary>
        internal void WriteL10N(String lang, XmlWriter writer)
        {
            writer.WriteAttributeString (AT_ID, Id);
            Localizations[lang].Write (writer);
        }

        #endregion
    }
}
