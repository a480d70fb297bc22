using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
	/// <summary>
	/// Preferences used by <see cref="PanelBuilder"/>.
	/// </summary>
	public class PanelBuilderPreferences
	{
		/// <summary>
		/// Preferred <see cref="CatalogProduct"/> manufacturers (<see cref="ProductReference.Manufacturer"/>).
		/// Empty by default, those manufacturers should not be considered.
		/// </summary>
		public ICollection<string> Manufacturers {  get;  }

		/// <summary>
		/// Should create additional <see cref="PowerDevice"/>s so that this percentage of <see cref="PowerDevice"/>s
		/// are spares. Key is <see cref="PowerDesigner.GetPowerDeviceType(PowerDevice)"/>.
		/// </summary>
		public IDictionary<string, int> Spares {  get;  }

		/// <summary>
		/// <see cref="PowerDevice"/> ids specifying a <see cref="BusDevice"/> that is locked and 'untouchable' by the
		/// builder up to the smallest bus function unit (<see cref="BusFunction"/>). The builder may add new
		/// <see cref="BusFunction"/>s though.
		/// Empty by default.
		/// </summary>
		public ICollection<long> LockedDevices {  get;  }

		public PanelBuilderPreferences()
		{
			Manufacturers = new List<string>();
			Spares = new Dictionary<string, int>();
			LockedDevices = new List<long>();
		}
	}
}
