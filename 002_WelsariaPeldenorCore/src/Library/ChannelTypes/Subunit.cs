/*
 * Models a subunit of a channel type: an id, an order, a direction and a list of datapoints, plus
 * localized strings inherited from LocalizedItem. It raises change notifications for Id and Order
 * and validates Id, Direction and Order through IDataErrorInfo. It copies another subunit with
 * Clone, passes visitors on to its datapoints, and reads and writes itself and its per-language
 * localizations as XML. The owning ChannelType is fixed at construction and used both to build
 * Path and to check that Id is unique.
 */
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    [DebuggerDisplay ("{Id}")]
    public class Subunit : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable
    {
        private const string AT_ID = "id";
        private const string AT_DIRECTION = "direction";
        private const string AT_ORDER = "order";
        private const string EL_DATAPOINT = "datapoint";
        private const string DIR_INPUT = "input";
        private const string DIR_OUTPUT = "output";
        private const string DIR_NEUTRAL = "neutral";

        private string id;
        private int order;

        /// <summary>
        /// Set once in the constructor. Path and the Id uniqueness check dereference it, so a
        /// subunit built with a null channel type throws there.
        /// </summary>
        public ChannelType ChannelType { get; private set; } = null;

        /// <summary>
        /// Gets or sets the ID
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                // Notifies only on an actual change, so assigning the same id twice raises one
                // event at most.
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Gets or sets the Order
        /// </summary>
        public int Order
        {
            get
            {
                return order;
            }
            set
            {
                // Order 0 is the unset value, which Clone and the Order validation both rely on.
                if (value != order)
                {
                    order = value;
                    OnPropertyChanged("Order");
                }
            }
        }

        /// <summary>
        /// Gets or sets the direction
        /// </summary>
        public SubunitDirection Direction { get; set; }

        /// <summary>
        /// Gets the list of datapoints
        /// </summary>
        public ObservableCollection<Datapoint> Datapoints { get; private set; } = null;

        /// <summary>
        /// Get datapoint path
        /// </summary>
        public string Path
        {
            get
            {
                // For a subunit with Id "a", this appends "/subunit[a]" to the owning channel
                // type's path.
                return ChannelType.Path + "/subunit[" + Id + "]";
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Subunit (ChannelType chanType, string id = null, int order = 0) : base ()
        {
            ChannelType = chanType;
            Id = id;
            Order = order;
            // Neutral is the default, the same value Read uses when the direction attribute is
            // missing.
            Direction = SubunitDirection.Neutral;
            Datapoints = new ObservableCollection<Datapoint> ();
        }

        /// <summary>
        /// Clone the subunit
        /// </summary>
        internal void Clone (Subunit source)
        {
            // Id and Order are copied only while they still hold their unset values (null and 0).
            // Direction is always overwritten.
            base.Clone (source);
            // Id and order are only cloned when they are not already set.
            // ID is usually cloned when one needs to create a new subunit with fixed number of uniquely named datapoints.
            // Order can be cloned in rare cases.
            if (Id == null)
            {
                Id = source.Id;
            }
            if (Order == 0)
            {
                Order = source.Order;
            }
            Direction = source.Direction;
            // Source datapoints are appended to any already present, not replacing them. Each copy
            // is owned by this subunit and is added to Datapoints before its own Clone runs.
            foreach (var source_dp in source.Datapoints)
            {
                var dp = new Datapoint (this);
                Datapoints.Add (dp);
                dp.Clone (source_dp);
            }
        }

        /// <summary>
        /// Accept visitor
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public void Accept (IChannelTypeVisitor visitor)
        {
            // The visitor's answer for the subunit decides whether its datapoints are visited;
            // false skips all of them.
            if (visitor.Visit (this))
            {
                // Visit datapoints
                foreach (Datapoint dp in Datapoints)
                {
                    dp.Accept (visitor);
                }
            }
        }

        // Implement the IDataErrorInfo interface

        public string Error
        {
            get
            {
                // Always empty: every message comes from the per-property indexer below.
                return "";
            }
        }

        public string this [string columnName]
        {
            get
            {
                // Checks run in order and only the first failure is reported; for an id "a b" that
                // is also duplicated, the space message is returned. Property names other than
                // these three give null.
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace (Id))
                        {
                            return "The Id is mandatory";
                        }
                        else if (Id.Contains (" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        else if (ChannelType.Subunits.Any (i => i.Id == Id && i != this))
                        {
                            return "The Id must be unique";
                        }
                        else if (Id.EndsWith (".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Direction":
                        if (Direction == SubunitDirection.Undefined)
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

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged (string name)
        {
            PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (name));
        }

        #endregion

        #region Serialization

        internal void Read (XmlReader reader, ICollection<ConnectionCode> connectionCodes)
        {
            // Disposing here closes the reader passed in, which is normally a subtree reader from
            // the parent.
            using (reader)
            {
                reader.MoveToContent ();
                Id = reader.GetAttribute (AT_ID);
                if (reader.GetAttribute (AT_DIRECTION) != null)
                {
                    var direction = reader.GetAttribute (AT_DIRECTION);
                    // A direction value other than input, output or neutral matches no case and
                    // leaves Direction unchanged (Neutral for a new subunit).
                    switch (direction)
                    {
                        case "input":
                            {
                                Direction = SubunitDirection.Input;
                                break;
                            }
                        case "output":
                            {
                                Direction = SubunitDirection.Output;
                                break;
                            }
                        case "neutral":
                            {
                                Direction = SubunitDirection.Neutral;
                                break;
                            }
                    }
                }
                else
                {
                    Direction = SubunitDirection.Neutral;
                }
                if (reader.GetAttribute (AT_ORDER) != null)
                {
                    // int.Parse throws FormatException on a non-numeric order. When the attribute
                    // is missing, Order keeps its current value.
                    Order = int.Parse (reader.GetAttribute (AT_ORDER));
                }

                // read child elements
                while (reader.Read ())
                {
                    if (reader.IsStartElement ())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                {
                                    // Each datapoint is created with this subunit as owner and
                                    // gets a subtree reader, so it cannot read past its own
                                    // element.
                                    var dp = new Datapoint (this);
                                    dp.Read (reader.ReadSubtree (), connectionCodes);
                                    Datapoints.Add (dp);
                                    break;
                                }
                            case EL_LOCALIZED_STRING:
                                {
                                    // Localized strings are read by the LocalizedItem base class.
                                    ReadLocalizedItem(reader);
                                    break;
                                }
                        }
                    }
                }

                // Restore the original order
                Utils.ReOrder (Datapoints);
            }
        }

        internal void ReadL10N (string lang, XmlReader reader)
        {
            // One SubunitL10N per language; it is fully read, and its reader disposed, before
            // being stored under lang.
            var l10n = new L10N.SubunitL10N ();
            l10n.Read (lang, reader);
            Localizations.Add (lang, l10n);
        }

        internal void Write (XmlWriter writer, bool export)
        {
            writer.WriteAttributeString (AT_ID, Id);
            // Neutral and Undefined write no direction attribute, and Read turns a missing
            // attribute back into Neutral.
            switch (Direction)
            {
                case SubunitDirection.Input:
                    writer.WriteAttributeString (AT_DIRECTION, DIR_INPUT);
                    break;
                case SubunitDirection.Output:
                    writer.WriteAttributeString (AT_DIRECTION, DIR_OUTPUT);
                    break;
            }
            // Order is always written, even when it is 0.
            writer.WriteAttributeString (AT_ORDER, Order.ToString ());
            foreach (Datapoint dp in Datapoints)
            {
                writer.WriteStartElement (EL_DATAPOINT);
                dp.Write (writer, export);
                writer.WriteEndElement ();
            }

            // Exported output leaves out the localized strings.
            if (!export)
            {
                WriteLocalizedItem(writer);
            }
        }

        internal void WriteL10N (string lang, XmlWriter writer)
        {
            writer.WriteAttributeString (AT_ID, Id);
            // Localizations must already hold an entry for lang, for example one stored by
            // ReadL10N.
            Localizations[lang].Write (writer);
        }

        #endregion
    }
}
