using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// This is the data-structure to describe a Group-Address, as it would be in an ETS project.
    /// </summary>
    public class GroupAddress
    {
        /// <summary>
        /// A group address has no ID of its own. A row is found by the function, datapoint, link
        /// and address together. m_oldLinkId remembers the stored LINK_ID so that Save can find the
        /// row after LinkId changes.
        /// </summary>
        int m_linkId;
        int m_oldLinkId;
        Link m_link;
        BusDevice m_device;
        BusFunction m_function;

        /// <summary>
        /// Gets the ID of the link that this address belongs to.
        /// </summary>
        public int LinkId
        {
            get { return m_linkId; }
            set
            {
                if (value != m_linkId) m_link = null;
                // m_oldLinkId is left as Load and Save set it.
                m_linkId = value;
            }
        }

        /// <summary>
        /// Gets the Link that this address belongs to.
        /// </summary>
        public Link Link
        {
            get
            {
                if (m_link == null)
                {
                    m_link = new Model.Link();
                    m_link.LoadFromId(LinkId);
                }
                return m_link;
            }
            internal set
            {
                // Like the LinkId setter, this one leaves m_oldLinkId unchanged. That keeps the
                // stored link key that Save searches by.
                m_link = value;
                m_linkId = m_link.Id;
            }
        }

        /// <summary>
        /// Gets the device ID.
        /// </summary>
        public int DeviceId { get; internal set; }

        /// <summary>
        /// Gets the devic that is associated with this address.
        /// </summary>
        public BusDevice Device
        {
            get
            {
                if (m_device == null)
                {
                    // A device is taken from an already loaded function first, so no extra
                    // database read is needed.
                    if (m_function != null)
                    {
                        m_device = (BusDevice)m_function.Device;
                    }
                    else
                    {
                        m_device = new BusDevice();
                        m_device.LoadFromId(DeviceId);
                    }
                }
                return m_device;
            }
            internal set
            {
                m_device = value;
                DeviceId = m_device.Id;
            }
        }

        /// <summary>
        /// Gets the ID of the function associated with this address.
        /// </summary>
        public int FunctionId { get; internal set; }

        /// <summary>
        /// Gets the function that is associated with this address.
        /// </summary>
        public BusFunction Function
        {
            get
            {
                if (m_function == null)
                {
                    m_function = new BusFunction();
                    m_function.LoadFromId(FunctionId);
                }
                return m_function;
            }
            internal set
            {
                m_function = value;
                FunctionId = m_function.Id;
            }
        }

        /// <summary>
        /// Gets the datapoint ID of the datapoint this address is assigned for.
        /// </summary>
        public string DatapointId { get; internal set; }

        /// <summary>
        /// Gets the actual group-address value.
        /// </summary>
        public int Address { get; internal set; }

        /// <summary>
        /// Gets a flag denoting if the datapoint was manually set by the user.
        /// </summary>
        public bool IsForced { get; internal set; }

        /// <summary>
        /// Gets a flag denoting if the address is being used within a link.
        /// </summary>
        public bool IsConfigured { get; internal set; }

        /// <summary>
        /// Gets a flag denoting if the user may remove this address (some are "automatic", since they are filled-out as part of the function's definition.)
        /// </summary>
        public bool IsRemovable { get; internal set; }

        /// <summary>
        /// Gets a flag denoting if this address is for bus-supervision purposes.
        /// </summary>
        public bool IsSupervision { get; internal set; }

        /// <summary>
        /// Gets or sets the name that application developers set to further-describe this address.
        /// </summary>
        public string Name { get; set; }

        public void Load(Recordset rs)
        {
            this.LinkId = rs.Int("LINK_ID", 0);
            // Save finds the row just loaded by its link.
            this.m_oldLinkId = this.LinkId;
            this.DeviceId = rs.Int("DEV_ID", 0);
            this.FunctionId = rs.Int("FN_ID", 0);
            this.DatapointId = rs.String("DP_ID");
            this.Address = rs.Int("GA_ADDRESS", 0);
            this.IsForced = rs.Bool("GA_FORCED", false);
            this.IsConfigured = rs.Bool("GA_CONFIGURED", false);
            this.IsRemovable = rs.Bool("GA_REMOVABLE", false);
            this.IsSupervision = rs.Bool("GA_SUPERVISION", false);
            this.Name = rs.String("GA_NAME");
        }

        internal void LoadOrCreate(int linkId, BusFunction func, string datapointId, int address)
        {
            // The select uses the full four-part key. No auto-increment column is used, so this
            // key identifies the row.
            using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement(@"select * from GROUP_ADDRESS where FN_ID = " + func.Id + @" and DP_ID = " + DB.Db.Str(datapointId) + @" and LINK_ID = " + linkId + @" and GA_ADDRESS = " + address))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                    rs["DEV_ID"] = func.DeviceId;
                    rs["FN_ID"] = func.Id;
                    rs["LINK_ID"] = linkId;
                    rs["DP_ID"] = datapointId;
                    rs["GA_ADDRESS"] = address;
                    rs["GA_CONFIGURED"] = false;
                    rs["GA_REMOVABLE"] = false;
                    rs["GA_FORCED"] = false;
                    rs["GA_SUPERVISION"] = false;
                    rs["GA_NAME"] = null;
                    rs.Update();
                }
                // Loads from the same recordset after the insert, so both paths end with the
                // fields read back from the row.
                Load(rs);
            }
        }

        internal void LoadFromKey(int linkId, int funcId, string dpId, int address)
        {
            using (ForwardRecordset rs = DB.Db.Forward(@"select * from GROUP_ADDRESS where FN_ID = " + funcId + @" and DP_ID = " + DB.Db.Str(dpId) + @" and LINK_ID = " + linkId + @" and GA_ADDRESS = " + address, true))
            {
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }

        internal void Save()
        {
            // Finds the row by its previously stored link, so a changed LinkId moves the row
            // instead of missing it. If no row exists, nothing is written, but the stored link key
            // is still moved forward.
            using (DynaRecordset rs = DB.Db.Update(@"select * from GROUP_ADDRESS where FN_ID = " + this.FunctionId + @" and DP_ID = " + DB.Db.Str(this.DatapointId) + @" and LINK_ID = " + m_oldLinkId + @" and GA_ADDRESS = " + this.Address))
            {
                if (!rs.EOF)
                {
                    rs["LINK_ID"] = m_linkId;
                    rs["GA_FORCED"] = IsForced;
                    rs["GA_CONFIGURED"] = IsConfigured;
                    rs["GA_REMOVABLE"] = IsRemovable;
                    rs["GA_SUPERVISION"] = IsSupervision;
                    rs["GA_NAME"] = Name;
                    rs.Update();
                }
            }
            m_oldLinkId = m_linkId;
        }

        internal void Delete()
        {
            // Deletes using the current link ID. This only matches a stored row if any LinkId
            // change has already been saved.
            DB.Db.Exec(@"delete from GROUP_ADDRESS where FN_ID = " + FunctionId + @" and DP_ID = " + DB.Db.Str(DatapointId) + @" and LINK_ID = " + m_linkId + @" and GA_ADDRESS = " + this.Address);
        }
    }
}
