/*
 * Lets design code treat a BusFunction as an IActivableFunction. Nearly every member passes
 * straight to the wrapped function; only SetActive goes through BusFunctionDesigner instead.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Design
{
    internal class BusFunctionAdapter : IActivableFunction
    {
        private readonly BusFunction m_function;

        public int Id
        {
            get { return m_function.Id; }
        }

        public IFunction Function
        {
            // Returns the wrapped BusFunction itself, not a copy, so changes made through it
            // affect the adapter too.
            get { return m_function; }
        }


        public bool IsActive
        {
            get { return m_function.IsActive; }
        }

        public void SetActive(bool active)
        {
            // Activation goes through BusFunctionDesigner.SetActive and not a setter on the
            // function, so any extra work that method does takes place here too.
            BusFunctionDesigner.SetActive(m_function, active);
        }

        public Channel Channel
        {
            get { return m_function.Channel; }
        }


        public BusFunctionAdapter(BusFunction function)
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
            // Reloads the wrapped function in place.
            m_function.LoadFromId(id);
        }
    }
}
