using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// PowerDevice function adapter class (implements IActivableFunction interface)
    /// </summary>
    class PowerFunctionAdapter : IActivableFunction, IWithWidgetGroups
    {
        /// <summary>
        /// The PowerDevice acting as function.
        /// </summary>
        private PowerDevice m_function = null;

        /// <summary>
        /// Id of the function
        /// </summary>
        public int Id
        {
            get { return m_function.Id; }
        }

        /// <summary>
        /// The PowerDevice as IFunction.
        /// </summary>
        public IFunction Function
        {
            get { return m_function; }
        }

        /// <summary>
        /// Indicates if the function is active.
        /// Note : "None power devices" don't have function state attribute (Are always active.)
        /// </summary>
        public bool IsActive
        {
            // SetActive is a no-op, so IsActive stays true even after SetActive(false).
            get { return true; }
        }

        /// <summary>
        /// Sets the function active state.
        /// Note : "None power devices" don't have function state attribute (Are always active.)
        /// </summary>
        /// <param name="active"></param>
        public void SetActive(bool active)
        {
            // None power devices don't have function state attribute
        }

        /// <summary>
        /// Gets the channel of the function.
        /// </summary>
        public Channel Channel
        {
            get { return m_function.Channel; }
        }

        /// <summary>
        /// Creates a new PowerFunctionAdapter around a PowerDevice.
        /// </summary>
        /// <param name="function">The PowerDevice.</param>
        public PowerFunctionAdapter(PowerDevice function)
        {
            // The wrapped item is a function of a PowerDevice, itself typed PowerDevice. Its Id is
            // therefore a device id, the same value PowerDeviceAdapter stores in
            // POWER_DEVICE_DATAPOINT.FN_ID.
            m_function = function;
        }

        /// <summary>
        /// Gets the function attributes (inactive ones included when activeOnly is false)
        /// </summary>
        /// <returns>Collection of attributes.</returns>
        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            // Attributes come from the wrapped PowerDevice, whereas
            // PowerDeviceAdapter.GetAttributes always returns an empty set.
            return m_function.GetAttributes(activeOnly);
        }

        #region IWithWidgetGroups implementation

        /// <summary>
        /// Forwarded from the wrapped PowerDevice.
        /// </summary>
        public IReadOnlyCollection<WidgetGroup> WidgetGroups
        {
            get { return m_function.WidgetGroups; }
        }

        /// <summary>
        /// defines this item type as a Product or Instance
        /// </summary>
        public WidgetGroupItemType ItemType
        {
            get { return m_function.ItemType; }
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
            return m_function.GetSelectedWidgetGroups(svType, activeOnly);
        }

        /// <summary>
        /// Gets a widgetGroup
        /// </summary>
        /// <param name="wgId"></param>
        /// <returns></returns>
        public ProductWidgetGroup GetProductWidgetGroup(string wgId)
        {
            return m_function.GetProductWidgetGroup(wgId);
        }

        /// <summary>
        /// Loads the function from its function ID.
        /// </summary>
        /// <param name="id">Function id.</param>
        public void LoadFromId(int id)
        {
            // The wrapped PowerDevice is reloaded in place.
            m_function.LoadFromId(id);
        }

        #endregion
    }
}
