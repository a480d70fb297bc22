/*
 * Visitor contract for walking a product catalog tree, from products, catalog entries, references
 * and channels to specializations and presets. It adds overloads for the SMode, power supply,
 * Modbus, virtual, C-Bus and Zigbee types. Through its base interfaces, one implementation also
 * visits parameters, sections, attributes, activations, widget groups and instructions.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products.Modbus;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public interface IProductVisitor : IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor, IWithInstructionVisitor
    {
        bool Visit(Product prod);
        bool Visit(CatalogEntry entry);
        void Visit(ProductReference reference);
        bool Visit(Channel channel);
        bool Visit(ParameterSpecialization spec);
        bool Visit(AttributeSpecialization spec);
        bool Visit(SectionSpecialization spec);


        bool Visit(ProductPreset preset);
        void Visit(ProductPresetParameter param);

        // Specific obects
        bool Visit(SMode.SModeProduct prod);
        /// <summary>
        /// Bus-specific catalog entries return void, whereas the generic CatalogEntry overload
        /// returns bool.
        /// </summary>
        void Visit(SMode.SModeCatalogEntry catalogProd);
        bool Visit(SMode.SModeChannel func);
        void Visit(SMode.SModeDatapoint dp);
        void Visit(SMode.SModeParameter param);


        /// <summary>
        /// Both power supply product kinds and the virtual product return void, unlike the SMode,
        /// Modbus, C-Bus and Zigbee products.
        /// </summary>
        void Visit(Tp1PowerSupply.Tp1PowerSupplyProduct prod);
        void Visit(AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct prod);

        bool Visit(ModbusProduct prod);
        bool Visit(ModbusChannel func);
        void Visit(ModbusDatapoint dp);
        void Visit(ModbusParameter param);

        void Visit(Virtual.VirtualProduct prod);

        bool Visit(CBus.CBusProduct prod);
        void Visit(CBus.CBusCatalogEntry catalogProd);
        bool Visit(CBus.CBusChannel func);
        void Visit(CBus.CBusParameter param);
        void Visit(CBus.CBusUnitProperty def);

        /// <summary>
        /// Zigbee follows the same pattern: containers return bool, leaves return void.
        /// </summary>
        bool Visit(Zigbee.ZigbeeProduct prod);
        bool Visit(Zigbee.ZigbeeChannel func);
        void Visit(Zigbee.ZigbeeDatapoint dp);
        void Visit(Zigbee.ZigbeeParameter param);
    }
}
