using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
	/// <summary>
	/// Static class of extensions methods for the domains.
	/// </summary>
	public static class DomainDesigner
	{
		#region Internal classes...

		/// <summary>
		/// Class to keep copies information
		/// </summary>
		private class CreatedDeviceKey
		{
			#region Public properties...

			/// <summary>
			/// The id of the source device
			/// </summary>
			public int SourceId { get; private set; }

			/// <summary>
			/// The id of the copy device
			/// </summary>
			public int CreatedId { get; private set; }

			/// <summary>
			/// The type of the devices
			/// </summary>
			public DeviceType Type { get; private set; }

			#endregion

			#region Constructors...

			/// <summary>
			/// Create an instance of the key
			/// </summary>
			/// <param name="source">The source device</param>
			/// <param name="created">The created device</param>
			public CreatedDeviceKey(AbstractDevice source, AbstractDevice created)
			{
				// Equality covers both ids and the source type, so two copies of the same source
				// stay separate entries. A lookup by source id alone has to scan the dictionary,
				// as UpdateMapObject does.
				SourceId = source.Id;
				CreatedId = created.Id;
				Type = source.DeviceType;
			}

			#endregion

			#region Public methods...

			/// <summary>
			/// Return true if the objects are equal
			/// </summary>
			/// <param name="obj">The key to compare</param>
			/// <returns>True if the objects are equal</returns>
			public override bool Equals(object obj)
			{
				if (!(obj is CreatedDeviceKey o))
					return false;
				return SourceId == o.SourceId && CreatedId == o.CreatedId && Type == o.Type;
			}

			/// <summary>
			/// Return the hash id
			/// </summary>
			/// <returns>The hashcode</returns>
			public override int GetHashCode()
			{
				return HashCodeHelper.GetHashCode(SourceId, CreatedId, Type);
			}

			#endregion
		}

		/// <summary>
		/// Class to keep copies information
		/// </summary>
		private class CreatedFunctionKey
		{
			#region Public properties...

			/// <summary>
			/// The id of the source function
			/// </summary>
			public int SourceId { get; private set; }

			/// <summary>
			/// The id of the copy function
			/// </summary>
			public int CreatedId { get; private set; }

			/// <summary>
			/// The type of the devices
			/// </summary>
			public FunctionType Type { get; private set; }

			#endregion

			#region Constructors...

			/// <summary>
			/// Create an instance of the key
			/// </summary>
			/// <param name="sourceId">The id of the source function</param>
			/// <param name="createdId">The id of the created function</param>
			/// <param name="type">The type of the function</param>
			public CreatedFunctionKey(int sourceId, int createdId, FunctionType type)
			{
				// Equality covers both ids and the type. CopyMemberInLink rebuilds a key from a
				// created function to find the matching entry in the source-function map, which
				// has the same keys.
				SourceId = sourceId;
				CreatedId = createdId;
				Type = type;
			}

			/// <summary>
			/// Create an instance of the key
			/// </summary>
			/// <param name="source">The source function</param>
			/// <param name="created">The created function</param>
			public CreatedFunctionKey(IFunction source, IFunction created)
				: this(source.Id, created.Id, source.FunctionType)
			{
			}

			#endregion

			#region Public methods...

			/// <summary>
			/// Return true if the objects are equal
			/// </summary>
			/// <param name="obj">The key to compare</param>
			/// <returns>True if the objects are equal</returns>
			public override bool Equals(object obj)
			{
				if (!(obj is CreatedFunctionKey o))
					return false;
				return SourceId == o.SourceId && CreatedId == o.CreatedId && Type == o.Type;
			}

			/// <summary>
			/// Return the hash id
			/// </summary>
			/// <returns>The hashcode</returns>
			public override int GetHashCode()
			{
				return HashCodeHelper.GetHashCode(SourceId, CreatedId, Type);
			}

			#endregion
		}
		#endregion

		#region Domains functions...



		/// <summary>
		/// Recreate the root domain
		/// </summary>
		/// <param name="dom">The domain to evalutate</param>
		/// <returns>The root domain</returns>
		public static Domain GetRoot(this Domain dom)
		{
			// Walks up Parent until a domain without a parent is found.
			if (dom == null)
				throw new ArgumentNullException(nameof(dom));
			if (dom.Parent != null)
				return GetRoot(dom.Parent);
			return dom;
		}

		/// <summary>
		/// Create a child of the parent
		/// </summary>
		/// <param name="parent">The parent</param>
		/// <param name="name">The name of the new child</param>
		/// <param name="sibling">The sibling before which the child is added</param>
		/// <returns>The created child</returns>
		public static Domain CreateChild(this Domain parent, string name, Domain sibling = null)
		{
			if (parent == null)
				throw new ArgumentNullException(nameof(parent));
			var cType = GetChildType(parent);
			if (cType == DomainType.None)
				throw new ArgumentException($"The domain {parent.Name} cannot have a child", nameof(parent));

			var child = new Domain(cType, name);
			if (!CanBeChild(child, parent))
				throw new ArgumentException($"The domain {parent.Name} cannot have a child", nameof(parent));

			Db.BeginTrans();
			try
			{
				// With a sibling, the child is attached first and then placed after the sibling,
				// which renumbers all siblings from 1.
				if (sibling != null)
				{
					parent.AddDomain(child);
					MoveAfter(child, sibling);
				}
				else
				{
					// Without a sibling the child goes last. Example: children ordered 1..3 give
					// order 4; no children gives 1.
					var order = GetMaxOrder(parent);
					child.Order = order + 1;
					parent.AddDomain(child);
				}
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
			return child;
		}


		/// <summary>
		/// Create a panel
		/// </summary>
		/// <param name="parent">The panel parent</param>
		/// <param name="name">The name of the panel</param>
		/// <returns>The created panel</returns>
		public static Domain CreatePanel(this Domain parent, string name)
		{
			if (parent == null)
				throw new ArgumentNullException(nameof(parent));
			// Unlike CreateChild, no order is assigned and the parent type is not checked.
			var panel = new Domain(DomainType.Panel, name);
			parent.AddDomain(panel);
			return panel;
		}

		private static DomainType GetChildType(this Domain parent)
		{
			// A null parent stands for the top level, where only buildings live.
			if (parent == null)
				return DomainType.Building;

			// A panel is transparent for typing: its children get the type a child of the panel's
			// own parent would get. Example: a panel under a Floor gives Zone children. A panel
			// therefore needs a parent here.
			DomainType pType = parent.DomainType == DomainType.Panel ? parent.Parent.DomainType : parent.DomainType;
			switch (pType)
			{
				case DomainType.Building:
					return DomainType.Floor;
				case DomainType.Floor:
					return DomainType.Zone;
				case DomainType.Zone:
					return DomainType.SubZone;
				// SubZone and any other type yield None, so a subzone can take no child.
				default:
					return DomainType.None;
			}
		}

		private static bool CanBeChild(this Domain domain, Domain parent)
		{
			if (domain.DomainType == DomainType.Panel)
			{
				if (parent.DomainType == DomainType.Panel)
					return false;
				// A panel cannot go under one of its own descendants.
				if (parent.GetUpperById(domain.Id) != null)
					return false;
				// Every child of a panel must also be a valid child of the new parent.
				return domain.GetChildren().All(d => CanBeChild(d, parent));
			}
			// A subzone can join a zone-level parent; ApplyNewType then turns it into a Zone.
			if (domain.DomainType == DomainType.SubZone && GetChildType(parent) == DomainType.Zone)
				return true;
			// A zone can become a subzone only when empty, since a subzone takes no children.
			if (domain.DomainType == DomainType.Zone && GetChildType(parent) == DomainType.SubZone)
				return !domain.GetChildren().Any();

			return GetChildType(parent) == domain.DomainType;
		}

		private static bool CanBeSibling(this Domain domain, Domain sibling)
		{
			if (domain.DomainType == DomainType.Panel)
			{
				if (sibling.GetUpperById(domain.Id) != null)
					return false;
				return domain.GetChildren().All(d => CanBeSibling(d, sibling));
			}
			if (domain.DomainType == DomainType.SubZone && sibling.DomainType == DomainType.Zone)
				return true;
			if (domain.DomainType == DomainType.Zone && sibling.DomainType == DomainType.SubZone)
				return !domain.GetChildren().Any();
			// A domain is never its own sibling.
			return domain.DomainType == sibling.DomainType && !domain.Equals(sibling);
		}

		private static void ApplyNewType(this Domain domain, DomainType type)
		{
			// A panel keeps its Panel type; its direct children take the new type instead.
			if (domain.DomainType == DomainType.Panel)
			{
				Db.BeginTrans();
				try
				{
					foreach (var child in domain.GetChildren())
					{
						child.DomainType = type;
						child.Save();
					}
					Db.CommitTrans();
				}
				catch (Exception)
				{
					Db.RollbackTrans();
					throw;
				}
			}
			else
			{
				domain.DomainType = type;
				domain.Save();
			}
		}

		/// <summary>
		/// Save the changes to the database
		/// </summary>
		/// <param name="source">The domain to save</param>
		public static void ModifyDomain(this Domain source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			source.Save();
		}

		/// <summary>
		/// Delete a child
		/// </summary>
		/// <param name="parent">The parent</param>
		/// <param name="child">The child to delete</param>
		public static void DeleteChild(this Domain parent, Domain child)
		{
			if (parent == null)
				throw new ArgumentNullException(nameof(parent));
			if (child == null)
				throw new ArgumentNullException(nameof(child));
			if (!child.Parent.Equals(parent))
				throw new ArgumentException($"The domain is not a child of the parent", nameof(parent));

			Db.BeginTrans();
			try
			{
				// Descendants are removed recursively before the child is detached, all in one
				// transaction.
				Utils.RemoveDomainRec(child);
				parent.RemoveDomain(child);
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Change the order of the domain to place it after the destination domain
		/// <para>If the destination is a panel, then the panel and its children are all moved.</para>
		/// </summary>
		/// <param name="domain">The domain to move</param>
		/// <param name="destination">The domain after which it will be moved</param>
		public static void MoveAfter(this Domain domain, Domain destination)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (destination == null)
				throw new ArgumentNullException(nameof(destination));
			domain.MoveNextTo(destination, true);
		}

		/// <summary>
		/// Change the order of the domain to place it before the destination domain
		/// <para>If the destination is a panel, then the panel and its children are all moved.</para>
		/// </summary>
		/// <param name="domain">The domain to move</param>
		/// <param name="destination">The domain before which it will be moved</param>
		public static void MoveBefore(this Domain domain, Domain destination)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (destination == null)
				throw new ArgumentNullException(nameof(destination));
			domain.MoveNextTo(destination, false);
		}

		/// <summary>
		/// Move the domain inside the parent at the last position
		/// </summary>
		/// <param name="domain">The domain to move</param>
		/// <param name="parent">The destination where the domain is inserted</param>
		public static void MoveInto(this Domain domain, Domain parent)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (parent == null)
				throw new ArgumentNullException(nameof(parent));
			// Already a child of this parent: nothing changes, not even the order.
			if (parent.Equals(domain.Parent))
				return;

			if (!CanBeChild(domain, parent))
				throw new ArgumentException($"The type of the parent is not valid", nameof(parent));

			Db.BeginTrans();
			try
			{
				// The order is set before AddDomain so the domain lands last.
				domain.Order = GetMaxOrder(parent) + 1;
				// Retyped for its new level. Example: a SubZone moved into a Floor becomes a Zone.
				domain.ApplyNewType(parent.GetChildType());
				parent.AddDomain(domain);
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		private static void MoveNextTo(this Domain domain, Domain destination, bool after)
		{
			if (!domain.CanBeSibling(destination))
				throw new ArgumentException($"The domains cannot be siblings", nameof(destination));

			Db.BeginTrans();
			try
			{
				List<Domain> sameLevel;
				// At the top level the siblings are the installation's buildings.
				if (destination.Parent == null)
				{
					sameLevel = destination.Installation.GetBuildings().ToList();
				}
				else
				{
					sameLevel = destination.Parent.GetChildren().ToList();
				}

				// The moved domain is removed first so it does not shift the destination's index.
				// When it comes from another parent it is not in the list (-1), and nothing is
				// removed.
				var oldPos = sameLevel.FindIndex(d => domain.Equals(d));
				if (oldPos != -1)
					sameLevel.RemoveAt(oldPos);

				// The index is looked up after the removal. Example: [A,B,C,D], move A after C:
				// removal gives [B,C,D], C is at index 1, A is inserted at 2, giving [B,C,A,D].
				var newPos = sameLevel.FindIndex(d => destination.Equals(d));
				if (after)
				{
					sameLevel.Insert(newPos + 1, domain);
				}
				else
				{
					sameLevel.Insert(newPos, domain);
				}
				// Orders are renumbered 1..n with no gaps, and only rows whose order changed are
				// saved.
				for (int i = 0; i < sameLevel.Count; i++)
				{
					var dom = sameLevel[i];
					if (dom.Order != i + 1)
					{
						dom.Order = i + 1;
						dom.Save();
					}
				}
				// GetChildType returns Building for a null parent, so a domain moved next to a
				// building becomes a building.
				domain.ApplyNewType(destination.Parent.GetChildType());
				// The parent changes only when it differs. Moving to the top level hands the
				// domain to the installation instead of a parent.
				if (destination.Parent != null && !destination.Parent.Equals(domain.Parent))
				{
					destination.Parent.AddDomain(domain);
				}
				else if (destination.Parent == null && domain.Parent != null)
				{
					destination.Installation.AddDomain(domain);
				}
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		private static void InsertDomain(this Domain destination, Domain domain)
		{
			MoveDomainAction st = domain.GetMoveAction(destination);
			Db.BeginTrans();
			try
			{
				// The domain is attached to the destination's parent first, so MoveAfter only
				// reorders within one parent.
				if (st == MoveDomainAction.Sibling)
				{
					destination.Parent.AddDomain(domain);
					domain.MoveAfter(destination);
				}
				else
				{
					var order = destination.GetMaxOrder();
					domain.Order = order + 1;
					domain.ApplyNewType(destination.GetChildType());
					destination.AddDomain(domain);
				}
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		private static int GetMaxOrder(this Domain source)
		{
			// Only direct children count. With none, the default 0 makes the first order 1.
			return Db.IntScalar("select max(DOM_ORDER) FROM DOMAINS WHERE DOM_ID_UPPER = " + source.Id.ToString(), 0);
		}

		internal static MoveDomainAction GetMoveAction(this Domain domain, Domain destination)
		{
			// Child is checked first, so a destination that accepts the domain as a child never
			// yields Sibling.
			if (domain.CanBeChild(destination))
				return MoveDomainAction.Child;
			if (domain.CanBeSibling(destination))
				return MoveDomainAction.Sibling;
			return MoveDomainAction.None;
		}

		/// <summary>
		/// Transform a domain into an another one of a different type
		/// </summary>
		/// <param name="domain">The domain to be transform</param>
		/// <param name="type">The type of the domain of the destionation</param>
		/// <param name="parent">The new parent of the domain</param>
		public static void Transmogrify(Domain domain, DomainType type, Domain parent)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			// Only self-parenting is rejected. Type and parent are written as given, with no
			// reordering and no retyping of children.
			if (parent != null && domain.Equals(parent))
				throw new ArgumentException($"The parent and domain must be different");

			domain.DomainType = type;
			domain.Parent = parent;
			domain.Save();
		}

		/// <summary>
		/// Indicates if, in the domain, a device can be moved in it
		/// </summary>
		/// <param name="domain">The domain in which is moved the device</param>
		/// <param name="dev">The device moved in the domain</param>
		/// <returns>true if the device can be moved in the domain</returns>
		public static bool CanMoveDevice(this Domain domain, AbstractDevice dev)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (dev == null)
				throw new ArgumentNullException(nameof(dev));
			// True only when the device is not already in this domain.
			if (dev.Domain.Id != domain.Id)
				return true;
			return false;
		}

		/// <summary>
		/// Move a device into a domain
		/// <para>A bus device moved out of a panel is disconnected from it</para>
		/// </summary>
		/// <param name="domain">The domain in which is moved the device</param>
		/// <param name="device">The device moved in the domain</param>
		public static void MoveDevice(this Domain domain, AbstractDevice device)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));

			Db.BeginTrans();
			try
			{
				// The panel check reads the device's current domain, so it must run before
				// AddDevice changes it. Only bus devices are disconnected.
				if (device.DeviceType == DeviceType.Bus && device.Domain.DomainType == DomainType.Panel)
				{
					PanelDesigner.DisconnectDevice(device);
				}
				domain.AddDevice(device);

				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Create a new KNX device inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The catalog product of the device</param>
		/// <param name="name">The name of the new device</param>
		/// <param name="line">The line on which the device is connected</param>
		/// <param name="segment">The segment on the line on which the device is connected</param>
		/// <param name="ia">The individual addres of the device</param>
		/// <returns>The new BusDevice</returns>
		public static BusDevice CreateKnxDevice(this Domain domain, CatalogProduct prod, string name, Line line, int segment, int? ia = null)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			if (prod.BusType != BusType.SMode && prod.BusType != BusType.Tp1PowerSupply)
				throw new ArgumentException($"The bus type is not supported: {prod.BusType}", nameof(prod));
			// Segments are 1 to 4 inclusive.
			if (segment < 1 || segment > 4)
				throw new ArgumentException($"The segment is invalid: {segment}", nameof(segment));

			return CreateBusDevice(domain, prod, name,
				delegate (BusDevice dev)
				{
					switch (dev.BusType)
					{
						case BusType.SMode:
							var sModeDev = new SModeDevice();
							// Dummy devices always get Ia 300, even when an ia is given.
							if (BusDeviceDesigner.IsDummy(dev))
							{
								ia = 300;
							}
							else if (ia == null)
							{
								// Without an ia, line must be non-null, since a free address is
								// searched on it.
								ia = SModeDeviceDesigner.GetFreeAddress(line.Id, 254);
							}
							sModeDev.Ia = ia;
							sModeDev.Line = line;
							sModeDev.Segment = segment;
							sModeDev.DeviceId = dev.Id;
							sModeDev.Save();
							break;
						case BusType.Tp1PowerSupply:
							var psModeDev = new Tp1PowerSupplyDevice
							{
								Line = line,
								Segment = segment,
								DeviceId = dev.Id
							};

							psModeDev.Save();
							break;
						default:
							return;
					}
				});
		}

		/// <summary>
		/// Create a new Modbus device inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The catalog product of the device</param>
		/// <param name="name">The name of the new device</param>
		/// <param name="address">The address of the device</param>
		/// <returns>The new BusDevice</returns>
		public static BusDevice CreateModbusDevice(this Domain domain, CatalogProduct prod, string name, int? address = null)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			if (prod.BusType != BusType.Modbus)
				throw new ArgumentException($"The bus type is not supported: {prod.BusType}", nameof(prod));

			return CreateBusDevice(domain, prod, name,
				delegate (BusDevice dev)
				{
					var mbDev = new ModbusDevice();
					if (address != null)
					{
						mbDev.Address = address;
					}
					else
					{
						var addr = ModbusDeviceDesigner.GetFreeAddress();
						// A free-address result of 0 is stored as no address (null).
						mbDev.Address = addr == 0 ? (int?)null : addr;
					}
					mbDev.DeviceId = dev.Id;
					mbDev.Save();
				});
		}

		/// <summary>
		/// Create a new Zigbee device inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The catalog product of the device</param>
		/// <param name="name">The name of the new device</param>
		/// <param name="address">The address of the device</param>
		/// <returns>The new BusDevice</returns>
		public static BusDevice CreateZigbeeDevice(this Domain domain, CatalogProduct prod, string name, string address = null)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			if (prod.BusType != BusType.Zigbee)
				throw new ArgumentException($"The bus type is not supported: {prod.BusType}", nameof(prod));

			return CreateBusDevice(domain, prod, name,
				delegate (BusDevice dev)
				{
					var zbDev = new ZigbeeDevice
					{
						Address = address,
						DeviceId = dev.Id
					};
					zbDev.Save();
				});
		}

		/// <summary>
		/// Create a new Extension device inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The catalog product of the device</param>
		/// <param name="name">The name of the new device</param>
		/// <param name="master">The master device</param>
		/// <param name="proc">The optional activation processor</param>
		/// <returns>The new BusDevice</returns>
		public static BusDevice CreateExtensionDevice(this Domain domain, CatalogProduct prod, string name, BusDevice master, ActivationProcessor proc = null)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			if (master == null)
				throw new ArgumentNullException(nameof(master));
			if (prod.BusType != BusType.Extension)
				throw new ArgumentException($"The bus type is not supported: {prod.BusType}", nameof(prod));

			// Extensions fill positions 1..max. Example: with 2 existing, the new one gets
			// position 3; when the count reaches the maximum, creation throws.
			var maxCount = OptimusDesigner.GetMaxExtensionsCount(master);
			var extensionsCount = OptimusDesigner.GetExtensions(master).Count;
			if (extensionsCount >= maxCount)
				throw new InvalidOperationException($"The master {prod.ProductId} supports only {maxCount} extensions");
			return CreateBusDevice(domain, prod, name,
				delegate (BusDevice dev)
				{
					var extDev = new ExtensionDevice
					{
						MasterId = master.Id,
						DeviceId = dev.Id,
						Position = extensionsCount + 1
					};
					extDev.Save();
					// The master's slot is activated in the same transaction as the extension
					// record.
					OptimusDesigner.SetExtensionActivation(master, extDev.Position, OptimusDesigner.GetExtensionType(prod), true, proc);
				});
		}

		/// <summary>
		/// Create a new C-Bus device inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The catalog product of the device</param>
		/// <param name="name">The name of the new device</param>
		/// <param name="network">The fieldbus ni wich is connected the device</param>
		/// <param name="address">The address of the device</param>
		/// <returns>The new BusDevice</returns>
		public static BusDevice CreateCBusDevice(this Domain domain, CatalogProduct prod, string name, CBusNetwork network, int? address = null)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			if (prod.BusType != BusType.CBus)
				throw new ArgumentException($"The bus type is not supported: {prod.BusType}", nameof(prod));

			return CreateBusDevice(domain, prod, name,
				delegate (BusDevice dev)
				{
					var cbusDev = new CBusDevice();
					if (address != null)
					{
						cbusDev.Address = address;
					}
					else
					{
						var addr = CBusDesigner.GetFreeDeviceAddress();
						// A free-address result of 255 is stored as no address (null).
						cbusDev.Address = addr == 255 ? (int?)null : addr;
					}
					cbusDev.Network = network;
					cbusDev.DeviceId = dev.Id;
					cbusDev.Save();
				});
		}

		/// <summary>
		/// Create a new BusDevice inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The catalog product of the device</param>
		/// <param name="name">The name of the new device</param>
		/// <returns>The new BusDevice</returns>
		public static BusDevice CreateBusDevice(this Domain domain, CatalogProduct prod, string name)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			// These bus types need a physical record and are rejected here. They have dedicated
			// creation functions.
			if (prod.BusType == BusType.SMode || prod.BusType == BusType.Tp1PowerSupply || prod.BusType == BusType.Modbus 
			                                  || prod.BusType == BusType.CBus || prod.BusType == BusType.Extension || prod.BusType == BusType.Zigbee)
				throw new ArgumentException($"The bus type is not supported (use the dedicated creation function): {prod.BusType}", nameof(prod));

			return CreateBusDevice(domain, prod, name, null);
		}

		private static BusDevice CreateBusDevice(Domain domain, CatalogProduct prod, string name, Action<BusDevice> createPhysicalDevice)
		{
			Db.BeginTrans();
			try
			{
				var dev = new BusDevice
				{
					Name = name,
				};
				BusDeviceDesigner.ApplyDefinition(dev, prod);
				domain.AddDevice(dev);
				createPhysicalDevice?.Invoke(dev);
				Db.CommitTrans();
				return dev;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Create a new Power Device inside a domain
		/// </summary>
		/// <param name="domain">The domain in which the device will be added</param>
		/// <param name="prod">The product relative to the device</param>
		/// <param name="name">The name of the new device</param>
		/// <returns>The new PowerDevice</returns>
		public static PowerDevice CreatePowerDevice(this Domain domain, Product prod, string name)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (prod == null)
				throw new ArgumentNullException(nameof(prod));
			Db.BeginTrans();
			try
			{
				var dev = new PowerDevice
				{
					Name = name,
				};
				PowerDesigner.ApplyDefinition(dev, prod);
				domain.AddDevice(dev);
				Db.CommitTrans();
				return dev;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Delete a device linked to the domain
		/// </summary>
		/// <param name="source">The domain containing the source</param>
		/// <param name="device">The device to delete</param>
		/// <param name="deleteEmptyLink">If true, delete empty links</param>
		/// <returns>The list of deleted devices</returns>
		public static IReadOnlyCollection<AbstractDevice> DeleteDevice(this Domain source, AbstractDevice device, bool deleteEmptyLink = true)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (device == null)
				throw new ArgumentNullException(nameof(device));

			Db.BeginTrans();
			try
			{
				var devices = new List<AbstractDevice> { device };
				if (device is BusDevice busDevice && busDevice.BusType == BusType.Extension)
				{
					var physicalDevice = (ExtensionDevice)busDevice.PhysicalDevice;
					var master = new BusDevice();
					master.LoadFromId(physicalDevice.MasterId);
					var count = OptimusDesigner.GetExtensions(master).Count;
					// Only the last extension of a master can be deleted. This keeps positions
					// contiguous from 1. Example: with 3 extensions, deleting position 2 throws.
					if (physicalDevice.Position < count)
						throw new InvalidOperationException($"The extension {device.Id} at position {physicalDevice.Position} is not the last extension of its master. It cannot be deleted.");
					// The freed slot is deactivated on the master. No links of the extension are
					// touched in this branch.
					OptimusDesigner.SetExtensionActivation(master, physicalDevice.Position, OptimusDesigner.GetExtensionType(busDevice), false, null);
				}
				else
				{
					foreach (var function in device.GetFunctions())
					{
						foreach (var oldLink in function.GetLinks())
						{
							AbstractLinkMember oldLinkMember = null;
							switch (function.FunctionType)
							{
								case FunctionType.Bus:
									oldLinkMember = new BusLinkMember();
									break;
								case FunctionType.Power:
									oldLinkMember = new PowerLinkMember();
									break;
							}
							oldLinkMember.Function = function;

							LinkDesigner.DeleteMember(oldLink, oldLinkMember, deleteEmptyLink);
						}
					}

					foreach (var link in InstallationDesigner.GetLinksElec(device.GetFunctions()))
					{
						LinkElecDesigner.DeleteLinkElec(link);
					}

					if (device.Domain.DomainType == DomainType.Panel)
					{
						PanelDesigner.DisconnectDevice(device);
					}

					if (device is BusDevice dev)
					{
						if (OptimusDesigner.IsOptimusMaster(dev))
						{
							// A master's extensions are removed along with it and reported in the
							// returned list.
							foreach (var ext in OptimusDesigner.GetExtensions(dev))
							{
								source.RemoveDevice(ext);
								devices.Add(ext);
							}
						}

						var requiredCatalogProducts = BusDeviceDesigner.GetRequiredAutoDevices(dev);
						var autoDevices = new List<BusDevice>();
						if (requiredCatalogProducts.Count > 0)
						{
							// Candidates are all bus devices with an id above the deleted device,
							// in ascending order. For each required product, the first such device
							// of that product, by id, is taken as its auto device.
							var select = "Select DEV_ID ";
							select += " from BUS_DEVICE ";
							select += " Where DEV_ID > " + device.Id.ToString();
							select += " order by DEV_ID asc";
							using (var rs = Db.Forward(select, false))
							{
								while (!rs.EOF)
								{
									var autoDevice = new BusDevice();

									autoDevice.LoadFromId(rs.Int("DEV_ID", 0));
									autoDevices.Add(autoDevice);

									rs.MoveNext();
								}
							}

							// Each required product deletes at most one device. The matched device
							// is dropped from the candidates, so a product required twice deletes
							// two distinct devices. The loop breaks right after removing, so the
							// collection is not enumerated after the change.
							foreach (var catalogProduct in requiredCatalogProducts)
							{
								foreach (var autoDevice in autoDevices)
								{
									if (catalogProduct.Id == autoDevice.CatalogProduct.Id)
									{
										// Deletion recurses through the auto device's own domain,
										// and everything it deletes is added to the result.
										var deletedDevices = autoDevice.Domain.DeleteDevice(autoDevice, true);
										devices.AddRange(deletedDevices);
										autoDevices.Remove(autoDevice);
										break;
									}
								}
							}
						}
					}
				}

				// The device itself is removed last, after its links, panel connection and
				// dependents. The returned list always starts with it.
				source.RemoveDevice(device);
				Db.CommitTrans();
				return devices;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}
		#endregion

		#region Copy/paste domains methodes...

		/// <summary>
		/// Get panel id of the domain
		/// </summary>
		/// <param name="source">The domain to evaluate</param>
		/// <returns>Id of the panel, -1 if not exits</returns>
		public static int GetParentPanel(this Domain source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));

			var idPanel = -1;
			// A panel returns its own id. Otherwise the method walks up through the database until
			// a panel is found, and returns -1 when there is none.
			if (source.DomainType == DomainType.Panel)
			{
				return source.Id;
			}

			if (source.ParentId != null)
			{
				var select = "Select * ";
				select += " from DOMAINS ";
				select += " Where DOM_ID = " + source.ParentId.ToString();
				select += " order by DOM_NAME";
				using (var rs = Db.Forward(select, false))
				{
					if (!rs.EOF)
					{

						var pDom = new Domain();
						pDom.Load(rs);
						if (pDom.DomainType == DomainType.Panel)
						{
							idPanel = pDom.Id;
						}
						else
						{
							idPanel = GetParentPanel(pDom);
						}
					}
				}
			}

			return idPanel;
		}
		/// <summary>
		/// For each copied panel, every connector of the source panel is copied onto the new panel.
		/// Each created function whose source was connected to that source connector is then
		/// connected to the copied connector.
		/// </summary>
		private static void CreatePanelConnector(Dictionary<int, Domain> createdDomains, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			foreach (var item in createdDomains)
			{
				var dom = item.Value;
				var key = item.Key;
				if (dom.DomainType == DomainType.Panel)
				{
					// A stub holding only the copy's id stands for the new panel.
					var panelDest = new Domain
					{
						Id = key
					};
					foreach (var panelConn in dom.GetPanelConnectors())
					{
						var pCloned = panelConn.Copy(panelDest);
						pCloned.Save();

						var busFunctions = panelConn.GetBusFunctions();
						var powerFunction = panelConn.GetPowerDevices(false);
						foreach (var createdFunction in createdFunctions)
						{
							IEnumerable<IFunction> listFunctions = null;
							switch (createdFunction.Key.Type)
							{
								case FunctionType.Bus:
									listFunctions = busFunctions;
									break;
								case FunctionType.Power:
									listFunctions = powerFunction;
									break;
							}

							// Function types other than Bus and Power leave the list null and must
							// not reach this line.
							if (listFunctions.Any(f => f.Id == createdFunction.Key.SourceId))
							{
								PanelDesigner.CreateConnection(pCloned, createdFunction.Value, null);
							}
						}
					}
				}
			}
		}

		private static void UpdateMapObject(IReadOnlyDictionary<int, Domain> createdDomains, IReadOnlyDictionary<CreatedDeviceKey, AbstractDevice> createdDevices)
		{
			foreach (var item in createdDomains)
			{
				var dest = new Domain() { Id = item.Key };
				var src = item.Value;

				// Only floors carry a map image to copy.
				if (src.DomainType == DomainType.Floor)
				{
					var buffer = src.GetImage();
					if (buffer != null)
					{
						dest.SetImage(buffer);
					}
				}

				IReadOnlyCollection<AbstractDevice> devices = src.GetMappedDevices();
				foreach (var dev in devices)
				{
					AbstractDevice createdDev = null;
					// The scan does not stop at the first match; a device matches on source id and
					// type.
					foreach (var krp in createdDevices)
					{
						if (krp.Key.SourceId == dev.Id && krp.Key.Type == dev.DeviceType)
							createdDev = krp.Value;
					}

					AbstractDevice item2;
					if (createdDev != null)
						item2 = createdDev;
					else
						item2 = dev;
					if (item2 == null)
						continue;
					var oldMap = dev.GetMap(src);
					DeviceDesigner.SetMap(item2, dest, oldMap.X, oldMap.Y);
				}
			}
		}

		/// <summary>
		/// Power devices whose PanelId pointed at a source panel inside the copied tree are
		/// repointed to that panel's copy. Example: source panel 12 copied as 57 turns PanelId 12
		/// into 57. Devices pointing at panels outside the tree keep them.
		/// </summary>
		private static void UpdatePanelId(IReadOnlyDictionary<int, Domain> createdDomains, IEnumerable<AbstractDevice> createdDevices)
		{
			var containsPanel = false;
			foreach (var d in createdDomains.Values)
			{
				if (d.DomainType == DomainType.Panel)
				{
					containsPanel = true;
					break;
				}
			}

			// Nothing to repoint when no panel was copied.
			if (containsPanel)
			{
				foreach (var device in createdDevices)
				{
					if (device.DeviceType == DeviceType.Power)
					{
						var dev = (PowerDevice)device;
						var idPanel = dev.PanelId;
						if (idPanel != null)
						{
							foreach (var item in createdDomains)
							{
								if (item.Value.DomainType == DomainType.Panel)
								{
									idPanel = dev.PanelId;
									var sourcePanelId = item.Value.Id;
									if (idPanel == sourcePanelId && idPanel != null)
									{
										dev.PanelId = item.Key;
										DeviceDesigner.ModifyDevice(dev);
										break;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// For each copied power device whose source has panel connectors and connected functions,
		/// and whose first connected function lies in a panel: a new connector is created on the
		/// source's first connector's panel. The copied power device is connected to it, the bus
		/// function is duplicated on its own device, and the duplicate is connected too.
		/// </summary>
		private static void UpdatePowerDeviceWithFunctionConnected(IReadOnlyDictionary<CreatedDeviceKey, AbstractDevice> createdDevices)
		{
			foreach (var kp in createdDevices)
			{
				if (kp.Value.DeviceType == DeviceType.Power)
				{
					var oldDev = new PowerDevice();
					oldDev.LoadFromId(kp.Key.SourceId);

					var panelConnectors = oldDev.GetPanelConnectors();
					var functions = oldDev.GetConnectedFunctions();
					if (panelConnectors.Count > 0 && functions.Count > 0)
					{
						// The first connected function must be a BusFunction, otherwise the cast
						// throws.
						var busFunction = (BusFunction)functions.First();
						if (busFunction.Device.Domain.DomainType == DomainType.Panel)
						{
							var panelConnector = panelConnectors.First();
							var panelConnect = PanelDesigner.CreatePanelConnector(panelConnector.Domain);

							PanelDesigner.CreateConnection(panelConnect, (IFunction)kp.Value, null);

							var newFunct = busFunction.Copy(busFunction.Device);
							newFunct.Save();
							CopyBusFunctionParams(busFunction, newFunct);
							CopyBusFunctionAttributes(busFunction, newFunct);
							PanelDesigner.CreateConnection(panelConnect, newFunct, null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Item1 is true when source and destination share a building, and Item2 when they share a
		/// floor. A panel is judged by its parent's level: under a Building it acts as a floor,
		/// under a Floor as a zone, under a Zone or SubZone both flags are set. Building and
		/// SubZone sources leave both false.
		/// </summary>
		private static Tuple<bool, bool> DefineInvarianceDomain(Domain source, Domain destination)
		{
			var invariancyBldFlr = false;
			var invariancyFlrZone = false;
			var type = DomainType.None;

			if (source.DomainType == DomainType.Panel)
			{
				var parent = source.Parent;
				switch (parent.DomainType)
				{
					case DomainType.Building:
						type = DomainType.Floor;
						break;
					case DomainType.Floor:
						type = DomainType.Zone;
						break;
					case DomainType.Zone:
					case DomainType.SubZone:
						invariancyFlrZone = true;
						invariancyBldFlr = true;
						break;
				}
			}
			else
			{
				type = source.DomainType;
			}

			switch (type)
			{
				case DomainType.Floor:
					// Both domains need a building above them, otherwise this throws.
					if (source.GetUpper(DomainType.Building).Id == destination.GetUpper(DomainType.Building).Id)
						invariancyBldFlr = true;
					break;

				case DomainType.Zone:
					var sFloor = source.GetUpper(DomainType.Floor);
					var dFloor = destination.GetUpper(DomainType.Floor);
					// Same floor implies same building, so both flags are set.
					if (sFloor != null && dFloor != null && sFloor.Id == dFloor.Id)
					{
						invariancyFlrZone = true;
						invariancyBldFlr = true;
					}
					else if (source.GetUpper(DomainType.Building).Id == destination.GetUpper(DomainType.Building).Id)
					{
						invariancyBldFlr = true;
					}
					break;
			}

			return new Tuple<bool, bool>(invariancyBldFlr, invariancyFlrZone);
		}
		/// <summary>
		/// A link is duplicated unless one of its invariant functions forbids it. Installation
		/// invariance always does. Building invariance does when the copy stays in the same
		/// building, and Floor invariance when it stays on the same floor. A link with no invariant
		/// function is always duplicated.
		/// </summary>
		private static bool IsLinkCreated(Link link, bool invarianceBuildLink, bool invarianceFloorLink)
		{
			var invariancyLink = link.GetInvariantFunctions();
			var isLinkCreated = true;
			if (invariancyLink.Count > 0)
			{
				foreach (var funcInv in invariancyLink)
				{
					if (funcInv.Invariance == FunctionInvariance.Installation)
					{
						isLinkCreated = false;
					}
					else if (invarianceBuildLink && funcInv.Invariance == FunctionInvariance.Building)
					{
						isLinkCreated = false;
					}
					else if (invarianceFloorLink && funcInv.Invariance == FunctionInvariance.Floor)
					{
						isLinkCreated = false;
					}
				}
			}
			return isLinkCreated;
		}

		private static void CopyMemberInLink(Link sourceLink, Link createdLink, IReadOnlyDictionary<CreatedFunctionKey, IFunction> sourceFunctions, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			foreach (var item2 in createdFunctions)
			{
				// The key is rebuilt from the created function's id and type. This only finds the
				// entry when the copy's FunctionType equals the source's type stored in the key.
				var oldFunction = sourceFunctions[new CreatedFunctionKey(item2.Key.SourceId, item2.Value.Id, item2.Value.FunctionType)];
				var oldMember = sourceLink.GetMember(oldFunction);
				if (oldMember != null)
				{
					// The member read from the source link is reused with its Function repointed
					// to the copy, so the member's other settings carry over to the new
					// membership.
					oldMember.Function = item2.Value;
					LinkDesigner.AddConnectionMember(createdLink, oldMember, true);
				}
			}
		}
		private static void UpdateLinks(Domain source, Domain destination, IReadOnlyDictionary<int, Domain> createdDomains, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var invariance = DefineInvarianceDomain(source, destination);
			var invarianceBuildLink = invariance.Item1;
			var invarianceFloorLink = invariance.Item2;
			var sourceFunctions = GetSourceFunctions(createdFunctions);
			foreach (var item in InstallationDesigner.GetLinks(source.Installation, sourceFunctions.Values, false, false, false))
			{
				var isLinkCreated = IsLinkCreated(item, invarianceBuildLink, invarianceFloorLink);
				Link createdLink;
				if (isLinkCreated)
				{
					createdLink = item.Copy();

					//Add link in porper domain
					var domLnk = GetNewDomainLink(item, createdFunctions);
					// The duplicated link is placed in the domain chosen by GetNewDomainLink.
					domLnk.AddLink(createdLink);
					UpdateLinkMapObject(item, createdLink, createdDomains);
				}
				else
				{
					// When the link is not duplicated, the copied functions join the original link
					// as extra members.
					createdLink = item;
					UpdateLinkMapObject(item, createdLink, createdDomains);
				}

				//Add member to Link
				CopyMemberInLink(item, createdLink, sourceFunctions, createdFunctions);

				//Delete empty link
				LinkDesigner.DeleteEmptyLink(createdLink);
			}
		}
		/// <summary>
		/// Prefers the domain of a copied sensor or functional function, then of any copied
		/// function, and falls back to the original link's domain.
		/// </summary>
		private static Domain GetNewDomainLink(Link link, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var funcs = link.GetFunctions();
			foreach (var func in funcs.Where(f => f.Direction == FunctionDirection.Sensor ||
			f.Direction == FunctionDirection.Functional))
			{
				var pasteFunc = createdFunctions.Where(kvp => kvp.Key.SourceId == func.Id && kvp.Key.Type == func.FunctionType)
												.Select(kvp => kvp.Value).FirstOrDefault();
				if (pasteFunc != null) return pasteFunc.Device.Domain;
			}
			foreach (var func in funcs)
			{
				var pasteFunc = createdFunctions.Where(kvp => kvp.Key.SourceId == func.Id && kvp.Key.Type == func.FunctionType)
												.Select(kvp => kvp.Value).FirstOrDefault();
				if (pasteFunc != null) return pasteFunc.Device.Domain;
			}
			return link.Domain;
		}
		private static void UpdateLinkMapObject(Link source, Link destination, IReadOnlyDictionary<int, Domain> createdDomains)
		{
			// Only map entries on domains inside the copied tree are reproduced, placed on the
			// matching copy.
			using (var rsrc = Db.Forward("select DOM_ID, MAP_LEFT, MAP_TOP, MAP_COLOR, MAP_VISIBLE from LINK_MAP where LINK_ID = " + source.Id.ToString(), false))
			{
				while (!rsrc.EOF)
				{
					var newDom = GetCreatedDomain(rsrc.Int("DOM_ID", 0), createdDomains);
					if (newDom != null)
					{
						LinkDesigner.SetMap(destination, newDom, rsrc.Double("MAP_LEFT", 0), rsrc.Double("MAP_TOP", 0), rsrc.Bool("MAP_VISIBLE", false), null);
						LinkDesigner.SetColor(destination, newDom, rsrc.Int("MAP_COLOR", 0));
					}
					rsrc.MoveNext();
				}
			}
		}

		/// <summary>
		/// Only electrical links with exactly two functions are recreated. Each end is replaced by
		/// its copy when there is one. Example: A copied, B external gives A'–B; both copied gives
		/// A'–B'. The original link stays.
		/// </summary>
		private static void UpdateLinkElec(IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var lstFunctions = GetSourceFunctions(createdFunctions);
			var lstLinkElec = InstallationDesigner.GetLinksElec(lstFunctions.Values);
			foreach (var link in lstLinkElec)
			{
				var functions = link.GetFunctions();
				if (functions.Count == 2)
				{
					var source = functions.First();
					var pastFunction = GetCreatedFunction(source, createdFunctions);
					if (pastFunction == null)
						pastFunction = source;

					source = functions.Last();
					var pastFunction2 = GetCreatedFunction(source, createdFunctions);
					if (pastFunction2 == null)
						pastFunction2 = source;

					LinkElecDesigner.CreateLinkElec(pastFunction, pastFunction2);
				}
			}
		}
		private static IFunction GetCreatedFunction(IFunction source, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			foreach (var item in createdFunctions)
			{
				var newFunct = item.Value;
				if (source.FunctionType == newFunct.FunctionType && source.Id == item.Key.SourceId)
					return newFunct;
			}

			return null;
		}

		/// <summary>
		/// Builds id-only stubs of the source functions under the same keys. A power function is
		/// represented by a PowerDevice, since the power device is itself the function. Any other
		/// type maps to null.
		/// </summary>
		private static IReadOnlyDictionary<CreatedFunctionKey, IFunction> GetSourceFunctions(IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var _lstFunctions = new Dictionary<CreatedFunctionKey, IFunction>();
			foreach (var funcKey in createdFunctions)
			{
				var func = funcKey.Value;
				IFunction oldFunction = null;
				switch (func.FunctionType)
				{
					case FunctionType.Bus:
						oldFunction = new BusFunction
						{
							Id = funcKey.Key.SourceId
						};
						break;
					case FunctionType.Power:
						oldFunction = new PowerDevice
						{
							Id = funcKey.Key.SourceId
						};
						break;
				}
				_lstFunctions.Add(funcKey.Key, oldFunction);
			}

			return _lstFunctions;
		}

		/// <summary>
		/// Returns an id-only stub of the copy for a source domain id, or null when that domain was
		/// not copied.
		/// </summary>
		private static Domain GetCreatedDomain(int source, IReadOnlyDictionary<int, Domain> createdDomains)
		{
			foreach (var newDom in createdDomains)
			{
				var dom = newDom.Value;
				if (dom.Id == source)
				{
					return new Domain()
					{
						Id = newDom.Key
					};
				}
			}

			return null;
		}

		private static AbstractLinkElecMember CreateLinkElecMember(LinkElec link, IFunction func)
		{
			AbstractLinkElecMember linkMember = null;
			switch (func.FunctionType)
			{
				case FunctionType.Bus:
					linkMember = new BusLinkElecMember();
					break;
				case FunctionType.Power:
					linkMember = new PowerLinkElecMember();
					break;
			}
			linkMember.Link = link;
			linkMember.Function = func;
			return linkMember;
		}

		/// <summary>
		/// Copies the domain with all children recursively to the destination domain.
		/// </summary>
		/// <param name="domain">Selected domain.</param>
		/// <param name="destination">The destination domain.</param>
		public static Domain CopyTo(this Domain domain, Domain destination)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (destination == null)
				throw new ArgumentNullException(nameof(destination));

			//Indicates what to copy
			var lstParam = new string[18];
			lstParam[0] = "1"; //GEOGRAPHIQUE by definition (domain)

			//Copy the data and return the new node
			Db.BeginTrans();
			try
			{
				// The whole copy runs in one transaction, so any failure leaves no partial tree.
				var child = CopyDomainGeographic(domain, destination, lstParam);
				Db.CommitTrans();
				return child;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Determine if models can be copy
		/// </summary>
		/// <param name="domain">Selected model.</param>
		/// <param name="destination">Destination model selected.</param>
		public static bool CanCopyTo(this Domain domain, Domain destination)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (destination == null)
				throw new ArgumentNullException(nameof(destination));
			return domain.GetMoveAction(destination) != MoveDomainAction.None;
		}
		private static Domain CopyDomainGeographic(Domain source, Domain destination, string[] param)
		{
			Domain root = null;
			try
			{
				int[] copyParams = new int[6];
				var createdDomains = new Dictionary<int, Domain>();
				var createdDevices = new Dictionary<CreatedDeviceKey, AbstractDevice>();
				var createdFunctions = new Dictionary<CreatedFunctionKey, IFunction>();

				copyParams[0] = 1;
				if (source.DomainType == DomainType.Building)
				{
					copyParams[1] = 0;
					copyParams[2] = 0;
					copyParams[3] = 0;
					copyParams[4] = 0;
				}
				if (root == null)
					root = destination;
				// The tree, devices and functions are all created first. The later steps need the
				// complete dictionaries, because links, maps and panel connections can point
				// anywhere in the copied tree.
				var child = CreateDomain(root, source, createdDomains, createdDevices, createdFunctions, param, copyParams);
				root = child;

				UpdateMapObject(createdDomains, createdDevices);
				UpdateLinkElec(createdFunctions);
				UpdatePanelId(createdDomains, createdDevices.Values);
				CreatePanelConnector(createdDomains, createdFunctions);
				// Links are handled last, once every function copy exists.
				UpdateLinks(source, destination, createdDomains, createdFunctions);
				return child;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// A building copy is inserted through the installation at the destination. Other domains
		/// go in as a child of the destination, or as its sibling when a child is not allowed.
		/// </summary>
		private static Domain CreateDomain(Domain destination, Domain source, IDictionary<int, Domain> createdDomains, Dictionary<CreatedDeviceKey, AbstractDevice> createdDevices, Dictionary<CreatedFunctionKey, IFunction> createdFunctions, string[] param, int[] copyParams)
		{
			var retour = source.Copy();
			if (source.DomainType == DomainType.Building)
			{
				InstallationDesigner.InsertDomain(source.Installation, retour, destination);
			}
			else
			{
				InsertDomain(destination, retour);
			}
			// The dictionary is keyed by the new copy's id and holds the source domain as value.
			// Every later step relies on this: the key is the destination, the value is where data
			// is read from.
			createdDomains.Add(retour.Id, source);
			// Devices are copied before the children, so each domain's devices are registered
			// before descending.
			CopyDomainDevices(source, retour, createdDevices, createdFunctions);

			//Create children
			foreach (var child in source.GetChildren())
			{
				// Skips any child whose id is already a key, meaning it is a copy made in this
				// run. This happens when the destination lies inside the source: the fresh copy
				// then shows up among the source's children and would otherwise be copied again.
				if (!createdDomains.ContainsKey(child.Id))
					CreateDomain(retour, child, createdDomains, createdDevices, createdFunctions, param, copyParams);
			}
			return retour;
		}

		/// <summary>
		/// Copies a bus device to require domain.
		/// </summary>
		/// <param name="domain">Domain that contain the device</param>
		/// <param name="device">Device to be copied</param>
		public static BusDevice CopyBusDevice(this Domain domain, BusDevice device)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));

			if (device.BusType == BusType.SMode || device.BusType == BusType.Tp1PowerSupply || device.BusType == BusType.Modbus
												|| device.BusType == BusType.CBus || device.BusType == BusType.Extension || device.BusType == BusType.Zigbee)
				throw new ArgumentException($"The bus type is not supported (use the dedicated copy function): {device.BusType}", nameof(device));

			//Copy the data and return the new node
			Db.BeginTrans();
			try
			{
				var retour = CopyBusDevice(domain, device, null, null);
				Db.CommitTrans();
				return retour;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copies a bus device to require domain.
		/// </summary>
		/// <param name="domain">Domain that contain the device</param>
		/// <param name="device">Device to be copied</param>
		/// <param name="line">The new line</param>
		/// <param name="segment">The new segment</param>
		public static BusDevice CopyKnxDevice(this Domain domain, BusDevice device, Line line, int segment)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));
			if (device.BusType != BusType.SMode && device.BusType != BusType.Tp1PowerSupply)
				throw new ArgumentException($"Invalid bus type: {device.BusType}", nameof(device));

			//Copy the data and return the new node
			Db.BeginTrans();
			try
			{
				var retour = CopyBusDevice(domain, device, null, null);
				CopyKnxPhysicalDevice(device, retour, line, segment);
				Db.CommitTrans();
				return retour;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copies a Modbus device to require domain.
		/// </summary>
		/// <param name="domain">Domain that contain the device</param>
		/// <param name="device">Device to be copied</param>
		public static BusDevice CopyModbusDevice(this Domain domain, BusDevice device)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));
			if (device.BusType != BusType.Modbus)
				throw new ArgumentException($"Invalid bus type: {device.BusType}", nameof(device));

			Db.BeginTrans();
			try
			{
				var retour = CopyBusDevice(domain, device, null, null);
				CopyModbusPhysicalDevice(device, retour);
				Db.CommitTrans();
				return retour;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copies a C-BUS device to require domain.
		/// </summary>
		/// <param name="domain">Domain that contain the device</param>
		/// <param name="device">Device to be copied</param>
		public static BusDevice CopyCBusDevice(this Domain domain, BusDevice device)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));
			if (device.BusType != BusType.CBus)
				throw new ArgumentException($"Invalid bus type: {device.BusType}", nameof(device));

			Db.BeginTrans();
			try
			{
				var retour = CopyBusDevice(domain, device, null, null);
				CopyCBusPhysicalDevice(device, retour);
				Db.CommitTrans();
				return retour;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copies a Zigbee device to require domain.
		/// </summary>
		/// <param name="domain">Domain that contain the device</param>
		/// <param name="device">Device to be copied</param>
		public static BusDevice CopyZigbeeDevice(this Domain domain, BusDevice device)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));
			if (device.BusType != BusType.Zigbee)
				throw new ArgumentException($"Invalid bus type: {device.BusType}", nameof(device));

			Db.BeginTrans();
			try
			{
				var retour = CopyBusDevice(domain, device, null, null);
				CopyZigbeePhysicalDevice(device, retour);
				Db.CommitTrans();
				return retour;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copies a power device to require domain.
		/// </summary>
		/// <param name="domain">Domain that contain the device</param>
		/// <param name="device">Device to be copied</param>
		public static PowerDevice CopyPowerDevice(this Domain domain, PowerDevice device)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			if (device == null)
				throw new ArgumentNullException(nameof(device));
			if (device.DeviceType != DeviceType.Power)
				throw new ArgumentException($"Invalid device type: {device.DeviceType}", nameof(device));

			//Copy the data and return the new node
			Db.BeginTrans();
			try
			{
				var retour = CopyPowerDevice(domain, device, null, null);
				Db.CommitTrans();
				return retour;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}
		private static AbstractDevice CopyDevice(Domain domain, AbstractDevice device, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices, IDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			Db.BeginTrans();
			try
			{
				AbstractDevice copy = null;
				switch (device.DeviceType)
				{
					case DeviceType.Bus:
						copy = CopyBusDevice(domain, (BusDevice)device, createdDevices, createdFunctions);
						break;
					case DeviceType.Power:
						copy = CopyPowerDevice(domain, (PowerDevice)device, createdDevices, createdFunctions);
						break;
					default:
						throw new NotSupportedException($"The device type {device.DeviceType} is not supported");
				}
				Db.CommitTrans();
				return copy;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		private static void CopyDomainDevices(Domain source, Domain destination, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices, IDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var createdDevicesList = new Dictionary<int, int>();
			// Devices are ordered by id so that a master is copied before its extensions. This
			// holds when each extension has a higher id than its master.
			foreach (var device in source.GetDevices().OrderBy(a => a.Id))
			{
				var retour = CopyDevice(destination, device, createdDevices, createdFunctions);

				if (device is BusDevice)
				{
					var busDevice = (BusDevice)device;
					if (OptimusDesigner.IsOptimusMaster(busDevice))
					{
						createdDevicesList.Add(busDevice.Id, retour.Id);
					}

					if (BusDeviceDesigner.IsUsingKnxLine(busDevice))
					{
						CopyKnxPhysicalDevice(busDevice, (BusDevice)retour, null, 0);
					}
					else if (busDevice.BusType == BusType.Modbus)
					{
						CopyModbusPhysicalDevice(busDevice, (BusDevice)retour);
					}
					else if (busDevice.BusType == BusType.Zigbee)
					{
						CopyZigbeePhysicalDevice(busDevice, (BusDevice)retour);
					}

					else if (busDevice.BusType == BusType.CBus)
					{
						CopyCBusPhysicalDevice(busDevice, (BusDevice)retour);
					}
					else if (busDevice.BusType == BusType.Extension)
					{
						var ext = (ExtensionDevice)busDevice.PhysicalDevice;
						// The master must have been copied earlier in this same domain. The map is
						// local to one domain, so an extension whose master lives elsewhere throws
						// KeyNotFoundException here.
						var masterId = createdDevicesList[ext.MasterId];
						CopyExtensionPhysicalDevice(busDevice, (BusDevice)retour, masterId);
					}
				}
			}
		}

		private static PowerDevice CopyPowerDevice(Domain domain, PowerDevice source, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices = null, IDictionary<CreatedFunctionKey, IFunction> createdFunctions = null)
		{
			var copy = source.Copy();
			// Placed through MoveDevice, so a bus-only panel disconnect never applies to this
			// power device.
			domain.MoveDevice(copy);

			CopyPowerDeviceParams(source, copy);
			CopyPowerDeviceAttributes(source, copy);


			var processor = new ActivationProcessor(copy);
			processor.ComputeActivation(false);
			processor.Commit();

			if (createdDevices != null)
			{
				createdDevices.Add(new CreatedDeviceKey(source, copy), copy);
				// A power device is registered both as a device and as its own function.
				createdFunctions.Add(new CreatedFunctionKey(source, copy), copy);
			}

			return copy;
		}

		private static BusDevice CopyBusDevice(Domain domain, BusDevice source, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices, IDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var copy = source.Copy();
			// Added first so the copy has an id before params, attributes, widgets and functions
			// reference it. It is also registered before its functions.
			domain.AddDevice(copy);

			if (createdDevices != null)
			{
				createdDevices.Add(new CreatedDeviceKey(source, copy), copy);
			}

			CopyBusDeviceParams(source, copy);
			CopyBusDeviceAttributes(source, copy);
			CopyWidgets(source, copy);
			CopyBusFunctions(source, copy, createdFunctions);

			// Activation is computed after params and functions exist.
			var processor = new ActivationProcessor(copy);
			processor.ComputeActivation(false);
			processor.Commit();

			return copy;
		}

		private static void CopyKnxPhysicalDevice(BusDevice source, BusDevice copy, Line line, int segment)
		{
			switch (source.BusType)
			{
				case BusType.SMode:
					var sModeDev = (SModeDevice)source.PhysicalDevice;
					sModeDev = sModeDev.Copy();
					sModeDev.DeviceId = copy.Id;
					// A null line keeps the source's line and segment. The segment is only applied
					// together with a line.
					if (line != null)
					{
						sModeDev.Line = line;
						sModeDev.Segment = segment;
					}
					// Dummy devices always get Ia 300. Others get a fresh free address on the
					// line, never the source's.
					if (BusDeviceDesigner.IsDummy(copy))
					{
						sModeDev.Ia = 300;
					}
					else
					{
						sModeDev.Ia = SModeDeviceDesigner.GetFreeAddress(sModeDev.LineId, 254);
					}
					sModeDev.Save();
					break;
				case BusType.Tp1PowerSupply:
					var psDev = (Tp1PowerSupplyDevice)source.PhysicalDevice;
					psDev = psDev.Copy();
					psDev.DeviceId = copy.Id;
					if (line != null)
					{
						psDev.Line = line;
						psDev.Segment = segment;
					}
					psDev.Save();
					break;
			}
		}

		private static void CopyModbusPhysicalDevice(BusDevice source, BusDevice copy)
		{
			var mbDev = (ModbusDevice)source.PhysicalDevice;
			mbDev = mbDev.Copy();
			mbDev.DeviceId = copy.Id;
			// The copy gets a fresh free address instead of the source's.
			mbDev.Address = ModbusDeviceDesigner.GetFreeAddress();
			mbDev.Save();
		}

		private static void CopyExtensionPhysicalDevice(BusDevice source, BusDevice copy, int masterCopy)
		{
			var extDev = (ExtensionDevice)source.PhysicalDevice;
			extDev = extDev.Copy();
			extDev.DeviceId = copy.Id;
			// The position is kept from the source, and the master is switched to the master's
			// copy.
			extDev.MasterId = masterCopy;
			extDev.Save();
		}

		private static void CopyCBusPhysicalDevice(BusDevice source, BusDevice copy)
		{
			var cbDev = (CBusDevice)source.PhysicalDevice;
			cbDev = cbDev.Copy();
			cbDev.DeviceId = copy.Id;
			// The copy gets a fresh free address instead of the source's.
			cbDev.Address = CBusDesigner.GetFreeDeviceAddress();
			cbDev.Save();
		}

		private static void CopyZigbeePhysicalDevice(BusDevice source, BusDevice copy)
		{
			var zbDev = (ZigbeeDevice)source.PhysicalDevice;
			// The Zigbee address is kept as copied from the source.
			zbDev = zbDev.Copy();
			zbDev.DeviceId = copy.Id;
			zbDev.Save();
		}

		private static void CopyBusFunctions(BusDevice source, BusDevice destination, IDictionary<CreatedFunctionKey, IFunction> createdFunctions = null)
		{
			foreach (var busFunc in source.GetAllFunctions())
			{
				var copy = busFunc.Copy(destination);
				copy.Save();

				CopyBusFunctionParams(busFunc, copy);
				CopyBusFunctionAttributes(busFunc, copy);
				CopyWidgets(busFunc, copy);
				if (createdFunctions != null)
				{
					createdFunctions.Add(new CreatedFunctionKey(busFunc, copy), copy);
				}
			}
		}

		private static void CopyBusFunctionParams(BusFunction source, BusFunction destination)
		{
			using (var forward = Db.Forward("select * from BUS_FUNCTION_PARAM where FN_ID = " + source.Id.ToString(), false))
			using (var rs = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_PARAM where 1 = 0"))
			{
				while (!forward.EOF)
				{
					rs.AddNew();
					rs["PRMD_ID"] = forward.String("PRMD_ID");
					rs["PRM_VALUE"] = forward.String("PRM_VALUE");
					rs["PRM_ACTIVE"] = forward.Bool("PRM_ACTIVE", false);
					// Rows are copied as they are, with only the owner id replaced.
					rs["FN_ID"] = destination.Id;
					rs.Update();
					forward.MoveNext();
				}
			}
		}

		private static void CopyBusFunctionAttributes(BusFunction source, BusFunction destination)
		{
			using (var forward = Db.Forward("select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = " + source.Id.ToString(), false))
			using (var rs = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_ATTRIBUTE where 1 = 0"))
			{
				while (!forward.EOF)
				{
					rs.AddNew();
					rs["ATTRD_ID"] = forward.String("ATTRD_ID");
					rs["ATTR_VALUE"] = forward.String("ATTR_VALUE");
					rs["ATTR_ACTIVE"] = forward.Bool("ATTR_ACTIVE", false);
					rs["FN_ID"] = destination.Id;
					rs.Update();
					forward.MoveNext();
				}
			}
		}

		private static void CopyWidgets(IWithWidgetGroups source, IWithWidgetGroups dest)
		{
			foreach (var wgPrm in source.GetSelectedWidgetGroups(SupervisionType.None, false))
			{
				var wg = WidgetGroupDesigner.CreateWidgetGroup(dest, wgPrm.WidgetGroup.Def);
				WidgetGroupDesigner.SetActive(wg, wgPrm.IsActive);
				wg.WidgetTypeId = wgPrm.WidgetTypeId;

				wg.Save();
				foreach (var param in wgPrm.GetParameters())
				{
					// The new group must expose every parameter definition of the source group;
					// First throws otherwise.
					var wPar = wg.GetParameters().First(p => p.Definition.Id == param.Definition.Id);
					wPar.Value = param.Value;
					wPar.Save();
				}
			}
		}

		private static void CopyBusDeviceParams(BusDevice source, BusDevice destination)
		{
			using (var forward = Db.Forward("select * from BUS_DEVICE_PARAM where DEV_ID = " + source.Id.ToString(), false))
			using (var rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_PARAM where 1 = 0"))
			{
				while (!forward.EOF)
				{
					rs.AddNew();
					rs["PRMD_ID"] = forward.String("PRMD_ID");
					rs["PRM_VALUE"] = forward.String("PRM_VALUE");
					rs["PRM_ACTIVE"] = forward.Bool("PRM_ACTIVE", false);
					rs["DEV_ID"] = destination.Id;
					rs.Update();
					forward.MoveNext();
				}
			}
		}

		private static void CopyBusDeviceAttributes(BusDevice source, BusDevice destination)
		{
			using (var forward = Db.Forward("select * from BUS_DEVICE_ATTRIBUTE where DEV_ID = " + source.Id.ToString(), false))
			using (var rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_ATTRIBUTE where 1 = 0"))
			{
				while (!forward.EOF)
				{
					rs.AddNew();
					rs["ATTRD_ID"] = forward.String("ATTRD_ID");
					rs["ATTR_VALUE"] = forward.String("ATTR_VALUE");
					rs["ATTR_ACTIVE"] = forward.Bool("ATTR_ACTIVE", false);
					rs["DEV_ID"] = destination.Id;
					rs.Update();
					forward.MoveNext();
				}
			}
		}

		private static void CopyPowerDeviceParams(PowerDevice source, PowerDevice destination)
		{
			// Power device params are keyed by FN_ID and hold the device id, as the power device
			// is its own function.
			using (var forward = Db.Forward("select * from POWER_DEVICE_PARAM where FN_ID = " + source.Id.ToString(), false))
			using (var rs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_PARAM where 1 = 0"))
			{
				while (!forward.EOF)
				{
					rs.AddNew();
					rs["PRMD_ID"] = forward.String("PRMD_ID");
					rs["PRM_VALUE"] = forward.String("PRM_VALUE");
					rs["PRM_ACTIVE"] = forward.Bool("PRM_ACTIVE", false);
					rs["FN_ID"] = destination.Id;
					rs.Update();
					forward.MoveNext();
				}
			}
		}

		private static void CopyPowerDeviceAttributes(PowerDevice source, PowerDevice destination)
		{
			using (var forward = Db.Forward("select * from POWER_DEVICE_ATTRIBUTE where FN_ID = " + source.Id.ToString(), false))
			using (var rs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_ATTRIBUTE where 1 = 0"))
			{
				while (!forward.EOF)
				{
					rs.AddNew();
					rs["ATTRD_ID"] = forward.String("ATTRD_ID");
					rs["ATTR_VALUE"] = forward.String("ATTR_VALUE");
					rs["ATTR_ACTIVE"] = forward.Bool("ATTR_ACTIVE", false);
					rs["FN_ID"] = destination.Id;
					rs.Update();
					forward.MoveNext();
				}
			}
		}
		#endregion

		#region Select methodes...

		/// <summary>
		/// Get all children domain
		/// </summary>
		/// <param name="domain">The domain to evalutate</param>
		/// <returns>The list of all the descendant domains</returns>
		public static IReadOnlyCollection<Domain> GetAllChildren(this Domain domain)
		{
			if (domain == null)
				throw new ArgumentNullException(nameof(domain));
			var list = new List<Domain>();
			// Depth-first, parents before their children. Example: Building with F1(Z1) and F2
			// gives [F1, Z1, F2].
			GetChildrenRec(domain, list);
			return list;
		}

		private static void GetChildrenRec(Domain domain, ICollection<Domain> children)
		{
			foreach (var d in domain.GetChildren())
			{
				children.Add(d);
				GetChildrenRec(d, children);
			}
		}

		/// <summary>
		/// Get external devices used
		/// </summary>
		/// <param name="dom">The domain to evalutate</param>
		/// <returns>The list of the external devices</returns>
		public static IReadOnlyCollection<AbstractDevice> GetExternalDevices(this Domain dom)
		{
			return GetMappedDevices(dom, true);
		}

		/// <summary>
		/// Get all devices mapped in the domain
		/// </summary>
		/// <param name="dom">The domain to evalutate</param>
		/// <param name="externalOnly">Just the external devices mapped are retrieved</param>
		/// <param name="type">The filter type of the devices</param>
		/// <returns>The list of the devices</returns>
		public static IReadOnlyCollection<AbstractDevice> GetMappedDevices(this Domain dom, bool externalOnly = false, DeviceType type = DeviceType.None)
		{
			if (dom == null)
				throw new ArgumentNullException(nameof(dom));
			var lstAbsDev = new List<AbstractDevice>();

			if (type == DeviceType.None || type == DeviceType.Bus)
			{
				var select = "select D.* from BUS_DEVICE D, DEVICE_MAP M where D.DEV_ID = M.DEV_ID and " +
							$"M.DEV_TYPE = {(int)DeviceType.Bus} and M.DOM_ID = {dom.Id}";
				// externalOnly keeps only devices mapped here whose own domain is another one.
				if (externalOnly)
					select += " and D.DOM_ID <> " + dom.Id;
				using (var lstDev = Db.Forward(select, false))
				{
					while (!lstDev.EOF)
					{
						var dev = new BusDevice();
						dev.Load(lstDev);
						lstAbsDev.Add(dev);
						lstDev.MoveNext();
					}
				}
			}

			if (type == DeviceType.None || type == DeviceType.Power)
			{
				var select = "select D.*, D.DEV_ID as FN_ID from POWER_DEVICE D, DEVICE_MAP M where D.DEV_ID = M.DEV_ID and " +
							$"M.DEV_TYPE = {(int)DeviceType.Power} and M.DOM_ID = {dom.Id}";
				if (externalOnly)
					select += " and D.DOM_ID <> " + dom.Id;
				using (var lstDev = Db.Forward(select, false))
				{
					while (!lstDev.EOF)
					{
						var dev = new PowerDevice();
						dev.Load(lstDev);
						lstAbsDev.Add(dev);
						lstDev.MoveNext();
					}
				}
			}

			return lstAbsDev;
		}

		/// <summary>
		/// Get all links mapped in the domain
		/// </summary>
		/// <param name="dom">The domain to evalutate</param>
		/// <returns>The list of the links mapped in the domain</returns>
		public static IReadOnlyCollection<Link> GetMappedLinks(this Domain dom)
		{
			if (dom == null)
				throw new ArgumentNullException(nameof(dom));
			var res = new List<Link>();
			Db.Iterate("select L.* from LINK L, LINK_MAP M where L.LINK_ID = M.LINK_ID and " +
						$"M.DOM_ID = {dom.Id}", rs =>
			{
				var l = new Link();
				l.Load(rs);
				res.Add(l);
			});
			return res;
		}
		#endregion
	}
}
