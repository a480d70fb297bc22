/*
 * Maps one row of GROUP_ADDRESS, identified by function, datapoint, link and address, which ties a
 * bus function's datapoint to an address within a link. The link, device and function objects are
 * loaded lazily from their ids. LoadOrCreate and LoadFromKey fill the object from the row. Save
 * updates the existing row using the link it was loaded or last saved with, so the link can be
 * changed, while Delete matches on the current link.
 */
using System.Diagnostics;

namespace Welsaria.Peldenor.Core.Model
{
    [DebuggerDisplay ("Link={LinkId}, Device={DeviceId}, Function={FunctionId}, Datapoint={DatapointId}, Address={Address}")]
    public class GroupAddress
    {
        private int m_linkId;
        private int m_oldLinkId;
        private Link m_link;

        /// <summary>
        /// m_oldLinkId keeps the link of the stored row, which Load and Save set, however often
        /// LinkId is assigned in between. Save uses it to find that row, because LINK_ID is part
        /// of the key.
        /// </summary>
        public int LinkId      { get { return m_linkId; } set {
            // Only a different id discards the held Link object.
            if (value != m_linkId) {
                m_link = null;
            }
            m_linkId = value;
        }}

        /// <summary>
        /// On first read, creates a Link, loads it by LinkId and keeps it.
        /// </summary>
        public Link Link { get {
            if (m_link == null) {
                Debugger.NotifyOfCrossThreadDependency();
                m_link = new Link();
                m_link.LoadFromId(LinkId);
            }
            return m_link;
        } internal set {
            m_link = value;
            // Only an id above -1 is copied into LinkId. For example, a Link with Id -1 is held,
            // but LinkId keeps its previous value.
            if (m_link.Id > -1) {
                m_linkId = m_link.Id;
            }
        }}

        public int DeviceId    { get; set; }

        /// <summary>
        /// When the function is already held, its device is used, cast to BusDevice. Otherwise, the
        /// device is loaded by DeviceId.
        /// </summary>
        public BusDevice Device { get {
            if (m_device == null) {
                if (m_function != null) {
                    m_device = m_function.Device as BusDevice;
                }
                else {
                    Debugger.NotifyOfCrossThreadDependency();
                    m_device = new BusDevice();
                    m_device.LoadFromId(DeviceId);
                }
            }
            return m_device;
        } internal set {
            m_device = value;
            DeviceId = m_device.Id;
        } }

        private BusDevice       m_device;

        public int         FunctionId  { get; set; }
        
        public BusFunction Function    { get {
            if (m_function == null) {
                Debugger.NotifyOfCrossThreadDependency();
                m_function = new BusFunction();
                m_function.LoadFromId(FunctionId);
            }
            return m_function;
        } internal set {
            m_function = value;
            FunctionId = m_function.Id;
        } }

        private BusFunction     m_function;

        public string      DatapointId { get; set; }
        public int         Address     { get; set; }
        public bool        IsForced    { get; set; }
        public bool        IsConfigured{ get; internal set; }
        public bool        IsRemovable { get; internal set; }
        public bool        IsSupervision{get; set; }
        public string      Name        { get; set; }

        /// <summary>
        /// Fills the object from the current row. It is also used by LoadOrCreate on the row it
        /// found or inserted.
        /// </summary>
        public void Load (Recordset rs)
        {
            LinkId      = rs.Int   ("LINK_ID",        0);
            // Save finds the row just loaded by its link.
            m_oldLinkId = LinkId;
            DeviceId    = rs.Int   ("DEV_ID",         0);
            FunctionId  = rs.Int   ("FN_ID",          0);
            DatapointId = rs.String("DP_ID");
            Address     = rs.Int   ("GA_ADDRESS",     0);
            IsForced    = rs.Bool  ("GA_FORCED",      false);
            IsConfigured= rs.Bool  ("GA_CONFIGURED",  false);
            IsRemovable = rs.Bool  ("GA_REMOVABLE",   false);
            IsSupervision = rs.Bool("GA_SUPERVISION", false);
            Name        = rs.String("GA_NAME");
        }

