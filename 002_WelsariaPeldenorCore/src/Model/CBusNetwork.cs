/*
 * Represents one CBus network row in CBUS_NETWORK, with its name, bus address and owning
 * installation, saved through the shared DB instance. The installation is loaded lazily and
 * dropped whenever InstallationId changes to a different value. GetDevices queries the bus devices
 * attached to the network, either only those in CBUS_DEVICE or those together with power-supply
 * devices. Each result goes through a per-instance model cache that is created on first use, under
 * a key that includes the bus type. Delete hands removal to DeleteDatabase.
 */
using System;
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    public class CBusNetwork : IDatabaseObjectWithIntId, IWithModelCache
    {
        private int m_installationId;
        private Installation m_installation;
        private IModelCache m_cache;

        #region IDatabaseObjectWithIntId Members

        public int Id { get; private set; }

        public string InstKey
        {
            get { return Id.ToString() + "|CBusNetwork"; }
        }

        #endregion

        /// <summary>
        /// Only the constructor uses this; Load replaces it with the stored address.
        /// </summary>
        private const int DEFAULT_ADDRESS = 254;

        public int Address { get; internal set; }

        public string Name { get; set; }

        public int InstallationId
        {
            get
            {
                return m_installationId;
            }
            internal set
            {
                if (m_installationId != value)
                {
                    m_installation = null;
                    m_installationId = value;
                }
            }
        }

        public Installation Installation
        {
            get
            {
                if (m_installation == null)
                {
                    // If no installation row matches, the cached object keeps its default Id, and
                    // InstallationId is reset to that value.
                    m_installation = new Installation();
                    m_installation.LoadFromId(InstallationId);
                    m_installationId = m_installation.Id;
                }

                return m_installation;
            }
            internal set
            {
                m_installation = value;
                // Keeps InstallationId in step with the assigned object; the value must not be
                // null.
                m_installationId = m_installation.Id;
            }
        }

        /// <summary>
        /// Explicit interface member, so it is reached only through an IWithModelCache cast, as
        /// GetDevices does. Each network has its own cache.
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

        /// <summary>
        /// Internal, so only this assembly creates networks; every new one starts at the default
        /// address.
        /// </summary>
        internal CBusNetwork()
        {
            Address = DEFAULT_ADDRESS;
        }

        public void Load(Recordset rs)
        {
            Id = rs.Int("CNET_ID");
            Name = rs.String("CNET_NAME");
            Address = rs.Int("CNET_ADDRESS");
            InstallationId = rs.Int("INST_ID");
        }

        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("Select * from CBUS_NETWORK Where CNET_ID = " + id, oneRow: true))
            {
                // A missing row leaves Id at 0, so a following Save inserts a new row.
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }

        public void Save()
        {
            using (var rs = DB.Db.Insert("Select * from CBUS_NETWORK Where CNET_ID = " + Id, "CNET_ID"))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs["CNET_NAME"] = Name;
                rs["CNET_ADDRESS"] = Address;
                rs["INST_ID"] = InstallationId;

                rs.Update();

                Id = rs.Int("CNET_ID");
            }
        }

        public void Delete()
        {
            DeleteDatabase.DeleteCBusNetwork(Id);
        }

        public IReadOnlyCollection<BusDevice> GetDevices(BusType busType = BusType.Undefined)
        {
            // The key joins the text and the enum name, for example "GetDevicesCBus", so each bus
            // type is cached under its own entry.
            return ((IWithModelCache)this).Cache.Get("GetDevices" + busType, () =>
            {
                var list = new List<BusDevice>(200);

                var cbusFilter = "";
                var powerFilter = "";

                var cbusQuery = "select B.* from BUS_DEVICE B, CBUS_DEVICE C where B.DEV_ID = C.DEV_ID and C.CNET_ID = "
                                                    + Id + cbusFilter;

                var powerQuery = @"select B.* from BUS_DEVICE B, CBUSPOWERSUPPLY_DEVICE PS where B.DEV_ID = PS.DEV_ID and PS.CNET_ID = "
                                                + Id + powerFilter;

                string query = null;

                // Only BusType.CBus limits the result to CBUS_DEVICE. Every other value, including
                // the default Undefined, also adds the power-supply devices, and SQL UNION drops
                // rows that appear in both queries.
                if (busType == BusType.CBus)
                {
                    query = cbusQuery;
                }
                else
                {
                    query = cbusQuery + " union " + powerQuery;
                }

                if (query != null)
                {
                    using (var rs = DB.Db.Forward(query))
                    {
                        while (!rs.EOF)
                        {
                            var busDevice = new BusDevice();
                            busDevice.Load(rs);
                            list.Add(busDevice);

                            rs.MoveNext();
                        }
                    }
                }

                return list;
            });
        }
    }
}
