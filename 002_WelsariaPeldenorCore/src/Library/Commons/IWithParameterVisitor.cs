/*
 * Extends the activation visitor with overloads for visiting sections and parameters.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public interface IWithParameterVisitor : IActivationVisitor
    {
        bool Visit(Section section);
        bool Visit(Parameter param);
    }
}
