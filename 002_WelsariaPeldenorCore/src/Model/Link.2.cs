/*
 * Link maps one row of the LINK table and answers questions about the functions, devices, members
 * and group addresses tied to it through SQL queries. Load and LoadFromId fill it from a
 * recordset, Save inserts or updates the row and reads back the key, and Delete runs inside a
 * database transaction. Installation, Domain and Scene are loaded on first read and kept; changing
 * InstallationId or DomainId to a different value drops the kept objects so the next read reloads
 * them. Most query methods store their result in a per-instance model cache under a key built from
 * the method name plus its arguments, so repeated calls with the same arguments can skip the
 * database. Map rebinds a LinkMap owned by the link on every read, and LinkMap resets its loaded
 * position whenever the link or domain it is bound to changes.
 */
namespace Welsaria.Peldenor.Core.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a link between the KNX functions
    /// </summary>
    public class Link : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// The installation id
        /// </summary>
        private int m_installationId;

        /// <summary>
        /// The installation
        /// </summary>
        private Installation m_installation;

        /// <summary>
        /// The domain id
        /// </summary>
        private int m_domainId;

        /// <summary>
        /// The domain
        /// </summary>
        private Domain m_domain;

        /// <summary>
        /// The map
        /// </summary>
        private LinkMap m_map;

        /// <summary>
        /// The scene
        /// </summary>
        private Scene m_scene;

        /// <summary>
        /// The cache
        /// </summary>
        private IModelCache m_cache;

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public int Id { get; private set; }

        /// <summary>
        /// Gets the installation key
        /// </summary>
        public string InstKey
        {
            get
            {
                // The key is Id in decimal, so a link that has not yet been loaded or saved
                // reports "0".
                return Id.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the installation identifier.
        /// </summary>
        /// <value>The installation identifier.</value>
        public int InstallationId
        {
            get
            {
                return this.m_installationId;
            }

            internal set
            {
                // Only a real change clears the kept Installation; assigning the same id keeps it,
                // so calling Load again for a link in the same installation doesn't force a
                // reload.
                if (this.m_installationId != value)
                {
                    this.m_installation = null;
                    this.m_installationId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the installation.
        /// </summary>
        /// <value>The installation.</value>
        public Installation Installation
        {
            get
            {
                // First read after construction or after an id change creates an Installation,
                // loads it by m_installationId, then copies its Id back so the id field and the
                // object agree.
                if (this.m_installation == null)
                {
                    this.m_installation = new Installation();
                    this.m_installation.LoadFromId(this.m_installationId);
                    this.m_installationId = this.m_installation.Id;
                }

                return this.m_installation;
            }

            internal set
            {
                // The value must not be null, because its Id is read immediately and would throw a
                // NullReferenceException.
                this.m_installation = value;
                this.m_installationId = this.m_installation.Id;
            }
        }

        /// <summary>
        /// Gets the domain identifier.
        /// </summary>
        /// <value>The domain identifier.</value>
        public int DomainId
        {
            get
            {
                return this.m_domainId;
            }

            internal set
            {
                // A new domain also drops the kept Installation, so the next Installation read
                // reloads from m_installationId; the installation id itself is left as it was.
                if (this.m_domainId != value)
                {
                    this.m_domain = null;
                    this.m_installation = null;
                    this.m_domainId = value;
                }
            }
        }

        /// <summary>
        /// Gets the domain.
        /// </summary>
        /// <value>The domain.</value>
        public Domain Domain
        {
            get
            {
                // Nothing is loaded while m_domainId is 0 or negative, so a link without a domain
                // returns null here.
                if (this.m_domain == null && this.m_domainId > 0)
                {
                    this.m_domain = new Domain();
                    this.m_domain.LoadFromId(this.m_domainId);
                    this.m_domainId = this.m_domain.Id;
                }

                return this.m_domain;
            }

            internal set
            {
                // Assigning null only clears the kept Domain and leaves both ids untouched, so
                // with DomainId 7 the next read reloads domain 7; a non-null domain also makes its
                // InstallationId the link's installation id.
                this.m_domain = value;
                if (this.m_domain != null)
                {
                    this.m_domainId = this.m_domain.Id;
                    this.m_installationId = this.m_domain.InstallationId;
                }
            }

        }

        /// <summary>
        /// Gets the map.
        /// </summary>
        /// <value>The map.</value>
        public LinkMap Map
        {
            get
            {
                // The same LinkMap instance is returned every time but is rebound first; its Link
                // and Domain setters reset the loaded position when the link or the domain id
                // differs from the last binding.
                this.m_map.Link = this;
                this.m_map.Domain = this.Domain;
                return this.m_map;
            }
        }

        /// <summary>
        /// Gets the type of the link.
        /// </summary>
        /// <value>The type of the link.</value>
        public LinkType LinkType { get; internal set; }

        /// <summary>
        /// Gets the scene.
        /// </summary>
        /// <value>The scene.</value>
        public Scene Scene
        {
            get
            {
                // A scene exists only for LinkType.Scene links and is loaded with the link's own
                // Id; for other link types this returns null.
                if (this.LinkType == LinkType.Scene && this.m_scene == null)
                {
                    this.m_scene = new Scene();
                    this.m_scene.LoadFromId(this.Id);
                }

                return this.m_scene;
            }
        }

        /// <summary>
        /// Gets the cache.
        /// </summary>
        /// <value>The cache.</value>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                // Created on first use; the property is an explicit interface member, so the
                // methods below cast this to IWithModelCache to reach it.
                if (this.m_cache == null)
                {
                    this.m_cache = ModelCacheExtensions.NewInstance();
                }

                return this.m_cache;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Link"/> class.
        /// </summary>
        public Link()
        {
            // Every link owns one LinkMap, reused by Map, and starts as a Normal link until Load
            // reads LINK_TYPE.
            this.m_map = new LinkMap();
            this.LinkType = LinkType.Normal;
        }

        /// <summary>
        /// Loads the specified RS.
        /// </summary>
        /// <param name="rs">The RS.</param>
        public void Load(Recordset rs)
        {
            // The key is assigned directly, bypassing Save, so a loaded link updates its existing
            // row on Save.
            this.Id = rs.Int("LINK_ID");
            this.Name = rs.String("LINK_NAME");
            this.LinkType = (LinkType)rs.Int("LINK_TYPE", 0);
            // InstallationId is set before DomainId; when the domain id changes, the DomainId
            // setter clears the Installation just kept by the previous line.
            this.InstallationId = rs.Int("INST_ID");
            this.DomainId = rs.Int("DOM_ID");
        }

        /// <summary>
        /// Loads from id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("Select * from LINK Where LINK_ID = " + id, true))
            {
                // When no row matches, the object keeps its current values, so a new Link stays at
                // Id 0.
                if (!rs.EOF)
                {
                    this.Load(rs);
                }
            }
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            // For a new link Id is 0, the select finds no row and AddNew creates one; for a loaded
            // link the existing row is updated in place.
            using (var rs = DB.Db.Insert("Select * from LINK Where LINK_ID = " + this.Id, "LINK_ID"))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs["INST_ID"] = this.InstallationId;
                rs["DOM_ID"] = this.DomainId;
                rs["LINK_NAME"] = this.Name;
                rs["LINK_TYPE"] = this.LinkType;
                rs.Update();

                // The id is read back after Update from LINK_ID, the column named as key in
                // Insert, so a freshly inserted link gets its generated id here.
                this.Id = rs.Int("LINK_ID");
            }
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public void Delete()
        {
            // DeleteDatabase.DeleteLink runs in its own transaction; any exception rolls back and
            // is rethrown with throw; so the original stack trace is kept.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeleteLink(this.Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Adds the specified bus link member to this link.
        /// </summary>
        /// <param name="member">The bus link member.</param>
        internal void AddMember(AbstractLinkMember member)
        {
            // The member's Link is set before Save so the row is written for this link, whatever
            // link the member pointed to before.
            member.Link = this;
            member.Save();
        }

        /// <summary>
        /// Removes the specified member from this link.
        /// </summary>
        /// <param name="member">The member.</param>
        internal void RemoveMember(AbstractLinkMember member)
        {
            // As in AddMember, the link is assigned first so Delete acts on this link's
            // membership.
            member.Link = this;
            member.Delete();
        }

        /// <summary>
        /// Determines whether this instance has the specified member.
        /// </summary>
        /// <param name="member">The member.</param>
        public bool HasMember(AbstractLinkMember member)
        {
            string tab = string.Empty;

            // The member table is chosen by runtime type: BusLinkMember rows live in
            // LINK_MEMBER_FUNCTION and PowerLinkMember rows in LINK_MEMBER_POWER_DEVICE.
            if (member is BusLinkMember)
            {
                tab = "LINK_MEMBER_FUNCTION";
            }
            else if (member is PowerLinkMember)
            {
                tab = "LINK_MEMBER_POWER_DEVICE";
            }

            // HasAny is given a query on the member table for this LINK_ID and the member's
            // FunctionId.
            return DB.Db.HasAny("select LINK_ID from " + tab + " where LINK_ID = " + this.Id + " and FN_ID = " + member.FunctionId);
        }

        /// <summary>
        /// Determines whether this instance has the specified function.
        /// </summary>
        /// <param name="func">The func.</param>
        public bool HasFunction(IFunction func)
        {
            string tab = string.Empty;

            // Function types other than Bus and Power return false without querying the database.
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    tab = "LINK_MEMBER_FUNCTION";
                    break;
                case FunctionType.Power:
                    tab = "LINK_MEMBER_POWER_DEVICE";
                    break;
                default:
                    return false;
            }

            return DB.Db.HasAny("select LINK_ID from " + tab + " where LINK_ID = " + this.Id + " and FN_ID = " + func.Id);
        }

        /// <summary>
        /// Gets the member of this link for the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public AbstractLinkMember GetMember(IFunction func)
        {
            // Cached per function InstKey; the member type follows the function type, and both
            // Link and Function are set before Load so the loaded member is bound to them.
            return ((IWithModelCache)this).Cache.Get(
                "GetMember" + func.InstKey,
                () =>
                {
                    AbstractLinkMember obj = null;
                    string tab = string.Empty;

                    switch (func.FunctionType)
                    {
                        case FunctionType.Bus:
                            tab = "LINK_MEMBER_FUNCTION";
                            obj = new BusLinkMember();
                            break;
                        case FunctionType.Power:
                            tab = "LINK_MEMBER_POWER_DEVICE";
                            obj = new PowerLinkMember();
                            break;
                        default:
                            return null;
                    }

                    using (var rs = DB.Db.Forward("select * from " + tab + " where LINK_ID = " + this.Id + " and FN_ID = " + func.Id, true))
                    {
                        if (!rs.EOF)
                        {
                            obj.Link = this;
                            obj.Function = func;
                            obj.Load(rs);
                        }
                        else
                        {
                            // With no row for this link and function, the prepared object is
                            // dropped and null is returned, as for unsupported function types.
                            obj = null;
                        }
                    }

                    return obj;
                });
        }

        /// <summary>
        /// Gets the link members (function+device).
        /// </summary>
        /// <param name="funcType">Type of the func.</param>
        public IReadOnlyCollection<AbstractLinkMember> GetMembers(FunctionType funcType = default(FunctionType))
        {
            // Cached per funcType, so GetMembers() and GetMembers(FunctionType.Bus) are separate
            // entries.
            return ((IWithModelCache)this).Cache.Get("GetMembers" + funcType,
                () =>
                {
                    var res = new List<AbstractLinkMember>(5);

                    // default(FunctionType) means no filter: power members are read first, then
                    // bus members, all in one list.
                    if (funcType == default(FunctionType) || funcType == FunctionType.Power)
                    {
                        DB.Db.Iterate(
                            "select * from LINK_MEMBER_POWER_DEVICE where LINK_ID = " + this.Id,
                            rs =>
                            {
                                // Link is set in the initializer before Load, so every member
                                // returned is bound to this instance.
                                var p = new PowerLinkMember { Link = this };
                                p.Load(rs);
                                res.Add(p);
                            });
                    }

                    if (funcType == default(FunctionType) || funcType == FunctionType.Bus)
                    {
                        DB.Db.Iterate(
                            "select * from LINK_MEMBER_FUNCTION where LINK_ID = " + this.Id,
                            rs =>
                            {
                                var p = new BusLinkMember { Link = this };
                                p.Load(rs);
                                res.Add(p);
                            });
                    }

                    return res;
                });
        }

        /// <summary>
        /// Gets the functions list.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql">The SQL.</param>
        private IReadOnlyCollection<T> GetFunctionsList<T>(string sql)
            where T : IFunction, new()
        {
            // Shared row loader: each row of the query becomes a new T filled through
            // IFunction.Load, in the order the query returns them.
            var funcs = new List<T>(5);

            using (var rs = DB.Db.Forward(sql))
            {
                while (!rs.EOF)
                {
                    var f = new T();
                    f.Load(rs);
                    funcs.Add(f);
                    rs.MoveNext();
                }
            }

            return funcs;
        }

        /// <summary>
        /// Gets the functions.
        /// </summary>
        /// <param name="funcType">Type of the func.</param>
        public IReadOnlyCollection<IFunction> GetFunctions(FunctionType funcType = default(FunctionType))
        {
            // Cached per funcType; with default(FunctionType) the list holds power devices sorted
            // by FN_NAME followed by bus functions sorted by FN_ORDER.
            return ((IWithModelCache)this).Cache.Get<List<IFunction>>(
                "GetFunctions" + funcType,
                () =>
                    {
                        var funcs = new List<IFunction>(5);

                        if (funcType == default(FunctionType) || funcType == FunctionType.Power)
                        {
                            // DEV_ID is also exposed as FN_ID, so power device rows carry an FN_ID
                            // column as bus function rows do.
                            string sql = "Select PD.*, PD.DEV_ID as FN_ID";
                            sql += " from LINK_MEMBER_POWER_DEVICE LM, POWER_DEVICE PD";
                            sql += " where LM.LINK_ID = " + this.Id;
                            sql += " and LM.FN_ID = PD.DEV_ID";
                            sql += " order by FN_NAME";

                            funcs.AddRange(this.GetFunctionsList<PowerDevice>(sql));
                        }

                        if (funcType == default(FunctionType) || funcType == FunctionType.Bus)
                        {
                            string sql = "select F.*";
                            sql += " from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M";
                            sql += " where M.LINK_ID = " + this.Id;
                            sql += " and F.FN_ID = M.FN_ID";
                            sql += " order by FN_ORDER";

                            funcs.AddRange(this.GetFunctionsList<BusFunction>(sql));
                        }

                        return funcs;
                    });
        }

        /// <summary>
        /// Gets the functions.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public IReadOnlyCollection<T> GetFunctions<T>()
            where T : IFunction
        {
            // Starts at default(FunctionType), which GetFunctions treats as both kinds.
            FunctionType funcType = default(FunctionType);

            if (typeof(T) == typeof(PowerDevice))
            {
                funcType = FunctionType.Power;
            }
            else if (typeof(T) == typeof(BusFunction))
            {
                funcType = FunctionType.Bus;
            }

            // For a T other than PowerDevice or BusFunction both kinds are loaded and Cast<T>
            // throws InvalidCastException on any element that isn't a T; with T = IFunction every
            // element casts. A new list is built on each call, outside the cache.
            return this.GetFunctions(funcType).Cast<T>().ToList();
        }

        /// <summary>
        /// Gets the functions of this link that have an invariance
        /// </summary>
        internal IReadOnlyCollection<IFunction> GetInvariantFunctions()
        {
            // Returns power devices then bus functions whose FN_INVARIANCE is nonzero, with no
            // ordering clause, cached under a single key.
            return ((IWithModelCache)this).Cache.Get<List<IFunction>>(
                "GetInvariantFunctions",
                () =>
                    {
                        var funcs = new List<IFunction>();

                        string sql = "Select PD.*, PD.DEV_ID as FN_ID";
                        sql += " from LINK_MEMBER_POWER_DEVICE LM, POWER_DEVICE PD";
                        sql += " where LM.LINK_ID = " + this.Id;
                        sql += " and PD.FN_INVARIANCE <> " + 0;
                        sql += " and LM.FN_ID = PD.DEV_ID ";

                        funcs.AddRange(this.GetFunctionsList<PowerDevice>(sql));

                        sql = "Select F.*";
                        sql += " from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M";
                        sql += " where M.LINK_ID = " + this.Id;
                        sql += " And F.FN_ID = M.FN_ID";
                        sql += " and F.FN_INVARIANCE <> " + 0;

                        funcs.AddRange(this.GetFunctionsList<BusFunction>(sql));

                        return funcs;
                    });
        }

        /// <summary>
        /// Propose pour chaque device un ensemble de devices pouvant utiliser ses fonctions
        /// </summary>
        internal IReadOnlyCollection<BusDevice> GetConfigurableDevices()
        {
            return ((IWithModelCache)this).Cache.Get<List<BusDevice>>(
                "GetConfigurableDevices",
                () =>
                    {
                        var p = new List<BusDevice>(2);

                        // The first half finds devices owning bus functions that are members of
                        // this link; the union adds devices owning bus functions connected to this
                        // link's power devices through POWER_CONNECTION and
                        // BUS_FUNCTION_CONNECTION. UNION drops duplicate rows, so a device reached
                        // both ways appears once.
                        string sql = "select D.* from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M, BUS_DEVICE D where F.FN_ID = M.FN_ID and F.DEV_ID = D.DEV_ID and M.LINK_ID = " + this.Id;
                        sql += " union select D.* from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F, BUS_DEVICE D where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and F.DEV_ID = D.DEV_ID and M.LINK_ID = " + this.Id;

                        using (var rs = DB.Db.Forward(sql))
                        {
                            while (!rs.EOF)
                            {
                                var bd = new BusDevice();
                                bd.Load(rs);
                                p.Add(bd);
                                rs.MoveNext();
                            }
                        }

                        return p;
                    });
        }

        /// <summary>
        /// Propose pour chaque link member un ensemble de fonctions pouvant utiliser ses fonctions
        /// </summary>
        public IReadOnlyCollection<BusFunction> GetConfigurableFunctions()
        {
            return ((IWithModelCache)this).Cache.Get(
                  "GetConfigurableFunctions",
                  () =>
                  {
                      // Same two paths as GetConfigurableDevices, but returning the bus functions
                      // themselves: direct members plus functions connected to member power
                      // devices.
                      var sql = "select F.* from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M where F.FN_ID = M.FN_ID and M.LINK_ID = " + this.Id;
                      sql += " union select F.* from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and M.LINK_ID = " + this.Id;

                      return this.GetFunctionsList<BusFunction>(sql);
                  });
        }

        /// <summary>
        /// Propose pour chaque link member un ensemble de fonctions pouvant utiliser ses fonctions
        /// </summary>
        public IReadOnlyCollection<BusLinkMember> GetConfigurableLinkMembers()
        {
            return ((IWithModelCache)this).Cache.Get(
                "GetConfigurableLinkMembers",
                () =>
                    {
                        var p = new List<BusLinkMember>(2);

                        // Besides the function columns, each half returns LINKM_DIRECTION and
                        // LINKM_SUBUNIT from its member table M, so every row carries its
                        // membership direction and subunit.
                        var sql = "select F.*, LINKM_DIRECTION, LINKM_SUBUNIT from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M where F.FN_ID = M.FN_ID and M.LINK_ID = " + this.Id;
                        sql += " union select F.*, LINKM_DIRECTION, LINKM_SUBUNIT from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and M.LINK_ID = " + this.Id;

                        using (var rs = DB.Db.Forward(sql))
                        {
                            while (!rs.EOF)
                            {
                                var fn = new BusFunction();
                                fn.Load(rs);

                                // The member is built in memory from the row and bound to this
                                // link; nothing is saved here.
                                var lm = new BusLinkMember
                                {
                                    Function = fn,
                                    Link = this,
                                    Direction = (LinkMemberDirection)rs.Int("LINKM_DIRECTION"),
                                    Subunit = rs.String("LINKM_SUBUNIT")
                                };

                                p.Add(lm);
                                rs.MoveNext();
                            }
                        }

                        return p;
                    });
        }

        /// <summary>
        /// Propose pour chaque bus link member un ensemble de bus fonctions pouvant utiliser ses fonctions
        /// </summary>
        internal ForwardRecordset GetConfigurableBusMembers()
        {
            // Same two paths as above, limited to active functions (FN_ACTIVE nonzero) and to the
            // listed columns, with FN_DEVID exposed as DEVID and LINKM_SUBUNIT as SUBUNIT.
            var sql = "select F.FN_ID, F.DEV_ID, F.FN_DIRECTION, F.FN_DEVID as DEVID, D.DEV_ID, LINKM_DIRECTION, M.LINKM_SUBUNIT as SUBUNIT from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M, BUS_DEVICE D where F.FN_ID = M.FN_ID and F.DEV_ID = D.DEV_ID and FN_ACTIVE <> 0 and M.LINK_ID = " + this.Id;
            sql += " union select F.FN_ID, F.DEV_ID, F.FN_DIRECTION, F.FN_DEVID as DEVID, D.DEV_ID, LINKM_DIRECTION, M.LINKM_SUBUNIT as SUBUNIT from LINK_MEMBER_POWER_DEVICE M, POWER_DEVICE P, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F, BUS_DEVICE D where M.FN_ID = P.DEV_ID and P.DEV_ID = PC.DEV_ID and PC.PC_ID = FC.PC_ID and FC.FN_ID = F.FN_ID and F.DEV_ID = D.DEV_ID and FN_ACTIVE <> 0 and M.LINK_ID = " + this.Id;

            // Not cached: the open recordset is handed to the caller, who must read and dispose
            // it.
            return DB.Db.Forward(sql);
        }

        /// <summary>
        /// Gets the connections.
        /// </summary>
        /// <param name="directionIn"></param>
        internal Recordset GetConnections(short directionIn = 5)
        {
            // Each row is tagged with a type column: 2 for power device members, 1 for bus
            // function members below.
            string sql = "Select PD.DEV_ID as FN_ID, FN_DIRECTION, " + 2 + " as type, PD.DEV_ID, LINKM_DIRECTION";
            sql += " from LINK_MEMBER_POWER_DEVICE LM, LINK L,POWER_DEVICE PD";
            sql += " where L.LINK_ID = " + this.Id;
            sql += " and LM.LINK_ID = L.LINK_ID ";
            sql += " and LM.FN_ID = PD.DEV_ID ";

            // directionIn 5 adds no filter, 0 keeps rows with FN_DIRECTION other than 1, and any
            // other value keeps only FN_DIRECTION = 1; for example directionIn 3 adds " and
            // FN_DIRECTION = 1".
            if (directionIn != 5)
            {
                if (directionIn != 0)
                {
                    sql += " and FN_DIRECTION = " + 1;
                }
                else
                {
                    sql += " and FN_DIRECTION <> " + 1;
                }
            }

             sql += " UNION ";

            sql += " Select LM.FN_ID, FN_DIRECTION, " + 1 + " as type, F.DEV_ID, LINKM_DIRECTION";
            sql += " from LINK_MEMBER_FUNCTION LM, LINK L, BUS_FUNCTION F";
            sql += " where L.LINK_ID = " + this.Id;
            sql += " and LM.LINK_ID = L.LINK_ID ";
            sql += " and LM.FN_ID = F.FN_ID ";

            // The same direction filter is applied to the bus half so both sides of the union are
            // filtered alike.
            if (directionIn != 5)
            {
                if (directionIn != 0)
                {
                    sql += " and FN_DIRECTION = " + 1;
                }
                else
                {
                    sql += " and FN_DIRECTION <> " + 1;
                }
            }

            // This ORDER BY follows the UNION and sorts the combined rows, first by FN_DIRECTION,
            // then by DEV_ID.
            sql += " order by FN_DIRECTION, DEV_ID";

            return DB.Db.Forward(sql);
        }

        /// <summary>
        /// Gets the group addresses.
        /// </summary>
        /// <param name="removable">if set to <c>true</c> [removable].</param>
        public IReadOnlyCollection<GroupAddress> GetGroupAddresses(bool removable = false)
        {
            // The cache key includes removable, so "GetGroupAddressesTrue" and
            // "GetGroupAddressesFalse" are cached separately.
            return ((IWithModelCache)this).Cache.Get(
                "GetGroupAddresses" + removable.ToString(),
                () =>
                {
                    var p = new List<GroupAddress>();

                    string sql = "select * from GROUP_ADDRESS where LINK_ID = " + this.Id;
                    // By default only addresses with GA_REMOVABLE = 0 are returned; passing true
                    // returns every address of the link.
                    if (!removable)
                    {
                        sql += " and GA_REMOVABLE = 0";
                    }

                    using (var rs = DB.Db.Forward(sql))
                    {
                        while (!rs.EOF)
                        {
                            // Link is assigned before Load, so each address is bound to this
                            // instance.
                            var addr = new GroupAddress { Link = this };
                            addr.Load(rs);
                            p.Add(addr);
                            rs.MoveNext();
                        }
                    }

                    return p;
                });
        }

        /// <summary>
        /// Gets the map.
        /// </summary>
        /// <param name="dom">The dom.</param>
        public LinkMap GetMap(Domain dom)
        {
            // Unlike Map, this builds a fresh LinkMap for any domain each call; its values are
            // loaded from LINK_MAP on first read.
            return new LinkMap { Link = this, Domain = dom };
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        internal Link Clone()
        {
            // The clone is reloaded from the database by Id, so changes not yet saved are not
            // carried over, and it starts with its own empty cache and map.
            var newLink = new Link();
            newLink.LoadFromId(this.Id);
            return newLink;
        }

        /// <summary>
        /// Copies
        /// </summary>
        internal Link Copy()
        {
            // Name and LinkType are copied but not Id, so the copy starts at 0 and its Save
            // inserts a new row.
            var newLink = new Link
            {
               Name = this.Name,
               LinkType = this.LinkType,
            };

            // Already loaded objects are shared with the copy; otherwise only the ids are copied
            // and the copy loads them lazily.
            if (this.m_installation == null)
            {
                newLink.InstallationId = this.InstallationId;
            }
            else
            {
               newLink.Installation = this.Installation;
            }

            // Domain is applied after installation: the Domain setter overwrites the installation
            // id with the domain's, and the DomainId setter, changing from 0 to a nonzero value,
            // drops the Installation assigned just before while keeping its id.
            if (this.m_domain == null)
            {
                newLink.DomainId = this.DomainId;
            }
            else
            {
               newLink.Domain = this.Domain;
            }

            return newLink;
        }

        /// <summary>
        /// Determines whether [is equal value] [the specified link].
        /// </summary>
        /// <param name="link">The object to compare with the current object.</param>
        public override bool Equals(object link)
        {
            // Identity is the database Id only, so two links that were never saved, both with Id
            // 0, compare equal; LinkMap's Link setter relies on this comparison.
            var l1 = link as Link;
            return l1 != null && this.Id == l1.Id;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes the same Id that Equals compares, so equal links share a hash code.
            return Id.GetHashCode();
        }
    }
}
