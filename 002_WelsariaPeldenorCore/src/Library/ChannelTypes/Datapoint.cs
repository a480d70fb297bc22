/*
 * Models one datapoint of a subunit: id, main connection code, direction flag, order and an
 * optional activation, plus localized labels from LocalizedItem. Subunit.Read creates it from a
 * datapoint element, and Write emits it back. Connection codes are resolved by numeric id against
 * the collection passed in. The activation is owned by this datapoint and is rebound to the
 * channel type's parameters through UpdateCriterionParameters. The IDataErrorInfo indexer checks
 * id uniqueness across the whole channel type, not only the subunit.
 */
using System;
using System.Xml;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;

using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public class Datapoint : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable
    {

        private string id;
        private ConnectionCode mainCC;
        private DatapointFlag flags;
        private int order;
        private Activation activation = null;

        private const string AT_ID = "id";
        private const string AT_MAIN_CC = "mainCC";
        private const string AT_FLAGS = "flags";
        private const string AT_ORDER = "order";
        private const string EL_ACTIVATION = "activation";

        public Subunit Subunit { get; private set; }
        public string Id { get { return this.id; } set { if (value != this.id) { this.id = value; OnPropertyChanged ("Id"); } } }
        public ConnectionCode MainCC { get { return this.mainCC; } set { if (value != this.mainCC) { this.mainCC = value; OnPropertyChanged ("MainCC"); } } }
        public DatapointFlag Flags { get { return this.flags; } set { if (value != this.flags) { this.flags = value; OnPropertyChanged ("Flags"); } } }
        public int Order { get { return this.order; } set { if (value != this.order) { this.order = value; OnPropertyChanged ("Order"); } } }
        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged even when the same value is
        /// assigned again.
        /// </summary>
        public Activation Activation { get { return this.activation; } set { this.activation = value; OnPropertyChanged ("Activation"); } }

        /// <summary>
        /// False when no main connection code is set; otherwise the code's own IsConnectable
        /// decides.
        /// </summary>
        internal bool IsConnectable
        {
            get
            {
                return (MainCC != null) ? MainCC.IsConnectable : false;
            }
        }

        public string Path
        {
            get
            {
                return Subunit.Path + "/datapoint[" + Id + "]";
            }
        }

        public Datapoint(Subunit su, string id = null, int order = 0)
        {
            this.Subunit = su;
            Id = id;
            Order = order;
        }

        /// <summary>
        /// An Id and Order given to the constructor win over the source's. The connection code
        /// object is shared with the source, while the activation is rebuilt with this datapoint as
        /// its owner. Criterion parameters are rebound only when source and copy belong to the same
        /// channel type.
        /// </summary>
        internal void Clone (Datapoint source)
        {
            base.Clone (source);
            if (Id == null) Id = source.Id;
            if (Order == 0) Order = source.Order;
            MainCC = source.MainCC;
            Flags = source.Flags;
            if (source.Activation != null)
            {
                Activation = new Commons.Activation (this);
                Activation.Clone (source.Activation);
            }
            if (source.Subunit.ChannelType == Subunit.ChannelType) // copy within the same channel type?
            {
                UpdateCriterionParameters ();
            } 
        }

        /// <summary>
        /// Only O and OV count as output; I, IX and an unset value do not.
        /// </summary>
        public bool IsOutput
        {
            get
            {
                return Flags == DatapointFlag.O || Flags == DatapointFlag.OV;
            }
        }

        /// <summary>
        /// Passes the channel type's parameter list to the activation; does nothing when there is
        /// no activation.
        /// </summary>
        public void UpdateCriterionParameters ()
        {
            if (Activation != null)
            {
                Activation.UpdateCriterionParameters (Subunit.ChannelType.Parameters, null);
            }
        }

        /// <summary>
        /// The activation is visited only when Visit returns true and the activation has a
        /// condition.
        /// </summary>
        public void Accept (IChannelTypeVisitor visitor)
        {
            if (visitor.Visit (this) && Activation != null && Activation.Condition != null)
            {
                Activation.Accept (visitor);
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
        /// Returns the first failing rule for a property, or null. Id uniqueness is checked against
        /// Subunit.ChannelType.Datapoints, so two subunits cannot reuse a datapoint id. Flags and
        /// Order fail at 0, which is what a new datapoint holds until they are set.
        /// </summary>
        public string this [string columnName]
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
                        if (Id.Contains (" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        if (Subunit.ChannelType.Datapoints.Any (i => i.Id == Id && i != this))
                        {
                            return "The Id must be unique in the channel";
                        }
                        if (Id.EndsWith (".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "MainCC":
                        if (MainCC == null)
                        {
                            return "The main connection code is mandatory";
                        }
                        break;
                    case "Flags":
                        if (Flags == 0)
                        {
                            return "The flag is mandatory";
                        }
                        break;
                    case "Order":
                        if (Order == 0)
                        {
                            return "The order is mandatory";
                        }
                        break;
                    case "Label":
                        if (!ValidateLocalizedString ("label"))
                        {
                            return "The label is mandatory";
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
        /// Reads the attributes, then the activation and localized-string children; the using
        /// disposes the subtree reader. Order is mandatory here: int.Parse throws when it is
        /// missing or not a number.
        /// </summary>
        internal void Read (XmlReader reader, ICollection<ConnectionCode> connectionCodes)
        {
            using (reader)
            {
                reader.MoveToContent ();
                // id
                Id = reader.GetAttribute (AT_ID);
                // main cc
                String mainCCAttr = reader.GetAttribute (AT_MAIN_CC);
                if (mainCCAttr != null)
                {
                    int mainCC = int.Parse (mainCCAttr);
                    // An unknown code number leaves MainCC null instead of throwing. For example,
                    // mainCC="999" with no such code gets past Read, and validation then reports
                    // the missing connection code.
                    MainCC = connectionCodes.FirstOrDefault (i => i.Id == mainCC);
                }
                // flags
                String flagsAttr = reader.GetAttribute (AT_FLAGS);
                // Any other text, or a missing attribute, leaves Flags unchanged; for a new
                // datapoint that is 0, which fails validation.
                switch (flagsAttr)
                {
                    case "I":
                        Flags = DatapointFlag.I;
                        break;
                    case "IX":
                        Flags = DatapointFlag.IX;
                        break;
                    case "O":
                        Flags = DatapointFlag.O;
                        break;
                    case "OV":
                        Flags = DatapointFlag.OV;
                        break;
                }
                // order
                Order = int.Parse (reader.GetAttribute (AT_ORDER));
                while (reader.Read ())
                {
                    if (reader.IsStartElement ())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ACTIVATION:
                                // A later activation element replaces an earlier one.
                                Commons.Activation newActivation = new Commons.Activation (this);
                                newActivation.Read (reader.ReadSubtree (), true);
                                Activation = newActivation;
                                break;
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem (reader);
                                break;
                        }
                    }
                }
            }
        }

        internal void ReadL10N (String lang, XmlReader reader)
        {
            L10N.DatapointL10N item = new L10N.DatapointL10N ();
            item.Read (lang, reader);
            Localizations.Add (lang, item);
        }

        /// <summary>
        /// Flags are written by enum name, which matches the four strings Read accepts. An
        /// activation that is not IsValid is left out of the output, so it is gone after a reload.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString (AT_ID, Id);
            if (MainCC != null)
            {
                writer.WriteAttributeString (AT_MAIN_CC, MainCC.Id.ToString ());
            }
            writer.WriteAttributeString (AT_FLAGS, Flags.ToString());
            writer.WriteAttributeString (AT_ORDER, Order.ToString());
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement (EL_ACTIVATION);
                Activation.Write (writer, export);
                writer.WriteEndElement ();
            }
            if (!export)
            {
                WriteLocalizedItem (writer);
            }
        }

        internal void WriteL10N(String lang, XmlWriter writer)
        {
            writer.WriteAttributeString (AT_ID, Id);
            Localizations[lang].Write (writer);
        }
        #endregion

    }
}
