/*
 * Model of one configurable parameter of a widget type: id, supervision id, parameter type,
 * default value, display order and visibility, plus per-language localizations. Setters raise
 * PropertyChanged on change, and the IDataErrorInfo indexer validates each property, requiring
 * Type and Order only for visible parameters. Read loads attributes and resolves the type by id.
 * ReadL10N and WriteL10N move one language's texts between XML and the Localizations dictionary.
 * Order takes part in Utils.ReOrder through IOrdered.
 */
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    [System.Diagnostics.DebuggerDisplay("{Id}")]
    public class WidgetParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IWidgetTypeVisitable
    {
        private string id;
        private string supervisionId;
        private ParameterType type;
        private string defaultValue;
        private int order;

        private const string AT_ID = "id";
        private const string AT_SUPERVISON_ID = "supervisionId";
        private const string AT_DEFAULT_VALUE = "defaultValue";
        private const string AT_TYPE = "type";
        private const string AT_ORDER = "order";
        private const string AT_VISIBLE = "visible";
        private bool visible;

        public string Id
        {
            get
            {
                return this.id;
            }
            internal set
            {
                if (value != this.id)
                {
                    this.id = value;
                    OnPropertyChanged("Id");
                }
            }
        }
        public string SupervisionId
        {
            get
            {
                return this.supervisionId;
            }
            internal set
            {
                if (value != this.supervisionId)
                {
                    this.supervisionId = value;
                    OnPropertyChanged("SupervisionId");
                }
            }
        }
        public ParameterType Type
        {
            get
            {
                return this.type;
            }
            internal set
            {
                // A null value is ignored, so once set, Type cannot be cleared through this
                // setter.
                if (!ReferenceEquals(value, this.type) && value != null)
                {
                    this.type = value;
                    OnPropertyChanged("Type");
                }
            }
        }
        public string DefaultValue
        {
            get
            {
                return this.defaultValue;
            }
            internal set
            {
                if (value != this.defaultValue)
                {
                    this.defaultValue = value;
                    OnPropertyChanged("DefaultValue");
                }
            }
        }
        public int Order
        {
            get
            {
                return this.order;
            }
            set
            {
                if (value != this.order)
                {
                    this.order = value;
                    OnPropertyChanged("Order");
                }
            }
        }
        public bool IsVisible
        {
            get
            {
                return this.visible;
            }
            internal set
            {
                if (value != this.visible)
                {
                    this.visible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public WidgetType WidgetType { get; private set; }

        /// <summary>
        /// Keyed by language code; one entry per language, since ReadL10N adds with Dictionary.Add.
        /// </summary>
        public Dictionary<string, AbstractL10N> Localizations = new Dictionary<string, AbstractL10N>();

        /// <summary>
        /// An order of 0 keeps 0, which validation treats as unset for visible parameters. New
        /// parameters start visible.
        /// </summary>
        public WidgetParameter(WidgetType parent, string id = null, int order = 0)
        {
            this.Id = id ?? default;
            this.Order = order == 0 ? default : order;
            this.WidgetType = parent;
            this.IsVisible = true;
        }

        /// <summary>
        /// For example, parameter "speed" of type "fan" gives "WidgetType[fan]/param[speed]".
        /// </summary>
        public String Path
        {
            get
            {
                return this.WidgetType.Path + "/param[" + Id + "]";
            }
        }

        public void Accept(IWidgetTypeVisitor visitor)
        {
            visitor.Visit(this);
        }

        public string Error
        {
            get { return ""; }
        }

        /// <summary>
        /// The first failing check of a column wins. Hidden parameters skip the Type and Order
        /// checks, while DefaultValue is required whatever the visibility.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == "Id")
                {
                    if (string.IsNullOrWhiteSpace(this.Id))
                        return "The Id is mandatory";

                    if (this.Id.Contains(" "))
                        return "The Id must not contain space character(s)";

                    if (this.Id.EndsWith(".changeme"))
                        return "The Id needs to be changed";

                }
                else if (columnName == "SupervisionId")
                {
                    if (string.IsNullOrWhiteSpace(this.SupervisionId))
                        return "The supervision Id is mandatory";

                    if (this.SupervisionId.Contains(" "))
                        return "The supervision Id must not contain space character(s)";
                }
                else if (columnName == "DefaultValue")
                {
                    if (this.DefaultValue == null || this.DefaultValue.Trim() == "")
                        return "The default value is mandatory";
                }
                else if (columnName == "Type")
                {
                    if (this.IsVisible && this.Type == null)
                        return "The parameter type is mandatory";
                }
                else if (columnName == "Order")
                {
                    // For example, a visible parameter with Order 0 fails; after WidgetType.Read
                    // it holds 1 or more, because ReOrder renumbers from 1.
                    if (this.IsVisible && this.Order == default)
                        return "The order is mandatory";
                }

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Disposes the reader, so the caller passes a subtree reader.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<ParameterType> types)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
                this.SupervisionId = reader.GetAttribute(AT_SUPERVISON_ID);
                this.DefaultValue = reader.GetAttribute(AT_DEFAULT_VALUE);

                // A missing visible attribute means visible. When present, only "true" counts as
                // visible, so "True" or "yes" hides the parameter.
                if (reader.GetAttribute(AT_VISIBLE) != null)
                {
                    this.IsVisible = reader.GetAttribute(AT_VISIBLE) == "true";
                }
                else
                {
                    this.IsVisible = true;
                }

                // Absent order keeps the current value. int.Parse throws on non-numeric text.
                if (reader.GetAttribute(AT_ORDER) != null)
                {
                    this.Order = int.Parse(reader.GetAttribute(AT_ORDER));
                }
                
                if (reader.GetAttribute(AT_TYPE) != null)
                {
                    // First throws if no type in the list has this id. A missing attribute keeps
                    // Type as it was.
                    Type = types.First(i => i.Id == reader.GetAttribute(AT_TYPE));
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws if this language was already loaded for the parameter.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            var localization = new L10N.WidgetParameterL10N();
            localization.Read(reader);
            this.Localizations.Add(lang, localization);
        }

        /// <summary>
        /// Writes attributes only, into the element the caller opened. Order is always written,
        /// visible only when false, since absence reads back as visible.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_SUPERVISON_ID, SupervisionId);
            if (!String.IsNullOrWhiteSpace(DefaultValue))
            {
                writer.WriteAttributeString(AT_DEFAULT_VALUE, DefaultValue);
            }
            writer.WriteAttributeString(AT_ORDER, this.Order.ToString());
            if (!this.IsVisible)
            {
                writer.WriteAttributeString(AT_VISIBLE, "false");
            }

            if (Type != null)
            {
                writer.WriteAttributeString(AT_TYPE, Type.Id);
            }
        }

        /// <summary>
        /// The indexer throws if lang has no entry; WidgetType.WriteL10N checks ContainsKey first.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            this.Localizations[lang].Write(writer);
        }
    }
}
