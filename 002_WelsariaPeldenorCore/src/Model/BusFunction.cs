/*
 * Persists one bus function in the BUS_FUNCTION table and resolves its channel definition,
 * parameters, attributes, group addresses, widget groups and link membership. Its related
 * collections come from SQL queries against the current database, and each result is memoized in a
 * per-instance model cache under a key built from the method name and its arguments. The channel
 * definition is resolved lazily through the owning BusDevice's product using the stored definition
 * id. Because of this, the device and definition id must be in place before anything reads
 * Channel, including the IsVisible setter.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
  [DebuggerDisplay("{Id} - {m_defId}")]
  public class BusFunction : AbstractFunction, IWithWidgetGroups, IWithModelCache
  {
    /// <summary>
    /// Channel definition id stored in FN_DEVID; the key used to find the channel among the
    /// product's channels.
    /// </summary>
    private string m_defId;
    /// <summary>
    /// Lazily resolved channel definition; filled on first read of Channel.
    /// </summary>
    private Channel m_def;
    private bool m_visible;
    /// <summary>
    /// Created on first access through IWithModelCache.Cache and reused for every later query on
    /// this instance.
    /// </summary>
    private IModelCache m_cache;

    public override FunctionType FunctionType => FunctionType.Bus;

    public override Channel Channel
    {
      get
      {
        // The first read resolves and keeps the definition. This needs Device to be a BusDevice
        // whose product has a channel with Id equal to m_defId. First throws when none matches.
        if (m_def == null)
        {
          var dev = (BusDevice)Device;
          m_def = dev.Product.Channels.First(c => c.Id == m_defId);
        }
        return m_def;
      }
    }

    public bool IsVisible
    {
      get => m_visible;
      // Reading Channel here triggers the lazy lookup, so m_defId and the device must already be
      // set when this setter runs.
      set
      {
        // A channel marked ForceVisible overrides the caller: setting false still stores true.
        if (Channel.ForceVisible)
        {
          m_visible = true;
        }
        else
        {
          m_visible = value;
        }
      }
    }

    public bool IsActive { get; internal set; }

    public WidgetGroupItemType ItemType => WidgetGroupItemType.BusFunction;

    public IReadOnlyCollection<WidgetGroup> WidgetGroups => Channel.Type.WidgetGroups;

    IModelCache IWithModelCache.Cache
    {
      get
      {
        if (m_cache == null)
        {
          m_cache = ModelCacheExtensions.NewInstance();
        }
        return m_cache;
      }
    }

    /// <summary>
    /// Order matters: m_defId is read before IsVisible is assigned, because the IsVisible setter
    /// resolves Channel from it.
    /// </summary>
    public override void Load(Recordset rs)
    {
      LoadFunction(rs);
      m_defId = rs.String("FN_DEVID");
      IsVisible = rs.Bool("FN_VISIBLE", false);
      IsActive = rs.Bool("FN_ACTIVE", false);
    }

    public override void LoadFromId(int id)
    {
      using (var rs = DB.Db.Forward($"select * from BUS_FUNCTION Where FN_ID = {id}", true))
      {
        // With no matching row the instance is left unchanged.
        if (!rs.EOF)
        {
          Load(rs);
        }
      }
    }

    /// <summary>
    /// Inserts or updates the row keyed by Id. The channel definition id is written only when a new
    /// row is added, so it is not changed on later saves. FN_ORDER is taken from the channel's
    /// Order each time.
    /// </summary>
    public override void Save()
    {
      using (var rs = DB.Db.Insert($"select * from BUS_FUNCTION Where FN_ID = {Id}", "FN_ID"))
      {
        if (rs.EOF)
        {
          rs.AddNew();
          rs["FN_DEVID"] = m_defId;
        }
        rs["DEV_ID"] = DeviceId;
        SaveFunction(rs);
        rs["FN_ORDER"] = Channel.Order;
        rs["FN_VISIBLE"] = IsVisible;
        rs["FN_ACTIVE"] = IsActive;
        rs.Update();
        // Reads back the key after Update so a newly inserted row gives this instance its
        // generated id.
        Id = rs.Int("FN_ID", 0);
      }
    }

    /// <summary>
    /// Runs the cascade delete in a transaction; any exception rolls it back and is rethrown
    /// unchanged.
    /// </summary>
    public override void Delete()
    {
      DB.Db.BeginTrans();
      try
      {
        DeleteDatabase.DeleteBusFunction($"{Id}");
        DB.Db.CommitTrans();
      }
      catch (Exception)
      {
        DB.Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    /// Builds the owning device on demand by loading a BusDevice with this function's DeviceId.
    /// </summary>
    protected override AbstractDevice CreateDevice()
    {
      var dev = new BusDevice();
      dev.LoadFromId(DeviceId);
      return dev;
    }

    public override IReadOnlyCollection<IFunction> GetConnectedFunctions()
    {
      return ((IWithModelCache)this).Cache.Get("GetConnectedFunctions", () =>
      {
        var res = new List<IFunction>();

        // Joins the connectors attached to this function to the power devices behind them.
        // Exposing P.DEV_ID again as FN_ID gives each row an FN_ID column holding the device id.
        // Rows come back sorted by device name.
        var sql = $"Select P.*, P.DEV_ID as FN_ID from POWER_CONNECTION PC, POWER_DEVICE P, BUS_FUNCTION_CONNECTION FC";
        sql += $" where FC.FN_ID = {Id}";
        sql += " and PC.DEV_ID = P.DEV_ID ";
        sql += " and FC.PC_ID = PC.PC_ID ";
        sql += " order by DEV_NAME";
        using (var rs = DB.Db.Forward(sql))
        {
          while (!rs.EOF)
          {
            var f = new PowerDevice();
            f.Load(rs);
            res.Add(f);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    /// <summary>
    /// Returns the panel connectors linked to this function through BUS_FUNCTION_CONNECTION, cached
    /// under a fixed key.
    /// </summary>
    public override IReadOnlyCollection<PanelConnector> GetPanelConnectors()
    {
      return ((IWithModelCache)this).Cache.Get("GetPanelConnectors", () =>
      {
        var res = new List<PanelConnector>();
        using (var rs = DB.Db.Forward($"select PC.* from PANEL_CONNECTOR PC, BUS_FUNCTION_CONNECTION FC where PC.PC_ID = FC.PC_ID and FC.FN_ID = {Id}"))
        {
          while (!rs.EOF)
          {
            var cn = new PanelConnector();
            cn.Load(rs);
            res.Add(cn);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    public override IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true)
    {
      // The flag is part of the cache key, so "GetParametersTrue" and "GetParametersFalse" are
      // cached separately. Each parameter gets this instance as Parent, so it does not reload the
      // function.
      return ((IWithModelCache)this).Cache.Get("GetParameters" + activeOnly, () =>
      {
        var res = new List<BusParameter>(20);
        var sql = $"select * from BUS_FUNCTION_PARAM where FN_ID = {Id}";
        if (activeOnly)
        {
          sql += " and PRM_ACTIVE <> 0";
        }
        using (ForwardRecordset rs = DB.Db.Forward(sql))
        {
          while (!rs.EOF)
          {
            var p = new BusParameter(GetType()) { Parent = this };
            p.Load(rs);
            res.Add(p);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    /// <summary>
    /// Ignores PRM_ACTIVE and indexes every parameter by definition id. Two rows sharing a PRMD_ID
    /// make Dictionary.Add throw.
    /// </summary>
    internal IReadOnlyDictionary<string, BusParameter> GetAllParameters()
    {
      return ((IWithModelCache)this).Cache.Get("GetAllParameters", () =>
      {
        var res = new Dictionary<string, BusParameter>(20);
        using (ForwardRecordset rs = DB.Db.Forward($"select * from BUS_FUNCTION_PARAM where FN_ID = {Id}"))
        {
          while (!rs.EOF)
          {
            var p = new BusParameter(GetType()) { Parent = this };
            p.Load(rs);
            res.Add(p.DefinitionId, p);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    /// <summary>
    /// Same pattern as GetParameters, but over BUS_FUNCTION_ATTRIBUTE with ATTR_ACTIVE as the
    /// filter.
    /// </summary>
    internal override IReadOnlyCollection<BusAttribute> GetAttributes(bool activeOnly = true)
    {
      return ((IWithModelCache)this).Cache.Get("GetAttributes" + activeOnly, () =>
      {
        var res = new List<BusAttribute>(5);
        var sql = $"select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = {Id}";
        if (activeOnly)
        {
          sql += " and ATTR_ACTIVE <> 0";
        }
        using (ForwardRecordset rs = DB.Db.Forward(sql))
        {
          while (!rs.EOF)
          {
            var p = new BusAttribute(GetType()) { Parent = this };
            p.Load(rs);
            res.Add(p);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    /// <summary>
    /// All attributes regardless of ATTR_ACTIVE, keyed by definition id; a duplicate definition id
    /// throws from Dictionary.Add.
    /// </summary>
    internal IReadOnlyDictionary<string, BusAttribute> GetAllAttributes()
    {
      return ((IWithModelCache)this).Cache.Get("GetAllAttributes", () =>
      {
        var res = new Dictionary<string, BusAttribute>(20);
        using (ForwardRecordset rs = DB.Db.Forward($"select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = {Id}"))
        {
          while (!rs.EOF)
          {
            var p = new BusAttribute(GetType()) { Parent = this };
            p.Load(rs);
            res.Add(p.DefinitionId, p);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    public override IReadOnlyCollection<Link> GetLinks()
    {
      return ((IWithModelCache)this).Cache.Get("GetLinks", () =>
      {
        var res = new List<Link>();
        // The first half finds links this function belongs to directly. The second finds links
        // whose members are power devices connected to this function. UNION drops rows that appear
        // in both.
        var sql = $"select L.*  from LINK_MEMBER_FUNCTION M, LINK L where M.FN_ID = {Id} and M.LINK_ID = L.LINK_ID "
          + $"union "
          + $" select L.* from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, LINK_MEMBER_POWER_DEVICE M, LINK L "
          + $"where PC.PC_ID = FC.PC_ID and PC.DEV_ID = M.FN_ID and M.LINK_ID = L.LINK_ID and FC.FN_ID = {Id}";
        using (ForwardRecordset rs = DB.Db.Forward(sql))
        {
          while (!rs.EOF)
          {
            var lnk = new Link();
            lnk.Load(rs);
            res.Add(lnk);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    /// <summary>
    /// True when at least one power connection is attached to this function through
    /// BUS_FUNCTION_CONNECTION. This query is not cached.
    /// </summary>
    protected override bool CheckConnected()
    {
      var sql = $"select PC.DEV_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC";
      sql += $" where FC.FN_ID = {Id}";
      sql += $" and FC.PC_ID = PC.PC_ID ";
      return DB.Db.HasAny(sql);
    }

    /// <summary>
    /// A linkId of 0 or less means any link. Otherwise the filter is appended to each half of the
    /// union. For linkId 7, both the direct and the power-device branch get "and LINK_ID = 7".
    /// </summary>
    public override bool IsInLink(int linkId = 0)
    {
      var sql = $"select LINK_ID from LINK_MEMBER_FUNCTION where FN_ID = {Id}";
      if (linkId > 0)
      {
        sql += $" and LINK_ID = {linkId}";
      }
      // The second branch counts membership through power devices connected to this function,
      // mirroring GetLinks.
      sql += " union ";
      sql += $" select LINK_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, LINK_MEMBER_POWER_DEVICE M where PC.PC_ID = FC.PC_ID and PC.DEV_ID = M.FN_ID and FC.FN_ID = {Id}";
      if (linkId > 0)
      {
        sql += $" and LINK_ID = {linkId}";
      }
      return DB.Db.HasAny(sql);
    }

    /// <summary>
    /// Only direct membership in LINK_ELEC_MEMBER_FUNCTION counts here; connected power devices are
    /// not checked.
    /// </summary>
    public override bool IsInLinkElec(int linkId = 0)
    {
      var sql = $"select LE_ID from LINK_ELEC_MEMBER_FUNCTION where FN_ID = {Id}";
      if (linkId > 0)
      {
        sql += $" and LE_ID = {linkId}";
      }
      return DB.Db.HasAny(sql);
    }

    /// <summary>
    /// This does not include inherited parameters.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="activeOnly"></param>
    /// <returns></returns>
    public override BusParameter GetParameter(string id, bool activeOnly = true)
    {
      // The id and flag form the key, for example "GetParameterabcTrue". The lookup reuses the
      // cached GetParameters list, and a missing id caches null.
      return ((IWithModelCache)this).Cache.Get("GetParameter" + id + activeOnly, () =>
      {
        return GetParameters(activeOnly).FirstOrDefault((BusParameter param) => param.DefinitionId == id);
      });
    }

    /// <summary>
    /// Same lookup as GetParameter, over the cached GetAttributes list for the given flag.
    /// </summary>
    public BusAttribute GetAttribute(string id, bool activeOnly = true)
    {
      return ((IWithModelCache)this).Cache.Get("GetAttribute" + id + activeOnly, () =>
      {
        return GetAttributes(activeOnly).FirstOrDefault((BusAttribute attr) => attr.DefinitionId == id);
      });
    }

    /// <summary>
    /// Gets all group addresses for this function
    /// </summary>
    /// <param name="removable">If includes removable addresses</param>
    /// <returns></returns>
    public IReadOnlyCollection<GroupAddress> GetGroupAddresses(bool removable = false)
    {
      // By default only addresses with GA_REMOVABLE = 0 are returned; passing true drops that
      // filter. Each address gets this function as its owner.
      return ((IWithModelCache)this).Cache.Get("GetGroupAddresses" + removable, () =>
      {
        var res = new List<GroupAddress>(10);
        var sql = $"select * from GROUP_ADDRESS where FN_ID = {Id}";
        if (!removable)
        {
          sql += " and GA_REMOVABLE = 0";
        }
        using (ForwardRecordset rs = DB.Db.Forward(sql))
        {
          while (!rs.EOF)
          {
            var ga = new GroupAddress { Function = this };
            ga.Load(rs);
            res.Add(ga);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    /// <summary>
    /// This does not include inherited datapoints.
    /// </summary>
    ///
    /// <param name="subunit">If not null, it will only bring datapoints from the specified subunit.</param>
    /// <returns></returns>
    public override IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null)
    {
      // A null subunit adds nothing to the key, so "GetDatapoints" covers the unfiltered call.
      return ((IWithModelCache)this).Cache.Get($"GetDatapoints" + subunit, () =>
      {
        return GetDatapointsInternal($"DATAPOINT", subunit);
      });
    }

    public ProductWidgetGroup GetProductWidgetGroup(string wgId)
    {
      // The key combines the widget group id with this function's channel definition id.
      // TryGetValue leaves def null when the product has no such entry.
      Channel.Product.ProductWidgetGroups.TryGetValue(ProductWidgetGroup.BuildKey(wgId, m_defId), out ProductWidgetGroup def);
      return def;
    }

    /// <summary>
    /// Gets the widget groups selected for this function.
    /// </summary>
    /// <param name="svType">The supervision type to limit or NONE for any supervision.</param>
    /// <param name="activeOnly"></param>
    /// <returns>Resulting collection can be empty.</returns>
    public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = SupervisionType.NONE, bool activeOnly = true)
    {
      return ((IWithModelCache)this).Cache.Get("GetSelectedWidgetGroups" + svType + activeOnly, () =>
      {
        var res = new List<SelectedWidgetGroup>();
        var sql = $"select * from WIDGET_GROUP where WG_ITEMTYPE = {(int)ItemType} and WG_ITEMID = {Id}";
        // SupervisionType.NONE adds no supervision filter; any other value restricts WG_SVTYPE to
        // that value.
        if (svType != SupervisionType.NONE)
        {
          sql += $" and WG_SVTYPE = {(int)svType}";
        }
        if (activeOnly)
        {
          sql += " and WG_ACTIVE <> 0";
        }

        using (ForwardRecordset rs = DB.Db.Forward(sql))
        {
          while (!rs.EOF)
          {
            var swg = new SelectedWidgetGroup { Item = this };
            swg.Load(rs);
            res.Add(swg);
            rs.MoveNext();
          }
        }
        return res;
      });
    }

    #region Internal methods for backup

    /// <summary>
    /// Returns a fresh instance reloaded from the stored row, or null when the row no longer
    /// exists. An already created device is shared instead of being reloaded.
    /// </summary>
    internal BusFunction Clone()
    {
      using (var rs = DB.Db.Forward($"select * from BUS_FUNCTION where FN_ID = {Id}", true))
      {
        BusFunction loaded = null;
        if (!rs.EOF)
        {
          loaded = new BusFunction();
          if (m_device != null)
          {
            loaded.Device = Device;
          }
          loaded.Load(rs);
        }
        return loaded;
      }
    }

    internal BusFunction Copy(AbstractDevice dev)
    {
      // In-memory copy attached to another device and reset to Untested, with Id not copied.
      // Initializers run in order, so Device and m_defId are set before IsVisible, whose setter
      // reads Channel.
      var copy = new BusFunction
      {
        Device = dev,
        State = FunctionState.Untested,
        Name = Name,
        Direction = Direction,
        Invariance = Invariance,
        Connector = Connector,
        PresetId = PresetId,
        m_defId = m_defId,
        IsVisible = IsVisible,
        IsActive = IsActive,
      };
      return copy;
    }

    #endregion Internal methods for backup
  }
}
