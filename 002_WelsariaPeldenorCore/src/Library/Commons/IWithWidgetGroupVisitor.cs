/*
 * Extends the activation visitor to widget groups, their types and type datapoints; only the
 * datapoint overload returns nothing.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public interface IWithWidgetGroupVisitor : IActivationVisitor
    {
        bool Visit(WidgetGroup widgetGroup);
        bool Visit(WidgetGroupType widgetGroupType);
        void Visit(WidgetGroupTypeDatapoint dp);
    }
}
