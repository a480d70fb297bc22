/*
 * Represents a row of LINK_ELEC, of which only LE_ID is read or written, and finds the functions
 * linked to it through LINK_ELEC_MEMBER_POWER_DEVICE and LINK_ELEC_MEMBER_FUNCTION. It follows
 * Link's pattern: load by id, insert or update on Save, delete inside a transaction, and list
 * queries through a per-instance model cache keyed by method name and argument. Members are added
 * or removed by binding them to this object and calling their own Save or Delete.
 */
using Microsoft.Win32;
using Welsaria.Peldenor.Core;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Documents;


namespace Welsaria.Peldenor.Core.Model
{
    public class LinkElec : IDatabaseObjectWithIntId, IWithModelCache
    {
        IModelCache m_cache;
        #region Properties
        /// <summary>
        /// Defaults to 0 here, because no initializer is given. Save looks up the row with this
        /// value and adds one when none matches.
        /// </summary>
        public int Id { get; private set; }
        public string InstKey => Id.ToString();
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

        #region Methods
        public void Load(Recordset rs)
        {
            Id = rs.Int("LE_ID", 0);
        }
        public void LoadFromId(int id)
        {
            using (ForwardRecordset rs = DB.Db.Forward("Select * from LINK_ELEC Where LE_ID = " + id, true))
            {
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }
        public void Save()
        {
            using (var rs = DB.Db.Insert("Select * from LINK_ELEC Where LE_ID = " + Id, "LE_ID"))
            {
                if (rs.EOF)
                {
                    rs.AddNew();
                }
                // No columns are assigned, so Save only creates the row when it is missing and
                // then reads back the generated LE_ID.
                rs.Update();
                Id = rs.Int("LE_ID", 0);
            }
        }
        public void Delete()
        {
            // The delete runs in one transaction, which is rolled back on any exception before the
            // exception is rethrown.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeleteLinkElec(Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        internal void AddMember(AbstractLinkElecMember member)
        {
            member.Link = this;
            member.Save();
        }
        internal void RemoveMember(AbstractLinkElecMember member)
        {
            member.Link = this;
            member.Delete();
        }
        public bool HasMember(IFunction func)
        {
            string table = "";
            // The table is chosen by function type. Types other than Bus and Power return false
            // without a query.
            if (func.FunctionType == FunctionType.Bus)
                table = "LINK_ELEC_MEMBER_FUNCTION";
            else if (func.FunctionType == FunctionType.Power)
                table = "LINK_ELEC_MEMBER_POWER_DEVICE";
            else
                return false;

            return DB.Db.HasAny("select LE_ID from " + table + " where LE_ID = " + Id + " and FN_ID = " + func.Id);
        }
        /// <summary>
        /// None returns power devices sorted by FN_NAME, then bus functions sorted by FN_ORDER.
        /// Each type value is cached under its own key.
        /// </summary>
        public IReadOnlyCollection<IFunction> GetFunctions(FunctionType funcType = FunctionType.None)
        {

            return ((IWithModelCache)this).Cache
                .Get("GetFunctions" + funcType.ToString(),
                    () =>
                    {
                        List<IFunction> res = new List<IFunction>(2);
                        if (((funcType == FunctionType.None) || (funcType == FunctionType.Power)))
                        {
                            string sql = "Select PD.*, PD.DEV_ID as FN_ID";
                            sql += " from LINK_ELEC_MEMBER_POWER_DEVICE LM, POWER_DEVICE PD";
                            sql += " where LM.LE_ID = " + Id;
                            sql += " and LM.FN_ID = PD.DEV_ID";
                            sql += " order by FN_NAME";
                            res.AddRange(GetFunctionsList<PowerDevice>(sql));
                        }
                        if (((funcType == FunctionType.None) || (funcType == FunctionType.Bus)))
                        {
                            string sql = "select F.*";
                            sql += " from BUS_FUNCTION F, LINK_ELEC_MEMBER_FUNCTION M";
                            sql += " where M.LE_ID = " + Id;
                            // Only active bus functions (FN_ACTIVE <> 0) are returned. The
                            // power-device half has no such filter.
                            sql += " and F.FN_ID = M.FN_ID and FN_ACTIVE <> 0";
                            sql += " order by FN_ORDER";
                            res.AddRange(GetFunctionsList<BusFunction>(sql));
                        }
                        return res;
                    });
        }
        /// <summary>
        /// Builds one TFunction per row of a forward-only query until EOF. A query with no rows
        /// gives an empty list.
        /// </summary>
        private IReadOnlyCollection<TFunction> GetFunctionsList<TFunction>(string sql)
            where TFunction : IFunction, new()
        {
            List<TFunction> res = new List<TFunction>(5);
            using (ForwardRecordset rsFn = DB.Db.Forward(sql, false))
            {
                while (!rsFn.EOF)
                {
                    TFunction func = new TFunction();
                    func.Load(rsFn);
                    res.Add(func);
                    rsFn.MoveNext();
                }
            }
            return res;
        }
        #endregion
    }
}
