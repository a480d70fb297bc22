/*
 * Adapts PowerDevice to the same activation interfaces that bus devices use. A power device serves
 * as its own function source. It has no parameters, attributes, sections or instructions, so those
 * members return empty results or do nothing. Datapoints are the one stored part: they live in
 * POWER_DEVICE_DATAPOINT, keyed by the device's own Id. PowerFunctionAdapter always reports itself
 * active and ignores SetActive.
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
    internal class PowerDeviceAdapter : IActivableDevice
    {
        private readonly PowerDevice m_device;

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


        public PowerDeviceAdapter(PowerDevice device)
        {
            m_device = device;
        }

        public IEnumerable<IActivableFunction> GetAllFunctions()
        {
            // Each item GetFunctions returns is cast to PowerDevice, which is a precondition: any
            // other type throws InvalidCastException while the sequence is enumerated, and Select
            // is lazy, so that happens then and not here.
            return m_device.GetFunctions().Select(f => new PowerFunctionAdapter((PowerDevice)f));
        }

        public IEnumerable<BusParameter> GetAllParameters()
        {
            // Power devices expose no bus parameters, so callers always get an empty sequence,
            // never null.
            return Enumerable.Empty<BusParameter>();
        }

        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            return Enumerable.Empty<BusAttribute>();
        }

        public Recordset GetActiveSections()
        {
            // DB.EmptyRecordset stands in for a query result, so callers can read it the same way
            // as a bus device's recordset.
            return DB.EmptyRecordset;
        }

        /// <summary>
        /// The insert and delete methods for sections and instructions do nothing, so the matching
        /// readers stay empty.
        /// </summary>
        public void InsertSection(string id)
        {
        }

        public void DeleteSections()
        {
        }

        public Recordset GetActiveFunctionSections()
        {
            return DB.EmptyRecordset;
        }

        public void InsertFunctionSection(int funcId, string sectionId)
        {
        }

        public Recordset GetActiveInstructions()
        {
            return DB.EmptyRecordset;
        }

        public void InsertInstruction(string instrId)
        {
        }

        public void DeleteInstructions()
        {
        }

        public Recordset GetActiveFunctionInstructions()
        {
            return DB.EmptyRecordset;
        }

        public void InsertFunctionInstruction(int funcId, string instrId)
        {
        }

        public IEnumerable<System.Tuple<string, string>> GetActiveDatapoints()
        {
            var res = new List<System.Tuple<string, string>>();
            // The device Id is matched against the FN_ID column, as InsertDatapoint writes it.
            // Each DP_ID is paired with the Id of the product's first channel, so First throws
            // when a row exists but the product has no channels; with no rows, Channels is never
            // read.
            var sql =
                $"select DP_ID from POWER_DEVICE_DATAPOINT where FN_ID = {m_device.Id}";
            DB.Db.Iterate(sql,
                rs => { res.Add(new System.Tuple<string, string>(m_device.Product.Channels.First().Id, rs.String("DP_ID"))); });

            return res;
        }

        public void InsertDatapoint(int funcId, string dpId)
        {
            // The funcId argument is ignored and m_device.Id is written as FN_ID, so every
            // datapoint of a power device is stored under the device itself.
            var sql = "insert into POWER_DEVICE_DATAPOINT (" +
                      "FN_ID, " +
                      $"DP_ID) values (" +
                      $"{m_device.Id}, " +
                      $"{DB.Db.Str(dpId)})";
            DB.Db.Exec(sql);
        }

        public void DeleteDatapoints()
        {
            // Removes all datapoint rows for this device, matching how InsertDatapoint keys them.
            var sql = $"delete from POWER_DEVICE_DATAPOINT where FN_ID = {m_device.Id}";
            DB.Db.Exec(sql);
        }

        /// <summary>
        /// Power devices have no group address handling here, so deactivation leaves GROUP_ADDRESS
        /// unchanged.
        /// </summary>
        public void UpdateDeactivatedGroupAddresses(int funcId, string dpId)
        {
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

        public void LoadFromId(int id)
        {
            m_device.LoadFromId(id);
        }
    }

    /// <summary>
    /// Wraps a PowerDevice that plays the part of a function, so attribute, widget group and
    /// loading calls reach the device itself.
    /// </summary>
    internal class PowerFunctionAdapter : IActivableFunction
    {
        private readonly PowerDevice m_function;

        public int Id
        {
            get { return m_function.Id; }
        }

        public IFunction Function
        {
            get { return m_function; }
        }

        public bool IsActive
        {
            // Always true, and SetActive below is empty, so a power function can never be
            // deactivated through this interface.
            get { return true; }
        }

        public void SetActive(bool active) { }

        public Channel Channel
        {
            get { return m_function.Channel; }
        }


        public PowerFunctionAdapter(PowerDevice function)
        {
            m_function = function;
        }

        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            return m_function.GetAttributes(activeOnly);
        }

        public IReadOnlyCollection<WidgetGroup> WidgetGroups
        {
            get { return m_function.WidgetGroups; }
        }

        public WidgetGroupItemType ItemType
        {
            get { return m_function.ItemType; }
        }

        public IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = 0,
            bool activeOnly = true)
        {
            return m_function.GetSelectedWidgetGroups(svType, activeOnly);
        }

        public ProductWidgetGroup GetProductWidgetGroup(string wgId)
        {
            return m_function.GetProductWidgetGroup(wgId);
        }

        public void LoadFromId(int id)
        {
            m_function.LoadFromId(id);
        }
    }
}
