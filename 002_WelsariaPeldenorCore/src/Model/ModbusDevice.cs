/*
 * Stores a Modbus device's address in the MODBUS_DEVICE table, keyed by DEV_ID. Load fills the
 * fields from a recordset row. LoadFromKey and Clone both query by device id and call Load. Save
 * updates the existing row or adds one, and Delete removes it.
 */
using System;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    public class ModbusDevice : PhysicalDevice
    {
        public int? Address { get; internal set; }

        public override string InstKey
        {
            get { return this.DeviceId + "|ModbusDevice"; }
        }

        public ModbusDevice()
            : base()
        {
        }

        public override void Load(Recordset rs)
        {
            this.DeviceId = rs.Int("DEV_ID", 0);
            // The address can be null, so a row without an address loads as null instead of a
            // number.
            this.Address = rs.IntNullable("MBDEV_ADDRESS");
        }

        /// <summary>
        /// If no row matches, the object is left as it was.
        /// </summary>
        public override void LoadFromKey(Int32 deviceId)
        {
            String sql = "Select * from MODBUS_DEVICE where DEV_ID = " + deviceId;
            using (ForwardRecordset rs = DB.Db.Forward(sql, false))
            {
                if (!rs.EOF)
                    this.Load(rs);
            }
        }

        public override void Save()
        {
            // This acts as an upsert: a new row is added only when no row has this DEV_ID. DEV_ID
            // is written explicitly because the key is not generated.
            using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement("select * from MODBUS_DEVICE where DEV_ID = " + this.DeviceId))
            {
                if (rs.EOF) { rs.AddNew(); }

                rs["DEV_ID"] = this.DeviceId;
                rs["MBDEV_ADDRESS"] = this.Address;
                rs.Update();
            }
        }

        public override void Delete()
        {
            DB.Db.Exec("delete from MODBUS_DEVICE where DEV_ID = " + this.DeviceId);
        }

        /// <summary>
        /// Builds a new instance from the saved row, not from this object's in-memory values, and
        /// returns null when the row does not exist.
        /// </summary>
        internal ModbusDevice Clone()
        {
            using (ForwardRecordset rs = DB.Db.Forward("select * from MODBUS_DEVICE where DEV_ID = " + this.DeviceId, false))
            {
                ModbusDevice result = null;
                if (!rs.EOF)
                {
                    result = new ModbusDevice();
                    result.Load(rs);
                }
                return result;
            }
        }

        internal ModbusDevice Copy()
        {
            return new ModbusDevice();
        }
    }
}
