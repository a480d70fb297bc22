/*
 * Holds one root condition, either a criterion or an and/or composite, that decides whether an
 * action applies, and moves it between XML, clones and the model. Read builds the tree from an
 * activation element. Write emits it back in the activation namespace with prefix "a". Clone
 * copies it into a new owner. After loading or cloning, UpdateCriterionParameters walks the tree
 * and links each criterion by id to a Parameter, and where needed a Channel, of the owning product
 * or channel type. Visitors enter through Accept and descend into the condition unless Visit
 * returns false.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// Represent an activation, i.e. a <see cref="IActivationCondition"/> set that must be to
    /// determine whether to perform an action or not.
    /// </summary>
    public class Activation : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IChannelTypeVisitable, IProductVisitable
    {
        /// <summary>
        /// Root of the condition tree. It stays null until Read, Clone or the Condition setter
        /// assigns one; while null, IsValid is false and Write emits nothing.
        /// </summary>
        private IActivationCondition condition;

        /// <summary>
        /// Element names that Read recognises: "or" and "and" both become a composite, and
        /// "criterion" becomes a leaf.
        /// </summary>
        private const string EL_OR = "or";
        private const string EL_AND = "and";
        private const string EL_CRITERION = "criterion";

        /// <summary>
        /// Athe parent 
        /// </summary>
        public IModelObject Parent { get; private set; }

        /// <summary>
        /// Gets or sets the activation condition.
        /// </summary>
        /// <value>
        /// The activation condition
        /// </value>
        public IActivationCondition Condition
        {
            get => this.condition;
            set
            {
                // PropertyChanged is raised only when the reference actually changes.
                if (this.condition != value)
                {
                    this.condition = value;
                    this.OnPropertyChanged(nameof(Condition));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid => Condition != null && Condition.IsValid;

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public virtual string Path => Parent.Path + "/activation";

        /// <summary>
        /// Initializes a new instance of the <see cref="Activation"/> class.
        /// </summary>
        public Activation(IModelObject parent)
        {
            // Path dereferences Parent, so an instance built with a null parent cannot report its
            // path.
            this.Parent = parent;
        }

        /// <summary>
        /// Deep-copies the source tree into new nodes whose root is this activation. When the
        /// source has no condition, the current Condition is left as it is. Anything that is not a
        /// criterion is cast to a composite.
        /// </summary>
        internal void Clone(Activation source)
        {
            if (source.Condition != null)
            {
                if (source.Condition is ActivationCriterion)
                {
                    Condition = new ActivationCriterion(this);
                    ((ActivationCriterion)Condition).Clone((ActivationCriterion)source.Condition);
                }
                else
                {
                    Condition = new ActivationComposite(this);
                    ((ActivationComposite)Condition).Clone((ActivationComposite)source.Condition);
                }
            }
        }

        /// <summary>
        /// Finds the product or channel type that owns the parent model object and relinks every
        /// criterion against its parameters. A product also supplies its channels; a channel type
        /// does not. For Section, Parameter and WidgetGroup parents the owner may be either kind.
        /// If the parent matches none of the listed types, nothing changes.
        /// </summary>
        internal void UpdateCriterionParameters()
        {
            Product product = null;
            ChannelType channelType = null;
            if (Parent is Channel)
            {
                product = ((Channel)Parent).Product;
            }
            else if (Parent is ParameterSpecialization)
            {
                product = ((ParameterSpecialization)Parent).Channel.Product;
            }
            else if (Parent is AttributeSpecialization)
            {
                product = ((AttributeSpecialization)Parent).Channel.Product;
            }
            else if (Parent is SectionSpecialization)
            {
                product = ((SectionSpecialization)Parent).Channel.Product;
            }
            else if (Parent is Section)
            {
                IWithParameters pct = ((Section)Parent).ProductOrChannelType;
                if (pct is Product)
                {
                    product = pct as Product;
                }
                else
                {
                    channelType = pct as ChannelType;
                }
            }
            else if (Parent is Parameter)
            {
                IWithParameters pct = ((Parameter)Parent).ProductOrChannelType;
                if (pct is Product)
                {
                    product = pct as Product;
                }
                else
                {
                    channelType = pct as ChannelType;
                }
            }
            else if (Parent is WidgetGroup)
            {
                IWithWidgetGroups pct = ((WidgetGroup)Parent).ProductOrChannelType;
                if (pct is Product)
                {
                    product = pct as Product;
                }
                else
                {
                    channelType = pct as ChannelType;
                }
            }
            else if (Parent is Datapoint)
            {
                // A datapoint reaches only a channel type, through its subunit.
                channelType = ((Datapoint)Parent).Subunit.ChannelType;
            }

            // At most one of the two is set by the branches above, and the product case is checked
            // first.
            if (product != null)
            {
                UpdateCriterionParameters(product.Parameters, product.Channels);
            }
            else if (channelType != null)
            {
                UpdateCriterionParameters(channelType.Parameters);
            }
        }

        internal void UpdateCriterionParameters(System.Collections.Generic.ICollection<Parameter> parameters,
            System.Collections.Generic.ICollection<Channel> channels = null)
        {
            if (this.Condition != null)
            {
                this.UpdateCriterionParameters(this.Condition, parameters, channels);
            }
        }

        /// <summary>
        /// Recurses through composites down to the criteria. A criterion with a ChannelId first
        /// finds its channel in channels and then its parameter in that channel's type. Any other
        /// criterion takes its parameter from parameters. Every lookup is by Id and yields null
        /// when nothing matches.
        /// </summary>
        private void UpdateCriterionParameters(IActivationCondition cond, System.Collections.Generic.ICollection<Parameter> parameters,
            System.Collections.Generic.ICollection<Channel> channels)
        {
            if (cond is ActivationCriterion)
            {
                ActivationCriterion crit = cond as ActivationCriterion;

                if (!string.IsNullOrWhiteSpace(crit.ChannelId))
                {
                    crit.Channel = channels.FirstOrDefault(p => p.Id == crit.ChannelId);
                    // When the channel id matches nothing, Parameter keeps its previous value.
                    if (crit.Channel != null)
                    {
                        crit.Parameter = crit.Channel.Type.Parameters.FirstOrDefault(p => p.Id == crit.ParameterId);
                    }
                }
                else
                {
                    crit.Parameter = parameters.FirstOrDefault(p => p.Id == crit.ParameterId);
                }
            }
            else
            {
                ActivationComposite comp = cond as ActivationComposite;
                foreach (IActivationCondition subCond in comp.Conditions)
                {
                    this.UpdateCriterionParameters(subCond, parameters, channels);
                }
            }
        }

        /// <summary>
        /// The visitor's return value from Visit decides whether the condition tree below is
        /// walked.
        /// </summary>
        public void Accept(IActivationVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                if (this.Condition != null)
                {
                    this.Condition.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// The visitor must also implement IActivationVisitor, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public void Accept(IChannelTypeVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        public void Accept(IProductVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        #region Implementation of IDataErrorInfo
        /// <summary>
        /// No object-level error is reported. The indexer returns null for every column and is
        /// virtual so Affectation can add its own check.
        /// </summary>
        public string Error => "";

        public virtual string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    default:
                        return null;
                }
            }
        }

        #endregion

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        /// <summary>
        /// Consumes and disposes the given reader, which is positioned inside an activation
        /// element. Every recognised child replaces Condition, so with several top-level conditions
        /// the last one wins. Each child is read through its own subtree, so the outer loop resumes
        /// after that child's end element and never sees the nested elements.
        /// </summary>
        internal virtual void Read(XmlReader reader, bool isInChannelType)
        {
            using (reader)
            {
                while (reader.Read())
                {
                    if (!reader.IsStartElement())
                    {
                        continue;
                    }

                    string elementName = reader.LocalName;

                    switch (elementName)
                    {
                        case Activation.EL_OR:
                        case Activation.EL_AND:
                            ActivationComposite comp = new ActivationComposite(this);
                            comp.Read(reader.ReadSubtree(), isInChannelType);
                            this.Condition = comp;
                            break;
                        case Activation.EL_CRITERION:
                            ActivationCriterion crit = new ActivationCriterion(this);
                            crit.Read(reader.ReadSubtree(), isInChannelType);
                            this.Condition = crit;
                            break;
                        default:
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the condition as one child element in the activation namespace; the caller has
        /// already opened the enclosing element. A null Condition writes nothing.
        /// </summary>
        internal virtual void Write(XmlWriter writer, bool export)
        {
            if (Condition is ActivationCriterion)
            {
                writer.WriteStartElement("a", EL_CRITERION, "http://welsaria.com/peldenor/activation");
                ((ActivationCriterion)Condition).Write(writer);
                writer.WriteEndElement();
            }
            else if (Condition is ActivationComposite)
            {
                // The element name records the composite's operator, which
                // ActivationComposite.Read maps back to Or or And.
                writer.WriteStartElement("a",
                    ((ActivationComposite)Condition).Operator == ActivationConditionOperator.Or ? EL_OR : EL_AND,
                    "http://welsaria.com/peldenor/activation");
                ((ActivationComposite)Condition).Write(writer);
                writer.WriteEndElement();
            }
        }
    }
}
