/*
 * Represents one row of the LINK table and reaches the data tied to it on demand. Installation,
 * Domain and Scene are each held as an id plus an object that is built from that id the first time
 * it is read. Changing InstallationId or DomainId drops the loaded object, so the next read
 * reloads it. Member, function, device and group-address queries pass through the per-instance
 * model cache: each calls Get with a key made from the method name and its argument, plus a
 * factory that runs the SQL. Load or LoadFromId fills the fields, and Save inserts or updates the
 * row and then reads back LINK_ID.
 */
using Microsoft.CodeAnalysis;
using Microsoft.Win32;
using Welsaria.Peldenor.Core;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Documents;


namespace Welsaria.Peldenor.Core.Model
{
    [DebuggerDisplay("{Id}")]
    public class Link : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// Each related object is stored as an id and a cached instance. The id can be set on its
        /// own, and the instance is then built from it on first read.
        /// </summary>
        private int m_installationId = 0;
        private Installation m_installation;
        private int m_domainId = 0;
        private Domain m_domain;
        /// <summary>
        /// One LinkMap is created per link and reused. The Map getter binds it to this link and the
        /// current Domain on every read.
        /// </summary>
        private readonly LinkMap m_map;
        private Scene m_scene;
        /// <summary>
        /// Created on the first read of IWithModelCache.Cache, which every cached query goes
        /// through.
        /// </summary>
        private IModelCache m_cache = null;

        #region Properties
        /// <summary>
        /// Stays -1 until Load or Save assigns a database id. Save with -1 matches no row and
        /// therefore adds a new one.
        /// </summary>
        public int Id { get; private set; } = -1;
        public string InstKey => Id.ToString();
        public string Name { get; set; }
        public string Metadata { get; set; }
        public int InstallationId
        {
            get
            {
                return m_installationId;
            }
            internal set
            {
                // Only a real change of id clears the cached Installation. Setting the same id
                // keeps the loaded object.
                if (m_installationId != value)
                {
                    m_installation = null;
                    m_installationId = value;
                }
            }
        }
        public Installation Installation
        {
            get
            {
                if (m_installation == null)
                {
                    // Tells the debugger that evaluating this property may depend on other
                    // threads, because it runs a database load.
                    Debugger.NotifyOfCrossThreadDependency();
                    m_installation = new Installation();
                    m_installation.LoadFromId(m_installationId);
                    // The id is replaced by the loaded object's Id, so the id and the cached
                    // object stay in step.
                    m_installationId = m_installation.Id;
                }
                return m_installation;
            }
            internal set
            {
                m_installation = value;
                // Reads value.Id, so the assigned Installation must not be null.
                m_installationId = m_installation.Id;
            }
        }
        public int DomainId
        {
            get
            {
                return m_domainId;
            }
            internal set
            {
                if (m_domainId != value)
                {
                    m_domain = null;
                    // Also drops the cached Installation, because Domain's setter derives the
                    // installation from the domain. m_installationId is kept, so the next
                    // Installation read reloads from that id.
                    m_installation = null;
                    m_domainId = value;
                }
            }
        }
        public Domain Domain
        {
            get
            {
                // The load is attempted only for a positive id. With DomainId 0 this returns null.
                if ((m_domain == null) && (m_domainId > 0))
                {
                    Debugger.NotifyOfCrossThreadDependency();
                    m_domain = new Domain();
                    m_domain.LoadFromId(m_domainId);
                    m_domainId = m_domain.Id;
                }
                return m_domain;
            }
            internal set
            {
                m_domain = value;
                // A null value clears only the cached object and leaves both ids as they were. A
                // non-null value copies its Id and its InstallationId.
                if (m_domain != null)
                {
                    m_domainId = m_domain.Id;
                    m_installationId = m_domain.InstallationId;
                }
            }
        }
        public LinkMap Map
        {
            get
            {
                // Rebinding on every read lets LinkMap's setters reset its cached values whenever
                // the link or domain differs from the last read.
                m_map.Link = this;
                m_map.Domain = this.Domain;
                return m_map;
            }
        }

