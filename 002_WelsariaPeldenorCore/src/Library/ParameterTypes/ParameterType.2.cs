/*
 * Models a parameter type that is either a list of items or a range, owned by a package and
 * localized per language. The Package setter keeps the package's ParameterTypeLib.Items in step
 * with the owner. Read fills the type and its ListParameter or RangeParameter from XML, and the
 * L10N methods carry per-language text for the type and its list items. IDataErrorInfo checks the
 * id, package, kind and range bounds, and equality is by Id.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes.L10N;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public class ParameterType : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IParameterTypeVisitable, ILockable, IWithLocalizations
    {
        private Package package;
        public Package Package
        {
            get { return package; }
            set
            {
                // Removing from the old package before adding to the new keeps the type in one
                // package list through this setter; setting null only removes it.
                if (ReferenceEquals(value, package)) return;
                if (package != null)
                    package.ParameterTypeLib.Items.Remove(this);

                package = value;
                if (package != null)
                    package.ParameterTypeLib.Items.Add(this);
                OnPropertyChanged("Package");
            }
        }

        private bool isLocked;
        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                if (isLocked == value) return;
                isLocked = value;
                OnPropertyChanged("IsLocked");
            }
        }

        /// <summary>
        /// Mirrors IsLocked; assignments are ignored.
        /// </summary>
        public bool IsRevisionLocked { get { return IsLocked; } set { } }

        private string id;
        public string Id
        {
            get { return id; }
            set
            {
                if (id == value) return;
                id = value;
                OnPropertyChanged("Id");
            }
        }

        private ParameterTypeType type;
        public ParameterTypeType Type
        {
            get { return type; }
            set
            {
                if (type == value) return;
                type = value;
                OnPropertyChanged("Type");
            }
        }

        public ListParameter ListParameter { get; set; }
        private bool isCheckBox;
        public bool IsCheckBox
        {
            get { return isCheckBox; }
            set
            {
                if (isCheckBox == value) return;
                isCheckBox = value;
                OnPropertyChanged("IsCheckBox");
            }
        }

        public RangeParameter RangeParameter { get; set; }

        /// <summary>
        /// True only for a list with exactly one item; a range type or a null ListParameter gives
        /// false.
        /// </summary>
        public bool IsDummy { get { return ListParameter?.Items.Count == 1; } }

        /// <summary>
        /// Round-tripped through the externalId attribute and left out of export output.
        /// </summary>
        internal string ExternalId { get; set; }

        public string Path { get { return $@"Type param[{Id}]"; } }

        public ParameterType()
        {
        }

        /// <summary>
        /// Copies base localizations and the kind-specific part, appending ".changeme" to the Id
        /// ("speed" becomes "speed.changeme"), which the Id validation reports until it is renamed.
        /// Package, lock state and ExternalId are not copied here.
        /// </summary>
        internal void Clone(ParameterType source)
        {
            base.Clone(source);

            Id = source.Id + ".changeme";
            Type = source.Type;
            if (Type == ParameterTypeType.List)
            {
                ListParameter = new ListParameter(this);
                ListParameter.Clone(source.ListParameter);
                IsCheckBox = source.IsCheckBox;
            }
            else
            {
                // Any non-list type, including an unset one, gets a range copy.
                RangeParameter = new RangeParameter();
                RangeParameter.Clone(source.RangeParameter);
            }
        }

        public void Accept(IParameterTypeVisitor visitor)
        {
            // The visitor's return value decides whether the list items are visited as well; range
            // types visit only themselves.
            if (visitor.Visit(this) && Type == ParameterTypeType.List && this.ListParameter != null)
            {
                foreach (ListItem item in this.ListParameter.Items)
                {
                    item.Accept(visitor);
                }
            }
        }

        public IEnumerable<string> GetSupportedLanguages()
        {
            HashSet<string> langs = new HashSet<string>();
            langs.UnionWith(Localizations.Keys);
            if (Type == ParameterTypeType.List)
            {
                // For lists, languages found only on items count too: a type localized in "de-DE"
                // with one item in "fr-FR" reports both.
                langs.UnionWith(ListParameter.Items.SelectMany(r => r.Localizations.Keys));
            }
            return langs;
        }

        internal bool HasLocalization(string lang)
        {
            if (Localizations.Keys.Any(l => l == lang))
                return true;

            if (Type == ParameterTypeType.List)
            {
                return (ListParameter.Items.SelectMany(r => r.Localizations.Keys).Any(l => l == lang));
            }
            else
            {
                return false;
            }
         }
 
        #region Object implementation

        public override bool Equals(object obj)
        {
            ParameterType other = obj as ParameterType;
            return other != null && other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            // Matches Equals by Id once an Id is set.
            if (this.Id == null) return base.GetHashCode();
            return this.Id.GetHashCode();
        }

        #endregion

        #region IDataErrorInfo implementation

        public string Error { get { return ""; } }

        public string this[string columnName]
        {
            get
            {
                // The first switch checks the common fields. A failing check returns at once,
                // while a passing one falls through to the range checks.
                switch (columnName)
                {
                    case nameof(Id):
                        if (string.IsNullOrWhiteSpace(Id))
                        {
                            return "The Id is mandatory";
                        }
                        if (Id.Contains(" "))
                        {
                            return "The Id must not contain space character(s)";
                        }
                        if (Id.EndsWith(".changeme"))
                        {
                            return " The Id needs to be changed";
                        }
                        break;

                    case nameof(Package):
                        if (this.Package == null)
                        {
                            return "The package is mandatory";
                        }

                        break;

                    case nameof(Type):
                        // Any value other than List or Range counts as unset.
                        if (this.Type == ParameterTypeType.List || this.Type == ParameterTypeType.Range)
                        {
                            break;
                        }
                        else
                        {
                            return "The type is mandatory";
                        }
                }

                // Min/Max messages apply only to range types; Min equal to Max is accepted.
                if (this.Type == ParameterTypeType.Range)
                {
                    switch (columnName)
                    {
                        case nameof(RangeParameter.Min):
                            if (RangeParameter.Min > RangeParameter.Max)
                                return "The minimum must be lower than the maximum";
                            break;
                        case nameof(RangeParameter.Max):
                            if (RangeParameter.Min > RangeParameter.Max)
                                return "The maximum must be higher than the minimum";
                            break;
                    }
                }

                return null;
            }
        }

        #endregion

        #region INotifyPropertyChanged implementation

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

        private const string AT_ID = "id";
        private const string AT_LIST_CHECKBOX = "listCheckBox";
        private const string AT_LOCKED = "locked";
        private const string AT_EXTERNAL_ID = "externalId";
        private const string EL_LIST = "list";
        private const string EL_RANGE = "range";
        /// <summary>
        /// Disposes the given reader. The list or range child element decides Type, so a type with
        /// neither keeps its default Type.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                Id = reader.GetAttribute(AT_ID);

                Logging.LibraryActivity.Trace("  Loading parameter type {0}", Id);

                // Without the attribute IsCheckBox keeps its current value; with it, only "true"
                // sets it.
                if (reader.GetAttribute(AT_LIST_CHECKBOX) != null)
                    IsCheckBox = (reader.GetAttribute(AT_LIST_CHECKBOX) == "true");

                // Anything other than "true", including a missing attribute, unlocks.
                if (reader.GetAttribute(AT_LOCKED) == "true")
                {
                    IsLocked = true;
                }
                else
                {
                    IsLocked = false;
                }

                ExternalId = reader.GetAttribute(AT_EXTERNAL_ID);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_LIST:

                                // ListParameter is created with this type as owner, so its items
                                // refer back to it.
                                this.Type = ParameterTypeType.List;
                                this.ListParameter = new ListParameter(this);
                                this.ListParameter.Read(reader.ReadSubtree());

                                break;
                            case EL_RANGE:

                                this.Type = ParameterTypeType.Range;
                                this.RangeParameter = new RangeParameter();
                                this.RangeParameter.Read(reader.ReadSubtree());

                                break;
                            case EL_LOCALIZED_STRING:

                                ReadLocalizedItem(reader);

                                break;
                        }
                    }
                }
            }
            Logging.LibraryActivity.Trace("  Loaded parameter type {0}", Id);
        }

        /// <summary>
        /// List types pass their items so item-level translations are stored on each ListItem;
        /// other types pass null.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            ParameterTypeL10N l10n = new ParameterTypeL10N();

            switch(Type)
            {
                case ParameterTypeType.List:
                    l10n.Read(lang, reader, ListParameter.Items);
                    break;

                default:
                    l10n.Read(lang, reader, null);
                    break;
            }

           Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Export output leaves out the lock flag, ExternalId and localized strings.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            Logging.LibraryActivity.Trace("  Saving parameter type {0}", Id);
            writer.WriteAttributeString(AT_ID, this.Id);
            if (IsCheckBox)
                writer.WriteAttributeString(AT_LIST_CHECKBOX, "true");
            if (!export)
            {
                writer.WriteAttributeString(AT_LOCKED, this.IsLocked ? "true" : "false");
                if (ExternalId != null) writer.WriteAttributeString(AT_EXTERNAL_ID, ExternalId);
            }

            // A list type with no ListParameter falls to the range branch; if RangeParameter is
            // also null, no body element is written.
            if ((Type == ParameterTypeType.List) && (ListParameter != null))
            {
                writer.WriteStartElement(EL_LIST);
                ListParameter.Write(writer, export);
                writer.WriteEndElement();
            }
            else if (RangeParameter != null)
            {
                writer.WriteStartElement(EL_RANGE);
                RangeParameter.Write(writer, export);
                writer.WriteEndElement();
            }

            if (!export) WriteLocalizedItem(writer);

            Logging.LibraryActivity.Trace("  Saved parameter type {0}", Id);
        }

        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, this.Id);

            if (this.Localizations.ContainsKey(lang))
                this.Localizations[lang].Write(writer);

            // List item translations follow the type's own ones inside the same element.
            if (Type == ParameterTypeType.List)
            {
                ListParameter.WriteL10N(lang, writer);
            }
        }
        #endregion

    }
}
