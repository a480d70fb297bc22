/*
 * Stores the bus-specific part of a physical device in CBUS_DEVICE, keyed by the base device's
 * DeviceId, with the network loaded lazily. NetworkId and the cached network stay in step:
 * changing the id drops the cache, and loading the network rewrites the id from what was loaded.
 */
namespace Welsaria.Peldenor.Core.Model
{
    public class CBusDevice : PhysicalDevice
    {
        private int m_networkId;
        private CBusNetwork m_network;

        public int NetworkId
        {
            get { return m_networkId; }
            set
            {
                // Only a real change drops the cached network, so reloading the same id keeps it.
                if (value != m_networkId)
                {
                    m_network = null;
                    m_networkId = value;
                }
            }
        }

        public CBusNetwork Network
        {
            get
            {
                if (m_network == null)
                {
                    m_network = new CBusNetwork();
                    m_network.LoadFromId(NetworkId);
                    // If no network row matches, the loaded network keeps Id 0, so NetworkId
                    // becomes 0.
                    m_networkId = m_network.Id;
                }
                return m_network;
            }
            internal set
            {
                m_network = value;
                m_networkId = m_network.Id;
            }
        }

        public int? Address { get; internal set; }

        public string SerialNumber { get; internal set; }

        public override string InstKey
        {
            // DeviceId 42 gives "42|CBusDevice".
            get { return DeviceId + "|CBusDevice"; }
        }

        public CBusDevice()
        {
        }

        public override void Load(Recordset rs)
        {
            DeviceId = rs.Int("DEV_ID");
            NetworkId = rs.Int("CNET_ID");
            Address = rs.IntNullable("CDEV_ADDRESS");
            SerialNumber = rs.String("CDEV_SN");
        }

        public override void LoadFromKey(int deviceId)
        {
            using (var rs = DB.Db.Forward("Select * from CBUS_DEVICE Where DEV_ID = " + deviceId))
            {
                // If no row matches, the object keeps its current values.
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }

        public override void Save()
        {
            // The table has no auto-increment key, so DEV_ID, which comes from the base device, is
            // written on every save.
            using (var rs = DB.Db.InsertNoAutoIncrement("select * from CBUS_DEVICE where DEV_ID = " + DeviceId))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }
                rs["DEV_ID"] = DeviceId;
                rs["CNET_ID"] = NetworkId;
                rs["CDEV_ADDRESS"] = Address;
                rs["CDEV_SN"] = SerialNumber;
                rs.Update();
            }
        }

        public override void Delete()
        {
            DB.Db.Exec("delete from CBUS_DEVICE where DEV_ID = " + DeviceId);
        }

        /// <summary>
        /// Builds a fresh object from the stored row, so unsaved changes on this object are not
        /// carried over; returns null when no row exists.
        /// </summary>
        internal CBusDevice Clone()
        {
            using (var rs = DB.Db.Forward("select * from CBUS_DEVICE where DEV_ID = " + DeviceId))
            {
                CBusDevice device = null;
                if (!rs.EOF)
                {
                    device = new CBusDevice();
                    device.Load(rs);
                }
                return device;
            }
        }

        /// <summary>
        /// Only NetworkId is carried over; DeviceId, Address and SerialNumber stay at their
        /// defaults.
        /// </summary>
        internal CBusDevice Copy()
        {
            var device = new CBusDevice()
            {
                NetworkId = NetworkId
            };
            return device;
        }
    }
}
