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
    /// PowerDevice adapter class (implements IActivableDevice interface)
    /// </summary>
    class PowerDeviceAdapter : IActivableDevice, IWithWidgetGroups
    {
        /// <summary>
        /// The PowerDevice.
        /// </summary>
        private PowerDevice m_device = null;

        /// <summary>
        /// IProduct of the PowerDevice.
        /// </summary>
        public Product Product
        {
            get { return m_device.Product; }
        }

        /// <summary>
        /// Get the PowerDevice id.
        /// </summary>
        public int Id
        {
            get { return m_device.Id; }
        }

        /// <summary>
        /// Get the PowerDevice related Installation
        /// </summary>
        public Installation Installation
        {
            get { return m_device.Installation; }
        }

        /// <summary>
        /// Create a new PowerDeviceAdapter around a PowerDevice.
        /// </summary>
        /// <param name="device">The PowerDevice.</param>
        public PowerDeviceAdapter(PowerDevice device)
        {
            // GetAllFunctions casts every function of the device to PowerDevice. Select is lazy,
            // so a function of another type throws InvalidCastException only when the result is
            // enumerated. Sections and instructions are no-ops for this type, but datapoints are
            // stored.
            m_device = device;
        }

        /// <summary>
        /// Gets all the sub devices (functions) of the current PowerDevice
        /// </summary>
        /// <returns>Enumerator of all the IActivableFunction</returns>
        public IEnumerable<IActivableFunction> GetAllFunctions()
        {
            // Convert enumerable of functions to enumerable of PowerFunctionAdapter
            return m_device.GetFunctions().Select(f => new PowerFunctionAdapter((PowerDevice)f));
        }

        /// <summary>
        /// Gets all the BusParameter of the device
        /// </summary>
        /// <returns>Enumerator of all the BusParameter</returns>
        public IEnumerable<BusParameter> GetAllParameters()
        {
            // None power devices don't have parameters
            return Enumerable.Empty<BusParameter>();
        }

        /// <summary>
        /// Gets all the device attributes
        /// </summary>
        /// <returns>Collection of attributes.</returns>
        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            // None power devices don't have attributes
            return Enumerable.Empty<BusAttribute>();
        }

        /// <summary>
        /// Gets the active device's sections
        /// </summary>
        /// <returns>Recordset of active sections</returns>
        public Recordset GetActiveSections()
        {
            // None power devices don't have sections
            return DB.EmptyRecordset;
        }

        /// <summary>
        /// Inserts a section (to be activated)
        /// </summary>
        /// <param name="id">id of the section</param>
        public void InsertSection(string id)
        {
            // None power devices don't have sections
        }

        /// <summary>
        /// Deletes the sections (to be deactivated)
        /// </summary>
        public void DeleteSections()
        {
            // None power devices don't have sections
        }

        /// <summary>
        /// Gets the active function sections.
        /// </summary>
        /// <returns>Recordset with all the active function sections</returns>
        public Recordset GetActiveFunctionSections()
        {
            // None power devices don't have sections
            return DB.EmptyRecordset;
        }

        /// <summary>
        /// Inserts a function section (to be activated).
        /// </summary>
        /// <param name="funcId">Id of the function.</param>
        /// <param name="sectionId">Id of the section.</param>
        public void InsertFunctionSection(int funcId, string sectionId)
        {
            // None power devices don't have sections
        }

        /// <summary>
        /// Gets the active device's instructions.
        /// </summary>
        /// <returns>Recordset of all the active instructions</returns>
        public Recordset GetActiveInstructions()
        {
            // None power devices don't have instructions
            return DB.EmptyRecordset;
        }

        /// <summary>
        /// Inserts an instruction (to be activated).
        /// </summary>
        /// <param name="instrId">Id of the instr (to be activated).</param>
        public void InsertInstruction(string instrId)
        {
            // None power devices don't have instructions
        }

        /// <summary>
        /// Deletes the instructions
        /// </summary>
        public void DeleteInstructions()
        {
            // None power devices don't have instructions
        }

        /// <summary>
        /// Gets the active function instructions.
        /// </summary>
        /// <returns>Recordset with all the active function instructions</returns>
        public Recordset GetActiveFunctionInstructions()
        {
            // None power devices don't have instructions
            return DB.EmptyRecordset;
        }

        /// <summary>
        /// Inserts a function instruction (to be activated).
        /// </summary>
        /// <param name="funcId">Id of the function.</param>
        /// <param name="instrId">Id of the instruction.</param>
        public void InsertFunctionInstruction(int funcId, string instrId)
        {
            // None power devices don't have instructions
        }

        /// <summary>
        /// Gets the active device datapoints.
        /// </summary>
        /// <returns>Set of datapoints</returns>
        public IEnumerable<Tuple<string, string>> GetActiveDatapoints()
        {
            // The device id is stored in the FN_ID column. The device has no separate function
            // rows here.
            List<Tuple<string, string>> res = new List<Tuple<string, string>>();
            Db.Iterate("select DP_ID from POWER_DEVICE_DATAPOINT where FN_ID = " + m_device.Id, (rs) =>
            {
                // The first element is the product's first channel id, not a function id, so all
                // datapoints report under that channel. First() throws if the product has no
                // channels, but only when at least one row exists.
                res.Add(new Tuple<string, string>(m_device.Product.Channels.First().Id, rs.String("DP_ID")));
            });
            // The list is filled before returning, so later enumeration runs no query.
            return res;
        }

        /// <summary>
        /// Inserts a datapoint (to be activated).
        /// </summary>
        /// <param name="funcId">Id of the function.</param>
        /// <param name="dpId">Id of the datapoint (to be activated).</param>
        public void InsertDatapoint(int funcId, string dpId)
        {
            // funcId is ignored and the device id is written instead, which keeps inserts matching
            // the read and delete queries keyed on m_device.Id.
            Db.Exec("insert into POWER_DEVICE_DATAPOINT (FN_ID, DP_ID) values (" + m_device.Id + ", " + Db.Str(dpId) + ")");
        }

        /// <summary>
        /// Deletes the datapoints of the device.
        /// </summary>
        public void DeleteDatapoints()
        {
            // Keyed the same way as the insert and the read, on the device id in FN_ID.
            Db.Exec("delete from POWER_DEVICE_DATAPOINT where FN_ID = " + m_device.Id);
        }

        // Unused : Updates the group addresses linked to a datapoint.
        public void UpdateDeactivatedGroupAddresses(int funcId, string dpId)
        {
            // None power devices don't have group addresses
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
        /// Loads a PowerDevice from its function ID.
        /// </summary>
        /// <param name="id">Function id.</param>
        public void LoadFromId(int id)
        {
            m_device.LoadFromId(id);
        }
    }
}
