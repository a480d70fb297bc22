/*
 * Represents one pairing between a widget datapoint and a channel-type datapoint, optionally on a
 * specific product channel. The channel and the channel-type datapoint are each held both as an id
 * string and as a resolved object. Getters prefer the object's Id, assigning a new string drops
 * the object, and assigning an object syncs the string. Read sets only the strings and the widget
 * datapoint, and WidgetGroupType.Read resolves the objects.
 */
using NLog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class WidgetGroupTypeDatapoint : IModelObject, INotifyPropertyChanged, IDataErrorInfo, Products.IProductVisitable, ChannelTypes.IChannelTypeVisitable
    {

        public WidgetGroupType WidgetGroupType { get; private set; }

        public WidgetDatapoint WidgetDatapoint
        {
            get;
            set;
        }

        /// <summary>
        /// While a channel is set, the getter returns its Id instead of the stored string. The
        /// setter compares with the stored string, not the getter's value, and clears the channel
        /// on a change.
        /// </summary>
        public string ChannelId
        {
            get
            {
                if (channel == null)
                {
                    return channelId;
                }
                return channel.Id;
            }
            set
            {
                if (channelId != value)
                {
                    channel = null;
                    channelId = value;
                    OnPropertyChanged("ChannelId");
                }
            }
        }

        private string channelId;

        public Channel Channel
        {
            get
            {
                return channel;
            }
            // Assigning null keeps the old channelId and raises no notification, so ChannelId
            // still returns the old string.
            set
            {
                if (channel != value)
                {
                    channel = value;
                    if (channel != null)
                    {
                        channelId = channel.Id;
                        OnPropertyChanged("ChannelId");
                    }
                }
            }
        }

        private Channel channel;

        public string DpId
        {
            get
            {
                if (datapoint == null)
                {
                    return dpId;
                }
                return datapoint.Id;
            }
            // Goes through the Datapoint property to drop the resolved object, which raises
            // nothing when clearing.
            set
            {
                if (dpId != value)
                {
                    Datapoint = null;
                    dpId = value;
                    OnPropertyChanged("DpId");
                }
            }
        }

        private string dpId;

        public Datapoint Datapoint
        {
            get
            {
                return datapoint;
            }
            // Same pattern as Channel: a non-null datapoint overwrites dpId and notifies DpId,
            // while null leaves dpId as it was.
            set
            {
                if (datapoint != value)
                {
                    datapoint = value;
                    if (datapoint != null)
                    {
                        dpId = datapoint.Id;
                        OnPropertyChanged("DpId");
                    }
                }
            }
        }

        private Datapoint datapoint;

        /// <summary>
        /// Needs WidgetDatapoint to be set. Extends the parent entry's path with "/datapoint[" and
        /// the widget datapoint Id.
        /// </summary>
        public new string Path
        {
            get
            {
                return this.WidgetGroupType.Path + "/datapoint[" + WidgetDatapoint.Id + "]";
            }
        }

        public WidgetGroupTypeDatapoint(WidgetGroupType type)
        {
            this.WidgetGroupType = type;
        }

        /// <summary>
        /// Writes the backing fields directly, so no PropertyChanged fires. The resolved objects
        /// are shared with source, not copied.
        /// </summary>
        internal void Clone(WidgetGroupTypeDatapoint source)
        {
            this.channel = source.Channel;
            this.channelId = source.ChannelId;
            this.dpId = source.DpId;
            this.datapoint = source.Datapoint;
            this.WidgetDatapoint = source.WidgetDatapoint;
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
        /// Leaf of the visitor walk; the result of Visit is ignored.
        /// </summary>
        public void Accept(IWithWidgetGroupVisitor visitor)
        {
            visitor.Visit(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Error
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Only WidgetDatapoint and DpId are checked. A DpId that is null or whitespace fails,
        /// which also covers the entries WidgetGroupType.Write skips.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "WidgetDatapoint":
                        if (WidgetDatapoint == null)
                        {
                            return "The widget datapoint is mandatory";
                        }
                        break;
                    case "DpId":
                        if (string.IsNullOrWhiteSpace(DpId))
                        {
                            return "The channel type datapoint is mandatory";
                        }
                        break;
                }
                return null;
            }
        }

        private const string AT_ID = "id";

        private const string AT_FUNCID = "funcId";

        private const string AT_DPID = "dpId";

        /// <summary>
        /// Resolves the widget datapoint by id and throws InvalidOperationException when it is
        /// absent. dpId and funcId are kept as strings, with the funcId attribute feeding
        /// ChannelId.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<WidgetDatapoint> datapoints)
        {
            using (reader)
            {
                reader.MoveToContent();
                WidgetDatapoint = datapoints.First(i => i.Id == reader.GetAttribute(AT_ID));
                DpId = reader.GetAttribute(AT_DPID);
                ChannelId = reader.GetAttribute(AT_FUNCID);
            }
        }

        /// <summary>
        /// The id attribute needs a non-null WidgetDatapoint. A null DpId is written as an empty
        /// dpId, and funcId appears only for a non-blank ChannelId, so entries without a channel
        /// omit it.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, WidgetDatapoint.Id);
            writer.WriteAttributeString(AT_DPID, DpId ?? "");
            if (!String.IsNullOrWhiteSpace(ChannelId))
            {
                writer.WriteAttributeString(AT_FUNCID, ChannelId);
            }
        }
    }
}
