/*
 * Represents one CBUS_NETWORK row that belongs to an installation, and lists the bus devices
 * attached to it. The owning installation is loaded lazily from InstallationId and cached, and the
 * id is kept in step with the cached object. Device lists come from a joined query and are stored
 * in a per-network model cache created on first use. Each bus type is therefore queried at most
 * once for the life of that cache.
 */
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    public class CBusNetwork : IDatabaseObjectWithIntId, IWithModelCache
    {
        private int m_installationId;
        private Installation m_installation;
        private IModelCache m_cache;

        public int Id { get; private set; }

        public string InstKey
        {
            // Id 7 gives "7|CBusNetwork".
            get { return this.Id + "|CBusNetwork"; }
        }

        public int Address { get; internal set; }

        public string Name { get; set; }

        public int InstallationId
        {
            get { return m_installationId; }
            internal set
            {
                // An unchanged id keeps the cached installation; a new id drops it so that the
                // next read reloads it.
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
                    m_installation = new Installation();
                    m_installation.LoadFromId(InstallationId);
                    m_installationId = m_installation.Id;
                }

                return m_installation;
            }
            internal set { m_installation = value; m_installationId = m_installation.Id; }
        }

        IModelCache IWithModelCache.Cache
        {
            get
            {
                // The cache is created on first access, so a network that never lists devices
                // never allocates one.
                if (m_cache == null)
                {
                    m_cache = ModelCacheExtensions.NewInstance();
                }
                return m_cache;
            }
        }

        internal CBusNetwork()
        {
            // New networks start with this address until Load or a caller replaces it.
            Address = 254;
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
            using (var rs = DB.Db.Forward("Select * from CBUS_NETWORK Where CNET_ID = " + id, true))
            {
                // If no row matches, every field stays as it was, including Id.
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
                // An Id with no row, such as 0 for a network never saved, adds a new record; the
                // database assigns its CNET_ID, which is read back after Update.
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

        public IReadOnlyCollection<BusDevice> GetDevices(BusType busType = BusType.CBus)
        {
            // The cache key includes the bus type, so "GetDevicesCBus" and the mixed list are
            // cached separately. Callers get the cached list itself, seen as read-only.
            return ((IWithModelCache)this).Cache.Get<List<BusDevice>>(
                "GetDevices" + busType,
                () =>
                {
                    var devices = new List<BusDevice>(200);
                    string cbus = "";
                    string power = "";
                    string sqlCBusDevices = "select B.* from BUS_DEVICE B, CBUS_DEVICE C where B.DEV_ID = C.DEV_ID and C.CNET_ID = " + Id + cbus;
                    string sqlPowerDevices = "select B.* from BUS_DEVICE B, CBUSPOWERSUPPLY_DEVICE PS where B.DEV_ID = PS.DEV_ID and PS.CNET_ID = " + Id + power;

                    string sql = null;
                    // CBus selects the CBus devices; any other bus type selects them together with
                    // the power supplies.
                    switch (busType)
                    {
                        case BusType.CBus:
                            sql = sqlCBusDevices;
                            break;
                        default:
                            // UNION also drops duplicate rows, so a device present in both the bus
                            // device and power supply tables appears once.
                            sql = sqlCBusDevices + " union " + sqlPowerDevices;
                            break;
                    }

                    if (sql != null)
                    {
                        using (var rs = DB.Db.Forward(sql))
                        {
                            while (!rs.EOF)
                            {
                                var dev = new BusDevice();
                                dev.Load(rs);
                                devices.Add(dev);
                                // Each row becomes a BusDevice loaded from the selected BUS_DEVICE
                                // columns.
                                rs.MoveNext();
                            }
                        }
                    }
                    return devices;
                });
        }
    }
}
