/*
 * Represents an and/or node of an activation condition tree; its children are criteria or further
 * composites, all sharing one root Activation. Resolve evaluates the children against a dictionary
 * of values and combines their results with the node's operator. It ignores children that resolve
 * to Skip and stops as soon as the outcome can no longer change. GetMergedCriterions flattens all
 * criteria below this node into one dictionary keyed by criterion key and caches it. Read, Write
 * and Clone follow the element-per-node XML layout used by Activation, where each composite's
 * element name carries its operator.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class ActivationComposite : IActivationCondition, IModelObject, System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo, IChannelTypeVisitable, IProductVisitable
    {
        #region Constructors

        /// <summary>
        /// Every node in a tree gets the same root, so nested composites and criteria all point
        /// back to the top Activation.
        /// </summary>
        public ActivationComposite(Activation root)
        {
            this.Root = root;
            this.Conditions = new ObservableCollection<IActivationCondition>();
        }

        #endregion

        #region Properties

        public ActivationConditionOperator Operator { get; set; }

        public ObservableCollection<IActivationCondition> Conditions { get; private set; }

        public Activation Root { get; private set; }

        #endregion

        #region IModelObject Members

        public string Path
        {
            // Nested composites share Root, so the path does not show depth. With a Root path of
            // "X/activation" and Operator Or, the result is "X/activation/Or" at every level.
            get { return Root.Path + "/" + this.Operator.ToString(); }
        }

        #endregion

        #region Clone

        /// <summary>
        /// Copies into this node and appends new children to any already present. Each copy is
        /// rooted at this composite's Root and is added to Conditions before its content is cloned.
        /// </summary>
        internal void Clone(ActivationComposite source)
        {
            this.Operator = source.Operator;
            foreach (IActivationCondition cond in source.Conditions)
            {
                if (cond is ActivationCriterion)
                {
                    var criterion = new ActivationCriterion(this.Root);
                    this.Conditions.Add(criterion);
                    criterion.Clone((ActivationCriterion)cond);
                }
                else
                {
                    var composite = new ActivationComposite(this.Root);
                    this.Conditions.Add(composite);
                    composite.Clone(((ActivationComposite)cond));
                }
            }
        }
        #endregion
        #region GetMergedCriterions Members

        /// <summary>
        /// Filled on the first call to GetMergedCriterions and returned unchanged on every later
        /// call; nothing in this class resets it.
        /// </summary>
        Dictionary<string, ActivationCriterion> m_mergedCriterions;
        public IReadOnlyDictionary<string, ActivationCriterion> GetMergedCriterions()
        {
            if (m_mergedCriterions == null)
            {
                m_mergedCriterions = new Dictionary<string, ActivationCriterion>();
                // Children are merged in order and the first criterion for a key wins. If two
                // criteria share a key, only the earlier one is kept.
                foreach (IActivationCondition condition in this.Conditions)
                {
                    var dico = condition.GetMergedCriterions();
                    foreach (var crit in dico.Values)
                    {
                        if (!m_mergedCriterions.ContainsKey(crit.Key))
                        {
                            m_mergedCriterions.Add(crit.Key, crit);
                        }
                    }
                }
            }
            return m_mergedCriterions;
        }
        #endregion
        #region Resolve members

        /// <summary>
        /// Worked example, And with children resolving to Skip, True, False: the leading Skip
        /// becomes the result, True replaces it because the result is still Skip, and False is then
        /// combined using &amp;. No children, or only Skip children, give Skip.
        /// </summary>
        public ActivationCriterionResolution Resolve(Dictionary<string, string> values)
        {
            var result = ActivationCriterionResolution.Skip;
            foreach (var condition in this.Conditions)
            {
                var subtree = condition.Resolve(values);
                // While the result is Skip, a child's result is taken as it is. A leading Skip
                // therefore never enters the & or | combination.
                if (result == ActivationCriterionResolution.Skip)
                {
                    result = subtree;
                }
                else if (subtree != ActivationCriterionResolution.Skip)
                {
                    if (this.Operator == ActivationConditionOperator.And)
                    {
                        result &= subtree;
                    }
                    else
                    {
                        result |= subtree;
                    }
                }

                // Once And holds False, or Or holds True, further children cannot change the
                // outcome, so they are not resolved at all.
                if ((this.Operator == ActivationConditionOperator.And && result == ActivationCriterionResolution.False) ||
                    (this.Operator == ActivationConditionOperator.Or && result == ActivationCriterionResolution.True))
                {
                    break;
                }
            }

            return result;
        }
        #endregion

        #region IsValid Member

        public bool IsValid
        {
            get
            {
                // At least two children are required, and each must be valid. Zero children, or
                // one valid child, make the composite invalid.
                if (this.Conditions.Count >= 2)
                {
                    foreach (var cond in this.Conditions)
                    {
                        if (!cond.IsValid)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        #endregion

        /// <summary>
        /// When Visit returns true, the children are visited depth-first in Conditions order.
        /// </summary>
        public void Accept(IActivationVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (IActivationCondition condition in this.Conditions)
                {
                    condition.Accept(visitor);
                }
            }
        }
        #region ActivationVisitable Members

        /// <summary>
        /// The visitor must also implement IActivationVisitor for this cast to succeed.
        /// </summary>
        public void Accept(IChannelTypeVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        #endregion
        #region ActivationVisitable Members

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
        /// No validation messages are produced at this level; the indexer below also returns null
        /// for every column.
        /// </summary>
        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get { return null; }
        }

        #endregion
        #region Read/Write members

        /// <summary>
        /// Disposes the reader. MoveToContent positions it on this composite's own element before
        /// the operator is taken from that element's name.
        /// </summary>
        internal void Read(XmlReader reader, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();
                // Only "or" yields Or; any other element name yields And.
                this.Operator = reader.LocalName == EL_OR ? ActivationConditionOperator.Or : ActivationConditionOperator.And;

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        // Children are appended in document order. Each child's Read consumes its
                        // own subtree, so deeper elements are not seen by this loop.
                        switch (reader.LocalName)
                        {
                            case EL_OR:
                            case EL_AND:
                                ActivationComposite op = new ActivationComposite(this.Root);
                                op.Read(reader.ReadSubtree(), isInChannelType);
                                this.Conditions.Add(op);
                                break;
                            case EL_CRITERION:
                                ActivationCriterion crit = new ActivationCriterion(this.Root);
                                crit.Read(reader.ReadSubtree(), isInChannelType);
                                this.Conditions.Add(crit);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the children; the caller has already opened this node's element with the
        /// operator name. A child of any other condition type writes nothing.
        /// </summary>
        internal void Write(XmlWriter writer)
        {
            foreach (IActivationCondition condition in this.Conditions)
            {
                if (condition is ActivationCriterion)
                {
                    writer.WriteStartElement(P_ACTIVATION, EL_CRITERION, NS_ACTIVATION);
                    ((ActivationCriterion)condition).Write(writer);
                    writer.WriteEndElement();
                }
                else if (condition is ActivationComposite)
                {
                    writer.WriteStartElement(P_ACTIVATION, ((ActivationComposite)condition).Operator == ActivationConditionOperator.Or ? EL_OR : EL_AND, NS_ACTIVATION);
                    ((ActivationComposite)condition).Write(writer);
                    writer.WriteEndElement();
                }
            }
        }

        private const string EL_OR = "or";
        private const string EL_AND = "and";
        private const string EL_CRITERION = "criterion";
        private const string P_ACTIVATION = "a";
        private const string NS_ACTIVATION = "http://welsaria.com/peldenor/activation";

        #endregion
    }
}
