/*
 * Adds attribute visiting to the parameter and activation visitor contracts.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public interface IWithParamAttributesVisitor : IWithParameterVisitor, IActivationVisitor
    {
        bool Visit(Attribute attribute);
    }
}
