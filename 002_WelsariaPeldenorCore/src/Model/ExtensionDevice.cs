/*
 * Keeps an extension device's master device id and position in EXTENSION_DEVICE, keyed by the
 * DEV_ID inherited from PhysicalDevice, and follows the same load, upsert and delete pattern as
 * the other physical device types. Clone reloads a fresh object from the database, while Copy
 * builds an unsaved object that carries only the master and position.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Model
{
    public class ExtensionDevice : PhysicalDevice
    {
        public int MasterId { get; internal set; }

        public int Position { get; internal set; }

        #region IDatabaseObjectWithIntId Members

        public override string InstKey
        {
            // For example, DeviceId 12 gives "12|ExtensionDevice".
            get { return DeviceId.ToString() + "|ExtensionDevice"; }
        }

        #endregion

        public ExtensionDevice()
        {
        }

        public override void Load(Recordset rs)
        {
            DeviceId = rs.Int("DEV_ID");
            MasterId = rs.Int("EXTDEV_MASTER");
            Position = rs.Int("EXTDEV_POSITION");
        }

        public override void LoadFromKey(int deviceId)
        {
            using (var rs = DB.Db.Forward("select * from EXTENSION_DEVICE where DEV_ID = " + deviceId))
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
            using (var rs = DB.Db.InsertNoAutoIncrement("select * from EXTENSION_DEVICE where DEV_ID = " + DeviceId))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs["DEV_ID"] = DeviceId;
                rs["EXTDEV_MASTER"] = MasterId;
                rs["EXTDEV_POSITION"] = Position;

                rs.Update();
            }
        }

        public override void Delete()
        {
            DB.Db.Exec("delete from EXTENSION_DEVICE where DEV_ID = " + DeviceId);
        }

        /// <summary>
        /// This function is to load without attributes the object.
        /// It is used at the afterImport in order to link things
        /// </summary>
        internal ExtensionDevice Clone()
        {
            using (var rs = DB.Db.Forward("select * from EXTENSION_DEVICE where DEV_ID = " + DeviceId))
            {
                ExtensionDevice theClone = null;

                // Returns null when no row exists for this DeviceId.
                if (!rs.EOF)
                {
                    theClone = new ExtensionDevice();
                    theClone.Load(rs);
                }

                return theClone;
            }
        }

        internal ExtensionDevice Copy()
        {
            // DeviceId is not copied and stays at its default until the caller sets it.
            var extDevice = new ExtensionDevice
            {
                MasterId = MasterId,
                Position = Position
            };
            return extDevice;
        }
    }
}
