/*
 * Holds one value of a preset: a parameter, optionally scoped to a channel, and the string value
 * to apply to it. A channel-scoped entry takes its parameter from the channel's type, while an
 * entry without a channel takes it from the product-level parameters. Read, Clone and Key all
 * follow this split. Parameter and Value raise PropertyChanged when changed, and the indexer
 * reports validation messages.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class ProductPresetParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        private Parameter parameter;
        private string value;

        private const string AT_ID = "id";
        private const string AT_VALUE = "value";
        private const string AT_CHANNEL = "channel";

        public ProductPreset Preset { get; private set; }
        public Parameter Parameter
        {
            get { return parameter; }
            set
            {
                if (value != parameter)
                {
                    parameter = value;
                    OnPropertyChanged("Parameter");
                }
            }
        }
        public string Value
        {
            get { return value; }
            set
            {
                if (value != this.value)
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        public Channel Channel { get; set; }

        /// <summary>
        /// For channel "ch1" and parameter "speed" the key is "ch1|speed"; with no channel it is
        /// just "speed". Parameter must be set.
        /// </summary>
        public string Key
        {
            get
            {
                if (Channel == null)
                {
                    return Parameter.Id;
                }
                else
                {
                    return Channel.Id + "|" + Parameter.Id;
                }
            }
        }

        /// <summary>
        /// Uses "?" while no parameter is chosen so the path can still be built.
        /// </summary>
        public string Path => Preset.Path + "/param[" + (Parameter != null ? Parameter.Id : "?") + "]";

        public ProductPresetParameter(ProductPreset preset)
        {
            Preset = preset;
        }

        /// <summary>
        /// The channel is looked up by id in this preset's product, while the parameter object is
        /// shared with the source, since it comes from the channel type. A product-level parameter
        /// is instead looked up by id. Either lookup throws if the id is absent from the target
        /// product.
        /// </summary>
        internal void Clone(ProductPresetParameter source)
        {
            Value = source.Value;

            if (source.Channel != null)
            {
                Channel = Preset.Product.Channels.First(i => i.Id == source.Channel.Id);
                Parameter = source.Parameter;
            }
            else
            {
                Parameter = Preset.Product.Parameters.First(i => i.Id == source.Parameter.Id);
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            visitor.Visit(this);
        }

        #region IDataErrorInfo implement

        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Parameter":
                        if (Parameter == null)
                            return "The parameter is mandatory";
                        // Duplicates are found by reference equality on Channel and Parameter, so
                        // the same parameter on two different channels is allowed.
                        if (Preset.Parameters.FirstOrDefault(i => i.Channel == Channel && i.Parameter == Parameter && i != this) != null)
                            return "The parameter is already used in this preset";
                        break;

                    case "Value":
                        // Whitespace-only values count as missing.
                        if (Value == null || Value.Trim() == "")
                            return "The value is mandatory";
                        break;
                }
                return null;
            }
        }

        #endregion
        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
        #region Read/write in XML

        internal void Read(XmlReader reader, ICollection<Parameter> parameters, ICollection<Channel> channels)
        {
            // Disposes the subtree reader when done.
            using (reader)
            {
                reader.MoveToContent();

                Value = reader.GetAttribute(AT_VALUE);

                // With a channel attribute, the id is looked up among that channel's type
                // parameters. First throws if either the channel or the parameter is not found.
                if (reader.GetAttribute(AT_CHANNEL) != null)
                {
                    Channel = channels.First(i => i.Id == reader.GetAttribute(AT_CHANNEL));
                    Parameter = Channel.Type.Parameters.First(i => i.Id == reader.GetAttribute(AT_ID));
                }
                else
                {
                    // Without a channel, the id must match one of the supplied product-level
                    // parameters.
                    Parameter = parameters.First(i => i.Id == reader.GetAttribute(AT_ID));
                }
            }
        }

        /// <summary>
        /// Each attribute is written only when set, so a blank value is omitted and comes back as
        /// null on read.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            if (Channel != null)
            {
                writer.WriteAttributeString(AT_CHANNEL, Channel.Id);
            }
            if (Parameter != null)
            {
                writer.WriteAttributeString(AT_ID, Parameter.Id);
            }
            if (!string.IsNullOrWhiteSpace(Value))
            {
                writer.WriteAttributeString(AT_VALUE, Value);
            }
        }

        #endregion
    }
}
