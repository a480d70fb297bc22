using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	/// Defines the basic members of an peldenor function.
	/// </summary>
	public abstract class AbstractFunction : IFunction, IDatabaseObjectWithIntId
	{
		/// <summary>
		/// Loads data from an open db recordset
		/// </summary>
		/// <param name="rs">An open db recordset</param>
		public abstract void Load(Recordset rs);
		/// <summary>
		/// Loads data from the db id (is not save)
		/// </summary>
		/// <param name="id">The object's id</param>
		public abstract void LoadFromId(int id);
		/// <summary>
		/// Saves the object to the db
		/// </summary>
		public abstract void Save();
		/// <summary>
		/// Deletes the object from the db
		/// </summary>
		public abstract void Delete();
		/// <summary>
		/// Returns the type of the function (returns instance if exists instance)
		/// </summary>
		public abstract FunctionType FunctionType { get; }
		/// <summary>
		/// Returns the function channel (returns instance if exists instance)
		/// </summary>
		public abstract Channel Channel { get; }
		/// <summary>
		/// Creates a new device
		/// </summary>
		protected abstract AbstractDevice CreateDevice();
		/// <summary>
		/// Gets all links of which the device functions are members.
		/// </summary>
		public abstract IReadOnlyCollection<Link> GetLinks();
		/// <summary>
		/// Returns if the function is member of a link
		/// </summary>
		/// <param name="linkId">If <=0 checks if is in any link</param>
		public abstract bool IsInLink(int linkId = 0);
		/// <summary>
		/// Returns whether this function is connected to another function (used internally).
		/// </summary>
		protected abstract bool CheckConnected();
		/// <summary>
		/// Returns if the function is member of an electric link
		/// </summary>
		/// <param name="linkId">If <=0 checks if is in any electric link</param>
		public abstract bool IsInLinkElec(int linkId = 0);
		/// <summary>
		/// Returns all connectors that configure the function as an electric link panel
		/// </summary>
		public abstract IReadOnlyCollection<PanelConnector> GetPanelConnectors();
		/// <summary>
		/// Returns all functions that are connected to this function by mechanical or electric links.
		/// </summary>
		public abstract IReadOnlyCollection<IFunction> GetConnectedFunctions();
		/// <summary>
		/// Returns all parameters of the function, optionally allowing to filter by IsActive.
		/// </summary>
		/// <param name="activeOnly">If true return only active parameters. By default true.</param>
		public abstract IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true);
		/// <summary>
		/// Returns the specified parameter (by channel type parameter id), optionally allowing to filter by IsActive.
		/// </summary>
		/// <param name="id">The channel type parameter id.</param>
		/// <param name="activeOnly">If true return only active parameters. By default true.</param>
		public abstract BusParameter GetParameter(string id, bool activeOnly = true);
		/// <summary>
		/// Returns all datapoints of the function, or of a specific subunit
		/// </summary>
		/// <param name="subunit">The case-sensitive subunit</param>
		public abstract IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null);
		/// <summary>
		/// Returns all attributes of the function, optionally allowing to filter by IsActive.
		/// </summary>
		/// <param name="activeOnly">If true return only active attributes. By default true.</param>
		internal abstract IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true);
		/// <summary>
		/// Returns the database id
		/// </summary>
		public int Id { get; internal set; }
		/// <summary>
		/// Returns the function key
		/// </summary>
		public string InstKey { get { return Id.ToString() + '|' + FunctionType.ToString(); } }
		/// <summary>
		/// Returns or sets the function name
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Gets the function state (Ok, Failed, Untested)
		/// </summary>
		public FunctionState State { get; set; }
		/// <summary>
		/// Returns the function direction (is read only)
		/// </summary>
		public FunctionDirection Direction { get; internal set; }
		/// <summary>
		/// Returns or sets the function invariance mode
		/// </summary>
		public FunctionInvariance Invariance { get; set; }
		/// <summary>
		/// Returns the function channel revision (is read only)
		/// </summary>
		public int ChannelRev { get; internal set; }
		/// <summary>
		/// Returns the function channel preset or null if none
		/// </summary>
		public ChannelTypePreset Preset
		{
			get
			{
				// Null both when no preset id is set and when the channel type has no preset with
				// that id.
				if (PresetId == null)
					return null;
				return Channel.Type.Presets.FirstOrDefault(p => p.Id == PresetId);
			}
		}

		private string m_connector;
		/// <summary>
		/// Returns or sets the function connector
		/// </summary>
		public string Connector
		{
			get { return m_connector; }
			set
			{
				// Empty or whitespace-only input is stored as null, so a blank connector is never
				// saved.
				if (string.IsNullOrWhiteSpace(value))
				{
					m_connector = null;
					return;
				}
				m_connector = value;
			}
		}

		/// <summary>
		/// Returns the device id
		/// </summary>
		public int DeviceId { get; internal set; }
		/// <summary>
		/// Gets a reference to the device holding the function
		/// </summary>
		public AbstractDevice Device
		{
			get
			{
				// Loaded once; later reads return the cached device until Device is assigned or
				// GetDevice runs again.
				if (m_device == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_device = GetDevice();
				}
				return m_device;
			}
			internal set
			{
				// DeviceId follows the assigned device; a null value throws here.
				m_device = value;
				DeviceId = m_device.Id;
			}
		}
		protected AbstractDevice m_device;
		/// <summary>
		/// Gets if the channel is member of a mech or elec link
		/// </summary>
		public bool IsLinked
		{
			get
			{
				// The first answer of IsInLink(0), meaning any link, is cached for the life of the
				// object and never recomputed here.
				if (m_linked == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_linked = IsInLink();
				}
				return m_linked.Value;
			}
		}
		private bool? m_linked;
		/// <summary>
		/// Gets whether the function is used/connected to another function.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if (m_connected == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_connected = CheckConnected();
				}
				return m_connected.Value;
			}
			// Lets internal code set or override the cached answer without calling CheckConnected.
			internal set { m_connected = value; }
		}
		private bool? m_connected;
		/// <summary>
		/// Retrieves the Function Preset Id.
		/// </summary>
		public string PresetId { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public AbstractFunction()
		{
			// New functions start untested with no invariance; LoadFunction overwrites both.
			State = FunctionState.Untested;
			Invariance = FunctionInvariance.None;
		}

		/// <summary>
		/// Saves the function attributes to an open db recordset
		/// </summary>
		/// <param name="rs">An open db recordset</param>
		internal virtual void SaveFunction(DynaRecordset rs)
		{
			rs["FN_NAME"] = Name;
			rs["FN_STATE"] = State;
			rs["FN_DIRECTION"] = Direction;
			rs["FN_INVARIANCE"] = Invariance;
			rs["FN_PRESET"] = PresetId;
			rs["FN_CONNECTOR"] = Connector;
			// Stamps the current channel type revision onto the function at save time, so
			// ChannelRev changes as a side effect of saving.
			ChannelRev = Channel.Type.Revision;
			rs["FND_REV"] = ChannelRev;
		}
		/// <summary>
		/// Loads function attributes from an open db recordset
		/// </summary>
		/// <param name="rs">An open db recordset</param>
		internal virtual void LoadFunction(Recordset rs)
		{
			Id = rs.Int("FN_ID");
			Name = rs.String("FN_NAME");
			// Stored ints are cast to the enums unchecked; an unknown value loads as an undefined
			// enum member.
			State = (FunctionState)rs.Int("FN_STATE");
			Direction = (FunctionDirection)rs.Int("FN_DIRECTION");
			Invariance = (FunctionInvariance)rs.Int("FN_INVARIANCE");
			Connector = rs.String("FN_CONNECTOR");
			PresetId = rs.String("FN_PRESET");
			DeviceId = rs.Int("DEV_ID");
			ChannelRev = rs.Int("FND_REV");
		}

		/// <summary>
		/// Creates and returns the device holding the function
		/// </summary>
		public AbstractDevice GetDevice()
		{
			// Always creates a new device and replaces the cached one, unlike the Device getter.
			m_device = CreateDevice();
			return m_device;
		}
		/// <summary>
		/// Returns all datapoints in a table
		/// </summary>
		/// <param name="table">The table name</param>
		/// <param name="subunit">The case-sensitive subunit</param>
		protected IReadOnlyCollection<Datapoint> GetDatapointsInternal(string table, string subunit = null)
		{
			var dps = new List<Datapoint>(5);
			if (subunit != null)
			{
				// First throws when the subunit id is not among the channel type's subunits; the
				// match is ordinal and case-sensitive.
				var su = Channel.Type.Subunits.First(s => s.Id == subunit).Datapoints;
				using (ForwardRecordset rs = DB.Db.Forward($"select * from {table} where FN_ID = {Id}"))
				{
					while (!rs.EOF)
					{
						// Rows whose DP_ID has no datapoint in the subunit are skipped; the result
						// keeps row order and repeats a datapoint listed in two rows.
						var dpt = su.FirstOrDefault(d => d.Id == rs.String("DP_ID"));
						if (dpt != null)
							dps.Add(dpt);
						rs.MoveNext();
					}
				}
				return dps;
			}
			else
			{
				var chndps = Channel.Type.Datapoints;
				using (ForwardRecordset rs = DB.Db.Forward($"select * from {table} where FN_ID = {Id}"))
				{
					while (!rs.EOF)
					{
						// Same lookup, against all datapoints of the channel type.
						var dpt = chndps.FirstOrDefault(d => d.Id == rs.String("DP_ID"));
						if (dpt != null)
							dps.Add(dpt);
						rs.MoveNext();
					}
				}
				return dps;
			}
		}

		/// <summary>
		/// Equal to any IFunction with the same InstKey, e.g. id 7 gives "7|" plus the function
		/// type name; the hash uses the same key, so it shifts if Id changes.
		/// </summary>
		public override bool Equals(object func)
		{
			var f = func as IFunction;
			if (f != null)
				return f.InstKey == InstKey;
			return false;

		}
		public override int GetHashCode()
		{
			return InstKey.GetHashCode();
		}
	}
}
