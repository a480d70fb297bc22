/*
 * Models a typed attribute owned by a product or channel type. It has a value, an order, an
 * optional activation and a list of affectations, each pairing a condition with a value. Property
 * setters notify bindings, and the IDataErrorInfo indexer validates Id, Value and Order for
 * editing. Read builds an instance from an XML element, resolving its type by id from a supplied
 * list, and Write emits it back, dropping invalid activations and affectations. Clone and
 * UpdateCriterionParameters let a copy take over another attribute's content and relink its
 * criteria to the owner's parameters.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class Attribute : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable, IProductVisitable
    {
        private string id;
        private string value;
        private ParameterType type;
        private int order;
        private Activation activation;

        private const string AT_ID = "id";
        private const string AT_VALUE = "value";
        private const string AT_TYPE = "type";
        private const string AT_ORDER = "order";
        private const string EL_ACTIVATION = "activation";
        private const string EL_AFFECTATION = "affectation";

        public string Id
        {
            get => this.id;
            set
            {
                // These setters raise PropertyChanged only when the new value differs, naming the
                // property with a string literal.
                if (value != this.id)
                {
                    this.id = value;
                    this.OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value
        {
            get => this.value;
            set
            {
                if (value != this.value)
                {
                    this.value = value;
                    this.OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public ParameterType Type
        {
            get => this.type;
            set
            {
                // Changing the type also raises a notification for Value, so bindings to Value
                // read it again.
                if (value != this.type)
                {
                    this.type = value;
                    this.OnPropertyChanged("Type");
                    this.OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public int Order
        {
            get => this.order;
            set
            {
                if (value != this.order)
                {
                    this.order = value;
                    this.OnPropertyChanged("Order");
                }
            }
        }

        /// <summary>
        /// Gets or sets the activations.
        /// </summary>
        /// <value>
        /// The activation.
        /// </value>
        public Activation Activation
        {
            get => this.activation;
            set
            {
                // Unlike the other setters, this one always raises PropertyChanged, even when the
                // same activation is assigned again.
                this.activation = value;
                this.OnPropertyChanged("Activation");
            }
        }

        /// <summary>
        /// Read and Clone append to this list without clearing it first.
        /// </summary>
        public ObservableCollection<Affectation> Affectations { get; set; }

        /// <summary>
        /// Gets the product or channel stype.
        /// </summary>
        /// <value>
        /// The product or channel type.
        /// </value>
        public IWithParamAttributes ProductOrChannelType { get; private set; }

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path => ProductOrChannelType.Path + "/attribute[" + Id + "]";

        /// <summary>
        /// Initializes a new instance of the <see cref="Attribute"/> class.
        /// </summary>
        /// <param name="productOrChannelType"></param>
        /// <param name="id">The attribute id.</param>
        /// <param name="order">The order.</param>
        public Attribute(IWithParamAttributes productOrChannelType, string id = null, int order = 0)
        {
            // These setters run before any handler can be attached, so their notifications reach
            // no one.
            this.Id = id;
            this.Order = order;
            this.ProductOrChannelType = productOrChannelType;
            this.Affectations = new ObservableCollection<Affectation>();
        }

        /// <summary>
        /// Fills this attribute from source. It keeps an Id that is already set, and keeps any
        /// Order other than 0, the value the indexer treats as unset. Value and Type are copied,
        /// and the Type reference is shared. The activation and each affectation are deep-copied
        /// with this attribute as their parent, and the affectations are appended to any already
        /// present.
        /// </summary>
        internal void Clone(Attribute source)
        {
            if (Id == null)
            {
                Id = source.Id;
            }
            if (Order == 0)
            {
                Order = source.Order;
            }
            this.Value = source.Value;
            this.Type = source.Type;
            if (source.Activation != null)
            {
                this.Activation = new Activation(this);
                this.Activation.Clone(source.Activation);
            }
            foreach (Affectation aff in source.Affectations)
            {
                Affectation newAff = new Affectation(this);
                this.Affectations.Add(newAff);
                newAff.Clone(aff);
            }

            // The copied criteria are relinked by id to the owner's parameters and channels only
            // when both attributes have the same owner.
            if (source.ProductOrChannelType == this.ProductOrChannelType)
            {
                this.UpdateCriterionParameters();
            }
        }

        /// <summary>
        /// Passes the owner's parameters to the activation and to each affectation. A product also
        /// passes its channels, while a channel type passes null, so its criteria resolve against
        /// the channel type's parameters alone.
        /// </summary>
        internal void UpdateCriterionParameters()
        {
            Product product = this.ProductOrChannelType as Product;
            ChannelType channelType = this.ProductOrChannelType as ChannelType;

            if (this.Activation != null)
            {
                this.Activation.UpdateCriterionParameters(
                    product != null ? product.Parameters : channelType.Parameters,
                    channelType == null ? product.Channels : null);
            }

            foreach (Affectation aff in this.Affectations)
            {
                aff.UpdateCriterionParameters(
                    product != null ? product.Parameters : channelType.Parameters,
                    channelType == null ? product.Channels : null);
            }
        }

        /// <summary>
        /// Accepts the specified visitor.
        /// </summary>
        /// <param name="visitor"></param>
        public void Accept(IWithParamAttributesVisitor visitor)
        {
            // An activation or affectation with no condition is skipped entirely. The visitor must
            // also implement IActivationVisitor for the casts to succeed.
            if (visitor.Visit(this))
            {
                if (this.Activation != null && this.Activation.Condition != null)
                {
                    this.Activation.Accept((IActivationVisitor)visitor);
                }

                foreach (Affectation aff in Affectations)
                {
                    if (aff.Condition != null)
                    {
                        aff.Accept((IActivationVisitor)visitor);
                    }
                }
            }
        }


        public void Accept(IChannelTypeVisitor visitor)
        {
            this.Accept((IWithParamAttributesVisitor)visitor);
        }

        public void Accept(IProductVisitor visitor)
        {
            this.Accept((IWithParamAttributesVisitor)visitor);
        }
        #region Implementation of IDataErrorInfo
        public string Error => "";

        public string this[string columnName]
        {
            get
            {
                // The Id rules are checked in this order and the first failure is reported:
                // missing, containing a space, shared with another attribute of the same owner
                // (compared by reference to exclude this one), or ending in ".changeme". For
                // example, "a b" reports the space rule even if that Id is also duplicated.
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace(this.Id))
                        {
                            return "The Id is mandatory";
                        }

                        if (this.Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }

                        if (ProductOrChannelType.Attributes.Any(i => i.Id == this.Id && i != this))
                        {
                            return "The Id must unique";
                        }
                        if (this.Id.EndsWith(".changeme"))
                        {
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Value":
                        if (string.IsNullOrWhiteSpace(this.Value))
                        {
                            return "The value is mandatory";
                        }
                        break;
                    case "Order":
                        // An Order of 0 counts as unset, which is also the value Clone overwrites.
                        if (this.Order == 0)
                        {
                            return "The order is mandatory";
                        }
                        break;
                    default:
                        break;
                }

                // Columns without a rule, and columns whose checks pass, report no error.
                return null;
            }
        }
        #endregion

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        /// <summary>
        /// Consumes and disposes a reader on an attribute element. A missing order attribute leaves
        /// Order as it was, and a non-numeric one makes int.Parse throw FormatException. Type
        /// becomes the first entry of types whose Id equals the type attribute, or null when none
        /// does.
        /// </summary>
        internal void Read(XmlReader reader, System.Collections.Generic.ICollection<ParameterType> types, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(Attribute.AT_ID);
                this.Value = reader.GetAttribute(Attribute.AT_VALUE);
                if (reader.GetAttribute(Attribute.AT_ORDER) != null)
                {
                    this.Order = int.Parse(reader.GetAttribute(Attribute.AT_ORDER));
                }

                this.Type = types.FirstOrDefault(i => i.Id == reader.GetAttribute(Attribute.AT_TYPE));

                while (reader.Read())
                {
                    if (!reader.IsStartElement())
                    {
                        continue;
                    }

                    string elementName = reader.LocalName;

                    switch (elementName)
                    {
                        // A second activation element replaces the first, while each affectation
                        // element is appended.
                        case Attribute.EL_ACTIVATION:
                            Activation activation = new Activation(this);
                            activation.Read(reader.ReadSubtree(), isInChannelType);
                            this.Activation = activation;
                            break;
                        case Attribute.EL_AFFECTATION:
                            Affectation affectation = new Affectation(this);
                            affectation.Read(reader.ReadSubtree(), isInChannelType);
                            this.Affectations.Add(affectation);
                            break;
                        default:
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// All XML attributes are written before any child element, as XmlWriter requires. A null
        /// Value is written as an empty string, and the type attribute is omitted when there is no
        /// type.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(Attribute.AT_ID, this.Id);
            writer.WriteAttributeString(Attribute.AT_VALUE, this.Value ?? "");
            writer.WriteAttributeString(Attribute.AT_ORDER, this.Order.ToString());
            if (this.Type != null)
            {
                writer.WriteAttributeString(Attribute.AT_TYPE, this.Type.Id);
            }

            // An invalid activation or affectation is not written at all, so it is absent when the
            // file is read back.
            if (this.Activation != null && this.Activation.IsValid)
            {
                writer.WriteStartElement(Attribute.EL_ACTIVATION);
                this.Activation.Write(writer, export);
                writer.WriteEndElement();
            }

            foreach (Affectation aff in this.Affectations)
            {
                if (aff.IsValid)
                {
                    writer.WriteStartElement(Attribute.EL_AFFECTATION);
                    aff.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
        }
    }

}
