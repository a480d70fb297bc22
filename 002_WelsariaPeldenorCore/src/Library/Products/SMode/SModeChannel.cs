/*
 * Maps a Channel's type datapoints and parameters to S-Mode datapoint and parameter entries, read
 * from and written to XML child elements. The instance follows the channel type's collections so
 * that entries whose source item is removed are dropped; if the channel has no type yet, it waits
 * for a Type change before subscribing. CleanUp undoes whichever subscriptions the current Type
 * state implies. Accept walks datapoints, then parameters, when the visitor chooses to descend.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Library.Products.SMode
{
    public class SModeChannel : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        public const string EXT_TYPE = "SModeChannelExtension";

        private const string EL_DATAPOINT = "datapoint";

        private const string EL_PARAMETER = "parameter";

        public Channel Channel { get; private set; }

        public ObservableCollection<SModeDatapoint> Datapoints { get; private set; }

        public ObservableCollection<SModeParameter> Parameters { get; private set; }

        public string Path => Channel.Path + "/smode";

        public SModeChannel(Channel channel)
        {
            Channel = channel;
            Datapoints = new ObservableCollection<SModeDatapoint>();
            Parameters = new ObservableCollection<SModeParameter>();
            // The type may be assigned later; until then only the channel's own PropertyChanged is
            // watched.
            if (Channel.Type == null)
            {
                Channel.PropertyChanged += Channel_PropertyChanged;
            }
            else
            {
                Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
                Channel.Type.Datapoints.CollectionChanged += ChannelDatapoints_CollectionChanged;
            }
        }

        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Channel.Type) && Channel.Type != null)
            {
                // Unsubscribes first so the collection handlers are attached once, on the first
                // non-null Type; later Type changes are not followed here.
                Channel.PropertyChanged -= Channel_PropertyChanged;
                Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
                Channel.Type.Datapoints.CollectionChanged += ChannelDatapoints_CollectionChanged;
            }
        }

        public void CleanUp()
        {
            // Mirrors the constructor: without a type only the property handler is attached, with
            // one only the collection handlers are.
            if (Channel.Type == null)
            {
                Channel.PropertyChanged -= Channel_PropertyChanged;
            }
            else
            {
                Channel.Type.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
                Channel.Type.Datapoints.CollectionChanged -= ChannelDatapoints_CollectionChanged;
            }
        }

        private void ChannelDatapoints_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (object dp in e.OldItems)
                    {
                        // Backwards loop so RemoveAt does not skip entries; every mapping of a
                        // removed datapoint is dropped. Other actions, Reset included, are
                        // ignored.
                        for (int i = (Datapoints.Count - 1); i >= 0; i--)
                        {
                            if (Datapoints[i].Datapoint == dp)
                            {
                                Datapoints.RemoveAt(i);
                            }
                        }
                    }
                    break;
            }
        }

        private void ChannelParameters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (object par in e.OldItems)
                    {
                        // Only the first mapping of each removed parameter is removed; the break
                        // also keeps the forward loop from using indexes shifted by RemoveAt.
                        for (var i = 0; i < Parameters.Count; i++)
                        {
                            if (Parameters[i].Parameter == par)
                            {
                                Parameters.RemoveAt(i);
                                break;
                            }
                        }
                    }
                    break;
            }
        }

        public void Clone(IExtension source)
        {
            var src = source as SModeChannel;

            foreach (var par in src.Parameters)
            {
                // Copies are bound to this instance's Channel and added before their content is
                // cloned.
                var cpy = new SModeParameter(Channel);
                Parameters.Add(cpy);
                cpy.Clone(par);
            }

            foreach (var dp in src.Datapoints)
            {
                var cpy = new SModeDatapoint(Channel);
                Datapoints.Add(cpy);
                cpy.Clone(dp);
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            // The visitor's return value decides whether child entries are visited.
            if (visitor.Visit(this))
            {
                foreach (var dp in Datapoints)
                {
                    dp.Accept(visitor);
                }
                foreach (var prm in Parameters)
                {
                    prm.Accept(visitor);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                // Without a type there is nothing to compare against, so no error is reported.
                if (Channel.Type != null)
                {
                    switch (columnName)
                    {
                        case nameof(Datapoints):
                            // Counts only: datapoints are compared with all type datapoints,
                            // parameters only with the configurable ones.
                            if (Datapoints.Count < Channel.Type.Datapoints.Count)
                                return "S-Mode: Some datapoints are not mapped";
                            break;
                        case nameof(Parameters):
                            if (Parameters.Count < Channel.Type.Parameters.Where(p => p.IsConfigurable).Count())
                                return "S-Mode: Some parameters are not mapped";
                            break;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// No attributes are read; every child start element is checked, and entries left with a
        /// null Datapoint or Parameter after reading are not added.
        /// </summary>
        internal void Read(XmlReader reader, ObservableCollection<Datapoint> datapoints, ObservableCollection<Commons.Parameter> parameters)
        {
            using (reader)
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                var dp = new SModeDatapoint(Channel);
                                dp.Read(reader.ReadSubtree(), datapoints);
                                if (dp.Datapoint != null)
                                    Datapoints.Add(dp);
                                break;

                            case EL_PARAMETER:
                                var prm = new SModeParameter(Channel);
                                prm.Read(reader.ReadSubtree(), parameters);
                                if (prm.Parameter != null)
                                    Parameters.Add(prm);
                                break;
                        }
                    }
                }
            }
        }

        public void Write(XmlWriter writer, bool export)
        {
            // Datapoints are written before parameters, and entries with a blank Sid are skipped.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);

            foreach (SModeDatapoint dp in Datapoints)
            {
                if (string.IsNullOrWhiteSpace(dp.Sid))
                    continue;
                writer.WriteStartElement(EL_DATAPOINT);
                dp.Write(writer, export);
                writer.WriteEndElement();
            }

            foreach (SModeParameter param in Parameters)
            {
                if (string.IsNullOrWhiteSpace(param.Sid))
                    continue;
                writer.WriteStartElement(EL_PARAMETER);
                param.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        public void WriteCatalog(XmlWriter writer)
        {
            // Catalog output carries only the type name, with no datapoint or parameter children.
            writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
        }
    }
}
