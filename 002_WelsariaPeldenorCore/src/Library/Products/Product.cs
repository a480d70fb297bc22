/*
 * Models one library product: its identity, revision, icon placement, categories, tags and lock
 * flags, plus owned collections of references, catalog entries, channels, parameters, attributes,
 * sections, presets, widget groups and instructions, and one bus-specific extension object chosen
 * by BusType. Read fills the product from an XML element: attributes first, then each child
 * element is created with this product as owner, added to its collection and read from its
 * subtree, and finally activation criteria are re-resolved against the loaded Parameters and
 * Channels. Write serializes the same structure back, and export mode leaves out the lock flags,
 * localizations and package links. Collection-changed handlers keep AllSections in step with
 * Sections, and they run deletion visitors over the whole tree through Accept when a channel,
 * parameter or attribute is removed. The Package setter moves the product between packages'
 * ProductLib.Items lists.
 */
using System.CodeDom;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Serialization;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.Management;
using Welsaria.Peldenor.Core.Library.Products.Modbus;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using Welsaria.Peldenor.Core.Library.ProductCategories;
using Welsaria.Peldenor.Core.Library.Products.L10N;
using Welsaria.Peldenor.Core.Library.Products.CBus;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply;
using Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply;
using Welsaria.Peldenor.Core.Library.Products.Virtual;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Attribute = Welsaria.Peldenor.Core.Library.Commons.Attribute;
using Parameter = Welsaria.Peldenor.Core.Library.Commons.Parameter;
using Section = Welsaria.Peldenor.Core.Library.Commons.Section;
using WidgetGroup = Welsaria.Peldenor.Core.Library.Commons.WidgetGroup;

