/*
 * Pairs a product instruction with a settable flag recording whether it is active.
 */
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    class InstructionActivation
    {
        public ProductInstruction Instruction { get; set; }

        public bool IsActive { get; set; }

    }
}
