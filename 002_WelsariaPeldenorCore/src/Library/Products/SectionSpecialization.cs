/*
 * Binds one Section to a Channel, optionally with an Activation that applies to that section in
 * this channel. The Section and Activation setters raise PropertyChanged. Validation demands a
 * section and forbids a second specialization of the same section in the channel. Read resolves
 * the section by id from a given collection and builds any Activation as a child owned by this
 * object, and Write stores the section id and any valid activation.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class SectionSpecialization : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        public Channel Channel { get; private set; }

        private Section section;

        private Activation activation;

        public Section Section
        {
            get { return section; }
            set
            {
                section = value;
                OnPropertyChanged("Section");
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

        #region IModelObject Members

        public string Path
        {
            // A missing section shows as "?" in the path, for example "…/section spec[?]".
            get { return Channel.Path + "/section spec[" + (Section != null ? Section.Id : "?") + "]"; }
        }

        #endregion

        public SectionSpecialization(Channel chan)
        {
            Channel = chan;
        }

        #region Object cloner

        internal void Clone(SectionSpecialization source)
        {
            // The Section object is shared with the source, while the Activation below is a new
            // object owned by this specialization.
            Section = source.Section;

            if (source.Activation != null)
            {
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }
        }

        #endregion

        #region IProductVisitable Members

        /// <summary>
        /// The activation is visited only when the visitor accepts this object and the activation
        /// has a condition.
        /// </summary>
        public void Accept(IProductVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                if (Activation != null && Activation.Condition != null)
                {
                    Activation.Accept(visitor);
                }
            }
        }

        #endregion

        #region IDataErrorInfo Members

        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get
            {
                if (columnName == "Section")
                {
                    if (Section == null)
                    {
                        return "The section is mandatory";
                    }

                    // Sections are compared by reference among the channel's other
                    // specializations, so two entries that point to the same Section object
                    // conflict.
                    SectionSpecialization exists = Channel.SectionSpecs.FirstOrDefault(
                        i => i.Section == Section && i != this
                    );
                    if (exists != null) return "The section is already specialized in this channel";
                }
                return null;
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Serialization

        private const string AT_ID = "id";

        private const string EL_ACTIVATION = "activation";

        internal void Read(XmlReader reader, ICollection<Section> sections)
        {
            using (reader)
            {
                reader.MoveToContent();

                // First throws when no section in the collection has the stored id, so every id in
                // the file must match a known section.
                Section = sections.First(i => i.Id == reader.GetAttribute(AT_ID));

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ACTIVATION:
                                Activation activation = new Activation(this);
                                activation.Read(reader.ReadSubtree(), false);
                                // The activation is assigned only after it has been read
                                // completely, so the PropertyChanged raised here reports a filled
                                // object.
                                Activation = activation;
                                break;
                        }
                    }
                }
            }
        }

        internal void Write(XmlWriter writer, bool export)
        {
            // Without a section the id attribute is left out, and Read would then find no matching
            // section.
            if (Section != null)
            {
                writer.WriteAttributeString(AT_ID, Section.Id);
            }

            // An activation that is not valid is dropped from the output rather than written
            // partly.
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                Activation.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
