/*
 * Models one channel's override of an attribute: the attribute it targets, an optional Activation
 * and a list of Affectations, each created with this object as its owner. Read fills the object
 * from an XML element and resolves the id against the attributes it is given. Write emits the same
 * shape but skips invalid children. Clone deep-copies the activation and affectations but reuses
 * the source's Attribute. Accept walks a visitor into children that carry a condition, and the
 * indexer checks that the attribute is set and not repeated in the owning Channel's
 * AttributeSpecs.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.L10N;
using Welsaria.Peldenor.Core.Library.Products.Management;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    /// <summary>
    /// Attribute specialization
    /// </summary>
    [DebuggerDisplay("{Channel.Id} - {Attribute.Id}")]
    public class AttributeSpecialization : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {

        #region Constants

        /// <summary>
        /// XML attribute holding the specialized attribute's Id; Read matches it against the
        /// candidate attributes and Write emits it.
        /// </summary>
        private const string AT_ID = "id";

        private const string EL_ACTIVATION = "activation";
        private const string EL_AFFECTATION = "affectation";
        #endregion

        #region Attributes

        private Attribute attribute;

        private Activation activation;

        #endregion

        #region Properties
        /// <summary>
        /// Gets the channel
        /// </summary>
        public Channel Channel { get; private set; }

        /// <summary>
        /// Gets or sets the attribute
        /// </summary>
        public Attribute Attribute
        {
            get
            {
                return attribute;
            }
            set
            {
                attribute = value;
                OnPropertyChanged("Attribute");
            }
        }

        /// <summary>
        /// Gets or sets the attribute activation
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
        /// Gets the attribute affectations
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Affectation> Affectations { get; set; }

        /// <summary>
        /// Appends to the owning channel's path, showing an unset attribute as "?"; with a channel
        /// path X and attribute id a1 the result is X/attribute spec[a1].
        /// </summary>
        public string Path => Channel.Path + "/attribute spec[" + (Attribute != null ? Attribute.Id : "?") + "]";

        #endregion

        #region Constructor
        /// <summary>
        /// Initialize a new instance of AttributeSpecialization class
        /// </summary>
        /// <param name="channel"></param>
        public AttributeSpecialization(Channel channel)
        {
            // The owning channel is fixed for the object's lifetime, and both Path and the
            // duplicate check in the indexer read it.
            this.Channel = channel;
            Affectations = new System.Collections.ObjectModel.ObservableCollection<Affectation>();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Copy the content of the source
        /// </summary>
        /// <param name="source"></param>
        internal void Clone(AttributeSpecialization source)
        {
            // The attribute is assigned directly rather than cloned, so both specializations refer
            // to the same Attribute.
            Attribute = source.Attribute;
            if (source.Activation != null)
            {
                // A fresh Activation owned by this specialization receives the source's content;
                // when the source has no activation, this object's current Activation is left as
                // it is.
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }
            foreach (Affectation affectation in source.Affectations)
            {
                // Each copy is owned by this specialization and is added to the collection before
                // its content is cloned.
                Affectation newAffectation = new Affectation(this);
                Affectations.Add(newAffectation);
                newAffectation.Clone(affectation);
            }
        }
        #endregion

        #region IVisitable interface
        public void Accept(IProductVisitor visitor)
        {
            // Children are visited only when Visit returns true, and only those with a non-null
            // Condition, so an activation or affectation without a condition is never passed to
            // the visitor.
            if (visitor.Visit(this))
            {
                if (Activation != null && Activation.Condition != null)
                {
                    Activation.Accept(visitor);
                }
                foreach (Affectation affectation in Affectations)
                {
                    if (affectation.Condition != null)
                    {
                        affectation.Accept(visitor);
                    }
                }
            }
        }
        #endregion

        #region IDataErrorInfo interface
        public string Error
        {
            get
            {
                // No object-level error is ever reported; validation works per property through
                // the indexer.
                return "";
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Only the "Attribute" column is checked, and any other name returns null, meaning
                // no error.
                if (columnName == "Attribute")
                {
                    if (Attribute == null)
                    {
                        return "The attribute is mandatory";
                    }
                    // Compares with the channel's other specializations; if two specs both point
                    // at attribute a1, each one reports this message, while the spec itself is
                    // excluded by i != this.
                    if (Channel.AttributeSpecs.FirstOrDefault(i => i.Attribute == Attribute && i != this) != null)
                    {
                        return "The attribute is already specialized for this channel";
                    }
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
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Read/Write methods
        /// <summary>
        /// Deserialize an attribute specialization using a xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="attributes"></param>
        internal void Read(XmlReader reader, ICollection<Attribute> attributes, bool isInChannelType)
        {
            // The reader is disposed on exit. Channel.Read passes a ReadSubtree reader, so
            // disposing it leaves the parent reader at this element's end.
            using (reader)
            {
                reader.MoveToContent();
                // First throws when no candidate has the id found in the element, so the
                // referenced attribute must exist in the collection supplied.
                Attribute = attributes.First(i => i.Id == reader.GetAttribute(AT_ID));

                while (reader.Read())
                {

                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            // A later activation element replaces an earlier one, while
                            // affectation elements accumulate in document order.
                            case EL_ACTIVATION:
                                {
                                    Activation activation = new Activation(this);
                                    // isInChannelType is passed unchanged to the child readers.
                                    activation.Read(reader.ReadSubtree(), isInChannelType);
                                    Activation = activation;
                                }
                                break;
                            case EL_AFFECTATION:
                                {
                                    Affectation affectation = new Affectation(this);
                                    affectation.Read(reader.ReadSubtree(), isInChannelType);
                                    Affectations.Add(affectation);
                                }
                                break;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Serialize an attribute specialization using a xml writer
        /// </summary>
        /// <param name="writer"></param>
        internal void Write(XmlWriter writer, bool export)
        {
            if (Attribute != null)
            {
                writer.WriteAttributeString(AT_ID, Attribute.Id);
            }
            // Only valid children are written, so an invalid activation or affectation is dropped
            // on save; the id attribute is omitted when no attribute is set.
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
        }
        #endregion
    }
}
