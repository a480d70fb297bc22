/*
 * Extension methods that create, edit and delete links between functions and keep the
 * GROUP_ADDRESS and LINK_MAP tables and scenes in step with them. Most changes run between
 * Db.BeginTrans and Db.CommitTrans, roll back on any exception and rethrow it. Each change to a
 * link's members or group addresses ends in LinkUpdated, which marks the link's configurable bus
 * devices as Uncomputed and logs the change. Scene links also pass member and power-device changes
 * to SceneDesigner. The IsLinkable family checks whether functions can be linked by matching
 * datapoints, with power devices replaced by the functions connected to them.
 */
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Model.Extensions;
using Welsaria.Peldenor.Core.Model.Interfaces;
using Welsaria.Peldenor.Core.Scenes;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    public static class LinkDesigner
    {

        #region protected functions

        /// <summary>
        /// Every new link starts as LinkType.Normal, and the domain takes it through AddLink before
        /// it is returned.
        /// </summary>
        public static Link CreateLink(this Domain domain, string name)
        {
            Link link = new Link()
            {
                LinkType = LinkType.Normal,
                Name = name
            };
            domain.AddLink(link);
            return link;
        }

        public static void ModifyLink(this Link link)
        {
            link.Save();
        }

        /// <summary>
        /// Only hands the link to the target domain's AddLink.
        /// </summary>
        public static void MoveLink(this Domain domain, Link l)
        {
            domain.AddLink(l);
        }

        /// <summary>
        /// RemovingLink clears the link's unconfigured group addresses before the domain drops the
        /// link; both steps commit or roll back together.
        /// </summary>
        public static void DeleteLink(this Domain domain, Link l)
        {
            Db.BeginTrans();
            try
            {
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
        /// With sameFunctionCheck on, SameFunctionException is thrown before any transaction starts
        /// if the member's function is already among the link's functions. Scene links also add the
        /// function to their scene, and the member passed in is returned.
        /// </summary>
        public static AbstractLinkMember AddConnectionMember(this Link link, AbstractLinkMember member, bool sameFunctionCheck = true)
        {
            if (sameFunctionCheck)
            {
                foreach (var func in link.GetFunctions())
                {
                    if (func.Equals(member.Function))
                    {
                        throw new SameFunctionException();
                    }
                }
            }

            Db.BeginTrans();
            try
            {
                link.AddMember(member);

                LinkUpdated(link);

                if (link.LinkType == LinkType.Scene)
                {
                    SceneDesigner.AddSceneMember(link.Scene, member.Function);
                }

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
        /// Both members share one transaction, so a failure on the second also rolls back the
        /// first. The duplicate check is turned off for each call; only the two members are
        /// compared with each other.
        /// </summary>
        public static void CreateConnection(this Link link, AbstractLinkMember member1, AbstractLinkMember member2)
        {
            if (member1.Function.Equals(member2.Function))
            {
                throw new SameFunctionException();
            }

            Db.BeginTrans();
            try
            {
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
        /// Removes a member, deletes the group addresses its bus functions held on this link,
        /// updates the scene if there is one, and by default deletes the link once it is left with
        /// one function or none.
        /// </summary>
        public static bool DeleteMember(this Link l, AbstractLinkMember member, bool deleteEmptyLink = true)
        {
            Db.BeginTrans();
            try
            {
                // Runs before RemoveMember, so it sees the link with the member still in it.
                LinkUpdated(l);
                l.RemoveMember(member);

                // A bus member clears its own addresses. A power member clears those of each bus
                // function connected to it. Other function types leave the group addresses as they
                // are.
                switch (member.Function.FunctionType)
                {
                    case FunctionType.Bus:
                        DeleteMemberGas(l, (BusFunction)member.Function);
                        break;
                    case FunctionType.Power:
                        foreach (var func in member.Function.GetConnectedFunctions())
                        {
                            if (func.FunctionType == FunctionType.Bus)
                            {
                                DeleteMemberGas(l, (BusFunction)func);
                            }
                        }
                        break;
                }

                if (l.LinkType == LinkType.Scene)
                {
                    SceneDesigner.RemoveSceneMember(l.Scene, member.Function);
                }

                if (deleteEmptyLink) DeleteEmptyLink(l);
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
            return false;
        }

        /// <summary>
        /// A link with one function or none is deleted: through its domain if it has one, otherwise
        /// as a functional domain of the installation. It returns true only in that case.
        /// </summary>
        internal static bool DeleteEmptyLink(this Link link)
        {
            int f = link.GetFunctions().Count;
            if (f <= 1)
            {
                // The installation is read before the deletion calls so it can be told about the
                // deleted link afterwards.
                Installation installation = link.Installation;

                if (link.Domain != null)
                {
                    DeleteLink(link.Domain, link);
                }
                else
                {
                    InstallationDesigner.DeleteFunctionalDomain(link.Installation, link);
                }

                installation.OnLinkDeleted(link);

                return true;
            }

            return false;
        }

        internal static void PowerDeviceConnected(this Link l, PowerDevice pow)
        {
            LinkUpdated(l);            
            if (l.LinkType == LinkType.Scene)
            {
                SceneDesigner.PowerDeviceConnected(l.Scene, pow);
            }
        }

        /// <summary>
        /// Deleting group addresses for each bus function connected to the power device mirrors the
        /// Power case in DeleteMember.
        /// </summary>
        internal static void PowerDeviceDisconnected(this Link l, PowerDevice pow)
        {
            LinkUpdated(l);
            foreach (var func in pow.GetConnectedFunctions())
            {
                if (func.FunctionType == FunctionType.Bus)
                {
                    DeleteMemberGas(l, (BusFunction)func);
                }
            }

            if (l.LinkType == LinkType.Scene)
            {
                SceneDesigner.PowerDeviceDisconnected(l.Scene, pow);
            }
        }

        /// <summary>
        /// Removes this link's group addresses for the bus function, then the matching non-forced
        /// addresses that the same function holds on other links, marking each of those links as
        /// updated.
        /// </summary>
        private static void DeleteMemberGas(Link l, BusFunction func)
        {
            string addresses;
            using (var rs = Db.Forward($"select distinct GA_ADDRESS from GROUP_ADDRESS where FN_ID = {func.Id} and LINK_ID = {l.Id}"))
            {
                // The distinct addresses are joined into one string and reused in the IN clause
                // below; an empty or blank result means there is nothing to delete.
                addresses = Utils.GetIdsFromRS(rs, "GA_ADDRESS");
            }

            if (!string.IsNullOrWhiteSpace(addresses))
            {
                // first, delete all the member's GAs
                Db.Exec($"delete from GROUP_ADDRESS where FN_ID = {func.Id} and LINK_ID = {l.Id}");

                // then, remove the GAs from the other links that match the ones we deleted and that are not forced
                using (var rs = Db.Forward($"select GA_ADDRESS, LINK_ID, GA_FORCED from GROUP_ADDRESS where FN_ID = {func.Id} and GA_ADDRESS in ({addresses})"))
                {
                    // This link's own rows are already gone, so each row here belongs to another
                    // link. Forced rows are kept, and their links are not marked updated.
                    while (!rs.EOF)
                    {
                        if (!rs.Bool("GA_FORCED"))
                        {
                            Db.Exec($"delete from GROUP_ADDRESS where FN_ID = {func.Id} and LINK_ID = {rs.Int("LINK_ID")} and GA_ADDRESS = {rs.Int("GA_ADDRESS")}");
                            Link otherLink = new Link();
                            otherLink.LoadFromId(rs.Int("LINK_ID"));
                            LinkUpdated(otherLink);
                        }
                        rs.MoveNext();
                    }
                }
            }
        }

        /// <summary>
        /// LoadOrCreate reuses an existing row for the same link, function, datapoint and address,
        /// or starts a new one. Either way it is saved as forced and not removable.
        /// </summary>
        public static GroupAddress CreateForcedGroupAddress(this Link link, BusFunction func, string dpId, int address)
        {
            Db.BeginTrans();
            try
            {
                GroupAddress ga = new GroupAddress();
                ga.LoadOrCreate(link.Id, func, dpId, address);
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
        /// Only deletes and marks the link updated if a row matches all four keys; otherwise the
        /// transaction commits with no change.
        /// </summary>
        public static void DeleteForcedGroupAddress(this Link link, BusFunction func, string dpId, int address)
        {
            Db.BeginTrans();
            try
            {
                using (var rs = Db.Update($"select * from GROUP_ADDRESS where FN_ID = {func.Id} and DP_ID = {Db.Str(dpId)} and LINK_ID = {link.Id} and GA_ADDRESS = {address}"))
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

        public static bool HasForcedGroupAddresses(this Link l)
        {
            return l.GetGroupAddresses(false).Any(ga => ga.IsForced);
        }

        /// <summary>
        /// Called after almost every change in this class so that bus devices get recomputed.
        /// </summary>
        internal static void LinkUpdated(this Link l)
        {
            // Reset bus devices computation state
            foreach (var dev in l.GetConfigurableDevices())
            {
                dev.SetCommState(BusDeviceCommState.Uncomputed);
            }

            // Log link update
            ActionLog.LinkUpdated(l.Id);
        }

        /// <summary>
        /// The membership table is chosen by func1's type, and other types return null. The first
        /// link containing func1 that func2 is also in is loaded and returned; otherwise null.
        /// </summary>
        public static Link GetLinkBetweenFunctions(IFunction func1, IFunction func2)
        {
            string qry;
            switch (func1.FunctionType)
            {
                case FunctionType.Bus:
                    qry = $"select LINK_ID from LINK_MEMBER_FUNCTION where FN_ID = {func1.Id}";
                    break;
                case FunctionType.Power:
                    qry = $"select LINK_ID from LINK_MEMBER_POWER_DEVICE where FN_ID = {func1.Id}";
                    break;
                default:
                    return null;
            }

            using (var rs = Db.Forward(qry))
            {
                while (!rs.EOF)
                {
                    if (func2.IsInLink(rs.Int("LINK_ID")))
                    {
                        Link l = new Link();
                        l.LoadFromId(rs.Int("LINK_ID"));
                        return l;
                    }
                    rs.MoveNext();
                }
            }
            return null;
        }

        /// <summary>
        /// A link is valid if it has a Functional member, or at least one Sensor and one Actuator.
        /// For example, two Sensors give false, Sensor plus Actuator gives true, and a lone
        /// Functional gives false because of the count check. An empty list also ends as false.
        /// </summary>
        public static bool HasValidFunctions(this Link l)
        {
            var functions = l.GetFunctions();

            if (functions.Count == 1) return false;

            bool hasSensor = false;
            bool hasActuator = false;
            bool hasFunctional = false;
            foreach (var f in functions)
            {
                switch (f.Direction)
                {
                    case Library.ChannelTypes.FunctionDirection.Sensor:
                        hasSensor = true;
                        break;
                    case Library.ChannelTypes.FunctionDirection.Actuator:
                        hasActuator = true;
                        break;
                    case Library.ChannelTypes.FunctionDirection.Functional:
                        hasFunctional = true;
                        break;
                }
            }
            return hasFunctional || (hasSensor && hasActuator);
        }

        public static bool IsLinkable(this IFunction func, Link link, bool strict = true)
        {
            var functions = link.GetFunctions();
            return IsLinkable(func, functions, strict);
        }

        /// <summary>
        /// Each side is widened to a set: a power device becomes its connected functions, or itself
        /// if it has none, and any other function becomes a one-item list. One linkable function
        /// from the first set is enough.
        /// </summary>
        public static bool IsLinkable(this IFunction func, IFunction other, bool strict = true)
        {
            IReadOnlyCollection<IFunction> thisFuncs = null;
            if (func.FunctionType == FunctionType.Power)
            {
                thisFuncs = GetLinkabilityFunctions((PowerDevice)func);
            }
            else
            {
                thisFuncs = new List<IFunction>() { func };
            }

            IReadOnlyCollection<IFunction> otherFuncs = null;
            if (other.FunctionType == FunctionType.Power)
            {
                otherFuncs = GetLinkabilityFunctions((PowerDevice)other);                
            }
            else
            {
                otherFuncs = new List<IFunction>() { other };
            }

            foreach (var f in thisFuncs)
            {
                if (IsLinkable(f, otherFuncs, strict))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty target set always passes. A power device must pass CheckLinkable for every one
        /// of its linkability functions, while a bus function is checked once. Other function types
        /// return false.
        /// </summary>
        internal static bool IsLinkable(this IFunction source, IEnumerable<IFunction> functions, bool strict)
        {
            if (functions.Count() == 0) return true;

            var funcType = source.FunctionType;
            switch (funcType)
            {
                case FunctionType.Power:
                    {
                        var pow = (PowerDevice)source;
                        foreach (var f in GetLinkabilityFunctions(pow))
                        {
                            // Here the device itself was returned because it has no connected
                            // functions.
                            if ((object)f == pow)
                            {
                                var dps = pow.Channel.Type.Datapoints;
                                if (dps.Count == 1 && !dps[0].IsConnectable)
                                {
                                    // a power device with a channel that has a single non-connectable Datapoint doesn't need to be linkable
                                    return true;
                                }
                            }

                            if (!CheckLinkable(f, functions, strict))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                case FunctionType.Bus:
                    return CheckLinkable(source, functions, strict);
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as one target that needs checking shares a compatible datapoint
        /// with the source.
        /// </summary>
        private static bool CheckLinkable(this IFunction source, IEnumerable<IFunction> functions, bool strict)
        {
            if (functions.Count() == 0) return true;

            var thisDps = source.GetDatapoints();
            bool linkable = false;
            bool hasCompatibleFunction = false;

            foreach (var f in functions)
            {            
                // A check is needed only for a different function whose direction differs from the
                // source, or where either side is Functional. For example, two Sensors are never
                // compared with each other.
                bool isCompatibilyCheckNeeded = !(source.Equals(f))
                    && (source.Direction == FunctionDirection.Functional || f.Direction == FunctionDirection.Functional || source.Direction != f.Direction);

                if (isCompatibilyCheckNeeded)
                {
                    var otherDps = f.GetDatapoints();
                    linkable = AreDatapointsCompatible(thisDps, otherDps);
                    hasCompatibleFunction = true;
                }

                if (linkable)
                {
                    break;
                }
            }

            // The | binds tighter than ?:, so this reads (hasCompatibleFunction | strict) ?
            // linkable : true. When strict is false and no target needed a check, the result is
            // true. When strict is true, the same case gives false.
            return hasCompatibleFunction | strict ? linkable : true;
        }

        /// <summary>
        /// Function types other than bus and power have no datapoints, so compatibility checks
        /// against them fail.
        /// </summary>
        private static IEnumerable<Datapoint> GetDatapoints(this IFunction func)
        {
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    return ((BusFunction)func).GetDatapoints();
                case FunctionType.Power:
                    return ((PowerDevice)func).GetDatapoints();
            }
            return Enumerable.Empty<Datapoint>();
        }

        /// <summary>
        /// True if any pair of datapoints, one from each side, is connectable; both loops stop at
        /// the first match.
        /// </summary>
        private static bool AreDatapointsCompatible(IEnumerable<Datapoint> source, IEnumerable<Datapoint> datapoints)
        {
            bool linkable = false;

            foreach (var td in source)
            {
                foreach (var od in datapoints)
                {
                    if (td.IsConnectable(od))
                    {
                        linkable = true;
                        break;
                    }
                }

                if (linkable)
                {
                    break;
                }
            }
            return linkable;
        }

        /// <summary>
        /// A pair matches when one side is output and the other input and their MainCC values are
        /// equal. Only the source datapoint's IsConnectable flag is checked.
        /// </summary>
        private static bool IsConnectable(this Datapoint source, Datapoint dp)
        {
            return source.IsOutput != dp.IsOutput && source.MainCC == dp.MainCC && source.IsConnectable;
        }

        /// <summary>
        /// Connected functions stand in for the device. With none connected, a one-item array
        /// holding the device itself is returned.
        /// </summary>
        internal static IReadOnlyCollection<IFunction> GetLinkabilityFunctions(this PowerDevice pow)
        {
            var funcs = pow.GetConnectedFunctions();
            if (funcs.Count > 0)
            {
                return funcs;
            }
            
            return new PowerDevice[] { pow };
        }

        /// <summary>
        /// Group address rows with GA_CONFIGURED = 0 are deleted, and the rest are only flagged
        /// removable. The devices are reset as in LinkUpdated, but no ActionLog entry is written.
        /// </summary>
        internal static void RemovingLink(Link link)
        {
            Db.BeginTrans();
            try
            {
                Db.Exec($"delete from GROUP_ADDRESS where GA_CONFIGURED = 0 and LINK_ID = {link.Id}");
                Db.Exec($"update GROUP_ADDRESS set GA_REMOVABLE = 1 where LINK_ID = {link.Id}");

                // Reset bus devices computation state
                foreach (var dev in link.GetConfigurableDevices())
                {
                    dev.SetCommState(BusDeviceCommState.Uncomputed);
                }
                Db.CommitTrans();
            }
            catch(Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        #endregion

        #region MAP FUNCTIONS

        /// <summary>
        /// Uses the link's own domain.
        /// </summary>
        public static void SetMap(this Link link, double x, double y, bool visible = true, int? color = null)
        {
            SetMap(link, link.Domain, x, y, visible, color);
        }

        /// <summary>
        /// Inserts or updates the LINK_MAP row for this domain and link. A new row with no color
        /// given gets MAP_COLOR 0, and an existing row keeps its color when none is given.
        /// </summary>
        public static void SetMap(this Link link, Domain domain, double x, double y, bool visible = true, int? color = null)
        {
            using (var rs = Db.InsertNoAutoIncrement($"select * from LINK_MAP where DOM_ID = {domain.Id} and LINK_ID = {link.Id}"))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                    rs["DOM_ID"] = domain.Id;
                    rs["LINK_ID"] = link.Id;
                    if (!color.HasValue)
                    {
                        rs["MAP_COLOR"] = 0;
                    }
                }

                if (color.HasValue)
                {
                    rs["MAP_COLOR"] = color.Value;
                }

                rs["MAP_LEFT"] = x;
                rs["MAP_TOP"] = y;
                rs["MAP_VISIBLE"] = visible;
                rs.Update();
            }

            // The in-memory map is updated only if it is loaded and the domain is the link's own;
            // other domains' maps live only in the table.
            if (link.Map.IsLoaded && domain.Equals(link.Domain))
            {
                link.Map.X = x;
                link.Map.Y = y;
                link.Map.IsVisible = visible;
                if (color.HasValue)
                {
                    link.Map.Color = color.Value;
                }
            }
        }

        public static void SetColor(this Link link, int color)
        {
            SetColor(link, link.Domain, color);
        }

        /// <summary>
        /// A new row starts at position 0,0. An existing row keeps its position and visibility, and
        /// only MAP_COLOR changes.
        /// </summary>
        public static void SetColor(this Link link, Domain domain, int color)
        {
            string sql = "select * from LINK_MAP";
            sql += $" where DOM_ID = {domain.Id}";
            sql += $" and LINK_ID = {link.Id}";

            using (var rs = Db.InsertNoAutoIncrement(sql))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                    rs["MAP_LEFT"] = 0;
                    rs["MAP_TOP"] = 0;
                    rs["DOM_ID"] = domain.Id;
                    rs["LINK_ID"] = link.Id;
                }
                rs["MAP_COLOR"] = color;
                rs.Update();
            }

            if (link.Map.IsLoaded && domain.Equals(link.Domain))
            {
                link.Map.Color = color;
            }
        }

        /// <summary>
        /// The in-memory map is reset only when the row deleted belongs to the link's own domain.
        /// </summary>
        public static void DeleteMap(this Link link, Domain domain)
        {
            string sql = "delete from LINK_MAP ";
            sql += $" where DOM_ID = {domain.Id}";
            sql += $" and LINK_ID = {link.Id}";

            Db.Exec(sql);

            if (domain.Equals(link.Domain))
            {
                link.Map.Reset();
            }
        }

        #endregion

        /// <summary>
        /// Any non-scene link is computable. A scene link is computable unless its scene engine
        /// type is Controller.
        /// </summary>
        internal static bool IsComputable(this Link link)
        {
            return link.LinkType != LinkType.Scene || link.Scene.SceneEngineType != SceneEngineType.Controller;
        }

        #region PRESETS

        /// <summary>
        /// True if at least one preset of the function's channel type has an AutoPresetDatapoint.
        /// </summary>
        public static bool HasAutoPresets(IFunction function)
        {
            return function.Channel.Type.Presets.Any(a => a.AutoPresetDatapoint != null);
        }

        /// <summary>
        /// Returns the ChannelTypePresets compatibles between two linked functions
        /// </summary>
        public static IEnumerable<ChannelTypePreset> FindCompatiblePresets(Link target, IFunction source)
        {
            // Without auto presets on the source, all of its channel type's presets are returned
            // unfiltered.
            IEnumerable<ChannelTypePreset> res = source.Channel.Type.Presets;
            if (HasAutoPresets(source))
            {
                // Link functions with the same Sensor or Actuator direction as the source that
                // also have auto presets are left out of the filter. For any other source
                // direction the default zero value is kept.
                FunctionDirection skippedDirection = 0;
                if (source.Direction == FunctionDirection.Sensor)
                {
                    skippedDirection = FunctionDirection.Sensor;
                }
                else if (source.Direction == FunctionDirection.Actuator)
                {
                    skippedDirection = FunctionDirection.Actuator;
                }

                // Each remaining function narrows the set through Intersect, and the loop stops
                // once nothing is left.
                foreach (var func in target.GetFunctions().Where(a => a.Direction != skippedDirection || !HasAutoPresets(a)))
                {
                    var presets = FindCompatiblePresets(func, source);
                    res = res.Intersect(presets);
                    if (!res.Any()) break;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the ChannelTypePresets compatibles between two functions
        /// </summary>
        /// <returns>an IEnumerable containing all the shared presets between 2 functions</returns>
        public static IEnumerable<ChannelTypePreset> FindCompatiblePresets(IFunction target, IFunction source)
        {
            // Only presets with an AutoPresetDatapoint are kept, and each must have a datapoint
            // connectable to one of the target's. If the source has no such presets, all of its
            // presets are returned.
            var autoPresets = source.Channel.Type.Presets.Where(a => a.AutoPresetDatapoint != null).ToList();
            if (autoPresets.Count > 0)
            {
                var targetDatapoints = target.GetDatapoints();
                return autoPresets.Where(a => AreDatapointsCompatible(new Datapoint[] { a.AutoPresetDatapoint }, targetDatapoints)).ToList();
            }

            return source.Channel.Type.Presets;
        }

        #endregion
    }
}
