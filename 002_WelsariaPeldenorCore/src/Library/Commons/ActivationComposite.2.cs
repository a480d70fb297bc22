/*
 * Represents an and/or node in an activation tree. It holds child criteria and nested composites
 * that all share the same root Activation. Resolve combines the children's results under the
 * operator and stops early once the outcome is fixed. IsValid demands at least two valid children,
 * and GetMergedCriterions gathers the criteria of the whole subtree by key. Read and Write map the
 * node to and from an "or" or "and" element whose name carries the operator, and Clone copies the
 * node under a new root.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class ActivationComposite : IActivationCondition, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IChannelTypeVisitable,
        IProductVisitable
    {
        /// <summary>
        /// Cache for GetMergedCriterions. It is built on the first call and returned unchanged on
        /// every later call, so children added afterwards are not included.
        /// </summary>
        private Dictionary<string, ActivationCriterion> m_mergedCriterions;

        private const string EL_OR = "or";
        private const string EL_AND = "and";
        private const string EL_CRITERION = "criterion";

        /// <summary>
        /// Gets or sets the operator.
        /// </summary>
        /// <value>
        /// The operator.
        /// </value>
        public ActivationConditionOperator Operator { get; set; }

        /// <summary>
        /// Gets the conditions.
        /// </summary>
        /// <value>
        /// The conditions.
        /// </value>
        public ObservableCollection<IActivationCondition> Conditions { get; private set; }

        /// <summary>
        /// Gets the activation owning this condition.
        /// </summary>
        /// <value>
        /// The activation.
        /// </value>
        public Activation Root { get; private set; }

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path => string.Concat(this.Root.Path, "/", this.Operator);


        /// <summary>
        /// Initializes a new instance of the <see cref="ActivationComposite"/> class.
        /// </summary>
        public ActivationComposite(Activation root)
        {
            // Children created by Read and Clone receive this same root rather than this
            // composite, so every node in the tree points at the owning Activation.
            this.Root = root;
            Conditions = new ObservableCollection<IActivationCondition>();
        }

        /// <summary>
        /// Copies the operator and appends a deep copy of each child, keeping any children already
        /// present. A child that is not a criterion is cast to a composite.
        /// </summary>
        internal void Clone(ActivationComposite source)
        {
            this.Operator = source.Operator;

            foreach (IActivationCondition subSource in source.Conditions)
            {
                if (subSource is ActivationCriterion)
                {
                    ActivationCriterion crit = new ActivationCriterion(this.Root);
                    this.Conditions.Add(crit);
                    crit.Clone((ActivationCriterion)subSource);
                }
                else
                { 
                    ActivationComposite comp = new ActivationComposite(this.Root);
                    this.Conditions.Add(comp);
                    comp.Clone((ActivationComposite)subSource);
                }
            }
        }

        /// <summary>
        /// Builds the union of the criteria from every child, keyed by ActivationCriterion.Key.
        /// When two children expose the same key, the one met first in Conditions is kept.
        /// </summary>
        public IReadOnlyDictionary<string, ActivationCriterion> GetMergedCriterions()
        {
            if (this.m_mergedCriterions == null)
            {
                this.m_mergedCriterions = new Dictionary<string, ActivationCriterion>();
                foreach (IActivationCondition cond in this.Conditions)
                {
                    IReadOnlyDictionary<string, ActivationCriterion> subCriterions = cond.GetMergedCriterions();
                    foreach (ActivationCriterion subCriterion in subCriterions.Values)
                    {
                        if (!this.m_mergedCriterions.ContainsKey(subCriterion.Key))
                        {
                            this.m_mergedCriterions.Add(subCriterion.Key, subCriterion);
                        }
                    }
                }
            }

            return this.m_mergedCriterions;
        }

        /// <summary>
        /// Folds the children's results in order. Skip results are ignored, the first non-Skip
        /// result becomes the starting value, and later ones are combined with &amp; for And or |
        /// for Or. The loop stops as soon as And reaches False or Or reaches True. An empty list,
        /// or one where every child skips, yields Skip. For example, And over [Skip, False, True]
        /// stays Skip, becomes False at the second child and stops before the third.
        /// </summary>
        public ActivationCriterionResolution Resolve(Dictionary<string, string> values)
        {
            ActivationCriterionResolution resolution = ActivationCriterionResolution.Skip;
            foreach (IActivationCondition cond in this.Conditions)
            {
                ActivationCriterionResolution current = cond.Resolve(values);

                // Until a non-Skip result arrives, the current result is simply taken over, even
                // when it is Skip too.
                if (resolution == ActivationCriterionResolution.Skip)
                {
                    resolution = current;
                }
                else if (current != ActivationCriterionResolution.Skip)
                {
                    if (this.Operator == ActivationConditionOperator.And)
                    {
                        resolution &= current;
                    }
                    else
                    {
                        resolution |= current;
                    }
                }

                if ((this.Operator == ActivationConditionOperator.And && resolution == ActivationCriterionResolution.False)
                    || (this.Operator == ActivationConditionOperator.Or && resolution == ActivationCriterionResolution.True))
                {
                    break;
                }
            }

            return resolution;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid
        {
            get
            {
                // Zero or one child makes the composite invalid, whatever the validity of that
                // single child.
                if (Conditions.Count >= 2)
                {
                    foreach (IActivationCondition cond in this.Conditions)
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

        /// <summary>
        /// Visits this node, then each child in order, unless Visit returns false.
        /// </summary>
        public void Accept(IActivationVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (IActivationCondition sub in Conditions)
                {
                    sub.Accept(visitor);
                }
            }
        }

        public void Accept(IChannelTypeVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        public void Accept(IProductVisitor visitor)
        {
            this.Accept((IActivationVisitor)visitor);
        }

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region Implementation of IDataErrorInfo
        public string Error => "";

        public string this[string columnName] => null;

        #endregion

        /// <summary>
        /// Consumes and disposes a reader on an "or" or "and" element. MoveToContent moves the
        /// fresh subtree reader onto that element so its name can set the operator, and any other
        /// name there gives And. Children are appended, each read from its own subtree, so the
        /// nested call handles grandchildren and this loop does not.
        /// </summary>
        internal void Read(XmlReader reader, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Operator =
                    (reader.LocalName == ActivationComposite.EL_OR)
                        ? ActivationConditionOperator.Or : ActivationConditionOperator.And;

                while (reader.Read())
                {
                    if (!reader.IsStartElement())
                    {
                        continue;
                    }

                    string elementName = reader.LocalName;

                    switch (elementName)
                    {
                        case ActivationComposite.EL_OR:
                        case ActivationComposite.EL_AND:
                            ActivationComposite comp = new ActivationComposite(this.Root);
                            comp.Read(reader.ReadSubtree(), isInChannelType);
                            this.Conditions.Add(comp);
                            break;
                        case ActivationComposite.EL_CRITERION:
                            ActivationCriterion crit = new ActivationCriterion(this.Root);
                            crit.Read(reader.ReadSubtree(), isInChannelType);
                            this.Conditions.Add(crit);
                            break;
                        default:
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the children; the caller has already opened this composite's own element and
        /// closes it afterwards.
        /// </summary>
        internal void Write(XmlWriter writer)
        {
            foreach (IActivationCondition cond in this.Conditions)
            {
                if (cond is ActivationCriterion)
                {
                    writer.WriteStartElement("a", EL_CRITERION, "http://welsaria.com/peldenor/activation");
                    ((ActivationCriterion)cond).Write(writer);
                    writer.WriteEndElement();
                }
                else if (cond is ActivationComposite)
                {
                    writer.WriteStartElement("a",
                        ((ActivationComposite)cond).Operator == ActivationConditionOperator.Or ? EL_OR : EL_AND, "http://welsaria.com/peldenor/activation");
                    ((ActivationComposite)cond).Write(writer);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
