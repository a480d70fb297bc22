using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// BusFunction adapter class (implements IActivableFunction interface)
    /// </summary>
    class BusFunctionAdapter : IActivableFunction, IWithWidgetGroups
    {
        /// <summary>
        /// The BusFunction.
        /// </summary>
        private BusFunction m_function = null;

        /// <summary>
        /// Id of the bus function
        /// </summary>
        public int Id
        {
            get { return m_function.Id; }
        }

        /// <summary>
        /// The BusFunction as IFunction.
        /// </summary>
        public IFunction Function
        {
            // This is the wrapped instance itself, so changes made through it are seen by this
            // adapter.
            get { return m_function; }
        }

        /// <summary>
        /// Indicates if the function is active.
        /// </summary>
        public bool IsActive
        {
            get { return m_function.IsActive; }
        }

        /// <summary>
        /// Sets the function active state.
        /// </summary>
        /// <param name="active"></param>
        public void SetActive(bool active)
        {
            // Unlike the other members, activation goes through BusFunctionDesigner rather than
            // the function itself.
            BusFunctionDesigner.SetActive(m_function, active);
        }

        /// <summary>
        /// Gets the channel of the function.
        /// </summary>
        public Channel Channel
        {
            get { return m_function.Channel; }
        }

        /// <summary>
        /// Creates a new BusFunctionAdapter around a BusFunction.
        /// </summary>
        /// <param name="function">The BusFunction.</param>
        public BusFunctionAdapter(BusFunction function)
        {
            // BusDeviceAdapter.GetAllFunctions builds a new wrapper on each enumeration, so two
            // adapters for the same function are distinct objects. Compare them by Id, not by
            // reference.
            m_function = function;
        }

        /// <summary>
        /// Gets the function attributes (inactive ones included when activeOnly is false)
        /// </summary>
        /// <returns>Collection of attributes.</returns>
        public IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true)
        {
            return m_function.GetAttributes(activeOnly);
        }

        #region IWithWidgetGroups implementation

        /// <summary>
        /// Forwarded from the wrapped function, like the other widget group members.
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
        /// Loads a bus function from its function ID.
        /// </summary>
        /// <param name="id">Function id.</param>
        public void LoadFromId(int id)
        {
            // The wrapped function is reloaded in place. Any earlier reference obtained from
            // Function sees the new data.
            m_function.LoadFromId(id);
        }

        #endregion
    }
}
