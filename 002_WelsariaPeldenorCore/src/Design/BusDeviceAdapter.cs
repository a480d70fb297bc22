using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// BusDevice adapter class (implements IActivableDevice interface)
    /// </summary>
    class BusDeviceAdapter : IActivableDevice, IWithWidgetGroups
    {
        /// <summary>
        /// The BusDevice.
        /// </summary>
        private BusDevice m_device = null;

        /// <summary>
        /// IProduct of the BusDevice.
        /// </summary>
        public Product Product
        {
            get { return m_device.Product; }
        }

        /// <summary>
        /// Get the BusDevice id.
        /// </summary>
        public int Id
        {
            get { return m_device.Id; }
        }

        /// <summary>
        /// Get the BusDevice related Installation
        /// </summary>
        public Installation Installation
        {
            get { return m_device.Installation; }
        }

        /// <summary>
        /// Create a new BusDeviceAdapter around a BusDevice.
        /// </summary>
        /// <param name="device">The BusDevice.</param>
        public BusDeviceAdapter(BusDevice device)
        {
            // Every member reads through this device, so a null device makes each member throw a
            // NullReferenceException on first use rather than here.
            m_device = device;
        }

        /// <summary>
        /// Gets all the sub devices (functions) of the current BusDevice
        /// </summary>
        /// <returns>Enumerator of all the IActivableFunction</returns>
        public IEnumerable<IActivableFunction> GetAllFunctions()
        {
            // Convert enumerable of BusFunction to enumerable of BusFunctionAdapter
            return m_device.GetAllFunctions().Select(f => new BusFunctionAdapter(f));
        }

        /// <summary>
        /// Gets all the BusParameter of the device
        /// </summary>
        /// <returns>Enumerator of all the BusParameter</returns>
        public IEnumerable<BusParameter> GetAllParameters()
        {
            // The flag is fixed to false here, while the attribute getters let the caller choose
            // it.
            return m_device.GetParameters(false);
        }

        /// <summary>
        /// Gets the bus device attributes (inactive ones included when activeOnly is false)
        /// </summary>
        /// <returns>Collection of attributes.</returns>
        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            return m_device.GetAttributes(activeOnly);
        }

        /// <summary>
        /// Gets the active bus device's sections
        /// </summary>
        /// <returns>Recordset of active sections</returns>
        public Recordset GetActiveSections()
        {
            // Returns one SECT_ID row for each section stored against this device id.
            // Function-level sections come from GetActiveFunctionSections instead.
            return Db.Forward("select SECT_ID from BUS_DEVICE_SECTION where DEV_ID = " + m_device.Id, false);
        }

        /// <summary>
        /// Inserts a section (to be activated)
        /// </summary>
        /// <param name="id">id of the section</param>
        public void InsertSection(string id)
        {
            // No existing-row check is made, so inserting the same id twice depends on the table's
            // own constraints.
            Db.Exec("insert into BUS_DEVICE_SECTION (DEV_ID, SECT_ID) values (" + m_device.Id + ", " + Db.Str(id) + ")");
        }

        /// <summary>
        /// Deletes the sections (to be deactivated)
        /// </summary>
        public void DeleteSections()
        {
            // Device sections and the sections of all this device's functions are cleared
            // together. There is no separate function-level delete, so DeleteSections is also the
            // only way to reset function sections.
            Db.Exec("delete from BUS_DEVICE_SECTION where DEV_ID = " + m_device.Id);
            // Function rows are found through BUS_FUNCTION.DEV_ID. A function whose row is already
            // gone keeps its section rows.
            Db.Exec("delete from BUS_FUNCTION_SECTION where FN_ID in (select FN_ID from BUS_FUNCTION where DEV_ID = " + m_device.Id + ")");
        }

        /// <summary>
        /// Gets the active function sections.
        /// </summary>
        /// <returns>Recordset with all the active function sections</returns>
        public Recordset GetActiveFunctionSections()
        {
            // Rows carry FN_DEVID rather than FN_ID. Callers therefore match on the function's
            // device-level id, while InsertFunctionSection takes the FN_ID.
            return Db.Forward("select FN_DEVID, SECT_ID from BUS_FUNCTION_SECTION S, BUS_FUNCTION F where S.FN_ID = F.FN_ID and F.DEV_ID = " + m_device.Id, false);
        }

        /// <summary>
        /// Inserts a function section (to be activated).
        /// </summary>
        /// <param name="funcId">Id of the function.</param>
        /// <param name="sectionId">Id of the section.</param>
        public void InsertFunctionSection(int funcId, string sectionId)
        {
            // funcId is the BUS_FUNCTION FN_ID, not the FN_DEVID returned by
            // GetActiveFunctionSections.
            Db.Exec("insert into BUS_FUNCTION_SECTION (FN_ID, SECT_ID) values (" + funcId + ", " + Db.Str(sectionId) + ")");
        }

        /// <summary>
        /// Gets the active bus device's instructions.
        /// </summary>
        /// <returns>Recordset of all the active instructions</returns>
        public Recordset GetActiveInstructions()
        {
            // Function-level instructions are read separately by GetActiveFunctionInstructions.
            return Db.Forward("select INSTR_ID from BUS_DEVICE_INSTRUCTION where DEV_ID = " + m_device.Id, false);
        }

        /// <summary>
        /// Inserts an instruction (to be activated).
        /// </summary>
        /// <param name="instrId">Id of the instr (to be activated).</param>
        public void InsertInstruction(string instrId)
        {
            Db.Exec("insert into BUS_DEVICE_INSTRUCTION (DEV_ID, INSTR_ID) values (" + m_device.Id + ", " + Db.Str(instrId) + ")");
        }

        /// <summary>
        /// Deletes the instructions
        /// </summary>
        public void DeleteInstructions()
        {
            // Like DeleteSections, this clears both device rows and the rows of every function of
            // the device.
            Db.Exec("delete from BUS_DEVICE_INSTRUCTION where DEV_ID = " + m_device.Id);
            Db.Exec("delete from BUS_FUNCTION_INSTRUCTION where FN_ID in (select FN_ID from BUS_FUNCTION where DEV_ID = " + m_device.Id + ")");
        }

        /// <summary>
        /// Gets the active function instructions.
        /// </summary>
        /// <returns>Recordset with all the active function instructions</returns>
        public Recordset GetActiveFunctionInstructions()
        {
            // As with sections, the first column is FN_DEVID, while inserts take FN_ID.
            return Db.Forward("select FN_DEVID, INSTR_ID from BUS_FUNCTION_INSTRUCTION I, BUS_FUNCTION F where I.FN_ID = F.FN_ID and F.DEV_ID = " + m_device.Id, false);
        }

        /// <summary>
        /// Inserts a function instruction (to be activated).
        /// </summary>
        /// <param name="funcId">Id of the function.</param>
        /// <param name="instrId">Id of the instruction.</param>
        public void InsertFunctionInstruction(int funcId, string instrId)
        {
            Db.Exec("insert into BUS_FUNCTION_INSTRUCTION (FN_ID, INSTR_ID) values (" + funcId + ", " + Db.Str(instrId) + ")");
        }

        /// <summary>
        /// Gets the active bus device datapoints.
        /// </summary>
        /// <returns>Set of datapoints</returns>
        public IEnumerable<Tuple<string, string>> GetActiveDatapoints()
        {
            List<Tuple<string, string>> res = new List<Tuple<string, string>>();
            // Datapoints have no device column. They are reached through the function's DEV_ID, so
            // a device with no functions yields an empty list.
            Db.Iterate("select FN_DEVID, DP_ID from DATAPOINT DP, BUS_FUNCTION F where DP.FN_ID = F.FN_ID and F.DEV_ID = " + m_device.Id, (rs) =>
            {
                // Tuple order is (FN_DEVID, DP_ID), the same order PowerDeviceAdapter uses with a
                // channel id in first place.
                res.Add(new Tuple<string, string>(rs.String("FN_DEVID"), rs.String("DP_ID")));
            });

            // The list is filled before returning, so enumerating the result later runs no further
            // query.
            return res;
        }

        /// <summary>
        /// Inserts a datapoint (to be activated).
        /// </summary>
        /// <param name="funcId">Id of the function.</param>
        /// <param name="dpId">Id of the datapoint (to be activated).</param>
        public void InsertDatapoint(int funcId, string dpId)
        {
            // funcId is the FN_ID, so the row is found again through BUS_FUNCTION.DEV_ID in the
            // queries above.
            Db.Exec("insert into DATAPOINT (FN_ID, DP_ID) values (" + funcId + ", " + Db.Str(dpId) + ")");
        }

        /// <summary>
        /// Deletes the datapoints (of every function contained in the bus device).
        /// </summary>
        public void DeleteDatapoints()
        {
            Db.Exec("delete from DATAPOINT where FN_ID in (select FN_ID from BUS_FUNCTION where DEV_ID = " + m_device.Id + ")");
        }

        /// <summary>
        /// Updates the group addresses linked to a datapoint.
        /// </summary>
        /// <param name="funcId">Function id.</param>
        /// <param name="dpId">Datapoint id.</param>
        public void UpdateDeactivatedGroupAddresses(int funcId, string dpId)
        {
            // Only addresses that are neither configured nor forced are dropped outright.
            Db.Exec("delete from GROUP_ADDRESS where FN_ID = " + funcId + " and DP_ID = " + Db.Str(dpId) + " and GA_CONFIGURED = 0 and GA_FORCED = 0");
            // Whatever remains for this datapoint, meaning configured or forced addresses, is kept
            // and only marked removable. The delete does not test GA_REMOVABLE, so the two
            // statements give the same result in either order.
            Db.Exec("update GROUP_ADDRESS set GA_REMOVABLE = 1 where FN_ID = " + funcId + " and DP_ID = " + Db.Str(dpId));
        }

        #region IWithWidgetGroups implementation

        /// <summary>
        /// Product widget group tab (or null).
        /// </summary>
        public IReadOnlyCollection<WidgetGroup> WidgetGroups
        {
            get { return m_device.WidgetGroups; }
        }

        /// <summary>
        /// defines this item type as a Product or Instance
        /// </summary>
        public WidgetGroupItemType ItemType
        {
            get { return m_device.ItemType; }
        }

        /// <summary>
        /// Gets selected widget groups.
        /// </summary>
        /// <param name="svType">
        /// If NA, all widgets are included, or else only those filtered by SupervisionType.
        /// Read Control includes also No Supervision.
        /// </param>
        /// <returns></returns>
        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = SupervisionType.None, bool activeOnly = true)
        {
            return m_device.GetSelectedWidgetGroups(svType, activeOnly);
        }

        /// <summary>
        /// Gets a widgetGroup
        /// </summary>
        /// <param name="wgId"></param>
        /// <returns></returns>
        public ProductWidgetGroup GetProductWidgetGroup(string wgId)
        {
            return m_device.GetProductWidgetGroup(wgId);
        }

        #endregion

        /// <summary>
        /// Loads a BusDevice from its function ID instead of its device ID.
        /// The only available id for the design (the design does not know about devices)
        /// </summary>
        /// <param name="id">Function id.</param>
        public void LoadFromId(int id)
        {
            // The wrapped device is reloaded in place, so every member of this adapter reflects
            // the newly loaded device afterwards.
            m_device.LoadFromId(id);
        }
    }
}
