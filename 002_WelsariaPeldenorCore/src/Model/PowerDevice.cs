/*
 * Models a power device that is also its own single power function. A private nested PowerFunction
 * carries the function state, and many public members pass straight through to it. Load, Save and
 * Delete use the POWER_DEVICE row, and the nested function sends its own Load, Save and Delete
 * back to the device. A power device is linked to bus functions through panel connectors:
 * POWER_CONNECTION and BUS_FUNCTION_CONNECTION rows that share a PC_ID. Widget groups are taken
 * from the first such bus function. Most query results are kept in a per-instance model cache,
 * under keys built from the method name and its arguments.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    [DebuggerDisplay("{Id} - {Name}")]
    public class PowerDevice : AbstractDevice, IFunction, IWithWidgetGroups, IWithModelCache
    {
        PowerFunction m_function;
        public PowerDevice()
        {
            // The inner function points back at this device, so that its persistence calls and the
            // Device property reach this object.
            m_function = new PowerFunction() { Device = this };
            CablingState = FunctionState.Untested;
        }
        Domain m_panel;
        public override DeviceType DeviceType
        {
            get { return DeviceType.Power; }
        }

        public override int Id
        {
            get { return base.Id; }
            // Keeps the inner function's id equal to the device id; the function queries filter on
            // FN_ID with this value.
            internal set
            {
                base.Id = value;
                m_function.Id = value;
            }
        }

        public override string Name {
            get { return base.Name; } 
            // The name is mirrored into the inner function the same way as Id.
            set {
                base.Name = value;
                m_function.Name = value;
            } 
        }
        public Product Product { get; internal set; }
        /// <summary>
        /// Uses the first catalog entry of the product; First throws if the product has none.
        /// </summary>
        public CatalogEntry CatalogEntry { get { return Product.CatalogEntries.First(); } }

        public int ChannelRev {
            get
            {
                return m_function.ChannelRev;
            }
            internal set {
                m_function.ChannelRev = value;
            }
         }

        public Channel Channel { get { return m_function.Channel; } }

        internal int? PanelId { get; set; }

        /// <summary>
        /// Loaded on first read from PanelId; the result stays null while PanelId has no value.
        /// </summary>
        public Domain Panel {
            get
            {
                if (m_panel == null)
                {
                    if (PanelId.HasValue)
                    {
                       Debugger.NotifyOfCrossThreadDependency();
                        m_panel = new Domain();
                        m_panel.LoadFromId(PanelId.Value);
                    }
                }
                return m_panel;
            }
            // Setting null clears PanelId, so Save writes a null PDEV_PANEL.
            internal set
            {
                m_panel = value;
                PanelId = m_panel != null ? m_panel.Id : (int?)null;
            }
        }

        public ChannelTypePreset Preset
        {
            get
            {
                // Falls back in three steps: the preset matching PresetId, then the default
                // preset, then the first preset. First throws when the channel type has no presets
                // at all.
                return Channel.Type.Presets.FirstOrDefault(p => p.Id == PresetId) ?? 
                    Channel.Type.Presets.FirstOrDefault(p => p.IsDefault == true) ?? Channel.Type.Presets.First();
            }
        }

        public bool IsLinkedToPower { get; internal set; }
        public string Comments { get; set; }
        public FunctionState CablingState { get; set; }
        double? Power { get; set; }

        public override void Load(Recordset rs)
        {
            LoadDevice(rs);
            m_function.LoadFunction(rs);
            // The product must exist in the loaded power product library; First throws when no
            // product has this DEVD_ID.
            Product = LibraryManager.PowerProducts.First(p => p.Id == rs.String("DEVD_ID"));
            PanelId = rs.Nullable<int>("PDEV_PANEL");
            IsLinkedToPower = rs.Bool("PDEV_LINKED_TO_POWER", false);
            Comments = rs.String("PDEV_COMMENTS");
            // The stored integer is cast straight to the enum; a missing value gives state 0.
            CablingState = (FunctionState)rs.Int("PDEV_CABLING_STATE", 0);
            Power = rs.Nullable<double>("PDEV_POWER");
        }

        public override void LoadFromId(int id)
        {
            // DEV_ID is selected a second time as FN_ID, as in PanelConnector.GetPowerDevices, so
            // the function part of Load finds its id.
            using (var rs = DB.Db.Forward("select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where DEV_ID = " + id.ToString(), true))
            {
                if (!rs.EOF)
                    Load(rs);
            }
        }

        public override void Save()
        {
            using (var rs = DB.Db.Insert("select * from POWER_DEVICE where DEV_ID = " + Id.ToString(), "DEV_ID"))
            {
                // DEVD_ID (the product) is written only when the row is new; later saves never
                // change it.
                if (rs.EOF)
                {
                    rs.AddNew();
                    rs["DEVD_ID"] = Product.Id;
                }
                SaveDevice(rs);
                m_function.SaveFunction(rs);

                rs["PDEV_PANEL"] = PanelId;
                rs["PDEV_LINKED_TO_POWER"] = IsLinkedToPower;
                rs["PDEV_COMMENTS"] = Comments;
                rs["PDEV_CABLING_STATE"] = CablingState;
                rs["PDEV_POWER"] = Power;

                rs.Update();
                // Setting Id after Update gives a new device its database id and, through the Id
                // setter, gives the same id to the inner function. DeviceId is set explicitly as
                // well.
                Id = rs.Int("DEV_ID", 0);
                m_function.Id = Id;
                m_function.DeviceId = Id;
            }
        }

        public override void Delete()
        {
            // The cascade delete runs in a transaction that is rolled back and rethrown on any
            // exception.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeletePowerDevice(Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        public override IReadOnlyCollection<IFunction> GetFunctions()
        {
            // The device is its only function.
            return new List<IFunction>(1) { this };
        }

        public override IReadOnlyCollection<Link> GetLinks()
        {
            return ((IWithModelCache)this).Cache.Get("GetLinks", () => m_function.GetLinks());
        }

        /// <summary>
        /// The function side of the device. Its function id is the DEV_ID, and its tables are the
        /// POWER_DEVICE_* tables.
        /// </summary>
        class PowerFunction : AbstractFunction
        {
            public override FunctionType FunctionType
            {
                get
                {
                    return FunctionType.Power;
                }
            }

            /// <summary>
            /// Load, LoadFromId, Save and Delete pass to the owning device, so the function never
            /// touches its own table.
            /// </summary>
            public override void Load(Recordset rs)
            {
                Device.Load(rs);
            }

            internal override void LoadFunction(Recordset rs)
            {
                base.LoadFunction(rs);
            }

            internal override void SaveFunction(DynaRecordset rs)
            {
                base.SaveFunction(rs);
            }

            public override void LoadFromId(int id)
            {
                Device.LoadFromId(id);
            }

            public override void Save()
            {
                Device.Save();
            }

            public override void Delete()
            {
                Device.Delete();
            }

            Channel m_channel;
            public override Channel Channel
            {
                get
                {
                    // Lazily takes the product's first channel; the device's Product must be set
                    // before the first read.
                    if (m_channel == null)
                        m_channel = ((PowerDevice)Device).Product.Channels.First();
                    return m_channel;
                }
            }

            protected override AbstractDevice CreateDevice()
            {
                // Returns the existing owner rather than building a new device.
                return Device;
            }

            public override IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null)
            {
                return base.GetDatapointsInternal("POWER_DEVICE_DATAPOINT", subunit);
            }

            protected override bool CheckConnected()
            {
                // The function counts as connected when any bus function shares a panel connector
                // with this device.
                return DB.Db.HasAny("select FC.FN_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC where PC.PC_ID = FC.PC_ID and PC.DEV_ID = " + Id.ToString());
            }

            public override bool IsInLink(int linkId = 0)
            {
                string q = "select LINK_ID from LINK_MEMBER_POWER_DEVICE where FN_ID = " + Id.ToString();
                // A linkId of 0 or less checks membership in any link; a positive value checks
                // that one link.
                if (linkId > 0)
                    q += " and LINK_ID = " + linkId.ToString();
                return DB.Db.HasAny(q);
            }

            public override bool IsInLinkElec(int linkId = 0)
            {
                string q = "select LE_ID from LINK_ELEC_MEMBER_POWER_DEVICE where FN_ID = " + Id.ToString();
                if (linkId > 0)
                    q += " and LE_ID = " + linkId.ToString();
                return DB.Db.HasAny(q);
            }

            public override IReadOnlyCollection<IFunction> GetConnectedFunctions()
            {
                var result = new List<IFunction>();

                // Bus functions are found through a shared PC_ID between the power and bus
                // connection tables.
                using (var rs = DB.Db.Forward("select F.* from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and PC.DEV_ID = " + Id.ToString(), false))
                {
                    while (!rs.EOF)
                    {
                        var func = new BusFunction();
                        func.Load(rs);
                        result.Add(func);
                        rs.MoveNext();
                    }
                }

                return result;
            }

            public override IReadOnlyCollection<PanelConnector> GetPanelConnectors()
            {
                var result = new List<PanelConnector>();

                using (var rs = DB.Db.Forward("select PC.* from PANEL_CONNECTOR PC, POWER_CONNECTION FC where PC.PC_ID = FC.PC_ID and FC.DEV_ID = " + Id.ToString(), false))
                {
                    while (!rs.EOF)
                    {
                        var connector = new PanelConnector();
                        connector.Load(rs);
                        result.Add(connector);
                        rs.MoveNext();
                    }
                }

                return result;
            }

            public override IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
            {
                var result = new List<BusParameter>(50);
                string q = "select * from POWER_DEVICE_PARAM where FN_ID = " + Id.ToString();
                // With activeOnly, rows whose PRM_ACTIVE is 0 are skipped.
                if (activeOnly)
                    q += " and PRM_ACTIVE <> 0";
                using (var rs = DB.Db.Forward(q, false))
                {
                    while (!rs.EOF)
                    {
                        var prm = new BusParameter(typeof(PowerDevice));
                        prm.Parent = Device;
                        prm.Load(rs);
                        result.Add(prm);
                        rs.MoveNext();
                    }
                }
                return result;
            }

            public override BusParameter GetParameter(string id, bool activeOnly = true)
            {
                // Filters the full list in memory, so each call runs the parameter query again;
                // caching happens in the outer device.
                return GetParameters(activeOnly).FirstOrDefault(param => param.DefinitionId == id);
            }

            internal override IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true)
            {
                var result = new List<BusAttribute>(5);
                string q = "select * from POWER_DEVICE_ATTRIBUTE where FN_ID = " + Id.ToString();
                if (activeOnly)
                    q += " and ATTR_ACTIVE <> 0";
                using (var rs = DB.Db.Forward(q, false))
                {
                    while (!rs.EOF)
                    {
                        var attr = new BusAttribute(typeof(PowerDevice));
                        attr.Parent = Device;
                        attr.Load(rs);
                        result.Add(attr);
                        rs.MoveNext();
                    }
                }
                return result;
            }

            public override IReadOnlyCollection<Link> GetLinks()
            {
                var result = new List<Link>();
                string q = "select L.*  from LINK_MEMBER_POWER_DEVICE M, LINK L where M.FN_ID = " + Id.ToString() + " and M.LINK_ID = L.LINK_ID";
                using (var rs = DB.Db.Forward(q, false))
                {
                    while (!rs.EOF)
                    {
                        var l = new Link();
                        l.Load(rs);
                        result.Add(l);
                        rs.MoveNext();
                    }
                }
                return result;
            }
        }

        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly)
        {
            // The cache key includes the flag, so the active-only and full lists are kept apart
            // ("GetAttributesTrue" and "GetAttributesFalse").
            return ((IWithModelCache)this).Cache.Get("GetAttributes" + activeOnly.ToString(), () =>
            {
                return m_function.GetAttributes(activeOnly);
            });
        }

        internal IReadOnlyDictionary<string, BusAttribute> GetAllAttributes()
        {
            return ((IWithModelCache)this).Cache.Get("GetAllAttributes", () =>
            {
                var result = new Dictionary<string, BusAttribute>(20);

                // No active filter is applied. Rows are keyed by DefinitionId, and a repeated
                // DefinitionId makes Dictionary.Add throw.
                using (var rs = DB.Db.Forward("select * from POWER_DEVICE_ATTRIBUTE where FN_ID = " + Id.ToString(), false))
                {
                    while (!rs.EOF)
                    {
                        var attr = new BusAttribute(GetType());
                        attr.Parent = this;
                        attr.Load(rs);
                        result.Add(attr.DefinitionId, attr);
                        rs.MoveNext();
                    }
                }

                return result;
            });
        }

        public BusAttribute GetAttribute(string id, bool activeOnly = true)
        {
            // The key joins the id and the flag, for example "GetAttributeXTrue". A null result
            // (no match) is cached the same way.
            return ((IWithModelCache)this).Cache.Get("GetAttribute" + id + activeOnly.ToString(), 
                () => GetAttributes(activeOnly).FirstOrDefault(attr => attr.DefinitionId == id));
        }

        public IEnumerable<ChannelTypePreset> Presets => Product.Channels.First().Type.Presets;

        /// <summary>
        /// Picks one device to stand for an electrically linked group: the one whose name sorts
        /// first. A device not linked to power always counts as first.
        /// </summary>
        public bool IsFirstInGroup()
        {
            if (IsLinkedToPower)
            {
                List<PowerDevice> group = new List<PowerDevice>();
                // The group holds the other members reached through electrical links, each as a
                // bare PowerDevice with only its Id set.
                AddInGroup(this, group);
                // Builds an IN list such as "12,15,20". This device's id may appear twice, which
                // does not change the query result.
                string ids = Id.ToString();
                foreach (var pow in group)
                    ids += ("," + pow.Id.ToString());

                using (var rs = DB.Db.Forward("select P.DEV_ID from POWER_DEVICE P where P.DEV_ID in ( " + ids + ") order by DEV_NAME", false))
                {
                    // Only the first row by DEV_NAME is checked; true only when that row is this
                    // device.
                    if (!rs.EOF)
                        if (rs.Int("DEV_ID", 0) == Id)
                            return true;
                }

            }
            else
                return true;

            return false;
        }

        /// <summary>
        /// Walks the electrical links depth first. For each link of the given device, it adds the
        /// other members not yet in the group and recurses into them.
        /// </summary>
        private void AddInGroup(PowerDevice powerDevice, List<PowerDevice> group)
        {
            // The inner select finds the device's links; the outer select lists the other members
            // of those links.
            string q = "Select L.FN_ID from LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID <> " + powerDevice.Id.ToString() + 
             " and LE_ID In ( select LE_ID  from LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID = " + powerDevice.Id.ToString() + ")";
            using (var rs = DB.Db.Forward(q, false))
            {
                while (!rs.EOF)
                {
                    int id = rs.Int("FN_ID", 0);
                    // The group list doubles as the visited set, which stops the recursion on
                    // cycles such as A linked to B linked to A.
                    if (group.Find(pow => pow.Id == id) == null)
                    {
                        var pow = new PowerDevice()
                        {
                            Id = id
                        };
                        group.Add(pow);
                        AddInGroup(pow, group);
                    }
                    rs.MoveNext();
                }
            }
        }

        public WidgetGroupItemType ItemType => WidgetGroupItemType.PowerDevice;

        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = SupervisionType.Unknown, 
            bool activeOnly = true)
        {
            return ((IWithModelCache)this).Cache.Get("GetSelectedWidgetGroups" + svType.ToString() + activeOnly.ToString(), () =>
            {
                // Only a connected device that is first in its group reports selected widget
                // groups, taken from its first connected bus function. All others get an empty
                // list.
                if (IsConnected && IsFirstInGroup())
                {
                    var func = GetWidgetFunction();
                    if (func != null)
                        return func.GetSelectedWidgetGroups(svType, activeOnly);
                }
                return new List<SelectedWidgetGroup>();
            });
        }

        public IReadOnlyCollection<WidgetGroup> WidgetGroups
        {
            get
            {
                var func = GetWidgetFunction();
                // Widget groups come from the channel type of the first connected bus function, or
                // an empty list when there is none.
                if (func != null)
                    return func.Channel.Type.WidgetGroups;
                return new List<WidgetGroup>();
            }
        }

        public ProductWidgetGroup GetProductWidgetGroup(string wgId)
        {
            var func = GetWidgetFunction();
            if (func != null)
                return func.GetProductWidgetGroup(wgId);
            return null;
        }

        public BusFunction GetWidgetFunction()
        {
            var result = GetConnectedFunctions();
            // The first connected function is cast with as, so a non-bus function gives null here.
            if (result.Count > 0)
                return result.First() as BusFunction;
            return null;
        }

        internal PowerDevice Copy()
        {
            // An unsaved duplicate with Id 0. Both states are reset to Untested and
            // IsLinkedToPower is cleared, while the panel, product and settings are kept.
            var result = new PowerDevice()
            {
                  Name = Name, Product = Product, Direction = Direction,  Invariance = Invariance, Connector = Connector,
                  State = FunctionState.Untested, PresetId = PresetId, IsLinkedToPower = false, PanelId = PanelId,
                  Comments = Comments, CablingState = FunctionState.Untested, Power = Power
             };

            return result;
        }

        internal PowerDevice Clone()
        {
            var result = new PowerDevice();
            // Reads a fresh object from the saved row, using the same query as LoadFromId.
            using (var rs = DB.Db.Forward("select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where DEV_ID = " + Id.ToString(), true))
            {
                if (!rs.EOF)
                    result.Load(rs);
            }
            return result;
        }

        /// <summary>
        /// These members pass through to the inner function, so the device and its function never
        /// hold separate values.
        /// </summary>
        public FunctionType FunctionType { get { return m_function.FunctionType; } }
        public FunctionState State { get { return m_function.State; } set { m_function.State = value; } }
        public FunctionInvariance Invariance { get { return m_function.Invariance; } set { m_function.Invariance = value; } }
        public FunctionDirection Direction { get { return m_function.Direction; }  internal set {  m_function.Direction = value; } }
        public string PresetId { get { return m_function.PresetId; } set { m_function.PresetId = value; } }
        public string Connector { get { return m_function.Connector; } set { m_function.Connector = value; } }
        public AbstractDevice Device { get { return m_function.Device; } }
        public int DeviceId { get { return m_function.DeviceId; } }
        public AbstractDevice GetDevice()
        {
            return m_function.GetDevice();
        }

        public IReadOnlyCollection<IFunction> GetConnectedFunctions()
        {
            return ((IWithModelCache)this).Cache.Get("GetConnectedFunctions", 
                () => m_function.GetConnectedFunctions());
        }

        public IReadOnlyCollection<PanelConnector> GetPanelConnectors()
        {
            return ((IWithModelCache)this).Cache.Get("GetPanelConnectors", 
                () => m_function.GetPanelConnectors());
        }

        public IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
        {
            return ((IWithModelCache)this).Cache.Get("GetParameters" + activeOnly.ToString(), 
                () => m_function.GetParameters(activeOnly));
        }

        public BusParameter GetParameter(string id, bool activeOnly = true)
        {
            return ((IWithModelCache)this).Cache.Get("GetParameter" + id + activeOnly.ToString(), 
                () => m_function.GetParameter(id, activeOnly));
        }

        internal IReadOnlyDictionary<string, BusParameter> GetAllParameters()
        {
            return ((IWithModelCache)this).Cache.Get("GetAllParameters", () =>
            {
                var result = new Dictionary<string, BusParameter>(20);

                // Loads every parameter row, active or not, keyed by DefinitionId; a repeated
                // DefinitionId makes Dictionary.Add throw.
                using (var rs = DB.Db.Forward("select * from POWER_DEVICE_PARAM where FN_ID = " + Id.ToString(), false))
                {
                    while (!rs.EOF)
                    {
                        var prm = new BusParameter(GetType());
                        prm.Parent = this;
                        prm.Load(rs);
                        result.Add(prm.DefinitionId, prm);
                        rs.MoveNext();
                    }
                }

                return result;
            });
        }

        public IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null)
        {
            // The subunit is appended to the key; a null subunit gives the plain key
            // "GetDatapoints".
            return ((IWithModelCache)this).Cache.Get("GetDatapoints" + subunit, () => m_function.GetDatapoints(subunit));
        }

        public bool IsConnected {
            get {
                return m_function.IsConnected;
            }
            internal set {
                m_function.IsConnected = value;
            } }
        public bool IsInLink(int linkId = 0)
        {
            return m_function.IsInLink(linkId);
        }

        public bool IsInLinkElec(int linkId = 0)
        {
            return m_function.IsInLinkElec(linkId);
        }

        public bool IsLinked
        {
            get
            {
                return m_function.IsLinked;
            }
        }

        /// <summary>
        /// Equality and hashing both come from the inner function object, which keeps the two
        /// consistent with each other.
        /// </summary>
        public override bool Equals(object func)
        {
            return m_function.Equals(func);
        }

        public override int GetHashCode()
        {
            return m_function.GetHashCode();
        }

        IModelCache m_cache;
        /// <summary>
        /// Created on first use; cached entries last as long as this device object.
        /// </summary>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                if (m_cache == null)
                    m_cache = ModelCacheExtensions.NewInstance();
                return m_cache;
            }
        }
    }
}
