/*
 * Holds the value that a preset assigns to one of the channel type's parameters; the owning
 * ChannelTypePreset is set in the constructor. It reads and writes the id and value attributes of
 * a parameter element, turning the id into a Parameter object. Validation requires a parameter
 * that is not already used in the same preset, and a value that is not blank.
 */
using System;
using System.Xml;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;

using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public class ChannelTypePresetParameter :  IModelObject, INotifyPropertyChanged, IDataErrorInfo, IChannelTypeVisitable
    {

        private Parameter parameter;
        private String value;

        private const string AT_ID  = "id";
        private const string AT_VALUE = "value";

        public ChannelTypePreset Preset { get; private set; }
        public Parameter Parameter { get { return this.parameter; } set { if (value != this.parameter) { this.parameter = value; OnPropertyChanged ("Parameter"); } } }
        public String Value { get { return this.value; } set { if (value != this.value) { this.value = value; OnPropertyChanged ("Value"); } } }
        /// <summary>
        /// Needs Parameter to be set; unlike Path, it has no fallback for null.
        /// </summary>
        public String Key { get  { return Parameter.Id;  } }
        public String Path 
        {
            get
            {
                // Shows a question mark for an unset parameter, for example /preset[eco]/param[?]
                // after the channel type path.
                return Preset.Path + "/param[" + (Parameter != null ? Parameter.Id : "?") + "]";
            }
        }

        public ChannelTypePresetParameter(ChannelTypePreset preset)
        {
            Preset = preset;
        }

        /// <summary>
        /// The parameter is looked up by id in the owning preset's channel type. A copy into
        /// another channel type therefore binds to that type's parameter with the same id, and
        /// First throws when there is none.
        /// </summary>
        internal void Clone (ChannelTypePresetParameter source)
        {
            Value = source.Value;
            Parameter = Preset.ChannelType.Parameters.First (a => a.Id == source.Parameter.Id);
        }

        public void Accept (IChannelTypeVisitor visitor)
        {
            visitor.Visit (this);
        }

        #region IModelObject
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
                        {
                            return "The parameter is mandatory";
                        }
                        // Duplicates are found by object reference among this preset's other
                        // entries.
                        if (Preset.Parameters.FirstOrDefault (i => i.Parameter == Parameter && i != this) != null)
                        {
                            return "The parameter is already used in this preset";
                        }
                        break;
                    case "Value":
                        if (Value == null || Value.Trim() == "")
                        {
                            return "The value is mandatory";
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
        internal void Read (XmlReader reader, ICollection<Parameter> parameters)
        {
            using (reader)
            {
                reader.MoveToContent ();
                // First throws for an id that is not in parameters. Value stays null when the
                // attribute is absent, and Write later emits it as an empty string.
                Parameter = parameters.First (i => i.Id == reader.GetAttribute (AT_ID));
                Value = reader.GetAttribute (AT_VALUE);
            }
        }

        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString (AT_ID, Parameter.Id);
            writer.WriteAttributeString (AT_VALUE, (Value != null) ? Value : "");
        }
        #endregion
    }
}
