/*
 * Stores an S-Mode device, meaning its line, segment, Ia and the byte array Sn, in SMODE_DEVICE
 * keyed by DEV_ID. The parent Line is loaded lazily from LineId and cached. Changing LineId drops
 * the cached Line, so the next read of Line loads the new one. Sn is saved as space-separated
 * two-digit hex text and parsed back when loaded. Save updates the existing row or inserts one.
 */
using System;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    public class SModeDevice : PhysicalDevice, IKnxPhysicalDevice
    {
        private Int32 m_lineId;
        /// <summary>
        /// Cached Line instance; it is null until Line is first read, or after LineId changes.
        /// </summary>
        private Line m_line;

        public Int32 LineId
        {
            get { return m_lineId; }
            set
            {
                if (value != m_lineId)
                {
                    m_line = null;
                    m_lineId = value;
                }
            }
        }

        public Int32 Segment { get; internal set; }

        public Line Line
        {
            get
            {
                // Loads the line on first access and then sets m_lineId to the Id of the loaded
                // line, so the cached object and the id stay in step.
                if (m_line == null)
                {
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    m_line = new Line();
                    m_line.LoadFromId(this.LineId);
                    m_lineId = m_line.Id;
                }
                return m_line;
            }
            internal set
            {
                // Setting the instance also sets the id, and a null value throws here because Id
                // is read from it.
                m_line = value;
                m_lineId = m_line.Id;
            }
        }

        public Int32? Ia { get; internal set; }

        public Byte[] Sn { get; set; }

        public override string InstKey
        {
            get { return this.DeviceId + "|SModeDevice"; }
        }

        public SModeDevice()
            : base()
        {
            // Segment starts at 1 for new devices; Load overwrites it from the row.
            this.Segment = 1;
        }

        public override void Load(Recordset rs)
        {
            this.DeviceId = rs.Int("DEV_ID", 0);
            // Goes through the setter, so a Line cached for a different id is dropped.
            this.LineId = rs.Int("LINE_ID", 0);
            this.Segment = rs.Int("SDEV_SEGMENT", 0);
            this.Ia = rs.IntNullable("SDEV_IA");
            String sn = rs.String("SDEV_SN");
            // Parses the stored text one hex token at a time. For example, "01 A2 FF" becomes
            // {0x01, 0xA2, 0xFF}. When the column is null, Sn keeps its current value.
            if (sn != null)
                this.Sn = sn.Split(' ').Select(a => (Byte)Convert.ToInt32(a, 16)).ToArray();
        }

        public override void LoadFromKey(Int32 deviceId)
        {
            String sql = "Select * from SMODE_DEVICE Where DEV_ID = " + deviceId;
            using (ForwardRecordset rs = DB.Db.Forward(sql,false))
            {
                if (!rs.EOF)
                    this.Load(rs);
            }
        }

        public override void Save()
        {
            using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement("select * from SMODE_DEVICE where DEV_ID = " + this.DeviceId))
            {
                if (rs.EOF) { rs.AddNew(); }

                rs["DEV_ID"] = this.DeviceId;
                rs["LINE_ID"] = this.LineId;
                rs["SDEV_SEGMENT"] = this.Segment;
                rs["SDEV_IA"] = this.Ia;
                // Written as uppercase two-digit hex joined by spaces, so {0x01, 0xA2} is stored
                // as "01 A2", which Load parses back the same way. When Sn is null the column is
                // left untouched.
                if (Sn != null)
                    rs["SDEV_SN"] = String.Join(" ", Sn.Select(a => a.ToString("X2")));
                rs.Update();
            }
        }

        public override void Delete()
        {
            DB.Db.Exec("delete from SMODE_DEVICE where DEV_ID = " + this.DeviceId);
        }

        /// <summary>
        /// Reloads from the saved row and returns null if there is none; unsaved in-memory changes
        /// are not carried over.
        /// </summary>
        internal SModeDevice Clone()
        {
            using (ForwardRecordset rs = DB.Db.Forward("select * from SMODE_DEVICE where DEV_ID = " + this.DeviceId, false))
            {
                SModeDevice result = null;
                if (!rs.EOF)
                {
                    result = new SModeDevice();
                    result.Load(rs);
                }
                return result;
            }
        }

        internal SModeDevice Copy()
        {
            // Only LineId and Segment are copied; DeviceId, Ia and Sn keep their defaults.
            return new SModeDevice() { LineId = this.LineId, Segment = this.Segment };

        }
    }
}
