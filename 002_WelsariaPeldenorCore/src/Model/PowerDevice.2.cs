using System;
using System.Collections.Generic;
using System.Linq;

using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// The physical device linked to the CPW electric bus.
    /// </summary>
    public class PowerDevice : AbstractDevice, IFunction, IWithWidgetGroups, IWithModelCache
    {
        /// <summary>
        /// The power function attached to the device.
        /// </summary>
        private PowerFunction m_function;

        /// <summary>
        /// Power domain, lazily loaded from PanelId.
        /// </summary>
        private Domain m_panel;

        #region // AbstractDevice : members

        public override DeviceType DeviceType
        {
            get
            {
                return DeviceType.Power;
            }
        }


        /// <summary>
        /// The ID identifies both the power device and its attached function.
        /// Updates the power function ID at the same time.
        /// </summary>
        public override int Id
        {
            get
            {
                return base.Id;
            }
            internal set
            {
                base.Id = value;
                // The device and its power function share one id; every set keeps both equal.
                m_function.Id = value;
            }
        }

        /// <summary>
        /// The name identifies both the power device and its attached function.
        /// Updates the power function name at the same time.
        /// </summary>
        public override string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                base.Name = value;
                // Kept equal to the function name, like Id.
                m_function.Name = value;
            }
        }

        #endregion

        #region // properties

        /// <summary>
        /// BUS product that defines the capabilities of the device.
        /// </summary>
        public Product Product
        {
            get;
            internal set;
        }

        /// <summary>
        /// Power catalog entry according to the product.
        /// </summary>
        public CatalogEntry CatalogEntry
        {
            get
            {
                // Throws if the product has no catalog entry.
                return Product.CatalogEntries.First();
            }
        }


        /// <summary>
        /// Identifies the channel and revision (see BUS channel).
        /// </summary>
        public int ChannelRev
        {
            get
            {
                return m_function.ChannelRev;
            }

            internal set
            {
                m_function.ChannelRev = value;
            }
        }

        /// <summary>
        /// Channel of the power device, taken from its product.
        /// </summary>
        public Channel Channel
        {
            get
            {
                return m_function.Channel;
            }
        }

        #endregion


        /// <summary>
        /// Identifier of the power domain. The powerdevice references directly
        /// a domain as main reference. Power connectors are scondary references
        /// that must refer to domains with the same IDs.
        /// </summary>
        internal int? PanelId
        {
            get;
            set;
        }

        /// <summary>
        /// Power domain in wich the power device is. This is its main reference
        /// for power domains.
        /// </summary>
        public Domain Panel
        {
            get
            {
                // Loaded on first access only; a null PanelId leaves Panel null.
                if (m_panel == null)
                {
                    if (PanelId.HasValue)
                    {
                        m_panel = new Domain();
                        m_panel.LoadFromId(PanelId.Value);
                    }
                }
                return m_panel;
            }
            internal set
            {
                m_panel = value;
                if (m_panel != null)
                {
                    PanelId = m_panel.Id;
                }
                else
                {
                    PanelId = null;
                }
            }
        }

        /// <summary>
        /// Returns the preset according to the product.
        /// </summary>
        public ChannelTypePreset Preset
        {
            get
            {
                // PresetId may name a preset missing from the channel type; the fallback is the
                // default preset, then the first one, which throws if the type has none.
                ChannelTypePreset preset = Channel.Type.Presets.FirstOrDefault(p => p.Id == PresetId);
                if (preset == null)
                {
                    // Channel Type != Product, we look for the default preset of the product channel type.
                    preset = Channel.Type.Presets.FirstOrDefault(p => p.IsDefault) ?? Channel.Type.Presets.First();

                }
                return preset;
            }
        }


        /// <summary>
        /// Indicate if the power device is member of at least one BUS power group link.
        /// </summary>
        public bool IsLinkedToPower
        {
            get;
            internal set;
        }

        /// <summary>
        /// Cabling process: comments by the integrator.
        /// </summary>
        public string Comments
        {
            get;
            set;
        }

        /// <summary>
        /// Cabling process: indicate the cabling state of the device.
        /// </summary>
        public FunctionState CablingState
        {
            get;
            set;
        }


        /// <summary>
        /// Used for the Product catalog. It gives the estimated power consumption.
        /// As this class is linked to deserialization layer, it must be made protected if not used internally.
        /// And not deleted, if not used anymore, by precaution in DB structure.
        /// </summary>
        private double? Power
        {
            get;
            set;
        }

        /// <summary>
        /// Indicate the list of widget group supported by the power device.
        /// Power device has no power specific widget group, so the values are 
        /// the one of the bus function to which the power device is connected.
        /// </summary>
        public IReadOnlyCollection<Library.Commons.WidgetGroup> WidgetGroups
        {
            get
            {
                // Widget groups come from the first connected bus function; with none an empty
                // list is returned.
                var fn = GetWidgetFunction();
                if (fn != null)
                {
                    return fn.Channel.Type.WidgetGroups;
                }
                else
                {
                    return new List<Library.Commons.WidgetGroup>();
                }
            }
        }


        /// <summary>
        /// An an event without object, given a widget group id, find the PWD/WGD linked via the BUS function.
        /// </summary>
        /// <param name="wgId"></param>
        /// <returns></returns>
        public ProductWidgetGroup GetProductWidgetGroup(string wgId)
        {
            var fn = GetWidgetFunction();
            if (fn != null)
            {
                return fn.GetProductWidgetGroup(wgId);
            }

            return null;
        }


        /// <summary>
        /// Indicate the BUS function linked to the power device.
        /// Power devices have to be unique in the linked with the same BUS function.
        /// </summary>
        /// <returns>The first BUS function connected or null.</returns>
        public BusFunction GetWidgetFunction()
        {
            var cnx = GetConnectedFunctions();
            if (cnx.Count > 0)
            {
                // Connected functions of a power device come from BUS_FUNCTION rows, so the cast
                // gives the first bus function.
                return cnx.First() as BusFunction;
            }
            return null;
        }

        #region // IWithModelCache

        IModelCache m_cache;
        IModelCache IWithModelCache.Cache
        {
            get
            {
                //lazy creation
                if (m_cache == null)
                {
                    m_cache = ModelCacheExtensions.NewInstance();
                }

                return m_cache;
            }
        }
        #endregion

        /// <summary>
        /// Makes a copy of this power device without ID, with states reset to untested.
        /// </summary>
        internal PowerDevice Copy()
        {
            // Created without Id, so the copy gets a new row on Save; states are reset to Untested
            // and power-link membership cleared.
            PowerDevice copy = new PowerDevice();
            copy.Name = Name;
            copy.Product = Product;
            copy.Direction = Direction;
            copy.Invariance = Invariance;
            // Connector, PresetId and the other function fields go through m_function, so the
            // copy's function gets them too.
            copy.Connector = Connector;
            copy.State = FunctionState.Untested;
            copy.PresetId = PresetId;

            copy.IsLinkedToPower = false;
            copy.PanelId = PanelId;
            copy.Comments = Comments;
            copy.CablingState = FunctionState.Untested;
            copy.Power = Power;

            return copy;
        }

        /// <summary>
        /// Makes a clone of this power, reloaded from the database.
        /// As the function has the same ID as the device, naturally one has
        /// the same ID for the clone.
        /// </summary>
        /// <returns></returns>
        internal PowerDevice Clone()
        {
            PowerDevice clone = new PowerDevice();
            // DEV_ID is aliased to FN_ID so that the function part of Load finds its id column.
            string sql = "select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where DEV_ID = " + Id;
            using (ForwardRecordset rs = DB.Db.Forward(sql, true))
            {
                if (!rs.EOF)
                {
                    clone.Load(rs);
                }
            }
            return clone;
        }

        public PowerDevice()
        {
            // m_function must exist before anything else: the Id, Name and IFunction members all
            // forward to it.
            m_function = new PowerFunction()
            {
                Device = this

            };

            CablingState = FunctionState.Untested;
        }

        public override void Load(Recordset rs)
        {
            LoadDevice(rs);

            // Loads the function from the same row, which carries FN_ID through the alias used by
            // the queries.
            m_function.LoadFunction(rs);

            // Throws if DEVD_ID names no known power product.
            Product = LibraryManager.PowerProducts
                .First(p => p.Id == rs.String("DEVD_ID"));

            PanelId = rs.Nullable<int>("PDEV_PANEL");

            IsLinkedToPower = rs.Bool("PDEV_LINKED_TO_POWER", false);
            Comments = rs.String("PDEV_COMMENTS");
            CablingState = (FunctionState)rs.Int("PDEV_CABLING_STATE", 0);
            Power = rs.Nullable<double>("PDEV_POWER");
        }

        public override void LoadFromId(int id)
        {
            string sql = "select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where DEV_ID = " + id;
            using (ForwardRecordset rs = DB.Db.Forward(sql, true))
            {
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }

        public override void Save()
        {
            string sql = "select * from POWER_DEVICE where DEV_ID = " + Id;
            using (DynaRecordset rs = DB.Db.Insert(sql, "DEV_ID"))
            {

                if (rs.EOF)
                {
                    // The product id is written only on insert; an existing row keeps its product.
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

                // Read back after Update so a new row's generated key reaches both the device and
                // its function.
                Id = rs.Int("DEV_ID", 0);
                m_function.Id = Id;
                m_function.DeviceId = Id;
            }
        }

        public override void Delete()
        {
            // One transaction so a partial delete is rolled back.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeletePowerDevice(this.Id.ToString());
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
            // A power device is its own single function.
            return new List<IFunction>(1) { this };
        }

        public override IReadOnlyCollection<Link> GetLinks()
        {
            return ((IWithModelCache)this).Cache.Get("GetLinks", () =>
            {
                return m_function.GetLinks();
            });
        }

        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly)
        {
            // The key includes activeOnly, e.g. "GetAttributesTrue" and "GetAttributesFalse" are
            // cached apart.
            return ((IWithModelCache)this).Cache.Get("GetAttributes" + activeOnly, () =>
            {
                return m_function.GetAttributes(activeOnly);
            });
        }

        internal IReadOnlyDictionary<string, BusAttribute> GetAllAttributes()
        {
            return ((IWithModelCache)this).Cache.Get("GetAllAttributes", () =>
            {
                var parameters = new Dictionary<string, BusAttribute>(20);

                string sql = "select * from POWER_DEVICE_ATTRIBUTE where FN_ID = " + Id;
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        BusAttribute param = new BusAttribute(this.GetType())
                        {
                            Parent = this
                        };

                        param.Load(rs);
                        // Keyed by DefinitionId; two rows with the same definition make Add throw.
                        parameters.Add(param.DefinitionId, param);
                        rs.MoveNext();
                    }
                }


                return parameters;
            });
        }


        public BusAttribute GetAttribute(string id, bool activeOnly = true)
        {
            // Cached per id and flag, on top of the already cached attribute list.
            return ((IWithModelCache)this).Cache.Get("GetAttribute" + id + activeOnly, () =>
           {
               return GetAttributes(activeOnly).FirstOrDefault(attr => attr.DefinitionId == id);
           });
        }


        /// <summary>
        /// Lists all presets per power device selon product and related catalog entries.
        /// We do not take all the product type defintion presets as all the devices of the same type do not have the same capabilities.
        /// </summary>
        public IEnumerable<ChannelTypePreset> Presets
        {
            get
            {
                // Presets come from the product's first channel, matching the single channel a
                // power device has.
                return Product.Channels.First().Type.Presets;
            }
        }


        /// <summary>
        /// Indicate if the given power device is the master of the power link.
        /// Obviously it the power device is not power linked, the power device is also the master.        
        /// </summary>
        /// <returns></returns>
        public bool IsFirstInGroup()
        {
            // A device outside any power link is always the master.
            if (IsLinkedToPower)
            {
                List<PowerDevice> group = new List<PowerDevice>();
                AddInGroup(this, group);

                // The group never contains this device, so its id is added first, e.g. "12,15,18".
                string csv = Id.ToString();
                foreach (PowerDevice pow in group)
                {
                    csv += "," + pow.Id;
                }
                // The master is the member whose DEV_NAME sorts first; only the first row is
                // compared.
                string sql = "select P.DEV_ID from POWER_DEVICE P where P.DEV_ID in ( " + csv + ") order by DEV_NAME";

                using (ForwardRecordset rs = DB.Db.Forward(sql, false))
                {
                    if (!rs.EOF)
                    {
                        if (rs.Int("DEV_ID", 0) == Id)
                        {
                            //We are the first in the array, we are on top of the power link.
                            return true;
                        }
                    }
                }
            }
            else
            {
                //we are not power linked, we are always the master of our electric bus.
                return true;
            }

            return false;
        }

        private void AddInGroup(PowerDevice powerDevice, List<PowerDevice> group)
        {
            // Finds the other members of every power link this device belongs to.
            string sql = "Select L.FN_ID from LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID <> " + powerDevice.Id + " and LE_ID In ( select LE_ID  from LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID = " + powerDevice.Id + ")";
            using (ForwardRecordset rs = DB.Db.Forward(sql, false))
            {
                while (!rs.EOF)
                {
                    int id = rs.Int("FN_ID", 0);
                    // Skips ids already collected, which stops the recursion on cycles between
                    // links.
                    if (group.Find(pow => pow.Id == id) == null)
                    {
                        //New member of the group
                        PowerDevice pow = new PowerDevice() { Id = id };
                        group.Add(pow);

                        //Checks if we have more electric power link, recursively
                        AddInGroup(pow, group);

                    }
                    rs.MoveNext();
                }
            }
        }

        #region // IWithWidgetGroups

        public WidgetGroupItemType ItemType
        {
            get
            {
                return WidgetGroupItemType.PowerDevice;
            }
        }

        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = SupervisionType.None, bool activeOnly = true)
        {
            // Cached per supervision type and flag. Only a connected master returns the bus
            // function's groups, so the other members of a power link return an empty list.
            return ((IWithModelCache)this).Cache.Get("GetSelectedWidgetGroups" + svType + activeOnly, () =>
             {
                 if (IsConnected && IsFirstInGroup())
                 {
                     var fn = GetWidgetFunction();
                     if (fn != null)
                     {
                         return fn.GetSelectedWidgetGroups(svType, activeOnly);
                     }
                 }
                 return new List<SelectedWidgetGroup>();
             });

        }

        #endregion


        #region // IFunction

        public FunctionType FunctionType
        {
            get
            {
                return m_function.FunctionType;
            }
        }

        public FunctionState State
        {
            get
            {
                return m_function.State;
            }
            set
            {
                m_function.State = value;
            }
        }

        public FunctionInvariance Invariance
        {
            get
            {
                return m_function.Invariance;
            }
            set
            {
                m_function.Invariance = value;
            }
        }

        public FunctionDirection Direction
        {
            get
            {
                return m_function.Direction;
            }
            internal set
            {
                m_function.Direction = value;
            }
        }

        public string PresetId
        {
            get
            {
                return m_function.PresetId;
            }
            set
            {
                m_function.PresetId = value;
            }
        }

        public string Connector
        {
            get
            {
                return m_function.Connector;
            }
            set
            {
                m_function.Connector = value;
            }
        }

        public AbstractDevice Device
        {
            get
            {
                return m_function.Device;
            }
        }

        public int DeviceId
        {
            get
            {
                return m_function.DeviceId;
            }
        }

        public AbstractDevice GetDevice()
        {
            return m_function.GetDevice();
        }

        public IReadOnlyCollection<IFunction> GetConnectedFunctions()
        {
            return ((IWithModelCache)this).Cache.Get("GetConnectedFunctions", () =>
            {
                return m_function.GetConnectedFunctions();
            });
        }

        public IReadOnlyCollection<PanelConnector> GetPanelConnectors()
        {
            return ((IWithModelCache)this).Cache.Get("GetPanelConnectors", () =>
            {
                return m_function.GetPanelConnectors();
            });
        }

        public IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
        {
            return ((IWithModelCache)this).Cache.Get("GetParameters" + activeOnly, () =>
            {
                return m_function.GetParameters(activeOnly);
            });
        }

        public BusParameter GetParameter(string id, bool activeOnly = true)
        {
            return ((IWithModelCache)this).Cache.Get("GetParameter" + id + activeOnly, () =>
            {
                return m_function.GetParameter(id, activeOnly);
            });
        }

        internal IReadOnlyDictionary<string, BusParameter> GetAllParameters()
        {
            return ((IWithModelCache)this).Cache.Get("GetAllParameters", () =>
            {
                var parameters = new Dictionary<string, BusParameter>(20);

                string sql = "select * from POWER_DEVICE_PARAM where FN_ID = " + Id;
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        BusParameter param = new BusParameter(this.GetType())
                        {
                            Parent = this
                        };

                        param.Load(rs);
                        parameters.Add(param.DefinitionId, param);
                        rs.MoveNext();
                    }
                }


                return parameters;
            });
        }

        public IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null)
        {
            // Cached per subunit; a null subunit gives the full datapoint list.
            return ((IWithModelCache)this).Cache.Get("GetDatapoints" + subunit, () =>
            {
                return m_function.GetDatapoints(subunit);
            });
        }

        /// <summary>
        /// Indicate if the power device iss connected to the bus or not.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return m_function.IsConnected;
            }

            internal set
            {
                m_function.IsConnected = value;
            }
        }

        /// <summary>
        /// Indicates if the power dervice is in a link or not.
        /// </summary>
        /// <param name="linkId"></param>
        /// <returns></returns>
        public bool IsInLink(int linkId = 0)
        {
            return m_function.IsInLink(linkId);
        }

        /// <summary>
        /// Indicates if the power device is in an electric power link or not.
        /// </summary>
        /// <param name="linkId"></param>
        /// <returns></returns>
        public bool IsInLinkElec(int linkId = 0)
        {
            return m_function.IsInLinkElec(linkId);
        }

        /// <summary>
        /// Indicate if the power device is member of at least one data link.
        /// </summary>
        public bool IsLinked
        {
            get
            {
                return m_function.IsLinked;
            }
        }
        #endregion


        #region Null function implementation
        public override bool Equals(object func)
        {
            // Equality and hash code follow the inner function, so a device compares as its
            // function.
            return m_function.Equals(func);
        }

        public override int GetHashCode()
        {
            return m_function.GetHashCode();
        }

        /// <summary>
        /// The function side of a power device; it has no row of its own and sends load, save and
        /// delete to the owning device.
        /// </summary>
        private class PowerFunction : AbstractFunction
        {


            public override FunctionType FunctionType
            {
                get
                {
                    return FunctionType.Power;
                }
            }

            #region // LOAD, SAVE and DELETE methods.
            public override void Load(Recordset rs)
            {
                // Loads the whole device, which also reloads this function from the row.
                Device.Load(rs);
            }

            /// <summary>
            /// Cannot realy be overriden. Only redeclared with access level change.
            /// </summary>
            /// <param name="rs"></param>
            internal override void LoadFunction(Recordset rs)
            {
                base.LoadFunction(rs);
            }

            /// <summary>
            /// Cannot realy be overriden. Only redeclared with access level change.
            /// </summary>
            /// <param name="rs"></param>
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
            #endregion

            private Channel m_channel;

            #region // IFunction

            public override Channel Channel
            {
                get
                {
                    if (m_channel == null)
                    {
                        //Power device has only ONE channel.
                        m_channel = ((PowerDevice)Device).Product.Channels.First();
                    }
                    return m_channel;
                }
            }

            /// <summary>
            /// The device already exists, so the same instance is returned instead of a new one.
            /// </summary>
            protected override AbstractDevice CreateDevice()
            {
                return Device;
            }

            public override IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null)
            {
                return GetDatapointsInternal("POWER_DEVICE_DATAPOINT", subunit);
            }

            protected override bool CheckConnected()
            {
                // Connected means one of the device's panel connectors also carries a bus
                // function.
                return DB.Db.HasAny("select FC.FN_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC where PC.PC_ID = FC.PC_ID and PC.DEV_ID = " + Id);
            }

            public override bool IsInLink(int linkId = 0)
            {
                string sql = "select LINK_ID from LINK_MEMBER_POWER_DEVICE where FN_ID = " + Id;
                // 0 or less means any link.
                if (linkId > 0)
                {
                    sql += " and LINK_ID = " + linkId;
                }
                return DB.Db.HasAny(sql);
            }

            public override bool IsInLinkElec(int linkId = 0)
            {
                string sql = "select LE_ID from LINK_ELEC_MEMBER_POWER_DEVICE where FN_ID = " + Id;
                if (linkId > 0)
                {
                    sql += " and LE_ID = " + linkId;
                }
                return DB.Db.HasAny(sql);
            }

            public override IReadOnlyCollection<IFunction> GetConnectedFunctions()
            {
                List<IFunction> conns = new List<IFunction>();

                // Bus functions reached through the panel connectors this device shares with them.
                string sql = "select F.* from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and PC.DEV_ID = " + Id;
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        BusFunction conn = new BusFunction();
                        conn.Load(rs);
                        conns.Add(conn);
                        rs.MoveNext();
                    }
                }

                return conns;
            }

            public override IReadOnlyCollection<PanelConnector> GetPanelConnectors()
            {
                List<PanelConnector> allConnectors = new List<PanelConnector>();

                string sql = "select PC.* from PANEL_CONNECTOR PC, POWER_CONNECTION FC where PC.PC_ID = FC.PC_ID and FC.DEV_ID = " + Id;
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        PanelConnector conn = new PanelConnector();
                        conn.Load(rs);
                        allConnectors.Add(conn);
                        rs.MoveNext();
                    }
                }

                return allConnectors;
            }

            public override IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
            {
                List<BusParameter> conns = new List<BusParameter>(50);

                string sql = "select * from POWER_DEVICE_PARAM where FN_ID = " + Id;
                if (activeOnly)
                {
                    sql += " and PRM_ACTIVE <> 0";
                }
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        // Parent is the owning device, not this inner function, so parameters
                        // point to the public object.
                        var param = new BusParameter(typeof(PowerDevice))
                        {
                            Parent = Device
                        };
                        param.Load(rs);
                        conns.Add(param);
                        rs.MoveNext();
                    }
                }

                return conns;
            }

            public override BusParameter GetParameter(string id, bool activeOnly = true)
            {
                // Reloads the list on each call; caching is done by the PowerDevice wrapper.
                return GetParameters(activeOnly).FirstOrDefault(param => param.DefinitionId == id);
            }

            /// <summary>
            /// Lists the attributes of the power device.
            /// </summary>
            /// <param name="activeOnly"></param>
            /// <returns></returns>
            internal override IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true)
            {
                var attributes = new List<BusAttribute>(5);

                string sql = "select * from POWER_DEVICE_ATTRIBUTE where FN_ID = " + Id;

                if (activeOnly)
                {
                    sql += " and ATTR_ACTIVE <> 0";
                }

                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        var attr = new BusAttribute(typeof(PowerDevice))
                        {
                            Parent = Device
                        };
                        attr.Load(rs);
                        attributes.Add(attr);
                        rs.MoveNext();
                    }
                }

                return attributes;
            }



            public override IReadOnlyCollection<Link> GetLinks()
            {
                List<Link> conns = new List<Link>();

                string sql = "select L.*  from LINK_MEMBER_POWER_DEVICE M, LINK L where M.FN_ID = " + Id + " and M.LINK_ID = L.LINK_ID";
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        Link link = new Link();
                        link.Load(rs);
                        conns.Add(link);
                        rs.MoveNext();
                    }
                }


                return conns;
            }
            #endregion
        }
        #endregion
    }
}
