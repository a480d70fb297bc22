/*
 * Models a named attribute of a product or channel type: an Id, a Value, a ParameterType, an
 * Order, an optional Activation and a list of Affectations. Setters raise PropertyChanged for data
 * binding, and the IDataErrorInfo indexer checks Id, Value and Order, including Id uniqueness
 * among the owner's attributes. Read loads all of this from an XML element, resolving the type by
 * Id from a supplied list. Write emits it but drops activations and affectations that are not
 * valid. After a clone within the same owner, UpdateCriterionParameters rebinds the condition
 * criteria to the owner's parameters and channels.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [System.Diagnostics.DebuggerDisplay("{Id}")]
    public class Attribute : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable, IProductVisitable
    {
        #region Constructors
        /// <summary>
        /// An Order of 0 counts as unset: validation rejects it and Clone replaces it.
        /// </summary>
        public Attribute(IWithParamAttributes productOrChannelType, string id = null, int order = 0)
        {
            this.Id = id;
            this.Order = order;
            this.ProductOrChannelType = productOrChannelType;
            this.Affectations = new ObservableCollection<Affectation>();
        }

        #endregion
        #region Properties

        private string id;
        private string value;
        private ParameterType type;
        private int order;
        private Activation activation;

        public string Id
        {
            get { return this.id; }
            set
            {
                if (value != this.id)
                {
                    this.id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string Value
        {
            get { return this.value; }
            set
            {
                if (value != this.value)
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Changing Type also raises a change for Value, so anything bound to Value is read again.
        /// </summary>
        public ParameterType Type
        {
            get { return this.type; }
            set
            {
                if (value != this.type)
                {
                    this.type = value;
                    OnPropertyChanged("Type");
                    OnPropertyChanged("Value");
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
                    OnPropertyChanged("Order");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged even when the same object is
        /// assigned again.
        /// </summary>
        public Activation Activation
        {
            get { return this.activation; }
            set
            {
                this.activation = value;
                OnPropertyChanged("Activation");
            }
        }

        /// <summary>
        /// The whole collection can be replaced through this setter, which raises no change event.
        /// </summary>
        public ObservableCollection<Affectation> Affectations { get; set; }

        #endregion
        #region IModelObject Members
        
        public IWithParamAttributes ProductOrChannelType { get; private set; }

        #endregion
        #region IModelObject Members

        public string Path
        {
            // Example: an owner Path of "X" and Id "speed" give "X/attribute[speed]".
            get { return this.ProductOrChannelType.Path + "/attribute[" + this.Id + "]"; }
        }

        #endregion
        #region Clone

        /// <summary>
        /// Id and Order are copied only while still unset (null and 0), so a caller can preassign
        /// them. Value and Type are copied as they are, with Type shared by reference. The
        /// Activation and each Affectation become new objects owned by this attribute and are
        /// deep-copied. Existing affectations stay, and the copies are appended after them.
        /// </summary>
        internal void Clone(Attribute source)
        {
            if (this.Id == null)
            {
                this.Id = source.Id;
            }
            if (this.Order == 0)
            {
                this.Order = source.Order;
            }
            this.Value = source.Value;
            this.Type = source.Type;
            if (source.Activation != null)
            {
                this.Activation = new Activation(this);
                this.Activation.Clone(source.Activation);
            }
            foreach (var aff in source.Affectations)
            {
                Affectation newAffectation = new Affectation(this);
                this.Affectations.Add(newAffectation);
                newAffectation.Clone(aff);
            }

            // Criteria are rebound only when both attributes share an owner. For a different
            // owner, the copied criteria are not rebound here.
            if (source.ProductOrChannelType == this.ProductOrChannelType) this.UpdateCriterionParameters();
        }

        #endregion

        #region Update criterion's parameters

        /// <summary>
        /// Whenever an Activation or any Affectation is present, the owner must be a Product or a
        /// ChannelType. Channels are passed only for a product; for a channel type they are null.
        /// </summary>
        internal void UpdateCriterionParameters()
        {
            Product product = this.ProductOrChannelType as Product;
            ChannelType ctype = this.ProductOrChannelType as ChannelType;
            if (this.Activation != null)
            {
                this.Activation.UpdateCriterionParameters(product != null ? product.Parameters : ctype.Parameters, product?.Channels);
            }

            foreach (var a in this.Affectations) a.UpdateCriterionParameters(product != null ? product.Parameters : ctype.Parameters, product?.Channels);
        }

        #endregion

        /// <summary>
        /// If Visit returns true, the Activation is visited first, then each Affectation that has a
        /// condition. The visitor must also implement IActivationVisitor.
        /// </summary>
        public void Accept(IWithParamAttributesVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                if (this.Activation != null && this.Activation.Condition != null)
                {
                    this.Activation.Accept((IActivationVisitor)visitor);
                }

                foreach (Affectation aff in this.Affectations)
                {
                    if (aff.Condition != null)
                    {
                        aff.Accept((IActivationVisitor)visitor);
                    }
                }
            }
        }
        #region ChannelTypeVisitable Members

        public void Accept(IChannelTypeVisitor visitor)
        {
            this.Accept((IWithParamAttributesVisitor)visitor);
        }

        #endregion
        #region ProductVisitable Members

        public void Accept(IProductVisitor visitor)
        {
            this.Accept((IWithParamAttributesVisitor)visitor);
        }

        #endregion

        #region IDataErrorInfo Members

        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            // The Id checks run in order and stop at the first failure. For example,
            // "speed.changeme" passes the first three checks and fails the last. The uniqueness
            // test excludes this instance by reference, so any other attribute of the same owner
            // with the same Id is a clash.
            get {
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace(this.Id))
                        {
                            return "The Id is mandatory";
                        }
                        else if (this.Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        else if (this.ProductOrChannelType.Attributes.Any(i => (i.Id == this.Id) && (i != this)))
                        {
                            return "The Id must unique";
                        }
                        else if (this.Id.EndsWith(DEFAULT_SUFFIX))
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
                        if (this.Order == 0)
                        {
                            return "The order is mandatory";
                        }
                        break;
                }
                // Columns other than Id, Value and Order, and values that pass their checks,
                // report no error.
                return null;
            }
        }

        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Read/Write members

        /// <summary>
        /// Disposes the reader and expects it at or before the attribute element. The order
        /// attribute goes through int.Parse, so a non-integer throws FormatException; when the
        /// attribute is absent, Order keeps its current value. A type Id with no match in types
        /// leaves Type null.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<ParameterType> types, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();

                this.Id = reader.GetAttribute(AT_ID);
                this.Value = reader.GetAttribute(AT_VALUE);
                if(reader.GetAttribute(AT_ORDER) != null)
                {
                    this.Order = int.Parse(reader.GetAttribute(AT_ORDER));
                }
                this.Type = types.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_TYPE));

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        // Each activation element replaces the current Activation, so the last one
                        // wins. Each affectation element is appended.
                        switch (reader.LocalName)
                        {
                            case EL_ACTIVATION:
                                Activation act = new Activation(this);
                                act.Read(reader.ReadSubtree(), isInChannelType);
                                this.Activation = act;
                                break;
                            case EL_AFFECTATION:
                                Affectation aff = new Affectation(this);
                                aff.Read(reader.ReadSubtree(), isInChannelType);
                                this.Affectations.Add(aff);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes attributes onto the element the caller has opened. A null Value is written as
        /// empty, and type is omitted when Type is null.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_VALUE, Value ?? "");
            writer.WriteAttributeString(AT_ORDER, Order.ToString());
            if (Type != null)
            {
                writer.WriteAttributeString(AT_TYPE, Type.Id);
            }

            // Invalid activations and affectations are skipped, so they are absent from the
            // written XML.
            if (this.Activation != null && this.Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                this.Activation.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (Affectation aff in this.Affectations)
            {
                if (aff.IsValid)
                {
                    writer.WriteStartElement(EL_AFFECTATION);
                    aff.Write(writer, export);
                    writer.WriteEndElement();
                }
            }
        }

        private const string AT_ID = "id";
        private const string AT_VALUE = "value";
        private const string AT_TYPE = "type";
        private const string AT_ORDER = "order";
        private const string EL_ACTIVATION = "activation";
        private const string EL_AFFECTATION = "affectation";
        /// <summary>
        /// Suffix of placeholder Ids. Validation rejects any Id ending with it until the attribute
        /// is renamed.
        /// </summary>
        private const string DEFAULT_SUFFIX = ".changeme";

        #endregion
    }
}
