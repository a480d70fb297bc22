/*
 * Holds an optional activation condition tree for a model object and connects it to the rest of
 * the model. The single Condition is either one ActivationCriterion or an ActivationComposite that
 * nests further conditions, and every node is created with this Activation as its root. Read
 * builds the tree from an XML subtree, Write emits it back in the activation namespace, and Clone
 * deep-copies a tree from another Activation. UpdateCriterionParameters walks the tree after
 * loading or copying and binds each criterion's ChannelId and ParameterId to real Channel and
 * Parameter objects of the owning product or channel type, which it finds through Parent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class Activation : IModelObject, System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo, IChannelTypeVisitable, IProductVisitable
    {
        /// <summary>
        /// Backing field of Condition. Null means no condition, which makes IsValid false and makes
        /// Write emit nothing.
        /// </summary>
        private IActivationCondition condition;

        #region Constructors

        /// <summary>
        /// The parent feeds Path and is the starting point for finding the owning product or
        /// channel type in UpdateCriterionParameters. It cannot change after construction.
        /// </summary>
        public Activation(IModelObject parent)
        {
            this.Parent = parent;
        }
        #endregion
        #region IModelObject Members

        public IModelObject Parent { get; private set; }

        #endregion
        #region Properties

        public IActivationCondition Condition
        {
            get { return condition; }
            set
            {
                // Reference comparison, so assigning the same object again raises no
                // PropertyChanged event.
                if (this.condition != value)
                {
                    this.condition = value;
                    OnPropertyChanged("Condition");
                }
            }
        }

        #endregion
        #region Is valid

        public bool IsValid
        {
            get
            {
                // Valid only with a condition whose own IsValid holds. For an ActivationComposite
                // that means at least two children, all of them valid.
                return this.Condition != null && this.Condition.IsValid;
            }
        }

        #endregion

        public virtual string Path
        {
            // Example: a parent whose Path is "X" gives "X/activation". The property is virtual so
            // Affectation can use its own last segment.
            get { return this.Parent.Path + "/activation"; }
        }

        #region Clone

        /// <summary>
        /// Used to clone the content
        /// </summary>
        /// <param name="source"></param>
        internal void Clone(Activation source)
        {
            // A null source condition leaves this Condition as it was rather than clearing it.
            if (source.Condition != null)
            {
                // Anything that is not a criterion is handled as a composite. The new node is
                // rooted at this Activation, not at source, and its content is copied recursively.
                if (source.Condition is ActivationCriterion)
                {
                    this.Condition = new ActivationCriterion(this);
                    ((ActivationCriterion)this.Condition).Clone((ActivationCriterion)source.Condition);
                }
                else
                {
                    this.Condition = new ActivationComposite(this);
                    ((ActivationComposite)this.Condition).Clone((ActivationComposite)source.Condition);
                }
            }
        }
        #endregion

        #region Update criterion's parameters

        /// <summary>
        /// Finds the owner by the concrete type of Parent, tested in this order. The
        /// specializations reach their product through their Channel. Section, Parameter and
        /// WidgetGroup ask their owner, which may be a product or a channel type. A Datapoint goes
        /// through its Subunit's ChannelType. A Parent of any other type leaves the tree untouched.
        /// </summary>
        internal void UpdateCriterionParameters()
        {
            Product product = null;
            ChannelType ctype = null;
            if (this.Parent is Channel)
            {
                product = ((Channel)this.Parent).Product;
            }
            else if (this.Parent is ParameterSpecialization)
            {
                product = ((ParameterSpecialization)this.Parent).Channel.Product;
            }
            else if (this.Parent is AttributeSpecialization)
            {
                product = ((AttributeSpecialization)this.Parent).Channel.Product;
            }
            else if (this.Parent is SectionSpecialization)
            {
                product = ((SectionSpecialization)this.Parent).Channel.Product;
            }
            else if (this.Parent is Section)
            {
                IWithParameters paramHolder = ((Section)this.Parent).ProductOrChannelType;
                if(paramHolder is Product)
                {
                    product = paramHolder as Product;
                }
                else
                {
                    ctype = paramHolder as ChannelType;
                }
            }
            else if (this.Parent is Parameter)
            {
                IWithParameters paramHolder = ((Parameter)this.Parent).ProductOrChannelType;
                if (paramHolder is Product)
                {
                    product = paramHolder as Product;
                }
                else
                {
                    ctype = paramHolder as ChannelType;
                }
            }
            else if (this.Parent is WidgetGroup)
            {
                IWithWidgetGroups widgetHolder = ((WidgetGroup)this.Parent).ProductOrChannelType;
                if (widgetHolder is Product)
                {
                    product = widgetHolder as Product;
                }
                else
                {
                    ctype = widgetHolder as ChannelType;
                }
            }
            else if (this.Parent is ChannelTypes.Datapoint)
            {
                ctype = ((ChannelTypes.Datapoint)this.Parent).Subunit.ChannelType;
            }

            // A product supplies both its parameters and its channels, so criteria that name a
            // channel can be resolved. A channel type supplies parameters only, and channels stays
            // null.
            if (product != null)
            {
                this.UpdateCriterionParameters(product.Parameters, product.Channels);
            }
            else if (ctype != null)
            {
                this.UpdateCriterionParameters(ctype.Parameters);
            }
        }

        /// <summary>
        /// Entry point for callers that already hold the parameter and channel collections. A null
        /// Condition leaves nothing to bind.
        /// </summary>
        internal void UpdateCriterionParameters(ICollection<Parameter> parameters, ICollection<Channel> channels = null)
        {
            if (this.Condition != null)
            {
                this.UpdateCriterionParameters(this.Condition, parameters, channels);
            }
        }

        /// <summary>
        /// Recursive depth-first walk in Conditions order. Criteria are bound, and composites pass
        /// the same collections on to each child.
        /// </summary>
        private void UpdateCriterionParameters(IActivationCondition cond, ICollection<Parameter> parameters, ICollection<Channel> channels)
        {
            if (cond is ActivationCriterion)
            {
                ActivationCriterion crit = cond as ActivationCriterion;
                // A criterion with a ChannelId refers to a parameter of another channel, so
                // channels must be non-null here. The channel is looked up by Id, then the
                // parameter is looked up by ParameterId among that channel's type parameters. If
                // no channel matches, Channel becomes null and Parameter keeps its previous value.
                if (!string.IsNullOrWhiteSpace(crit.ChannelId))
                {
                    crit.Channel = (from c in channels where c.Id == crit.ChannelId select c).FirstOrDefault();
                    if(crit.Channel != null)
                    {
                        crit.Parameter = (from t in crit.Channel.Type.Parameters where t.Id == crit.ParameterId select t).FirstOrDefault();
                    }
                }
                else
                {
                    // Without a ChannelId, the parameter is looked up by Id in the local list. No
                    // match sets Parameter to null, and duplicate Ids resolve to the first one.
                    crit.Parameter = (from p in parameters where p.Id == crit.ParameterId select p).FirstOrDefault();
                }
            }
            else
            {
                ActivationComposite grp = cond as ActivationComposite;
                foreach (IActivationCondition child in grp.Conditions)
                {
                    this.UpdateCriterionParameters(child, parameters, channels);
                }
            }
        }
        #endregion

        /// <summary>
        /// Visit returns whether to descend. A false result skips the whole condition tree.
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
        #region ActivationVisitable Members

        /// <summary>
        /// Explicit cast: the visitor must also implement IActivationVisitor, otherwise an
        /// InvalidCastException is thrown.
        /// </summary>
        public void Accept(IChannelTypeVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        #endregion
        #region ActivationVisitable Members

        /// <summary>
        /// Same cast requirement as the channel type overload.
        /// </summary>
        public void Accept(IProductVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        #endregion
        #region IDataErrorInfo Members

        /// <summary>
        /// Always empty. Together with the indexer below, which returns null, a plain Activation
        /// reports no validation errors. Affectation overrides the indexer.
        /// </summary>
        public string Error
        {
            get { return ""; }
        }

        public virtual string this[string columnName]
        {
            get { return null; }
        }

        #endregion

        #region Read/Write members

        /// <summary>
        /// Disposes the reader it is given, so callers pass a ReadSubtree reader. Each or, and or
        /// criterion element met at this level replaces Condition, so if several appear the last
        /// one wins. Elements nested inside them are consumed by the subtree handed to the child's
        /// Read and never reach this loop. Other element names are ignored.
        /// </summary>
        internal virtual void Read(XmlReader reader, bool isInChannelType)
        {
            using (reader)
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_OR:
                            case EL_AND:
                                ActivationComposite op = new ActivationComposite(this);
                                op.Read(reader.ReadSubtree(), isInChannelType);
                                this.Condition = op;
                                break;
                            case EL_CRITERION:
                                ActivationCriterion crit = new ActivationCriterion(this);
                                crit.Read(reader.ReadSubtree(), isInChannelType);
                                this.Condition = crit;
                                break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes only the condition element; the caller writes the enclosing element. A null
        /// Condition matches neither branch, so nothing is written.
        /// </summary>
        internal virtual void Write(System.Xml.XmlWriter writer, bool export)
        {
            if (this.Condition is ActivationCriterion)
            {
                writer.WriteStartElement(P_ACTIVATION, EL_CRITERION, NS_ACTIVATION);
                ((ActivationCriterion)this.Condition).Write(writer);
                writer.WriteEndElement();
            }
            else if (this.Condition is ActivationComposite)
            {
                // The element name carries the operator: Or gives "or" and any other operator
                // gives "and", which is what Read turns back into an operator.
                writer.WriteStartElement(P_ACTIVATION, ((ActivationComposite)this.Condition).Operator == ActivationConditionOperator.Or ? EL_OR : EL_AND, NS_ACTIVATION);
                ((ActivationComposite)this.Condition).Write(writer);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Read matches on local name only, so the prefix and namespace below affect writing but
        /// are not checked when reading.
        /// </summary>
        private const string EL_OR = "or";
        private const string EL_AND = "and";
        private const string EL_CRITERION = "criterion";
        private const string P_ACTIVATION = "a";
        private const string NS_ACTIVATION = "http://welsaria.com/peldenor/activation";

        #endregion
    }
}