namespace Welsaria.Peldenor.Core.Library.Products
{
	/// <summary>
	/// IDataErrorInfo is served by the Error property and the string indexer,
	/// INotifyPropertyChanged by OnPropertyChanged, and IProductVisitable by Accept.
	/// </summary>
	[DebuggerDisplay("{Id}")]
	public class Product : LocalizedItem, IWithParamAttributes, IWithParameters, IModelObject, INotifyPropertyChanged,
		IDataErrorInfo, IWithWidgetGroups, IWithInstructions, ILockable, IProductVisitable, IWithLocalizations
	{
		/// <summary>
		/// Backing field of Package. Change it only through the property so that the old and new
		/// packages' ProductLib.Items lists stay consistent.
		/// </summary>
		private Package package;
		private string id;
		private int revision;
		private BusType busType;

		/// <summary>
		/// Clearing IsLocked also clears isRevisionLocked. Setting IsRevisionLocked does not check
		/// IsLocked.
		/// </summary>
		private bool isLocked;
		private bool isRevisionLocked;

		/// <summary>
		/// XML attribute names shared by Read and Write. The internal ones are also visible to
		/// other classes in the assembly.
		/// </summary>
		internal const string AT_ID = "id";
		private const string AT_REVISION = "revision";
		private const string AT_VERSION = "version";
		private const string AT_ICON_ROW = "iconRow";
		private const string AT_ICON_COL = "iconCol";
		private const string AT_ICON_WIDTH = "iconWidth";
		private const string AT_ICON_HEIGHT = "iconHeight";
		private const string AT_CATEGORIES = "categories";
		private const string AT_TAGS = "tags";
		private const string AT_LIBRARIES = "libraries";
		private const string AT_PRODUCT_TYPE = "productType";
		private const string AT_BUS_TYPE = "busType";
		private const string AT_DEPRECATED = "deprecated";
		private const string AT_THIRD_PARTY = "thirdParty";
		/// <summary>
		/// Read looks this attribute up on the extension element to choose which concrete extension
		/// parses the subtree.
		/// </summary>
		private const string AT_EXT_TYPE = "xsi:type";
		private const string AT_REQUIRED_DEVICE_TYPE = "requiredDeviceType";
		private const string AT_LOCKED = "locked";
		private const string AT_REVISION_LOCKED = "revisionLocked";
		/// <summary>
		/// Child element names. Parameters use EL_PARAMETER when visible and EL_HIDDEN_PARAMETER
		/// when hidden, and Read maps the two back onto IsVisible.
		/// </summary>
		internal const string EL_REFERENCE = "reference";
		internal const string EL_CATALOG_ENTRY = "catalogEntry";
		internal const string EL_CHANNEL = "channel";
		internal const string EL_PARAMETER = "parameter";
		private const string EL_HIDDEN_PARAMETER = "hiddenParameter";
		private const string EL_ATTRIBUTE = "attribute";
		internal const string EL_SECTION = "section";
		private const string EL_EXTENSION = "extension";
		internal const string EL_PRESET = "preset";
		internal const string EL_WIDGET_GROUP = "widgetGroup";
		internal const string EL_INSTRUCTION = "instruction";
		private const string EL_PACKAGE = "package";

		/// <summary>
		/// On change, the setter removes the product from the old package's ProductLib.Items and
		/// adds it to the new one's. The new package is recorded in WorkPackages if it is not
		/// already there, and the old package stays in WorkPackages. Assigning the current value
		/// does nothing and raises no event.
		/// </summary>
		internal Package Package
		{
			get => package;
			set
			{
				if (value != package)
				{
					if (package != null)
					{
						package.ProductLib.Items.Remove(this);
					}

					package = value;

					if (package != null)
					{
						package.ProductLib.Items.Add(this);
						if (!this.WorkPackages.Contains(package))
						{
							this.WorkPackages.Add(package);
						}
					}

					// Raised only after both package lists have been updated, so listeners see a
					// consistent state.
					this.OnPropertyChanged("Package");
				}
			}
		}

		/// <summary>
		/// The indexer checks this value: it must not be blank, must contain no space, and must not
		/// end in ".changeme", which is the suffix that Clone appends.
		/// </summary>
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

		/// <summary>
		/// Starts at 1 in the constructor and in Clone. Read overwrites it only when the revision
		/// attribute is present.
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

		/// <summary>
		/// Read and written only for ProductType.Bus, and the validator requires it only for that
		/// type.
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// The four icon values are nullable. Null means the attribute is omitted on write, and a
		/// missing attribute leaves the value null on read.
		/// </summary>
		public int? IconRow { get; set; }

		public int? IconCol { get; set; }

		public int? IconWidth { get; set; }

		public int? IconHeight { get; set; }

		/// <summary>
		/// Category ids, stored in XML as one space-separated attribute. Add and Remove raise
		/// PropertyChanged("Categories"), and a Reset (Clear) throws.
		/// </summary>
		public ObservableCollection<string> Categories { get; private set; }

		public ProductType ProductType { get; set; }

		/// <summary>
		/// The setter replaces Extension with a fresh instance bound to this product, so switching
		/// for example from Modbus to SMode discards the ModbusProduct and its data. Re-assigning
		/// the same value keeps the existing extension, unless Extension is null, in which case it
		/// is rebuilt. SpaceLYnk, Unconfigurable and Extension have no extension object and set it
		/// to null. A value not listed in the switch leaves Extension unchanged.
		/// </summary>
		public BusType BusType
		{
			get => busType;
			set
			{
				if (busType != value || Extension == null)
				{
					busType = value;
					switch (busType)
					{
						case BusType.SpaceLYnk:
						case BusType.Unconfigurable:
						case BusType.Extension:
							this.Extension = null;
							return;
						case BusType.SMode:
							this.Extension = new SModeProduct(this);
							return;
						case BusType.Tp1PowerSupply:
							this.Extension = new Tp1PowerSupplyProduct(this);
							break;
						case BusType.AuxiliaryPowerSupply:
							this.Extension = new AuxiliaryPowerSupplyProduct(this);
							break;
						case BusType.Modbus:
							this.Extension = new ModbusProduct(this);
							break;
						case BusType.Virtual:
							this.Extension = new VirtualProduct(this);
							break;
						case BusType.CBus:	
							this.Extension = new CBusProduct(this);
							break;
						case BusType.Zigbee:
							this.Extension = new ZigbeeProduct(this);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Raises IsLocked first, then cascades the unlock to IsRevisionLocked. As a result a
		/// revision lock never survives the clearing of the product lock.
		/// </summary>
		public bool IsLocked
		{
			get => isLocked;
			set
			{
				if (isLocked != value)
				{
					isLocked = value;
					OnPropertyChanged("IsLocked");

					if (!isLocked)
					{
						IsRevisionLocked = false;
					}
				}
			}
		}

		public bool IsRevisionLocked
		{
			get => isRevisionLocked;
			set
			{
				if (isRevisionLocked != value)
				{
					isRevisionLocked = value;
					OnPropertyChanged("IsRevisionLocked");
				}
			}
		}

		/// <summary>
		/// Read sets it from the stored lock flag, so a product loaded as locked counts as
		/// exported.
		/// </summary>
		public bool IsExported { get; set; }

		public bool IsThirdParty { get; set; }

		/// <summary>
		/// Space-separated in XML. Tags are read and written for every product type, and Libraries
		/// only for Bus products.
		/// </summary>
		internal List<string> Tags { get; private set; }

		internal List<string> Libraries { get; private set; }

		/// <summary>
		/// Recursive. The result is true if the category's own id is listed, or if any subcategory
		/// at any depth matches. Example: Categories = {"lights"}, category "home" with subcategory
		/// "lights" gives false at "home" and then true through the subcategory.
		/// </summary>
		public bool IsInCategory(ProductCategory category)
		{
			if (Categories.Contains(category.Id))
			{
				return true;
			}

			return category.SubCategories.Any(c => IsInCategory(c));
		}

		internal bool HasCategory(string categoryId) => Categories.Contains(categoryId);

		/// <summary>
		/// Packages the product is linked to, written as package elements when not exporting. The
		/// Package setter adds the owner here, while Read and Clone add only packages other than
		/// the owner.
		/// </summary>
		internal ObservableCollection<Package> WorkPackages { get; } = new ObservableCollection<Package>();

		public ObservableCollection<ProductReference> References { get; } = new ObservableCollection<ProductReference>();

		public ObservableCollection<CatalogEntry> CatalogEntries { get; private set; }

		public ObservableCollection<Channel> Channels { get; private set; }

		public ObservableCollection<Parameter> Parameters { get; set; }

		public ObservableCollection<Attribute> Attributes { get; set; }

		public ObservableCollection<Section> Sections { get; set; }

		public ObservableCollection<Section> AllSections { get; set; }

		public ObservableCollection<ProductPreset> Presets { get; private set; }

		public ObservableCollection<WidgetGroup> WidgetGroups { get; private set; }

		public ObservableCollection<Instruction> Instructions { get; private set; }

		/// <summary>
		/// Created by the BusType setter. Accept and Read cast it to the concrete type that matches
		/// BusType or the xsi:type attribute.
		/// </summary>
		public IExtension Extension { get; set; }

		/// <summary>
		/// Example: Id "lamp" gives "Product[lamp]".
		/// </summary>
		public string Path => "Product[" + Id + "]";

		internal IDictionary<string, ProductParameter> ProductParameters { get; private set; }

		internal IDictionary<string, ProductAttribute> ProductAttributes { get; private set; }

		internal IDictionary<string, ProductSection> ProductSections { get; private set; }

		internal IDictionary<string, ProductDatapoint> ProductDatapoints { get; private set; }

		internal IDictionary<string, ProductWidgetGroup> ProductWidgetGroups { get; private set; }

		internal IDictionary<string, ProductInstruction> ProductInstructions { get; private set; }

		internal bool IsActivationProcessed { get; set; }

		/// <summary>
		/// The handlers are attached before any item exists, so every Section added later,
		/// including those added by Read and Clone, is mirrored into AllSections. Removing a
		/// channel, parameter or attribute triggers its deletion visitor. IsLocked = false raises
		/// no event because the field is already false.
		/// </summary>
		public Product()
		{
			this.IsLocked = false;
			this.Revision = 1;
			this.Libraries = new List<string>();
			this.Categories = new ObservableCollection<string>();
			this.Categories.CollectionChanged += Categories_CollectionChanged;
			this.Tags = new List<string>();
			this.IsExported = false;
			this.CatalogEntries = new ObservableCollection<CatalogEntry>();
			this.Channels = new ObservableCollection<Channel>();
			this.Channels.CollectionChanged += Channels_CollectionChanged;
			this.Parameters = new ObservableCollection<Parameter>();
			this.Parameters.CollectionChanged += Parameters_CollectionChanged;
			this.Attributes = new ObservableCollection<Attribute>();
			this.Attributes.CollectionChanged += Attributes_CollectionChanged;
			this.Sections = new ObservableCollection<Section>();
			this.Sections.CollectionChanged += Sections_CollectionChanged;
			this.AllSections = new ObservableCollection<Section>();
			this.Presets = new ObservableCollection<ProductPreset>();
			this.WidgetGroups = new ObservableCollection<WidgetGroup>();
			this.Instructions = new ObservableCollection<Instruction>();
			this.ProductParameters = new Dictionary<string, ProductParameter>();
			this.ProductAttributes = new Dictionary<string, ProductAttribute>();
			this.ProductSections = new Dictionary<string, ProductSection>();
			this.ProductDatapoints = new Dictionary<string, ProductDatapoint>();
			this.ProductWidgetGroups = new Dictionary<string, ProductWidgetGroup>();
			this.ProductInstructions = new Dictionary<string, ProductInstruction>();
		}

		/// <summary>
		/// Copies source into this freshly built product. Each child is created with this product
		/// as owner, added to its collection, and only then filled from its source counterpart.
		/// After that, the criteria of channels, sections, parameters, attributes, widget groups
		/// and instructions are re-resolved against this product's own collections. The bus
		/// extension's data is copied only when withExtension is true.
		/// </summary>
		internal void Clone(Product source, bool withExtension)
		{
			// The one-argument overload runs before the product-specific fields below are copied.
			Clone(source);
			// Example: "lamp" becomes "lamp.changeme". The validator reports this suffix until the
			// id is renamed.
			this.Id = source.Id + ".changeme";
			this.Revision = 1;
			this.Version = source.Version;
			this.IconRow = source.IconRow;
			this.IconCol = source.IconCol;
			this.IconWidth = source.IconWidth;
			this.IconHeight = source.IconHeight;
			this.Categories = new ObservableCollection<string>(source.Categories);
			this.Tags = new List<string>(source.Tags);
			this.Libraries = new List<string>(source.Libraries);
			this.ProductType = source.ProductType;
			// Assigning BusType creates a new, empty Extension of the matching type. This must
			// happen before the Extension.Clone call further down, which copies into that
			// instance.
			this.BusType = source.BusType;
			this.IsThirdParty = source.IsThirdParty;

			foreach (ProductReference reference in source.References)
			{
				ProductReference newReference = new ProductReference(this);
				this.References.Add(newReference);
				newReference.Clone(reference, false);
				// The reference's Clone is called with false. IsTemplate is then copied
				// separately.
				newReference.IsTemplate = reference.IsTemplate;
			}

			foreach (CatalogEntry entry in source.CatalogEntries)
			{
				CatalogEntry newEntry = new CatalogEntry(this);
				this.CatalogEntries.Add(newEntry);
				newEntry.Clone(entry, false);
			}

			foreach (Parameter param in source.Parameters)
			{
				// The visibility flag is passed to the constructor, because it decides between
				// parameter and hiddenParameter on write.
				Parameter newParam = new Parameter(this, param.IsVisible, null, 0);
				this.Parameters.Add(newParam);
				newParam.Clone(param);
			}

			foreach (Attribute attribute in source.Attributes)
			{
				Attribute newAttribute = new Attribute(this, null, 0);
				this.Attributes.Add(newAttribute);
				newAttribute.Clone(attribute);
			}

			foreach (Channel channel in source.Channels)
			{
				Channel newChannel = new Channel(this, null, 0);
				this.Channels.Add(newChannel);
				newChannel.Clone(channel, withExtension);
			}

			foreach (WidgetGroup widgetGroup in source.WidgetGroups)
			{
				WidgetGroup newWidgetGroup = new WidgetGroup(this, null, 0);
				this.WidgetGroups.Add(newWidgetGroup);
				newWidgetGroup.Clone(widgetGroup);
			}

			foreach (Instruction instruction in source.Instructions)
			{
				Instruction newInstruction = new Instruction(this, null, InstructionType.PowerOn);
				this.Instructions.Add(newInstruction);
				newInstruction.Clone(instruction);
			}

			// Each added section also enters AllSections through Sections_CollectionChanged.
			foreach (Section section in source.Sections)
			{
				Section newSection = new Section(this, null, 0);
				this.Sections.Add(newSection);
				newSection.Clone(section);
			}

			foreach (ProductPreset preset in source.Presets)
			{
				ProductPreset newPreset = new ProductPreset(this, null, 0);
				this.Presets.Add(newPreset);
				newPreset.Clone(preset);
				// IsDefault is copied explicitly after the preset's own Clone.
				newPreset.IsDefault = preset.IsDefault;
			}

			// When withExtension is false, or the source has no extension, the extension made by
			// the BusType setter keeps its initial state.
			if (withExtension && source.Extension != null)
			{
				this.Extension.Clone(source.Extension);
			}

			// The source's extra packages are shared. Its owning package is not copied, and this
			// method never assigns Package.
			foreach (Package package in source.WorkPackages)
			{
				if (source.Package != package)
				{
					this.WorkPackages.Add(package);
				}
			}


			// Criteria are resolved only after every collection has been filled, so they can find
			// parameters and channels added later in the loop order above.
			foreach (Channel channel in this.Channels)
			{
				channel.UpdateCriterionParameters();
			}

			// AllSections is iterated, not Sections, so every section mirrored through the handler
			// is covered.
			foreach (Section section in this.AllSections)
			{
				if (section.Activation != null)
				{
					section.Activation.UpdateCriterionParameters(Parameters, Channels);
				}
			}

			foreach (Parameter param in this.Parameters)
			{
				param.UpdateCriterionParameters();
			}

			foreach (var attr in this.Attributes)
			{
				attr.UpdateCriterionParameters();
			}

			foreach (var wg in this.WidgetGroups)
			{
				wg.UpdateCriterionParameters();
			}

			foreach (var instr in this.Instructions)
			{
				instr.UpdateCriterionParameters();
			}
		}

		internal bool HasTag(string tag) => Tags.Contains(tag);

		/// <summary>
		/// Clears the ETS-related data: H2p, OrderNumber, and every product-level SMode parameter,
		/// then every SMode parameter and datapoint of every channel. It expects Extension to be an
		/// EtsProduct and every channel's Extension to be an SModeChannel, because the cast on each
		/// channel throws otherwise.
		/// </summary>
		internal void ResetEtsExtensions()
		{
			EtsProduct smodeExt = Extension as EtsProduct;
			smodeExt.H2p = null;
			smodeExt.OrderNumber = null;

			// Enumerable.Reverse buffers the whole sequence before yielding, so removing from the
			// collection inside the loop does not disturb the enumeration. Each removal raises its
			// own Remove notification.
			foreach (SModeParameter param in smodeExt.Parameters.Reverse())
			{
				smodeExt.Parameters.Remove(param);
			}

			foreach (Channel channel in this.Channels)
			{
				SModeChannel smodeChannel = (SModeChannel)channel.Extension;
				foreach (SModeParameter param in smodeChannel.Parameters.Reverse())
				{
					smodeChannel.Parameters.Remove(param);
				}

				foreach (SModeDatapoint dp in smodeChannel.Datapoints.Reverse())
				{
					smodeChannel.Datapoints.Remove(dp);
				}
			}
		}

		/// <summary>
		/// Only Add and Remove raise a notification, and Replace and Move are ignored. Reset
		/// throws, so callers must remove categories one at a time instead of calling Clear.
		/// </summary>
		private void Categories_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					OnPropertyChanged("Categories");
					break;
				case NotifyCollectionChangedAction.Remove:
					OnPropertyChanged("Categories");
					break;
				case NotifyCollectionChangedAction.Reset:
					throw new System.NotSupportedException(
						"Reset is not supported in ObservableCollection");
			}
		}

		/// <summary>
		/// Adding a channel needs no work here. Each removed channel goes through ChannelDeleted,
		/// which runs a visitor over the whole product. Reset throws, so channels must be removed
		/// one by one.
		/// </summary>
		private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Remove:
					foreach (Channel channel in e.OldItems)
					{
						ChannelDeleted(channel);
					}

					break;
				case NotifyCollectionChangedAction.Reset:
					throw new System.NotSupportedException(
						"Reset is not supported in ObservableCollection");
			}
		}

		/// <summary>
		/// Each removed parameter is passed to ParameterDeleted. Reset throws, as for the other
		/// collections.
		/// </summary>
		private void Parameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Remove:
					foreach (Parameter param in e.OldItems)
					{
						ParameterDeleted(param);
					}

					break;
				case NotifyCollectionChangedAction.Reset:
					throw new System.NotSupportedException(
						"Reset is not supported in ObservableCollection");
			}
		}

		/// <summary>
		/// Each removed attribute is passed to AttributeDeleted. Reset throws.
		/// </summary>
		private void Attributes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Remove:
					foreach (Attribute attribute in e.OldItems)
					{
						AttributeDeleted(attribute);
					}
					break;
				case NotifyCollectionChangedAction.Reset:
					throw new System.NotSupportedException(
						"Reset is not supported in ObservableCollection");
			}
		}

		/// <summary>
		/// Numbers the new channel from the current count before adding it. Example: with 2
		/// channels, Order becomes 3 and Id becomes "channel3".
		/// </summary>
		internal void AddChannel(Channel channel)
		{
			channel.Order = this.Channels.Count + 1;
			channel.Id = EL_CHANNEL + channel.Order;
			this.Channels.Add(channel);
		}

		/// <summary>
		/// Keeps AllSections mirroring Sections. On removal, the section leaves AllSections and
		/// Utils.RemoveAll is called on its child Sections collection.
		/// </summary>
		private void Sections_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (Section section in e.NewItems)
					{
						this.AllSections.Add(section);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (Section section in e.OldItems)
					{
						this.AllSections.Remove(section);
						Utils.RemoveAll(section.Sections);
					}
					break;
				case NotifyCollectionChangedAction.Reset:
					throw new System.NotSupportedException("Reset is not supported in ObservableCollection");
			}
		}

		/// <summary>
		/// Walks the whole product tree through Accept with a visitor built for the deleted
		/// parameter.
		/// </summary>
		public void ParameterDeleted(Parameter param)
		{
			Accept(new ParameterDeletedVisitor(param));
		}

		public void AttributeDeleted(Attribute attribute)
		{
			Accept(new AttributeDeletedVisitor(attribute));
		}

		/// <summary>
		/// The channel's Type is cleared before the visitor walks the product.
		/// </summary>
		private void ChannelDeleted(Channel channel)
		{
			channel.Type = null;
			Accept(new ChannelDeletedVisitor(channel));
		}

		/// <summary>
		/// If Visit(this) returns false, no child is visited. Otherwise, the children are visited
		/// in this order: references, catalog entries, channels, parameters, attributes, top-level
		/// Sections, presets, widget groups and instructions. The bus extension comes last, cast
		/// according to BusType.
		/// </summary>
		public void Accept(IProductVisitor visitor)
		{
			if (visitor.Visit(this))
			{
				foreach (var reference in this.References)
				{
					reference.Accept(visitor);
				}

				foreach (var catalogEntry in this.CatalogEntries)
				{
					catalogEntry.Accept(visitor);
				}

				foreach (var channel in this.Channels)
				{
					channel.Accept(visitor);
				}

				foreach (var parameter in this.Parameters)
				{
					parameter.Accept(visitor);
				}

				foreach (var attribute in this.Attributes)
				{
					attribute.Accept(visitor);
				}

				foreach (var section in this.Sections)
				{
					section.Accept(visitor);
				}

				foreach (var preset in this.Presets)
				{
					preset.Accept(visitor);
				}

				foreach (var widgetGroup in this.WidgetGroups)
				{
					widgetGroup.Accept(visitor);
				}

				foreach (var instruction in this.Instructions)
				{
					instruction.Accept(visitor);
				}

				// These three bus types have no extension object, so nothing more is visited.
				switch (this.BusType)
				{
					case BusType.SpaceLYnk:
					case BusType.Unconfigurable:
					case BusType.Extension:
						break;
					case BusType.SMode:
						SModeProduct smodeProduct = this.Extension as SModeProduct;
						smodeProduct.Accept(visitor);
						break;
					case BusType.Tp1PowerSupply:
						Tp1PowerSupplyProduct powerSupplyProduct = this.Extension as Tp1PowerSupplyProduct;
						powerSupplyProduct.Accept(visitor);
						break;
					case BusType.AuxiliaryPowerSupply:
						AuxiliaryPowerSupplyProduct auxPSProduct = this.Extension as AuxiliaryPowerSupplyProduct;
						auxPSProduct.Accept(visitor);
						break;
					case BusType.Modbus:
						ModbusProduct modbusProduct = this.Extension as ModbusProduct;
						modbusProduct.Accept(visitor);
						break;
					case BusType.Virtual:
						VirtualProduct virtualProduct = this.Extension as VirtualProduct;
						virtualProduct.Accept(visitor);
						break;
					case BusType.CBus:
						CBusProduct cbusProduct = this.Extension as CBusProduct;
						cbusProduct.Accept(visitor);
						break;
					case BusType.Zigbee:
						ZigbeeProduct zigbeeProduct = this.Extension as ZigbeeProduct;
						zigbeeProduct.Accept(visitor);
						break;
				}
			}
		}

		/// <summary>
		/// Collects the localization keys of the product and of its references, catalog entries,
		/// channels, parameters, all sections, presets, widget groups and instructions into one
		/// set, so each language appears once. Example: product {"en"}, one parameter {"en","fr"}
		/// gives {"en","fr"}.
		/// </summary>
		public IEnumerable<string> GetSupportedLanguages()
		{
			HashSet<string> supportedLanguages = new HashSet<string>();
			supportedLanguages.UnionWith(this.Localizations.Keys);
			supportedLanguages.UnionWith(this.References.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.CatalogEntries.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.Channels.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.Parameters.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.AllSections.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.Presets.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.WidgetGroups.SelectMany(r => r.Localizations.Keys));
			supportedLanguages.UnionWith(this.Instructions.SelectMany(r => r.Localizations.Keys));
			return supportedLanguages;
		}

		/// <summary>
		/// Checks the same sources as GetSupportedLanguages and stops at the first match. A key
		/// counts even if its localization is empty.
		/// </summary>
		internal bool HasLocalization(string lang)
		{
			return (this.Localizations.Keys.Any(l => l == lang) ||
			        this.References.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.CatalogEntries.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.Channels.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.Parameters.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.AllSections.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.Presets.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.WidgetGroups.SelectMany(r => r.Localizations.Keys).Any(l => l == lang) ||
			        this.Instructions.SelectMany(r => r.Localizations.Keys).Any(l => l == lang));
		}

		/// <summary>
		/// No object-level error is reported. All messages come from the per-property indexer.
		/// </summary>
		public string Error => "";

		/// <summary>
		/// Returns an error message for the named property, or null when it is valid or not
		/// checked. For Id the checks run in order: blank, then space, then the Clone suffix.
		/// Example: "my lamp" yields the space message. Revision and Version are checked only for
		/// Bus products. A Revision of 0 reports mandatory, and a negative Revision reports the
		/// sign.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				switch (columnName)
				{
					case "Id":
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
						if (this.ProductType == ProductType.Bus)
						{
							if (Revision == 0)
							{
								return "The Revision is mandatory";
							}

							if (Revision < 0)
							{
								return "The Revision can not be negative";
							}
						}

						break;

					case "Package":
						if (Package == null)
						{
							return "The Package is mandatory";
						}

						break;

					case "Version":
						if (this.ProductType == ProductType.Bus)
						{
							if (string.IsNullOrWhiteSpace(Version))
							{
								return "The version is mandatory";
							}
						}
						break;

					case "ShortLabel":
						if (!ValidateLocalizedString("shortLabel"))
						{
							return "The short label is mandatory";
						}
						break;
				}

				return null;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The event is raised only when at least one handler is attached.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Disposes the reader when done. Product attributes are parsed first. Because the BusType
		/// assignment creates the matching Extension, it is in place before an extension child
		/// element is reached. productType is required, because int.Parse throws if the attribute
		/// is absent or not an integer. The same applies to busType on Bus products.
		/// </summary>
		internal void Read(XmlReader reader, IEnumerable<Package> packages,
			ICollection<ChannelType> channelTypes, ICollection<ParameterType> paramTypes,
			ICollection<WidgetType> widgetTypes)
		{
			using (reader)
			{
				reader.MoveToContent();
				this.Id = reader.GetAttribute(AT_ID);
				Logging.LibraryActivity.Trace("  Loading product {0}", this.Id);
				// Revision keeps its default of 1 when the attribute is missing.
				if (reader.GetAttribute(AT_REVISION) != null)
				{
					this.Revision = int.Parse(reader.GetAttribute(AT_REVISION));
				}

				this.ProductType = (ProductType) int.Parse(reader.GetAttribute(AT_PRODUCT_TYPE));

				if (reader.GetAttribute(AT_CATEGORIES) != null)
				{
					var categories = reader.GetAttribute(AT_CATEGORIES).Split(' ');
					foreach (string category in categories)
					{
						Categories.Add(category);
					}
				}

				if (reader.GetAttribute(AT_TAGS) != null)
				{
					Tags.AddRange(reader.GetAttribute(AT_TAGS).Split(' '));
				}

				// Version, icon, libraries, third-party and bus-type attributes exist only on Bus
				// products.
				if (this.ProductType == ProductType.Bus)
				{
					Version = reader.GetAttribute(AT_VERSION);
					if (reader.GetAttribute(AT_ICON_ROW) != null)
					{
						IconRow = int.Parse(reader.GetAttribute(AT_ICON_ROW));
					}

					if (reader.GetAttribute(AT_ICON_COL) != null)
					{
						IconCol = int.Parse(reader.GetAttribute(AT_ICON_COL));
					}

					if (reader.GetAttribute(AT_ICON_WIDTH) != null)
					{
						IconWidth = int.Parse(reader.GetAttribute(AT_ICON_WIDTH));
					}

					if (reader.GetAttribute(AT_ICON_HEIGHT) != null)
					{
						IconHeight = int.Parse(reader.GetAttribute(AT_ICON_HEIGHT));
					}

					if (reader.GetAttribute(AT_LIBRARIES) != null)
					{
						Libraries.AddRange(reader.GetAttribute(AT_LIBRARIES).Split(' '));
					}

					// Only the exact text "true" sets the flag. Any other value, or no attribute,
					// gives false.
					this.IsThirdParty = reader.GetAttribute(AT_THIRD_PARTY) == "true";

					this.BusType = (BusType) int.Parse(reader.GetAttribute(AT_BUS_TYPE));
				}

				// IsExported copies the stored lock flag.
				this.IsLocked = reader.GetAttribute(AT_LOCKED) == "true";
				this.IsRevisionLocked = reader.GetAttribute(AT_REVISION_LOCKED) == "true";
				this.IsExported = this.IsLocked;

				// Each child object is added to its collection before its subtree is read, so
				// sections pass through the Sections handler into AllSections. The Parameters and
				// Channels passed to sections, presets and extensions hold only the items read so
				// far. Write emits channels and parameters before sections, presets and the
				// extension.
				while (reader.Read())
				{
					if (reader.IsStartElement())
					{
						switch (reader.LocalName)
						{
							case EL_REFERENCE:
								ProductReference reference = new ProductReference(this);
								this.References.Add(reference);
								reference.Read(reader.ReadSubtree());
								break;
							case EL_CATALOG_ENTRY:
								CatalogEntry catalogEntry = new CatalogEntry(this);
								this.CatalogEntries.Add(catalogEntry);
								catalogEntry.Read(reader.ReadSubtree(), this.References);
								break;
							case EL_CHANNEL:
								Channel channel = new Channel(this, null, 0) {Product = this};
								this.Channels.Add(channel);
								channel.Read(reader.ReadSubtree(), channelTypes);
								break;
							case EL_PARAMETER:
								Parameter parameter = new Parameter(this, true, null, 0);
								this.Parameters.Add(parameter);
								parameter.Read(reader.ReadSubtree(), paramTypes, false);
								break;
							case EL_HIDDEN_PARAMETER:
								parameter = new Parameter(this, false, null, 0);
								this.Parameters.Add(parameter);
								parameter.Read(reader.ReadSubtree(), paramTypes, false);
								break;
							case EL_ATTRIBUTE:
								var attribute = new Attribute(this, null, 0);
								this.Attributes.Add(attribute);
								attribute.Read(reader.ReadSubtree(), paramTypes, false);
								break;
							case EL_SECTION:
								Section section = new Section(this, null, 0);
								this.Sections.Add(section);
								section.Read(reader.ReadSubtree(), this.Parameters, false);
								break;
							case EL_PRESET:
								ProductPreset preset = new ProductPreset(this, null, 0);
								this.Presets.Add(preset);
								preset.Read(reader.ReadSubtree(), this.Parameters, this.Channels);
								break;
							case EL_WIDGET_GROUP:
								WidgetGroup widgetGroup = new WidgetGroup(this, null, 0);
								this.WidgetGroups.Add(widgetGroup);
								widgetGroup.Read(reader.ReadSubtree(), widgetTypes, false);
								break;
							case EL_INSTRUCTION:
								Instruction instruction = new Instruction(this, null, InstructionType.PowerOn);
								this.Instructions.Add(instruction);
								instruction.Read(reader.ReadSubtree());
								break;
							case EL_LOCALIZED_STRING:
								ReadLocalizedItem(reader);
								break;
							case EL_EXTENSION:
								// xsi:type selects the cast. The product's Extension must already
								// be of that concrete type, created from busType. Unknown types
								// are skipped.
								string type = reader.GetAttribute(AT_EXT_TYPE);
								switch (type)
								{
									case "SModeProductExtension":
										SModeProduct smodeProduct = this.Extension as SModeProduct;
										smodeProduct.Read(reader.ReadSubtree(), this.Parameters);
										break;
									case "Tp1PowerSupplyProductExtension":
										Tp1PowerSupplyProduct powerSupplyProduct = this.Extension as Tp1PowerSupplyProduct;
										powerSupplyProduct.Read(reader.ReadSubtree());
										break;
									case "AuxiliaryPowerSupplyProductExtension":
										AuxiliaryPowerSupplyProduct auxPSProduct =
											this.Extension as AuxiliaryPowerSupplyProduct;
										auxPSProduct.Read(reader.ReadSubtree());
										break;
									case "ModbusProductExtension":
										ModbusProduct modbusProduct = this.Extension as ModbusProduct;
										modbusProduct.Read(reader.ReadSubtree(), this.Parameters);
										break;
									case "CBusProductExtension":
										CBusProduct cbusProduct = this.Extension as CBusProduct;
										cbusProduct.Read(reader.ReadSubtree(), this.Parameters);
										break;
									case "VirtualProductExtension":
										VirtualProduct virtualProduct = this.Extension as VirtualProduct;
										virtualProduct.Read(reader.ReadSubtree());
										break;
									case "ZigbeeProductExtension":
										ZigbeeProduct zigbeeProduct = this.Extension as ZigbeeProduct;
										zigbeeProduct.Read(reader.ReadSubtree(), this.Parameters);
										break;
								}

								break;
							// Package links are resolved by id against the given packages. A link
							// is skipped when the list is null, the id is unknown, or it names the
							// owning package.
							case EL_PACKAGE:
								if (packages != null)
								{
									Package package = packages.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
									if ((package != null) && (package != this.Package))
									{
										this.WorkPackages.Add(package);
									}
								}

								break;
						}
					}
				}
			}

			// Runs after every child has been read, so criteria can refer to parameters and
			// channels in any position in the document.
			UpdateCriterionParameters();

			Logging.LibraryActivity.Trace("  Loaded product {0}", this.Id);
		}

		/// <summary>
		/// Re-resolves against this product's Parameters and Channels: every channel's criteria;
		/// the activation of every section in AllSections; the activation and each affectation of
		/// every parameter and attribute; and the activation of every widget group and instruction.
		/// Null activations are skipped.
		/// </summary>
		private void UpdateCriterionParameters()
		{
			foreach (Channel channel in this.Channels)
			{
				channel.UpdateCriterionParameters();
			}

			foreach (Section section in this.AllSections)
			{
				if (section.Activation != null)
				{
					section.Activation.UpdateCriterionParameters(Parameters, Channels);
				}
			}

			foreach (Parameter param in this.Parameters)
			{
				if (param.Activation != null)
				{
					param.Activation.UpdateCriterionParameters(Parameters, Channels);
				}

				foreach (Affectation affectation in param.Affectations)
				{
					affectation.UpdateCriterionParameters(Parameters, Channels);
				}
			}


			foreach (var attr in this.Attributes)
			{
				if (attr.Activation != null)
				{
					attr.Activation.UpdateCriterionParameters(Parameters, Channels);
				}

				foreach (Affectation affectation in attr.Affectations)
				{
					affectation.UpdateCriterionParameters(Parameters, Channels);
				}
			}

			foreach (var wg in this.WidgetGroups)
			{
				if (wg.Activation != null)
				{
					wg.Activation.UpdateCriterionParameters(Parameters, Channels);
				}
			}

			foreach (var instr in this.Instructions)
			{
				if (instr.Activation != null)
				{
					instr.Activation.UpdateCriterionParameters(Parameters, Channels);
				}
			}
		}

		/// <summary>
		/// Parses one language's texts for this product into a ProductL10N and stores it under the
		/// lang key.
		/// </summary>
		internal void ReadL10N(string lang, XmlReader reader)
		{
			ProductL10N l10nModelObj = new ProductL10N();
			l10nModelObj.Read(lang, reader, this);

			this.Localizations.Add(lang, l10nModelObj);
		}

		/// <summary>
		/// Utils.ReOrder runs on the ordered collections before anything is written. With export
		/// true, the lock flags, localized strings and package links are left out. Children are
		/// written in the same element names and order that Read expects, and the extension comes
		/// last.
		/// </summary>
		internal void Write(XmlWriter writer, bool export)
		{
			Logging.LibraryActivity.Trace("  Saving product {0}", Id);
			Utils.ReOrder(Channels);
			Utils.ReOrder(Parameters);
			Utils.ReOrder(Attributes);
			Utils.ReOrder(Sections);
			Utils.ReOrder(Presets);
			Utils.ReOrder(Instructions);

			writer.WriteAttributeString(AT_ID, Id);
			// Revision, productType, categories and tags are written for every product type.
			// Categories and tags are written only when non-empty.
			writer.WriteAttributeString(AT_REVISION, Revision.ToString());
			writer.WriteAttributeString(AT_PRODUCT_TYPE, ((int) this.ProductType).ToString());

			if (Categories.Count > 0)
			{
				writer.WriteAttributeString(AT_CATEGORIES, string.Join(" ", Categories));
			}

			if (!export)
			{
				writer.WriteAttributeString(AT_LOCKED, IsLocked ? "true" : "false");
				writer.WriteAttributeString(AT_REVISION_LOCKED, IsRevisionLocked ? "true" : "false");
			}

			if (Tags.Count > 0)
			{
				writer.WriteAttributeString(AT_TAGS, string.Join(" ", Tags));
			}

			// Bus-only attributes and the reference elements, matching the Bus-only branch in
			// Read.
			if (this.ProductType == ProductType.Bus)
			{
				writer.WriteAttributeString(AT_VERSION, Version);
				if (IconRow != null)
				{
					writer.WriteAttributeString(AT_ICON_ROW, IconRow.Value.ToString());
				}

				if (IconCol != null)
				{
					writer.WriteAttributeString(AT_ICON_COL, IconCol.Value.ToString());
				}

				if (IconWidth != null)
				{
					writer.WriteAttributeString(AT_ICON_WIDTH, IconWidth.Value.ToString());
				}

				if (IconHeight != null)
				{
					writer.WriteAttributeString(AT_ICON_HEIGHT, IconHeight.Value.ToString());
				}

				// An empty Libraries list joins to "", so the attribute is omitted.
				string libsString = string.Join(" ", Libraries);
				if ((libsString).Length > 0)
				{
					writer.WriteAttributeString(AT_LIBRARIES, libsString);
				}

				// Written only when true. Read treats a missing attribute as false.
				if (this.IsThirdParty)
				{
					writer.WriteAttributeString(AT_THIRD_PARTY, "true");
				}

				// The enum is stored as its integer, which Read parses back with int.Parse.
				writer.WriteAttributeString(AT_BUS_TYPE, ((int) this.BusType).ToString());

				foreach (ProductReference reference in this.References)
				{
					writer.WriteStartElement(EL_REFERENCE);
					reference.Write(writer, export);
					writer.WriteEndElement();
				}
			}

			foreach (var catalogEntry in this.CatalogEntries)
			{
				writer.WriteStartElement(EL_CATALOG_ENTRY);
				catalogEntry.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (var channel in this.Channels)
			{
				writer.WriteStartElement(EL_CHANNEL);
				channel.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (var parameter in this.Parameters)
			{
				// The element name carries visibility: hidden parameters round-trip as
				// hiddenParameter and come back with IsVisible false.
				writer.WriteStartElement(parameter.IsVisible ? EL_PARAMETER : EL_HIDDEN_PARAMETER);
				parameter.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (var attribute in this.Attributes)
			{
				writer.WriteStartElement(EL_ATTRIBUTE);
				attribute.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (var section in this.Sections)
			{
				writer.WriteStartElement(EL_SECTION);
				section.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (ProductPreset preset in this.Presets)
			{
				writer.WriteStartElement(EL_PRESET);
				preset.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (var widgetGroup in this.WidgetGroups)
			{
				writer.WriteStartElement(EL_WIDGET_GROUP);
				widgetGroup.Write(writer, export);
				writer.WriteEndElement();
			}

			foreach (var instruction in this.Instructions)
			{
				writer.WriteStartElement(EL_INSTRUCTION);
				instruction.Write(writer, export);
				writer.WriteEndElement();
			}

			if (!export)
			{
				WriteLocalizedItem(writer);
				foreach (var package in this.WorkPackages)
				{
					writer.WriteStartElement(EL_PACKAGE);
					writer.WriteAttributeString(AT_ID, package.Id);
					writer.WriteEndElement();
				}
			}

			if (Extension != null)
			{
				writer.WriteStartElement(EL_EXTENSION);
				Extension.Write(writer, export);
				writer.WriteEndElement();
			}

			Logging.LibraryActivity.Trace("  Saved product {0}", Id);
		}

		private void CollectPackages(HashSet<Package> packages, Product prod, HashSet<Product> processedProducts)
		{
			if (!processedProducts.Contains(prod))
			{
				processedProducts.Add(prod);
				CollectPackages(packages, prod.Package, processedProducts);
				foreach (Parameter param in prod.Parameters)
				{
					if (param.Type != null)
					{
						CollectPackages(packages, param.Type.Package, processedProducts);
					}
				}

				foreach (Channel channel in prod.Channels)
				{
					CollectPackages(packages, channel.Type.Package, processedProducts);
					foreach (Parameter param in channel.Type.Parameters)
					{
						if (param.Type != null)
						{
							CollectPackages(packages, param.Type.Package, processedProducts);
						}
					}
				}
			}
		}

		private void CollectPackages(HashSet<Package> packages, Package package, HashSet<Product> processedProducts)
		{
			if (!packages.Contains(package))
			{
				packages.Add(package);
				foreach (Product prod in package.ProductLib.Items)
				{
					CollectPackages(packages, prod, processedProducts);
				}
			}
		}

		/// <summary>
		/// Writes the product id, then the product's own texts for lang, then one element per child
		/// that has a non-empty localization for lang. Children without texts in that language
		/// produce no element. Sections come from AllSections, and every parameter uses
		/// EL_PARAMETER whatever its visibility.
		/// </summary>
		internal void WriteL10N(string lang, XmlWriter writer)
		{
			writer.WriteAttributeString(AT_ID, Id);

			if (Localizations.ContainsKey(lang))
			{
				Localizations[lang].Write(writer);
			}

			foreach (var reference in this.References)
			{
				if (reference.Localizations.ContainsKey(lang) &&
				    !reference.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_REFERENCE);
					reference.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (var catalogEntry in this.CatalogEntries)
			{
				if (catalogEntry.Localizations.ContainsKey(lang) &&
				    !catalogEntry.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_CATALOG_ENTRY);
					catalogEntry.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (var channel in this.Channels)
			{
				if (channel.Localizations.ContainsKey(lang) && !channel.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_CHANNEL);
					channel.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (var parameter in this.Parameters)
			{
				if (parameter.Localizations.ContainsKey(lang) &&
				    !parameter.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_PARAMETER);
					parameter.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (var section in this.AllSections)
			{
				if (section.Localizations.ContainsKey(lang) &&
				    !section.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_SECTION);
					section.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (ProductPreset preset in this.Presets)
			{
				if (preset.Localizations.ContainsKey(lang) && !preset.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_PRESET);
					preset.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (var widgetGroup in this.WidgetGroups)
			{
				if (widgetGroup.Localizations.ContainsKey(lang) &&
				    !widgetGroup.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_WIDGET_GROUP);
					widgetGroup.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}

			foreach (var instruction in this.Instructions)
			{
				if (instruction.Localizations.ContainsKey(lang) &&
				    !instruction.Localizations[lang].IsEmpty)
				{
					writer.WriteStartElement(EL_INSTRUCTION);
					instruction.WriteL10N(lang, writer);
					writer.WriteEndElement();
				}
			}
		}
	}
}
