/*
 * Models a widget type: its identity and supervision settings, plus owned lists of datapoints and
 * parameters, each of which keeps a back-reference to this object. Read builds the children from a
 * widgetType element. After that, ReadL10N can attach per-language text to the type and, by id, to
 * its parameters. Write and WriteL10N produce the matching XML. Assigning Package keeps the
 * package's widget type library in step by moving this object between item lists, and equality by
 * Id decides which entry such a list removes.
 */
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes.L10N;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public class WidgetType : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IWidgetTypeVisitable, IWithLocalizations
    {
        /// <summary>
        /// Changed only through the Package property, which also updates the libraries' item lists.
        /// </summary>
        Package package;

        public Package Package
        {
            get { return this.package; }
            set
            {
                // Removal goes through Equals, so it takes the first item with the same Id out of
                // the old library before this object is added to the new one. Setting null only
                // detaches it.
                if (!Object.ReferenceEquals(value, this.package))
                {
                    if (this.package != null)
                        this.package.WidgetTypeLib.Items.Remove(this);
                    this.package = value;
                    if (this.package != null)
                        this.package.WidgetTypeLib.Items.Add(this);
                    OnPropertyChanged("Package");
                }
            }
        }

        public String Id { get; internal set; }

        public String SupervisionId { get; internal set; }

        public SupervisionType SupervisionType { get; internal set; }

        public bool IsSimulation { get; internal set; }

        public ObservableCollection<WidgetDatapoint> Datapoints
        {
            get;
            private set;
        }

        public ObservableCollection<WidgetParameter> Parameters
        {
            get;
            private set;
        }

        /// <summary>
        /// The explicit value; null means fall back to the systems parameter.
        /// </summary>
        String systems;
        public String Systems
        {
            // Returns the explicit value if set. Otherwise it returns the default value of the
            // parameter whose Id is systems, or null if there is none. For example, with no
            // systems attribute and a systems parameter whose default is A, Systems is A, and
            // Write then emits systems="A".
            get
            {
                String systems = this.systems;
                if (systems == null)
                {
                    WidgetParameter parameter = Parameters.FirstOrDefault(p => p.Id == AT_SYSTEMS);
                    if (parameter == null)
                        return null;
                    systems = parameter.DefaultValue;
                }
                return systems;
            }
            set
            {
                this.systems = value;
            }
        }

        public string Path
        {
            // For Id w1 this gives WidgetType[w1], the prefix used in every child Path.
            get { return "WidgetType[" + this.Id + "]"; }
        }

        private const string AT_ID = "id";
        private const string AT_SUPERVISON_ID = "supervisionId";
        private const string AT_SYSTEMS = "systems";
        private const string AT_SUPERVISON_TYPE = "supervisionType";
        private const string AT_SIMULATION = "simulation";

        private const string EL_DATAPOINT = "datapoint";
        private const string EL_PARAMETER = "parameter";

        /// <summary>
        /// Text values of the supervisionType attribute. Read and Write map them to and from
        /// SupervisionType.
        /// </summary>
        internal const string ST_STANDARD = "standard";
        internal const string ST_VALIDATION = "validation";
        internal const string ST_SCENE = "scene";
        internal const string ST_STRUCTURED_ADRESSING = "structuredAddressing";

        /// <summary>
        /// Keyed by language and holding only this type's own text; parameter text lives on each
        /// parameter.
        /// </summary>
        public Dictionary<String, AbstractL10N> Localizations
        {
            get;
            private set;
        }

        /// <summary>
        /// The collections are created here and their setters are private, so bindings to them
        /// remain valid.
        /// </summary>
        public WidgetType()
        {
            this.Datapoints = new ObservableCollection<WidgetDatapoint>();
            this.Parameters = new ObservableCollection<WidgetParameter>();

            this.Localizations = new Dictionary<String, AbstractL10N>();
        }

        public IEnumerable<String> GetSupportedLanguages()
        {
            // The set gives the union of the languages of this type and of all its parameters,
            // with each one listed once.
            HashSet<String> result = new HashSet<String>();

            result.UnionWith(this.Localizations.Keys);
            result.UnionWith(this.Parameters.SelectMany(r => r.Localizations.Keys));

            return result;
        }

        internal bool HasLocalization(String lang)
        {
            // Same test as GetSupportedLanguages without building a set; PersistL10N uses it to
            // skip types that have no text in a language.
            return this.Localizations.Keys.Any(l => l == lang) || this.Parameters.SelectMany(r => r.Localizations.Keys).Any(l => l == lang);
        }

        public void Accept(IWidgetTypeVisitor visitor)
        {
            // A false result from the visitor skips this type's children. Otherwise parameters are
            // visited before datapoints.
            if (visitor.Visit(this))
            {
                foreach (WidgetParameter p in Parameters)
                    p.Accept(visitor);
                foreach (WidgetDatapoint p in Datapoints)
                    p.Accept(visitor);
            }
        }

        public override bool Equals(object obj)
        {
            WidgetType wt = obj as WidgetType;

            // Two widget types are equal when their Ids match, whatever else differs, and this
            // decides what Remove takes out in the Package setter.
            return wt != null && wt.Id == Id;
        }

        public override int GetHashCode()
        {
            // Hashes the Id so that equal Ids give equal hashes. An object without an Id uses its
            // reference hash.
            if (this.Id == null)
                return base.GetHashCode();
            return this.Id.GetHashCode();
        }

        // IDataErrorInfo BEGIN
        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get 
            {
                // Null means valid; a SupervisionType of None is reported as missing.
                switch (columnName)
                {
                    case "Id":
                        if (String.IsNullOrWhiteSpace(this.Id))
                            return "The Id is mandatory";
                        else if (this.Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        else if (this.Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;
                    case "SupervisionId":
                        if (String.IsNullOrWhiteSpace(this.SupervisionId))
                            return "The supervision Id is mandatory";
                        else if (this.SupervisionId.Contains(" "))
                            return "The supervision Id must not contain space character(s)";
                        break;
            case "SupervisionType":
                        if (this.SupervisionType == SupervisionType.None)
                            return "The supervision type is mandatory";
                        break;
                }
                return null;
            }
        }
        // IDataErrorInfo END

        // INotifyPropertyChanged BEGIN
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }
        // INotifyPropertyChanged END

        internal void Read(XmlReader reader, ICollection<ParameterType> types, ICollection<ConnectionCode> connectionCodes)
        {
            // Disposing the subtree reader returns the caller's reader to the end of this element.
            using (reader)
            {
                // Move to the element
                reader.MoveToContent();

                this.Id = reader.GetAttribute(WidgetType.AT_ID);
                this.SupervisionId = reader.GetAttribute(WidgetType.AT_SUPERVISON_ID);
                // A null here keeps the fallback to the systems parameter in effect.
                this.Systems = reader.GetAttribute(WidgetType.AT_SYSTEMS);
                // An unknown or missing value leaves SupervisionType unchanged.
                switch (reader.GetAttribute(WidgetType.AT_SUPERVISON_TYPE))
                {
                    case WidgetType.ST_STANDARD:
                        this.SupervisionType = SupervisionType.Standard;
                        break;
                    case WidgetType.ST_VALIDATION:
                        this.SupervisionType = SupervisionType.Validation;
                        break;
                    case WidgetType.ST_SCENE:
                        this.SupervisionType = SupervisionType.Scene;
                        break;
                    case WidgetType.ST_STRUCTURED_ADRESSING:
                        this.SupervisionType = SupervisionType.StructuredAddressing;
                        break;
                }
                // Set only when present, so a missing attribute keeps the current value.
                if (reader.GetAttribute(WidgetType.AT_SIMULATION) != null)
                    this.IsSimulation = reader.GetAttribute(WidgetType.AT_SIMULATION) == "true";

                // Each datapoint or parameter child is read through its own subtree, which
                // consumes its nested content, so this loop never sees elements inside them. Other
                // element names are skipped, and children are added in document order.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case WidgetType.EL_DATAPOINT:
                                {
                                    WidgetDatapoint item = new WidgetDatapoint(this);
                                    item.Read(reader.ReadSubtree(), connectionCodes);
                                    this.Datapoints.Add(item);
                                }
                                break;                            
                            case WidgetType.EL_PARAMETER:
                                {
                                    WidgetParameter item = new WidgetParameter(this);
                                    item.Read(reader.ReadSubtree(), types);
                                    this.Parameters.Add(item);
                                }        
                                break;
                        }
                    }
                }
                // Runs once, after every parameter has been added.
                Utils.ReOrder(this.Parameters);
            }
        }

        /// <summary>
        /// Must follow Read, because parameter text is matched by id to loaded parameters.
        /// Dictionary.Add throws if this language was already read.
        /// </summary>
        internal void ReadL10N(String lang, XmlReader reader)
        {
            WidgetTypeL10N l10n = new WidgetTypeL10N();
            l10n.Read(lang, reader, this);
            this.Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// The caller opens the widgetType element. All attributes are written before any child
        /// element, because XmlWriter cannot add attributes to an element once content has been
        /// written to it.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(WidgetType.AT_ID, this.Id);
            writer.WriteAttributeString(WidgetType.AT_SUPERVISON_ID, this.SupervisionId);
            // Reads the property, so a value taken from the systems parameter is also written as
            // an attribute.
            if (this.Systems != null)
                writer.WriteAttributeString(WidgetType.AT_SYSTEMS, this.Systems);
            // Any other SupervisionType, such as None, writes no attribute.
            switch (this.SupervisionType)
            {
                case SupervisionType.Standard:
                    writer.WriteAttributeString(WidgetType.AT_SUPERVISON_TYPE, WidgetType.ST_STANDARD);
                    break;
                case SupervisionType.Validation:
                    writer.WriteAttributeString(WidgetType.AT_SUPERVISON_TYPE, WidgetType.ST_VALIDATION);
                    break;
                case SupervisionType.Scene:
                    writer.WriteAttributeString(WidgetType.AT_SUPERVISON_TYPE, WidgetType.ST_SCENE);
                    break;
                case SupervisionType.StructuredAddressing:
                    writer.WriteAttributeString(WidgetType.AT_SUPERVISON_TYPE, WidgetType.ST_STRUCTURED_ADRESSING);
                    break;
            }
            if (this.IsSimulation)
                writer.WriteAttributeString(WidgetType.AT_SIMULATION, "true");

            // Datapoints are written before parameters; Read accepts the children in either order.
            foreach (WidgetDatapoint datapoint in this.Datapoints)
            {
                writer.WriteStartElement(WidgetType.EL_DATAPOINT);
                datapoint.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (WidgetParameter parameter in this.Parameters)
            {
                writer.WriteStartElement(WidgetType.EL_PARAMETER);
                parameter.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        internal void WriteL10N(String lang, XmlWriter writer)
        {
            // Writes the id and this type's own text if it has any. It then writes a parameter
            // element only for parameters with non-empty text in this language.
            writer.WriteAttributeString(WidgetType.AT_ID, this.Id);
            if (this.Localizations.ContainsKey(lang))
                this.Localizations[lang].Write(writer);
            foreach (WidgetParameter parameter in this.Parameters)
                if (parameter.Localizations.ContainsKey(lang) && !parameter.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(WidgetType.EL_PARAMETER);
                    parameter.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
        }
    }
}
