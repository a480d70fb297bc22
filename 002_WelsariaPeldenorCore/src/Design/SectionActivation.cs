/*
 * Pairs a product section with a settable active flag.
 */
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Design
{
	internal class SectionActivation
	{
		public ProductSection Section { get; set; }

		public bool IsActive { get; set; }
	}
}
