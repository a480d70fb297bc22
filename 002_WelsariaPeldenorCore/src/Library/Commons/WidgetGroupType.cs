/*
 * Ties one widget type to its owning WidgetGroup and pairs that type's widget datapoints with
 * channel-type datapoints through WidgetGroupTypeDatapoint entries. MapDatapoints builds the pairs
 * from direction flags and matching CC values. Read rebuilds them from XML ids, resolved against
 * the owner's product channels or channel type, and Write stores them back. Changing Type discards
 * all pairs, so Type must be set before Datapoints is filled.
 */
using NLog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [DebuggerDisplay("{Type.Id}")]
    public class WidgetGroupType : IModelObject, INotifyPropertyChanged, IDataErrorInfo, ChannelTypes.IChannelTypeVisitable, Products.IProductVisitable
    {

        public WidgetType Type
        {
            get
            {
                return type;
            }
            // Clearing on change stops pairs from pointing at widget datapoints of the previous
            // type.
            set
            {
                if (value != type)
                {
                    type = value;
                    Datapoints.Clear();
                    OnPropertyChanged("Type");
                }
            }
        }

        private WidgetType type;

        /// <summary>
        /// Plain flag. GetDefaultType picks the first type with it set, and Write emits it only
        /// when true.
        /// </summary>
        public bool IsDefault
        {
            get;
            set;
        }

        public WidgetGroup WidgetGroup
        {
            get;
            private set;
        }

        public ObservableCollection<WidgetGroupTypeDatapoint> Datapoints
        {
            get;
            private set;
        }

        /// <summary>
        /// Needs a non-null Type. For example, group path "P/widgetGroup[g1]" and type Id "t" give
        /// "P/widgetGroup[g1]/widgetType[t]".
        /// </summary>
        public new string Path
        {
            get
            {
                return this.WidgetGroup.Path + "/widgetType[" + Type.Id + "]";
            }
        }

        public WidgetGroupType(WidgetGroup widgetGroup)
        {
            this.WidgetGroup = widgetGroup;
            Datapoints = new ObservableCollection<WidgetGroupTypeDatapoint>();
        }

        internal void Clone(WidgetGroupType source)
        {
            // Type is assigned first because setting it clears Datapoints, which would wipe any
            // copies added before it.
            Type = source.Type;
            IsDefault = source.IsDefault;
            foreach (WidgetGroupTypeDatapoint dp in source.Datapoints)
            {
                // Each copy gets this entry as its parent, while the channel and datapoint objects
                // are carried over from the source.
                WidgetGroupTypeDatapoint ndp = new WidgetGroupTypeDatapoint(this);
                Datapoints.Add(ndp);
                ndp.Clone(dp);
            }
        }

        public void Accept(IWithWidgetGroupVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (WidgetGroupTypeDatapoint dp in Datapoints)
                {
                    dp.Accept(visitor);
                }
            }
        }

        public void Accept(ChannelTypes.IChannelTypeVisitor visitor)
        {
            Accept(visitor as IWithWidgetGroupVisitor);
        }

        public void Accept(Products.IProductVisitor visitor)
        {
            Accept(visitor as IWithWidgetGroupVisitor);
        }

        /// <summary>
        /// Pairs each widget datapoint of Type with every channel-type datapoint whose direction
        /// fits and whose MainCC equals the widget datapoint's non-null CC. One entry is added per
        /// match.
        /// </summary>
        public bool MapDatapoints(ChannelType ft, bool stopIfIncomplete)
        {
            bool incomplete = false;
            foreach (WidgetDatapoint widt in Type.Datapoints)
            {
                // A non-discriminant datapoint counts as complete even with no match; a
                // discriminant one counts only after a pairing.
                bool complete = (!widt.IsDiscriminant);

                foreach (Datapoint fdp in ft.Datapoints)
                {
                    if (
                        (!Type.IsSimulation && ((fdp.Flags == DatapointFlag.I || fdp.Flags == DatapointFlag.IX)  && widt.Flags == WidgetDatapointFlag.O)) ||
                        ((fdp.Flags == DatapointFlag.O || fdp.Flags == DatapointFlag.OV) && widt.Flags == WidgetDatapointFlag.I) ||
                        (Type.IsSimulation && ((fdp.Flags == DatapointFlag.I || fdp.Flags == DatapointFlag.IX) && widt.Flags == WidgetDatapointFlag.I)) ||
                        (Type.IsSimulation && ((fdp.Flags == DatapointFlag.O || fdp.Flags == DatapointFlag.OV) && widt.Flags == WidgetDatapointFlag.O))
                            )
                    {
                        if ((widt.CC != null) && (fdp.MainCC == widt.CC))
                        {
                            WidgetGroupTypeDatapoint wgtdp = new WidgetGroupTypeDatapoint(this) { Datapoint = fdp, WidgetDatapoint = widt };
                            Datapoints.Add(wgtdp);
                            complete = true;
                        }
                    }
                }
                // Stops at the first unmatched discriminant datapoint. Pairs already added stay in
                // Datapoints even though false is returned.
                if (stopIfIncomplete && !complete)
                {
                    if (widt.IsDiscriminant)
                    {
                        incomplete = true;
                        break;
                    }
                }
            }
            // True only when no discriminant datapoint stopped the scan and at least one pair
            // exists. With stopIfIncomplete false, the result only says whether any pair was made.
            return !incomplete && Datapoints.Count > 0;
        }

        //
        // IDataErrorInfo interface
        //

        public string Error
        {
            get
            {
                return "";
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Only Type is validated; every other name returns null.
                if (columnName == "Type" && Type == null)
                {
                    return "The type is mandatory";
                }
                return null;
            }
        }

        //
        // INotifyPropertyChanged interface
        //

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private const string AT_TYPE = "type";

        private const string AT_DEFAULT = "default";

        private const string AT_EMULATION = "emulation";

        private const string EL_DATAPOINT = "datapoint";

        /// <summary>
        /// Fills the entry from its XML element and disposes the reader. The widget type is
        /// resolved by id from types, and First throws InvalidOperationException when none matches.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<WidgetType> types)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Type = types.First(i => i.Id == reader.GetAttribute(AT_TYPE));
                // Only the exact text "true" sets IsDefault.
                IsDefault = reader.GetAttribute(AT_DEFAULT) == "true";
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                {
                                    WidgetGroupTypeDatapoint dp = new WidgetGroupTypeDatapoint(this);
                                    dp.Read(reader.ReadSubtree(), Type.Datapoints);
                                    ChannelType ct = null;
                                    // For a product, the pair's channel is found by funcId among
                                    // the product's channels, and that channel's type supplies the
                                    // datapoint. For a channel type owner, the owner itself
                                    // supplies it. A missing id makes First throw.
                                    if (this.WidgetGroup.ProductOrChannelType is Product)
                                    {
                                        Product prod = this.WidgetGroup.ProductOrChannelType as Product;
                                        dp.Channel = prod.Channels.First(i => i.Id == dp.ChannelId);
                                        ct = dp.Channel.Type;
                                    }
                                    else
                                    {
                                        ct = this.WidgetGroup.ProductOrChannelType as ChannelType;
                                    }
                                    dp.Datapoint = ct.Datapoints.First(i => i.Id == dp.DpId);
                                    Datapoints.Add(dp);
                                    break;
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes attributes into an element started by the caller. The type attribute is omitted
        /// when Type is null, and pairs with a blank DpId are skipped.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            if (Type != null)
            {
                writer.WriteAttributeString(AT_TYPE, Type.Id);
            }
            if (IsDefault)
            {
                writer.WriteAttributeString(AT_DEFAULT, "true");
            }

            foreach (WidgetGroupTypeDatapoint wdp in Datapoints)
            {
                if (!String.IsNullOrWhiteSpace(wdp.DpId))
                {
                    writer.WriteStartElement(EL_DATAPOINT);
                    wdp.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
