/*
 * Keeps a ZigBee device's address, held as a string, in ZIGBEE_DEVICE, keyed by the DEV_ID
 * inherited from PhysicalDevice, with the same load, upsert and delete pattern as the other
 * physical device types. Clone rereads the stored row into a new object, while Copy returns a
 * blank one.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Model
{
    public class ZigbeeDevice : PhysicalDevice
    {
        public string Address { get; internal set; }

        #region IDatabaseObjectWithIntId Members

        public override string InstKey
        {
            // For example, DeviceId 3 gives "3|ZigbeeDevice".
            get { return DeviceId.ToString() + "|ZigbeeDevice"; }
        }

        #endregion

        public ZigbeeDevice()
        {
        }

        public override void Load(Recordset rs)
        {
            DeviceId = rs.Int("DEV_ID");
            Address = rs.String("ZDEV_ADDRESS");
        }

        public override void LoadFromKey(int deviceId)
        {
            using (var rs = DB.Db.Forward("Select * from ZIGBEE_DEVICE where DEV_ID = " + deviceId))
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
            // No auto-increment column is used, so the caller's DEV_ID is written for both new and
            // existing rows.
            using (var rs = DB.Db.InsertNoAutoIncrement("select * from ZIGBEE_DEVICE where DEV_ID = " + DeviceId))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs["DEV_ID"] = DeviceId;
                rs["ZDEV_ADDRESS"] = Address;

                rs.Update();
            }
        }

        public override void Delete()
        {
            DB.Db.Exec("delete from ZIGBEE_DEVICE where DEV_ID = " + DeviceId);
        }

        /// <summary>
        /// This function is to load without attributes the object.
        /// It is used at the afterImport in order to link things
        /// </summary>
        internal ZigbeeDevice Clone()
        {
            using (var rs = DB.Db.Forward("select * from ZIGBEE_DEVICE where DEV_ID = " + DeviceId))
            {
                ZigbeeDevice theClone = null;

                // Returns null when no row exists for this DeviceId.
                if (!rs.EOF)
                {
                    theClone = new ZigbeeDevice();
                    theClone.Load(rs);
                }

                return theClone;
            }
        }

        internal ZigbeeDevice Copy()
        {
            // No field is carried over, so both DeviceId and Address keep their defaults.
            var zigbeeDevice = new ZigbeeDevice
            {
            };
            return zigbeeDevice;
        }
    }
}
