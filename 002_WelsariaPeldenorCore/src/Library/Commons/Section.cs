/*
 * Models a named, ordered and possibly nested group of a product's or channel type's parameters. A
 * section holds references to parameters that its owner holds, not copies of them. It keeps in
 * step with the owner by removing any parameter the owner removes, and by registering or
 * unregistering its subsections in the owner's AllSections. Read and Write carry a section as id
 * and order attributes, an optional activation, parameter references by id, and nested section
 * elements. Clone and Read both look parameters up by id, so the owner's parameters must exist
 * before sections are built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons.L10N;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [DebuggerDisplay("{Id}")]
    public class Section : LocalizedItem, IWithParameters, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable, IProductVisitable
    {
        private string id;
        private int order;
        private Activation activation;
        private const string AT_ID = "id";
        private const string AT_ORDER = "order";

        private const string EL_PARAMETER = "parameter";
        private const string EL_SECTION = "section";
        private const string EL_ACTIVATION = "activation";

        public string Id
        {
            get { return id; }
            set
            {
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public int Order
        {
            get { return order; }
            set
            {
                if (value != order)
                {
                    order = value;
                    OnPropertyChanged("Order"); 
                }
            }
        }

        public Activation Activation
        {
            get { return activation; }
            set
            {
                activation = value;
                OnPropertyChanged("Activation");
            }
        }

        public ObservableCollection<Parameter> Parameters { get; private set; }

        public ObservableCollection<Section> Sections { get; private set; }

        public ObservableCollection<Section> AllSections { get; private set; }

        public IWithParameters ProductOrChannelType { get; private set; }

        public string Path
        {
            get { return ProductOrChannelType.Path + "/section[" + Id + "]"; }
        }

        /// <summary>
        /// The Sections handler is attached before anything can be added, so every nested section,
        /// however it is created, reaches the owner's AllSections. The subscription to the owner's
        /// Parameters lets removals there propagate into this section.
        /// </summary>
        public Section(IWithParameters productOrChannelType, string id = null, int order = 0)
        {
            Id = id;
            Order = order;
            Parameters = new ObservableCollection<Parameter>();
            Sections = new ObservableCollection<Section>();
            Sections.CollectionChanged += Sections_CollectionChanged;
            AllSections = new ObservableCollection<Section>();

            ProductOrChannelType = productOrChannelType;
            ProductOrChannelType.Parameters.CollectionChanged += ParentParameters_CollectionChanged;
        }

        /// <summary>
        /// Id and Order are copied only while unset. Parameters are resolved by id in this
        /// section's own owner, and First throws if an id is missing. Each subsection is added
        /// before it is cloned, so it is registered in AllSections while it still has no Id.
        /// </summary>
        internal void Clone(Section source)
        {
            base.Clone(source);

            if (Id == null)
                Id = source.Id;
            if (Order == 0)
                Order = source.Order;

            if (source.Activation != null)
            {
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }
            
            foreach (Parameter param in source.Parameters)
                Parameters.Add(ProductOrChannelType.Parameters.First(i => i.Id == param.Id));

            foreach (var s in source.Sections)
            {
                var section = new Section(ProductOrChannelType);
                Sections.Add(section);
                section.Clone(s);
            }
        }

        void ParentParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Remove is acted on: a parameter dropped from the owner is also dropped here.
            // Add, Replace and Move are ignored, and Reset throws.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    foreach (Parameter param in e.OldItems)
                        Parameters.Remove(param);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    throw new NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// An added subsection joins the owner's AllSections. A removed one leaves it, and its own
        /// subsections are emptied through Utils.RemoveAll, since ObservableCollection.Clear would
        /// raise Reset, which throws here.
        /// </summary>
        void Sections_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Section s in e.NewItems)
                        ProductOrChannelType.AllSections.Add(s);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Section s in e.OldItems)
                    {
                        ProductOrChannelType.AllSections.Remove(s);
                        Utils.RemoveAll(s.Sections);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    throw new NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// Visits this section, then its activation if it has a condition, then each subsection
        /// recursively; the parameters are not visited from here.
        /// </summary>
        public void Accept(IWithParameterVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                if (Activation != null && Activation.Condition != null)
                    Activation.Accept(visitor);
                foreach (var s in Sections)
                    s.Accept(visitor);
            }
        }

        public void Accept(IChannelTypeVisitor visitor)
        {
            Accept((IWithParameterVisitor)visitor);
        }

        public void Accept(IProductVisitor visitor)
        {
            Accept((IWithParameterVisitor)visitor);
        }

        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace(Id))
                            return "The Id is mandatory";
                        if (Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        // AllSections spans every registered depth, so ids must be unique across
                        // all nested levels of the owner, not only among siblings.
                        if (ProductOrChannelType.AllSections.Any(i => i.Id == Id && i != this))
                            return "The Id must be unique";
                        if (Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;

                    case "Order":
                        if (Order == 0)
                            return "The order is mandatory";
                        break;

                    case "Label":
                        if (!ValidateLocalizedString("label"))
                            return "The label is mandatory";
                        break;

                    case "Activation":
                        // Only parameters listed directly in this section count. For example, a
                        // section holding "p1" whose activation tests "p1" is rejected, while a
                        // test on a parameter of a subsection is not.
                        if (Activation?.Condition != null)
                        {
                            foreach (var crit in Activation.Condition.GetMergedCriterions().Values)
                            {
                                if (Parameters.Any(p => p.Id == crit.Parameter?.Id))
                                    return "The parameter " + crit.Parameter?.Id + " is inside the section and must not be used in its activation";
                            }
                        }
                        break;
                    
                    case "Parameters":
                        // A section with neither parameters nor subsections is invalid.
                        if (Parameters.Count == 0 && Sections.Count == 0)
                            return "There must be at least 1 sub-section or 1 parameter";
                        break;
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Disposes the reader it is given. The order attribute is mandatory, and int.Parse throws
        /// when it is missing or malformed. Parameter references are resolved from the supplied
        /// collection, and First throws for an unknown id.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<Parameter> parameters, bool isInChannelType)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                Order = int.Parse(reader.GetAttribute(AT_ORDER));

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ACTIVATION:
                                var a = new Activation(this);
                                a.Read(reader.ReadSubtree(), isInChannelType);
                                Activation = a;
                                continue;
                            case EL_PARAMETER:
                                Parameters.Add(parameters.First(i => i.Id == reader.GetAttribute(AT_ID)));
                                continue;
                            case EL_SECTION:
                                // The nested section is added before it reads its subtree, so it
                                // is registered with the owner first and then filled.
                                var section = new Section(ProductOrChannelType);
                                Sections.Add(section);
                                section.Read(reader.ReadSubtree(), parameters, isInChannelType);
                                continue;
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                continue;
                        }
                    }
                }
                // Runs only after every child has been read.
                Utils.ReOrder(Sections);
            }
        }

        internal void ReadL10N(String lang, XmlReader reader)
        {
            var l10n = new SectionL10N();
            l10n.Read(reader);
            Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Parameters are written as empty elements carrying only their id, which Read later
        /// resolves against a parameter collection. Subsections recurse, and an invalid activation
        /// is left out.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_ORDER, Order.ToString());
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                Activation.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (Parameter param in Parameters)
            {
                writer.WriteStartElement(EL_PARAMETER);
                writer.WriteAttributeString(AT_ID, param.Id);
                writer.WriteEndElement();
            }
            foreach (Section section in Sections)
            {
                writer.WriteStartElement(EL_SECTION);
                section.Write(writer, export);
                writer.WriteEndElement();
            }
            if (!export)
                WriteLocalizedItem(writer);
        }

        /// <summary>
        /// Localizations must already hold an entry for lang.
        /// </summary>
        internal void WriteL10N(String lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            Localizations[lang].Write(writer);
        }
    }
}
