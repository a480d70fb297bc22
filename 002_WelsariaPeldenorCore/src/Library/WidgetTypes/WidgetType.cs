/*
 * Model of a widget type, which owns its datapoints and parameters and belongs to a Package. Read
 * builds the type from a widgetType element, creating children from datapoint and parameter
 * elements and then renumbering parameter order. Write emits attributes first and then child
 * elements. Localizations are held both on the type and on each parameter per language; ReadL10N,
 * WriteL10N, HasLocalization and GetSupportedLanguages combine the two levels. Equality is by Id,
 * which the Package setter relies on when moving the type between lists.
 */
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    [System.Diagnostics.DebuggerDisplay("{Id}")]
    public class WidgetType : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IWidgetTypeVisitable, IWithLocalizations
    {
        private Package package;
        private string systems;
        private const string AT_ID = "id";
        private const string AT_SUPERVISON_ID = "supervisionId";
        private const string AT_SYSTEMS = "systems";
        private const string AT_SUPERVISON_TYPE = "supervisionType";
        private const string AT_SIMULATION = "simulation";
        private const string EL_DATAPOINT = "datapoint";
        private const string EL_PARAMETER = "parameter";

        internal const string ST_STANDARD = "standard";
        internal const string ST_VALIDATION = "validation";
        internal const string ST_SCENE = "scene";
        internal const string ST_STRUCTURED_ADRESSING = "structuredAddressing";

        public Package Package
        {
            get
            {
                return package;
            }
            // Moving to another package removes the type from the old package's list and adds it
            // to the new one's, if any. The list removal matches by Equals, that is by Id.
            set
            {
                if (!ReferenceEquals(value, package))
                {
                    if (package != null)
                        package.WidgetTypeLib.Items.Remove(this);
                    package = value;
                    if (package != null)
                        package.WidgetTypeLib.Items.Add(this);
                    OnPropertyChanged("Package");
                }
            }
        }
        /// <summary>
        /// Compared in Equals, so two types with the same Id match in list lookups and removals.
        /// </summary>
        public string Id { get; internal set; }
        public string SupervisionId { get; internal set; }
        public SupervisionType SupervisionType { get; internal set; }
        public Boolean IsSimulation { get; internal set; }

        public ObservableCollection<WidgetDatapoint> Datapoints { get; private set; }
        public ObservableCollection<WidgetParameter> Parameters { get; private set; }

        public WidgetType()
        {
            this.Datapoints = new ObservableCollection<WidgetDatapoint>();
            this.Parameters = new ObservableCollection<WidgetParameter>();

            this.Localizations = new Dictionary<string, AbstractL10N>();
        }

        /// <summary>
        /// When no explicit value is set, the getter falls back to the default value of the
        /// parameter whose id is "systems". For example, with systems unset and that parameter
        /// defaulting to "A,B", the getter returns "A,B"; with neither, it returns null.
        /// </summary>
        public string Systems
        {
            get
            {
                var ret = systems;
                if (ret == null)
                {
                    var sysParam = Parameters.FirstOrDefault(p => p.Id == AT_SYSTEMS);
                    if (sysParam == null)
                        return null;

                    ret = sysParam.DefaultValue;
                }
                return ret;
            }
            set
            {
                this.systems = value;
            }
        }

        public String Path {
            get
            {
                return "WidgetType[" + Id + "]";
            }
        }

        public Dictionary<string, AbstractL10N> Localizations { get; private set; }

        /// <summary>
        /// The set union removes duplicates: type-level "fr" plus parameter-level "fr" and "de"
        /// give two languages.
        /// </summary>
        public IEnumerable<string> GetSupportedLanguages()
        {
            HashSet<string> ret = new HashSet<string>();
            ret.UnionWith(this.Localizations.Keys);

            ret.UnionWith(this.Parameters.SelectMany(r => r.Localizations.Keys));

            return ret;
        }

        /// <summary>
        /// True when the type or any parameter holds an entry for lang, even an empty one.
        /// PersistL10N uses it to skip types with nothing in that language.
        /// </summary>
        internal bool HasLocalization(string lang)
        {
            return
                this.Localizations.Keys.Any(l => l == lang) ||
                this.Parameters.SelectMany(r => r.Localizations.Keys).Any(l => l == lang);
        }

        /// <summary>
        /// Visit returns whether to descend. False skips all children; otherwise parameters are
        /// visited before datapoints.
        /// </summary>
        public void Accept(IWidgetTypeVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (var wtp in Parameters)
                {
                    wtp.Accept(visitor);
                }

                foreach (var wdp in Datapoints)
                {
                    wdp.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// Two types match by Id alone, including when both Ids are null.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as WidgetType;
            return o == null? false: o.Id == this.Id;
        }
        
        public override int GetHashCode()
        {
            return this.Id == null ? base.GetHashCode() : this.Id.GetHashCode();
        }

        public string Error
        {
            get { return ""; }
        }

        /// <summary>
        /// Only the first failing rule of a column is reported. Unknown columns return null.
        /// </summary>
        public string this[string columnName] {
            get {
                if (columnName == "Id")
                {
                    if (string.IsNullOrWhiteSpace(this.Id))
                        return "The Id is mandatory";

                    if (this.Id.Contains(" "))
                        return "The Id must not contain space character(s)";
                    
                    if (this.Id.EndsWith(".changeme"))
                        return "The Id needs to be changed";
                }
                else if(columnName == "SupervisionId")
                {
                    if (string.IsNullOrWhiteSpace(this.SupervisionId))
                        return "The supervision Id is mandatory";

                    if (this.SupervisionId.Contains(" "))
                        return "The supervision Id must not contain space character(s)";
                }
                else if (columnName == "SupervisionType")
                {
                    if (this.SupervisionType == SupervisionType.None)
                        return "The supervision type is mandatory";
                }

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Disposes the reader, so the caller passes a subtree reader positioned on a widgetType
        /// element.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<ParameterType> types, ICollection<ConnectionCode> connectionCodes)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
                this.SupervisionId = reader.GetAttribute(AT_SUPERVISON_ID);
                this.Systems = reader.GetAttribute(AT_SYSTEMS);
                var supervisionTypeStr = reader.GetAttribute(AT_SUPERVISON_TYPE);
                // An unknown or missing supervisionType keeps the current value.
                switch (supervisionTypeStr)
                {
                    case ST_STANDARD:
                        this.SupervisionType = SupervisionType.Standard;
                        break;
                    case ST_VALIDATION:
                        this.SupervisionType = SupervisionType.Validation;
                        break;
                    case ST_SCENE:
                        this.SupervisionType = SupervisionType.Scene;
                        break;
                    case ST_STRUCTURED_ADRESSING:
                        this.SupervisionType = SupervisionType.StructuredAddressing;
                        break;
                }

                if (reader.GetAttribute(AT_SIMULATION) != null)
                {
                    this.IsSimulation = reader.GetAttribute(AT_SIMULATION) == "true";
                }

                // Walks every descendant, not only direct children. Each matched child is read
                // through its own subtree reader, whose disposal moves this reader to the child's
                // end element.
                while (reader.Read())
                {

                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DATAPOINT:
                                var wdp = new WidgetDatapoint(this);
                                wdp.Read(reader.ReadSubtree(), connectionCodes);
                                Datapoints.Add(wdp);
                                break;

                            case EL_PARAMETER:
                                var wp = new WidgetParameter(this);
                                wp.Read(reader.ReadSubtree(), types);
                                Parameters.Add(wp);
                                break;
                        }
                    }
                }

                // Orders become 1..n in file order of their values. For example, read orders 10,
                // 20 and none (0) become 2, 3 and 1.
                Utils.ReOrder(Parameters);
            }
        }

        /// <summary>
        /// Parameter texts are filled by WidgetTypeL10N.Read; Dictionary.Add throws if lang is
        /// already loaded for this type.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            var wtloc = new L10N.WidgetTypeL10N();
            wtloc.Read(lang, reader, this);
            this.Localizations.Add(lang, wtloc);
        }

        /// <summary>
        /// Attributes must be written before any child element, because XmlWriter allows no
        /// attributes after content.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, this.Id);
            writer.WriteAttributeString(AT_SUPERVISON_ID, this.SupervisionId);
            // Uses the getter, so a value taken from the systems parameter is written out and
            // reads back as an explicit value.
            if(Systems != null)
            {
                writer.WriteAttributeString(AT_SYSTEMS, this.Systems);
            }
            // Values without a case write no supervisionType, which Read leaves at the existing
            // value.
            switch (this.SupervisionType)
            {
                case SupervisionType.Standard:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, ST_STANDARD);
                    break;
                case SupervisionType.Validation:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, ST_VALIDATION);
                    break;
                case SupervisionType.Scene:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, ST_SCENE);
                    break;
                case SupervisionType.StructuredAddressing:
                    writer.WriteAttributeString(AT_SUPERVISON_TYPE, ST_STRUCTURED_ADRESSING);
                    break;
            }
            if(IsSimulation)
            {
                writer.WriteAttributeString(AT_SIMULATION, "true");
            }

            foreach (var wdp in this.Datapoints)
            {
                writer.WriteStartElement(EL_DATAPOINT);
                wdp.Write(writer, export);
                writer.WriteEndElement();
            }

            foreach (var wp in this.Parameters)
            {
                writer.WriteStartElement(EL_PARAMETER);
                wp.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The type-level entry is optional. A parameter gets an element only if it has a non-empty
        /// entry for lang.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, this.Id);
            
            if (this.Localizations.ContainsKey(lang))
                this.Localizations[lang].Write(writer);

            foreach (var wtp in this.Parameters)
            {
                if (wtp.Localizations.ContainsKey(lang) && !wtp.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_PARAMETER);
                    wtp.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
