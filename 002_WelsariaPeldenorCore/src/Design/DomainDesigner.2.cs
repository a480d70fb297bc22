using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
	/// <summary>
	/// Extension methods that edit the domain tree (building, floor, zone, sub-zone, panel) and the
	/// devices, links and maps attached to it. Every public change that writes more than one row
	/// runs inside Db.BeginTrans, with a rollback and rethrow on failure.
	/// </summary>
	public static class DomainDesigner
	{
		/// <summary>
		/// Renvoie le domaine de haut niveau
		/// </summary>
		/// <param name="dom"></param>
		/// <returns></returns>
		public static Domain GetRoot(this Domain dom)
		{
			// Walks up recursively. A domain without a parent is its own root.
			if (dom.Parent != null)
				return dom.Parent.GetRoot();
			else
				return dom;
		}

		#region Domain creation

		/// <summary>
		/// Create and insert a new domain
		/// </summary>
		/// <param name="parent">Parent of the domain</param>
		/// <param name="name">Name of the domain</param>
		/// <param name="sibling">Sibling of the domain, null = max order</param>
		/// <returns>Domain</returns>
		public static Domain CreateChild(this Domain parent, string name, Domain sibling = null)
		{
			DomainType type = parent.GetChildType();
			// Zero means the parent level accepts no children, for example a sub-zone.
			if (type == 0)
				throw new ArgumentException("The domain " + parent.Name + " cannot have a child", "parent");
			Domain dom = new Domain(type, name);
			if (dom.CanBeChild(parent) == false)
				throw new ArgumentException("The domain " + parent.Name + " cannot have a child", "parent");

			Db.BeginTrans();
			try
			{
				// With a sibling, the domain is added first and then reordered next to it.
				// Otherwise it is appended at max order + 1.
				if (sibling != null)
				{
					parent.AddDomain(dom);
					dom.MoveAfter(sibling);
				}
				else
				{
					// IntScalar returns 0 when the parent has no children, so the first child gets
					// order 1.
					int maxOrder = parent.GetMaxOrder();
					dom.Order = maxOrder + 1;
					parent.AddDomain(dom);
				}
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
			return dom;
		}
		/// <summary>
		/// Create and insert a new panel
		/// </summary>
		/// <param name="parent">Parent of the panel</param>
		/// <param name="name">Name of the panel</param>
		/// <returns>Domain</returns>
		public static Domain CreatePanel(this Domain parent, string name)
		{
			// A panel is added without any type check, ordering or transaction.
			Domain dom = new Domain(DomainType.Panel, name);
			parent.AddDomain(dom);
			return dom;
		}

		#endregion

		#region Move domain

		/// <summary>
		/// Returns the domain type that can be child of the parent
		/// </summary>
		/// <param name="parent">Domain or null for the new installation</param>
		/// <returns>Domain type</returns>
		private static DomainType GetChildType(this Domain parent)
		{
			if (parent == null)
				return DomainType.Building;
			else
			{
				// A panel has no level of its own. Its children follow the rules of the domain
				// that contains the panel.
				DomainType type = parent.DomainType == DomainType.Panel ? parent.Parent.DomainType : parent.DomainType;
				switch (type)
				{
					case DomainType.Building: return DomainType.Floor;
					case DomainType.Floor: return DomainType.Zone;
					case DomainType.Zone: return DomainType.SubZone;
					default: return 0;
				}
			}
		}
		/// <summary>
		/// Determines whether the domain can be child of the parent
		/// </summary>
		/// <param name="domain">Domain to check</param>
		/// <param name="parent">Parent</param>
		/// <returns>True if the domain can be a child of the parent, else False</returns>
		private static bool CanBeChild(this Domain domain, Domain parent)
		{
			if (domain.DomainType == DomainType.Panel)
			{
				if (parent.DomainType == DomainType.Panel)
					return false;
				// A panel cannot be placed under one of its own descendants.
				if (parent.GetUpperById(domain.Id) != null)
					return false;
				// A panel may move only if every child it holds could move to the same place.
				return domain.GetChildren().All(d => d.CanBeChild(parent));
			}
			else if (domain.DomainType == DomainType.SubZone && parent.GetChildType() == DomainType.Zone)
				return true;
			else if (domain.DomainType == DomainType.Zone && parent.GetChildType() == DomainType.SubZone)
				return (domain.GetChildren().Any() == false);
			else
				return parent.GetChildType() == domain.DomainType;
		}
		/// <summary>
		/// Determines whether the source and the destination domains are of the same type
		/// </summary>
		/// <param name="domain">Source domain</param>
		/// <param name="sibling">Destination domain</param>
		/// <returns>True if the source is of the same type as destination, else false</returns>
		private static bool CanBeSibling(this Domain domain, Domain sibling)
		{
			if (domain.DomainType == DomainType.Panel)
			{
				// Same rules as CanBeChild, applied against a sibling. A domain is never a sibling
				// of itself.
				if (sibling.GetUpperById(domain.Id) != null)
					return false;
				return domain.GetChildren().All(d => d.CanBeSibling(sibling));
			}
			else if (domain.DomainType == DomainType.SubZone && sibling.DomainType == DomainType.Zone)
				return true;
			else if (domain.DomainType == DomainType.Zone && sibling.DomainType == DomainType.SubZone)
				return (domain.GetChildren().Any() == false);
			else
				return (domain.DomainType == sibling.DomainType && domain.Equals(sibling) == false);
		}

		/// <summary>
		/// Changes the type of a domain and its children if the domain is a panel
		/// </summary>
		/// <param name="domain">Domain to change type</param>
		/// <param name="type">Domain type</param>
		private static void ApplyNewType(this Domain domain, DomainType type)
		{
			// For a panel, only its children change type. The panel itself stays a panel.
			if (domain.DomainType == DomainType.Panel)
			{
				Db.BeginTrans();
				try
				{
					foreach (Domain dom in domain.GetChildren())
					{
						dom.DomainType = type;
						dom.Save();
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
		/// Applies changes on Domain members and apply changes on database
		/// </summary>
		/// <param name="source">Domain</param>
		public static void ModifyDomain(this Domain source)
		{
			source.Save();
		}

		/// <summary>
		/// Delete a child domain and its sub tree in the installation
		/// </summary>
		/// <param name="parent">Parent of the domain</param>
		/// <param name="child">Domain to remove</param>
		public static void DeleteChild(this Domain parent, Domain child)
		{
			// Only a direct child can be deleted through its parent.
			if (child.Parent.Equals(parent) == false)
				throw new ArgumentException("The domain is not a child of the parent", "parent");

			Db.BeginTrans();
			try
			{
				// The subtree is removed before the child itself is detached from the parent.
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
		/// Move a domain after the destination
		/// </summary>
		/// <param name="domain">Domain to move</param>
		/// <param name="destination">Destination of the move</param>
		public static void MoveAfter(this Domain domain, Domain destination)
		{
			MoveNextTo(domain, destination, true);
		}
		/// <summary>
		/// Move a domain before the destination
		/// </summary>
		/// <param name="domain">Domain to move</param>
		/// <param name="destination">Destination of the move</param>
		public static void MoveBefore(this Domain domain, Domain destination)
		{
			MoveNextTo(domain, destination, false);
		}
		/// <summary>
		/// Move the domain inside a parent
		/// </summary>
		/// <param name="domain">Domain to move</param>
		/// <param name="parent">Parent of the domain</param>
		public static void MoveInto(this Domain domain, Domain parent)
		{
			// Moving into the current parent does nothing. Reordering inside a parent goes through
			// MoveAfter or MoveBefore.
			if (parent.Equals(domain.Parent)) // même parent
				return;
			if (domain.CanBeChild(parent) == false)
				throw new ArgumentException("The type of the parent is not valid", "parent");

			Db.BeginTrans();
			try
			{
				// Order, type and parent are set in one transaction, so a failure leaves the
				// domain where it was.
				domain.Order = parent.GetMaxOrder() + 1;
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
		/// <summary>
		/// Move a domain next to the destination
		/// </summary>
		/// <param name="domain">Domain to move</param>
		/// <param name="destination">Destination of the move</param>
		/// <param name="after">True if you want to move the domain after the destination, False for before</param>
		private static void MoveNextTo(this Domain domain, Domain destination, bool after)
		{
			if (domain.CanBeSibling(destination) == false)
				throw new ArgumentException("The domains cannot be siblings", "destination");

			Db.BeginTrans();
			try
			{
				List<Domain> rec;
				if (destination.Parent == null)
					rec = destination.Installation.GetBuildings().ToList();
				else
					rec = destination.Parent.GetChildren().ToList();
				// The moved domain is taken out first, so the destination's index is read from the
				// shortened list. It also means a move within the same parent does not leave the
				// domain in the list twice.
				int i = rec.FindIndex(d => domain.Equals(d));
				if (i != -1)
					rec.RemoveAt(i);
				int j = rec.FindIndex(d => destination.Equals(d));
				if (after)
					rec.Insert(j + 1, domain);
				else
					rec.Insert(j, domain);
				// Orders are rewritten 1-based in list order, and only changed rows are saved. For
				// example, moving A after C in [A, B, C] gives [B, C, A], with orders 1, 2, 3.
				for (int o = 0; o < rec.Count; o++)
				{
					Domain dom = rec[o];
					if (dom.Order != (o + 1))
					{
						dom.Order = o + 1;
						dom.Save();
					}
				}
				// When the destination has no parent, GetChildType receives null and returns
				// Building, so a domain moved among the buildings becomes a building.
				domain.ApplyNewType(destination.Parent.GetChildType());
				// The domain is only reattached when it actually changes parent. A building keeps
				// its place at the installation level.
				if (destination.Parent != null && destination.Parent.Equals(domain.Parent) == false)
					destination.Parent.AddDomain(domain);
				else if (destination.Parent == null && domain.Parent != null)
					destination.Installation.AddDomain(domain);
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		#endregion

		#region Copy domain

		/// <summary>
		/// Insert a domain into a destination domain
		/// </summary>
		/// <param name="destination">Destination domain</param>
		/// <param name="domain">Domain to insert</param>
		private static void InsertDomain(this Domain destination, Domain domain)
		{
			var action = GetMoveAction(domain, destination);
			Db.BeginTrans();
			try
			{
				// Sibling is chosen only when the domain cannot be a child, because GetMoveAction
				// tests Child first.
				if (action == MoveDomainAction.Sibling)
				{
					destination.Parent.AddDomain(domain);
					domain.MoveAfter(destination);
				}
				else
				{
					int maxOrder = destination.GetMaxOrder();
					domain.Order = maxOrder + 1;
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
		/// <summary>
		/// Return the max order of a domain
		/// </summary>
		/// <param name="source">Source domain</param>
		/// <returns>Max order of the domain</returns>
		private static int GetMaxOrder(this Domain source)
		{
			return Db.IntScalar("select max(DOM_ORDER) FROM DOMAINS WHERE DOM_ID_UPPER = " + source.Id, 0);
		}
		#endregion

		#region TransMogrify and CanCopy
		/// <summary>
		/// Return the MoveDomainAction between the domain and the destination
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="destination">Domain</param>
		/// <returns>MoveDomainAction</returns>
		internal static MoveDomainAction GetMoveAction(this Domain domain, Domain destination)
		{
			// Child takes precedence over Sibling when both are allowed.
			if (domain.CanBeChild(destination))
				return MoveDomainAction.Child;
			if (domain.CanBeSibling(destination))
				return MoveDomainAction.Sibling;
			return MoveDomainAction.None;
		}
		/// <summary>
		/// Change the domain type of the domain without changing the children
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="type">Domain type</param>
		/// <param name="parent">Domain parent</param>
		public static void Transmogrify(Domain domain, DomainType type, Domain parent)
		{
			// A domain may not be its own parent. A null parent is allowed.
			if (parent != null && domain.Equals(parent))
				throw new ArgumentException("The parent and domain must be different");
			domain.DomainType = type;
			domain.Parent = parent;
			domain.Save();
		}
		#endregion

		#region Move device


		/// <summary>
		/// Determines whether the device can be moved into the domain
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="dev">AbstractDevice</param>
		/// <returns>True if the device is not already in the domain, else false</returns>
		public static bool CanMoveDevice(this Domain domain, AbstractDevice dev)
		{
			// si on n'est pas déjà dans ce domaine
			if (dev.Domain.Id != domain.Id)
				return true;
			return false;
		}
		/// <summary>
		/// Move the device in the current domain
		/// </summary>
		/// <param name="device">Device to move</param>
		public static void MoveDevice(this Domain domain, AbstractDevice device)
		{
			Db.BeginTrans();
			try
			{
				// A bus device leaving a panel loses its panel connections before being reattached
				// to the new domain.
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
		#endregion

		#region Créer un device

		/// <summary>
		/// Create a KNX bus device and its physical device
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="prod">Catalog product to apply definition</param>
		/// <param name="name">Name of the device</param>
		/// <param name="line">Line</param>
		/// <param name="segment">Segment</param>
		/// <param name="ia">Individual address, null = free address</param>
		/// <returns>Return the bus device</returns>
		public static BusDevice CreateKnxDevice(this Domain domain, CatalogProduct prod, string name, Line line, int segment, int? ia = default(int?))
		{
			if (prod.BusType != BusType.SMode && prod.BusType != BusType.Tp1PowerSupply)
			{
				throw new ArgumentException("The bus type is not supported: " + prod.BusType.ToString(), "prod");
			}
			// Only segments 1 to 4 are accepted.
			if (segment < 1 || segment > 4)
			{
				throw new ArgumentException("The segment is invalid: " + segment, "segment");
			}

			return CreateBusDevice(domain, prod, name, dev =>
			{
				switch (dev.BusType)
				{
					case BusType.SMode:
						SModeDevice smd = new SModeDevice();
						// A dummy device always gets this fixed address, whatever ia was passed.
						if (dev.IsDummy())
						{
							ia = 300; //Addresse DDA pour les devices dumb
						}
						else if (ia == null)
						{
							// With no address given, the next free address on the line is taken.
							ia = SModeDeviceDesigner.GetFreeAddress(line.Id);
						}
						smd.Ia = ia;
						smd.Line = line;
						smd.Segment = segment;
						smd.DeviceId = dev.Id;
						smd.Save();
						break;
					case BusType.Tp1PowerSupply:
						Tp1PowerSupplyDevice tpsd = new Tp1PowerSupplyDevice();
						tpsd.Line = line;
						tpsd.Segment = segment;
						tpsd.DeviceId = dev.Id;
						tpsd.Save();
						break;
				}

			});

		}
		public static BusDevice CreateModbusDevice(this Domain domain, CatalogProduct prod, string name, int? address = null)
		{
			if (prod.BusType != BusType.Modbus)
			{
				throw new ArgumentException("The bus type is not supported: " + prod.BusType.ToString(), "prod");
			}
			return CreateBusDevice(domain, prod, name, dev =>
			{
				ModbusDevice md = new ModbusDevice();
				if (address != null)
				{
					md.Address = address;
				}
				else
				{
					int? addr = ModbusDeviceDesigner.GetFreeAddress();
					// A free-address result of 0 is stored as no address.
					md.Address = (addr == 0) ? null : addr;
				}
				md.DeviceId = dev.Id;
				md.Save();

			});
		}

		public static BusDevice CreateCBusDevice(this Domain domain, CatalogProduct prod, string name, CBusNetwork network, int? address = null)
		{
			if (prod.BusType != BusType.CBus)
			{
				throw new ArgumentException("The bus type is not supported: " + prod.BusType.ToString(), "prod");
			}
			return CreateBusDevice(domain, prod, name, dev =>
			{
				CBusDevice cbd = new CBusDevice();
				if (address != null)
					cbd.Address = address;
				else
				{
					int addr = CBusDesigner.GetFreeDeviceAddress();
					// A free-address result of 255 is stored as no address.
					cbd.Address = (addr == 255) ? null : (int?)addr;
				}
				cbd.Network = network;
				cbd.DeviceId = dev.Id;
				cbd.Save();
			});

		}
		public static BusDevice CreateBusDevice(this Domain domain, CatalogProduct prod, string name)
		{
			// The bus types that need a physical device have their own Create methods. This
			// overload makes the bus device alone.
			if (prod.BusType == BusType.SMode || prod.BusType == BusType.Tp1PowerSupply
				|| prod.BusType == BusType.Modbus || prod.BusType == BusType.CBus)
			{
				throw new ArgumentException("The bus type is not supported: " + prod.BusType.ToString(), "prod");
			}
			return CreateBusDevice(domain, prod, name, null);
		}
		/// <summary>
		/// Create a BusDevice in BDD and create a physical device if it's necessary
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="prod">CatalogProduct</param>
		/// <param name="name">Name</param>
		/// <param name="createPhysicalDevice">Delegate to create physical device</param>
		/// <returns>Return the BusDevice</returns>
		private static BusDevice CreateBusDevice(Domain domain, CatalogProduct prod, string name, Action<BusDevice> createPhysicalDevice)
		{
			Db.BeginTrans();
			try
			{
				// The definition is applied and the device added to the domain before the physical
				// device is built, because the callback needs dev.Id and dev.BusType.
				BusDevice dev = new BusDevice { Name = name };
				dev.ApplyDefinition(prod);
				domain.AddDevice(dev);
				if (createPhysicalDevice != null)
				{
					createPhysicalDevice(dev);
				}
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
		/// Create a power device in the installation
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="prod">Product</param>
		/// <param name="name">Name of the device</param>
		/// <returns>Created power device</returns>
		public static PowerDevice CreatePowerDevice(this Domain domain, Library.Products.Product prod, string name)
		{
			Db.BeginTrans();
			try
			{
				PowerDevice res = new PowerDevice { Name = name };
				res.ApplyDefinition(prod);
				domain.AddDevice(res);
				Db.CommitTrans();
				return res;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}
		#endregion

		#region Supprimmer un device

		/// <summary>
		/// Delete a device in the domain and in the database
		/// </summary>
		/// <param name="source">Domain</param>
		/// <param name="device">Device to remove</param>
		/// <param name="deleteEmptyLink">Delete the empty links, false for undo/redo</param>
		public static IReadOnlyCollection<AbstractDevice> DeleteDevice(this Domain source, AbstractDevice device, bool deleteEmptyLink = true)
		{
			Db.BeginTrans();
			try
			{
				// The returned list holds the device itself plus every auto device removed along
				// with it.
				List<AbstractDevice> devRemove = new List<AbstractDevice>() { device };
				// déterminer les links à supprimmer du device

				foreach (IFunction func in device.GetFunctions())
				{
					foreach (Link link in func.GetLinks())
					{
						AbstractLinkMember membre = null;
						switch (func.FunctionType)
						{
							case FunctionType.Bus: membre = new BusLinkMember(); break;
							case FunctionType.Power: membre = new PowerLinkMember(); break;

						}
						membre.Function = func;
						// deleteEmptyLink is false for undo/redo, so links left without members
						// are kept.
						link.DeleteMember(membre, deleteEmptyLink);
					}
				}
				//Détermine le liens elec à supprimmer du device
				//determine les liens elec liés au device
				foreach (LinkElec le in InstallationDesigner.GetLinksElec(device.GetFunctions()))
				{
					le.DeleteLinkElec();
				}

				//si on est sur le panel, on supprime les ConnectedFunctions dans le Panel Connector
				if (device.Domain.DomainType == DomainType.Panel)
				{
					PanelDesigner.DisconnectDevice(device);
				}

				//if device is alarm zone device , then remove linked alarm zone devices line splitter and others
				if (device.DeviceType == DeviceType.Bus)
				{
					var prods = BusDeviceDesigner.GetRequiredAutoDevices((BusDevice)device);
					List<BusDevice> allEquipmentDevices = new List<BusDevice>();
					if (prods.Count > 0)
					{
						string sql = @"Select DEV_ID ";
						sql += @" from BUS_DEVICE ";
						// The auto devices searched for are only bus devices with an id greater
						// than the deleted one, taken in ascending id order.
						sql += @" Where DEV_ID > " + device.Id;
						sql += @" order by DEV_ID asc";
						using (var rs = Db.Forward(sql))
						{
							while (!rs.EOF)
							{
								BusDevice newdev = new BusDevice();
								newdev.LoadFromId(rs.Int("DEV_ID"));
								allEquipmentDevices.Add(newdev);
								rs.MoveNext();
							}
						}

						// Each required product removes at most one device: the first, lowest-id
						// match.
						foreach (CatalogProduct prod in prods)
						{
							foreach (BusDevice ad in allEquipmentDevices)
							{
								if (prod.Id == ad.CatalogProduct.Id)
								{

									// The recursive call deletes the auto device's own links,
									// panel connections and auto devices. Everything it removed is
									// added to the returned list.
									var colDevices = ad.Domain.DeleteDevice(ad, true);
									devRemove.AddRange(colDevices);

									// Breaking right after Remove is what keeps the list from
									// being modified while the foreach is still iterating it.
									allEquipmentDevices.Remove(ad);
									break;
								}
							}
						}
					}
				}

				//Supprime le device 
				source.RemoveDevice(device);

				Db.CommitTrans();

				return devRemove;

			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}

		}
		#endregion


		#region CopyDevice

		/// <summary>
		/// Return the Panel parent of the source domain or -1
		/// </summary>
		/// <param name="source">Domain Source</param>
		/// <returns>Panel parent if exist, else -1</returns>
		public static int GetParentPanel(this Domain source)
		{
			// -1 means no panel was found anywhere up the tree.
			int res = -1;
			if (source.DomainType == DomainType.Panel)
			{
				return source.Id;
			}
			else if (source.ParentId != null)
			{
				string sql = @"Select * ";
				sql += @" from DOMAINS ";
				sql += @" Where DOM_ID = " + source.ParentId;
				sql += @" order by DOM_NAME";
				using (ForwardRecordset rs = Db.Forward(sql))
				{
					if (!rs.EOF)
					{
						Domain doma = new Domain();
						doma.Load(rs);
						if (doma.DomainType == DomainType.Panel)
						{
							res = doma.Id;
						}
						else
						{
							// Walks up one level per query until a panel is found or the root is
							// reached.
							res = doma.GetParentPanel();
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Create a panel connector if it's necessary
		/// </summary>
		/// <param name="createdDomains">Dico of the domains created</param>
		/// <param name="createdFunctions">Dico of the functions created</param>
		private static void CreatePanelConnector(Dictionary<int, Domain> createdDomains, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			foreach (var kvp in createdDomains)
			{
				Domain source = kvp.Value;
				int domainId = kvp.Key;
				if (source.DomainType == DomainType.Panel) //Panel
				{
					// A stub holding only the new panel's id. It is enough for Copy to attach
					// connectors to the copied panel.
					var createdPanel = new Domain { Id = domainId }; // Panel created not complete
					foreach (var pc in source.GetPanelConnectors())
					{
						PanelConnector newPc = pc.Copy(createdPanel);
						newPc.Save();
						var busFuncs = pc.GetBusFunctions();
						var powerDevices = pc.GetPowerDevices(false);
						foreach (var createdFunction in createdFunctions)
						{
							IEnumerable<IFunction> collectionFunction = null;
							switch (createdFunction.Key.Type)
							{
								case FunctionType.Bus:
									collectionFunction = busFuncs;
									break;
								case FunctionType.Power:
									collectionFunction = powerDevices;
									break;
							}
							// The created function is connected to the new connector only if its
							// source was connected to the original connector.
							if (collectionFunction.Any(f => f.Id == createdFunction.Key.SourceId))
							{
								PanelDesigner.CreateConnection(newPc, createdFunction.Value);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Update the Map Object of the abstractDevice created
		/// </summary>
		/// <param name="createdDomains">Dico of the domains created</param>
		/// <param name="createdDevices">Dico of the Devices created</param>
		private static void UpdateMapObject(IReadOnlyDictionary<int, Domain> createdDomains, IReadOnlyDictionary<CreatedDeviceKey, AbstractDevice> createdDevices)
		{
			//get the mapped device of the domain
			foreach (var kvp in createdDomains)
			{
				// A stub with only the new domain's id, used as the target for the image and the
				// map positions.
				Domain dom = new Domain() { Id = kvp.Key };
				Domain source = kvp.Value;
				IReadOnlyCollection<AbstractDevice> mappedDevices;
				if (source.DomainType == DomainType.Floor)
				{
					var image = source.GetImage();
					if (image != null)
						dom.SetImage(image);
				}
				mappedDevices = source.GetMappedDevices();
				foreach (var mDev in mappedDevices)
				{
					AbstractDevice createdDevice = null;
					// CreatedDeviceKey equality also includes the created id, so a lookup by
					// source id alone has to scan every entry.
					foreach (KeyValuePair<CreatedDeviceKey, AbstractDevice> kvp2 in createdDevices)
					{
						if (kvp2.Key.SourceId == mDev.Id && kvp2.Key.Type == mDev.DeviceType)
						{
							createdDevice = kvp2.Value;
						}
					}
					// A mapped device that was not copied keeps its position in the new domain and
					// still points at the original device.
					var finalDev = (createdDevice != null) ? createdDevice : mDev;
					if (finalDev != null)
					{
						var mP = mDev.GetMap(source);
						DeviceDesigner.SetMap(finalDev, dom, mP.X, mP.Y);
					}
				}
			}

		}

		/// <summary>
		/// Update the panel Id if need
		/// </summary>
		/// <param name="createdDomains">Dico of the domains created</param>
		/// <param name="createdDevices">Collection of the Devices created</param>
		private static void UpdatePanelId(IReadOnlyDictionary<int, Domain> createdDomains, IEnumerable<AbstractDevice> createdDevices)
		{
			bool havePanel = false;
			foreach (Domain dom in createdDomains.Values)
			{
				if (dom.DomainType == DomainType.Panel)
				{
					havePanel = true;
					break;
				}
			}
			if (havePanel)
			{
				foreach (var created in createdDevices)
				{
					if (created.DeviceType == DeviceType.Power)
					{
						PowerDevice pd = (PowerDevice)created;
						if (pd.PanelId != null)
						{
							foreach (KeyValuePair<int, Domain> kvp in createdDomains)
							{
								// A copied power device that still references a source panel is
								// moved to the copy of that panel. References to panels outside
								// the copy stay as they are.
								if (kvp.Value.DomainType == DomainType.Panel && pd.PanelId == kvp.Value.Id)
								{
									pd.PanelId = kvp.Key;
									DeviceDesigner.ModifyDevice(pd);
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Create connexions in the panel for the created power devices whose connected bus function is inside a panel
		/// </summary>
		/// <param name="createdDevices">Dico of the devices created</param>
		private static void UpdatePowerDeviceWithFunctionConnected(IReadOnlyDictionary<CreatedDeviceKey, AbstractDevice> createdDevices)
		{
			foreach (KeyValuePair<CreatedDeviceKey, AbstractDevice> kvp in createdDevices)
			{
				if (kvp.Value.DeviceType == DeviceType.Power)
				{
					PowerDevice sourcePD = new PowerDevice();
					// The key's source id gives the original device, whose panel connectors and
					// connected functions are read.
					sourcePD.LoadFromId(kvp.Key.SourceId);
					// trouver si le device a des connexions dans le panel
					IReadOnlyCollection<PanelConnector> colPc = sourcePD.GetPanelConnectors();
					// trouver si il est attaché a une function
					IReadOnlyCollection<IFunction> colFunc = sourcePD.GetConnectedFunctions();
					// Only the first connector and the first connected function are used. That
					// function is treated as a bus function.
					if (colPc.Count > 0 && colFunc.Count > 0)
					{
						BusFunction bf = (BusFunction)colFunc.First();
						if (bf.Device.Domain.DomainType == DomainType.Panel)
						{
							PanelConnector pc = colPc.First();
							PanelConnector newPC = PanelDesigner.CreatePanelConnector(pc.Domain);
							PanelDesigner.CreateConnection(newPC, (IFunction)kvp.Value);
							// The bus function is duplicated on the same device, with its
							// parameters and attributes, so the copied power device gets its own
							// function in the new connector.
							BusFunction newBf = bf.Copy(bf.Device);
							newBf.Save();
							DomainDesigner.CopyBusFunctionParams(bf, newBf);
							DomainDesigner.CopyBusFunctionAttributes(bf, newBf);
							PanelDesigner.CreateConnection(newPC, newBf);
						}
					}
				}
			}
		}

		/// <summary>
		/// Determine if the source domain has invariance and check if the destination has same invariance
		/// </summary>
		/// <param name="source">Source domain</param>
		/// <param name="destination">Destination domain</param>
		private static Tuple<bool, bool> DefineInvarianceDomain(Domain source, Domain destination)
		{
			//determiner l'invariance du domaine source, si il a une.
			//si invariance, on cherche si le domaine avec la même invariance existe 
			bool buildInvariance = false;
			bool floorInvariance = false;
			DomainType invarianceType = 0;
			// A panel takes its invariance level from its container. Inside a zone or sub-zone it
			// counts as invariant for both building and floor.
			if (source.DomainType == DomainType.Panel)
			{
				Domain parent = source.Parent;
				switch (parent.DomainType)
				{
					case DomainType.Building:
						invarianceType = DomainType.Floor;
						break;
					case DomainType.Floor:
						invarianceType = DomainType.Zone;
						break;
					case DomainType.Zone:
					case DomainType.SubZone:
						floorInvariance = true;
						buildInvariance = true;
						break;
				}
			}
			else
			{
				invarianceType = source.DomainType;
			}
			// Floor: same building means building-invariant. Zone: same floor means both;
			// otherwise same building means building-invariant only.
			switch (invarianceType)
			{
				case DomainType.Floor:
					if (source.GetUpper(DomainType.Building).Id == destination.GetUpper(DomainType.Building).Id)
					{
						buildInvariance = true;
					}
					break;
				case DomainType.Zone:
					Domain sFloor = source.GetUpper(DomainType.Floor);
					Domain dFloor = destination.GetUpper(DomainType.Floor);
					// The floor lookups may return null, for example above a building, so both are
					// checked before comparing.
					if (sFloor != null && dFloor != null && sFloor.Id == dFloor.Id)
					{
						floorInvariance = true;
						buildInvariance = true;
					}
					else if (source.GetUpper(DomainType.Building).Id == destination.GetUpper(DomainType.Building).Id)
					{
						buildInvariance = true;
					}
					break;
			}

			return Tuple.Create(buildInvariance, floorInvariance);
		}

		/// <summary>
		/// Determine if the link need to create in the new domain
		/// </summary>
		/// <param name="link">Link to check</param>
		/// <param name="invarianceBuildLink">True if the building is invariant</param>
		/// <param name="invarianceFloorLink">True if the floor is invariant</param>
		/// <returns>True if it's possible to create link in the new domain, else false</returns>
		private static bool IsLinkCreated(Link link, bool invarianceBuildLink, bool invarianceFloorLink)
		{
			IReadOnlyCollection<IFunction> funcsInv = link.GetInvariantFunctions();
			bool toCreate = true;
			// A link is recreated unless one of its invariant functions is installation-wide, or
			// is building or floor level while the copy stays in that same building or floor. In
			// that case the copies join the existing link instead.
			if (funcsInv.Count > 0)
			{
				foreach (IFunction func in funcsInv)
				{
					if (func.Invariance == FunctionInvariance.Installation)
					{
						toCreate = false;
						break;
					}
					else if (invarianceBuildLink && func.Invariance == FunctionInvariance.Building)
					{
						toCreate = false;
						break;
					}
					else if (invarianceFloorLink && func.Invariance == FunctionInvariance.Floor)
					{
						toCreate = false;
						break;
					}
				}
			}
			return toCreate;
		}

		/// <summary>
		/// Add member in the new link
		/// </summary>
		/// <param name="sourceLink">Source link</param>
		/// <param name="createdLink">Created link</param>
		/// <param name="sourceFunctions">Dico of the source functions</param>
		/// <param name="createdFunctions">Dico of the new created functions</param>
		private static void CopyMemberInLink(Link sourceLink, Link createdLink,
																					IReadOnlyDictionary<CreatedFunctionKey, IFunction> sourceFunctions,
																					IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			// Every copied function whose source was a member of the source link is added to the
			// created link, pointing at the copy and keeping the member's other settings.
			foreach (KeyValuePair<CreatedFunctionKey, IFunction> createdFunction in createdFunctions)
			{
				// The lookup key is rebuilt from the source id, the created id and the type, so it
				// matches the key GetSourceFunctions stored for this entry. CreatedFunctionKey
				// equality compares all three fields.
				IFunction source = sourceFunctions[new CreatedFunctionKey(createdFunction.Key.SourceId, createdFunction.Value.Id, createdFunction.Value.FunctionType)];
				AbstractLinkMember member = sourceLink.GetMember(source);
				if (member != null)
				{
					member.Function = createdFunction.Value;
					createdLink.AddConnectionMember(member, true);
				}
			}

		}

		/// <summary>
		/// Update the links with we sure they are correct
		/// </summary>
		/// <param name="source">Domain source</param>
		/// <param name="destination">Domain destination</param>
		/// <param name="createdDomains">Dico of the created domains</param>
		/// <param name="createdFunctions">Dico of the created functions</param>
		private static void UpdateLinks(Domain source, Domain destination, IReadOnlyDictionary<int, Domain> createdDomains,
			IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var tuple = DefineInvarianceDomain(source, destination);
			var invarianceBuildLink = tuple.Item1;
			var invarianceFloorLink = tuple.Item2;

			var sourceFunctions = DomainDesigner.GetSourceFunctions(createdFunctions);
			// Covers only links that contain at least one copied function.
			foreach (Link link in InstallationDesigner.GetLinks(source.Installation, sourceFunctions.Values, false, false, false))
			{
				var toCreate = IsLinkCreated(link, invarianceBuildLink, invarianceFloorLink);
				Link linkCreated;
				if (toCreate)
				{
					// A recreated link goes to the domain of its copied sensor or functional
					// function, falling back to any copied function.
					linkCreated = link.Copy();
					Domain domLink = link.GetNewDomainLink(createdFunctions);
					domLink.AddLink(linkCreated);
					UpdateLinkMapObject(link, linkCreated, createdDomains);
				}
				else
				{
					linkCreated = link;
					UpdateLinkMapObject(link, linkCreated, createdDomains);
				}
				CopyMemberInLink(link, linkCreated, sourceFunctions, createdFunctions);
				// Removes the link if, after the members were added, it has no members left.
				linkCreated.DeleteEmptyLink();
			}
		}

		/// <summary>
		/// Return the new domain depending of the link's functions
		/// </summary>
		/// <param name="link">Link</param>
		/// <param name="createdFunctions">Dico of the created functions</param>
		/// <returns>New domain for the new link</returns>
		private static Domain GetNewDomainLink(this Link link, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			IReadOnlyCollection<IFunction> functions = link.GetFunctions();
			// Sensor and functional functions are tried first to choose where the copied link
			// lives.
			foreach (IFunction func in functions.Where(f => f.Direction == FunctionDirection.Sensor || f.Direction == FunctionDirection.Functional))
			{
				IFunction createdFunc = createdFunctions.Where(kvp => kvp.Key.SourceId == func.Id && kvp.Key.Type == func.FunctionType)
																				.Select(kvp => kvp.Value).FirstOrDefault();
				if (createdFunc != null)
				{
					return createdFunc.Device.Domain;
				}

			}
			foreach (IFunction func in functions)
			{
				IFunction createdFunc = createdFunctions.Where(kvp => kvp.Key.SourceId == func.Id && kvp.Key.Type == func.FunctionType)
																				.Select(kvp => kvp.Value).FirstOrDefault();
				if (createdFunc != null)
				{
					return createdFunc.Device.Domain;
				}
			}
			// When none of the link's functions were copied, the link stays in its own domain.
			return link.Domain;
		}

		/// <summary>
		/// Update map object of the link
		/// </summary>
		/// <param name="source">Source link</param>
		/// <param name="destination">Destination link</param>
		/// <param name="createdDomains">Dico of the created domains</param>
		private static void UpdateLinkMapObject(Link source, Link destination, IReadOnlyDictionary<int, Domain> createdDomains)
		{
			using (ForwardRecordset rs = Db.Forward("select DOM_ID, MAP_LEFT, MAP_TOP, MAP_COLOR, MAP_VISIBLE from LINK_MAP where LINK_ID = " + source.Id))
			{
				while (!rs.EOF)
				{
					// Only map entries in domains that were copied are duplicated. Each is placed
					// in the copy of that domain.
					Domain dom = GetCreatedDomain(rs.Int("DOM_ID"), createdDomains);
					if (dom != null)
					{
						destination.SetMap(dom, rs.Int("MAP_TOP"), rs.Int("MAP_LEFT"), rs.Bool("MAP_VISIBLE"));
						destination.SetColor(dom, rs.Int("MAP_COLOR"));
					}
					rs.MoveNext();
				}
			}
		}

		/// <summary>
		/// Update link elec in the new domain
		/// </summary>
		/// <param name="createdFunctions">Dico of the created functions</param>
		private static void UpdateLinkElec(IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var sourceFunctions = GetSourceFunctions(createdFunctions);
			var colLinkElec = InstallationDesigner.GetLinksElec(sourceFunctions.Values);
			foreach (LinkElec le in colLinkElec)
			{
				var funcs = le.GetFunctions();
				// Only electrical links with exactly two ends are recreated. An end that was not
				// copied keeps the original function.
				if (funcs.Count == 2)
				{
					var source = funcs.First();
					IFunction func1 = source.GetCreatedFunction(createdFunctions);
					if (func1 == null)
						func1 = source;
					source = funcs.Last();
					IFunction func2 = source.GetCreatedFunction(createdFunctions);
					if (func2 == null)
						func2 = source;
					LinkElecDesigner.CreateLinkElec(func1, func2);
				}
			}
		}
		/// <summary>
		/// Return the created function depending of the source
		/// </summary>
		/// <param name="source">Source function</param>
		/// <param name="createdFunctions">Dico of the function created</param>
		/// <returns>Function if is created, else null</returns>
		private static IFunction GetCreatedFunction(this IFunction source, IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			foreach (KeyValuePair<CreatedFunctionKey, IFunction> kvp in createdFunctions)
			{
				var dest = kvp.Value;
				// The match uses the source id and the type, because bus and power function ids
				// may overlap.
				if (source.FunctionType == dest.FunctionType && source.Id == kvp.Key.SourceId)
				{
					return dest;
				}
			}
			return null;
		}

		/// <summary>
		/// Create the dictionary of the source function
		/// </summary>
		/// <param name="createdFunctions">Dico of the created functions</param>
		/// <returns>A dictionary with the key CreatedFunctionKey and the value the FonctionSource</returns>
		private static IReadOnlyDictionary<CreatedFunctionKey, IFunction> GetSourceFunctions(IReadOnlyDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			var sourceFunction = new Dictionary<CreatedFunctionKey, IFunction>();
			foreach (KeyValuePair<CreatedFunctionKey, IFunction> kvp in createdFunctions)
			{
				var createdFunc = kvp.Value;
				IFunction func = null;
				switch (createdFunc.FunctionType)
				{
					case FunctionType.Bus:
						// Stubs carrying only the source id. A power device acts as its own power
						// function.
						func = new BusFunction { Id = kvp.Key.SourceId };
						break;
					case FunctionType.Power:
						func = new PowerDevice { Id = kvp.Key.SourceId };
						break;
				}
				sourceFunction.Add(kvp.Key, func);
			}
			return sourceFunction;
		}

		/// <summary>
		/// Return the created domain depending of the source
		/// </summary>
		/// <param name="source">Id of the Domain</param>
		/// <param name="createdDomains">Dico of the domain created</param>
		/// <returns>Domain with the id</returns>
		private static Domain GetCreatedDomain(this int source, IReadOnlyDictionary<int, Domain> createdDomains)
		{
			foreach (var kvp in createdDomains)
			{
				Domain dom = kvp.Value;
				if (dom.Id == source)
				{
					// Returns a stub with only the new domain's id.
					return new Domain() { Id = kvp.Key };
				}
			}
			return null;
		}
		/// <summary>
		/// Create a member AbstractLinkElecMember depending of the function
		/// </summary>
		/// <param name="link">LinkElec</param>
		/// <param name="func">IFunction</param>
		/// <returns>AbstractLinkElecMember</returns>
		private static AbstractLinkElecMember CreateLinkElecMember(LinkElec link, IFunction func)
		{
			AbstractLinkElecMember res = null;
			switch (func.FunctionType)
			{
				case FunctionType.Bus:
					res = new BusLinkElecMember();
					break;
				case FunctionType.Power:
					res = new PowerLinkElecMember();
					break;
			}
			res.Link = link;
			res.Function = func;
			return res;
		}

		/// <summary>
		/// Copy a domain with a children
		/// </summary>
		/// <param name="domain">Source domain</param>
		/// <param name="destination">Destination of the source domain</param>
		public static Domain CopyTo(this Domain domain, Domain destination)
		{
			string[] param = new string[18];
			// Only the first entry is set. The rest stay null.
			param[0] = "1"; // Copy activated with all children
			Db.BeginTrans();
			try
			{
				var res = domain.CopyDomainGeographic(destination, param);
				Db.CommitTrans();
				return res;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Return true if the copyTo function is authorized
		/// </summary>
		/// <param name="domain">Source domain</param>
		/// <param name="destination">Destination for the copyTo function</param>
		/// <returns>True if the domain can do a copyTo, else false</returns>
		public static bool CanCopyTo(this Domain domain, Domain destination)
		{
			return domain.GetMoveAction(destination) != MoveDomainAction.None;
		}

		/// <summary>
		/// Copy a domain and all children to a destination
		/// </summary>
		/// <param name="source">Source domain</param>
		/// <param name="destination">Destination of the domain copied</param>
		/// <param name="param">Param to choose the information copied : full activated for install</param>
		private static Domain CopyDomainGeographic(this Domain source, Domain destination, string[] param)
		{
			Domain res = null;
			try
			{
				int[] copyParams = new int[6];
				Dictionary<int, Domain> createdDomains = new Dictionary<int, Domain>(); // Dico pour update map
				Dictionary<CreatedDeviceKey, AbstractDevice> createdDevices = new Dictionary<CreatedDeviceKey, AbstractDevice>(); // Dico pour updated Powerdevice et map
				Dictionary<CreatedFunctionKey, IFunction> createdFunctions = new Dictionary<CreatedFunctionKey, IFunction>(); // Dico pour updated PowerDevice et link
				// option copy
				copyParams[0] = 1;
				if (source.DomainType == DomainType.Building)
				{
					copyParams[1] = 0;
					copyParams[2] = 0;
					copyParams[3] = 0;
					copyParams[4] = 0;
				}

				if (res == null)
					res = destination;
				// All domains, devices and functions are created first. The passes below look up
				// source-to-copy pairs in the three dictionaries, so they only work once those are
				// complete.
				Domain sourceCopy = CreateDomain(res, source, createdDomains, createdDevices, createdFunctions, param, copyParams);
				res = sourceCopy;
				//Update all map
				UpdateMapObject(createdDomains, createdDevices);
				//Update Link Elec
				UpdateLinkElec(createdFunctions);
				//Update Panel Id
				UpdatePanelId(createdDomains, createdDevices.Values);
				//Create Panel Connector
				CreatePanelConnector(createdDomains, createdFunctions);
				//Update Link
				UpdateLinks(source, destination, createdDomains, createdFunctions);
				return res;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Create a domain with devices, power devices and fonctions for a destination and child
		/// </summary>
		/// <param name="destination">Domain destination for the bdd domain copied</param>
		/// <param name="source">Domain source</param>
		/// <param name="param">Param to choose the information copied : full activated for install</param>
		/// <param name="copyParams">Copy options</param>
		/// <param name="createdDomains">Dico for domain created</param>
		/// <param name="createdDevices">Dico for devices created</param>
		/// <param name="createdFunctions">Dico for functions created</param>
		/// <returns>New destination for inside function</returns>
		private static Domain CreateDomain(Domain destination, Domain source, IDictionary<int, Domain> createdDomains,
			Dictionary<CreatedDeviceKey, AbstractDevice> createdDevices,
			Dictionary<CreatedFunctionKey, IFunction> createdFunctions,
			string[] param, int[] copyParams)
		{
			//copier le domaine
			Domain newDom;
			newDom = source.Copy();
			//le copier a destination
			if (source.DomainType == DomainType.Building)
			{
				// A building is inserted at the installation level and positioned relative to the
				// destination.
				source.Installation.InsertDomain(newDom, destination);
			}
			else
			{
				destination.InsertDomain(newDom);
			}
			// Key is the new domain id and value is the source domain. Later passes use this to
			// map each source domain to its copy.
			createdDomains.Add(newDom.Id, source);
			//copier les devices et leurs liens
			CopyDomainDevices(source, newDom, createdDevices, createdFunctions);
			//copier tous les enfants
			foreach (Domain dom in source.GetChildren())
			{
				// createdDomains is keyed by the id of the new copy. A child whose id is already a
				// key is a domain made during this same copy, for example when copying into the
				// domain's own subtree, and copying it again would never end.
				if (createdDomains.ContainsKey(dom.Id) == false)
				{
					CreateDomain(newDom, dom, createdDomains, createdDevices, createdFunctions, param, copyParams);
				}
			}
			return newDom;
		}

		/// <summary>
		/// Copy a knx bus device
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="device">Device</param>
		/// <param name="line">Line</param>
		/// <param name="segment">Segment</param>
		public static BusDevice CopyKnxDevice(this Domain domain, BusDevice device, Line line, int segment)
		{
			Db.BeginTrans();
			try
			{
				// The bus device and its functions are copied first, because the physical device
				// needs the copy's id.
				var copy = CopyBusDevice(domain, device);

				CopyKnxPhysicalDevice(device, copy, line, segment);
				Db.CommitTrans();
				return copy;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copy a modbus bus device
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="device">Device</param>
		public static BusDevice CopyModbusDevice(this Domain domain, BusDevice device)
		{
			Db.BeginTrans();
			try
			{
				var copy = CopyBusDevice(domain, device);
				CopyModbusPhysicalDevice(device, copy);
				Db.CommitTrans();
				return copy;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}
		/// <summary>
		/// Copy a cbus bus device
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="device">Device</param>
		public static BusDevice CopyCBusDevice(this Domain domain, BusDevice device)
		{
			Db.BeginTrans();
			try
			{
				var copy = CopyBusDevice(domain, device);
				CopyCBusPhysicalDevice(device, copy);
				Db.CommitTrans();
				return copy;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copy a power device
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="device">Device</param>
		public static PowerDevice CopyPowerDevice(this Domain domain, PowerDevice device)
		{
			Db.BeginTrans();
			try
			{
				PowerDevice copy = CopyPowerDevice(domain, device, null, null);
				Db.CommitTrans();
				return copy;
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
				AbstractDevice createDevice = null;
				switch (device.DeviceType)
				{
					case DeviceType.Bus:
						BusDevice bus = (BusDevice)device;
						createDevice = CopyBusDevice(domain, bus, createdDevices, createdFunctions);
						break;
					case DeviceType.Power:
						createDevice = CopyPowerDevice(domain, (PowerDevice)device, createdDevices, createdFunctions);
						break;
					default:
						throw new NotSupportedException($"The device type {device.DeviceType} is not supported");
				}
				Db.CommitTrans();
				return createDevice;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Copy the devices in the domain
		/// </summary>
		/// <param name="source">Source domain</param>
		/// <param name="destination">Destination domain</param>
		/// <param name="createdDevices">Dico for devices created</param>
		/// <param name="createdFunctions">Dico for functions created</param>
		private static void CopyDomainDevices(Domain source, Domain destination, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices, IDictionary<CreatedFunctionKey, IFunction> createdFunctions)
		{
			foreach (AbstractDevice device in source.GetDevices())
			{
				var copyDevice = CopyDevice(destination, device, createdDevices, createdFunctions);
				if (device.DeviceType == DeviceType.Bus)
				{
					BusDevice bus = device as BusDevice;
					if (bus.IsUsingKnxLine())
					{
						// Copies made during a domain copy keep the source's line and segment. A
						// new address is still assigned.
						CopyKnxPhysicalDevice(bus, (BusDevice)copyDevice, null, 0);
					}
					else if (bus.BusType == BusType.Modbus)
					{
						CopyModbusPhysicalDevice(bus, (BusDevice)copyDevice);
					}
					else if (bus.BusType == BusType.CBus)
					{
						CopyCBusPhysicalDevice(bus, (BusDevice)copyDevice);
					}
				}
			}
		}

		/// <summary>
		/// Copy a power device in the domain
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="source">Power device to copy</param>
		/// <param name="createdDevices">Dico for devices created</param>
		/// <param name="createdFunctions">Dico for functions created</param>
		/// <returns>Created power device</returns>
		private static PowerDevice CopyPowerDevice(Domain domain, PowerDevice source, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices = null, IDictionary<CreatedFunctionKey, IFunction> createdFunctions = null)
		{
			var copy = source.Copy();
			// MoveDevice attaches the copy to the domain in its own nested transaction.
			domain.MoveDevice(copy);
			CopyPowerDeviceParams(source, copy);
			CopyPowerDeviceAttributes(source, copy);

			// Activation is recomputed on the copy once its parameters and attributes exist.
			ActivationProcessor processor = new ActivationProcessor(copy);
			processor.ComputeActivation(false);
			processor.Commit();
			if (createdDevices != null)
			{
				// A power device is recorded both as a device and as a function, because links and
				// panels treat it as a function.
				createdDevices.Add(new CreatedDeviceKey(source, copy), copy);
				createdFunctions.Add(new CreatedFunctionKey(source, copy), copy);
			}
			return copy;
		}

		/// <summary>
		/// Copy a bus device and add the created device in the created dictionaries, Widgets, Bus Functions, and Parameters
		/// </summary>
		/// <param name="domain">Domain</param>
		/// <param name="source">Source bus device</param>
		/// <param name="createdDevices">Dico of the created device</param>
		/// <param name="createdFunctions">Dico of the created functions</param>
		private static BusDevice CopyBusDevice(Domain domain, BusDevice source, IDictionary<CreatedDeviceKey, AbstractDevice> createdDevices = null, IDictionary<CreatedFunctionKey, IFunction> createdFunctions = null)
		{
			var copy = source.Copy();
			// The copy must be in the domain and saved before the parameter rows that refer to its
			// id are inserted.
			domain.AddDevice(copy);

			if (createdDevices != null)
			{
				createdDevices.Add(new CreatedDeviceKey(source, copy), copy);
			}

			CopyBusDeviceParams(source, copy);
			CopyBusDeviceAttributes(source, copy);
			CopyWidgets(source, copy);
			CopyBusFunctions(source, copy, createdFunctions);

			ActivationProcessor processor = new ActivationProcessor(copy);
			processor.ComputeActivation(false);
			processor.Commit();
			return copy;
		}

		/// <summary>
		/// Create a physical KNX device
		/// </summary>
		/// <param name="source">Bus device source</param>
		/// <param name="copy">Bus device destination</param>
		/// <param name="line">Line</param>
		/// <param name="segment">Segment</param>
		private static void CopyKnxPhysicalDevice(BusDevice source, BusDevice copy, Line line, int segment)
		{
			switch (source.BusType)
			{
				case BusType.SMode:
					var sModeDevice = (SModeDevice)source.PhysicalDevice;
					sModeDevice = sModeDevice.Copy();
					sModeDevice.DeviceId = copy.Id;
					// A null line keeps the source's line and segment.
					if (line != null)
					{
						sModeDevice.Line = line;
						sModeDevice.Segment = segment;
					}
					if (copy.IsDummy())
					{
						sModeDevice.Ia = 300;//Addresse dda pour les devices dumb
					}
					else
					{
						// Non-dummy copies always get a new free address on their line, so they
						// never share the source's address.
						sModeDevice.Ia = SModeDeviceDesigner.GetFreeAddress(sModeDevice.LineId);
					}
					sModeDevice.Save();
					break;
				case BusType.Tp1PowerSupply:
					var tP1PowerSupplyDevice = (Tp1PowerSupplyDevice)source.PhysicalDevice;
					tP1PowerSupplyDevice = tP1PowerSupplyDevice.Copy();
					tP1PowerSupplyDevice.DeviceId = copy.Id;
					if (line != null)
					{
						tP1PowerSupplyDevice.Line = line;
						tP1PowerSupplyDevice.Segment = segment;
					}
					tP1PowerSupplyDevice.Save();
					break;
			}
		}
		/// <summary>
		/// Create a physical modbus device
		/// </summary>
		/// <param name="source">Bus device source</param>
		/// <param name="copy">Bus device destination</param>
		private static void CopyModbusPhysicalDevice(BusDevice source, BusDevice copy)
		{
			var modbusDevice = (ModbusDevice)source.PhysicalDevice;
			modbusDevice = modbusDevice.Copy();
			modbusDevice.DeviceId = copy.Id;
			// The source's Modbus address is always replaced by a free one.
			modbusDevice.Address = ModbusDeviceDesigner.GetFreeAddress();
			modbusDevice.Save();
		}
		/// <summary>
		/// Create a physical CBus device
		/// </summary>
		/// <param name="source">Bus device source</param>
		/// <param name="copy">Bus device destination</param>
		private static void CopyCBusPhysicalDevice(BusDevice source, BusDevice copy)
		{
			var cBusDevice = (CBusDevice)source.PhysicalDevice;
			cBusDevice = cBusDevice.Copy();
			cBusDevice.DeviceId = copy.Id;
			// The source's CBus address is always replaced by a free one.
			cBusDevice.Address = CBusDesigner.GetFreeDeviceAddress();
			cBusDevice.Save();
		}
		/// <summary>
		/// Copy bus functions
		/// </summary>
		/// <param name="source">Bus device source</param>
		/// <param name="destination">Bus device destination</param>
		private static void CopyBusFunctions(BusDevice source, BusDevice destination, IDictionary<CreatedFunctionKey, IFunction> createdFunctions = null)
		{
			var busFunctions = source.GetAllFunctions();
			foreach (BusFunction bus in busFunctions)
			{
				var copy = bus.Copy(destination);
				copy.Save();
				CopyBusFunctionParams(bus, copy);
				CopyBusFunctionAttributes(bus, copy);
				CopyWidgets(bus, copy);
				if (createdFunctions != null)
				{
					// Recorded so that links, panel connectors and electrical links can later be
					// re-pointed at the copy.
					createdFunctions.Add(new CreatedFunctionKey(bus, copy), copy);
				}

			}
		}
		/// <summary>
		/// Copy bus function parameters
		/// </summary>
		/// <param name="source">Bus function source</param>
		/// <param name="destination">Bus function destination</param>
		private static void CopyBusFunctionParams(BusFunction source, BusFunction destination)
		{
			string sql = "select * from BUS_FUNCTION_PARAM"
										+ " where FN_ID = " + source.Id;
			using (ForwardRecordset frs = Db.Forward(sql))
			{
				// The query returns no rows and is used only as a template for inserting into the
				// same table. The same pattern is used by the copies below.
				using (var drs = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_PARAM where 1 = 0"))
				{
					while (!frs.EOF)
					{
						drs.AddNew();

						drs["PRMD_ID"] = frs.String("PRMD_ID");
						drs["PRM_VALUE"] = frs.String("PRM_VALUE");
						drs["PRM_ACTIVE"] = frs.Bool("PRM_ACTIVE");
						drs["FN_ID"] = destination.Id;

						drs.Update();
						frs.MoveNext();
					}
				}
			}
		}
		/// <summary>
		/// Copy bus functions attributes
		/// </summary>
		/// <param name="source">Bus function source</param>
		/// <param name="destination">Bus function destination</param>
		private static void CopyBusFunctionAttributes(BusFunction source, BusFunction destination)
		{
			string sql = "select * from BUS_FUNCTION_ATTRIBUTE"
										+ " where FN_ID = " + source.Id;
			using (ForwardRecordset frs = Db.Forward(sql))
			{
				using (var drs = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_ATTRIBUTE where 1 = 0"))
				{
					while (!frs.EOF)
					{
						drs.AddNew();

						drs["ATTRD_ID"] = frs.String("ATTRD_ID");
						drs["ATTR_VALUE"] = frs.String("ATTR_VALUE");
						drs["ATTR_ACTIVE"] = frs.Bool("ATTR_ACTIVE");
						drs["FN_ID"] = destination.Id;

						drs.Update();
						frs.MoveNext();
					}
				}
			}
		}

		/// <summary>
		/// Copy widgets
		/// </summary>
		/// <param name="source">Source widget</param>
		/// <param name="destination">Destination widget</param>
		private static void CopyWidgets(IWithWidgetGroups source, IWithWidgetGroups destination)
		{
			var srcWgs = source.GetSelectedWidgetGroups();
			foreach (SelectedWidgetGroup swg in srcWgs)
			{
				// Creating the group gives the destination its default parameters. Each value is
				// then overwritten from the source.
				SelectedWidgetGroup dstSwg = destination.CreateWidgetGroup(swg.WidgetGroup.Def);
				WidgetGroupDesigner.SetActive(dstSwg, swg.IsActive);
				dstSwg.WidgetTypeId = swg.WidgetTypeId;
				dstSwg.Save();

				foreach (WidgetGroupParameter param in swg.GetParameters())
				{
					// First throws if the new group lacks a parameter definition the source has.
					WidgetGroupParameter dstParam = dstSwg.GetParameters().First(p => p.Definition.Id == param.Definition.Id);
					dstParam.Value = param.Value;
					dstParam.Save();
				}
			}
		}
		/// <summary>
		/// Copy bus device parameters
		/// </summary>
		/// <param name="source">Bus device source</param>
		/// <param name="destination">Bus device destination</param>
		private static void CopyBusDeviceParams(BusDevice source, BusDevice destination)
		{
			string sql = "select * from BUS_DEVICE_PARAM"
										+ " where DEV_ID = " + source.Id;
			using (ForwardRecordset frs = Db.Forward(sql))
			{
				using (var drs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_PARAM where 1 = 0"))
				{
					while (!frs.EOF)
					{
						drs.AddNew();

						drs["PRMD_ID"] = frs.String("PRMD_ID");
						drs["PRM_VALUE"] = frs.String("PRM_VALUE");
						drs["PRM_ACTIVE"] = frs.Bool("PRM_ACTIVE");
						drs["DEV_ID"] = destination.Id;

						drs.Update();
						frs.MoveNext();
					}
				}
			}
		}
		/// <summary>
		/// Copy bus device attributes
		/// </summary>
		/// <param name="source">Bus device source</param>
		/// <param name="destination">Bus device destination</param>
		private static void CopyBusDeviceAttributes(BusDevice source, BusDevice destination)
		{
			string sql = "select * from BUS_DEVICE_ATTRIBUTE"
										+ " where DEV_ID = " + source.Id;
			using (ForwardRecordset frs = Db.Forward(sql))
			{
				using (var drs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_ATTRIBUTE where 1 = 0"))
				{
					while (!frs.EOF)
					{
						drs.AddNew();

						drs["ATTRD_ID"] = frs.String("ATTRD_ID");
						drs["ATTR_VALUE"] = frs.String("ATTR_VALUE");
						drs["ATTR_ACTIVE"] = frs.Bool("ATTR_ACTIVE");
						drs["DEV_ID"] = destination.Id;

						drs.Update();
						frs.MoveNext();
					}
				}
			}
		}

		/// <summary>
		/// Copy power device parameters
		/// </summary>
		/// <param name="source">Power device source</param>
		/// <param name="destination">Power device destination</param>
		private static void CopyPowerDeviceParams(PowerDevice source, PowerDevice destination)
		{
			string sql = "select * from POWER_DEVICE_PARAM"
										+ " where FN_ID = " + source.Id;
			using (ForwardRecordset frs = Db.Forward(sql))
			{
				using (var drs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_PARAM where 1 = 0"))
				{
					while (!frs.EOF)
					{
						drs.AddNew();

						drs["PRMD_ID"] = frs.String("PRMD_ID");
						drs["PRM_VALUE"] = frs.String("PRM_VALUE");
						drs["PRM_ACTIVE"] = frs.Bool("PRM_ACTIVE");
						drs["FN_ID"] = destination.Id;

						drs.Update();
						frs.MoveNext();
					}
				}
			}
		}
		/// <summary>
		/// Copy power device attributes
		/// </summary>
		/// <param name="source">Power device source</param>
		/// <param name="destination">Power device destination</param>
		private static void CopyPowerDeviceAttributes(PowerDevice source, PowerDevice destination)
		{
			string sql = "select * from POWER_DEVICE_ATTRIBUTE"
										+ " where FN_ID = " + source.Id;

			using (ForwardRecordset frs = Db.Forward(sql))
			{
				using (var drs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_ATTRIBUTE where 1 = 0"))
				{
					while (!frs.EOF)
					{
						drs.AddNew();

						drs["ATTRD_ID"] = frs.String("ATTRD_ID");
						drs["ATTR_VALUE"] = frs.String("ATTR_VALUE");
						drs["ATTR_ACTIVE"] = frs.Bool("ATTR_ACTIVE");
						drs["FN_ID"] = destination.Id;

						drs.Update();
						frs.MoveNext();
					}
				}
			}
		}
		#endregion

		#region Récuperer Children , peut aussi appartenir au gestionnaire

		/// <summary>
		/// Récupérer tous les enfants du domaine
		/// </summary>
		/// <param name="domain">Domain à récuperer les enfants</param>
		/// <returns>Collection des enfants</returns>
		public static IReadOnlyCollection<Domain> GetAllChildren(this Domain domain)
		{
			List<Domain> children = new List<Domain>();
			// Depth-first, with each parent listed before its own children.
			GetChildrenRec(domain, children);
			return children;
		}
		/// <summary>
		/// Récupérer les enfants du domaine récursivement
		/// </summary>
		/// <param name="domain">Domain à récuperer les enfants</param>
		/// <param name="children">List des sous domaines des enfants du domaine</param>
		private static void GetChildrenRec(Domain domain, ICollection<Domain> children)
		{
			foreach (Domain child in domain.GetChildren())
			{
				children.Add(child);
				GetChildrenRec(child, children);
			}
		}
		#endregion

		#region GetMapped

		/// <summary>
		/// Récupérer les devices placés dans le domaine
		/// </summary>
		/// <param name="dom">Domaine à qui on souhaite afficher les devices</param>
		/// <returns>Contenu des devices de ce domaine</returns>
		public static IReadOnlyCollection<AbstractDevice> GetMappedDevices(this Domain dom, bool externalOnly = false, DeviceType type = default(DeviceType))
		{
			List<AbstractDevice> res = new List<AbstractDevice>();
			// The default type returns both bus and power devices.
			if (type == default(DeviceType) || type == DeviceType.Bus)
			{
				string sql = "select D.* from BUS_DEVICE D, DEVICE_MAP M where D.DEV_ID = M.DEV_ID and M.DEV_TYPE = " + (int)DeviceType.Bus + " and M.DOM_ID = " + dom.Id;
				// With externalOnly, only devices shown here but belonging to another domain are
				// returned.
				if (externalOnly)
					sql += " and D.DOM_ID <> " + dom.Id;
				using (ForwardRecordset rs = Db.Forward(sql))
				{
					while (!rs.EOF)
					{
						BusDevice dev = new BusDevice();
						dev.Load(rs);
						res.Add(dev);
						rs.MoveNext();
					}
				}
			}
			if (type == default(DeviceType) || type == DeviceType.Power)
			{
				// DEV_ID is also exposed as FN_ID so Load can fill the device's function identity.
				string sql = "select D.*, D.DEV_ID as FN_ID from POWER_DEVICE D, DEVICE_MAP M where D.DEV_ID = M.DEV_ID and M.DEV_TYPE = " + (int)DeviceType.Power + " and M.DOM_ID = " + dom.Id;
				if (externalOnly)
					sql += " and D.DOM_ID <> " + dom.Id;
				using (ForwardRecordset rs = Db.Forward(sql))
				{
					while (!rs.EOF)
					{
						PowerDevice dev = new PowerDevice();
						dev.Load(rs);
						res.Add(dev);
						rs.MoveNext();
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Récupérer les devices placés dans le domaine
		/// </summary>
		/// <param name="dom">Domaine à qui on souhaite afficher les devices</param>
		/// <returns>Contenu des devices de ce domaine</returns>
		public static IReadOnlyCollection<AbstractDevice> GetExternalDevices(this Domain dom)
		{
			// Devices shown on this domain's map that belong to other domains.
			return dom.GetMappedDevices(true);
		}

		/// <summary>
		/// Récupérer les links placés dans le domaine
		/// </summary>
		/// <param name="dom">Domaine à qui on souhaite afficher les links</param>
		/// <returns>Contenu des links de ce domaine</returns>
		public static IReadOnlyCollection<Link> GetMappedLinks(this Domain dom)
		{
			List<Link> res = new List<Link>();
			Db.Iterate("select L.* from LINK L, LINK_MAP M where L.LINK_ID = M.LINK_ID and M.DOM_ID = " + dom.Id, rs =>
			{
				Link lnk = new Link();
				lnk.Load(rs);
				res.Add(lnk);
			});
			return res;
		}
		#endregion

		/// <summary>
		/// Used for created devices when copy a domain
		/// </summary>
		private class CreatedDeviceKey
		{
			/// <summary>
			/// Get the source device Id
			/// </summary>
			public int SourceId { get; private set; }

			/// <summary>
			/// Get the created device Id
			/// </summary>
			public int CreatedId { get; private set; }

			/// <summary>
			/// Get the device type
			/// </summary>
			public DeviceType Type { get; private set; }

			/// <summary>
			/// Create a created device key
			/// </summary>
			/// <param name="source">Source device</param>
			/// <param name="created">Created device</param>
			public CreatedDeviceKey(AbstractDevice source, AbstractDevice created)
			{
				// Type comes from the source, so a key always matches the source's kind.
				SourceId = source.Id;
				CreatedId = created.Id;
				Type = source.DeviceType;
			}

			/// <summary>
			/// Returns if obj is equal to this
			/// </summary>
			/// <param name="obj">Objet to compare</param>
			/// <returns>True if objet is equal to this, else false</returns>
			public override bool Equals(object obj)
			{
				CreatedDeviceKey key = obj as CreatedDeviceKey;
				// Equality and hash use all three fields. A key is only found by rebuilding the
				// exact triple.
				return key != null && SourceId == key.SourceId && CreatedId == key.CreatedId && Type == key.Type;
			}

			/// <summary>
			/// Get the hashCode of the instance
			/// </summary>
			/// <returns>Hashcode</returns>
			public override int GetHashCode()
			{
				return HashCodeHelper.GetHashCode(SourceId, CreatedId, Type);
			}
		}

		/// <summary>
		/// Used for created functions when copy a domain
		/// </summary>
		private class CreatedFunctionKey
		{
			/// <summary>
			/// Get the source function Id
			/// </summary>
			public int SourceId { get; private set; }

			/// <summary>
			/// Get the created function Id
			/// </summary>
			public int CreatedId { get; private set; }

			/// <summary>
			/// Get the function type
			/// </summary>
			public FunctionType Type { get; private set; }

			/// <summary>
			/// Create a created function key
			/// </summary>
			/// <param name="sourceId">Source function Id</param>
			/// <param name="createdId">Created function Id</param>
			/// <param name="type">Function type</param>
			public CreatedFunctionKey(int sourceId, int createdId, FunctionType type)
			{
				SourceId = sourceId;
				CreatedId = createdId;
				Type = type;
			}

			/// <summary>
			/// Create a created function key
			/// </summary>
			/// <param name="source">Source function</param>
			/// <param name="created">Created function</param>
			public CreatedFunctionKey(IFunction source, IFunction created) : this(source.Id, created.Id, source.FunctionType)
			{
			}

			/// <summary>
			/// Returns if obj is equal to this
			/// </summary>
			/// <param name="obj">Objet to compare</param>
			/// <returns>True if objet is equal to this, else false</returns>
			public override bool Equals(object obj)
			{
				CreatedFunctionKey key = obj as CreatedFunctionKey;
				// Same rule as CreatedDeviceKey: all three fields must match.
				return key != null && SourceId == key.SourceId && CreatedId == key.CreatedId && Type == key.Type;
			}

			/// <summary>
			/// Get the hashCode of the instance
			/// </summary>
			/// <returns>Hashcode</returns>
			public override int GetHashCode()
			{
				return HashCodeHelper.GetHashCode(SourceId, CreatedId, Type);
			}
		}
	}
}
