/*
 * Models a product channel: its id, order, grid position, visibility flags, channel type and
 * optional activation. It also holds collections of parameter, attribute and section
 * specializations, plus a bus-specific extension chosen from the owning product's BusType at
 * construction. Assigning Type subscribes to that type's parameter collection so that parameter
 * removals are reported to the product, and for an SMode extension it remaps the datapoint and
 * parameter mappings onto the new type. Read and Write move the channel to and from XML and
 * delegate child elements to the specialization and extension classes. Clone deep-copies a source
 * channel and, within the same product, rebinds criterion parameters through
 * UpdateCriterionParameters, and the indexer supplies per-property validation messages.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.CBus;
using Welsaria.Peldenor.Core.Library.Products.L10N;
using Welsaria.Peldenor.Core.Library.Products.Management;
using Welsaria.Peldenor.Core.Library.Products.Modbus;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    /// <summary>
    /// Channel
    /// </summary>
    [DebuggerDisplay("{Id}")]
    public class Channel : LocalizedItem, IOrdered, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {

        #region Constants

        private const string AT_ID = "id";

        private const string AT_ORDER = "order";

        /// <summary>
        /// Holds the Id of the channel type; Read resolves it among the types supplied and Write
        /// emits Type.Id.
        /// </summary>
        private const string AT_DEF = "def";

        private const string AT_ROW = "row";

        private const string AT_COL = "col";

        /// <summary>
        /// ShowInPanel and IsVisibleByDefault default to true and are written only when false,
        /// while forceVisible is written only when true, so an omitted attribute reads back as the
        /// default.
        /// </summary>
        private const string AT_FORCE_VISIBLE = "forceVisible";

        private const string AT_SHOW_IN_PANEL = "showInPanel";

        private const string AT_DEFAULT_VISIBLE = "defaultVisible";

        private const string AT_IDENTITY = "identity";

        private const string EL_ACTIVATION = "activation";

        private const string EL_PARAMETER = "parameter";

        private const string EL_ATTRIBUTE = "attribute";

        private const string EL_SECTION = "section";

        private const string EL_EXTENSION = "extension";

        /// <summary>
        /// Qualified attribute name whose value selects which extension reader handles an extension
        /// element.
        /// </summary>
        private const string AT_EXT_TYPE = "xsi:type";

        #endregion

        #region Attributes

        private ChannelType type;

        private string id;

        /// <summary>
        /// Zero means unset: the validator reports a missing order, and Clone takes the source's
        /// order while this is still 0.
        /// </summary>
        private int order = 0;

        /// <summary>
        /// Row and col are optional grid coordinates, and validation and Write treat null and 0
        /// alike.
        /// </summary>
        private int? row;

        private int? col;

        private Activation activation;

        #endregion

        #region Properties
        /// <summary>
        /// Gets the product
        /// </summary>
        public Product Product { get; internal set; }

        /// <summary>
        /// Gets or sets the type
        /// </summary>
        public ChannelType Type
        {
            get
            {
                return type;
            }
            set
            {
                // A null value or the current type is ignored, so once a type is set this setter
                // cannot return the channel to having no type.
                if (type != value && value != null)
                {
                    // OldType keeps the replaced type and is null after the first assignment.
                    OldType = type;
                    if (type != null)
                    {
                        // Before switching, the previous type's parameter events are detached and
                        // a ChannelDeletedVisitor for this channel is run over the whole product;
                        // neither happens on the first assignment.
                        type.Parameters.CollectionChanged -= ChannelTypeParameters_CollectionChanged;

                        Product.Accept(new ChannelDeletedVisitor(this));
                    }

                    type = value;
                    if (type != null)
                    {
                        type.Parameters.CollectionChanged += ChannelTypeParameters_CollectionChanged;

                        // Only an SMode extension is adjusted here: each of its mappings is
                        // re-pointed to the new type's datapoint or parameter that has the same
                        // Id.
                        if (Extension is SModeChannel)
                        {
                            var m = Extension as SModeChannel;

                            #region Datapoints
                            // Iterating backwards keeps RemoveAt from shifting items not yet
                            // visited. With mappings [A, B, C] and a new type lacking B, C and A
                            // are re-pointed and B is removed, leaving [A, C].
                            for (int i = m.Datapoints.Count - 1; i >= 0; i--)
                            {
                                var mapping = m.Datapoints[i];

                                var dp = type.Datapoints.FirstOrDefault(item => item.Id == mapping.Datapoint.Id);
                                if (dp != null)
                                {
                                    mapping.Datapoint = dp;
                                }
                                else
                                {
                                    m.Datapoints.RemoveAt(i);
                                }
                            }
                            #endregion

                            #region Parameters
                            for (int i = m.Parameters.Count - 1; i >= 0; i--)
                            {
                                var mapping = m.Parameters[i];

                                // A parameter mapping whose id does not exist in the new type is
                                // removed, just as unmatched datapoints are.
                                var p = type.Parameters.FirstOrDefault(item => item.Id == mapping.Parameter.Id);
                                if (p != null)
                                {
                                    mapping.Parameter = p;
                                }
                                else
                                {
                                    m.Parameters.RemoveAt(i);
                                }
                            }
                            #endregion

                        }
                    }
                    // PropertyChanged fires only when the type actually changed.
                    OnPropertyChanged("Type");
                }
            }
        }

        internal ChannelType OldType { get; private set; }

        /// <summary>
        /// Gets or sets the id
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                // Id and Order notify only on a real change, whereas Row, Col and Activation
                // notify on every assignment.
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }
        /// <summary>
        /// Gets or sets the order
        /// </summary>
        public int Order
        {
            get
            {
                return order;
            }
            set
            {
                if (value != order)
                {
                    order = value;
                    OnPropertyChanged("Order");
                }
            }
        }
        /// <summary>
        /// Gets or sets the row
        /// </summary>
        public int? Row
        {
            get
            {
                return row;
            }
            set
            {
                row = value;
                OnPropertyChanged("Row");
            }
        }
        /// <summary>
        /// Gets or sets the column
        /// </summary>
        public int? Col
        {
            get
            {
                return col;
            }
            set
            {
                col = value;
                OnPropertyChanged("Col");
            }
        }
        /// <summary>
        /// Gets the parameter specializations
        /// </summary>
        public ObservableCollection<ParameterSpecialization> ParameterSpecs { get; private set; }

        /// <summary>
        /// Gets the attribute specialization
        /// </summary>
        public ObservableCollection<AttributeSpecialization> AttributeSpecs { get; private set; }

        /// <summary>
        /// Gets the section specializations
        /// </summary>
        public ObservableCollection<SectionSpecialization> SectionSpecs { get; private set; }

        /// <summary>
        /// Gets or sets a boolean indicating if the channel must be visible in graph
        /// </summary>
        public bool ForceVisible { get; set; }

        /// <summary>
        /// Gets or sets a boolean indicating if the channel must be visible in device panel
        /// </summary>
        public bool ShowInPanel { get; set; }

        /// <summary>
        /// Get or sets a boolean indicating if the channel is visible by default in the device panel
        /// </summary>
        public bool IsVisibleByDefault { get; set; }

        /// <summary>
        /// Gets or sets the identity
        /// </summary>
        public string Identity { get; set; }

        /// <summary>
        /// Gets or sets the channel activation
        /// </summary>
        public Activation Activation
        {
            get
            {
                return activation;
            }
            set
            {
                activation = value;
                OnPropertyChanged("Activation");
            }
        }
        /// <summary>
        /// Gets or sets the extension
        /// </summary>
        public IExtension Extension { get; set; }

        #endregion

        #region Read-only properties
        /// <summary>
        /// Built from the product's path: channel id c1 under product path P gives P/channel[c1],
        /// which AttributeSpecialization.Path then extends.
        /// </summary>
        public string Path => Product.Path + "/channel[" + this.Id + "]";
        #endregion

        #region Constructor
        /// <summary>
        /// Initialize a new instance of Channel class
        /// </summary>
        /// <param name="prod"></param>
        /// <param name="id"></param>
        /// <param name="order"></param>				
        public Channel(Product prod, string id = null, int order = 0)
        {
            // prod must be non-null, because its BusType is read below to pick the extension.
            this.Product = prod;
            this.Id = id;
            this.Order = order;
            // These defaults match what Write omits, so a channel read from XML without
            // showInPanel or defaultVisible keeps both flags true.
            ShowInPanel = true;
            IsVisibleByDefault = true;

            // The extension kind follows the product's bus type; for any other bus type, Extension
            // stays null.
            switch (prod.BusType)
            {
                case BusType.SMode:
                    Extension = new SModeChannel(this);
                    break;
                case BusType.Zigbee:
                    Extension = new ZigbeeChannel(this);
                    break;
                case BusType.Modbus:
                    Extension = new ModbusChannel(this);
                    break;
                case BusType.CBus:
                    Extension = new CBusChannel(this);
                    break;
            }

            ParameterSpecs = new ObservableCollection<ParameterSpecialization>();
            AttributeSpecs = new ObservableCollection<AttributeSpecialization>();
            SectionSpecs = new ObservableCollection<SectionSpecialization>();

        }
        #endregion

        #region Methods
        /// <summary>
        /// Copy the content of the source
        /// </summary>
        /// <param name="source"></param>
        internal void Clone(Channel source, bool withExtension)
        {
            Clone(source as LocalizedItem);
            // An Id or Order already given to the constructor is kept; only a null Id or a zero
            // Order is taken from the source.
            if (Id == null)
            {
                Id = source.Id;
            }
            if (Order == 0)
            {
                Order = source.Order;
            }
            // The type field is set directly, bypassing the Type setter, so OldType, the
            // ChannelDeletedVisitor, the SMode remapping and the notification are all skipped; the
            // parameter subscription is therefore added by hand.
            type = source.Type;
            type.Parameters.CollectionChanged += ChannelTypeParameters_CollectionChanged;
            Row = source.Row;
            Col = source.Col;
            ForceVisible = source.ForceVisible;
            ShowInPanel = source.ShowInPanel;
            IsVisibleByDefault = source.IsVisibleByDefault;
            Identity = source.Identity;
            // The activation and every specialization are deep-copied into new objects owned by
            // this channel, and each is added to its collection before its content is cloned.
            if (source.Activation != null)
            {
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }
            foreach (ParameterSpecialization specialization in source.ParameterSpecs)
            {
                ParameterSpecialization newSpecialization = new ParameterSpecialization(this);
                ParameterSpecs.Add(newSpecialization);
                newSpecialization.Clone(specialization);
            }
            foreach (AttributeSpecialization specialization in source.AttributeSpecs)
            {
                AttributeSpecialization newSpecialization = new AttributeSpecialization(this);
                AttributeSpecs.Add(newSpecialization);
                newSpecialization.Clone(specialization);
            }
            foreach (SectionSpecialization specialization in source.SectionSpecs)
            {
                SectionSpecialization newSpecialization = new SectionSpecialization(this);
                SectionSpecs.Add(newSpecialization);
                newSpecialization.Clone(specialization);
            }
            // The replacement extension is of the same kind as this channel's current one, which
            // the constructor chose from this product's bus type, and the source extension's
            // content is then cloned into it.
            if (source.Extension != null & withExtension)
            {
                if (Extension is SModeChannel)
                {
                    Extension = new SModeChannel(this);
                }
                else if (Extension is ZigbeeChannel)
                {
                    Extension = new ZigbeeChannel(this);
                }
                else if (Extension is ModbusChannel)
                {
                    Extension = new ModbusChannel(this);
                }
                else if (Extension is CBusChannel)
                {
                    Extension = new CBusChannel(this);
                }
                Extension.Clone(source.Extension);
            }

            if (source.Product == this.Product) //update criterion parameter only when cloning within the same project
            {
                UpdateCriterionParameters(); 
            }
        }

        /// <summary>
        /// Passes this product's parameters and channels to every criterion holder in the channel:
        /// the channel activation, each section specialization's activation, and each attribute and
        /// parameter specialization's activation and affectations.
        /// </summary>
        internal void UpdateCriterionParameters()
        {
            // Activation
            if (Activation != null)
            {
                Activation.UpdateCriterionParameters(this.Product.Parameters, this.Product.Channels);
            }
            foreach (SectionSpecialization section in SectionSpecs)
            {
                if (section.Activation != null)
                {
                    section.Activation.UpdateCriterionParameters(this.Product.Parameters, this.Product.Channels);
                }
            }
            foreach (AttributeSpecialization attribute in AttributeSpecs)
            {
                if (attribute.Activation != null)
                {
                    attribute.Activation.UpdateCriterionParameters(this.Product.Parameters, this.Product.Channels);
                }
                foreach (Affectation affectation in attribute.Affectations)
                {
                    affectation.UpdateCriterionParameters(this.Product.Parameters, this.Product.Channels);
                }
            }
            // Parameters
            foreach (ParameterSpecialization parameter in ParameterSpecs)
            {
                if (parameter.Activation != null)
                {
                    parameter.Activation.UpdateCriterionParameters(this.Product.Parameters, this.Product.Channels);
                }
                foreach (Affectation affectation in parameter.Affectations)
                {
                    affectation.UpdateCriterionParameters(this.Product.Parameters, this.Product.Channels);
                }
            }
        }

        #region ChannelType observer
        /// <summary>
        /// Handles changes to the channel type's Parameters collection, to which the Type setter
        /// and Clone subscribe. Each removed parameter is reported to the product through
        /// ParameterDeleted, once per channel subscribed to that type. Add, Replace and Move are
        /// ignored, and Reset throws NotSupportedException.
        /// </summary>
        private void ChannelTypeParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    foreach (Parameter parameter in e.OldItems)
                    {
                        this.Product.ParameterDeleted(parameter);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    {
                        throw new NotSupportedException("Reset is not supported in ObservableCollection");
                    }
            }
        }
        #endregion
        #endregion

        #region IVisitable interface
        public void Accept(IProductVisitor visitor)
        {
            // Descends only when Visit returns true, visiting the parameter specs, the section
            // specs, the activation if present, and then the extension cast to the class matching
            // the product's bus type.
            if (visitor.Visit(this))
            {
                foreach (ParameterSpecialization parameter in ParameterSpecs)
                {
                    parameter.Accept(visitor);
                }
                foreach (SectionSpecialization section in SectionSpecs)
                {
                    section.Accept(visitor);
                }
                if (Activation != null)
                {
                    Activation.Accept(visitor);
                }
                switch (this.Product.BusType)
                {
                    case BusType.SMode:
                        (Extension as SModeChannel).Accept(visitor);
                        break;
                    case BusType.Zigbee:
                        (Extension as ZigbeeChannel).Accept(visitor);
                        break;
                    case BusType.Modbus:
                        (Extension as ModbusChannel).Accept(visitor);
                        break;
                    case BusType.CBus:
                        (Extension as CBusChannel).Accept(visitor);
                        break;
                }
            }
        }
        #endregion

        #region IDataErrorInfo interface
        public string Error
        {
            get
            {
                // The object-level error is always empty; messages come only from the indexer.
                return "";
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Returns the first failing rule for the named property, or null when the property
                // passes or the name is not handled.
                switch (columnName)
                {
                    case "Type":
                        {
                            if (Type == null)
                            {
                                return "The type is mandatory";
                            }
                        }
                        break;
                    case "Id":
                        {
                            // Rules apply in order: not blank, no spaces, unique among the
                            // product's channels, and not ending in ".changeme". An Id of "a b"
                            // therefore reports the space rule even if it is also a duplicate.
                            if (string.IsNullOrWhiteSpace(Id))
                            {
                                return "The Id is mandatory";
                            }
                            if (Id.Contains(" "))
                            {
                                return "The Id must not contain space character(s)";
                            }
                            if (this.Product.Channels.Any(i => i.Id == Id && i != this))
                            {
                                return "The Id must be unique";
                            }
                            if (Id.EndsWith(".changeme"))
                            {
                                return "The Id needs to be changed";
                            }
                        }
                        break;
                    case "Order":
                        {
                            // 0 counts as missing, matching the field's initial value.
                            if (Order == 0)
                            {
                                return "The order is mandatory";
                            }
                        }
                        break;
                    case "Row":
                        {
                            // Row and column are required together. With Col = 2 and Row null or 0
                            // this reports the row, while both null passes because a null Col
                            // makes Col > 0 false.
                            if (Col > 0 && (Row ?? 0) == 0)
                            {
                                return "The row is mandatory";
                            }
                        }
                        break;
                    case "Col":
                        {
                            if (Row > 0 && (Col ?? 0) == 0)
                            {
                                return "The column is mandatory";
                            }
                        }
                        break;
                    case "Label":
                        {
                            // Label can not be empty
                            if (!ValidateLocalizedString("label"))
                            {
                                return "The label is mandatory";
                            }
                        }
                        break;
                }
                return null;
            }
        }
        #endregion

        #region INotifyPropertyChanged interface

        /// <summary>
        /// Occurred when a property is changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
        #region Read/Write methods
        /// <summary>
        /// Deserialize a channel using a xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="types"></param>
        internal void Read(XmlReader reader, ICollection<ChannelType> types)
        {
            // The reader is disposed at the end. Each child gets its own ReadSubtree reader, and
            // once the child disposes it, this reader sits on the child's end tag, so the loop
            // goes on with the next sibling.
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                // FirstOrDefault yields null for an unknown def, which the Type setter ignores, so
                // the channel keeps whatever type it already had.
                Type = types.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_DEF));
                // The order attribute must be present and be an integer, since int.Parse throws on
                // null or non-numeric text.
                Order = int.Parse(reader.GetAttribute(AT_ORDER));
                if (reader.GetAttribute(AT_ROW) != null)
                {
                    Row = int.Parse(reader.GetAttribute(AT_ROW));
                }
                if (reader.GetAttribute(AT_COL) != null)
                {
                    Col = int.Parse(reader.GetAttribute(AT_COL));
                }
                // Any present value other than exactly "true" reads as false; absent attributes
                // keep the constructor defaults.
                if (reader.GetAttribute(AT_FORCE_VISIBLE) != null)
                {
                    ForceVisible = (reader.GetAttribute(AT_FORCE_VISIBLE) == "true");
                }
                if (reader.GetAttribute(AT_SHOW_IN_PANEL) != null)
                {
                    ShowInPanel = (reader.GetAttribute(AT_SHOW_IN_PANEL) == "true");
                }
                if (reader.GetAttribute(AT_DEFAULT_VISIBLE) != null)
                {
                    IsVisibleByDefault = (reader.GetAttribute(AT_DEFAULT_VISIBLE) == "true");
                }
                if (reader.GetAttribute(AT_IDENTITY) != null)
                {
                    Identity = reader.GetAttribute(AT_IDENTITY);
                }



                while (reader.Read())
                {

                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            // A later activation element replaces an earlier one, while parameter,
                            // attribute and section elements accumulate in document order and are
                            // resolved against the current Type's parameters, attributes and all
                            // sections.
                            case EL_ACTIVATION:
                                {
                                    Activation activation = new Activation(this);
                                    // Activations and attribute specializations read here always
                                    // get false for isInChannelType.
                                    activation.Read(reader.ReadSubtree(), false);
                                    Activation = activation;
                                }
                                break;
                            case EL_PARAMETER:
                                {
                                    ParameterSpecialization parameterSpecialization = new ParameterSpecialization(this);
                                    parameterSpecialization.Read(reader.ReadSubtree(), Type.Parameters);
                                    ParameterSpecs.Add(parameterSpecialization);
                                }
                                break;
                            case EL_ATTRIBUTE:
                                {
                                    AttributeSpecialization attributeSpecialization = new AttributeSpecialization(this);
                                    attributeSpecialization.Read(reader.ReadSubtree(), Type.Attributes, false);
                                    AttributeSpecs.Add(attributeSpecialization);
                                }
                                break;
                            case EL_SECTION:
                                {
                                    SectionSpecialization sectionSpecialization = new SectionSpecialization(this);
                                    sectionSpecialization.Read(reader.ReadSubtree(), Type.AllSections);
                                    SectionSpecs.Add(sectionSpecialization);
                                }
                                break;
                            // Localized string elements are handed to ReadLocalizedItem on this
                            // same reader rather than on a subtree.
                            case EL_LOCALIZED_STRING:
                                {
                                    ReadLocalizedItem(reader);
                                }
                                break;
                            case EL_EXTENSION:
                                {
                                    // The extension element's xsi:type selects the reader, and an
                                    // unrecognized value or a null Type skips the element. Each
                                    // branch reads into the Extension created by the constructor;
                                    // the CBus reader receives only the type's parameters, the
                                    // others its datapoints as well.
                                    switch (reader.GetAttribute(AT_EXT_TYPE))
                                    {
                                        case "SModeChannelExtension":
                                            if (Type != null)
                                            {
                                                (Extension as SModeChannel).Read(reader.ReadSubtree(), Type.Datapoints, Type.Parameters);
                                            }
                                            break;
                                        case "ZigbeeChannelExtension":
                                            if (Type != null)
                                            {
                                                (Extension as ZigbeeChannel).Read(reader.ReadSubtree(), Type.Datapoints, Type.Parameters);
                                            }
                                            break;
                                        case "ModbusChannelExtension":
                                            if (Type != null)
                                            {
                                                (Extension as ModbusChannel).Read(reader.ReadSubtree(), Type.Datapoints, Type.Parameters);
                                            }
                                            break;
                                        case "CBusChannelExtension":
                                            if (Type != null)
                                            {
                                                (Extension as CBusChannel).Read(reader.ReadSubtree(), Type.Parameters);
                                            }
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        internal void ReadL10N(string lang, XmlReader reader)
        {
            // Builds a ChannelL10N from the reader's content and stores it in Localizations under
            // lang.
            var localized = new ChannelL10N();
            localized.Read(lang, reader);
            this.Localizations.Add(lang, localized);
        }

        /// <summary>
        /// Serialize a channel using a xml writer
        /// </summary>
        /// <param name="writer"></param>
        internal void Write(XmlWriter writer, bool export)
        {
            // Attributes come before child elements because XmlWriter requires the current
            // element's attributes to be written before any content.
            writer.WriteAttributeString(AT_ID, Id);
            if (Type != null)
            {
                writer.WriteAttributeString(AT_DEF, Type.Id);
            }
            writer.WriteAttributeString(AT_ORDER, Order.ToString());
            // Row and col are written only when set and non-zero, and the three flags only when
            // they differ from their defaults, so a default channel produces just id, def and
            // order.
            if ((Row ?? 0) != 0)
            {
                writer.WriteAttributeString(AT_ROW, Row.ToString());
            }
            if ((Col ?? 0) != 0)
            {
                writer.WriteAttributeString(AT_COL, Col.ToString());
            }
            if (ForceVisible)
            {
                writer.WriteAttributeString(AT_FORCE_VISIBLE, "true");
            }
            if (!ShowInPanel)
            {
                writer.WriteAttributeString(AT_SHOW_IN_PANEL, "false");
            }
            if (!IsVisibleByDefault)
            {
                writer.WriteAttributeString(AT_DEFAULT_VISIBLE, "false");
            }
            if (!string.IsNullOrWhiteSpace(Identity))
            {
                writer.WriteAttributeString(AT_IDENTITY, Identity);
            }

            // The activation is written only when valid. Specializations are always written, each
            // filtering its own content, and export is passed down to every child writer.
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                Activation.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (ParameterSpecialization specialization in ParameterSpecs)
            {
                writer.WriteStartElement(EL_PARAMETER);
                specialization.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (AttributeSpecialization specialization in AttributeSpecs)
            {
                writer.WriteStartElement(EL_ATTRIBUTE);
                specialization.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (SectionSpecialization specialization in SectionSpecs)
            {
                writer.WriteStartElement(EL_SECTION);
                specialization.Write(writer, export);
                writer.WriteEndElement();
            }
            // Localized strings are left out when exporting.
            if (!export)
            {
                WriteLocalizedItem(writer);
            }
            if (Extension != null)
            {
                // Extension.Write fills the wrapping extension element written here.
                writer.WriteStartElement(EL_EXTENSION);
                Extension.Write(writer, export);
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// Writes one language's localization keyed by the channel id; Localizations must hold an
        /// entry for lang.
        /// </summary>
        public void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            Localizations[lang].Write(writer);
        }

        #endregion
    }
}
