/*
 * Models one preset of a channel type: an id, an order, an icon reference, default and scene
 * flags, an optional semantic string, an optional datapoint of the owning channel type, and a list
 * of parameter values. It is read from and written to the channel type XML together with its
 * ChannelTypePresetParameter children. It validates itself through the IDataErrorInfo indexer and
 * walks those children when visited. References are resolved by id: datapoints against the owning
 * ChannelType, and parameters against the collection given to Read or the channel type's
 * parameters in Clone.
 */
using System;
using System.Xml;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public class ChannelTypePreset : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable
    {

        private string id;
        private int order;

        private const string AT_ID = "id";
        private const string AT_ORDER = "order";
        private const string AT_ICON = "icon";
        private const string AT_DEFAULT = "default";
        private const string AT_SCENE = "scene";
        private const string AT_SEMANTIC = "semantic";
        private const string AT_AUTOPRESET  = "autopreset";
        private const string EL_PARAMETER = "parameter";

        /// <summary>
        /// Set once in the constructor. Path, validation, Clone and Read all reach the parent
        /// through it, so Path throws if it is null.
        /// </summary>
        public ChannelType ChannelType { get; private set; }
        public string Id { get { return this.id; } set { if (value != this.id) { this.id = value; OnPropertyChanged ("Id"); } } }
        public int Order { get { return this.order; } set { if (value != this.order) { this.order = value; OnPropertyChanged ("Order"); } } }
        public Icon Icon { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Holds one of the owning channel type's datapoints as an object reference, and is
        /// serialized as that datapoint's id.
        /// </summary>
        public Datapoint AutoPresetDatapoint { get; set; }
        public bool IsScene { get; set; }
        public String Semantic { get; set; }
        public ObservableCollection<ChannelTypePresetParameter> Parameters { get; private set; } = new ObservableCollection<ChannelTypePresetParameter>();
        /// <summary>
        /// Appends preset[Id] to the channel type's path; for example, id eco gives the channel
        /// type path followed by /preset[eco].
        /// </summary>
        public String Path 
        {
            get
            {
                return ChannelType.Path + "/preset[" + Id + "]";
            }
        }

        public ChannelTypePreset(ChannelType channelType, string id = null, int order = 0)
        {
            this.ChannelType = channelType;
            Id = id;
            Order = order;
            IsScene = false;
        }

        /// <summary>
        /// Copies source into this preset but keeps an Id or Order already given to the
        /// constructor. For example, new ChannelTypePreset(ct, "eco2") cloned from eco keeps eco2
        /// and takes eco's order. Parameters are rebuilt as new objects owned by this preset. The
        /// auto-preset datapoint is looked up by id in this preset's channel type, so First throws
        /// when that type has no datapoint with the same id.
        /// </summary>
        internal void Clone (ChannelTypePreset source)
        {
            base.Clone (source);
            if (Id == null) Id = source.Id;
            if (Order == 0) Order = source.Order;
            Order = (order != 0) ? order : source.Order;
            IsDefault = false; // unique preset default
            Icon = source.Icon;
            IsScene = false; // unique preset scene
            Semantic = source.Semantic;
            foreach (ChannelTypePresetParameter param in source.Parameters)
            {
                ChannelTypePresetParameter newParam = new ChannelTypePresetParameter (this);
                Parameters.Add (newParam);
                newParam.Clone (param);
            }
            if (source.AutoPresetDatapoint != null)
            {
                AutoPresetDatapoint = ChannelType.Datapoints.First (a => a.Id == source.AutoPresetDatapoint.Id);
            }
        }

        /// <summary>
        /// Parameters are visited only when Visit returns true for this preset, so a visitor can
        /// skip them.
        /// </summary>
        public void Accept (IChannelTypeVisitor visitor)
        {
            if (visitor.Visit (this))
            {
                foreach (ChannelTypePresetParameter param in Parameters)
                {
                    param.Accept (visitor);
                }
            }
        }

        #region IModelObject
        public string Error
        {
            get { return ""; }
        }

        /// <summary>
        /// Validates one property for IDataErrorInfo, returning the first failing rule's message or
        /// null. Id rules are checked in this order: blank, contains a space, duplicate among the
        /// channel type's presets (this object excluded), then a .changeme suffix. For example,
        /// "mode.changeme" passes the first three and gets the last message. Label is checked
        /// through the base class's localized strings.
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
                        if (Id.Contains (" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        if (ChannelType.Presets.Any (i => i.Id == Id && i != this))
                        {
                            return "The Id must be unique";
                        }
                        if (Id.EndsWith (".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Icon":
                        if (Icon == null)
                        {
                            return "The icon is mandatory";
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
        /// Reads the attributes of a preset element, then its parameter and localized-string
        /// children; the using disposes the subtree reader passed in. Order is required: int.Parse
        /// throws when the attribute is missing or not a number. Only the exact text "true" sets
        /// IsDefault or IsScene.
        /// </summary>
        internal void Read (XmlReader reader, ICollection<Parameter> parameters)
        {
            using (reader)
            {
                reader.MoveToContent ();
                Id = reader.GetAttribute (AT_ID);
                Order = int.Parse (reader.GetAttribute (AT_ORDER));
                if (reader.GetAttribute (AT_ICON) != null)
                {
                    // Only the icon's id is filled in here.
                    Icon = new Icon { Id = reader.GetAttribute (AT_ICON) };
                }
                if (reader.GetAttribute (AT_DEFAULT) != null)
                {
                    IsDefault = reader.GetAttribute (AT_DEFAULT) == "true";
                }
                if (reader.GetAttribute (AT_SCENE) != null)
                {
                    IsScene = reader.GetAttribute (AT_SCENE) == "true";
                }
                Semantic = reader.GetAttribute (AT_SEMANTIC);
                if (reader.GetAttribute (AT_AUTOPRESET) != null)
                {
                    // Resolved against the owning channel type's Datapoints, so they must already
                    // be loaded; an unknown id makes First throw.
                    AutoPresetDatapoint = ChannelType.Datapoints.First (a => a.Id == reader.GetAttribute (AT_AUTOPRESET));
                }

                while (reader.Read ())
                {
                    if (reader.IsStartElement ())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_PARAMETER:
                                ChannelTypePresetParameter newParam = new ChannelTypePresetParameter (this);
                                // Parameter references are resolved against the collection passed
                                // in, not against the channel type.
                                newParam.Read (reader.ReadSubtree (), parameters);
                                Parameters.Add (newParam);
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
            L10N.ChannelTypePresetL10N item = new L10N.ChannelTypePresetL10N ();
            item.Read (lang, reader);
            Localizations.Add (lang, item);
        }

        /// <summary>
        /// Attributes come first because an XmlWriter accepts them only before child content. False
        /// flags and a blank semantic are omitted, and Read turns them back into false and null.
        /// Localized strings are skipped when export is set.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString (AT_ID, Id);
            writer.WriteAttributeString (AT_ORDER, Order.ToString ());
            if (Icon != null)
            {
                writer.WriteAttributeString (AT_ICON, Icon.Id);
            }
            if (IsDefault)
            {
                writer.WriteAttributeString (AT_DEFAULT, "true");
            }
            if (IsScene)
            {
                writer.WriteAttributeString (AT_SCENE, "true");
            }
            if (!string.IsNullOrWhiteSpace (Semantic))
            {
                writer.WriteAttributeString (AT_SEMANTIC, Semantic);
            }
            if (AutoPresetDatapoint != null)
            {
                writer.WriteAttributeString (AT_AUTOPRESET, AutoPresetDatapoint.Id);
            }
            foreach (ChannelTypePresetParameter param in Parameters)
            {
                writer.WriteStartElement (EL_PARAMETER);
                param.Write (writer, export);
                writer.WriteEndElement ();
            }
            if (!export)
            {
                WriteLocalizedItem (writer);
            }
        }

        /// <summary>
        /// Writes only the semantic attribute, and only when it holds non-whitespace text.
        /// </summary>
        internal void WriteCatalog(XmlWriter writer)
        {
            if (!string.IsNullOrWhiteSpace (Semantic))
            {
                writer.WriteAttributeString (AT_SEMANTIC, Semantic);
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
