/*
 * Visitor contract for channel type elements, combining the parameter, attribute, activation and
 * widget group visitor contracts.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public interface IChannelTypeVisitor: IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {
        bool Visit(ChannelType chanType);
        bool Visit(Subunit su);
        bool Visit(Datapoint dp);
        bool Visit(ChannelTypePreset preset);
        /// <summary>
        /// Returns no value, unlike the other overloads declared here.
        /// </summary>
        void Visit(ChannelTypePresetParameter param);
    }
}
