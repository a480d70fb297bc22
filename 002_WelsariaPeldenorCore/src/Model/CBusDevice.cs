/*
 * Keeps the CBus-specific columns of a physical device (network, optional address, serial number)
 * in CBUS_DEVICE, keyed by the DEV_ID inherited from PhysicalDevice. LoadFromKey reads that row
 * and Load copies it into the object; Save updates or inserts it with the caller's DEV_ID instead
 * of a generated one. The network object is loaded lazily from NetworkId and discarded whenever
 * the id changes, so the id and the cached object stay in step.
 */
using Welsaria.Peldenor.Core.Library.Commons;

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
                // The cached network is cleared only on a real change, so setting the same id
                // keeps the loaded object.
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
                    // The id is taken back from the loaded network. If no CBUS_NETWORK row
                    // matches, Id stays 0, so NetworkId becomes 0.
                    m_network = new CBusNetwork();
                    m_network.LoadFromId(NetworkId);
                    m_networkId = m_network.Id;
                }
                return m_network;
            }
            internal set
            {
                m_network = value;
                // Keeps NetworkId in step with the assigned object; the value must not be null.
                m_networkId = m_network.Id;
            }
        }

        /// <summary>
        /// Null when the device has no address; it is saved as a null column.
        /// </summary>
        public int? Address { get; internal set; }

        
        public string SerialNumber { get; internal set; }

        #region IDatabaseObjectWithIntId Members

        public override string InstKey
        {
            // For example, DeviceId 7 gives "7|CBusDevice".
            get { return DeviceId.ToString() + "|CBusDevice"; }
        }

        #endregion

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
                // A missing row leaves the object unchanged.
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }

        public override void Save()
        {
            // No auto-increment column is used, so DEV_ID is written explicitly for both new and
            // existing rows.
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
        /// This function is to load without attributes the object.
        /// It is used at the afterImport in order to link things
        /// </summary>
        internal CBusDevice Clone()
        {
            using (var rs = DB.Db.Forward("select * from CBUS_DEVICE where DEV_ID = " + DeviceId))
            {
                CBusDevice theClone = null;

                // Returns null when the row does not exist.
                if (!rs.EOF)
                {
                    theClone = new CBusDevice();
                    theClone.Load(rs);
                }

                return theClone;
            }
        }

        /// <summary>
        /// Only the network id is carried over; DeviceId, address and serial number keep their
        /// defaults.
        /// </summary>
        internal CBusDevice Copy()
        {
            var busDevice = new CBusDevice
            {
                NetworkId = NetworkId
            };
            return busDevice;
        }
    }
}
