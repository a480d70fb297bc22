using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Function abstraction.
    /// </summary>
    public abstract class AbstractFunction: IFunction
    {
        public int Id { get; internal set; }
        /// <summary>
        /// Identity key combining database id and function type, so functions of different types
        /// that share a numeric id stay distinct. Equals and GetHashCode both rely on it.
        /// </summary>
        public string InstKey { get { return this.Id.ToString() + "|" + this.FunctionType.ToString(); } }

        public string Name { get; set; }
        public FunctionState State { get; set; }
        public FunctionDirection Direction { get; internal set; }
        public FunctionInvariance Invariance { get; set; }
        public int ChannelRev { get; internal set; }

        /// <summary>
        /// Resolved on every read by searching the channel type's presets. Returns null when no
        /// preset is set or when the stored id no longer matches any preset.
        /// </summary>
        public ChannelTypePreset Preset => PresetId == null ? null : Channel.Type.Presets.FirstOrDefault(p => p.Id == PresetId);

        private String m_connector;
        public String Connector
        {
            get { return m_connector; }
            set
            {
                // Blank or whitespace-only connectors are normalised to null, so FN_CONNECTOR
                // never stores an empty string.
                if(String.IsNullOrWhiteSpace(value))
                {
                    m_connector = null;
                    return;
                }
                m_connector = value;
            }
        }

        public int DeviceId { get; internal set; }
        protected AbstractDevice m_device;
        public AbstractDevice Device
        {
            // Lazily created on first access. GetDevice also refreshes the cached instance, so
            // later reads return that object.
            get
            {
                if (null == m_device)
                    m_device = this.GetDevice();
                return m_device;
            }
            internal set
            {
                // Keeps DeviceId in step with the assigned device. Assigning null throws here,
                // because m_device.Id is read.
                m_device = value;
                this.DeviceId = m_device.Id;
            }
        }

        private bool? m_linked;
        public bool IsLinked
        {
            // Computed once through IsInLink and then cached for the lifetime of this object.
            // Later link changes are not reflected.
            get
            {
                if (!m_linked.HasValue)
                    m_linked = this.IsInLink();
                return m_linked.Value;
            }
        }

        private bool? m_connected;
        public bool IsConnected
        {
            // Cached after the first CheckConnected call. The internal setter lets the model set
            // or override the value without a query.
            get
            {
                if (!m_connected.HasValue)
                    m_connected = this.CheckConnected();
                return m_connected.Value;
            }
            internal set { m_connected = value; }
        }

        public String PresetId { get; set; }

        /// <summary>
        /// New functions start untested and with no invariance. Direction and ChannelRev keep their
        /// defaults until loaded.
        /// </summary>
        public AbstractFunction()
        {
            this.State = FunctionState.Untested;
            this.Invariance = FunctionInvariance.None;
        }

        /// <summary>
        /// Writes only the shared columns. Id and DeviceId are left to the subclass's save. It also
        /// stamps the current channel type revision onto the object before storing it.
        /// </summary>
        internal virtual void SaveFunction(DynaRecordset rs)
        {
            rs["FN_NAME"] = this.Name;
            rs["FN_STATE"] = this.State;
            rs["FN_DIRECTION"] = this.Direction;
            rs["FN_INVARIANCE"] = this.Invariance;
            rs["FN_PRESET"] = this.PresetId;
            rs["FN_CONNECTOR"] = this.Connector;
            // The revision is captured at save time, so FND_REV records the channel type revision
            // the function was last saved against.
            this.ChannelRev = (int)this.Channel.Type.Revision;
            rs["FND_REV"] = this.ChannelRev;
        }

        /// <summary>
        /// Missing integer columns fall back to 0, so enums become their zero member. Connector
        /// passes through the setter, so blanks load as null.
        /// </summary>
        internal virtual void LoadFunction(Recordset rs)
        {
            this.Id = rs.Int("FN_ID", 0);
            this.Name = rs.String("FN_NAME");
            this.State = (FunctionState)rs.Int("FN_STATE", 0);
            this.Direction = (FunctionDirection)rs.Int("FN_DIRECTION", 0);
            this.Invariance = (FunctionInvariance)rs.Int("FN_INVARIANCE", 0);
            this.Connector = rs.String("FN_CONNECTOR");
            this.PresetId = rs.String("FN_PRESET");
            this.DeviceId = rs.Int("DEV_ID", 0);
            this.ChannelRev = rs.Int("FND_REV", 0);
        }

        /// <summary>
        /// Load the function from the database.
        /// </summary>
        /// <param name="rs">the object containing the current status of the function in the database</param>
        public abstract void Load(Recordset rs);

        /// <summary>
        /// Load the function from the database.
        /// </summary>
        /// <param name="id">database id of the function</param>
        public abstract void LoadFromId(int id);

        /// <summary>
        /// Save the function to the database.
        /// </summary>
        public abstract void Save();

        /// <summary>
        /// Delete the function from the database.
        /// </summary>
        public abstract void Delete();

        public abstract FunctionType FunctionType { get; }

        public abstract Channel Channel { get; }

        /// <summary>
        /// Always builds a new device through CreateDevice and replaces the cached one, unlike the
        /// Device getter, which reuses it.
        /// </summary>
        public AbstractDevice GetDevice()
        {
            this.m_device = this.CreateDevice();
            return this.m_device;
        }

        /// <summary>
        /// Create the module containing all members of the device containing this function.
        /// </summary>
        protected abstract AbstractDevice CreateDevice();
        
        /// <summary>
        /// Get all links of all types of the function.
        /// </summary>
        /// <returns>a collection, which could also be empty.</returns>
        public abstract IReadOnlyCollection<Link> GetLinks();

        /// <summary>
        /// Check this function is in a link of any type.
        /// </summary>
        /// <param name="linkId">can be passed to exclude a link.</param>
        public abstract bool IsInLink(int linkId = 0);
        protected abstract bool CheckConnected();

        /// <summary>
        /// Check this function is in an electrical link of any type.
        /// </summary>
        /// <param name="linkId">can be passed to exclude a link (in this case the function tells if is linked to other function).</param>
        public abstract bool IsInLinkElec(int linkId = 0);

        /// <summary>
        /// Get the connectors of the functions.
        /// </summary>
        public abstract IReadOnlyCollection<PanelConnector> GetPanelConnectors();

        /// <summary>
        /// Get the linked functions.
        /// </summary>
        public abstract IReadOnlyCollection<IFunction> GetConnectedFunctions();

        /// <summary>
        /// Get the parameters of the function.
        /// </summary>
        public abstract IReadOnlyCollection<BusParameter> GetParameters(Boolean activeOnly = true);

        public abstract BusParameter GetParameter(string id, Boolean activeOnly = true);

        /// <summary>
        /// Get the datapoints of the function. It works only for functions that have them (to be overriden).
        /// </summary>
        /// <param name="subunit">id of the subunit, so return only the datapoint of the subunit.</param>
        public abstract IReadOnlyCollection<Datapoint> GetDatapoints(String subunit = null);

        internal abstract IReadOnlyCollection<BusAttribute> GetAttributes(Boolean activeOnly = true);

        /// <summary>
        /// Returns the channel-type datapoints whose ids are listed in the given table for this
        /// function. Rows whose DP_ID matches no datapoint are skipped silently.
        /// </summary>
        protected IReadOnlyCollection<Datapoint> GetDatapointsInternal(String table, String subunit = null)
        {
            var dpt = new List<Datapoint>(5);
            IEnumerable<Datapoint> dataPoints;
            if (null == subunit)
                dataPoints = this.Channel.Type.Datapoints;
            else
            {
                // First throws if the subunit id is not defined on the channel type.
                var s = this.Channel.Type.Subunits.First(x => x.Id == subunit);
                dataPoints = s.Datapoints;
            }
            // The table name and id are inserted straight into the SQL, so table must be a fixed,
            // known name.
            using (var rs = DB.Db.Forward($"select * from {table} where FN_ID = {Id}"))
            {
                while (!rs.EOF)
                {
                    var d = dataPoints.FirstOrDefault(x => x.Id == rs.String("DP_ID"));
                    if (null != d)
                        dpt.Add(d);
                    rs.MoveNext();
                }
            }
            return dpt;
        }

        public override bool Equals(object func)
        {
            // Any IFunction with the same InstKey is equal, whatever its concrete class.
            var f = func as IFunction;
            return null != f && f.InstKey == this.InstKey;
        }

        public override int GetHashCode()
        {
            return this.InstKey.GetHashCode();
        }
    }
}
