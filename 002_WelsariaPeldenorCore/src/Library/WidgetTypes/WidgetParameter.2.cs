/*
 * Models one configurable parameter of a widget type. It holds identifiers, a parameter type
 * resolved from a shared list, a default value, a display order, a visibility switch, and
 * localized text per language. Setters notify listeners only on real changes, and the indexer
 * validates fields, requiring a type and an order only for visible parameters. Read loads the
 * attributes of a parameter element and ReadL10N adds one language's text. Write and WriteL10N
 * emit attributes onto elements that the caller opens and closes.
 */
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes.L10N;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public class WidgetParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IWidgetTypeVisitable
    {
        private String id;
        private String supervisionId;
        private ParameterType type;
        private String defaultValue;
        private int order;
        private bool visible;

        private const string AT_ID = "id";
        private const string AT_SUPERVISON_ID = "supervisionId";
        private const string AT_DEFAULT_VALUE = "defaultValue";
        private const string AT_TYPE = "type";
        private const string AT_ORDER = "order";
        private const string AT_VISIBLE = "visible";

        public String Id
        {
            get { return this.id; }
            // Every setter but Order's is internal, so code outside the library can change only
            // the order.
            internal set
            {
                if (value != this.id)
                {
                    this.id = value;
                    this.OnPropertyChanged("Id");
                }
            }
        }

        public String SupervisionId
        {
            get { return this.supervisionId; }
            internal set
            {
                if (value != this.supervisionId)
                {
                    this.supervisionId = value;
                    this.OnPropertyChanged("SupervisionId");
                }
            }
        }

        public ParameterType Type
        {
            get { return this.type; }
            internal set
            {
                // Null is ignored, so once a type is set it can be replaced but not cleared.
                if (!Object.ReferenceEquals(value, this.type) && value != null)
                {
                    this.type = value;
                    this.OnPropertyChanged("Type");
                }
            }
        }

        public String DefaultValue
        {
            get { return this.defaultValue; }
            internal set
            {
                if (value != this.defaultValue)
                {
                    this.defaultValue = value;
                    this.OnPropertyChanged("DefaultValue");
                }
            }
        }

        public int Order
        {
            get { return this.order; }
            set
            {
                if (value != this.order)
                {
                    this.order = value;
                    this.OnPropertyChanged("Order");
                }
            }
        }

        public bool IsVisible
        {
            get { return this.visible; }
            internal set
            {
                if (value != this.visible)
                {
                    this.visible = value;
                    this.OnPropertyChanged("IsVisible");
                }
            }
        }

        public WidgetType WidgetType
        {
            get;
            private set;
        }

        /// <summary>
        /// Keyed by language. ReadL10N adds entries and WriteL10N reads them.
        /// </summary>
        public Dictionary<String, AbstractL10N> Localizations = new Dictionary<String, AbstractL10N>();

        /// <summary>
        /// Order 0 means not yet ordered. New parameters start visible, so validation will ask for
        /// a type and an order.
        /// </summary>
        public WidgetParameter(WidgetType parent, String id = null, int order = 0)
        {
            this.Id = id != null ? id : null;
            this.Order = order != 0 ? order : 0;
            this.WidgetType = parent;

            this.IsVisible = true;
        }

        public String Path
        {
            // For Id p1 under widget type w1 this gives WidgetType[w1]/param[p1]; the parent must
            // be set.
            get { return this.WidgetType.Path + "/param[" + this.Id + "]"; }
        }

        public void Accept(IWidgetTypeVisitor visitor)
        {
            visitor.Visit(this);
        }

        // IDataErrorInfo BEGIN
        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get
            {
                // Null means valid. A default value of only spaces counts as missing. Hiding a
                // parameter (IsVisible false) drops the type and order requirements.
                switch (columnName)
                {
                    case "Id":
                        if (String.IsNullOrWhiteSpace(this.Id))
                            return "The Id is mandatory";
                        else if (this.Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        else if (this.Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;
                    case "SupervisionId":
                        if (String.IsNullOrWhiteSpace(this.SupervisionId))
                            return "The supervision Id is mandatory";
                        else if (this.SupervisionId.Contains(" "))
                            return "The supervision Id must not contain space character(s)";
                        break;
                    case "DefaultValue":
                        if (this.DefaultValue == null || this.DefaultValue.Trim() == "")
                            return "The default value is mandatory";
                        break;
                    case "Type":
                        if (this.IsVisible && this.Type == null)
                            return "The parameter type is mandatory";
                        break;
                    case "Order":
                        if (this.IsVisible && this.Order == 0)
                            return "The order is mandatory";
                        break;
                }
                return null;
            }
        }
        // IDataErrorInfo END

        // INotifyPropertyChanged BEGIN
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }
        // INotifyPropertyChanged END

        internal void Read(XmlReader reader, ICollection<ParameterType> types)
        {
            // Disposing the subtree reader leaves the caller's reader at the end of this element.
            using (reader)
            {
                // Move to the element
                reader.MoveToContent();

                this.Id = reader.GetAttribute(WidgetParameter.AT_ID);
                this.SupervisionId = reader.GetAttribute(WidgetParameter.AT_SUPERVISON_ID);
                this.DefaultValue = reader.GetAttribute(WidgetParameter.AT_DEFAULT_VALUE);
                // A missing visible attribute means visible. Any value other than exactly true,
                // such as True, hides the parameter.
                if (reader.GetAttribute(WidgetParameter.AT_VISIBLE) != null)
                    this.IsVisible = (reader.GetAttribute(WidgetParameter.AT_VISIBLE) == "true");
                else
                    this.IsVisible = true;
                // Without an order attribute the order stays as it was, which is 0 for a new
                // parameter. int.Parse throws on a non-number.
                if (reader.GetAttribute(WidgetParameter.AT_ORDER) != null)
                    this.Order = int.Parse(reader.GetAttribute(WidgetParameter.AT_ORDER));
                // First throws if no known parameter type has this id. A missing attribute leaves
                // Type as it was.
                if (reader.GetAttribute(WidgetParameter.AT_TYPE) != null)
                    this.Type = types.First(i => i.Id == reader.GetAttribute(WidgetParameter.AT_TYPE));
            }
        }

        /// <summary>
        /// Each call builds a fresh localization from the subtree. Dictionary.Add throws if this
        /// language was already read for the parameter.
        /// </summary>
        internal void ReadL10N(String lang, XmlReader reader)
        {
            WidgetParameterL10N l10n = new WidgetParameterL10N();
            l10n.Read(reader);

            this.Localizations.Add(lang,l10n);
        }

        /// <summary>
        /// The caller opens the parameter element. Order is always written, and visible only when
        /// false, which mirrors Read's default of true. A default value made only of spaces is
        /// dropped, so reading the output back gives null for it.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(WidgetParameter.AT_ID, this.Id);
            writer.WriteAttributeString(WidgetParameter.AT_SUPERVISON_ID, this.SupervisionId);
            if (!String.IsNullOrWhiteSpace(this.DefaultValue))
                writer.WriteAttributeString(WidgetParameter.AT_DEFAULT_VALUE, this.DefaultValue);
            writer.WriteAttributeString(WidgetParameter.AT_ORDER, this.Order.ToString());
            if (!this.IsVisible)
                writer.WriteAttributeString(WidgetParameter.AT_VISIBLE, "false");
            if (this.Type != null)
                writer.WriteAttributeString(WidgetParameter.AT_TYPE, this.Type.Id);
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for a language with no entry, so
        /// WidgetType.WriteL10N checks the key before calling.
        /// </summary>
        internal void WriteL10N(String lang, XmlWriter writer)
        {
            writer.WriteAttributeString(WidgetParameter.AT_ID, this.Id);
            this.Localizations[lang].Write(writer);
        }
    }
}