        /// <summary>
        /// Looks up the row by function, datapoint, link and address. When none exists, it inserts
        /// one with all flags false and no name, taking DEV_ID from the function. Either way, it
        /// then loads the object from that row.
        /// </summary>
        public void LoadOrCreate (int linkId, BusFunction func, string datapointId, int address)
        {
            using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement ("select * from GROUP_ADDRESS" +
                                                                   " where FN_ID = " + func.Id.ToString() + 
                                                                   " and DP_ID = " + DB.Db.Str (datapointId) +
                                                                   " and LINK_ID = " + linkId.ToString() +
                                                                   " and GA_ADDRESS = " + address.ToString()))
            {
                if (rs.EOF) {
                    rs.AddNew();
                    rs ["DEV_ID"] = func.DeviceId;
                    rs ["FN_ID"] = func.Id;
                    rs ["LINK_ID"] = linkId;
                    rs ["DP_ID"] = datapointId;
                    rs ["GA_ADDRESS"] = address;
                    rs ["GA_CONFIGURED"] = false;
                    rs ["GA_REMOVABLE"] = false;
                    rs ["GA_FORCED"] = false;
                    rs ["GA_SUPERVISION"] = false;
                    rs ["GA_NAME"] = null;
                    rs.Update();
                }
                Load (rs);
            }
        }

        /// <summary>
        /// Leaves the object unchanged when no row has this key.
        /// </summary>
        internal void LoadFromKey (int linkId, int funcId, string dpId, int address)
        {
            using (ForwardRecordset rs = DB.Db.Forward ("select * from GROUP_ADDRESS" +
                                                        " where FN_ID = " + funcId.ToString() + 
                                                        " and DP_ID = " + DB.Db.Str (dpId) +
                                                        " and LINK_ID = " + linkId.ToString() +
                                                        " and GA_ADDRESS = " + address.ToString(), true))
            {
                if (!rs.EOF)
                    Load (rs);
            }
        }

        /// <summary>
        /// Will fail on "SUPERVISION" and "FORCED" records, as there PK does not contains DP_ID and GA_ADDRESS.
        /// </summary>
        public void Save()
        {
                // Finds the row by the link it was loaded or saved with, then writes the current
                // link and flags. For example, loaded with link 5 and then given LinkId 8, the row
                // where LINK_ID is 5 is updated to 8.
                using (DynaRecordset rs = DB.Db.Update("select * from GROUP_ADDRESS" +
                                                       " where FN_ID = " + FunctionId.ToString() +
                                                       " and DP_ID = " + DB.Db.Str(DatapointId) +
                                                       " and LINK_ID = " + m_oldLinkId.ToString() +
                                                       " and GA_ADDRESS = " + Address.ToString())) {
                    if (!rs.EOF) {
                        rs ["LINK_ID"] = m_linkId;
                        rs ["GA_FORCED"] = IsForced;
                        rs ["GA_CONFIGURED"] = IsConfigured;
                        rs ["GA_REMOVABLE"] = IsRemovable;
                        rs ["GA_SUPERVISION"] = IsSupervision;
                        rs ["GA_NAME"] = Name;
                        rs.Update();
                    }
                }
                // The row now carries the current link, so later saves look it up by that link.
                m_oldLinkId = m_linkId;
        }

        internal void Delete()
        {
            // Matches on the current LinkId, which equals the stored LINK_ID only while LinkId is
            // unchanged since the last Load or Save.
            DB.Db.Exec ("delete from GROUP_ADDRESS" +
                        " where FN_ID = " + FunctionId.ToString() + 
                        " and DP_ID = " + DB.Db.Str (DatapointId) +
                        " and LINK_ID = " + m_linkId.ToString() +
                        " and GA_ADDRESS = " + Address.ToString());
        }

    }
}
