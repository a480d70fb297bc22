/*
 * Models one parameter type of a package library: an id, lock flags, localized texts, and either a
 * list of items or a numeric range, chosen by Type. Read sets Type from whichever list or range
 * child element it meets, and Write picks the element to emit from Type. The Package setter keeps
 * the package's ParameterTypeLib.Items in step with this object's membership. Localizations come
 * on two levels, the type's own and each list item's, and GetSupportedLanguages, HasLocalization,
 * ReadL10N and WriteL10N all cover both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    [DebuggerDisplay("{Id}")]
    public class ParameterType : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IParameterTypeVisitable, ILockable, IWithLocalizations
    {
        private const string AT_ID = "id";
        private const string AT_LIST_CHECKBOX = "listCheckBox";
        private const string AT_LOCKED = "locked";
        private const string AT_EXTERNAL_ID = "externalId";
        private const string EL_LIST = "list";
        private const string EL_RANGE = "range";

        private Package package;
        private bool isLocked;
        private string id;
        private ParameterTypeType type;
        private bool isCheckBox;

        public Package Package
        {
            get => package;
            set
            {
                // Moving to another package removes this type from the old library list before
                // adding it to the new one; setting null only removes it.
                if (value != package)
                {
                    if (package != null)
                    {
                        package.ParameterTypeLib.Items.Remove(this);
                    }

                    package = value;
                    package?.ParameterTypeLib.Items.Add(this);
                    OnPropertyChanged("Package");
                }
            }
        }

        public bool IsLocked
        {
            get => isLocked;
            set
            {
                if (isLocked != value)
                {
                    isLocked = value;
                    OnPropertyChanged("IsLocked");
                }
            }
        }

        /// <summary>
        /// Mirrors IsLocked; assignments are ignored.
        /// </summary>
        public bool IsRevisionLocked
        {
            get =>  IsLocked;
            set { }
        }

        public string Id
        {
            get => id;
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public ParameterTypeType Type
        {
            get => type;
            set
            {
                if (type != value)
                {
                    type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        public ListParameter ListParameter { get; set; }

        public bool IsCheckBox
        {
            get => isCheckBox;
            set
            {
                if (isCheckBox != value)
                {
                    isCheckBox = value;
                    OnPropertyChanged("IsCheckBox");
                }
            }
        }

        public RangeParameter RangeParameter { get; set; }

        /// <summary>
        /// True only when a list has exactly one item. For a range type or a missing list, the
        /// null-conditional yields null, which is not equal to 1, so the result is false.
        /// </summary>
        public bool IsDummy { get { return ListParameter?.Items.Count == 1; } }

        internal string ExternalId { get; set; }

        public string Path
        {
            get { return "Type param[" + Id + "]"; }
        }

        public ParameterType()
        {
        }

        internal void Clone(ParameterType source)
        {
            base.Clone(source);

            // The suffix marks the copy for renaming: the Id validator reports any id ending in
            // .changeme. For example, source dimmer gives dimmer.changeme.
            Id = source.Id + ".changeme";
            Type = source.Type;

            // Only the part matching Type is copied. List types also copy IsCheckBox; every other
            // type gets a range copy.
            if (Type == ParameterTypeType.List)
            {
                ListParameter = new ListParameter(this);
                ListParameter.Clone(source.ListParameter);
                IsCheckBox = source.IsCheckBox;
            }
            else
            {
                RangeParameter = new RangeParameter();
                RangeParameter.Clone(source.RangeParameter);
            }
        }

        #region IParameterTypeVisitable

        public void Accept(IParameterTypeVisitor visitor)
        {
            // Visit returns whether to descend. List items are visited only when it returns true
            // and a list exists.
            bool visitChildren = visitor.Visit(this);

            if (visitChildren && Type == ParameterTypeType.List && ListParameter != null)
            {
                foreach (var li in ListParameter.Items)
                {
                    li.Accept(visitor);
                }
            }
        }

        #endregion

        public IEnumerable<string> GetSupportedLanguages()
        {
            // The HashSet merges duplicates, so a language present on the type and on several
            // items is listed once.
            HashSet<string> langs = new HashSet<string>();

            langs.UnionWith(Localizations.Keys);

            if (Type == ParameterTypeType.List)
            {
                langs.UnionWith(ListParameter.Items.SelectMany(r => r.Localizations.Keys));
            }

            return langs;
        }
        /// <summary>
        /// Covers the same languages as GetSupportedLanguages, but stops at the first match and
        /// checks the type's own keys before the items.
        /// </summary>
        internal bool HasLocalization(string lang)
        {
            if (Localizations.Keys.Any(l => l == lang))
            {
                return true;

            }
            if (Type == ParameterTypeType.List)
            {
                return ListParameter.Items.SelectMany(r => r.Localizations.Keys).Any(l => l == lang);

            }

            return false;
        }

        public override bool Equals(object obj)
        {
            var t2 = obj as ParameterType;
            return t2 != null && t2.Id == Id;
        }

        /// <summary>
        /// Hashes by Id to agree with Equals; a null Id falls back to the object's default hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (Id == null)
            {
                return base.GetHashCode();
            }

            return Id.GetHashCode();
        }

        public string Error => "";

        [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1502:ElementMustNotBeOnSingleLine", Justification = "Reviewed.")]
        public string this[string columnName]
        {
            get
            {
                // Field checks come first. A break falls through to the range checks below and
                // finally to null, meaning no error.
                switch (columnName)
                {
                    case "Id":
                        if (string.IsNullOrWhiteSpace(Id))
                        {
                            return @"The Id is mandatory";
                        }

                        if (Id.Contains(" "))
                        {
                            return @"The Id must not contain space character(s)";
                        }

                        if (Id.EndsWith(".changeme"))
                        {
                            return @" The Id needs to be changed";
                        }

                        break;
                    case "Package":
                        if (Package == null)
                        {
                            return @"The package is mandatory";
                        }
                        break;
                    case "Type":
                        // Any value other than List or Range, such as an unset value, is reported.
                        if (Type == ParameterTypeType.List || Type == ParameterTypeType.Range)
                        {
                            break;
                        }

                        return "The type is mandatory";
                }

                // Min and Max are checked only for range types. Both columns report the same
                // condition, Min > Max, so equal bounds pass.
                if (Type == ParameterTypeType.Range)
                {
                    switch (columnName)
                    {
                        case "Min":
                            if (RangeParameter.Min > RangeParameter.Max)
                            {
                                return @"The minimum must be lower than the maximum";
                            }

                            break;
                        case "Max":
                            if (RangeParameter.Min > RangeParameter.Max)
                            {
                                return @"The maximum must be higher than the minimum";
                            }

                            break;
                    }
                }

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                Id = reader.GetAttribute(AT_ID);
                Logging.LibraryActivity.Trace("  Loading parameter type {0}", Id);
                // listCheckBox is applied only when present; otherwise IsCheckBox keeps its
                // current value. Only the exact text true sets it.
                if (reader.GetAttribute(AT_LIST_CHECKBOX) != null)
                {
                    IsCheckBox = reader.GetAttribute(AT_LIST_CHECKBOX) == @"true";
                }

                // Anything but the exact text true, including a missing attribute, unlocks.
                IsLocked = (reader.GetAttribute(AT_LOCKED) == @"true");
                ExternalId = reader.GetAttribute(AT_EXTERNAL_ID);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        // Type follows the child element: a list element makes a List type and a
                        // range element a Range type. If both appear, the later one decides Type.
                        switch (reader.LocalName)
                        {
                            case EL_LIST:
                                Type = ParameterTypeType.List;
                                ListParameter = new ListParameter(this);
                                // Passing this lets every list item reference its owning type.
                                ListParameter.Read(reader.ReadSubtree());
                                break;
                            case EL_RANGE:
                                Type = ParameterTypeType.Range;
                                RangeParameter = new RangeParameter();
                                RangeParameter.Read(reader.ReadSubtree());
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

        internal void ReadL10N(string lang, XmlReader reader)
        {
            var localizations = new L10N.ParameterTypeL10N();
            // List items are handed over so per-item texts can be matched by id; a range type
            // passes null instead.
            if (Type == ParameterTypeType.List)
            {
                localizations.Read(lang, reader, ListParameter.Items);
            }
            else
            {
                localizations.Read(lang, reader, null);
            }

            Localizations.Add(lang, localizations);
        }

        internal void Write(XmlWriter writer, bool export)
        {
            Logging.LibraryActivity.Trace("  Saving parameter type {0}", Id);
            // Attributes go first because XmlWriter only accepts them before the first child
            // element is started.
            writer.WriteAttributeString(AT_ID, Id);

            if (IsCheckBox)
            {
                writer.WriteAttributeString(AT_LIST_CHECKBOX, "true");
            }

            // Export leaves out the lock state, the external id and, further down, the localized
            // strings.
            if (!export)
            {
                writer.WriteAttributeString(AT_LOCKED, IsLocked ? "true" : "false");
                if (ExternalId != null)
                {
                    writer.WriteAttributeString(AT_EXTERNAL_ID, ExternalId);
                }
            }

            // A list type without a ListParameter falls through to the range branch and writes a
            // range only if one exists.
            if (Type == ParameterTypeType.List && ListParameter != null)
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

            if (!export)
            {
                WriteLocalizedItem(writer);
            }

            Logging.LibraryActivity.Trace("  Saved parameter type {0}", Id);
        }

        internal void WriteL10N(string lang, XmlWriter writer)
        {
            // Written even when the type itself has no localization for lang, so the item texts
            // below can still be tied to this type by id.
            writer.WriteAttributeString(AT_ID, Id);

            if (Localizations.ContainsKey(lang))
            {
                Localizations[lang].Write(writer);
            }

            // lists
            if (Type == ParameterTypeType.List)
            {
                ListParameter.WriteL10N(lang, writer);
            }
        }
    }
}
