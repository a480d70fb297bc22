using System;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply;

namespace Welsaria.Peldenor.Core.Design
{
	public static class Tp1PowerSupplyDeviceDesigner
	{
		// Gets the TP1-power supply power (mAmp), specified in its product
		public static double GetPower(BusDevice ps)
		{
			// The cast throws if the product extension is not a TP1 power supply product.
			Tp1PowerSupplyProduct info = (Tp1PowerSupplyProduct)ps.Product.Extension;
			return info.Power;
		}

		// Gets the TP1-power supply power (mAmp), specified in its product
		public static double GetPower(CatalogProduct ps)
		{
			// Auxiliary power supplies are accepted as well, since they share the same product
			// extension.
			if (ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
			{
				throw new ArgumentException("The product must be of type Tp1PowerSupply", "ps");
			}
			Tp1PowerSupplyProduct info = (Tp1PowerSupplyProduct)ps.Extension;
			return info.Power;
		}

		// Returns the device's ID or 0 if no device has the specified segment identifier, in the provided line
		public static int CheckSegmentFree(Line line, int segment)
		{
			// No device is excluded here, so a device's own segment counts as taken.
			return Db.IntScalar("select DEV_ID from TP1POWERSUPPLY_DEVICE where LINE_ID = " + line.Id + " and SDEV_SEGMENT = " + segment, 0);
		}

		// Returns the device's ID or 0 if no other device has the specified segment identifier, in the provided line
		public static int CheckSegmentFree(this BusDevice dev, Line line, int segment)
		{
			return Db.IntScalar("select DEV_ID from TP1POWERSUPPLY_DEVICE where LINE_ID = " + line.Id + " and SDEV_SEGMENT = " + segment + " and DEV_ID <> " + dev.Id, 0);
		}

		public static void UpdateSegment(this BusDevice dev, Line line, int segment)
		{
			UpdateSegment(dev, line.Id, segment);
		}

		/// <summary>
		/// Not transactional and does not change the bus state, unlike address updates.
		/// </summary>
		internal static void UpdateSegment(this BusDevice dev, int lineId, int segment)
		{
			Tp1PowerSupplyDevice tp1s = (Tp1PowerSupplyDevice)dev.PhysicalDevice;
			tp1s.LineId = lineId;
			tp1s.Segment = segment;
			tp1s.Save();
		}
	}
}
