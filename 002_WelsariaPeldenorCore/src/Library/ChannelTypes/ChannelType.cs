/*
 * Models one channel type of a library package: its identity and revision, direction, scene
 * settings, two script texts with test data, and the child subunits, parameters, attributes,
 * sections, presets and widget groups it owns. The collection-change handlers keep two flat lists
 * in step with the nested ones: Datapoints mirrors the datapoints of every subunit, and
 * AllSections mirrors the top-level sections. The same handlers send deletion visitors through the
 * whole tree through Accept. Read builds the object from XML, adding each child to its collection
 * before the child reads its own subtree, and resolves criterion parameters only at the end. Clone
 * follows the same steps when copying. Write and WriteL10N serialize the model and one language's
 * texts back to XML.
 */
using Microsoft.CodeAnalysis.Scripting;
using NLog;
using Welsaria.Peldenor.Core.Library.ChannelTypes.L10N;
using Welsaria.Peldenor.Core.Library.ChannelTypes.Management;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using static Welsaria.Peldenor.Core.Library.Logging;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    /// The debugger shows only Id, which is also the sole key that Equals and GetHashCode use.
    /// </summary>
    [DebuggerDisplay("{Id}")]
    public class ChannelType : LocalizedItem, IWithParamAttributes, IWithParameters, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IWithWidgetGroups, ILockable, IChannelTypeVisitable, IWithLocalizations
    {
        public Package Package
        {
            get => package;
            // The old package's channel type list loses this object and the new package's list
            // gains it. Assigning null detaches the object without attaching it anywhere, and
            // assigning the same package does nothing.
            set
            {
                if (value != package)
                {
                    // The removal happens before package is overwritten, because afterwards the
                    // old library can no longer be reached. Because Equals compares Id, any
                    // removal that matches by equality looks up this object by Id.
                    if (package != null)
                    {
                        package.ChannelTypeLib.Items.Remove(this);
                    }
                    package = value;
                    package?.ChannelTypeLib.Items.Add(this);
                    OnPropertyChanged("Package");
                }
            }
        }
        private Package package;

        public string Id
        {
            get => id;
            // Unlike Revision, this setter raises PropertyChanged even when the value is
            // unchanged.
            set
            {
                id = value;
                OnPropertyChanged("Id");
            }
        }
        private string id;

        /// <summary>
        /// Defaults to 1 in the constructor and in Clone. Read overrides it only when the revision
        /// attribute is present, and the indexer reports 0 as missing.
        /// </summary>
        public int Revision
        {
            get => revision;
            set
            {
                if (revision != value)
                {
                    revision = value;
                    OnPropertyChanged("Revision");
                }
            }
        }
        private int revision;

        public FunctionDirection Direction { get; set; }

        /// <summary>
        /// The script text and its test inputs are read from and written to XML. The two Script
        /// cache properties are never set or copied anywhere in this class, so Clone leaves them
        /// empty on the copy.
        /// </summary>
        internal string PowerDeviceToChannelScript { get; set; }
        internal Script PowerDeviceToChannelScriptCache { get; set; }
        internal string PowerDeviceToChannelScriptTestPowerChannelId { get; set; }
        internal string PowerDeviceToChannelScriptTestInputs { get; set; }
        internal string ChannelToPowerDeviceScript { get; set; }
        internal Script ChannelToPowerDeviceScriptCache { get; set; }
        internal string ChannelToPowerDeviceScriptTestInputs { get; set; }

        /// <summary>
        /// Subunits, Parameters and Sections have handlers attached in the constructor. Those
        /// handlers are bound to the instances created there, so a collection assigned later
        /// through a public setter is not tracked.
        /// </summary>
        public ObservableCollection<Subunit> Subunits { get; private set; }
        /// <summary>
        /// Datapoints is a flat mirror that Datapoints_CollectionChanged fills from the subunits'
        /// own datapoint collections. Write does not serialize it directly, but WriteL10N and the
        /// localization lookups do read from it.
        /// </summary>
        public ObservableCollection<Datapoint> Datapoints { get; private set; }
        public ObservableCollection<Parameter> Parameters { get; set; }
        public ObservableCollection<Attribute> Attributes { get; set; }
        public ObservableCollection<Section> Sections { get; set; }
        /// <summary>
        /// Holds only what Sections_CollectionChanged adds, which means every section added to
        /// Sections. WriteL10N, the localization lookups and the criterion updates iterate this
        /// list rather than Sections.
        /// </summary>
        public ObservableCollection<Section> AllSections { get; set; }
        public ObservableCollection<ChannelTypePreset> Presets { get; private set; }

        public ObservableCollection<WidgetGroup> WidgetGroups { get; private set; }

        public bool IsLocked
        {
            get => isLocked;
            // Turning the lock off also clears IsRevisionLocked. Turning it on leaves the revision
            // lock as it is.
            set
            {
                if (isLocked != value)
                {
                    isLocked = value;
                    OnPropertyChanged("IsLocked");
                    if (!isLocked)
                    {
                        // It is not possible to lock revision without locking the object
                        IsRevisionLocked = false;
                    }
                }
            }
        }
        private bool isLocked;

        public bool IsRevisionLocked
        {
            get => isRevisionLocked;
            // Setting this to true does not set IsLocked, so the one-way rule is kept only by the
            // IsLocked setter.
            set
            {
                if (isRevisionLocked != value)
                {
                    isRevisionLocked = value;
                    OnPropertyChanged("IsRevisionLocked");
                }
            }
        }
        private bool isRevisionLocked;

        /// <summary>
        /// The value 0 means no scene configuration. The validation indexer and Write both test for
        /// 0 before they look at the other scene fields.
        /// </summary>
        public SceneType SceneType { get; set; }
        public int SceneSlots { get; set; }
        public SceneNumberRange SceneNumberRange { get; set; }
        public string SceneActivationValue { get; set; }
        public string SceneDeactivationValue { get; set; }

        /// <summary>
        /// Gives a readable location string. For example, an Id of "dimmer" yields
        /// "ChannelType[dimmer]".
        /// </summary>
        public string Path => "ChannelType[" + Id + "]";

        /// <summary>
        /// XML attribute names that Read, Write and WriteL10N use. Renaming one breaks
        /// round-tripping of files that already exist.
        /// </summary>
        private const string AT_ID = "id";
        private const string AT_REVISION = "revision";
        private const string AT_DIRECTION = "direction";
        private const string AT_POWER_TO_CHANNEL_SCRIPT_TEST_POWERCHANNELID = "powerToChannelScriptTestPowerChannelId";
        private const string AT_POWER_TO_CHANNEL_SCRIPT_TEST_INPUTS = "powerToChannelScriptTestInputs";
        private const string AT_CHANNEL_TO_POWER_SCRIPT_TEST_INPUTS = "channelToPowerScriptTestInputs";
        private const string AT_SCENE_TYPE = "sceneType";
        private const string AT_SCENE_SLOTS = "sceneSlots";
        private const string AT_SCENE_NUMBER_RANGE = "sceneNumberRange";
        private const string AT_SCENE_ACTIVATION_VALUE = "sceneActivationValue";
        private const string AT_SCENE_DEACTIVATION_VALUE = "sceneDeactivationValue";
        private const string AT_AUTOPRESET = "autopreset";
        private const string AT_LOCKED = "locked";
        private const string AT_REVISION_LOCKED = "revisionLocked";

        /// <summary>
        /// Child element names. Parameters are stored as parameter or hiddenParameter depending on
        /// IsVisible, and Read maps each name back to the matching visibility.
        /// </summary>
        private const string EL_SUBUNIT = "subunit";
        private const string EL_DATAPOINT = "datapoint";
        private const string EL_PARAMETER = "parameter";
        private const string EL_HIDDEN_PARAMETER = "hiddenParameter";
        private const string EL_ATTRIBUTE = "attribute";
        private const string EL_SECTION = "section";
        private const string EL_PRESET = "preset";
        private const string EL_WIDGET_GROUP = "widgetGroup";
        private const string EL_POWER_TO_CHANNEL_SCRIPT = "powerToChannelScript";
        private const string EL_CHANNEL_TO_POWER_SCRIPT = "channelToPowerScript";

        /// <summary>
        /// Textual forms of FunctionDirection used by the direction attribute. Any other text
        /// leaves Direction unchanged on read.
        /// </summary>
        private const string DIR_SENSOR = "sensor";
        private const string DIR_ACTUATOR = "actuator";
        private const string DIR_FUNCTIONAL = "functional";

        /// <summary>
        /// Textual forms of SceneType for the sceneType attribute. The mapping is applied in both
        /// directions, in Read and Write.
        /// </summary>
        private const string SCENE_TYPE_SLOT_NUMBER = "slot+number";
        private const string SCENE_TYPE_SLOT = "slot";
        private const string SCENE_TYPE_NUMBER = "number";
        private const string SCENE_TYPE_NO_CONFIG = "no-config";

        /// <summary>
        /// Textual forms of SceneNumberRange. These are public, unlike the other tokens, and Read
        /// and Write map them one-to-one onto the enum members.
        /// </summary>
        public const string SCENE_NUMBER_RANGE_0_7 = "0-7";
        public const string SCENE_NUMBER_RANGE_0_31 = "0-31";
        public const string SCENE_NUMBER_RANGE_0_63 = "0-63";
        public const string SCENE_NUMBER_RANGE_1_7 = "1-7";
        public const string SCENE_NUMBER_RANGE_1_16 = "1-16";
        public const string SCENE_NUMBER_RANGE_1_32 = "1-32";
        public const string SCENE_NUMBER_RANGE_1_63 = "1-63";
        public const string SCENE_NUMBER_RANGE_1_64 = "1-64";

        /// <summary>
        /// Setting Revision here raises PropertyChanged before anyone can have subscribed, so the
        /// event has no effect.
        /// </summary>
        public ChannelType()
        {
            Revision = 1;
            Subunits = new ObservableCollection<Subunit>();
            // The handler is attached before any subunit can be added. This lets every later
            // subunit get its datapoint collection subscribed, including the ones added by Read
            // and Clone.
            Subunits.CollectionChanged += Subunits_CollectionChanged;
            Datapoints = new ObservableCollection<Datapoint>();
            Parameters = new ObservableCollection<Parameter>();
            Parameters.CollectionChanged += Parameters_CollectionChanged;
            Attributes = new ObservableCollection<Attribute>();
            Sections = new ObservableCollection<Section>();
            Sections.CollectionChanged += Sections_CollectionChanged;
            AllSections = new ObservableCollection<Section>();
            Presets = new ObservableCollection<ChannelTypePreset>();
            WidgetGroups = new ObservableCollection<WidgetGroup>();
        }

        /// <summary>
        /// Deep-copies source into this new instance. The Id gets the suffix ".changeme", for
        /// example "dimmer" becomes "dimmer.changeme", so the indexer flags it until it is renamed.
        /// Revision restarts at 1. Package, IsLocked and IsRevisionLocked are not copied.
        /// </summary>
        internal void Clone(ChannelType source)
        {
            base.Clone(source);

            Id = source.Id + ".changeme";
            Revision = 1;
            Direction = source.Direction;
            PowerDeviceToChannelScript = source.PowerDeviceToChannelScript;
            PowerDeviceToChannelScriptTestPowerChannelId = source.PowerDeviceToChannelScriptTestPowerChannelId;
            PowerDeviceToChannelScriptTestInputs = source.PowerDeviceToChannelScriptTestInputs;
            ChannelToPowerDeviceScript = source.ChannelToPowerDeviceScript;
            ChannelToPowerDeviceScriptTestInputs = source.ChannelToPowerDeviceScriptTestInputs;
            SceneType = source.SceneType;
            SceneSlots = source.SceneSlots;
            SceneNumberRange = source.SceneNumberRange;
            SceneActivationValue = source.SceneActivationValue;
            SceneDeactivationValue = source.SceneDeactivationValue;

            // Recreate all elements in lists
            foreach (Parameter parameter in source.Parameters)
            {
                // The visibility is passed at construction rather than copied by Parameter.Clone.
                Parameter clonedParameter = new Parameter(this, parameter.IsVisible);
                Parameters.Add(clonedParameter);
                clonedParameter.Clone(parameter);
            }
            foreach (Commons.Attribute attribute in source.Attributes)
            {
                Commons.Attribute clonedAttribute = new Commons.Attribute(this);
                Attributes.Add(clonedAttribute);
                clonedAttribute.Clone(attribute);
            }
            foreach (Subunit subunit in source.Subunits)
            {
                Subunit clonedSubunit = new Subunit(this);
                Subunits.Add(clonedSubunit);
                clonedSubunit.Clone(subunit);
            }
            foreach (Section section in source.Sections)
            {
                Section clonedSection = new Section(this);
                Sections.Add(clonedSection);
                clonedSection.Clone(section);
            }
            foreach (WidgetGroup widgetGroup in source.WidgetGroups)
            {
                WidgetGroup clonedWidgetGroup = new WidgetGroup(this);
                WidgetGroups.Add(clonedWidgetGroup);
                clonedWidgetGroup.Clone(widgetGroup);
            }
            // The preset flags are copied here after Clone, so Clone alone does not transfer
            // IsDefault or IsScene.
            foreach (ChannelTypePreset preset in source.Presets)
            {
                // Clone default parameters
                ChannelTypePreset clonedPreset = new ChannelTypePreset(this);
                Presets.Add(clonedPreset);
                clonedPreset.Clone(preset);
                clonedPreset.IsDefault = preset.IsDefault;
                clonedPreset.IsScene = preset.IsScene;
            }

            // Update criterion parameters
            foreach (Datapoint datapoint in Datapoints)
            {
                datapoint.UpdateCriterionParameters();
            }
            foreach (Section section in AllSections)
            {
                // Sections without an activation are skipped.
                section.Activation?.UpdateCriterionParameters(Parameters);
            }
            foreach (Parameter parameter in Parameters)
            {
                // Unlike Read, parameters and attributes get a parameterless update here rather
                // than separate updates of their Activation and Affectations.
                parameter.UpdateCriterionParameters();
            }
            foreach (Commons.Attribute attribute in Attributes)
            {
                attribute.UpdateCriterionParameters();
            }
            foreach (WidgetGroup widgetGroup in WidgetGroups)
            {
                widgetGroup.UpdateCriterionParameters();
            }
        }

        /// <summary>
        /// Only Remove has an effect. Each removed parameter sends a ParameterDeletedVisitor
        /// through the whole channel type, one walk per parameter.
        /// </summary>
        private void Parameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (Parameter param in e.OldItems)
                    {
                        // Runs after the collection has already dropped the parameter, so the
                        // visitor does not meet it again through the Parameters loop in Accept.
                        Accept(new ParameterDeletedVisitor(param));
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                // Clear on the collection raises Reset after the items are already gone, so it
                // throws here. Items have to be removed one at a time for the deletion visitors to
                // run.
                case NotifyCollectionChangedAction.Reset:
                    throw new System.NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// Keeps one subscription per subunit on its Datapoints collection, so changes to it flow
        /// into the flat list and the deletion visitors.
        /// </summary>
        private void Subunits_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Subunit subunit in e.NewItems)
                    {
                        subunit.Datapoints.CollectionChanged += Datapoints_CollectionChanged;
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (Subunit subunit in e.OldItems)
                    {
                        // Utils.RemoveAll is called while the subscription is still in place, so
                        // any Remove events it raises still update the flat list. Swapping these
                        // two lines would let those events go unhandled.
                        Utils.RemoveAll(subunit.Datapoints);
                        subunit.Datapoints.CollectionChanged -= Datapoints_CollectionChanged;
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    // Reset is not supported here either. Clearing Subunits would also skip
                    // detaching the handlers from the removed subunits.
                    throw new System.NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// The sender is one subunit's own datapoint collection, never the flat Datapoints list,
        /// because no handler is attached to Datapoints itself. Because of that, the Add calls
        /// below cannot cause a recursive call.
        /// </summary>
        private void Datapoints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Datapoint point in e.NewItems)
                    {
                        // Update all datapoints in list
                        Datapoints.Add(point);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (Datapoint point in e.OldItems)
                    {
                        // The visitor runs while the datapoint is still in the flat list. It is
                        // removed from the flat list only after the walk ends.
                        Accept(new DatapointDeletedVisitor(point));
                        // Update all datapoints in list
                        Datapoints.Remove(point);
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    throw new System.NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// Only sections added directly to Sections enter AllSections here.
        /// </summary>
        private void Sections_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Section section in e.NewItems)
                    {
                        AllSections.Add(section);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (Section section in e.OldItems)
                    {
                        AllSections.Remove(section);
                        // The removed section's own child sections are passed to Utils.RemoveAll
                        // after it has left AllSections.
                        Utils.RemoveAll(section.Sections);
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    throw new System.NotSupportedException("Reset is not supported in ObservableCollection");
            }
        }

        /// <summary>
        /// Visit decides whether to descend. When it returns false, none of the children are
        /// visited. Otherwise the children are visited in a fixed order: subunits, parameters,
        /// attributes, sections, presets and then widget groups. Datapoints and AllSections are not
        /// iterated here, so datapoints are reached only through their subunits.
        /// </summary>
        public void Accept(IChannelTypeVisitor visitor)
        {
            if (visitor.Visit(this))
            {
                foreach (Subunit subunit in Subunits)
                {
                    subunit.Accept(visitor);
                }
                foreach (Parameter parameter in Parameters)
                {
                    parameter.Accept(visitor);
                }
                foreach (Commons.Attribute attribute in Attributes)
                {
                    attribute.Accept(visitor);
                }
                foreach (Section section in Sections)
                {
                    section.Accept(visitor);
                }
                foreach (ChannelTypePreset preset in Presets)
                {
                    preset.Accept(visitor);
                }
                foreach (WidgetGroup widgetGroup in WidgetGroups)
                {
                    widgetGroup.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// Builds the union of the localization keys of this object, its subunits, the flat
        /// datapoints, its parameters, AllSections, presets and widget groups. The HashSet removes
        /// duplicates. For example, "en" on the channel type and "de" and "en" on one parameter
        /// give {"en", "de"}. Attributes are not consulted.
        /// </summary>
        public IEnumerable<string> GetSupportedLanguages()
        {
            HashSet<string> supportedLanguages = new HashSet<string>();

            supportedLanguages.UnionWith(Localizations.Keys);
            supportedLanguages.UnionWith(Subunits.SelectMany(r => r.Localizations.Keys));
            supportedLanguages.UnionWith(Datapoints.SelectMany(r => r.Localizations.Keys));
            supportedLanguages.UnionWith(Parameters.SelectMany(r => r.Localizations.Keys));
            supportedLanguages.UnionWith(AllSections.SelectMany(r => r.Localizations.Keys));
            supportedLanguages.UnionWith(Presets.SelectMany(r => r.Localizations.Keys));
            supportedLanguages.UnionWith(WidgetGroups.SelectMany(r => r.Localizations.Keys));
            return supportedLanguages;
        }

        /// <summary>
        /// Checks the same sources as GetSupportedLanguages in a similar order, but returns at the
        /// first match instead of building the whole set. The comparison uses exact ordinal string
        /// equality, so "en" does not match "EN".
        /// </summary>
        internal bool HasLocalization(string lang)
        {
            if (Localizations.Keys.Any(l => l == lang))
            {
                return true;
            }

            // Check that one description is localized
            if (Subunits.SelectMany(r => r.Localizations.Keys).Any(l => l == lang))
            {
                return true;
            }
            if (Datapoints.SelectMany(r => r.Localizations.Keys).Any(l => l == lang))
            {
                return true;
            }
            if (Parameters.SelectMany(r => r.Localizations.Keys).Any(l => l == lang))
            {
                return true;
            }
            if (AllSections.SelectMany(r => r.Localizations.Keys).Any(l => l == lang))
            {
                return true;
            }
            if (Presets.SelectMany(r => r.Localizations.Keys).Any(l => l == lang))
            {
                return true;
            }
            return WidgetGroups.SelectMany(r => r.Localizations.Keys).Any(l => l == lang);
        }

        /// <summary>
        /// Two channel types are equal when their Id strings are equal, with every other field
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            ChannelType item = obj as ChannelType;
            return item?.Id == Id;
        }

        /// <summary>
        /// The hash follows Id to stay consistent with Equals. Changing Id while the object sits in
        /// a hash-based collection would therefore strand it under its old hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? base.GetHashCode();
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by the property setters, including Package, Id, Revision and the two lock flags.
        /// The other auto-properties raise nothing.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region IDataErrorInfo Members
        /// <summary>
        /// No object-level error is ever reported. All validation goes through the per-property
        /// indexer.
        /// </summary>
        public string Error
        {
            get { return ""; }
        }

        /// <summary>
        /// Returns a message for the named property, or null when it is valid or the name is not
        /// checked.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Id":
                        // The checks run in order and the first failure wins. A cloned
                        // "dimmer.changeme" passes the first two checks and fails on the suffix.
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
                            return "The Id needs to be changed";
                        }
                        break;
                    case "Revision":
                        if (Revision == 0)
                        {
                            return "The revision is mandatory";
                        }
                        break;
                    case "Package":
                        if (Package == null)
                        {
                            return "The package is mandatory";
                        }
                        break;
                    case "Direction":
                        // Direction stays 0 when Read meets a missing or unknown direction token,
                        // so such a file fails this check.
                        if (Direction == 0)
                        {
                            return "The direction is mandatory";
                        }
                        break;
                    case "SceneSlots":
                        // The scene checks apply only once a scene type is chosen. For example,
                        // with SceneType Number, SceneSlots 0 is an error.
                        if (SceneType != 0 && SceneSlots == 0)
                        {
                            return "The scene slot number is mandatory";
                        }
                        break;
                    case "SceneNumberRange":
                        if (SceneType != 0 && SceneNumberRange == 0)
                        {
                            return "The scene number range is mandatory";
                        }
                        break;
                    case "SceneActivationValue":
                        // An activation value is required only for SlotAndNumber and Slot. A
                        // deactivation value is additionally required for Number.
                        if (SceneType == SceneType.SlotAndNumber || SceneType == SceneType.Slot)
                        {
                            if (string.IsNullOrWhiteSpace(SceneActivationValue))
                            {
                                return "The scene activation value is mandatory";
                            }
                        }
                        break;
                    case "SceneDeactivationValue":
                        if (SceneType == SceneType.SlotAndNumber || SceneType == SceneType.Slot || SceneType == SceneType.Number)
                        {
                            if (string.IsNullOrWhiteSpace(SceneDeactivationValue))
                            {
                                return "The scene deactivation value is mandatory";
                            }
                        }
                        break;
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Fills this object from one channel type element. The using block disposes the reader
        /// handed in, so callers pass a reader they do not need afterwards, such as a subtree
        /// reader. The three lookup collections go to the children, which resolve parameter types,
        /// connection codes and widget types with them.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<ParameterType> paramTypes, ICollection<ConnectionCode> connectionCodes, ICollection<WidgetType> widgetTypes)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = reader.GetAttribute(AT_ID);
                LibraryActivity.Trace("  Loading channel type {0}", Id);
                if (reader.GetAttribute(AT_REVISION) != null)
                {
                    // int.Parse throws on text that is not numeric. When the attribute is absent,
                    // the constructor's revision of 1 is kept.
                    Revision = int.Parse(reader.GetAttribute(AT_REVISION));
                }
                string attr = reader.GetAttribute(AT_DIRECTION);
                // A missing or unrecognized token leaves Direction unchanged, which in a fresh
                // object is the default value.
                switch (attr)
                {
                    case DIR_SENSOR:
                        Direction = FunctionDirection.Sensor;
                        break;
                    case DIR_ACTUATOR:
                        Direction = FunctionDirection.Actuator;
                        break;
                    case DIR_FUNCTIONAL:
                        Direction = FunctionDirection.Functional;
                        break;
                    default:
                        break;
                }
                PowerDeviceToChannelScriptTestPowerChannelId = reader.GetAttribute(AT_POWER_TO_CHANNEL_SCRIPT_TEST_POWERCHANNELID);
                PowerDeviceToChannelScriptTestInputs = reader.GetAttribute(AT_POWER_TO_CHANNEL_SCRIPT_TEST_INPUTS);
                ChannelToPowerDeviceScriptTestInputs = reader.GetAttribute(AT_CHANNEL_TO_POWER_SCRIPT_TEST_INPUTS);
                attr = reader.GetAttribute(AT_SCENE_TYPE);
                switch (attr)
                {
                    case SCENE_TYPE_SLOT_NUMBER:
                        SceneType = SceneType.SlotAndNumber;
                        break;
                    case SCENE_TYPE_SLOT:
                        SceneType = SceneType.Slot;
                        break;
                    case SCENE_TYPE_NUMBER:
                        SceneType = SceneType.Number;
                        break;
                    case SCENE_TYPE_NO_CONFIG:
                        SceneType = SceneType.NoConfig;
                        break;
                    default:
                        break;
                }
                if (reader.GetAttribute(AT_SCENE_SLOTS) != null)
                {
                    // A missing attribute keeps 0, which the indexer reports as missing once a
                    // scene type is set.
                    SceneSlots = int.Parse(reader.GetAttribute(AT_SCENE_SLOTS));
                }
                attr = reader.GetAttribute(AT_SCENE_NUMBER_RANGE);
                switch (attr)
                {
                    case SCENE_NUMBER_RANGE_0_7:
                        SceneNumberRange = SceneNumberRange.Range_0_7;
                        break;
                    case SCENE_NUMBER_RANGE_0_31:
                        SceneNumberRange = SceneNumberRange.Range_0_31;
                        break;
                    case SCENE_NUMBER_RANGE_0_63:
                        SceneNumberRange = SceneNumberRange.Range_0_63;
                        break;
                    case SCENE_NUMBER_RANGE_1_7:
                        SceneNumberRange = SceneNumberRange.Range_1_7;
                        break;
                    case SCENE_NUMBER_RANGE_1_16:
                        SceneNumberRange = SceneNumberRange.Range_1_16;
                        break;
                    case SCENE_NUMBER_RANGE_1_32:
                        SceneNumberRange = SceneNumberRange.Range_1_32;
                        break;
                    case SCENE_NUMBER_RANGE_1_63:
                        SceneNumberRange = SceneNumberRange.Range_1_63;
                        break;
                    case SCENE_NUMBER_RANGE_1_64:
                        SceneNumberRange = SceneNumberRange.Range_1_64;
                        break;
                    default:
                        break;
                }
                if (reader.GetAttribute(AT_SCENE_ACTIVATION_VALUE) != null)
                {
                    SceneActivationValue = reader.GetAttribute(AT_SCENE_ACTIVATION_VALUE);
                }
                if (reader.GetAttribute(AT_SCENE_DEACTIVATION_VALUE) != null)
                {
                    SceneDeactivationValue = reader.GetAttribute(AT_SCENE_DEACTIVATION_VALUE);
                }

                // IsLocked
                IsLocked = reader.GetAttribute(AT_LOCKED) == "true" ? true : false;
                IsRevisionLocked = reader.GetAttribute(AT_REVISION_LOCKED) == "true" ? true : false;

                // Child elements are handled in document order. Each child is added to its
                // collection before it reads its own subtree, so the collection handlers already
                // see it. For example, a new subunit is subscribed before its datapoints are read,
                // and they then flow into the flat Datapoints list. Unknown elements are skipped.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_SUBUNIT:
                                Subunit subunit = new Subunit(this);
                                Subunits.Add(subunit);
                                subunit.Read(reader.ReadSubtree(), connectionCodes);
                                break;
                            case EL_PARAMETER:
                                Parameter parameter = new Parameter(this, true);
                                Parameters.Add(parameter);
                                // Both parameter forms share Parameter.Read and differ only in the
                                // visibility flag given to the constructor.
                                parameter.Read(reader.ReadSubtree(), paramTypes, true);
                                break;
                            case EL_HIDDEN_PARAMETER:
                                Parameter hiddenParameter = new Parameter(this, false);
                                Parameters.Add(hiddenParameter);
                                hiddenParameter.Read(reader.ReadSubtree(), paramTypes, true);
                                break;
                            case EL_ATTRIBUTE:
                                Commons.Attribute attribute = new Commons.Attribute(this);
                                Attributes.Add(attribute);
                                attribute.Read(reader.ReadSubtree(), paramTypes, true);
                                break;
                            case EL_SECTION:
                                Section section = new Section(this);
                                Sections.Add(section);
                                // Sections and presets receive the Parameters read so far.
                                section.Read(reader.ReadSubtree(), Parameters, true);
                                break;
                            case EL_PRESET:
                                ChannelTypePreset preset = new ChannelTypePreset(this);
                                Presets.Add(preset);
                                preset.Read(reader.ReadSubtree(), Parameters);
                                break;
                            case EL_WIDGET_GROUP:
                                WidgetGroup widgetGroup = new WidgetGroup(this);
                                WidgetGroups.Add(widgetGroup);
                                widgetGroup.Read(reader.ReadSubtree(), widgetTypes, true);
                                break;
                            case EL_POWER_TO_CHANNEL_SCRIPT:
                                PowerDeviceToChannelScript = ReadElementText(reader);
                                break;
                            case EL_CHANNEL_TO_POWER_SCRIPT:
                                ChannelToPowerDeviceScript = ReadElementText(reader);
                                break;
                            // Localized strings embedded in the definition itself are handed to
                            // the base class's reader.
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                break;
                        }
                    }
                }

                // Update criterion parameters
                foreach (Datapoint datapoint in Datapoints)
                {
                    datapoint.UpdateCriterionParameters();
                }
                foreach (Section section in AllSections)
                {
                    section.Activation?.UpdateCriterionParameters(Parameters);
                }
                foreach (Parameter parameter in Parameters)
                {
                    // Each parameter's activation and every one of its affectations are resolved
                    // against the full Parameters list. Attributes are handled the same way below.
                    parameter.Activation?.UpdateCriterionParameters(Parameters);
                    foreach (Affectation affectation in parameter.Affectations)
                    {
                        affectation.UpdateCriterionParameters(Parameters);
                    }
                }
                foreach (Commons.Attribute attribute in Attributes)
                {
                    attribute.Activation?.UpdateCriterionParameters(Parameters);
                    foreach (Affectation affectation in attribute.Affectations)
                    {
                        affectation.UpdateCriterionParameters(Parameters);
                    }
                }
                foreach (WidgetGroup widgetGroup in WidgetGroups)
                {
                    widgetGroup.Activation?.UpdateCriterionParameters(Parameters);
                }
            }
            LibraryActivity.Trace("  Loaded channel type {0}", Id);
        }

        /// <summary>
        /// Reads one language's texts for this channel type and stores them under lang in
        /// Localizations.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            ChannelTypeL10N l10n = new ChannelTypeL10N();
            l10n.Read(lang, reader, this);
            Localizations.Add(lang, l10n);
        }

        /// <summary>
        /// Writes this channel type's attributes and children into an element that the caller has
        /// already opened. With export set, the lock flags, the script test data and the embedded
        /// localized strings are left out.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            LibraryActivity.Trace("  Saving channel type {0}", Id);
            // Sort collections
            Utils.ReOrder(Subunits);
            Utils.ReOrder(Parameters);
            Utils.ReOrder(Attributes);
            Utils.ReOrder(Sections);
            Utils.ReOrder(Presets);

            // All attributes are written before the first child element, because XmlWriter accepts
            // attributes only while the start tag is still open.
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_REVISION, Revision.ToString());
            switch (Direction)
            {
                case FunctionDirection.Sensor:
                    writer.WriteAttributeString(AT_DIRECTION, DIR_SENSOR);
                    break;
                case FunctionDirection.Actuator:
                    writer.WriteAttributeString(AT_DIRECTION, DIR_ACTUATOR);
                    break;
                case FunctionDirection.Functional:
                    writer.WriteAttributeString(AT_DIRECTION, DIR_FUNCTIONAL);
                    break;
                default:
                    break;
            }
            switch (SceneType)
            {
                case SceneType.SlotAndNumber:
                    writer.WriteAttributeString(AT_SCENE_TYPE, SCENE_TYPE_SLOT_NUMBER);
                    break;
                case SceneType.Slot:
                    writer.WriteAttributeString(AT_SCENE_TYPE, SCENE_TYPE_SLOT);
                    break;
                case SceneType.Number:
                    writer.WriteAttributeString(AT_SCENE_TYPE, SCENE_TYPE_NUMBER);
                    break;
                case SceneType.NoConfig:
                    writer.WriteAttributeString(AT_SCENE_TYPE, SCENE_TYPE_NO_CONFIG);
                    break;
                default:
                    break;
            }
            // The scene details are written only when a scene type is set. SceneSlots is then
            // written even when it is 0, while empty activation and deactivation values are left
            // out.
            if (SceneType != 0)
            {
                writer.WriteAttributeString(AT_SCENE_SLOTS, SceneSlots.ToString());

                switch (SceneNumberRange)
                {
                    case SceneNumberRange.Range_0_7:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_0_7);
                        break;
                    case SceneNumberRange.Range_0_31:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_0_31);
                        break;
                    case SceneNumberRange.Range_0_63:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_0_63);
                        break;
                    case SceneNumberRange.Range_1_7:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_1_7);
                        break;
                    case SceneNumberRange.Range_1_16:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_1_16);
                        break;
                    case SceneNumberRange.Range_1_32:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_1_32);
                        break;
                    case SceneNumberRange.Range_1_63:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_1_63);
                        break;
                    case SceneNumberRange.Range_1_64:
                        writer.WriteAttributeString(AT_SCENE_NUMBER_RANGE, SCENE_NUMBER_RANGE_1_64);
                        break;
                    default:
                        break;
                }
                if (!string.IsNullOrWhiteSpace(SceneActivationValue))
                {
                    writer.WriteAttributeString(AT_SCENE_ACTIVATION_VALUE, SceneActivationValue);
                }
                if (!string.IsNullOrWhiteSpace(SceneDeactivationValue))
                {
                    writer.WriteAttributeString(AT_SCENE_DEACTIVATION_VALUE, SceneDeactivationValue);
                }
            }

            // Do not export lock infos
            if (!export)
            {
                // Both flags are always written, as "true" or "false", which Read maps back
                // exactly.
                writer.WriteAttributeString(AT_LOCKED, IsLocked == true ? "true" : "false");
                writer.WriteAttributeString(AT_REVISION_LOCKED, IsRevisionLocked == true ? "true" : "false");

                // Do not export tests information
                if (!string.IsNullOrWhiteSpace(PowerDeviceToChannelScriptTestPowerChannelId))
                {
                    writer.WriteAttributeString(AT_POWER_TO_CHANNEL_SCRIPT_TEST_POWERCHANNELID, PowerDeviceToChannelScriptTestPowerChannelId);
                }
                if (!string.IsNullOrWhiteSpace(PowerDeviceToChannelScriptTestInputs))
                {
                    writer.WriteAttributeString(AT_POWER_TO_CHANNEL_SCRIPT_TEST_INPUTS, PowerDeviceToChannelScriptTestInputs);
                }
                if (!string.IsNullOrWhiteSpace(ChannelToPowerDeviceScriptTestInputs))
                {
                    writer.WriteAttributeString(AT_CHANNEL_TO_POWER_SCRIPT_TEST_INPUTS, ChannelToPowerDeviceScriptTestInputs);
                }
            }

            // Datapoints are not written at this level, because they are written inside their
            // subunits.
            foreach (Subunit subunit in Subunits)
            {
                writer.WriteStartElement(EL_SUBUNIT);
                subunit.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (Parameter parameter in Parameters)
            {
                // The element name records visibility, so Read restores IsVisible from it.
                writer.WriteStartElement(parameter.IsVisible == true ? EL_PARAMETER : EL_HIDDEN_PARAMETER);
                parameter.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (Commons.Attribute attribute in Attributes)
            {
                writer.WriteStartElement(EL_ATTRIBUTE);
                attribute.Write(writer, export);
                writer.WriteEndElement();
            }
            // Only top-level Sections are written here. Nested sections are left to each Section's
            // own Write.
            foreach (Section section in Sections)
            {
                writer.WriteStartElement(EL_SECTION);
                section.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (ChannelTypePreset preset in Presets)
            {
                writer.WriteStartElement(EL_PRESET);
                preset.Write(writer, export);
                writer.WriteEndElement();
            }
            foreach (WidgetGroup widgetGroup in WidgetGroups)
            {
                writer.WriteStartElement(EL_WIDGET_GROUP);
                widgetGroup.Write(writer, export);
                writer.WriteEndElement();
            }

            // Scripts are stored as CDATA and skipped when empty or whitespace. Read then leaves
            // such a script null.
            if (!string.IsNullOrWhiteSpace(PowerDeviceToChannelScript))
            {
                writer.WriteStartElement(EL_POWER_TO_CHANNEL_SCRIPT);
                writer.WriteCData(PowerDeviceToChannelScript);
                writer.WriteEndElement();
            }
            if (!string.IsNullOrWhiteSpace(ChannelToPowerDeviceScript))
            {
                writer.WriteStartElement(EL_CHANNEL_TO_POWER_SCRIPT);
                writer.WriteCData(ChannelToPowerDeviceScript);
                writer.WriteEndElement();
            }

            if (!export)
            {
                WriteLocalizedItem(writer);
            }
            LibraryActivity.Trace("  Saved channel type {0}", Id);
        }

        /// <summary>
        /// Writes the texts for one language. Id comes first so the entry can be matched to its
        /// channel type, and each child element is emitted only when that child has a non-empty
        /// localization for lang. Unlike Write, it goes through the flat Datapoints and AllSections
        /// lists, so datapoints and nested sections appear as direct children here.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id);
            // The channel type's own localization is written without a wrapper element and without
            // the IsEmpty test that the children get.
            if (Localizations.ContainsKey(lang))
            {
                Localizations[lang].Write(writer);
            }
            foreach (Subunit subunit in Subunits)
            {
                if (subunit.Localizations.ContainsKey(lang) && !subunit.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_SUBUNIT);
                    subunit.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
            foreach (Datapoint datapoint in Datapoints)
            {
                if (datapoint.Localizations.ContainsKey(lang) && !datapoint.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_DATAPOINT);
                    datapoint.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
            foreach (Parameter parameter in Parameters)
            {
                if (parameter.Localizations.ContainsKey(lang) && !parameter.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_PARAMETER);
                    parameter.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
            foreach (Section section in AllSections)
            {
                if (section.Localizations.ContainsKey(lang) && !section.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_SECTION);
                    section.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
            foreach (ChannelTypePreset preset in Presets)
            {
                if (preset.Localizations.ContainsKey(lang) && !preset.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_PRESET);
                    preset.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
            foreach (WidgetGroup widgetGroup in WidgetGroups)
            {
                if (widgetGroup.Localizations.ContainsKey(lang) && !widgetGroup.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_WIDGET_GROUP);
                    widgetGroup.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
