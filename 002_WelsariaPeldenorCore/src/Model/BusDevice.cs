using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	/// Bus device
	/// </summary>
	[DebuggerDisplay("{Id} - {Name}")]
	public class BusDevice : AbstractDevice, IWithWidgetGroups, IWithModelCache
	{
		CatalogProduct m_catalogProduct;
		ProductReference m_ref;

		PhysicalDevice m_physicalDevice;
		int m_auxPowerSupplyId;
		BusDevice m_auxPowerSupply;

		/// <summary>
		/// Device Type
		/// </summary>
		public override DeviceType DeviceType { get => DeviceType.Bus; }
		/// <summary>
		/// Bus Type
		/// </summary>
		public BusType BusType { get => Product.BusType; }
		/// <summary>
		/// The product
		/// </summary>
		public Product Product { get; internal set; }
		/// <summary>
		/// Product revision
		/// </summary>
		public int ProductRev { get; internal set; }
		/// <summary>
		/// Catalog product if any
		/// </summary>
		public CatalogProduct CatalogProduct
		{
			get => m_catalogProduct;
			set 
			{
				// A null value is accepted and skips the check. A non-null value requires Product
				// to be set already and to have the same product id.
				if(value != null && value.ProductId != Product.Id)
				{
					throw new ArgumentException("The catalog product " + value.Id + " does not match the product " + Product.Id);
				}
				m_catalogProduct = value;
			}
		}
		/// <summary>
		/// Product reference
		/// </summary>
		public ProductReference Reference
		{
			get => m_ref;
			set
			{
				if (value != null && value.ProductId != Product.Id)
				{
					throw new ArgumentException("The reference " + value.Id + " does not match the product " + Product.Id);
				}
				m_ref = value;
			}
		}
		/// <summary>
		/// Preset Id
		/// </summary>
		public string PresetId { get; set; }
		/// <summary>
		/// Product preset
		/// </summary>
		public ProductPreset Preset
		{
			get
			{
				if(PresetId == null)
				{
					return null;
				}
				// Returns null both when no preset is set and when the product has no preset with
				// this id.
				return Product.Presets.FirstOrDefault(p => p.Id == PresetId);
			}
		}
		/// <summary>
		/// Bus State
		/// </summary>
		public BusDeviceBusState BusState { get; internal set; }
		/// <summary>
		/// Communication state
		/// </summary>
		public BusDeviceCommState CommState { get; internal set; }
		/// <summary>
		/// Physical Device Data
		/// </summary>
		public PhysicalDevice PhysicalDevice
		{
			get 
			{
				if (m_physicalDevice == null)
				{
					// This lets the debugger know that evaluating the property may depend on other
					// threads, since it reads from the database.
					Debugger.NotifyOfCrossThreadDependency();
					switch (BusType)
					{
						case BusType.SMode:
							m_physicalDevice = new SModeDevice();
							m_physicalDevice.LoadFromKey(Id);
							break;
						case BusType.Tp1PowerSupply:
							m_physicalDevice = new Tp1PowerSupplyDevice();
							m_physicalDevice.LoadFromKey(Id);
							break;
						case BusType.Modbus:
							m_physicalDevice = new ModbusDevice();
							m_physicalDevice.LoadFromKey(Id);
							break;
						case BusType.Zigbee:
							m_physicalDevice = new ZigbeeDevice();
							m_physicalDevice.LoadFromKey(Id);
							break;
						case BusType.Extension:
							m_physicalDevice = new ExtensionDevice();
							m_physicalDevice.LoadFromKey(Id);
							break;
						case BusType.CBus:
							m_physicalDevice = new CBusDevice();
							m_physicalDevice.LoadFromKey(Id);
							break;
					}
					// The result is discarded when no stored record matched this Id, or when the
					// bus type has no case above. The field then stays null, so the next read
					// tries to load again.
					if (m_physicalDevice?.DeviceId != Id)
					{
						m_physicalDevice = null;
					}
				}
				return m_physicalDevice;
			}
		}
		/// <summary>
		/// Auxiliary power supply device
		/// </summary>
		public BusDevice AuxiliaryPowerSupply
		{
			get
			{
				// An id of 0 or less means there is no auxiliary supply. The device is loaded once
				// on first read, and the setter keeps the id in step with the instance.
				if (m_auxPowerSupply == null && m_auxPowerSupplyId > 0)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_auxPowerSupply = new BusDevice();
					m_auxPowerSupply.LoadFromId(m_auxPowerSupplyId);
				}
				return m_auxPowerSupply;
			}
			internal set
			{
				m_auxPowerSupply = value;
				if (m_auxPowerSupply == null)
				{
					m_auxPowerSupplyId = 0;
				}
				else
				{
					m_auxPowerSupplyId = m_auxPowerSupply.Id;
				}
			}
		}

		#region IWithWidgetGroups

		/// <summary>
		/// The item type
		/// </summary>
		public WidgetGroupItemType ItemType { get => WidgetGroupItemType.BusDevice; } 
		/// <summary>
		/// The list of available widget groups
		/// </summary>
		public IReadOnlyCollection<WidgetGroup> WidgetGroups { get => Product.WidgetGroups; }

		#endregion

		#region IWithModelCache
		IModelCache m_cache;
		IModelCache IWithModelCache.Cache
		{
			get
			{
				if (m_cache == null)
				{
					// The cache is created on first use and lives as long as this instance.
					m_cache = ModelCacheExtensions.NewInstance();
				}
				return m_cache;
			}
		}
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public BusDevice()
		{
			// These are the states of a device that has not been loaded. Load overwrites them with
			// the stored values.
			BusState = BusDeviceBusState.Unconfigured;
			CommState = BusDeviceCommState.Uncomputed;
		}

		/// <summary>
		/// Loads a saved device, and not a prototype
		/// </summary>
		/// <param name="rs"></param>
		/// <exception cref="ArgumentException"></exception>
		public override void Load(Recordset rs)
		{
			LoadDevice(rs);
			// Product must be assigned before CatalogProduct and Reference, because their setters
			// compare against Product.Id and the catalog lookups below use it.
			Product = LibraryManager.GetProduct(rs.String("DEVD_ID")) ?? throw new ArgumentException("The product " + rs.String("DEVD_ID") + " does not exist");
			// The catalog product is looked up in this order: the stored DEVD_CATALOG id among
			// non-deprecated entries, then the same id including deprecated ones, then any
			// non-deprecated entry of the product, then any entry of the product. If none of these
			// matches, loading fails with an exception.
			CatalogProduct = LibraryManager.FullCatalogWithoutDeprecated.FirstOrDefault(c => c.ProductId == Product.Id && c.Id == rs.String("DEVD_CATALOG")) 
				?? LibraryManager.FullCatalog.FirstOrDefault(c => c.ProductId == Product.Id && c.Id == rs.String("DEVD_CATALOG"))
				?? LibraryManager.FullCatalogWithoutDeprecated.FirstOrDefault(c => c.ProductId == Product.Id)
				?? LibraryManager.FullCatalog.FirstOrDefault(c => c.ProductId == Product.Id)
				?? throw new ArgumentException("No catalog product could be found for the product " + Product.Id);
			Reference = Product.References.FirstOrDefault(r => rs.String("DEVD_REF") == r.Id);
			ProductRev = rs.Int("DEVD_REV");
			PresetId = rs.String("PRE_ID");
			// Stored integers are cast directly to the enums without any range check.
			BusState = (BusDeviceBusState)rs.Int("BDEV_BUS_STATE");
			CommState = (BusDeviceCommState)rs.Int("BDEV_COMM_STATE");
			m_auxPowerSupplyId = rs.Int("BDEV_AUXPOWERSUPPLY");
		}
		/// <summary>
		/// Load device from its Id
		/// </summary>
		/// <param name="id"></param>
		public override void LoadFromId(int id)
		{
			using (var rs = DB.Db.Forward("Select * from BUS_DEVICE Where DEV_ID = " + id.ToString()))
			{
				// When no row matches, the instance is left unchanged.
				if (!rs.EOF)
				{
					Load(rs);
				}
			}
		}
		/// <summary>
		/// Save device
		/// </summary>
		public override void Save()
		{
			using (var rs = DB.Db.Insert(string.Format("select * from BUS_DEVICE where DEV_ID = {0}", Id), "DEV_ID"))
			{
				// Product id, bus type and revision are only written when the row is created. On
				// later saves ProductRev keeps whatever value it holds, whether loaded or
				// assigned.
				if (rs.EOF)
				{
					rs.AddNew();
					rs["DEVD_ID"] = Product.Id;
					ProductRev = Product.Revision;
					rs["DEVD_TYPE"] = Product.BusType;
				}

				SaveDevice(rs);
				rs["DEVD_CATALOG"] = CatalogProduct?.Id;
				rs["DEVD_REF"] = Reference?.Id;
				rs["DEVD_REV"] = ProductRev;
				rs["PRE_ID"] = PresetId;
				rs["BDEV_BUS_STATE"] = BusState;
				rs["BDEV_COMM_STATE"] = CommState;
				rs["BDEV_AUXPOWERSUPPLY"] = m_auxPowerSupplyId;

				rs.Update();
				// The id is read back after Update so that a newly inserted row gives this
				// instance its assigned id.
				Id = rs.Int("DEV_ID");
			}
		}
		/// <summary>
		/// Delete device and cascade
		/// </summary>
		public override void Delete()
		{
			// The cascade runs in one transaction. Any failure rolls back every deletion and the
			// exception is rethrown to the caller.
			DB.Db.BeginTrans();
			try
			{
				DeleteDatabase.DeleteBusDevice(Id.ToString());
				DB.Db.CommitTrans();
			}
			catch (Exception)
			{
				DB.Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Get list of device's configurable functions
		/// </summary>
		/// <returns></returns>
		public override IReadOnlyCollection<IFunction> GetFunctions()
		{
			return GetConfigurableFunctions();
		}
		/// <summary>
		/// Get the list of associated links
		/// </summary>
		/// <returns></returns>
		public override IReadOnlyCollection<Link> GetLinks()
		{
			// Each result is cached per instance under the method name plus its arguments, for
			// example "GetParametersTrue". Database changes made after the first call are not seen
			// while the cache lives.
			return ((IWithModelCache)this).Cache.Get<IReadOnlyCollection<Link>>(nameof(GetLinks), () =>
			{
				var res = new List<Link>();
				// The union covers links where one of this device's functions is a direct member,
				// and links whose member is a power device connected to one of its functions.
				// UNION drops rows that appear in both.
				string sql = "select L.* from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M, LINK L" +
" where F.FN_ID = M.FN_ID and M.LINK_ID = L.LINK_ID and F.DEV_ID = " + Id.ToString() + 
" union select L.* from BUS_FUNCTION F, BUS_FUNCTION_CONNECTION FC, POWER_CONNECTION PC, LINK_MEMBER_POWER_DEVICE M, LINK L" +
" where F.FN_ID = FC.FN_ID and FC.PC_ID = PC.PC_ID and PC.DEV_ID = M.FN_ID and M.LINK_ID = L.LINK_ID and F.DEV_ID = " + Id.ToString();

				using (var rs = DB.Db.Forward(sql))
				{
					while (!rs.EOF)
					{
						var l = new Link();
						l.Load(rs);
						res.Add(l);
						rs.MoveNext();
					}
				}
				return res;
			});
		}
		/// <summary>
		/// Get a function from its channel Id
		/// </summary>
		/// <param name="channelId"></param>
		/// <returns></returns>
		public BusFunction GetFunction(string channelId)
		{
			return ((IWithModelCache)this).Cache.Get("GetFunction" + channelId, () =>
			{
				using (var rs = DB.Db.Forward("select * from BUS_FUNCTION where DEV_ID = " + Id.ToString() + " and FN_DEVID = " + DB.Db.Str(channelId)))
				{
					BusFunction res = null;
					if (!rs.EOF)
					{
						// Device is set before Load so that the function is bound to this instance
						// while it loads.
						res = new BusFunction() { Device = this };
						res.Load(rs);
					}
					return res;
				}
			});
		}
		/// <summary>
		/// Get list of device's functions that can be configured. Result list is orderd
		/// </summary>
		/// <returns></returns>
		internal IReadOnlyCollection<BusFunction> GetConfigurableFunctions()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetConfigurableFunctions), () =>
			{
				var res = new List<BusFunction>(5);
				using (var rs = DB.Db.Forward("select * from BUS_FUNCTION where DEV_ID = " + Id.ToString() + " and FN_ACTIVE <> 0 order by FN_ORDER"))
				{
					while (!rs.EOF)
					{
						var fn = new BusFunction() { Device = this };
						fn.Load(rs);
						res.Add(fn);
						rs.MoveNext();
					}
				}
				return res;
			});
		}
		/// <summary>
		/// Get list of device's group addresses
		/// </summary>
		/// <param name="removable">if true, return only addresses that can be removed, else return only addresses that cannot be removed</param>
		/// <returns></returns>
		public IReadOnlyCollection<GroupAddress> GetGroupAddresses(bool removable = false)
		{
			return ((IWithModelCache)this).Cache.Get<List<GroupAddress>>(nameof(GetGroupAddresses) + removable.ToString(), () =>
			{
				var res = new List<GroupAddress>(10);
				var sql = "select * from GROUP_ADDRESS where DEV_ID = " + Id.ToString();
				// When removable is true, no GA_REMOVABLE filter is added.
				if (!removable)
				{
					sql += " and GA_REMOVABLE = 0";
				}
				DB.Db.Iterate(sql, rs =>
				{
					var ga = new GroupAddress() { Device = this };
					ga.Load(rs);
					res.Add(ga);
				});
				return res;
			});
		}
		/// <summary>
		/// Get all parameters of the device
		/// </summary>
		/// <param name="activeOnly">Return active parameters only</param>
		/// <returns></returns>
		public IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetParameters) + activeOnly.ToString(), () =>
			{
				var res = new List<BusParameter>(50);
				var sql = "select * from BUS_DEVICE_PARAM where DEV_ID = " + Id.ToString();
				if (activeOnly)
				{
					sql += " and PRM_ACTIVE <> 0";
				}
				using (var rs = DB.Db.Forward(sql))
				{
					while (!rs.EOF)
					{
						// The runtime type of this device is passed, not BusDevice itself, so
						// subclasses are reported as their own type.
						var param = new BusParameter(GetType()) { Parent = this };
						param.Load(rs);
						res.Add(param);
						rs.MoveNext();
					}
				}
				return res;
			});
		}
		/// <summary>
		/// Get parameter by its definition id
		/// </summary>
		/// <param name="id"></param>
		/// <param name="activeOnly"></param>
		/// <returns></returns>
		public BusParameter GetParameter(string id, bool activeOnly = false)
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetParameter) + id + activeOnly.ToString(), () =>
			{
				// The default here is activeOnly = false, while GetParameters defaults to true, so
				// inactive parameters are searched unless asked otherwise. Each id/flag pair is
				// cached separately.
				return GetParameters(activeOnly).FirstOrDefault(param => param.DefinitionId == id);
			});
		}
		/// <summary>
		/// Get all atributes of the device
		/// </summary>
		/// <param name="activeOnly">Return active parameters only</param>
		/// <returns></returns>
		internal IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true)
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetAttributes) + activeOnly.ToString(), () =>
			{
				var res = new List<BusAttribute>(5);
				var sql = "select * from BUS_DEVICE_ATTRIBUTE where DEV_ID = " + Id.ToString();
				if(activeOnly)
				{
					sql += " and ATTR_ACTIVE <> 0";
				}
				using (var rs = DB.Db.Forward(sql))
				{
					while (!rs.EOF)
					{
						var attr = new BusAttribute(GetType()) { Parent = this };
						attr.Load(rs);
						res.Add(attr);
						rs.MoveNext();
					}
				}
				return res;
			});
		}
		/// <summary>
		/// Get attribute by its definition id
		/// </summary>
		/// <param name="id"></param>
		/// <param name="activeOnly"></param>
		/// <returns></returns>
		internal BusAttribute GetAttribute(string id, bool activeOnly = false)
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetAttribute) + id + activeOnly.ToString(), () =>
			{
				return GetAttributes(activeOnly).FirstOrDefault(attr => attr.DefinitionId == id);
			});
		}

		/// <summary>
		/// Get all fucntions of the bus device
		/// </summary>
		/// <returns></returns>
		public IReadOnlyCollection<BusFunction> GetAllFunctions()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetAllFunctions), () =>
			{
				var res = new List<BusFunction>();
				using (var rs = DB.Db.Forward("select * from BUS_FUNCTION where DEV_ID = " + Id.ToString() + " order by FN_ORDER"))
				{
					while (!rs.EOF)
					{
						var fn = new BusFunction() { Device = this };
						fn.Load(rs);
						res.Add(fn);
						rs.MoveNext();
					}
				}
				return res;
			});
		}
		/// <summary>
		/// Get list of instructions associated to the device
		/// </summary>
		/// <returns></returns>
		public IReadOnlyCollection<Instruction> GetInstructions()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetInstructions), () =>
			{
				var res = new List<Instruction>(5);
				using (var rs = DB.Db.Forward("select * from BUS_DEVICE_INSTRUCTION where DEV_ID = " + Id.ToString()))
				{
					while (!rs.EOF)
					{
						// Instruction ids that are absent from the product's instructions are
						// skipped.
						var instr = Product.Instructions.FirstOrDefault(i => i.Id == rs.String("INSTR_ID"));
						if (instr != null)
						{
							res.Add(instr);
						}
						rs.MoveNext();
					}
				}
				return res;
			});
		}
		/// <summary>
		/// Get product widget group
		/// </summary>
		/// <param name="wgId"></param>
		/// <returns></returns>
		public ProductWidgetGroup GetProductWidgetGroup(string wgId)
		{
			Product.ProductWidgetGroups.TryGetValue(ProductWidgetGroup.BuildKey(wgId, null), out var wg);
			return wg;
		}
		/// <summary>
		/// Get list of widget group that are actually selected for this device
		/// </summary>
		/// <param name="svType"></param>
		/// <param name="activeOnly"></param>
		/// <returns></returns>
		public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType, bool activeOnly)
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetSelectedWidgetGroups) + svType.ToString() + activeOnly.ToString(), () =>
			{
				var res = new List<SelectedWidgetGroup>();
				var sql = "select * from WIDGET_GROUP where WG_ITEMTYPE = " + ((int)ItemType).ToString() + 
					" and WG_ITEMID = " + Id.ToString();
				// SupervisionType.None applies no supervision-type filter.
				if(svType != SupervisionType.None)
				{
					sql += " and WG_SVTYPE = " + ((int)svType).ToString();
				}
				if(activeOnly)
				{
					sql += " and WG_ACTIVE <> 0";
				}
				using (var rs = DB.Db.Forward(sql))
				{
					while(!rs.EOF)
					{
						var wg = new SelectedWidgetGroup() { Item = this };
						wg.Load(rs);
						res.Add(wg);
						rs.MoveNext();
					}
				}
				return res;
			});
		}

		/// <summary>
		/// Clone a bus device from the database
		/// </summary>
		/// <returns></returns>
		internal BusDevice Clone()
		{
			using (var rs = DB.Db.Forward("select * from BUS_DEVICE where DEV_ID = " + Id.ToString(), true))
			{
				BusDevice copy = null;
				// Returns null when the row no longer exists. Otherwise it returns a new instance
				// loaded from the stored row, so unsaved changes on this instance are not carried
				// over.
				if (!rs.EOF)
				{
					copy = new BusDevice();
					copy.Load(rs);
				}
				return copy;
			}
		}
		/// <summary>
		/// Copy this instance. The copy is not bound to the database, and can be saved
		/// </summary>
		/// <returns></returns>
		internal BusDevice Copy()
		{
			// The initializer assigns Product before CatalogProduct and Reference so that their
			// setters can check against it. Id is not copied, and reading AuxiliaryPowerSupply
			// here may load that device from the database.
			return new BusDevice
			{
				Name = this.Name,
				Product = this.Product,
				ProductRev = this.ProductRev,
				CatalogProduct = this.CatalogProduct,
				Reference = this.Reference,
				PresetId = this.PresetId,
				AuxiliaryPowerSupply = this.AuxiliaryPowerSupply,
			};
		}
    }
}
