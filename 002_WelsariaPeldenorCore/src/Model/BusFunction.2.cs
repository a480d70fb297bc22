/*
 * Models one function channel of a bus device, stored as a row of BUS_FUNCTION, and resolves its
 * channel definition lazily from the owning device's product. Load fills the object from a
 * recordset and Save inserts or updates that row. The Get* methods build SQL keyed on this
 * function's Id to read related rows: connected power devices, panel connectors, parameters,
 * attributes, links, group addresses and widget groups. Each of these results goes through a
 * per-instance model cache under a key made of the method name plus its arguments. Existence
 * checks such as CheckConnected and IsInLink query the database directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Model {
    public class BusFunction : AbstractFunction, IWithWidgetGroups, IWithModelCache {
        /// <summary>
        /// Channel id read from FN_DEVID; it selects the Channel within the device's product and
        /// forms half of the product widget group key.
        /// </summary>
        private string m_defId;
        /// <summary>
        /// Resolved channel, filled on first access of Channel.
        /// </summary>
        private Channel m_def;
        private bool m_visible;
        /// <summary>
        /// Created on first access through IWithModelCache.Cache, so a function that never runs a
        /// query allocates no cache.
        /// </summary>
        private IModelCache m_cache;

        public override FunctionType FunctionType { get { return FunctionType.Bus; } }

        public override Channel Channel {
            get {
                // Resolution needs both Device and m_defId; the cast throws if Device is not a
                // BusDevice, and First throws InvalidOperationException when the product has no
                // channel with that id.
                if(m_def == null) {
                    BusDevice dev = (BusDevice)Device;
                    m_def = dev.Product.Channels.First(c => c.Id == m_defId);
                }
                return m_def;
            }
        }
        public bool IsVisible {
            get { return m_visible; }
            set {
                // A channel marked ForceVisible keeps the function visible whatever is assigned;
                // because this reads Channel, m_defId and the device must already be available
                // when the setter runs.
                if(Channel.ForceVisible) {
                    m_visible = true;
                } else {
                    m_visible = value;
                }
            }
        }
        public bool IsActive { get; internal set; }

        //P/I widget groups
        public WidgetGroupItemType ItemType { get { return WidgetGroupItemType.BusFunction; } }
        /// <summary>
        /// The groups belong to the channel type, so every function sharing that type returns the
        /// same collection.
        /// </summary>
        public IReadOnlyCollection<Welsaria.Peldenor.Core.Library.Commons.WidgetGroup> WidgetGroups { get { return Channel.Type.WidgetGroups; } }
        public ProductWidgetGroup GetProductWidgetGroup(string wgId) {
            ProductWidgetGroup pwg;
            // The key combines the widget group id with this function's channel id; TryGetValue
            // leaves pwg null when the product defines no such entry, so callers get null.
            Channel.Product.ProductWidgetGroups.TryGetValue(ProductWidgetGroup.BuildKey(wgId, m_defId), out pwg);
            return pwg;
        }

        //Caching
        IModelCache IWithModelCache.Cache {
            get {
                if(m_cache == null) {
                    m_cache = ModelCacheExtensions.NewInstance();
                }
                return m_cache;
            }
        }

        /// <summary>
        /// Order matters: m_defId must be set before IsVisible, whose setter resolves Channel to
        /// check ForceVisible.
        /// </summary>
        public override void Load(Recordset rs) {
            LoadFunction(rs);
            m_defId = rs.String("FN_DEVID");
            IsVisible = rs.Bool("FN_VISIBLE", false);
            IsActive = rs.Bool("FN_ACTIVE", false);
        }

        public override void LoadFromId(int id) {
            // When no row has this id the object is left as it was.
            using(ForwardRecordset rs = DB.Db.Forward("select * from BUS_FUNCTION Where FN_ID = " + id, true)) {
                if(!rs.EOF) {
                    Load(rs);
                }
            }
        }

        public override void Save() {
            // A function whose Id matches no row gets a new record; FN_DEVID is written only then,
            // so an existing function's channel is never rewritten.
            using(DynaRecordset rs = DB.Db.Insert("select * from BUS_FUNCTION Where FN_ID = " + Id, "FN_ID")) {
                if(rs.EOF) {
                    rs.AddNew();
                    rs["FN_DEVID"] = m_defId;
                }
                rs["DEV_ID"] = DeviceId;
                SaveFunction(rs);
                // FN_ORDER is refreshed from the channel on every save rather than stored
                // independently.
                rs["FN_ORDER"] = Channel.Order;
                rs["FN_VISIBLE"] = IsVisible;
                rs["FN_ACTIVE"] = IsActive;
                rs.Update();
                // Reads the key back from the saved row so a newly added function takes that row's
                // FN_ID as its Id.
                Id = rs.Int("FN_ID", 0);
            }
        }

        public override void Delete() {
            DeleteDatabase.DeleteBusFunction(Id.ToString());
        }

        /// <summary>
        /// Builds the owning device as a BusDevice loaded from DeviceId.
        /// </summary>
        protected override AbstractDevice CreateDevice() {
            BusDevice dev = new BusDevice();
            dev.LoadFromId(DeviceId);
            return dev;
        }

        public override IReadOnlyCollection<IFunction> GetConnectedFunctions() {
            return ((IWithModelCache)this).Cache.Get("GetConnectedFunctions", () => {
                var lista = new List<IFunction>();
                // Joins through BUS_FUNCTION_CONNECTION and POWER_CONNECTION to reach the power
                // devices wired to this function, sorted by DEV_NAME; each device's DEV_ID is also
                // returned under the column name FN_ID.
                string sql = "Select P.*, P.DEV_ID as FN_ID from POWER_CONNECTION PC, POWER_DEVICE P, BUS_FUNCTION_CONNECTION FC";
                sql += " where FC.FN_ID = " + Id;
                sql += " and PC.DEV_ID = P.DEV_ID ";
                sql += " and FC.PC_ID = PC.PC_ID ";
                sql += " order by DEV_NAME";
                using(ForwardRecordset rs = DB.Db.Forward(sql)) {
                    while(!rs.EOF) {
                        PowerDevice pwr = new PowerDevice();
                        pwr.Load(rs);
                        lista.Add(pwr);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        public override IReadOnlyCollection<PanelConnector> GetPanelConnectors() {
            return ((IWithModelCache)this).Cache.Get("GetPanelConnectors", () => {
                var lista = new List<PanelConnector>();
                // Panel connectors are those referenced by this function's rows in
                // BUS_FUNCTION_CONNECTION.
                using(ForwardRecordset rs = DB.Db.Forward("select PC.* from PANEL_CONNECTOR PC, BUS_FUNCTION_CONNECTION FC where PC.PC_ID = FC.PC_ID and FC.FN_ID = " + Id)) {
                    while(!rs.EOF) {
                        PanelConnector pc = new PanelConnector();
                        pc.Load(rs);
                        lista.Add(pc);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        public override IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true) {
            // activeOnly is part of the key, so the filtered and unfiltered lists are cached
            // separately, for example "GetParametersTrue" and "GetParametersFalse".
            return ((IWithModelCache)this).Cache.Get("GetParameters" + activeOnly.ToString(), () => {
                var lista = new List<BusParameter>(20);
                string sql = "select * from BUS_FUNCTION_PARAM where FN_ID = " + Id;
                if(activeOnly) {
                    sql += " and PRM_ACTIVE <> 0";
                }
                using(ForwardRecordset rs = DB.Db.Forward(sql)) {
                    while(!rs.EOF) {
                        // Assigning Parent also sets ParentId, so the parameter never has to
                        // reload this function by id.
                        BusParameter param = new BusParameter(this.GetType()) { Parent = this };
                        param.Load(rs);
                        lista.Add(param);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        /// <summary>
        /// Unlike GetParameters this ignores PRM_ACTIVE and indexes by DefinitionId; Dictionary.Add
        /// throws ArgumentException if two rows of this function share a PRMD_ID.
        /// </summary>
        internal IReadOnlyDictionary<string, BusParameter> GetAllParameters() {
            return ((IWithModelCache)this).Cache.Get("GetAllParameters", () => {
                var dict = new Dictionary<string, BusParameter>(20);
                using(ForwardRecordset rs = DB.Db.Forward("select * from BUS_FUNCTION_PARAM where FN_ID = " + Id)) {
                    while(!rs.EOF) {
                        BusParameter param = new BusParameter(this.GetType()) { Parent = this };
                        param.Load(rs);
                        dict.Add(param.DefinitionId, param);
                        rs.MoveNext();
                    }
                }
                return dict;
            });
        }

        internal override IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true) {
            // Same pattern as GetParameters: the ATTR_ACTIVE filter applies only when activeOnly
            // is true, and each flag value has its own cache entry.
            return ((IWithModelCache)this).Cache.Get("GetAttributes" + activeOnly.ToString(), () => {
                var lista = new List<BusAttribute>(5);
                string sql = "select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = " + Id;
                if(activeOnly) {
                    sql += " and ATTR_ACTIVE <> 0";
                }
                using(ForwardRecordset rs = DB.Db.Forward(sql)) {
                    while(!rs.EOF) {
                        BusAttribute param = new BusAttribute(this.GetType()) { Parent = this };
                        param.Load(rs);
                        lista.Add(param);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        /// <summary>
        /// Holds all attributes regardless of ATTR_ACTIVE, keyed by DefinitionId; a duplicate
        /// definition id makes Add throw.
        /// </summary>
        internal IReadOnlyDictionary<string, BusAttribute> GetAllAttributes() {
            return ((IWithModelCache)this).Cache.Get("GetAllAttributes", () => {
                var dict = new Dictionary<string, BusAttribute>(20);
                using(ForwardRecordset rs = DB.Db.Forward("select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = " + Id)) {
                    while(!rs.EOF) {
                        BusAttribute attr = new BusAttribute(this.GetType()) { Parent = this };
                        attr.Load(rs);
                        dict.Add(attr.DefinitionId, attr);
                        rs.MoveNext();
                    }
                }
                return dict;
            });
        }

        /// <summary>
        /// Unites links that list this function directly with links that list a power device
        /// connected to it; UNION drops rows that appear in both halves.
        /// </summary>
        public override IReadOnlyCollection<Link> GetLinks() {
            return ((IWithModelCache)this).Cache.Get("GetLinks", () => {
                var lista = new List<Link>();
                string sql = "select L.*";
                sql += " from LINK_MEMBER_FUNCTION M, LINK L";
                sql += " where M.FN_ID = " + Id + " and M.LINK_ID = L.LINK_ID";
                sql += " union";
                sql += " select L.*";
                sql += " from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, LINK_MEMBER_POWER_DEVICE M, LINK L";
                sql += " where PC.PC_ID = FC.PC_ID and PC.DEV_ID = M.FN_ID and M.LINK_ID = L.LINK_ID and FC.FN_ID = " + Id;
                using(ForwardRecordset rs = DB.Db.Forward(sql)) {
                    while(!rs.EOF) {
                        Link lnk = new Link();
                        lnk.Load(rs);
                        lista.Add(lnk);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        /// <summary>
        /// True when at least one power connection is attached through BUS_FUNCTION_CONNECTION;
        /// this check bypasses the cache.
        /// </summary>
        protected override bool CheckConnected() {
            string sql = "select PC.DEV_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC";
            sql += " where FC.FN_ID = " + Id;
            sql += " and FC.PC_ID = PC.PC_ID ";
            return DB.Db.HasAny(sql);
        }

        /// <summary>
        /// A linkId of 0 or less matches any link; a positive id is appended to both halves of the
        /// union, and the second half covers links joined through connected power devices.
        /// </summary>
        public override bool IsInLink(int linkId = 0) {
            string sql = "select LINK_ID from LINK_MEMBER_FUNCTION where FN_ID = " + Id;
            if(linkId > 0) {
                sql += " and LINK_ID = " + linkId;
            }
            sql += " union ";
            sql += "select LINK_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, LINK_MEMBER_POWER_DEVICE M where PC.PC_ID = FC.PC_ID and PC.DEV_ID = M.FN_ID and FC.FN_ID = " + Id;
            if(linkId > 0) {
                sql += " and LINK_ID = " + linkId;
            }
            return DB.Db.HasAny(sql);
        }
        /// <summary>
        /// Electrical links count only direct membership of this function.
        /// </summary>
        public override bool IsInLinkElec(int linkId = 0) {
            string sql = "select LE_ID from LINK_ELEC_MEMBER_FUNCTION where FN_ID = " + Id;
            if(linkId > 0) {
                sql += " and LE_ID = " + linkId;
            }
            return DB.Db.HasAny(sql);
        }

        /// <summary>
        /// Caches the lookup itself on top of the cached list, for example key "GetParameterP1True"
        /// for id "P1"; returns null when no parameter has that definition id.
        /// </summary>
        public override BusParameter GetParameter(string id, bool activeOnly = true) {
            return (this as IWithModelCache).Cache.Get("GetParameter" + id + activeOnly.ToString(), () => {
                return GetParameters(activeOnly).FirstOrDefault(param => param.DefinitionId == id);
            });
        }

        public BusAttribute GetAttribute(string id, bool activeOnly = true) {
            return (this as IWithModelCache).Cache.Get("GetAttribute" + id + activeOnly.ToString(), () => {
                return GetAttributes(activeOnly).FirstOrDefault(attr => attr.DefinitionId == id);
            });
        }

        /// <summary>
        /// By default only rows with GA_REMOVABLE = 0 are returned; removable = true drops the
        /// filter and returns all rows.
        /// </summary>
        public IReadOnlyCollection<GroupAddress> GetGroupAddresses(bool removable = false) {
            return ((IWithModelCache)this).Cache.Get("GetGroupAddresses" + removable.ToString(), () => {
                var lista = new List<GroupAddress>(10);
                string sql = "select * from GROUP_ADDRESS where FN_ID = " + Id;
                if(!removable) {
                    sql += " and GA_REMOVABLE = 0";
                }
                using(ForwardRecordset rs = DB.Db.Forward(sql)) {
                    while(!rs.EOF) {
                        GroupAddress ga = new GroupAddress() { Function = this };
                        ga.Load(rs);
                        lista.Add(ga);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        public override IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null) {
            // The subunit is part of the key, so each subunit's datapoints are cached separately.
            return ((IWithModelCache)this).Cache.Get<IReadOnlyCollection<Datapoint>>("GetDatapoints" + subunit, () => {
                return GetDatapointsInternal("DATAPOINT", subunit);
            });
        }

        /// <summary>
        /// The default SupervisionType means no WG_SVTYPE filter; the enum value's name and the
        /// active flag form the cache key.
        /// </summary>
        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = default(SupervisionType), bool activeOnly = true) {
            return ((IWithModelCache)this).Cache.Get("GetSelectedWidgetGroups" + svType + activeOnly.ToString(), () => {
                var lista = new List<SelectedWidgetGroup>();
                string sql = "select * from WIDGET_GROUP where WG_ITEMTYPE = " + (int)ItemType + " and WG_ITEMID = " + Id;
                if(svType != default(SupervisionType)) {
                    sql += " and WG_SVTYPE = " + (int)svType;
                }
                if(activeOnly) {
                    sql += " and WG_ACTIVE <> 0";
                }
                using(ForwardRecordset rs = DB.Db.Forward(sql)) {
                    while(!rs.EOF) {
                        SelectedWidgetGroup swg = new SelectedWidgetGroup() { Item = this };
                        swg.Load(rs);
                        lista.Add(swg);
                        rs.MoveNext();
                    }
                }
                return lista;
            });
        }

        /// <summary>
        /// Re-reads the stored row into a new instance, so in-memory changes not yet saved are not
        /// carried over; returns null when the row is missing.
        /// </summary>
        internal BusFunction Clone() {
            using(ForwardRecordset rs = DB.Db.Forward("select * from BUS_FUNCTION where FN_ID = " + Id, true)) {
                BusFunction fn = null;
                if(!rs.EOF) {
                    fn = new BusFunction();
                    // The device is shared only if this instance has already loaded it, so cloning
                    // does not force a device load.
                    if(m_device != null) {
                        fn.Device = Device;
                    }
                    fn.Load(rs);
                }
                return fn;
            }
        }

        /// <summary>
        /// Produces an unsaved function for another device: Id is not copied and State starts as
        /// Untested.
        /// </summary>
        internal BusFunction Copy(AbstractDevice dev) {
            BusFunction bf = new BusFunction();
            bf.Device = dev;
            bf.State = FunctionState.Untested;
            bf.Name = Name;
            bf.Direction = Direction;
            bf.Invariance = Invariance;
            bf.Connector = Connector;
            bf.PresetId = PresetId;
            // m_defId must be copied before IsVisible, whose setter resolves Channel through the
            // new device's product.
            bf.m_defId = m_defId;
            bf.IsVisible = IsVisible;
            bf.IsActive = IsActive;
            return bf;
        }
    }
}
