/*
 * Models a widget group owned by a product or channel type. A group holds a supervision type, an
 * activation flag, an optional Activation and a list of WidgetGroupType entries. Read builds the
 * group from XML and Write emits it in the same shape. ReadL10N and WriteL10N move per-language
 * labels through Localizations. Populate fills Types from widget types with a matching supervision
 * type. Clone deep-copies another group and re-parents its children here. Visitors descend from
 * the group to its activation and types, and the indexer gives per-property validation messages.
 */
using NLog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons.L10N;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [DebuggerDisplay("{Id}")]
    public class WidgetGroup : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, ChannelTypes.IChannelTypeVisitable, Products.IProductVisitable
    {

        /// <summary>
        /// Raises PropertyChanged only on a real change. Validation checks Id for blankness,
        /// spaces, uniqueness and a placeholder suffix.
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        private string id;

        /// <summary>
        /// Selects which widget types Populate considers. Undefined fails validation and is not
        /// written to XML.
        /// </summary>
        public SupervisionType SupervisionType
        {
            get
            {
                return supervisionType;
            }
            set
            {
                if (value != supervisionType)
                {
                    supervisionType = value;
                    OnPropertyChanged("SupervisionType");
                }
            }
        }

        private SupervisionType supervisionType;

        /// <summary>
        /// Plain property with no change notification. It defaults to true, and Write emits the
        /// attribute only when it is false.
        /// </summary>
        public bool IsActivated
        {
            get;
            set;
        }

        public ObservableCollection<WidgetGroupType> Types
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike Id, this setter notifies even when the same value is assigned. Null means the
        /// group has no activation.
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
        private Activation activation;

        /// <summary>
        /// The group's owner. UpdateCriterionParameters, Populate and WidgetGroupType.Read cast it
        /// to Product or ChannelType, while Path and the Id uniqueness check read it directly.
        /// </summary>
        public IWithWidgetGroups ProductOrChannelType
        {
            get;
            private set;
        }

        /// <summary>
        /// For example, owner path "P" and Id "g1" give "P/widgetGroup[g1]".
        /// </summary>
        public new string Path
        {
            get
            {
                return ProductOrChannelType.Path + "/widgetGroup[" + Id + "]";
            }
        }

        public WidgetGroup(IWithWidgetGroups productOrChannelType, string id = null, SupervisionType supervisionType = SupervisionType.Undefined)
        {
            Id = id;
            IsActivated = true;
            SupervisionType = supervisionType;
            Types = new ObservableCollection<WidgetGroupType>();
            ProductOrChannelType = productOrChannelType;
        }

        /// <summary>
        /// Deep-copies source into this group. base.Clone handles the localized part, and each type
        /// and the activation are rebuilt with this group as parent.
        /// </summary>
        internal void Clone(WidgetGroup source)
        {
            base.Clone(source);
            // Id is copied only when this group has none yet, so a caller can assign a new Id
            // before cloning.
            if (Id == null)
            {
                Id = source.Id;
            }
            SupervisionType = source.SupervisionType;
            IsActivated = source.IsActivated;
            foreach (WidgetGroupType st in source.Types)
            {
                WidgetGroupType nst = new WidgetGroupType(this);
                Types.Add(nst);
                nst.Clone(st);
            }
            // When source has no activation, any activation this group already holds stays in
            // place.
            if (source.Activation != null)
            {
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }
            // Activation criteria are refreshed only when both groups share an owner. For a
            // different owner this step is skipped.
            if (source.ProductOrChannelType == ProductOrChannelType)
            {
                UpdateCriterionParameters();
            }
        }

        /// <summary>
        /// Returns the first type flagged IsDefault, or else the first type. Throws
        /// InvalidOperationException when Types is empty.
        /// </summary>
        public WidgetGroupType GetDefaultType()
        {
            WidgetGroupType def = Types.FirstOrDefault(wgt => wgt.IsDefault);
            if (def == null)
            {
                def = Types.First();
            }
            return def;
        }

        /// <summary>
        /// Passes the owner's parameters to the activation. A Product owner also passes its
        /// channels, while a ChannelType owner passes null channels. Nothing happens when
        /// Activation is null.
        /// </summary>
        public void UpdateCriterionParameters()
        {
            Product prod = this.ProductOrChannelType as Product;
            ChannelType ct = this.ProductOrChannelType as ChannelType;
            if (Activation != null)
            {
                Activation.UpdateCriterionParameters(prod != null ? prod.Parameters : ct.Parameters, prod?.Channels);
            }
        }

        /// <summary>
        /// When Visit returns false, the whole subtree is skipped. The activation is visited only
        /// when it has a Condition, and the visitor must then also implement IActivationVisitor or
        /// the cast throws.
        /// </summary>
        public void Accept(IWithWidgetGroupVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                if (Activation != null && Activation.Condition != null)
                {
                    Activation.Accept((IActivationVisitor)visitor);
                }
                foreach (WidgetGroupType type in Types)
                {
                    type.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// Both of these overloads forward through an as cast, so the visitor must also implement
        /// IWithWidgetGroupVisitor.
        /// </summary>
        public void Accept(ChannelTypes.IChannelTypeVisitor visitor)
        {
            Accept(visitor as IWithWidgetGroupVisitor);
        }

        public void Accept(Products.IProductVisitor visitor)
        {
            Accept(visitor as IWithWidgetGroupVisitor);
        }

        /// <summary>
        /// Appends an entry for each widget type with the same supervision type, at least one
        /// discriminant datapoint, and a successful MapDatapoints. Existing entries are kept, so a
        /// second call adds matches again.
        /// </summary>
        public void Populate(IEnumerable<WidgetType> types)
        {
            // MapDatapoints reads this channel type's datapoints, so the owner must be a
            // ChannelType here.
            ChannelType ct = this.ProductOrChannelType as ChannelType;
            foreach (WidgetType wt in types.Where(wt => wt.SupervisionType == SupervisionType))
            {
                // Becomes true at the first discriminant datapoint; widget types without any are
                // skipped.
                bool allDiscriminantFound = false;
                foreach (WidgetDatapoint wdp in wt.Datapoints)
                {
                    if (wdp.IsDiscriminant)
                    {
                        allDiscriminantFound = true;
                        break;
                    }
                }
                if (allDiscriminantFound)
                {
                    WidgetGroupType wgtype = new WidgetGroupType(this) { Type = wt };
                    // With stopIfIncomplete true, a discriminant widget datapoint left unpaired
                    // makes the mapping fail, and the candidate is dropped.
                    if (wgtype.MapDatapoints(ct, true))
                    {
                        Types.Add(wgtype);
                    }
                }
            }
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

        /// <summary>
        /// Returns the first failing rule's message for the named property, or null when it passes
        /// or the name is not checked. For example, Id "a b" gives the space message before
        /// uniqueness is tested.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace(Id))
                        {
                            return "The Id is mandatory";
                        }
                        if (Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        // Compares with the owner's other groups by reference, so the group itself
                        // never counts as a duplicate.
                        if (ProductOrChannelType.WidgetGroups.Any(i => i.Id == Id && i != this))
                        {
                            return "The Id must be unique";
                        }
                        if (Id.EndsWith(".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "SupervisionType":
                        if (SupervisionType == SupervisionType.Undefined)
                        {
                            return "The supervision type is mandatory";
                        }
                        break;
                    case "Types":
                        if (Types.Count == 0)
                        {
                            return "The group must contain at least 1 widget type";
                        }
                        break;
                    case "Label":
                        if (!ValidateLocalizedString("label"))
                        {
                            return "The label is mandatory";
                        }
                        break;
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

        private const string EL_ACTIVATION = "activation";

        private const string EL_WIDGET_TYPE = "widgetType";

        private const string AT_ID = "id";

        private const string AT_SUPERVISON_TYPE = "supervisionType";

        private const string AT_ACTIVATED = "activated";

        /// <summary>
        /// Fills the group from its XML element and disposes the reader. widgetTypes lets each
        /// WidgetGroupType resolve its type id, and isInChannelType goes to the activation reader.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<WidgetType> widgetTypes, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                string aSupervisionType = reader.GetAttribute(AT_SUPERVISON_TYPE);
                // An absent or unrecognized value leaves SupervisionType unchanged, which is
                // Undefined for a group constructed without one.
                switch (aSupervisionType)
                {
                    case "standard":
                        SupervisionType = SupervisionType.Standard;
                        break;
                    case "validation":
                        SupervisionType = SupervisionType.Validation;
                        break;
                    case "scene":
                        SupervisionType = SupervisionType.Scene;
                        break;
                    case "structuredAddressing":
                        SupervisionType = SupervisionType.StructuredAddressing;
                        break;
                }
                // When the attribute exists, only the exact text "true" activates the group, so
                // "True" or "1" give false. A missing attribute means true.
                if (reader.GetAttribute(AT_ACTIVATED) != null)
                {
                    IsActivated = (reader.GetAttribute(AT_ACTIVATED) == "true");
                }
                else
                {
                    IsActivated = true;
                }

                // Child elements are read through ReadSubtree. Once a subtree reader is closed, as
                // WidgetGroupType.Read does, this reader sits on the child's end tag, and the loop
                // moves on to the next sibling.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_WIDGET_TYPE:
                                {
                                    WidgetGroupType type = new WidgetGroupType(this);
                                    type.Read(reader.ReadSubtree(), widgetTypes);
                                    Types.Add(type);
                                    break;
                                }
                            case EL_ACTIVATION:
                                {
                                    Activation activation = new Activation(this);
                                    activation.Read(reader.ReadSubtree(), isInChannelType);
                                    Activation = activation;
                                    break;
                                }
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one language's labels into a new WidgetGroupL10N, which disposes the reader, and
        /// stores it under lang.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            L10N.WidgetGroupL10N l10n = new L10N.WidgetGroupL10N();
            l10n.Read(reader);
            Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Writes attributes before any child element, as XmlWriter requires, into an element the
        /// caller has already started. export leaves out the localized strings.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            switch (SupervisionType)
            {
                case SupervisionType.Standard:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, "standard");
                    break;
                case SupervisionType.Validation:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, "validation");
                    break;
                case SupervisionType.Scene:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, "scene");
                    break;
                case SupervisionType.StructuredAddressing:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, "structuredAddressing");
                    break;
            }
            if (!IsActivated)
            {
                writer.WriteAttributeString(AT_ACTIVATED, "false");
            }
            foreach (WidgetGroupType type in Types)
            {
                writer.WriteStartElement(EL_WIDGET_TYPE);
                type.Write(writer, export);
                writer.WriteEndElement();
            }
            // An activation that is not IsValid is dropped from the output.
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                Activation.Write(writer, export);
                writer.WriteEndElement();
            }
            if (!export)
            {
                WriteLocalizedItem(writer);
            }
        }

        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            Localizations[lang].Write(writer);
        }
    }
}
