/*
 * Holds one parameter's settings within a channel: a reference to the catalog parameter, an
 * optional activation and a list of affectations, all tied to the parent channel given at
 * construction. Clone copies another specialization into this one, Read fills it from XML against
 * the known parameters, and Write emits it back, skipping invalid parts. Accept passes the visitor
 * into the activation and affectations only when the visitor asks for it. The IDataErrorInfo
 * indexer checks the Parameter column for a missing parameter, a forbidden affectation and a
 * duplicate within the channel.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    /// <summary>
    /// Specialization about a single input/output parameter variable.
    /// Contains optional activation and an optional list of affections.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Channel.Id} - {Parameter.Id}")]
    public class ParameterSpecialization : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
    {
        /// <summary>
        /// Parent Channel object.
        /// </summary>
        public Channel Channel { get; private set; }

        /// <summary>
        /// Backing fields let the Parameter and Activation setters raise PropertyChanged; the
        /// Affectations setter raises nothing, so replacing the whole collection goes unnotified.
        /// </summary>
        private Parameter parameter;
        /// <summary>
        /// Specialized parameter
        /// </summary>
        public Parameter Parameter { get { return parameter; } set { parameter = value; OnPropertyChanged(nameof(Parameter)); } }

        private Activation activation;
        /// <summary>
        /// Optional activation (establishes the visibility of the parameter)
        /// </summary>
        public Activation Activation { get { return activation; } set { activation = value; OnPropertyChanged(nameof(Activation)); } }
        /// <summary>
        /// Affections list which affects a variable to a literal or an Activation.
        /// </summary>
        public ObservableCollection<Affectation> Affectations { get; set; }

        /// <summary>
        /// /channel[$ChannelIndex$]//param spec[$ParamSpecIndex$]
        /// </summary>
        public string Path
        {
            get
            {
                // Uses "?" while no parameter is set; for a channel path of /channel[2] and
                // parameter id P7 this gives /channel[2]/param spec[P7].
                return Channel.Path + "/param spec[" + (Parameter != null ? Parameter.Id : "?") + "]";
            }
        }

        public ParameterSpecialization(Channel channel)
        {
            this.Channel = channel;
            Affectations = new ObservableCollection<Affectation>();
        }

        #region XML Attributes & elements
        private const String AT_ID = "id";
        private const String EL_ACTIVATION = "activation";
        private const String EL_AFFECTATION = "affectation";
        #endregion

        /// <summary>
        /// Adds to the current state rather than resetting it: with no source activation the
        /// existing one is kept, and source affectations are appended after any already present.
        /// </summary>
        internal void Clone(ParameterSpecialization source)
        {
            // Parameter: This is a reference not a clone, in order to match a specialization and a catalog parameter
            Parameter = source.Parameter;

            if (source.Activation != null)
            {
                // Each copy is created with this specialization as owner before its content is
                // copied, so the clone's activation and affectations belong to the new object, not
                // to the source.
                Activation = new Activation(this);
                Activation.Clone(source.Activation);
            }
            foreach (var item in source.Affectations)
            {
                var aff = new Affectation(this);
                Affectations.Add(aff);
                aff.Clone(item);
            }
        }

        public void Accept(IProductVisitor visitor)
        {
            // A false answer skips the whole subtree; on true, an activation or affectation
            // without a Condition is still skipped, so the visitor sees only conditioned ones.
            if (visitor.Visit(this))
            {
                // Activation
                if (Activation != null && Activation.Condition != null)
                {
                    Activation.Accept(visitor);
                }

                // Affectations
                foreach (var item in Affectations)
                {
                    if (item.Condition != null) item.Accept(visitor);
                }
            }
        }


        #region Implementation of IDataErrorInfo

        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get
            {
                // Only the "Parameter" column is checked; any other name yields null, meaning no
                // error.
                switch (columnName)
                {
                    case "Parameter":
                        // Parameter is mandatory
                        if (Parameter == null)
                        {
                            // The null check comes first so the later checks can read Parameter's
                            // properties without a null reference.
                            return "The parameter is mandatory";
                        }
                        // Only invisible or read-only parameters can receive an affectation == forces a value
                        if (Affectations.Count > 0 && Parameter.IsVisible && !Parameter.IsReadOnly)
                        {
                            return "Only invisible or read-only parameters can receive an affectation. An affectation forces the values and overwrites possible user customizations";
                        }
                        // Parameter with the same ID
                        if (Channel.ParameterSpecs.FirstOrDefault(i => i.Parameter == Parameter && i != this) != null)
                        {
                            // Any other specialization in the same channel pointing to the same
                            // Parameter triggers this, so both duplicates report the error.
                            return "The parameter is already specialized in this channel";
                        }
                        break;
                }
                return null;
            }
        }
        #endregion

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
        #endregion Implementation of INotifyPropertyChanged

        #region Implementation of IXmlSerializable

        internal void Read(XmlReader reader, ICollection<Parameter> parameters)
        {
            // The reader is disposed at the end, so the caller should pass one it no longer needs,
            // such as a ReadSubtree reader.
            using (reader)
            {
                // MoveToContent puts the reader on the element so its id attribute can be read;
                // First throws InvalidOperationException when no known parameter has that id,
                // aborting the read.
                reader.MoveToContent();
                // Parameter attribute
                Parameter = parameters.First(i => i.Id == reader.GetAttribute(AT_ID));
                // Child elements
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            // Unknown child elements are ignored; a second activation element
                            // replaces the first, while every affectation element is appended.
                            case EL_ACTIVATION:
                                var activation = new Activation(this);
                                activation.Read(reader.ReadSubtree(), false);
                                Activation = activation;
                                break;
                            case EL_AFFECTATION:
                                var affectation = new Affectation(this);
                                affectation.Read(reader.ReadSubtree(), false);
                                Affectations.Add(affectation);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the caller to have opened the element; the id attribute is written before any
        /// child element, since XmlWriter cannot add an attribute to an element once its content
        /// has been closed.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            // Attributes
            if (Parameter != null)
            {
                writer.WriteAttributeString(AT_ID, Parameter.Id);
            }
            // Elements
            if (Activation != null && Activation.IsValid)
            {
                writer.WriteStartElement(EL_ACTIVATION);
                Activation.Write(writer, export);
                writer.WriteEndElement();
            }
            // Invalid activations and affectations are left out silently, so reading the output
            // back can yield fewer children than this object holds.
            foreach (var aff in Affectations.Where(i => i.IsValid))
            {
                writer.WriteStartElement(EL_AFFECTATION);
                aff.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        #endregion Implementation of IXmlSerializable
    }
}
