namespace Welsaria.Peldenor.Core.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents an electric link between the KNX functions
    /// </summary>
    public class LinkElec : IDatabaseObjectWithIntId, IWithModelCache
    {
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
                return this.Id.ToString();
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
                if (this.m_cache == null)
                {
                    this.m_cache = ModelCacheExtensions.NewInstance();
                }

                return this.m_cache;
            }
        }

        /// <summary>
        /// Loads the specified RS.
        /// </summary>
        /// <param name="rs">The RS.</param>
        public void Load(Recordset rs)
        {
            // Only the id is stored; the row has no other mapped columns.
            this.Id = rs.Int("LE_ID");
        }

        /// <summary>
        /// Loads from id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("Select * from LINK_ELEC Where LE_ID = " + id, true))
            {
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
            using (var rs = DB.Db.Insert("Select * from LINK_ELEC Where LE_ID = " + this.Id, "LE_ID"))
            {
                // No row for the current Id (Id 0 for a new link) adds a new record with only its
                // generated key.
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs.Update();

                // Read back after Update so a new row gives this object its generated LE_ID.
                this.Id = rs.Int("LE_ID");
            }
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public void Delete()
        {
            // The delete runs in one transaction and is rolled back and rethrown on any exception.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeleteLinkElec(this.Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Adds the specified member to this link.
        /// </summary>
        /// <param name="member">The electric member.</param>
        internal void AddMember(AbstractLinkElecMember member)
        {
            // Bound to this link before saving so the member is stored under its id.
            member.Link = this;
            member.Save();
        }

        /// <summary>
        /// Removes the specified member from this link.
        /// </summary>
        /// <param name="member">The member.</param>
        internal void RemoveMember(AbstractLinkElecMember member)
        {
            member.Link = this;
            member.Delete();
        }

        /// <summary>
        /// Determines whether this instance has the specified member.
        /// </summary>
        /// <param name="func">The func.</param>
        public bool HasMember(IFunction func)
        {
            string tab = string.Empty;

            if (func.FunctionType == FunctionType.Bus)
            {
                tab = "LINK_ELEC_MEMBER_FUNCTION";
            }
            else if (func.FunctionType == FunctionType.Power)
            {
                tab = "LINK_ELEC_MEMBER_POWER_DEVICE";
            }
            else
            {
                // Function types other than bus and power are never members.
                return false;
            }

            return DB.Db.HasAny("select LE_ID from " + tab + " where LE_ID = " + this.Id + " and FN_ID = " + func.Id);
        }

        /// <summary>
        /// Gets the functions.
        /// </summary>
        /// <param name="funcType">Type of the func.</param>
        public IReadOnlyCollection<IFunction> GetFunctions(FunctionType funcType = default(FunctionType))
        {
            return ((IWithModelCache)this).Cache.Get<List<IFunction>>(
                "GetFunctions" + funcType,
                () =>
                    {
                        var funcs = new List<IFunction>(2);

                        // The default type returns power devices sorted by name, then active bus
                        // functions sorted by FN_ORDER.
                        if (funcType == default(FunctionType) || funcType == FunctionType.Power)
                        {
                            string sql = "Select PD.*, PD.DEV_ID as FN_ID";
                            sql += " from LINK_ELEC_MEMBER_POWER_DEVICE LM, POWER_DEVICE PD";
                            sql += " where LM.LE_ID = " + this.Id;
                            sql += " and LM.FN_ID = PD.DEV_ID";
                            sql += " order by FN_NAME";

                            funcs.AddRange(this.GetFunctionsList<PowerDevice>(sql));
                        }

                        if (funcType == default(FunctionType) || funcType == FunctionType.Bus)
                        {
                            string sql = "select F.*";
                            sql += " from BUS_FUNCTION F, LINK_ELEC_MEMBER_FUNCTION M";
                            sql += " where M.LE_ID = " + this.Id;
                            // Inactive bus functions are left out, unlike Link.GetFunctions.
                            sql += " and F.FN_ID = M.FN_ID and FN_ACTIVE <> 0";
                            sql += " order by FN_ORDER";

                            funcs.AddRange(this.GetFunctionsList<BusFunction>(sql));
                        }

                        return funcs;
                    });
        }

        /// <summary>
        /// Gets the functions list.
        /// </summary>
        /// <typeparam name="TFunction"></typeparam>
        /// <param name="sql">The SQL.</param>
        private IReadOnlyCollection<TFunction> GetFunctionsList<TFunction>(string sql)
            where TFunction : IFunction, new()
        {
            var funcs = new List<TFunction>(5);

            using (var rs = DB.Db.Forward(sql))
            {
                while (!rs.EOF)
                {
                    var f = new TFunction();
                    f.Load(rs);
                    funcs.Add(f);
                    rs.MoveNext();
                }
            }

            return funcs;
        }
    }
}
