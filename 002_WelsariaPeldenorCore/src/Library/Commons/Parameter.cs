/*
 * Models one parameter of a product or channel type: its settings are change-notifying properties,
 * its per-property checks come through the IDataErrorInfo indexer, and its state round-trips
 * through the attributes and child elements of one XML element. Read fills attributes and then
 * builds Activation and Affectation children from the nested elements. Write emits the same shape,
 * so attributes that are left out on writing keep their constructor defaults on reading.
 * Visibility is fixed by the constructor and gates both reading and writing of the type,
 * read-only, tunable and scene-lock attributes, so it must be right before Read runs. Clone
 * deep-copies another parameter and relinks the criteria only when both share one owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons.L10N;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// Each parameter is bound to the owner passed to its constructor. Path and the uniqueness
    /// check both go through that owner, so it must not be null.
    /// </summary>
    [DebuggerDisplay("{Id}")]
    public class Parameter : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable, IProductVisitable
    {
        private string id;
        private string defaultValue;
        private bool visible;
        private bool readOnly;
        private bool tunable;
        private bool configurable;
        private bool isBasic;
        private ParameterType type;
        private int order;
        private Activation activation;
        private Section section;
        private const string AT_ID = "id";
        private const string AT_DEFAULT_VALUE = "defaultValue";
        private const string AT_TYPE = "type";
        private const string AT_ORDER = "order";
        private const string AT_READONLY = "readOnly";
        private const string AT_TUNABLE = "tunable";
        private const string AT_CONFIGURABLE = "configurable";
        private const string AT_BASIC = "basic";
        private const string AT_SCENE_SLOT = "sceneSlot";
        private const string AT_SCENE_NUMBER = "sceneNumber";
        private const string AT_SCENE_SLOT_NUMBER = "sceneSlotNumber";
        private const string AT_SCENE_VALUE_INDEX = "sceneValueIndex";
        private const string AT_SCENE_VALUE_CONVERTER = "sceneValueConverter";
        private const string AT_LOCKED_FOR_SCENE = "lockedForScene";

        private const string EL_ACTIVATION = "activation";
        private const string EL_AFFECTATION = "affectation";
        private const string EL_COMMENT = "comment";

        /// <summary>
        /// This list is empty, so in the Id check no "dev-" id is exempted by it.
        /// </summary>
        private static string[] RESERVED_IDS = {};

        public string Id
        {
            get { return id; }
            set
            {
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string DefaultValue
        {
            get { return defaultValue; }
            set
            {
                if (value != defaultValue)
                {
                    defaultValue = value;
                    OnPropertyChanged("DefaultValue");
                }
            }
        }

        public byte[] Image { get; set; }

        public bool IsVisible
        {
            get { return visible; }
            set
            {
                if (value != visible)
                {
                    visible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public bool IsReadOnly
        {
            get { return readOnly; }
            set
            {
                if (value != readOnly)
                {
                    readOnly = value;
                    OnPropertyChanged("IsReadOnly");
                }
            }
        }

        public bool IsTunableOnSite
        {
            get { return tunable; }
            set
            {
                if (value != tunable)
                {
                    tunable = value;
                    OnPropertyChanged("IsTunableOnSite");
                }
            }
        }

        public bool IsConfigurable
        {
            get { return configurable; }
            set
            {
                if (value != configurable)
                {
                    configurable = value;
                    OnPropertyChanged("IsConfigurable");
                }
            }
        }

        public bool IsBasic
        {
            get { return isBasic; }
            set
            {
                if (value != isBasic)
                {
                    isBasic = value;
                    OnPropertyChanged("IsBasic");
                }
            }
        }

        public ParameterType Type
        {
            get { return type; }
            set
            {
                // Null is ignored, so once a type is set it cannot be cleared through this setter,
                // and a failed type lookup in Read keeps the previous type.
                if (value != type && value != null)
                {
                    type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        public int Order
        {
            get { return order; }
            set
            {
                if (value != order)
                {
                    order = value;
                    OnPropertyChanged("Order");
                }
            }
        }

        public Activation Activation
        {
            get { return activation; }
            set
            {
                // Unlike most setters here, this one raises PropertyChanged even when the same
                // instance is assigned again.
                activation = value;
                OnPropertyChanged("Activation");
            }
        }

        public ObservableCollection<Affectation> Affectations { get; set; }

        public IWithParameters ProductOrChannelType { get; private set; }

        public int SceneSlotNumber { get; set; }

        public bool IsSceneSlot { get; set; }

        public bool IsSceneNumber { get; set; }

        public int SceneValueIndex { get; set; }

        public SceneValueConverter SceneValueConverter { get; set; }

        public bool IsLockedForScene { get; set; }

        public string Path
        {
            // For an owner path "P" and Id "x" this yields "P/param[x]"; a null Id gives
            // "P/param[]".
            get { return ProductOrChannelType.Path + "/param[" + Id + "]"; }
        }

        internal Section Section
        {
            get { return section; }
            set
            {
                section = value;
                OnPropertyChanged("Section");
            }
        }

        internal string Comment { get; set; }

        /// <summary>
        /// configurable and isBasic are set through their fields, so no change events fire for
        /// them. Configurable starts as true, which is why Write emits that attribute only when it
        /// is false.
        /// </summary>
        public Parameter(IWithParameters productOrChannelType, bool visible, string id = null, int order = 0)
        {
            Id = id;
            Order = order;
            configurable = true;
            isBasic = false;

            ProductOrChannelType = productOrChannelType;

            IsVisible = visible;
            Affectations = new ObservableCollection<Affectation>();
        }
        
        /// <summary>
        /// Id and Order are copied only while unset (null or 0), so a clone created with its own id
        /// and order keeps them. Other settings are overwritten, including IsVisible-gated ones,
        /// while IsVisible itself is kept.
        /// </summary>
        internal void Clone(Parameter source)
        {
            base.Clone(source);

            if (Id == null)
                Id = source.Id;
            if (Order == 0)
                Order = source.Order;
            DefaultValue = source.DefaultValue;
            IsReadOnly = source.IsReadOnly;
            IsTunableOnSite = source.IsTunableOnSite;
            IsConfigurable = source.IsConfigurable;
            IsBasic = source.IsBasic;
            Type = source.Type;
            Comment = source.Comment;
            Image = source.Image;
            IsSceneSlot = source.IsSceneSlot;
            IsSceneNumber = source.IsSceneNumber;
            SceneSlotNumber = source.SceneSlotNumber;
            SceneValueIndex = source.SceneValueIndex;
            SceneValueConverter = source.SceneValueConverter;
            IsLockedForScene = source.IsLockedForScene;

            // Each copied Activation and Affectation is created with this parameter as its owner
            // before its state is cloned from the source. Copied affectations are appended to any
            // already present.
            if (source.Activation != null)
            {
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }

            foreach (var a in source.Affectations)
            {
                var c = new Affectation(this);
                Affectations.Add(c);
                c.Clone(a);
            }

            // When the source belongs to another owner, the copied criteria are left as Clone
            // produced them.
            if (source.ProductOrChannelType == ProductOrChannelType)
                UpdateCriterionParameters();
        }

        /// <summary>
        /// Picks the parameter list from the owner as a Product or as a ChannelType. The channel
        /// list is passed only for a Product and is null for a channel type. The same lists go to
        /// the activation and to every affectation.
        /// </summary>
        internal void UpdateCriterionParameters()
        {
            var p = ProductOrChannelType as Product;
            var ct = ProductOrChannelType as ChannelType;
            
            if (Activation != null)
                Activation.UpdateCriterionParameters(p != null ? p.Parameters : ct.Parameters, p?.Channels);

            foreach (var a in Affectations)
                a.UpdateCriterionParameters(p != null ? p.Parameters : ct.Parameters, p?.Channels);
        }
        
        /// <summary>
        /// The visitor's Visit result decides whether to descend. The activation and each
        /// affectation are visited only when they carry a Condition.
        /// </summary>
        public void Accept(IWithParameterVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                if (Activation != null && Activation.Condition != null)
                    Activation.Accept(visitor);
                foreach (var a in Affectations)
                {
                    if (a.Condition != null)
                        a.Accept(visitor);
                }
            }
        }

        public void Accept(IChannelTypeVisitor visitor)
        {
            Accept((IWithParameterVisitor)visitor);
        }

        public void Accept(IProductVisitor visitor)
        {
            Accept((IWithParameterVisitor)visitor);
        }

        /// <summary>
        /// Reports no object-level error; every message comes from the per-property indexer below.
        /// </summary>
        public string Error
        {
            get { return ""; }
        }

        /// <summary>
        /// Returns null when the named property is valid, or else one message. Names that are not
        /// listed, and valid cases, fall through to null. The tunable check is keyed "IsTunable",
        /// not by the property name.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace(Id))
                            return "The Id is mandatory";
                        if (Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        // The cast to object makes the comparison by reference, so only another
                        // parameter of the same owner with an equal Id counts as a duplicate.
                        if (ProductOrChannelType.Parameters.Any(i => i.Id == Id && (object) i != this))
                            return "The Id must be unique";
                        if (Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        // "dev-foo" is rejected and "dev-autonomous-foo" passes. Any other "dev-"
                        // id would pass only if it were listed in RESERVED_IDS.
                        if (Id.StartsWith("dev-") && !Id.StartsWith("dev-autonomous-") && string.IsNullOrWhiteSpace(RESERVED_IDS.FirstOrDefault(i => i == Id)))
                            return "The reserved Id dev-xxxx is not valid";
                        break;

                    case "DefaultValue":
                        // A visible parameter needs a default when its type is a list with items,
                        // or a range whose format is neither String nor Image, or whose Min is
                        // above 0. For example, an Integer range with an empty default fails,
                        // while a String range with Min 0 passes. A hidden parameter also needs
                        // one when it has no type, and an Image range does not exempt it.
                        if (IsVisible)
                        {
                            if ((string.IsNullOrWhiteSpace(DefaultValue) || DefaultValue == null) && Type != null &&
                                (Type.ListParameter?.Items.Count > 0 ||
                                (Type.RangeParameter != null && (Type.RangeParameter.Format != DataFormat.String && Type.RangeParameter.Format != DataFormat.Image || Type.RangeParameter.Min > 0))))
                                return "The default value is mandatory";
                        }
                        else if ((string.IsNullOrWhiteSpace(DefaultValue) || DefaultValue == null) &&
                                 (Type == null ||
                                  Type.ListParameter?.Items.Count > 0 ||
                                  (Type.RangeParameter != null && (Type.RangeParameter.Format != DataFormat.String || Type.RangeParameter.Min > 0))))
                            return "The default value is mandatory";
                        break;

                    case "Type":
                        if (IsVisible && Type == null)
                            return "The parameter type is mandatory";
                        break;

                    case "Order":
                        if (IsVisible && Order == 0)
                            return "The order is mandatory";
                        break;

                    case "IsTunable":
                        // RangeParameter is dereferenced only after Type.Type has been confirmed
                        // as Range.
                        if (Type != null && IsTunableOnSite && Type.Type == ParameterTypeType.Range &&
                            Type.RangeParameter.Format != DataFormat.Integer)
                            return
                                "Only parameter types with integer value range type or list are supported for a parameter";
                        break;

                    case "SceneSlotNumber":
                        // Any scene flag, or a SceneValueIndex above 0, makes a non-zero slot
                        // number required.
                        if ((IsSceneSlot ||IsSceneNumber || SceneValueIndex > 0) &&
                            SceneSlotNumber == 0)
                            return "The scen slot number is mandatory";
                        break;

                    case "Label":
                        if (IsVisible && !ValidateLocalizedString("label"))
                            return "The label is mandatory";
                        break;

                    case "BasicLabel":
                        if (IsBasic && IsVisible && !ValidateLocalizedString("basicLabel"))
                            return "The basic label is mandatory for a basic parameter";
                        break;
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Disposes the reader it is given, so callers pass a subtree reader. Id and DefaultValue
        /// are always overwritten, possibly with null. Other attributes change state only when
        /// present, and flags become true only for the exact text "true". int.Parse throws on
        /// malformed numbers.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<ParameterType> types, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                DefaultValue = reader.GetAttribute(AT_DEFAULT_VALUE);
                if (reader.GetAttribute(AT_ORDER) != null)
                    Order = int.Parse(reader.GetAttribute(AT_ORDER));
                if (reader.GetAttribute(AT_CONFIGURABLE) != null)
                    IsConfigurable = reader.GetAttribute(AT_CONFIGURABLE) == "true";
                if (reader.GetAttribute(AT_BASIC) != null)
                    IsBasic = reader.GetAttribute(AT_BASIC) == "true";
                if (reader.GetAttribute(AT_SCENE_SLOT) != null)
                    IsSceneSlot = reader.GetAttribute(AT_SCENE_SLOT) == "true";
                if (reader.GetAttribute(AT_SCENE_NUMBER) != null)
                    IsSceneNumber = reader.GetAttribute(AT_SCENE_NUMBER) == "true";
                if (reader.GetAttribute(AT_SCENE_SLOT_NUMBER) != null)
                    SceneSlotNumber = int.Parse(reader.GetAttribute(AT_SCENE_SLOT_NUMBER));
                if (reader.GetAttribute(AT_SCENE_VALUE_INDEX) != null)
                    SceneValueIndex = int.Parse(reader.GetAttribute(AT_SCENE_VALUE_INDEX));
                if (reader.GetAttribute(AT_SCENE_VALUE_CONVERTER) != null)
                    SceneValueConverter = (SceneValueConverter)int.Parse(reader.GetAttribute(AT_SCENE_VALUE_CONVERTER));
                if (IsVisible)
                {
                    // No matching type id yields null, which the Type setter ignores.
                    Type = types.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_TYPE));
                    if (reader.GetAttribute(AT_READONLY) != null)
                        IsReadOnly = reader.GetAttribute(AT_READONLY) == "true";
                    if (reader.GetAttribute(AT_TUNABLE) != null)
                        IsTunableOnSite = reader.GetAttribute(AT_TUNABLE) == "true";
                    if (reader.GetAttribute(AT_LOCKED_FOR_SCENE) != null)
                        IsLockedForScene = reader.GetAttribute(AT_LOCKED_FOR_SCENE) == "true";
                }

                // Walks every descendant start element. Unknown names are skipped, and each child
                // object is given this parameter as owner before it reads its own subtree.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ACTIVATION:
                                var a = new Activation(this);
                                a.Read(reader.ReadSubtree(), isInChannelType);
                                Activation = a;
                                continue;
                            case EL_AFFECTATION:
                                var b = new Affectation(this);
                                b.Read(reader.ReadSubtree(), isInChannelType);
                                Affectations.Add(b);
                                continue;
                            case EL_COMMENT:
                                Comment = ReadElementText(reader);
                                continue;
                            // Localized strings are handed to ReadLocalizedItem.
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses a ParameterL10N from the reader and stores it under the given language.
        /// </summary>
        internal void ReadL10N(String lang, XmlReader reader)
        {
            var l10n = new ParameterL10N();
            l10n.Read(reader);
            Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Writes onto an element that the caller has already started. Flags are written only when
        /// they differ from the constructor defaults and numbers only when non-zero, matching Read.
        /// A null DefaultValue is written as "", so it reads back as an empty string.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_DEFAULT_VALUE, DefaultValue ?? "");
            writer.WriteAttributeString(AT_ORDER, Order.ToString());

            if (!IsConfigurable)
                writer.WriteAttributeString(AT_CONFIGURABLE, "false");
            if (IsBasic)
                writer.WriteAttributeString(AT_BASIC, "true");
            if (IsSceneSlot)
                writer.WriteAttributeString(AT_SCENE_SLOT, "true");
            if (IsSceneNumber)
                writer.WriteAttributeString(AT_SCENE_NUMBER, "true");
            if (SceneSlotNumber != 0)
                writer.WriteAttributeString(AT_SCENE_SLOT_NUMBER, SceneSlotNumber.ToString());
            if (SceneValueIndex != 0)
                writer.WriteAttributeString(AT_SCENE_VALUE_INDEX, SceneValueIndex.ToString());
            // The converter is stored as its integer value and restored in Read by casting the
            // parsed integer back.
            if (SceneValueConverter != (int)Commons.SceneValueConverter.None)
                writer.WriteAttributeString(AT_SCENE_VALUE_CONVERTER, ((int)SceneValueConverter).ToString());
            if (IsVisible)
            {
                if (Type != null)
                    writer.WriteAttributeString(AT_TYPE, Type.Id);
                if (IsReadOnly)
                    writer.WriteAttributeString(AT_READONLY, "true");
                if (IsTunableOnSite)
                    writer.WriteAttributeString(AT_TUNABLE, "true");
                if (IsLockedForScene)
                    writer.WriteAttributeString(AT_LOCKED_FOR_SCENE, "true");
            }
            // An activation or affectation that reports itself invalid is dropped from the output.
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                Activation.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (Affectation affectation in Affectations)
            {
                if (affectation.IsValid)
                {
                    writer.WriteStartElement(EL_AFFECTATION);
                    affectation.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
            // Export output leaves out the comment and the localized strings.
            if (!export)
            {
                if (!string.IsNullOrWhiteSpace(Comment))
                {
                    writer.WriteStartElement(EL_COMMENT);
                    writer.WriteCData(Comment);
                    writer.WriteEndElement();
                }
                WriteLocalizedItem(writer);
            }
        }

        /// <summary>
        /// Localizations must already hold an entry for lang, otherwise the lookup fails.
        /// </summary>
        internal void WriteL10N(String lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            Localizations[lang].Write(writer);
        }
    }
}
