using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
  /// <summary>
  ///   Link designer.
  /// </summary>
  public static class LinkDesigner
  {
    /// <summary>
    ///   Creating link.
    /// </summary>
    /// <param name="domain">Domain.</param>
    /// <param name="name">Name.</param>
    /// <returns>Return created link.</returns>
    public static Link CreateLink(this Domain domain, string name)
    {
      // New links are always of type Normal.
      var link = new Link {LinkType = LinkType.Normal, Name = name};
      domain.AddLink(link);

      return link;
    }

    /// <summary>
    ///   Modify link
    /// </summary>
    /// <param name="link">Link to change.</param>
    public static void ModifyLink(this Link link)
    {
      link.Save();
    }

    /// <summary>
    ///   Move link from current domain to another.
    /// </summary>
    /// <param name="domain">New domain..</param>
    /// <param name="l">>Link to move.</param>
    public static void MoveLink(this Domain domain, Link l)
    {
      domain.AddLink(l);
    }

    /// <summary>
    ///   Deleting link.
    /// </summary>
    /// <param name="domain">Domain of the link.</param>
    /// <param name="l">Link which will be deleted.</param>
    public static void DeleteLink(this Domain domain, Link l)
    {
      Db.BeginTrans();
      try
      {
        // Group addresses are cleared while the link is still in the domain. The domain removal
        // follows.
        RemovingLink(l);

        domain.RemoveLink(l);

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    ///   Add device member to the link.
    /// </summary>
    /// <param name="link">Link.</param>
    /// <param name="member">New member.</param>
    /// <param name="sameFunctionCheck">
    ///   If <c>True</c>, check if the member does not contain the same
    ///   function than the link.
    /// </param>
    /// <returns>The added member.</returns>
    public static AbstractLinkMember AddConnectionMember(
      this Link link,
      AbstractLinkMember member,
      bool sameFunctionCheck = true)
    {
      // Checked before the transaction opens, so a rejected member leaves nothing to roll back.
      // Existing members are not checked for compatibility, only for identity.
      if (sameFunctionCheck)
        foreach (IFunction function in link.GetFunctions(FunctionType.None))
          if (function.Equals(member.Function))
            throw new SameFunctionException();

      Db.BeginTrans();
      try
      {
        link.AddMember(member);

        LinkUpdated(link);

        // Scene links keep their scene membership in step with the link members.
        if (link.LinkType == LinkType.Scene) SceneDesigner.AddSceneMember(link.Scene, member.Function);

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }

      return member;
    }


    /// <summary>
    ///   Create the connection between the two members.
    /// </summary>
    /// <param name="link">Current link.</param>
    /// <param name="member1">First member.</param>
    /// <param name="member2">Second member.</param>
    public static void CreateConnection(this Link link, AbstractLinkMember member1, AbstractLinkMember member2)
    {
      if (member1.Function.Equals(member2.Function))
        throw new SameFunctionException();

      Db.BeginTrans();
      try
      {
        // The identity check above replaces the per-link check. Neither member is compared against
        // functions already in the link.
        AddConnectionMember(link, member1, false);

        AddConnectionMember(link, member2, false);

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    ///   Deleting member.
    /// </summary>
    /// <param name="l">Current link.</param>
    /// <param name="member">Member to delete.</param>
    /// <param name="deleteEmptyLink">If <c>True</c>, delete the link if the last function in the link is removed.</param>
    /// <returns>Always <c>False</c>.</returns>
    public static bool DeleteMember(this Link l, AbstractLinkMember member, bool deleteEmptyLink = true)
    {
      Db.BeginTrans();
      try
      {
        // Called before RemoveMember, so the departing member is still part of the link while its
        // devices are marked uncomputed.
        LinkUpdated(l);

        l.RemoveMember(member);

        switch (member.Function.FunctionType)
        {
          case FunctionType.Bus:
            DeleteMemberGas(l, (BusFunction) member.Function);
            break;
          case FunctionType.Power:
            // A power device owns no group addresses itself. The addresses belong to the bus
            // functions connected to it.
            foreach (IFunction function in member.Function.GetConnectedFunctions())
              if (function.FunctionType == FunctionType.Bus)
                DeleteMemberGas(l, (BusFunction) function);
            break;
        }

        if (l.LinkType == LinkType.Scene) SceneDesigner.RemoveSceneMember(l.Scene, member.Function);

        // Scene links are kept even when they become empty.
        if (deleteEmptyLink && l.LinkType != LinkType.Scene)
          DeleteEmptyLink(l);

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }

      // The return value is always false, whether or not the link was deleted.
      return false;
    }

    /// <summary>
    ///   Delete link if empty (no function in it).
    /// </summary>
    /// <param name="link">Link.</param>
    /// <returns><c>True</c> if the link has been removed.</returns>
    internal static bool DeleteEmptyLink(this Link link)
    {
      // A link with one function or fewer has no counterpart left, so it is removed. Callers run
      // this after the member has already been removed.
      if (link.GetFunctions().Count <= 1)
      {
        Installation installation = link.Installation;
        if (link.Domain != null)
          link.Domain.DeleteLink(link);
        else
          installation.DeleteFunctionalDomain(link);

        installation.OnLinkDeleted(link);

        return true;
      }

      return false;
    }


    /// <summary>
    ///   Power device connected.
    /// </summary>
    /// <param name="l">Current link.</param>
    /// <param name="pow">New power device connected.</param>
    internal static void PowerDeviceConnected(this Link l, PowerDevice pow)
    {
      l.LinkUpdated();

      switch (l.LinkType)
      {
        // Normal links need nothing beyond the recomputation marking above.
        case LinkType.Normal:
          break;
        case LinkType.Scene:
          SceneDesigner.PowerDeviceConnected(l.Scene, pow);
          break;
      }
    }

    /// <summary>
    ///   Power device disconnected.
    /// </summary>
    /// <param name="l">Current link.</param>
    /// <param name="pow">Power device disconnected.</param>
    internal static void PowerDeviceDisconnected(this Link l, PowerDevice pow)
    {
      l.LinkUpdated();

      // The bus functions of the disconnected device lose their group addresses in this link
      // before the scene is updated.
      foreach (IFunction func in pow.GetConnectedFunctions())
        if (func.FunctionType == FunctionType.Bus)
          DeleteMemberGas(l, (BusFunction) func);

      switch (l.LinkType)
      {
        case LinkType.Normal:
          break;
        case LinkType.Scene:
          SceneDesigner.PowerDeviceDisconnected(l.Scene, pow);
          break;
      }
    }

    /// <summary>
    ///   Delete group address from the link.
    /// </summary>
    /// <param name="l">Current link.</param>
    /// <param name="func">Bus function of the member .</param>
    private static void DeleteMemberGas(Link l, BusFunction func)
    {
      string ids;

      // Collects the distinct addresses this function holds in this link, for use in the IN list
      // below. If there are none, nothing is deleted or flagged.
      using (ForwardRecordset rs = Db.Forward("select distinct GA_ADDRESS from GROUP_ADDRESS where FN_ID = " + func.Id + " and LINK_ID = " + l.Id))
      {
        ids = Utils.GetIdsFromRS(rs, "GA_ADDRESS");
      }

      if (!string.IsNullOrWhiteSpace(ids))
      {
        // Only rows that are neither configured nor forced are deleted. All others stay and are
        // flagged removable.
        Db.Exec("delete from GROUP_ADDRESS where GA_CONFIGURED = 0 and GA_FORCED = 0 and FN_ID = " + func.Id +
                " and LINK_ID = " + l.Id);
        Db.Exec("update GROUP_ADDRESS set GA_REMOVABLE = 1 where FN_ID = " + func.Id + " and LINK_ID = " + l.Id);

        // Runs after the deletes above, so this link's remaining rows are only configured or
        // forced ones. Repeating the update on them has no further effect.
        using (ForwardRecordset rs =
          Db.Forward(
            "select GA_ADDRESS, LINK_ID, GA_CONFIGURED, GA_FORCED from GROUP_ADDRESS where FN_ID = " + func.Id +
            " and GA_ADDRESS in (" + ids + ")"))
        {
          while (!rs.EOF)
          {
            if (!rs.Bool("GA_FORCED", false))
            {
              // Other links may hold the same address for this function. Their rows get the same
              // treatment as this link's: unconfigured ones are deleted, the rest are flagged
              // removable, and that link's devices are marked for recomputation. Forced rows are
              // left untouched.
              Db.Exec("delete from GROUP_ADDRESS where GA_CONFIGURED = 0 and GA_FORCED = 0 and FN_ID = " + func.Id +
                      " and LINK_ID = " + rs.Int("LINK_ID", 0) + " and GA_ADDRESS = " + rs.Int("GA_ADDRESS", 0));
              Db.Exec("update GROUP_ADDRESS set GA_REMOVABLE = 1 where FN_ID = " + func.Id + " and LINK_ID = " +
                      rs.Int("LINK_ID", 0) + " and GA_ADDRESS = " + rs.Int("GA_ADDRESS", 0));

              Link NewLink = new Link();
              NewLink.LoadFromId(rs.Int("LINK_ID", 0));
              NewLink.LinkUpdated();
            }

            rs.MoveNext();
          }
        }
      }
    }

    /// <summary>
    ///   Create a forced group address.
    /// </summary>
    /// <param name="link">Link.</param>
    /// <param name="func">Original function associated to the group address.</param>
    /// <param name="dpId">Datapoint used for the address.</param>
    /// <param name="address">Address.</param>
    /// <returns>The created group address.</returns>
    public static GroupAddress CreateForcedGroupAddress(
      this Link link,
      BusFunction func,
      string dpId,
      int address)
    {
      Db.BeginTrans();
      try
      {
        var ga = new GroupAddress();
        ga.LoadOrCreate(link.Id, func, dpId, address);

        // A forced address is never removable. LoadOrCreate reuses an existing row with the same
        // link, function, datapoint and address.
        ga.IsForced = true;
        ga.IsRemovable = false;
        ga.Save();

        LinkUpdated(link);

        Db.CommitTrans();

        return ga;
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    ///   Force or unforce a group address.
    /// </summary>
    /// <param name="ga">Group address.</param>
    /// <param name="force">If true or false.</param>
    public static void ForceGroupAddress(GroupAddress ga, bool force)
    {
      Db.BeginTrans();
      try
      {
        ga.IsForced = force;
        // Forcing clears IsRemovable. Unforcing leaves IsRemovable as it is and only marks the
        // link's devices for recomputation.
        if (force)
          ga.IsRemovable = false;
        else
          LinkUpdated(ga.Link);

        ga.Save();

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    ///   Delete a forced group address.
    /// </summary>
    /// <param name="link">Link.</param>
    /// <param name="func">Original function associated to the group address.</param>
    /// <param name="dpId">Datapoint used for the address.</param>
    /// <param name="address">Address to store.</param>
    public static void DeleteForcedGroupAddress(this Link link, BusFunction func, string dpId,
      int address)
    {
      Db.BeginTrans();
      try
      {
        // The query does not filter on GA_FORCED, so any matching row is deleted. The link is
        // marked updated only if a row was found.
        using (DynaRecordset rs = Db.Update(
          "select * from GROUP_ADDRESS where "
          + "FN_ID = " + func.Id
          + " and DP_ID = " + Db.Str(dpId)
          + " and LINK_ID = " + link.Id
          + " and GA_ADDRESS = " + address))
        {
          if (!rs.EOF)
          {
            rs.Delete();
            LinkUpdated(link);
          }
        }

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    ///   Return <c>True</c> if the link has, at least, one forced group address.
    /// </summary>
    /// <param name="l">Target link.</param>
    /// <returns><c>True</c> if the link has, at least, one forced group address.</returns>
    public static bool HasForcedGroupAddresses(this Link l)
    {
      return l.GetGroupAddresses(false).Any(ga => ga.IsForced);
    }

    internal static void LinkUpdated(this Link l)
    {
      // Every configurable device of the link must be recomputed after any change to it.
      foreach (BusDevice device in l.GetConfigurableDevices())
        device.SetCommState(BusDeviceCommState.Uncomputed, false);

      ActionLog.LinkUpdated(l.Id);
    }

    /// <summary>
    ///   Return the link between two functions.
    /// </summary>
    /// <param name="func1">First function.</param>
    /// <param name="func2">Second function.</param>
    /// <returns>First link found between the two functions.</returns>
    public static Link GetLinkBetweenFunctions(IFunction func1, IFunction func2)
    {
      string query;
      // The type of func1 selects the member table. Other types return null. Without ORDER BY,
      // which of several shared links is returned is not fixed.
      switch (func1.FunctionType)
      {
        case FunctionType.Bus:
          query = "select LINK_ID from LINK_MEMBER_FUNCTION where FN_ID = " + func1.Id;
          break;
        case FunctionType.Power:
          query = "select LINK_ID from LINK_MEMBER_POWER_DEVICE where FN_ID = " + func1.Id;
          break;
        default:
          return null;
      }

      using (ForwardRecordset rs = Db.Forward(query))
      {
        while (!rs.EOF)
        {
          if (func2.IsInLink(rs.Int("LINK_ID", 0)))
          {
            Link l = new Link();
            l.LoadFromId(rs.Int("LINK_ID", 0));
            return l;
          }

          rs.MoveNext();
        }
      }

      return null;
    }

    /// <summary>
    ///   Is the link valid? It should contains at least one sensor or one Functional function.
    /// </summary>
    /// <param name="l">Target link.</param>
    /// <returns><c>True</c> if the link is valid.</returns>
    public static bool HasValidFunctions(this Link l)
    {
      var functions = l.GetFunctions();
      // A lone function is never valid, even a functional one. Two sensors give false, a sensor
      // plus an actuator gives true, and any functional member gives true. An empty link gives
      // false.
      if (functions.Count == 1)
        return false;

      bool sensor = false;
      bool actuator = false;
      bool functional = false;

      foreach (IFunction f in functions)
        switch (f.Direction)
        {
          case FunctionDirection.Sensor:
            sensor = true;
            break;
          case FunctionDirection.Actuator:
            actuator = true;
            break;
          case FunctionDirection.Functional:
            functional = true;
            break;
        }

      return functional || (sensor && actuator);
    }

    /// <summary>
    ///   Return <c>True</c> when the function is linkable to another one.
    ///   In other words, return <c>True</c> if the function is compatible
    ///   with the specified function.
    /// </summary>
    /// <param name="func">The function that must be tested.</param>
    /// <param name="link">The other function.</param>
    /// <param name="strict">
    ///   If <c>True</c>, the function is linkable if it's compatible with the functions
    ///   already in the link.
    ///   If <c>False</c>, the function is linkable if one function in the link is compatible
    ///   with it.
    /// </param>
    /// <returns></returns>
    public static bool IsLinkable(this IFunction func, Link link, bool strict = true)
    {
      var l = link.GetFunctions();

      return IsLinkable(func, l, strict);
    }

    /// <summary>
    ///   Return <c>True</c> when the function is linkable to another one.
    ///   In other words, return <c>True</c> if the function is compatible
    ///   with the specified function.
    /// </summary>
    /// <param name="func">The function that must be tested.</param>
    /// <param name="other">The other function.</param>
    /// <param name="strict">
    ///   If <c>True</c>, the function is linkable if it's compatible with the functions
    ///   already in the link.
    ///   If <c>False</c>, the function is linkable if one function in the link is compatible
    ///   with it.
    /// </param>
    /// <returns></returns>
    public static bool IsLinkable(this IFunction func, IFunction other, bool strict = true)
    {
      IReadOnlyCollection<IFunction> thisFunctions;
      // A power device is expanded into its connected functions. One linkable pair between the two
      // sets is enough.
      if (func.FunctionType == FunctionType.Power)
        thisFunctions = ((PowerDevice) func).GetLinkabilityFunctions();
      else
        thisFunctions = new List<IFunction> {func};

      IReadOnlyCollection<IFunction> otherFunctions;
      if (other.FunctionType == FunctionType.Power)
        otherFunctions = ((PowerDevice) other).GetLinkabilityFunctions();
      else
        otherFunctions = new List<IFunction> {other};

      foreach (IFunction thisFunction in thisFunctions)
        if (thisFunction.IsLinkable(otherFunctions, strict))
          return true;

      return false;
    }

    internal static bool IsLinkable(this IFunction source, IEnumerable<IFunction> functions, bool strict)
    {
      // An empty function list, such as an empty link, accepts any function.
      if (functions.Count() == 0)
        return true;

      PowerDevice pow;
      switch (source.FunctionType)
      {
        case FunctionType.Bus:
          return source.CheckLinkable(functions, strict);
        case FunctionType.Power:
          pow = (PowerDevice) source;
          // For a power device every linkability function must pass, unlike the public overload,
          // where one passing function is enough.
          foreach (IFunction func in pow.GetLinkabilityFunctions())
          {
            if (func == pow)
            {
              var datapoints = pow.Channel.Type.Datapoints;
              // Only reached when the power device has no connected functions. A single
              // non-connectable datapoint then makes it linkable with anything.
              if (datapoints.Count == 1 && !datapoints[0].IsConnectable) // we must compute the linkable function list for per function channels
                return true;
            }

            if (!func.CheckLinkable(functions, strict))
              return false;
          }

          break;
        default:
          return false;
      }

      return true;
    }

    /// <summary>
    ///   Is the source compatible with the list of the functions.
    /// </summary>
    /// <param name="source">Source</param>
    /// <param name="functions">Functions to verify.</param>
    /// <param name="strict">If <c>True</c>, all functions must be compatible with the source.</param>
    /// <returns>true if the source is compatible with the functions.</returns>
    private static bool CheckLinkable(
      this IFunction source,
      IEnumerable<IFunction> functions,
      bool strict)
    {
      if (functions.Count() == 0)
        return true;

      var sourceDatapoints = source.GetDatapoints();

      bool res = false;
      bool hasToCheck = false;
      foreach (IFunction curfunc in functions)
      {
        IFunction func = curfunc;
        // A power device in the list is compared through its first linkability function only, or
        // through itself when it has none.
        if (curfunc is PowerDevice pow)
          func = pow.GetLinkabilityFunctions().FirstOrDefault() ?? pow;

        // The source is never compared with itself. Two sensors or two actuators are never
        // compared with each other either. A functional function on either side is always
        // compared.
        if (!source.Equals(curfunc))
          if (source.Direction == FunctionDirection.Functional || func.Direction == FunctionDirection.Functional ||
              source.Direction != func.Direction)
          {
            var outdps = func.GetDatapoints();

            res = AreDatapointsCompatible(sourceDatapoints, outdps);

            hasToCheck = true;
          }

        if (res)
          break;
      }

      // The | binds tighter than ?:, so this reads (hasToCheck | strict) ? res : true. When no
      // function needed comparing (all equal to the source or sharing its non-functional
      // direction), non-strict mode returns true and strict mode returns false. Otherwise the
      // result is true as soon as any compared function is compatible.
      return hasToCheck | strict ? res : true;
    }

    private static bool AreDatapointsCompatible(IEnumerable<Datapoint> source, IEnumerable<Datapoint> datapoints)
    {
      bool res = false;
      // True if any pair is connectable. An empty list on either side gives false.
      foreach (Datapoint dp1 in source)
      {
        foreach (Datapoint dp2 in datapoints)
          if (dp1.IsConnectable(dp2))
          {
            res = true;
            break;
          }

        if (res)
          break;
      }

      return res;
    }

    /// <summary>
    ///   Is the datapoint connectable with another one ?
    /// </summary>
    /// <param name="dp">datapoint.</param>
    /// <returns>true if the datapoint is compatible with the specified datapoint.</returns>
    private static bool IsConnectable(this Datapoint source, Datapoint dp)
    {
      // Requires one output and one input with the same MainCC. Only the source datapoint's
      // IsConnectable flag is checked.
      return (source.IsOutput != dp.IsOutput) && (source.MainCC == dp.MainCC) && source.IsConnectable;
    }

    /// <summary>
    ///   Get functions which are used to computed the linkiability of the power device.
    /// </summary>
    /// <param name="pow">Target power device.</param>
    /// <returns>Linkable functions.</returns>
    internal static IReadOnlyCollection<IFunction> GetLinkabilityFunctions(this PowerDevice pow)
    {
      var l = pow.GetConnectedFunctions();

      if (l.Count > 0)
        return l;

      return new PowerDevice[] {pow}; // if no dimmer, shutter or any connected functions by default the power device
    }

    /// <summary>
    ///   Removing link.
    /// </summary>
    /// <param name="link">Current link.</param>
    internal static void RemovingLink(Link link)
    {
      Db.BeginTrans();
      try
      {
        Db.Exec("delete from GROUP_ADDRESS where GA_CONFIGURED = 0 and GA_FORCED = 0 and LINK_ID = " + link.Id);
        Db.Exec("update GROUP_ADDRESS set GA_REMOVABLE = 1 where LINK_ID = " + link.Id);

        foreach (BusDevice device in link.GetConfigurableDevices())
          device.SetCommState(BusDeviceCommState.Uncomputed, false);

        Db.CommitTrans();
      }
      catch (Exception)
      {
        Db.RollbackTrans();
        throw;
      }
    }

    /// <summary>
    ///   Sets the map.
    /// </summary>
    /// <param name="link">The link.</param>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <param name="visible">The visible.</param>
    /// <param name="color">The icon color.</param>
    public static void SetMap(this Link link, double x, double y, bool visible = true, int? color = null) {
      SetMap(link, link.Domain, x, y, visible, color);
    }

    /// <summary>
    ///   Sets the map.
    /// </summary>
    /// <param name="link">The link.</param>
    /// <param name="domain">The domain.</param>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <param name="visible">The visible.</param>
    /// <param name="color">The icon color.</param>
    public static void SetMap(this Link link, Domain domain, double x, double y, bool visible = true, int? color = null) {
      using(var rsd = Db.InsertNoAutoIncrement("select * from LINK_MAP where DOM_ID = " + domain.Id + " and LINK_ID = " + link.Id)) {
        // A new row without a given color gets 0. An existing row keeps its stored color when
        // color is null.
        if(rsd.EOF) {
          rsd.AddNew();
          rsd["DOM_ID"] = domain.Id;
          rsd["LINK_ID"] = link.Id;
          if(!color.HasValue)
            rsd["MAP_COLOR"] = 0;
        }
        if(color.HasValue)
          rsd["MAP_COLOR"] = color.Value;
        rsd["MAP_LEFT"] = x;
        rsd["MAP_TOP"] = y;
        rsd["MAP_VISIBLE"] = visible;
        rsd.Update();
      }
      // The in-memory map mirrors only the link's own domain. Other domains are updated in the
      // database only.
      if (!link.Map.IsLoaded || !domain.Equals(link.Domain))
        return;
      link.Map.X = x;
      link.Map.Y = y;
      link.Map.IsVisible = visible;
      if (color.HasValue)
        link.Map.Color = color.Value;
    }

    /// <summary>
    ///   Sets the color of a mapped link.
    /// </summary>
    /// <param name="link">The link.</param>
    /// <param name="color">The icon color.</param>
    public static void SetColor(this Link link, int color) {
      SetColor(link, link.Domain, color);
    }

    /// <summary>
    ///   Sets the color of a mapped link.
    /// </summary>
    /// <param name="link">The link.</param>
    /// <param name="domain">The domain.</param>
    /// <param name="color">The icon color.</param>
    public static void SetColor(this Link link, Domain domain, int color) {
      var sql = "select * from LINK_MAP";
      sql += " where DOM_ID = " + domain.Id;
      sql += " and LINK_ID = " + link.Id;
      using (var rsd = Db.InsertNoAutoIncrement(sql)) {
        // A new row is placed at 0,0.
        if(rsd.EOF) {
          rsd.AddNew();
          rsd["MAP_LEFT"] = 0;
          rsd["MAP_TOP"] = 0;
          rsd["DOM_ID"] = domain.Id;
          rsd["LINK_ID"] = link.Id;
        }
        rsd["MAP_COLOR"] = color;
        rsd.Update();
      }
      if (!link.Map.IsLoaded || !domain.Equals(link.Domain)) 
        return;
      link.Map.Color = color;
    }

    /// <summary>
    ///   Removes the map.
    /// </summary>
    /// <param name="link">The link.</param>
    /// <param name="domain">The domain.</param>
    public static void DeleteMap(this Link link, Domain domain) {
      var sql = "delete from LINK_MAP ";
      sql += " where DOM_ID = " + domain.Id;
      sql += " and LINK_ID = " + link.Id;
      Db.Exec(sql);
      // Only the link's own domain affects the in-memory map.
      if (domain.Equals(link.Domain))
        link.Map.Reset();
    }

    /// <summary>
    /// Returns true if link is computable.
    /// </summary>
    /// <param name="link">Link.</param>
    /// <returns>true if link is computable.</returns>
    internal static bool IsComputable(this Link link)
    {
      bool res;
      // Only scenes run by the Controller engine are not computable.
      if (link.LinkType == LinkType.Scene && link.Scene.SceneEngineType == SceneEngineType.Controller)
        res = false;
      else
        res = true;

      return res;
    }

    /// <summary>
    /// Returns true if function has auto presets.
    /// </summary>
    /// <param name="function">Function.</param>
    /// <returns>True if function has auto presets.</returns>
    public static bool HasAutoPresets(IFunction function)
    {
      return function.Channel.Type.Presets.Any(a => a.AutoPresetDatapoint != null);
    }

    /// <summary>
    /// Returns all compatible presets for source function with links target function.
    /// </summary>
    /// <param name="target">Target link. Link where presets are searched. </param>
    /// <param name="source">Source function. Function whose presets are searched.</param>
    /// <returns>Compatible presets.</returns>
    public static IEnumerable<ChannelTypePreset> FindCompatiblePresets(Link target, IFunction source)
    {
      // Without auto presets the source's full preset list is returned unfiltered. The same
      // happens when no target function qualifies.
      IEnumerable<ChannelTypePreset> returnValue = source.Channel.Type.Presets;

      //for sources with presets
      if (LinkDesigner.HasAutoPresets(source))
      {
        FunctionDirection sourceDirection = FunctionDirection.None;
        //for actuators and sensors source function, filtering presets by direction of all opposite functions in target link
        if (source.Direction == FunctionDirection.Sensor)
          sourceDirection = FunctionDirection.Sensor;
        else if (source.Direction == FunctionDirection.Actuator)
          sourceDirection = FunctionDirection.Actuator;

        //get unique presets compatible all opposite functions in target link
        foreach (IFunction targetItem in target.GetFunctions().Where(a => a.Direction != sourceDirection && !LinkDesigner.HasAutoPresets(a)))
        {
          IEnumerable<ChannelTypePreset> localCompatiblePresets = LinkDesigner.FindCompatiblePresets(targetItem, source);

          // Intersect compares presets by default equality. For example, source presets {A,B,C}
          // narrowed by one target to {A,B} and by another to {B} give {B}. Once any target is
          // processed, presets without an auto-preset datapoint drop out.
          returnValue = returnValue.Intersect(localCompatiblePresets);

          if (!returnValue.Any())
            break;
        }
      }

      return returnValue;
    }

    /// <summary>
    /// Returns all compatible presets for source function with links target function.
    /// </summary>
    /// <param name="target">Target functon. Function where presets are searched. </param>
    /// <param name="source">Source function. Function whose presets are searched.</param>
    /// <returns>Compatible presets.</returns>
    public static IEnumerable<ChannelTypePreset> FindCompatiblePresets(IFunction target, IFunction source)
    {
      var sourcePresets = source.Channel.Type.Presets.Where(a => a.AutoPresetDatapoint != null).ToList();
      if (sourcePresets.Count > 0)
      {
        var targetDatapoints = target.GetWorkFunction().GetDatapoints();
        // A preset is kept when its auto-preset datapoint connects to any datapoint of the
        // target's work function.
        return sourcePresets.Where(a => LinkDesigner.AreDatapointsCompatible(new Datapoint[] { a.AutoPresetDatapoint }, targetDatapoints)).ToList();
      }

      return source.Channel.Type.Presets;
    }
  }
}
