/*
 * Represents a device attached to a bus and persists it in the BUS_DEVICE table, binding each
 * device to a library Product along with its catalog product, reference and preset. Load fills the
 * object from a record, and Save writes it back. The physical device and the auxiliary power
 * supply are resolved lazily, the first time they are read. Related rows (functions, links,
 * parameters, attributes, group addresses, instructions, widget groups) are queried by device Id
 * and memoized in a per-instance model cache under a key made from the method name and its
 * arguments; nothing in this class clears that cache. Product must be assigned before
 * CatalogProduct, Reference, BusType or most queries are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.DB;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// The IWithModelCache implementation at the bottom supplies the cache that every query method
    /// goes through.
    /// </summary>
    public class BusDevice : AbstractDevice, IWithWidgetGroups, IWithModelCache
    {
        #region Member Data 
        CatalogProduct                          m_catalogProduct;
        ProductReference                        m_ref;
        PhysicalDevice                          m_physicalDevice;
        /// <summary>
        /// Persisted id of the auxiliary power supply device, stored in BDEV_AUXPOWERSUPPLY; 0
        /// means there is none.
        /// </summary>
        int                                     m_auxPowerSupplyId;
        /// <summary>
        /// Instance built from m_auxPowerSupplyId on first read, or assigned directly through the
        /// internal setter.
        /// </summary>
        BusDevice                               m_auxPowerSupply;
        /// <summary>
        /// Created on first access through IWithModelCache.Cache and kept for the lifetime of this
        /// object.
        /// </summary>
        IModelCache                             m_cache;
        #endregion Member Data

        #region ctor
        public BusDevice () : base ()
        {
            // A new device stays Unconfigured and Uncomputed until Load replaces these states with
            // the stored values.
            BusState = BusDeviceBusState.Unconfigured;
            CommState = BusDeviceCommState.Uncomputed;
        }
        #endregion ctor

        #region Interface IDevice implmentation
        public override DeviceType DeviceType { get { return DeviceType.Bus; } }
        #endregion Interface IDevice implmentation

        #region Public properties

        /// <summary>
        /// Read through Product on every call, so it throws a NullReferenceException while Product
        /// is unset.
        /// </summary>
        public BusType BusType => Product.BusType;

        /// <summary>
        /// Product definition of the device
        /// </summary>
        public Product Product { get; internal set; }

        /// <summary>
        /// Product Revision of the device
        /// </summary>
        public int ProductRev { get; internal set; }

        /// <summary>
        /// Catalog product of the device
        /// </summary>
        public CatalogProduct CatalogProduct
        {
            get { return m_catalogProduct; }
            set
            {
                // A null value clears the catalog product without any check; a non-null value
                // needs Product already set. For example, a catalog product whose ProductId is "A"
                // assigned to a device whose Product.Id is "B" throws.
                if (value != null && value.ProductId != Product.Id)
                {
                    throw new ArgumentException($"The catalog product {value.Id} does not match the product {Product.Id}");
                }
                m_catalogProduct = value;
            }
        }
        
        /// <summary>
        /// Reference of the device
        /// </summary>
        public ProductReference Reference
        {
            get { return m_ref; }
            set
            {
                // Same rule as CatalogProduct: null is accepted, and a reference belonging to
                // another product throws.
                if (value != null && value.ProductId != Product.Id)
                {
                    throw new ArgumentException($"The reference {value.Id} does not match the product {Product.Id}");
                }
                m_ref = value;
            }
        }
        
        /// <summary>
        /// Preset of the device
        /// </summary>
        public string PresetId { get; set; }

        /// <summary>
        /// Looked up again on every read by scanning Product.Presets; an id that no preset matches
        /// yields null.
        /// </summary>
        public ProductPreset Preset => PresetId is null ? null : Product.Presets.FirstOrDefault(p => p.Id == PresetId);

        /// <summary>
        /// State of the bus device on the bus
        /// </summary>
        public BusDeviceBusState       BusState { get; internal set; }

        /// <summary>
        /// Communication state of the bus device
        /// </summary>
        public BusDeviceCommState CommState { get; internal set; }

        /// <summary>
        /// Physical device
        /// </summary>
        public PhysicalDevice          PhysicalDevice
        {
            get
            {
                // A built device is kept, but when the result is null (an auxiliary power supply,
                // an unlisted bus type, or no matching record) the lookup runs again on the next
                // read.
                if (m_physicalDevice == null)
                {
                    var busType = BusType;
                    switch (busType)
                    {
                        case BusType.SMode:
                            m_physicalDevice = new SModeDevice ();
                            // Each concrete physical device is loaded using this bus device's Id
                            // as its key.
                            m_physicalDevice.LoadFromKey(Id);
                            break;
                        case BusType.Tp1PowerSupply:
                            m_physicalDevice = new Tp1PowerSupplyDevice ();
                            m_physicalDevice.LoadFromKey(Id);
                            break;
                        case BusType.Modbus:
                            m_physicalDevice = new ModbusDevice ();
                            m_physicalDevice.LoadFromKey(Id);
                            break;
                        case BusType.CBus:
                            m_physicalDevice = new CBusDevice ();
                            m_physicalDevice.LoadFromKey(Id);
                            break;
                        // An auxiliary power supply has no physical device, so it leaves the field
                        // null.
                        case BusType.AuxiliaryPowerSupply:
                            break;
                    }

                    // Discards a loaded object whose DeviceId is not this Id, so callers get null
                    // rather than an empty device; when the field is already null the comparison
                    // is also true and it stays null.
                    if (m_physicalDevice?.DeviceId != Id)
                    {
                        m_physicalDevice = null;
                    }
                }
                return m_physicalDevice;
            }
        }

        /// <summary>
        /// Get the Auxiliary power supply (if any)
        /// </summary>
        public BusDevice AuxiliaryPowerSupply
        {
            get
            {
                // Loads only for a positive stored id, e.g. 0 gives null. If LoadFromId finds no
                // row, the returned device is left blank rather than null.
                if (m_auxPowerSupply == null && m_auxPowerSupplyId > 0)
                {
                    m_auxPowerSupply = new BusDevice ();
                    m_auxPowerSupply.LoadFromId (m_auxPowerSupplyId);
                }
                return m_auxPowerSupply;
            }
            internal set
            {
                // Keeps the id in step with the instance so that Save persists the new supply, or
                // 0 when it is cleared.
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

        #endregion Public Properties

        #region Load Save
        /// <summary>
        /// Load a device from a recordset
        /// </summary>
        /// <param name="rs">The recordset to load from</param>
        public override void Load (Recordset rs)
        {
            // Load Base members
            LoadDevice (rs);

            // Specific
            Product = LibraryManager.GetProduct (rs.String ("DEVD_ID"))
                ?? throw new ArgumentException ($"The product {rs.String ("DEVD_ID")} does not exist");
            // Catalog product fallback chain: the stored DEVD_CATALOG among non-deprecated
            // entries, then the same id in the full catalog, then any non-deprecated entry for the
            // product, then any entry, and otherwise it throws. For example, a stored id that is
            // now deprecated is found by the second step. Product is assigned first because the
            // setter checks against Product.Id.
            CatalogProduct = LibraryManager.FullCatalogWithoutDeprecated.FirstOrDefault (c => c.ProductId == Product.Id
                && c.Id == rs.String ("DEVD_CATALOG")) ?? LibraryManager.FullCatalog.FirstOrDefault (c => c.ProductId == Product.Id
                && c.Id == rs.String ("DEVD_CATALOG")) ?? LibraryManager.FullCatalogWithoutDeprecated.FirstOrDefault (c => c.ProductId == Product.Id)
                ?? LibraryManager.FullCatalog.FirstOrDefault (c => c.ProductId == Product.Id)
                ?? throw new ArgumentException ($"No catalog product could be found for the product {Product.Id}");
            // An unknown DEVD_REF gives a null Reference instead of an error.
            Reference = Product.References.FirstOrDefault (r => rs.String ("DEVD_REF") == r.Id);
            // Missing numeric columns default to 0; for the two state columns that becomes enum
            // value 0.
            ProductRev = rs.Int ("DEVD_REV", 0);
            PresetId = rs.String ("PRE_ID");
            BusState = (BusDeviceBusState) rs.Int ("BDEV_BUS_STATE", 0);
            CommState = (BusDeviceCommState) rs.Int ("BDEV_COMM_STATE", 0);
            m_auxPowerSupplyId = rs.Int ("BDEV_AUXPOWERSUPPLY", (0));
        }

        /// <summary>
        /// Load a device from its Id
        /// </summary>
        /// <param name="id"></param>
        public override void LoadFromId (int id)
        {
            // When no row has this id, the object is left unchanged, including its Id.
            using (var rs = DB.Db.Forward ("Select * from BUS_DEVICE Where DEV_ID = " + id))
            {
                if (rs.EOF == false)
                {
                    Load (rs);
                }
            }
        }

        /// <summary>
        /// Save the device in the database
        /// </summary>
        public override void Save ()
        {
            // EOF means no row exists yet for this Id, so a new row is added; DEVD_ID, DEVD_TYPE
            // and the product revision are set only at that point.
            using (var rs = DB.Db.Insert($"select * from BUS_DEVICE where DEV_ID = {Id}", "DEV_ID"))
            {
                if (rs.EOF == true)
                {
                    rs.AddNew();
                    
                    rs["DEVD_ID"] = Product.Id;
                    // Only a new row takes the product's current revision; an existing row keeps
                    // the ProductRev it was loaded with.
                    ProductRev = Product.Revision;
                    
                    rs["DEVD_TYPE"] = Product.BusType;
                }
                // Specific
                SaveDevice(rs);

                rs ["DEVD_CATALOG"] = CatalogProduct?.Id;
                rs ["DEVD_REF"] = Reference?.Id;
                rs ["DEVD_REV"] = ProductRev;
                rs ["PRE_ID"] = PresetId;
                rs ["BDEV_BUS_STATE"] = BusState;
                rs["BDEV_COMM_STATE"] = CommState;
                // Written from the id field, so an auxiliary supply that was assigned but not yet
                // saved is stored as its current Id.
                rs ["BDEV_AUXPOWERSUPPLY"] = m_auxPowerSupplyId;
                rs.Update ();

                // Reads DEV_ID back after Update, so a newly inserted row's key becomes this
                // device's Id.
                Id = rs.Int ("DEV_ID", (0));
            }
        }

        /// <summary>
        /// Delete the device in the database
        /// </summary>
        public override void Delete ()
        {
            // The deletion runs inside a transaction. On any exception the transaction is rolled
            // back, and the original exception is rethrown to the caller.
            DB.Db.BeginTrans ();
            try
            {
                DeleteDatabase.DeleteBusDevice(Id.ToString());
                DB.Db.CommitTrans ();
            }
            catch (Exception )
            {
                DB.Db.RollbackTrans ();
                throw;
            }
        }
        #endregion Load Save

        #region Public methods
        /// <summary>
        /// Returns the bus functions available
        /// </summary>
        /// <returns></returns>
        public override IReadOnlyCollection<IFunction> GetFunctions ()
        {
            // Returns only the active functions, in FN_ORDER order, from the same cache entry as
            // GetConfigurableFunctions.
            return GetConfigurableFunctions ();
        }

        /// <summary>
        /// Returns links used by function of this bus device
        /// </summary>
        /// <returns></returns>
        public override IReadOnlyCollection<Link> GetLinks()
        {
            // Unites two kinds of link: links that list one of this device's functions as a
            // member, and links that reach the device through a power connection attached to one
            // of its functions. UNION drops a link that appears in both sets.
            return ((IWithModelCache) this).Cache.Get ( "GetLinks", () =>
                {
                    var links = new List<Link>();
                    string sql = 
                        "select L.* " +
                        "from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M, LINK L " + 
                        "where F.FN_ID = M.FN_ID and M.LINK_ID = L.LINK_ID " + 
                        "and F.DEV_ID = " + Id + " " +
                        "union " +
                        "select L.* " +
                        "from BUS_FUNCTION F, BUS_FUNCTION_CONNECTION FC, POWER_CONNECTION PC, LINK_MEMBER_POWER_DEVICE M, LINK L " +
                        "where F.FN_ID = FC.FN_ID and FC.PC_ID = PC.PC_ID and PC.DEV_ID = M.FN_ID " + 
                        "and M.LINK_ID = L.LINK_ID " +
                        "and F.DEV_ID = " + Id;
                    using (var rs = DB.Db.Forward(sql))
                    {
                        while (rs.EOF == false)
                        {
                            var link = new Link();
                            link.Load(rs);
                            links.Add(link);
                            rs.MoveNext();
                        }
                     }
                    return links;
                });
        }

        /// <summary>
        /// Gets a function from its ID inside the Welsaria.Peldenor.Core.Library
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        public BusFunction GetFunction(string channelId)
        {
            // Cached per channel id, e.g. under the key "GetFunctionC1"; the channel id is passed
            // through DB.Db.Str before it goes into the SQL. Returns null when no function
            // matches.
            return ((IWithModelCache)this).Cache.Get("GetFunction" + channelId, 
                ()=>
                {
                    using (var rs = DB.Db.Forward("select * from BUS_FUNCTION where DEV_ID = " + Id + 
                    " and FN_DEVID = " + DB.Db.Str(channelId)))
                    {
                        BusFunction fn = null;
                        if (rs.EOF == false)
                        {
                            fn = new BusFunction() {Device = this};
                            fn.Load(rs);
                        }
                        return fn;
                        
                    }
                });
        }

        /// <summary>
        /// Returns the functions that may be configured for this bus device, in growing order of
        /// configuration.
        /// </summary>
        /// <returns></returns>
        internal IReadOnlyCollection<BusFunction>  GetConfigurableFunctions ()
        {
            return ((IWithModelCache)this).Cache.Get ( "GetConfigurableFunctions", 
                 () =>
                {
                    var fns = new List<BusFunction> (5);
                    // Keeps rows with a non-zero FN_ACTIVE and sorts them by FN_ORDER, which is
                    // the growing configuration order the summary refers to.
                    using (var rs = DB.Db.Forward ("select * from BUS_FUNCTION where DEV_ID = " + Id + " and FN_ACTIVE <> 0 order by FN_ORDER"))
                    {
                        while (rs.EOF == false)
                        {
                            var fn = new BusFunction () {Device = this};
                            fn.Load (rs);
                            fns.Add (fn);
                            rs.MoveNext ();
                        }
                    }
                    return fns;
                });
        }

        /// <summary>
        /// Get the group addresses assigned to a CBusDevice or a ModbusDevice
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<GroupAddress> GetGroupAddresses (bool removable = false)
        {
            // The flag is part of the key ("GetGroupAddressesFalse" or "GetGroupAddressesTrue"),
            // so the two variants are cached separately.
            return ((IWithModelCache) this).Cache.Get ( "GetGroupAddresses" + removable, 
                 () =>
                 {
                     var res = new List<GroupAddress>(10);
                     var sql = "select * from GROUP_ADDRESS where DEV_ID = " + Id;
                     // With removable false, only rows with GA_REMOVABLE = 0 are returned; with
                     // true, every row for the device is returned.
                     if (removable == false)
                     {
                         sql += " and GA_REMOVABLE = 0";
                     }
                     DB.Db.Iterate (sql, rs =>
                                         {
                                             var ga = new GroupAddress () {Device = this};
                                             ga.Load (rs);
                                             res.Add (ga);
                                         });
                     return res;
                 });
        }

        /// <summary>
        /// Returns the bus device parameters
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
        {
            // activeOnly defaults to true here but to false in GetParameter, and each value has
            // its own cache entry.
            return ((IWithModelCache)this).Cache.Get ( "GetParameters" + activeOnly,
                () =>
                {
                    var params1 = new List<BusParameter>(50);
                    string sql = "select * from BUS_DEVICE_PARAM where DEV_ID = " + Id;
                    if (activeOnly)
                    {
                        sql += " and PRM_ACTIVE <> 0";
                    }
                    using (var rs = DB.Db.Forward(sql))
                    {
                        while (rs.EOF == false)
                        {
                            // Each parameter is built with this object's runtime type and with
                            // this device as its Parent.
                            var param = new BusParameter(GetType()) {Parent = this};
                            param.Load(rs);
                            params1.Add(param);
                            rs.MoveNext();
                        }
                    }
                    return params1;
                });
        }

        /// <summary>
        /// Returns a bus device parameter from its ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="activeOnly"></param>
        /// <returns></returns>
        public BusParameter GetParameter(string id, bool activeOnly = false)
        {
            // Filters the cached list instead of running its own query, and caches the match under
            // a key such as "GetParameterP1False". The first parameter whose DefinitionId equals
            // id wins.
            return ((IWithModelCache)this).Cache.Get ( "GetParameter" + id + activeOnly,
                            () => GetParameters(activeOnly).FirstOrDefault(param => param.DefinitionId == id));
        }

        /// <summary>
        /// Returns the bus device attributes
        /// </summary>
        /// <returns></returns>
        internal IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            // Same pattern as GetParameters, applied to BUS_DEVICE_ATTRIBUTE and its ATTR_ACTIVE
            // flag.
            return ((IWithModelCache)this).Cache.Get ( "GetAttributes" + activeOnly,
                () =>
                {
                    var attributes = new List<BusAttribute> (5);
                    var sql = "select * from BUS_DEVICE_ATTRIBUTE where DEV_ID = " + Id;
                    if (activeOnly)
                    {
                        sql += " and ATTR_ACTIVE <> 0";
                    }
                    using (var rs = DB.Db.Forward(sql))
                    {
                        while (rs.EOF == false)
                        {
                            var attribute = new BusAttribute(GetType()) {Parent = this};
                            attribute.Load(rs);
                            attributes.Add(attribute);
                            rs.MoveNext();
                        }
                    }
                    return attributes;
                });
        }

        /// <summary>
        /// Returns a bus device attribute from its ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="activeOnly"></param>
        /// <returns></returns>
        internal BusAttribute GetAttribute(string id, bool activeOnly = false)
        {
            // Finds the attribute in the cached GetAttributes list by DefinitionId; by default the
            // search includes inactive attributes.
            return ((IWithModelCache)this).Cache.Get ( "GetAttribute" + id + activeOnly,
                            () => {
                                return GetAttributes(activeOnly).FirstOrDefault(attr => attr.DefinitionId == id);
                            });
        }

        /// <summary>
        /// Returns all the functions of the Bus device
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<BusFunction> GetAllFunctions ()
        {
            return ((IWithModelCache) this).Cache.Get ( "GetAllFunctions", 
                () =>
                {
                    var fns = new List<BusFunction>();
                    // Unlike GetConfigurableFunctions, this applies no FN_ACTIVE filter, so
                    // inactive functions are included, still sorted by FN_ORDER.
                    using (var rs = DB.Db.Forward ("select * from BUS_FUNCTION where DEV_ID = " + Id + " order by FN_ORDER"))
                    {
                        while (rs.EOF == false)
                        {
                            var fn = new BusFunction { Device = this };
                            fn.Load (rs);
                            fns.Add (fn);
                            rs.MoveNext ();
                        }
                    }
                    return fns;
                });
        }

        /// <summary>
        /// Returns the instructions associated with this bus device
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<Instruction> GetInstructions ()
        {
            return ((IWithModelCache)this).Cache.Get ( "GetInstructions",
                () =>
                {
                    var instructions = new List<Instruction>(5);
                    using (var rs = DB.Db.Forward ("select * from BUS_DEVICE_INSTRUCTION where DEV_ID = " + Id))
                    {
                        while (rs.EOF == false)
                        {
                            // Each row's INSTR_ID is resolved against Product.Instructions. Rows
                            // with no matching instruction are skipped, and the results are the
                            // product's own Instruction objects.
                            var instr =
                                Product.Instructions.FirstOrDefault(i => i.Id == rs.String("INSTR_ID"));
                            if (instr != null)
                            {
                                instructions.Add(instr);
                            }

                            rs.MoveNext();
                        }
                    }
                    return instructions;
                });
        }

        #region Widgets
        /// <summary>
        /// Returns the widget group of the product.
        /// </summary>
        /// <param name="wgId"></param>
        /// <returns></returns>
        public ProductWidgetGroup GetProductWidgetGroup (string wgId)
        {
            // The key is built with a null second part; when the group is missing, TryGetValue
            // leaves pwg null, and null is returned.
            Product.ProductWidgetGroups.TryGetValue(ProductWidgetGroup.BuildKey(wgId, null), out var pwg);
            return pwg;
        }

        /// <summary>
        /// Gets the widget groups used by this bus device
        /// </summary>
        /// <param name="svType"></param>
        /// <param name="activeOnly"></param>
        /// <returns></returns>
        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType, bool activeOnly)
        {
            // The key combines both arguments, e.g. one entry per supervision type and activity
            // flag.
            return ((IWithModelCache)this).Cache.Get($"GetSelectedWidgetGroups{svType}{activeOnly}", 
                () => {
                    var res = new List<SelectedWidgetGroup>();
                    string sql = $"select * from WIDGET_GROUP where WG_ITEMTYPE = {(int) ItemType} " +
                                 $"and WG_ITEMID = {Id}";
                    // SupervisionType.None means no filter on the supervision type.
                    if (svType != SupervisionType.None)
                    {
                        sql += $" and WG_SVTYPE = {(int) svType}";
                    }
                    if (activeOnly)
                    {
                        sql += " and WG_ACTIVE <> 0";
                    }
                    using (var rs = DB.Db.Forward(sql))
                    {
                        while (rs.EOF == false)
                        {
                            var wg = new SelectedWidgetGroup { Item = this };
                            wg.Load(rs);
                            res.Add(wg);
                            rs.MoveNext();
                        }
                    }
                    return res;
                });
        }
        #endregion Widgets
        #endregion Public methods

        #region Internal methods        
        /// <summary>
        /// A cloned bus device uses its own instance of database and won't impact the database
        /// instance used by others.
        /// It must only be used if its associated instance of database is re-created each time
        /// a transaction is started
        /// </summary>
        /// <returns></returns>
        internal BusDevice Clone ()
        {
            // Reads the row again into a new BusDevice, which gets its own empty cache; returns
            // null when the row no longer exists.
            using (var rs = DB.Db.Forward ("select * from BUS_DEVICE where DEV_ID = " + Id, true))
            {
                BusDevice device = null;
                if (rs.EOF == false)
                {
                    device = new BusDevice ();
                    device.Load (rs);
                }
                return device;
            }
        }

        /// <summary>
        /// Copies a bus device, no reference kept in database
        /// </summary>
        /// <returns></returns>
        internal BusDevice Copy()
        {
            // The copy keeps the default Id and the constructor's bus and comm states. Product
            // comes before CatalogProduct and Reference in the initializer because their setters
            // check Product.Id. Reading AuxiliaryPowerSupply here may load the supply from the
            // database.
            var device = new BusDevice
                {
                    Name = Name,
                    Product = Product,
                    ProductRev = ProductRev,
                    CatalogProduct = CatalogProduct,
                    Reference = Reference,
                    PresetId = PresetId,
                    AuxiliaryPowerSupply = AuxiliaryPowerSupply
                };
            return device;
        }
        #endregion Internal methods

        #region IWithWidgetGroups Implementation
        public WidgetGroupItemType ItemType => WidgetGroupItemType.BusDevice;

        /// <summary>
        /// Widget groups come from the product definition, not from this device's rows; see
        /// GetSelectedWidgetGroups for those.
        /// </summary>
        public IReadOnlyCollection<WidgetGroup> WidgetGroups => Product.WidgetGroups;
        #endregion IWithWidgetGroups Implementation

        #region  IWithModelCache Implementation

        /// <summary>
        /// Implemented explicitly, so code in this class reaches the cache by casting to
        /// IWithModelCache.
        /// </summary>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                if (m_cache == null)
                {
                    m_cache = ModelCacheExtensions.NewInstance();
                }

                return m_cache;
            }
        }
        #endregion IWithModelCache Implementation
    }
}
