/*
 * Gives every Visit overload of the product visitor interfaces a do-nothing default, so a concrete
 * visitor overrides only the element types it handles and inherits the rest. A bool overload
 * answers whether the visited object should go on to hand the visitor to its children, as
 * ParameterSpecialization.Accept does with its activation and affectations. Every bool overload
 * answers false here except Visit(Product). The void overloads return nothing, so the visitable
 * gets no such choice from them.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply;
using Welsaria.Peldenor.Core.Library.Products.CBus;
using Welsaria.Peldenor.Core.Library.Products.Modbus;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply;
using Welsaria.Peldenor.Core.Library.Products.Virtual;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;

namespace Welsaria.Peldenor.Core.Library.Products
{
    /// <summary>
    /// Generic implementation of IProductVisitor.
    /// Called by the IProductVisitable implementation.
    /// </summary>
    public abstract class AbstractProductVisitor : IProductVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor, IWithInstructionVisitor
    {
        /// <summary>
        /// This is the only bool overload that defaults to true, and every other one below returns
        /// false. A subclass that wants a nested element reached must also override the overloads
        /// of the elements enclosing it, when those follow the pattern of
        /// ParameterSpecialization.Accept.
        /// </summary>
        public virtual bool Visit(Product prod) { return true; }
        public virtual bool Visit(CatalogEntry entry) { return false; }
        public virtual void Visit(ProductReference reference) { }
        public virtual bool Visit(Channel channel) { return false; }
        public virtual bool Visit(Parameter param) { return false; }
        public virtual bool Visit(Attribute attribute) { return false; }
        /// <summary>
        /// Returning false keeps ParameterSpecialization.Accept from visiting the specialization's
        /// activation and affectations; override it to return true to reach them.
        /// </summary>
        public virtual bool Visit(ParameterSpecialization spec) { return false; }
        public virtual bool Visit(AttributeSpecialization spec) { return false; }
        public virtual bool Visit(SectionSpecialization spec) { return false; }
        public virtual bool Visit(ProductPreset preset) { return false; }
        public virtual void Visit(ProductPresetParameter param) { }
        public virtual bool Visit(Section section) { return false; }
        public virtual bool Visit(Activation act) { return false; }
        public virtual bool Visit(Affectation aff) { return false; }
        public virtual void Visit(ActivationCriterion crit) { }
        public virtual bool Visit(ActivationComposite comp) { return false; }
        public virtual bool Visit(WidgetGroup wg) { return false; }
        public virtual bool Visit(WidgetGroupType type) { return false; }
        /// <summary>
        /// Datapoints of a widget group type come through a void overload, so there is no return
        /// value to steer the walk at that level.
        /// </summary>
        public virtual void Visit(WidgetGroupTypeDatapoint dp) { }
        public virtual bool Visit(Instruction instruction) { return false; }

        #region SMode

        /// <summary>
        /// The protocol-specific overloads keep the same defaults: bool forms return false and void
        /// forms do nothing.
        /// </summary>
        public virtual bool Visit(SModeProduct prod) { return false; }
        public virtual void Visit(SModeCatalogEntry catalogEntry) { }
        public virtual bool Visit(SModeChannel func) { return false; }
        public virtual void Visit(SModeDatapoint dp) { }
        public virtual void Visit(SModeParameter param) { }
        #endregion

        #region Tp1 power supply

        public virtual void Visit(Tp1PowerSupplyProduct prod) { }
        #endregion

        #region Auxiliary power supply

        public virtual void Visit(AuxiliaryPowerSupplyProduct prod) { }
        #endregion

        #region Modbus

        public virtual bool Visit(ModbusProduct prod) { return false; }
        public virtual bool Visit(ModbusChannel func) { return false; }
        public virtual void Visit(ModbusDatapoint dp) { }
        public virtual void Visit(ModbusParameter param) { }
        #endregion

        #region C-Bus
        public virtual bool Visit(CBusProduct prod) { return false; }
        public virtual void Visit(CBusCatalogEntry catalogEntry) { }
        public virtual bool Visit(CBusChannel func) { return false; }
        public virtual void Visit(CBusParameter param) { }
        public virtual void Visit(CBusUnitProperty def) { }

        #endregion

        #region Virtual
        public virtual void Visit(VirtualProduct prod) { }
        #endregion

        #region Zigbee
        public virtual bool Visit(ZigbeeProduct prod) { return false; }
        public virtual bool Visit(ZigbeeChannel func) { return false; }
        public virtual void Visit(ZigbeeDatapoint dp) { }
        public virtual void Visit(ZigbeeParameter param) { }
        #endregion
    }
}
