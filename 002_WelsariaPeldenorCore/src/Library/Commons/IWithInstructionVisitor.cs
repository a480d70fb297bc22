/*
 * Extends the activation visitor with an overload for visiting product instructions.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public interface IWithInstructionVisitor : IActivationVisitor
    {
        bool Visit(Instruction instruction);
    }
}