        public LinkType LinkType { get; internal set; }
        public string Description { get; set; }
        public string[] Categories { get; set; }
        public Scene Scene
        {
            get
            {
                // Only Scene links have a scene, and it is loaded with the link's own Id. For any
                // other LinkType this returns null.
                if ((LinkType == LinkType.Scene) && (m_scene == null))
                {
                    m_scene = new Scene();
                    m_scene.LoadFromId(this.Id);
                }
                return m_scene;
            }
        }

        /// <summary>
        /// Explicit interface member: the methods below cast this to IWithModelCache to reach it.
        /// </summary>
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
        #endregion

        #region Constructor
        public Link()
        {
            m_map = new LinkMap();
            // A new link defaults to Normal with no categories. Id stays -1 until it is saved or
            // loaded.
            LinkType = LinkType.Normal;
            Categories = Array.Empty<string>();
        }
        #endregion

        #region Methods
        public void Load(Recordset rs)
        {
            Id = rs.Int("LINK_ID", 0);
            Name = rs.String("LINK_NAME");
            LinkType = (LinkType)rs.Int("LINK_TYPE", 0);
            // Going through the property setters drops any cached Installation or Domain whose id
            // differs from the row's.
            InstallationId = rs.Int("INST_ID", 0);
            DomainId = rs.Int("DOM_ID", 0);
            Description = rs.String("LINK_DESC");
            var cats = rs.String("LINK_CATEGORIES");
            // Categories are stored as one space-separated string. For example, "a b" gives
            // ["a","b"]. A null column gives an empty array. Split keeps empty entries, so "a  b"
            // gives ["a","","b"].
            Categories = cats != null ? cats.Split(new char[] { ' ' }) : Array.Empty<string>();
            Metadata = rs.String("LINK_METADATA");
        }
        public void LoadFromId(int id)
        {
            using (ForwardRecordset rs = DB.Db.Forward("Select * from LINK Where LINK_ID = " + id, true))
            {
                // When no row matches, the object keeps its current values, including Id.
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }
        public void Save()
        {
            // Opens the row with this Id. When none exists (for example Id -1), AddNew appends one
            // and the database supplies LINK_ID.
            using (var rs = DB.Db.Insert("Select * from LINK Where LINK_ID = " + Id, "LINK_ID"))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }
                rs["INST_ID"] = InstallationId;
                rs["DOM_ID"] = DomainId;
                rs["LINK_NAME"] = Name;
                rs["LINK_TYPE"] = LinkType;
                rs["LINK_DESC"] = Description;
                // Reverses Load: ["a","b"] is stored as "a b", and an empty array is stored as
                // null, which Load turns back into an empty array.
                rs["LINK_CATEGORIES"] = Categories.Length > 0 ? string.Join(" ", Categories) : null;
                rs["LINK_METADATA"] = Metadata;
                rs.Update();
                // Reads back the key so that a newly inserted link gets its generated id.
                Id = rs.Int("LINK_ID", 0);
            }
        }
        public void Delete()
        {
            // The delete runs inside one transaction. On any exception it is rolled back, and the
            // exception is rethrown with its original stack. Id is left unchanged afterwards.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeleteLink(Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        internal void AddMember(AbstractLinkMember member)
        {
            // The member is bound to this link before Save, so it persists against this link's id.
            member.Link = this;
            member.Save();
        }
        internal void RemoveMember(AbstractLinkMember member)
        {
            member.Link = this;
            member.Delete();
        }
        public bool HasMember(AbstractLinkMember member)
        {
            // The member table is chosen by the member's runtime type: bus members go to
            // LINK_MEMBER_FUNCTION and power members to LINK_MEMBER_POWER_DEVICE.
            string table = "";
            if (member is BusLinkMember)
                table = "LINK_MEMBER_FUNCTION";
            else if (member is PowerLinkMember)
                table = "LINK_MEMBER_POWER_DEVICE";

            // True when at least one row pairs this LINK_ID with the member's FunctionId.
            return DB.Db.HasAny("select LINK_ID from " + table + " where LINK_ID = " + Id + " and FN_ID = " + member.FunctionId);
        }
        public bool HasFunction(IFunction func)
        {
            string table = "";
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    table = "LINK_MEMBER_FUNCTION";
                    break;
                case FunctionType.Power:
                    table = "LINK_MEMBER_POWER_DEVICE";
                    break;
                // Function types other than Bus and Power return false without querying.
                default:
                    return false;
            }
            return DB.Db.HasAny("select LINK_ID from " + table + " where LINK_ID = " + Id + " and FN_ID = " + func.Id);
        }
        public AbstractLinkMember GetMember(IFunction func)
        {
            // The result is cached per function under "GetMember" plus func.InstKey, including a
            // null result.
            return ((IWithModelCache)this).Cache
                .Get("GetMember" + func.InstKey,
                    () =>
                    {
                        AbstractLinkMember member = null;
                        string table = "";
                        switch (func.FunctionType)
                        {
                            case FunctionType.Bus:
                                table = "LINK_MEMBER_FUNCTION";
                                member = new BusLinkMember();
                                break;
                            case FunctionType.Power:
                                table = "LINK_MEMBER_POWER_DEVICE";
                                member = new PowerLinkMember();
                                break;
                            default:
                                return null;
                        }


                        using (ForwardRecordset rs = DB.Db.Forward("select * from " + table + " where LINK_ID = " + Id + " and FN_ID = " + func.Id, true))
                        {
                            if (!rs.EOF)
                            {
                                // Link and Function are set before Load, so the member is fully
                                // bound by the time it reads its row.
                                member.Link = this;
                                member.Function = func;
                                member.Load(rs);
                            }
                            else
                            {
                                // No membership row exists, so null is returned and cached.
                                member = null;
                            }
                        }
                        return member;
                    });
        }
        /// <summary>
        /// FunctionType.None returns both kinds, power members first and bus members second. A
        /// specific type returns only that kind. Each type value has its own cache key, for example
        /// "GetMembersPower".
        /// </summary>
        public IReadOnlyCollection<AbstractLinkMember> GetMembers(FunctionType funcType = FunctionType.None)
        {
            return ((IWithModelCache)this).Cache
                .Get("GetMembers" + funcType.ToString(),
                    () =>
                    {
                        var res = new List<AbstractLinkMember>(5);
                        if (((funcType == FunctionType.None) || (funcType == FunctionType.Power)))
                        {
                            DB.Db.Iterate("select * from LINK_MEMBER_POWER_DEVICE where LINK_ID = " + Id,
                                rs =>
                                {
                                    var member = new PowerLinkMember() { Link = this };
                                    member.Load(rs);
                                    res.Add(member);
                                });
                        }
                        if (((funcType == FunctionType.None) || (funcType == FunctionType.Bus)))
                        {
                            DB.Db.Iterate("select * from LINK_MEMBER_FUNCTION where LINK_ID = " + Id,
                                rs =>
                                {
                                    var member = new BusLinkMember() { Link = this };
                                    member.Load(rs);
                                    res.Add(member);
                                });
                        }
                        return res;
                    });
        }
        /// <summary>
        /// Runs a forward-only query and builds one T per row through its parameterless constructor
        /// and Load, until EOF. A query with no rows gives an empty list.
        /// </summary>
        private IReadOnlyCollection<T> GetFunctionsList<T>(string sql)
            where T : IFunction, new()
        {
            List<T> res = new List<T>(5);
            using (ForwardRecordset rsFn = DB.Db.Forward(sql, false))
            {
                while (!rsFn.EOF)
                {
                    T func = new T();
                    func.Load(rsFn);
                    res.Add(func);
                    rsFn.MoveNext();
                }
            }
            return res;
        }
        public IReadOnlyCollection<IFunction> GetFunctions(FunctionType funcType = FunctionType.None)
        {
            return ((IWithModelCache)this).Cache
                .Get("GetFunctions" + funcType.ToString(),
                    () =>
                    {
                        List<IFunction> res = new List<IFunction>(5);
                        if (((funcType == FunctionType.None) || (funcType == FunctionType.Power)))
                        {
                            // Adds the device id a second time under the column name FN_ID, the
                            // same name the bus query's rows carry.
                            string sql = "Select PD.*, PD.DEV_ID as FN_ID";
                            sql += " from LINK_MEMBER_POWER_DEVICE LM, POWER_DEVICE PD";
                            sql += " where LM.LINK_ID = " + Id;
                            sql += " and LM.FN_ID = PD.DEV_ID";
                            sql += " order by FN_NAME";
                            // Power devices come first, sorted by FN_NAME, and bus functions
                            // follow, sorted by FN_ORDER. With None both lists are concatenated,
                            // not merged.
                            res.AddRange(GetFunctionsList<PowerDevice>(sql));
                        }
                        if (((funcType == FunctionType.None) || (funcType == FunctionType.Bus)))
                        {
                            string sql = "select F.*";
                            sql += " from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M";
                            sql += " where M.LINK_ID = " + Id;
                            sql += " and F.FN_ID = M.FN_ID";
                            sql += " order by FN_ORDER";
                            res.AddRange(GetFunctionsList<BusFunction>(sql));
                        }
                        return res;
                    });
        }
        /// <summary>
        /// Maps T to a FunctionType: PowerDevice gives Power, BusFunction gives Bus, and any other
        /// T gives None, which queries both kinds. The cached list is then cast into a new list on
        /// every call.
        /// </summary>
        public IReadOnlyCollection<T> GetFunctions<T>()
            where T : IFunction
        {
            FunctionType ft = FunctionType.None;
            if (typeof(T) == typeof(PowerDevice))
            {
                ft = FunctionType.Power;
            }
            else if (typeof(T) == typeof(BusFunction))
            {
                ft = FunctionType.Bus;
            }
            return GetFunctions(ft).Cast<T>().ToList();
        }



        /// <summary>
        /// Returns only functions whose FN_INVARIANCE differs from FunctionInvariance.None, power
        /// devices first, with no ORDER BY.
        /// </summary>
        internal IReadOnlyCollection<IFunction> GetInvariantFunctions()
        {
            return ((IWithModelCache)this).Cache
                .Get("GetInvariantFunctions",
                    () =>
                    {
                        List<IFunction> res = new List<IFunction>();
                        string sql = "Select PD.*, PD.DEV_ID as FN_ID";
                        sql += " from LINK_MEMBER_POWER_DEVICE LM, POWER_DEVICE PD";
                        sql += " where LM.LINK_ID = " + Id;
                        sql += " and PD.FN_INVARIANCE <> " + (short)FunctionInvariance.None;
                        sql += " and LM.FN_ID = PD.DEV_ID ";
                        res.AddRange(GetFunctionsList<PowerDevice>(sql));
                        sql = "Select F.*";
                        sql += " from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M";
                        sql += " where M.LINK_ID = " + Id;
                        sql += " And F.FN_ID = M.FN_ID";
                        sql += " and F.FN_INVARIANCE <> " + (short)FunctionInvariance.None;
                        res.AddRange(GetFunctionsList<BusFunction>(sql));
                        return res;
                    });
        }

        internal IReadOnlyCollection<BusDevice> GetConfigurableDevices()
        {
            return ((IWithModelCache)this).Cache
                .Get("GetConfigurableDevices",
                    () =>
                    {
                        List<BusDevice> res = new List<BusDevice>(2);
                        // The first select reaches bus devices directly through bus-function
                        // members of this link.
                        string sql = "select D.* from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M, BUS_DEVICE D where F.FN_ID = M.FN_ID and F.DEV_ID = D.DEV_ID and M.LINK_ID = " + Id;
                        // The second select reaches them from power-device members through
                        // POWER_CONNECTION and BUS_FUNCTION_CONNECTION to bus functions. UNION
                        // drops duplicate rows, so a device reached by both routes is listed once.
                        sql += " union select D.* from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F, BUS_DEVICE D where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and F.DEV_ID = D.DEV_ID and M.LINK_ID = " + Id;
                        using (ForwardRecordset rsFn = DB.Db.Forward(sql, false))
                        {
                            while (!rsFn.EOF)
                            {
                                BusDevice device = new BusDevice();
                                device.Load(rsFn);
                                res.Add(device);
                                rsFn.MoveNext();
                            }
                        }
                        return res;
                    });
        }
        public IReadOnlyCollection<BusFunction> GetConfigurableFunctions()
        {
            return ((IWithModelCache)this).Cache
                .Get("GetConfigurableFunctions",
                    () =>
                    {
                        string sql = "select F.* from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M where F.FN_ID = M.FN_ID and M.LINK_ID = " + Id;
                        // Uses the same two routes as GetConfigurableDevices, but selects bus
                        // functions instead of their devices.
                        sql += " union select F.* from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and M.LINK_ID = " + Id;
                        return GetFunctionsList<BusFunction>(sql);
                    });
        }
        public IReadOnlyCollection<BusLinkMember> GetConfigurableLinkMembers()
        {
            return ((IWithModelCache)this).Cache
                .Get("GetConfigurableLinkMembers",
                    () =>
                    {
                        List<BusLinkMember> res = new List<BusLinkMember>(2);
                        string sql = "select F.*, LINKM_DIRECTION, LINKM_SUBUNIT from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M where F.FN_ID = M.FN_ID and M.LINK_ID = " + Id;
                        // For functions reached through a power device, LINKM_DIRECTION and
                        // LINKM_SUBUNIT come from that device's LINK_MEMBER_POWER_DEVICE row.
                        sql += " union select F.*, LINKM_DIRECTION, LINKM_SUBUNIT from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and M.LINK_ID = " + Id;
                        using (ForwardRecordset rsFn = DB.Db.Forward(sql, false))
                        {
                            while (!rsFn.EOF)
                            {
                                BusFunction func = new BusFunction();
                                func.Load(rsFn);

                                // Each BusLinkMember is built from the query's columns and not
                                // loaded from its own table, so only Function, Link, Direction and
                                // Subunit are set.
                                var member = new BusLinkMember()
                                {
                                    Function = func,
                                    Link = this,
                                    Direction = (LinkMemberDirection)rsFn.Int("LINKM_DIRECTION", 0),
                                    Subunit = rsFn.String("LINKM_SUBUNIT"),
                                };

                                res.Add(member);
                                rsFn.MoveNext();
                            }
                        }
                        return res;
                    });
        }

        /// <summary>
        /// Not cached. It returns an open recordset, which the caller must read and dispose. Only
        /// active functions (FN_ACTIVE &lt;&gt; 0) are included. The device id column is aliased
        /// DEVID and the subunit column SUBUNIT.
        /// </summary>
        internal ForwardRecordset GetConfigurableBusMembers()
        {
            string sql = "select F.FN_ID, F.DEV_ID, F.FN_DIRECTION, F.FN_DEVID as DEVID, D.DEV_ID, LINKM_DIRECTION, M.LINKM_SUBUNIT as SUBUNIT from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M, BUS_DEVICE D where F.FN_ID = M.FN_ID and F.DEV_ID = D.DEV_ID and FN_ACTIVE <> 0 and M.LINK_ID = " + Id;
            sql += " union select F.FN_ID, F.DEV_ID, F.FN_DIRECTION, F.FN_DEVID as DEVID, D.DEV_ID, LINKM_DIRECTION, M.LINKM_SUBUNIT as SUBUNIT from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F, BUS_DEVICE D where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and F.DEV_ID = D.DEV_ID and FN_ACTIVE <> 0 and M.LINK_ID = " + Id;
            return DB.Db.Forward(sql, false);
        }

        /// <summary>
        /// Direction filter of GetConnections: Input keeps the members whose FN_DIRECTION is not
        /// In, All applies no filter, any other value keeps FN_DIRECTION = In only.
        /// </summary>
        private enum DirectionFilter : short
        {
            Input = 0,
            All = 5
        }

        /// <summary>
        /// FN_DIRECTION value that the filter of GetConnections tests (FunctionDirection.Sensor).
        /// </summary>
        private enum DirectionFlags
        {
            In = 1
        }

        internal Recordset GetConnections(short directionIn = (short)DirectionFilter.All)
        {
            // The type column holds FunctionType as an int, so callers can tell power rows from
            // bus rows in the merged result.
            string sql = "Select PD.DEV_ID as FN_ID, FN_DIRECTION, " + (int)FunctionType.Power + " as type, PD.DEV_ID, LINKM_DIRECTION";
            sql += " from LINK_MEMBER_POWER_DEVICE LM, LINK L,POWER_DEVICE PD";
            sql += " where L.LINK_ID = " + Id;
            sql += " and LM.LINK_ID = L.LINK_ID ";
            sql += " and LM.FN_ID = PD.DEV_ID ";
            // The direction test is appended to each half of the UNION, because each select has
            // its own WHERE. For example, 0 adds "FN_DIRECTION <> 1", 5 adds nothing, and 3 adds
            // "FN_DIRECTION = 1".
            if (directionIn != (short)DirectionFilter.All)
            {
                if (directionIn != (short)DirectionFilter.Input)
                {
                    sql += " and FN_DIRECTION = " + (int)DirectionFlags.In;
                }
                else
                {
                    sql += " and FN_DIRECTION <> " + (int)DirectionFlags.In;
                }
            }
            sql += " UNION ";
            sql += " Select LM.FN_ID, FN_DIRECTION, " + (int)FunctionType.Bus + " as type, F.DEV_ID, LINKM_DIRECTION";
            sql += " from LINK_MEMBER_FUNCTION LM, LINK L, BUS_FUNCTION F";
            sql += " where L.LINK_ID = " + Id;
            sql += " and LM.LINK_ID = L.LINK_ID ";
            sql += " and LM.FN_ID = F.FN_ID ";
            if (directionIn != (short)DirectionFilter.All)
            {
                if (directionIn != (short)DirectionFilter.Input)
                {
                    sql += " and FN_DIRECTION = " + (int)DirectionFlags.In;
                }
                else
                {
                    sql += " and FN_DIRECTION <> " + (int)DirectionFlags.In;
                }
            }
            // The ORDER BY applies to the whole union, sorting by direction and then by device.
            // The recordset is not cached, and the caller disposes it.
            sql += " order by FN_DIRECTION, DEV_ID";
            return DB.Db.Forward(sql, false);
        }

        public IReadOnlyCollection<GroupAddress> GetGroupAddresses(bool removable = false)
        {
            return ((IWithModelCache)this).Cache
                .Get("GetGroupAddresses" + removable,
                    () =>
                    {
                        List<GroupAddress> res = new List<GroupAddress>();
                        string sql = "select * from GROUP_ADDRESS where LINK_ID = " + Id;
                        // false returns only rows with GA_REMOVABLE = 0, and true returns every
                        // group address of the link.
                        if (!removable)
                        {
                            sql += " and GA_REMOVABLE = 0";
                        }
                        using (ForwardRecordset rs = DB.Db.Forward(sql, false))
                        {
                            while (!rs.EOF)
                            {
                                var ga = new GroupAddress() { Link = this };
                                ga.Load(rs);
                                res.Add(ga);
                                rs.MoveNext();
                            }
                        }
                        return res;
                    });
        }

        /// <summary>
        /// Returns a new LinkMap for any domain, leaving the shared instance behind Map untouched.
        /// </summary>
        public LinkMap GetMap(Domain dom)
        {
            return new LinkMap()
            {
                Link = this,
                Domain = dom,
            };
        }
        #endregion


        #region Support
        /// <summary>
        /// Reloads from the database, so unsaved in-memory changes are not carried over.
        /// </summary>
        internal Link Clone()
        {
            var clone = new Link();
            clone.LoadFromId(Id);
            return clone;
        }
        /// <summary>
        /// Copies Name, LinkType, installation and domain from memory. Id stays -1, so Save creates
        /// a new row. Description, Categories and Metadata are not copied.
        /// </summary>
        internal Link Copy()
        {
            var clone = new Link()
            {
                Name = Name,
                LinkType = LinkType
            };

            // Passes the loaded object when one exists, so the copy needs no reload. Domain is set
            // after Installation, and a non-null Domain then overwrites the installation id with
            // its own.
            if (m_installation == null)
                clone.InstallationId = InstallationId;
            else
                clone.Installation = Installation;
            if (m_domain == null)
                clone.DomainId = DomainId;
            else
                clone.Domain = Domain;
            return clone;
        }
        public override bool Equals(object link)
        {
            var other = link as Link;
            // Equality is by Id alone, so two links that are both unsaved (Id -1) compare equal.
            // GetHashCode uses the same Id.
            return (other != null) && (Id == other.Id);
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        #endregion
    }
}
