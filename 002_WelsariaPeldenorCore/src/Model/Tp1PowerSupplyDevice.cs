/*
 * Stores a bus power supply device, meaning its line and segment, in TP1POWERSUPPLY_DEVICE keyed
 * by DEV_ID. As with other line-bound devices, the parent Line is loaded lazily from LineId and
 * cached, and changing LineId discards the cached instance. Load maps a recordset row onto the
 * fields. LoadFromKey, Clone, Save and Delete each go through the row with the device's id.
 */
using System;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Device type: power supply of the bus
    /// </summary>
    public class Tp1PowerSupplyDevice : PhysicalDevice, IKnxPhysicalDevice
    {
        /// <summary>
        /// Backing id for the parent line, kept in step with m_line by both the LineId and Line
        /// setters.
        /// </summary>
        private Int32 m_lineId;
        private Line m_line = null;

        /// <summary>
        /// The ID of the parent <see cref="Line"/>
        /// </summary>
        /// <remarks>Changing this value will remove the <see cref="Line"/> instance.</remarks>
        /// <seealso cref="Line"/>
        public Int32 LineId
        {
            get { return m_lineId; }
            set
            {
                if (value != m_lineId)
                {
                    // The cached instance is cleared before the id changes, so Line cannot return
                    // the line for the old id.
                    m_line = null;
                    m_lineId = value;
                }
            }
        }

        /// <summary>
        /// The parent <see cref="Line"/> instance
        /// </summary>
        /// <remarks>The <see cref="Line"/> instance is loaded based on the <see cref="LineId"/>.</remarks>
        public Line Line
        {
            get
            {
                // The first read after construction or after an id change loads the line, then
                // sets m_lineId to the Id the loaded line reports.
                if (m_line == null)
                {
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    m_line = new Line();
                    m_line.LoadFromId(m_lineId);
                    m_lineId = m_line.Id;
                }
                return m_line;
            }
            internal set
            {
                // A null value throws here, because Id is read right away to keep the id in step
                // with the instance.
                m_line = value;
                m_lineId = m_line.Id;
            }
        }

        public Int32 Segment { get; internal set; }

        public Tp1PowerSupplyDevice()
            : base()
        {
            // A new device defaults to segment 1; Load replaces it with the stored value.
            this.Segment = 1;
        }

        public override string InstKey
        {
            get { return this.DeviceId + "|Tp1PowerSupplyDevice"; }
        }

        public override void Load(Recordset rs)
        {
            this.DeviceId = rs.Int("DEV_ID", 0);
            // Uses the setter, so a line cached for a different id is discarded.
            this.LineId = rs.Int("LINE_ID", 0);
            // The segment is read from and written to the SDEV_SEGMENT column of this table.
            this.Segment = rs.Int("SDEV_SEGMENT", 0);
        }

        public override void LoadFromKey(Int32 deviceId)
        {
            String sql = "Select * from TP1POWERSUPPLY_DEVICE Where DEV_ID = " + deviceId;
            // The row, if one is found, is applied through Load; when none matches, the object
            // keeps its current values.
            DB.Db.IterateOnce(sql, rs => { this.Load(rs); });
        }

        public override void Save()
        {
            // Adds a row only when none exists for this DEV_ID, otherwise updates it in place;
            // DEV_ID is supplied rather than generated.
            using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement("select * from TP1POWERSUPPLY_DEVICE where DEV_ID = " + this.DeviceId))
            {
                if (rs.EOF) { rs.AddNew(); }

                rs["DEV_ID"] = this.DeviceId;
                rs["LINE_ID"] = this.LineId;
                rs["SDEV_SEGMENT"] = this.Segment;
                rs.Update();
            }
        }

        public override void Delete()
        {
            DB.Db.Exec("delete from TP1POWERSUPPLY_DEVICE where DEV_ID = " + this.DeviceId);
        }

        /// <summary>
        /// Creates the copy from the stored row, not from this object's current fields, and returns
        /// null if the row is missing.
        /// </summary>
        internal Tp1PowerSupplyDevice Clone()
        {
            using (ForwardRecordset rs = DB.Db.Forward("select * from TP1POWERSUPPLY_DEVICE where DEV_ID = " + this.DeviceId, true))
            {
                Tp1PowerSupplyDevice result = null;
                if (!rs.EOF)
                {
                    result = new Tp1PowerSupplyDevice();
                    result.Load(rs);
                }
                return result;
            }
        }

        /// <summary>
        /// Copies only LineId and Segment into a new device, so DeviceId remains at its default.
        /// </summary>
        internal Tp1PowerSupplyDevice Copy()
        {
            Tp1PowerSupplyDevice result = new Tp1PowerSupplyDevice();
            result.LineId = this.LineId;
            result.Segment = this.Segment;
            return result;
        }
    }
}
