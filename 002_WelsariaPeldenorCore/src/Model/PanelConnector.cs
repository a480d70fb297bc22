/*
 * Represents a panel connector row of PANEL_CONNECTOR, which belongs to a domain and joins bus
 * functions and power devices to each other. Load fills the object from a recordset row, and Save
 * writes it back. AddFunction, RemoveFunction and IsConnectedTo work on BUS_FUNCTION_CONNECTION or
 * POWER_CONNECTION, chosen by the function's FunctionType. The list queries keep their results in
 * a per-instance model cache, so repeated calls on the same object do not query the database
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    public class PanelConnector : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// The id is the source of truth; m_domain is a lazily loaded copy that must match it or be
        /// null.
        /// </summary>
        int m_domainId;
        Domain m_domain;

        public int Id { get; private set; }

        public string InstKey => Id.ToString();

        public int DomainId
        {
            get { return m_domainId; }
            // Changing the id drops the cached Domain so the next Domain read reloads it;
            // assigning the same id keeps the cached object.
            internal set
            {
                if (m_domainId != value)
                {
                    m_domain = null;
                    m_domainId = value;
                }
            }
        }

        public Domain Domain {
            get
            {
                // Lazy load: the first read builds a Domain from m_domainId, and m_domainId is
                // then taken back from the loaded object.
                if (m_domain == null)
                {
                    // The getter hits the database, so the debugger is told that evaluating it may
                    // depend on other threads.
                    Debugger.NotifyOfCrossThreadDependency();
                    m_domain = new Domain();
                    m_domain.LoadFromId(m_domainId);
                    m_domainId = m_domain.Id;
                }
                return m_domain;
            }
            // Stores the object and takes its id, keeping the two fields in step without a reload.
            internal set
            {
                m_domain = value;
                m_domainId = m_domain.Id;
            }
        }

        public string Name { get; set; }

        public void Load(Recordset rs)
        {
            Id = rs.Int("PC_ID", 0);
            Name = rs.String("PC_NAME");

            // Goes through the DomainId setter, so a Domain cached from an earlier row is cleared
            // whenever the id changes.
            DomainId = rs.Int("DOM_ID", 0);
        }

        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("Select * from PANEL_CONNECTOR Where PC_ID = " + id.ToString(), true))
            {
                // An id with no row leaves every property unchanged.
                if (!rs.EOF)
                    Load(rs);
            }
        }

        public void Save()
        {
            using (DynaRecordset rs = DB.Db.Insert("Select * from PANEL_CONNECTOR Where PC_ID = " + Id.ToString(), "PC_ID"))
            {
                // No row for the current Id (for example 0 on a new connector) means a new row is
                // added; otherwise the existing row is updated.
                if (rs.EOF)
                    rs.AddNew();

                rs["DOM_ID"] = m_domainId;
                rs["PC_NAME"] = Name;

                rs.Update();
                // Reads PC_ID back after Update so a newly inserted connector gets the id the
                // database assigned.
                Id = rs.Int("PC_ID", 0);
            }
        }

        public void Delete()
        {
            // The delete runs inside a transaction; any exception rolls it back and is rethrown to
            // the caller.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeletePanelConnector(Id.ToString());
                DB.Db.CommitTrans();
            }
            catch (Exception )
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        internal void AddFunction(IFunction func)
        {
            DynaRecordset rs = null;
            try
            {
                switch (func.FunctionType)
                {
                    case FunctionType.Bus:
                        {
                            // "Where 1 = 0" opens an empty recordset only to add a row; bus links
                            // store the function id in FN_ID.
                            rs = DB.Db.InsertNoAutoIncrement("Select * from BUS_FUNCTION_CONNECTION Where 1 = 0");
                            rs.AddNew();
                            rs["FN_ID"] = func.Id;
                            break;
                        }
                    case FunctionType.Power:
                        {
                            // Power links store the device id in DEV_ID instead of FN_ID.
                            rs = DB.Db.InsertNoAutoIncrement("Select * from POWER_CONNECTION Where 1 = 0");
                            rs.AddNew();
                            rs["DEV_ID"] = func.Id;
                            break;
                        }
                }

                // This line is shared by both cases, so the connector must already be saved for Id
                // to be a real PC_ID.
                rs["PC_ID"] = Id;
                rs.Update();
            }
            finally
            {
                // The recordset is closed even when a column write or Update throws.
                if (rs != null)
                    rs.Close();
            }
        }

        internal void RemoveFunction(IFunction func)
        {
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    {
                        DB.Db.Exec("delete from BUS_FUNCTION_CONNECTION where FN_ID = " + func.Id.ToString() + " and PC_ID = " + Id.ToString());
                        break;
                    }
                case FunctionType.Power:
                    {
                        DB.Db.Exec("delete from POWER_CONNECTION where DEV_ID = " + func.Id.ToString() + " and PC_ID = " + Id.ToString());
                        break;
                    }
            }
        }

        public bool IsConnectedTo(IFunction func)
        {
            // The query is built in parts: the join table comes from the function type, and the
            // PC_ID filter is appended last.
            string q = "Select PC.PC_ID from PANEL_CONNECTOR PC, ";
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    {
                        q += "BUS_FUNCTION_CONNECTION C where C.PC_ID = PC.PC_ID and C.FN_ID = " + func.Id.ToString();
                        break;
                    }
                case FunctionType.Power:
                    {
                        q += "POWER_CONNECTION C where C.PC_ID = PC.PC_ID and C.DEV_ID = " + func.Id.ToString();
                        break;
                    }
            }
            q += " and PC.PC_ID = " + Id.ToString();
            return DB.Db.HasAny(q);
        }

        public IReadOnlyCollection<BusFunction> GetBusFunctions()
        {
            // The result is cached under a fixed key for this instance's lifetime, so later calls
            // return the same list.
            return ((IWithModelCache)this).Cache.Get("GetBusFunctions", () =>
              {
                  var result = new List<BusFunction>(1);

                  // Rows come out ordered by DEV_ID, then FN_ORDER, so the functions of one device
                  // stay together in their own order.
                  string q = "Select F.* from BUS_FUNCTION_CONNECTION FC, BUS_FUNCTION F where PC_ID = " + Id.ToString() + " and FC.FN_ID = F.FN_ID order by DEV_ID, FN_ORDER";
                  using (var rs = DB.Db.Forward(q, false))
                  {
                      while (!rs.EOF)
                      {
                          var func = new BusFunction();
                          func.Load(rs);
                          result.Add(func);
                          rs.MoveNext();
                      }
                  }

                  return result;
              });
        }

        public IReadOnlyCollection<PowerDevice> GetPowerDevices(bool loadDomain = true)
        {
            return ((IWithModelCache)this).Cache.Get("GetPowerDevices", () =>
              {
                  var result = new List<PowerDevice>(1);

                  // Only devices whose PDEV_PANEL equals this connector's domain are returned,
                  // ordered by D.DOM_ID. DEV_ID is also exposed as FN_ID for the function part of
                  // PowerDevice.Load.
                  string q = "Select D.*, D.DEV_ID as FN_ID from POWER_CONNECTION C, POWER_DEVICE D, PANEL_CONNECTOR PC where PC.PC_ID = " + Id.ToString() + " and C.DEV_ID = D.DEV_ID and PC.DOM_ID = D.PDEV_PANEL and PC.PC_ID = C.PC_ID order by D.DOM_ID";
                  using (var rs = DB.Db.Forward(q, false))
                  {
                      // Because rows are sorted by DOM_ID, one Domain is loaded per run of equal
                      // ids and shared by those devices. For example, DOM_IDs 3,3,5 give two
                      // loads.
                      Domain domain = null;
                      int curDomId = -1;
                      while (!rs.EOF)
                      {
                          if (loadDomain)
                          {
                              if (curDomId != rs.Int("DOM_ID", 0))
                              {
                                  curDomId = rs.Int("DOM_ID", 0);
                                  domain = new Domain();
                                  domain.LoadFromId(curDomId);
                              }
                          }

                          var dev = new PowerDevice();
                          dev.Load(rs);
                          if (loadDomain)
                              dev.Domain = domain;
                          // Every device found here is reached through a connection, so it is
                          // marked connected without another query.
                          dev.IsConnected = true;
                          result.Add(dev);
                          rs.MoveNext();
                      }
                  }

                  return result;
              });
        }

        public bool HasPowerDevice(PowerDevice pow)
        {
            return DB.Db.HasAny("select DEV_ID from POWER_CONNECTION where PC_ID = " + Id.ToString() + " and DEV_ID = " + pow.Id.ToString());
        }

        /// <summary>
        /// Clone reads a fresh copy of this connector's saved row; Copy builds an unsaved connector
        /// with Id 0 and the same name under another domain.
        /// </summary>
        internal PanelConnector Clone()
        {
            var result = new PanelConnector();
            result.LoadFromId(Id);
            return result;
        }

        internal PanelConnector Copy(Domain dom)
        {
            var result = new PanelConnector();
            result.Name = Name;
            result.Domain = dom;
            return result;
        }

        IModelCache m_cache;
        /// <summary>
        /// The cache is created on first use and lives as long as this connector object.
        /// </summary>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                if (m_cache == null)
                    m_cache = ModelCacheExtensions.NewInstance();
                return m_cache;
            }
        }
    }
}
