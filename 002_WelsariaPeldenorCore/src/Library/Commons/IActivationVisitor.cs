/*
 * Visitor contract for activation elements; only the criterion overload returns no value, the
 * others return bool.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public interface IActivationVisitor
    {
        bool Visit(Activation act);
        bool Visit(Affectation aff);
        void Visit(ActivationCriterion crit);
        bool Visit(ActivationComposite comp);
    }
}
