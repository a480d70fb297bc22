/*
 * Base for validable inputs and outputs. It holds the model function and lazily resolves, through
 * Validator, the widget group type used for validation, the bus function that carries the function
 * and that bus function's group addresses. The first two results are cached behind flags, so even
 * a null result is looked up only once. Widget and BusDevice are null when their lookup found
 * nothing.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Represents a function involved in a validation process.
    /// </summary>
    public abstract class ValidableFunction
    {
        private WidgetGroupType m_widgetGroupType;
        private bool m_widgetGroupTypeInitialized;
        private BusFunction m_busFunction;
        private bool m_busFunctionInitialized;
        private IEnumerable<GroupAddress> m_groupAddresses;

        public IFunction Function { get; }
        public WidgetType Widget => WidgetGroupType?.Type;
        public BusDevice BusDevice => (BusDevice)BusFunction?.Device;
        internal WidgetGroupType WidgetGroupType
        {
            get
            {
                if (!m_widgetGroupTypeInitialized)
                {
                    m_widgetGroupType = Validator.GetWidgetGroupType(Function);
                    m_widgetGroupTypeInitialized = true;
                }
                return m_widgetGroupType;
            }
        }
        internal BusFunction BusFunction
        {
            get
            {
                if (!m_busFunctionInitialized)
                {
                    m_busFunction = Validator.GetValidationBusFunction(Function);
                    m_busFunctionInitialized = true;
                }
                return m_busFunction;
            }
        }
        /// <summary>
        /// Uses null to mean "not computed yet", unlike the flags above. With no bus function it
        /// caches an empty sequence, so callers can filter it without a null check.
        /// </summary>
        internal IEnumerable<GroupAddress> GroupAddresses => m_groupAddresses ?? (m_groupAddresses = BusFunction == null ? Enumerable.Empty<GroupAddress>() : BusFunction.GetGroupAddresses());

        internal ValidableFunction(IFunction func)
        {
            Function = func;
        }
    }
}
