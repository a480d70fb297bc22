using System;
using System.Collections.Generic;

#region // references

using Welsaria.Peldenor.Core;
using Welsaria.Peldenor.Core.Model;
#endregion

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// The panel connector belongs to a power domain and is refered as 'Panel 4 D8' for example in the datasheet.
    /// It is used to link power and bus functions to bus and power domains.
    /// </summary>
    public class PanelConnector : IDatabaseObjectWithIntId, IWithModelCache
    {

        /// <summary>
        /// We keep the ID or the instance, not both.
        /// They are synchronized later by the calls, and a contract that make sure that only one is loaded at a given time.
        /// </summary>
        private int m_domainId;

        /// <summary>
        /// Similar to m_domainId : only one should be loaded simultaneously.
        /// </summary>
        private Domain m_domain;

        #region // IWithModelCache

        private IModelCache m_cache;
        #endregion

        #region // IDatabaseObjectWithIntId

        /// <inheritdoc/>
        public int Id
        {
            get;
            private set;
        }

        ///<inheritdoc/>
        public string InstKey
        {
            get
            {
                // The key is the decimal Id, so an unsaved connector (Id 0) yields "0".
                return Id.ToString();
            }
        }

        #endregion


        #region // properties

        /// <summary>
        /// ID of the power domain.
        /// Bus domain cannot have panel connectors.
        /// Panel connectors are physicaly connected only to one power domain,
        /// hence a one-to-many relationship.
        /// </summary>
        public int DomainId
        {
            get
            {
                return m_domainId;
            }

            internal set
            {
                // Setting the same id keeps the loaded domain; a different id drops it so the
                // getter reloads it from the new id.
                if (m_domainId != value)
                {
                    m_domain = null;
                    m_domainId = value;
                }
            }
        }


        /// <summary>
        /// Power domain.
        /// </summary>
        public Domain Domain
        {
            get
            {
                // Lazy load. If no row matches m_domainId, the domain keeps whatever Id a new
                // Domain has, and m_domainId is overwritten with it.
                if (m_domain == null)
                {
                    m_domain = new Domain();
                    m_domain.LoadFromId(m_domainId);
                    m_domainId = m_domain.Id;
                }
                return m_domain;
            }

            internal set
            {
                // A null value throws here, because Id is read without a check.
                m_domain = value;
                m_domainId = m_domain.Id;
            }
        }


        /// <summary>
        /// Name of the panel connector.
        /// ex: 4D8.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        #endregion

        #region // IWithModelCache

        /// <summary>
        /// The cache is created on first use and never cleared in this class, so results stay as
        /// first computed for the life of the instance.
        /// </summary>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                //lazy creation
                if (m_cache == null)
                {
                    m_cache = ModelCacheExtensions.NewInstance();
                }

                return m_cache;
            }
        }
        #endregion


        /// <summary>
        /// Loads the panel connector from the recordset rs.
        /// </summary>
        public void Load(Recordset rs)
        {
            // Missing id columns fall back to 0, which Save treats as a row not yet stored.
            Id = rs.Int("PC_ID", 0);
            Name = rs.String("PC_NAME");
            // Goes through the DomainId setter, so a domain loaded earlier is dropped if the id
            // changes.
            DomainId = rs.Int("DOM_ID", 0);
        }

        /// <summary>
        /// Loads the panel connector from the database,
        /// using the id, as the identifier.
        /// </summary>
        /// <param name="id">The id of the panel connector.</param>
        public void LoadFromId(int id)
        {
            string sql = "Select * from PANEL_CONNECTOR Where PC_ID = " + id;
            using (var rs = DB.Db.Forward(sql, true))
            {
                // With no matching row the instance stays unchanged, so a wrong id leaves Id at
                // its previous value.
                if (!rs.EOF)
                {
                    Load(rs);
                }
            }
        }

        /// <summary>
        /// Save the panel connector in the database.
        /// </summary>
        public void Save()
        {
            // When Id is 0 the select finds no row and a new one is added; the key is read back
            // after Update.
            string sql = "Select * from PANEL_CONNECTOR Where PC_ID = " + Id;
            using (var rs = DB.Db.Insert(sql, "PC_ID"))
            {

                // Existing rows are updated in place; only a missing row gets AddNew.
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs["DOM_ID"] = DomainId;
                rs["PC_NAME"] = Name;

                rs.Update();
                Id = rs.Int("PC_ID", 0);

            }
        }


        /// <summary>
        /// Deletes the panel connector from the database.
        /// </summary>
        public void Delete()
        {
            // Deletion runs in one transaction so that a failure partway rolls back everything
            // DeletePanelConnector removed.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeletePanelConnector(Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                // Rethrown after rollback so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// This method should be internal. No code should link directly a panel connector to a function.
        /// This relationship is managed in the function class itself.
        /// </summary>
        /// <param name="func"></param>
        internal void AddFunction(IFunction func)
        {
            DynaRecordset rs = null;
            try
            {
                // Only Bus and Power are handled; any other FunctionType leaves rs null and the
                // next line throws.
                switch (func.FunctionType)
                {
                    case FunctionType.Bus:
                        // "Where 1 = 0" returns no rows and opens only an empty insertable
                        // recordset for the new link row.
                        rs = DB.Db.InsertNoAutoIncrement("Select * from BUS_FUNCTION_CONNECTION Where 1 = 0");
                        rs.AddNew();
                        rs["FN_ID"] = func.Id;
                        break;
                    case FunctionType.Power:
                        rs = DB.Db.InsertNoAutoIncrement("Select * from POWER_CONNECTION Where 1 = 0");
                        rs.AddNew();
                        rs["DEV_ID"] = func.Id;
                        break;
                }

                // Id must already be saved, or the link row points at connector 0.
                rs["PC_ID"] = Id;
                rs.Update();
            }
            finally
            {
                // Closed in finally so the recordset is released even when Update throws.
                rs?.Close();
            }
        }

        /// <summary>
        /// This method should be internal. No code should link directly a panel connector to a function.
        /// This relationship is managed in the function class itself.
        /// </summary>
        /// <param name="func"></param>
        internal void RemoveFunction(IFunction func)
        {
            // Other function types fall through and delete nothing.
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    DB.Db.Exec("delete from BUS_FUNCTION_CONNECTION where FN_ID = " + func.Id + " and PC_ID = " + Id);
                    break;
                case FunctionType.Power:
                    DB.Db.Exec("delete from POWER_CONNECTION where DEV_ID = " + func.Id + " and PC_ID = " + Id);
                    break;
            }
        }

        /// <summary>
        /// Indicate if the panel connector is connected to a given function.
        /// </summary>
        /// <param name="func">The function to check the connection.</param>
        /// <returns>True if connected; false otherwise.</returns>
        public bool IsConnectedTo(IFunction func)
        {
            // For a function type other than Bus or Power the query is incomplete after this
            // prefix.
            string sql = "Select PC.PC_ID from PANEL_CONNECTOR PC, ";
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    sql = sql + "BUS_FUNCTION_CONNECTION C where C.PC_ID = PC.PC_ID and C.FN_ID = " + func.Id;
                    break;
                case FunctionType.Power:
                    sql = sql + "POWER_CONNECTION C where C.PC_ID = PC.PC_ID and C.DEV_ID = " + func.Id;
                    break;
            }
            // Restricts the match to this connector, so the result is true only for a link between
            // this connector and func.
            sql = sql + " and PC.PC_ID = " + Id;

            return DB.Db.HasAny(sql);
        }


        /// <summary>
        /// Lists all bus connections.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<BusFunction> GetBusFunctions()
        {
            // Cached under a fixed key, so links added later through AddFunction are not seen by
            // this instance.
            return ((IWithModelCache)this).Cache.Get("GetBusFunctions", () =>
            {
                var connections = new List<BusFunction>(1);

                // Inactive functions (FN_ACTIVE = 0) are skipped; order is by device then function
                // order.
                string sql = "Select F.* from BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where PC_ID = " + Id + " and FC.FN_ID = F.FN_ID and FN_ACTIVE <> 0 order by DEV_ID, FN_ORDER";
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        var f = new BusFunction();
                        f.Load(rs);
                        connections.Add(f);
                        rs.MoveNext();
                    }
                }
                return connections;
            });
        }


        /// <summary>
        /// Lists power device linked to this connector. 
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<PowerDevice> GetPowerDevices(bool loadDomain = true)
        {
            // The cache key ignores loadDomain: the first call decides whether the devices carry a
            // loaded domain.
            return ((IWithModelCache)this).Cache.Get("GetPowerDevices", () =>
            {
                var connections = new List<PowerDevice>(1);

                string sql = "Select D.*, D.DEV_ID as FN_ID from POWER_CONNECTION C, POWER_DEVICE D, PANEL_CONNECTOR PC"
                + " where PC.PC_ID = " + Id + " and C.DEV_ID = D.DEV_ID and PC.DOM_ID = D.PDEV_PANEL and PC.PC_ID = C.PC_ID order by D.DOM_ID";
                using (var rs = DB.Db.Forward(sql, false))
                {
                    Domain domain = null;
                    // -1 forces a load on the first row.
                    int prevDomId = -1;
                    while (!rs.EOF)
                    {
                        if (loadDomain)
                        {
                            //Possible exchange of domains,
                            //do not load a new domain if current one identical.
                            int domId = rs.Int("DOM_ID", 0);
                            // Rows are sorted by DOM_ID, so each distinct domain is loaded once
                            // and shared by consecutive devices, e.g. rows with DOM_ID 3,3,5 load
                            // two domains.
                            if (prevDomId != domId)
                            {
                                prevDomId = domId;
                                domain = new Domain();
                                domain.LoadFromId(domId);
                            }
                        }

                        PowerDevice pow = new PowerDevice();
                        pow.Load(rs);
                        if (loadDomain)
                        {
                            pow.Domain = domain;
                        }
                        // Rows come from POWER_CONNECTION, so every returned device is linked to a
                        // connector.
                        pow.IsConnected = true;
                        connections.Add(pow);
                        rs.MoveNext();
                    }
                }
                return connections;
            });
        }

        /// <summary>
        /// Verify if the connector is connected with the powerDevice parameter.
        /// Return true if connected, false if not.
        /// </summary>
        /// <param name="pow"></param>
        /// <returns></returns>
        public bool HasPowerDevice(PowerDevice pow)
        {
            // Checks the link table directly, without the cache or the panel/domain match used by
            // GetPowerDevices.
            return DB.Db.HasAny("select DEV_ID from POWER_CONNECTION where PC_ID = " + Id + " and DEV_ID = " + pow.Id);
        }

        /// <summary>
        /// Makes a clone of this connector, reloaded from the database.
        /// </summary>
        /// <returns></returns>
        internal PanelConnector Clone()
        {
            PanelConnector clone = new PanelConnector();
            // The clone holds only what is stored for this Id, not unsaved changes to this
            // instance.
            clone.LoadFromId(this.Id);
            return clone;
        }

        /// <summary>
        /// Method used to copy a device, not a function.
        /// With connectors IDs set to 0 because the device have a new ID.
        /// </summary>
        /// <param name="dom">The (new) domain to link connectors in.</param>
        /// <returns></returns>
        internal PanelConnector Copy(Domain dom)
        {
            PanelConnector copy = new PanelConnector();
            copy.Name = Name;
            // The copy keeps Id 0, so Save inserts a new row under dom; dom must not be null.
            copy.Domain = dom;
            return copy;
        }
    }
}
