/*
 * Lets design code treat a BusDevice as an IActivableDevice. Product, Id, Installation,
 * attributes, parameters, widget groups and loading are passed straight to the wrapped device. The
 * rest reads and writes rows in the section, instruction and datapoint tables and in
 * GROUP_ADDRESS. Device-level rows are keyed by the device Id. Function-level rows are keyed by
 * FN_ID and tied back to the device through BUS_FUNCTION.DEV_ID. The Delete methods clear both
 * levels, so a caller can wipe a device's selections and insert them again.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    internal class BusDeviceAdapter : IActivableDevice
    {
        private readonly BusDevice m_device;

        public Product Product
        {
            get { return m_device.Product; }
        }

        public int Id
        {
            get { return m_device.Id; }
        }

        public Installation Installation
        {
            get { return m_device.Installation; }
        }


        /// <summary>
        /// Only the reference is stored, and every member reads through it when called, so later
        /// changes to the device show up in the adapter.
        /// </summary>
        public BusDeviceAdapter(BusDevice device)
        {
            m_device = device;
        }

        public IEnumerable<IActivableFunction> GetAllFunctions()
        {
            // Select is lazy, so each enumeration calls GetAllFunctions on the device again and
            // builds fresh BusFunctionAdapter objects; identity is not kept between passes.
            return m_device.GetAllFunctions().Select(f => new BusFunctionAdapter(f));
        }

        public IEnumerable<BusParameter> GetAllParameters()
        {
            // GetAttributes forwards the caller's flag, but this always passes false to
            // GetParameters, whatever the caller expects.
            return m_device.GetParameters(false);
        }

        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            return m_device.GetAttributes(activeOnly);
        }

        public Recordset GetActiveSections()
        {
            // Returns the recordset from DB.Db.Forward open and unread, with one SECT_ID row per
            // section stored for this device; the caller must read and close it.
            var sql =
                $"select SECT_ID from BUS_DEVICE_SECTION where DEV_ID = {m_device.Id}";
            return DB.Db.Forward(sql, false);
        }

        public void InsertSection(string id)
        {
            // The section id goes through DB.Db.Str before it is placed in the SQL text, while the
            // device Id is an int and is written directly.
            var sql = $"insert into BUS_DEVICE_SECTION (" +
                      $"DEV_ID, " +
                      $"SECT_ID) values (" +
                      $"{m_device.Id}, " +
                      $"{DB.Db.Str(id)})";
            DB.Db.Exec(sql);
        }

        public void DeleteSections()
        {
            // Device sections go first, then the sections of every function whose BUS_FUNCTION row
            // has this DEV_ID, so after the call neither level holds a section for the device.
            var sql = $"delete from BUS_DEVICE_SECTION where DEV_ID = {m_device.Id}";
            DB.Db.Exec(sql);
            sql = $"delete from BUS_FUNCTION_SECTION where FN_ID in (select FN_ID from BUS_FUNCTION where DEV_ID = {m_device.Id})";
            DB.Db.Exec(sql);
        }

        public Recordset GetActiveFunctionSections()
        {
            // The join through BUS_FUNCTION limits rows to this device's functions and returns
            // FN_DEVID instead of the numeric FN_ID, so callers get each function's id string
            // paired with a section id.
            var sql = "select FN_DEVID, SECT_ID" +
                      " from BUS_FUNCTION_SECTION S, BUS_FUNCTION F" +
                      $" where S.FN_ID = F.FN_ID and F.DEV_ID = {m_device.Id}";
            return DB.Db.Forward(sql, false);
        }

        public void InsertFunctionSection(int funcId, string sectionId)
        {
            var sql = $"insert into BUS_FUNCTION_SECTION (" +
                      $"FN_ID, " +
                      $"SECT_ID) values (" +
                      $"{funcId}, " +
                      $"{DB.Db.Str(sectionId)})";
            DB.Db.Exec(sql);
        }

        public Recordset GetActiveInstructions()
        {
            var sql =
                $"select INSTR_ID from BUS_DEVICE_INSTRUCTION where DEV_ID = {m_device.Id}";
            return DB.Db.Forward(sql, false);
        }

        public void InsertInstruction(string instrId)
        {
            // Same pattern as InsertSection, with instruction ids stored against the device Id.
            var sql = $"insert into BUS_DEVICE_INSTRUCTION (" +
                      $"DEV_ID, " +
                      $"INSTR_ID) values (" +
                      $"{m_device.Id}, " +
                      $"{DB.Db.Str(instrId)})";
            DB.Db.Exec(sql);
        }

        public void DeleteInstructions()
        {
            // Mirrors DeleteSections: device instructions first, then the instructions of all
            // functions belonging to this device.
            var sql = $"delete from BUS_DEVICE_INSTRUCTION where DEV_ID = {m_device.Id}";
            DB.Db.Exec(sql);
            sql = $"delete from BUS_FUNCTION_INSTRUCTION where FN_ID in (select FN_ID from BUS_FUNCTION where DEV_ID = {m_device.Id})";
            DB.Db.Exec(sql);
        }

        public Recordset GetActiveFunctionInstructions()
        {
            var sql = "select FN_DEVID, INSTR_ID" +
                      " from BUS_FUNCTION_INSTRUCTION I, BUS_FUNCTION F" +
                      $" where I.FN_ID = F.FN_ID and F.DEV_ID = {m_device.Id}";
            return DB.Db.Forward(sql, false);
        }

        public void InsertFunctionInstruction(int funcId, string instrId)
        {
            var sql = $"insert into BUS_FUNCTION_INSTRUCTION (" +
                      $"FN_ID, " +
                      $"INSTR_ID) values (" +
                      $"{funcId}, " +
                      $"{DB.Db.Str(instrId)})";
            DB.Db.Exec(sql);
        }

        public IEnumerable<System.Tuple<string, string>> GetActiveDatapoints()
        {
            var res = new List<System.Tuple<string, string>>();
            // Unlike the section and instruction readers, the rows are copied into a list at once,
            // so the caller gets a finished collection of (FN_DEVID, DP_ID) pairs and no open
            // recordset.
            var sql =
                $"select FN_DEVID, DP_ID from DATAPOINT DP, BUS_FUNCTION F where DP.FN_ID = F.FN_ID and F.DEV_ID = {m_device.Id}";
            DB.Db.Iterate(sql, 
                rs =>
                {
                    res.Add(new System.Tuple<string, string>(rs.String("FN_DEVID"), rs.String("DP_ID")));
                });

            return res;
        }

        public void InsertDatapoint(int funcId, string dpId)
        {
            // Rows are keyed by function id only; the device link comes from BUS_FUNCTION, which
            // DeleteDatapoints relies on.
            var sql = "insert into DATAPOINT (" +
                      "FN_ID, " +
                      "DP_ID) values (" +
                      $"{funcId}, " +
                      $"{DB.Db.Str(dpId)})";
            DB.Db.Exec(sql);
        }

        public void DeleteDatapoints()
        {
            var sql = $"delete from DATAPOINT where FN_ID in (select FN_ID from BUS_FUNCTION where DEV_ID = {m_device.Id})";
            DB.Db.Exec(sql);
        }

        /// <summary>
        /// The two statements cover disjoint rows: GA_CONFIGURED = 0 rows for this function and
        /// datapoint are deleted, and rows with any other value are kept and get GA_REMOVABLE = 1.
        /// Each matching row is therefore either removed or flagged, never both.
        /// </summary>
        public void UpdateDeactivatedGroupAddresses(int funcId, string dpId)
        {
            // Delete all non configured GAs.
            var sql = $"delete from GROUP_ADDRESS where FN_ID = {funcId} and DP_ID = {DB.Db.Str(dpId)} and GA_CONFIGURED = 0";
            DB.Db.Exec(sql);

            // Set all (configured) GAs to removable.
            sql = "update GROUP_ADDRESS" +
                  " set GA_REMOVABLE = 1" +
                  $" where FN_ID = {funcId} and DP_ID = {DB.Db.Str(dpId)} and GA_CONFIGURED <> 0";
            DB.Db.Exec(sql);
        }

        public IReadOnlyCollection<WidgetGroup> WidgetGroups
        {
            get { return m_device.WidgetGroups; }
        }

        public WidgetGroupItemType ItemType
        {
            get { return m_device.ItemType; }
        }

        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = 0, bool activeOnly = true)
        {
            return m_device.GetSelectedWidgetGroups(svType, activeOnly);
        }

        public ProductWidgetGroup GetProductWidgetGroup(string wgId)
        {
            return m_device.GetProductWidgetGroup(wgId);
        }

        /// <summary>
        /// Reloads the wrapped device in place, so the adapter then reflects the device with the
        /// given id.
        /// </summary>
        public void LoadFromId(int id)
        {
            m_device.LoadFromId(id);
        }
    }


}
