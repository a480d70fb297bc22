using System;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Design
{
	public static class SModeDeviceDesigner
	{
		// Returns the device's ID or 0 if no device has the specified individual address, in the provided line
		public static int CheckAddressFree(this BusDevice dev, Line line, int ia)
		{
			// The same device is excluded, so its current address counts as free.
			return Db.IntScalar("select DEV_ID from SMODE_DEVICE where LINE_ID = " + line.Id + " and SDEV_IA = " + ia + " and DEV_ID <> " + dev.Id, 0);
		}

		// Retorna 0 if all the 254 possible device addresses are used
		public static int GetFreeAddress(Line line)
		{
			return GetFreeAddress(line.Id);
		}
			
		internal static int GetFreeAddress(int lineId)
		{
			return GetFreeAddress(lineId, 254);
		}

		/// <summary>
		/// The lowest individual address from 1 to maxAddress that no S-Mode device of the line
		/// uses, or 0 when they are all used.
		/// </summary>
		internal static int GetFreeAddress(int lineId, int maxAddress)
		{
			int result = 0;
			// Same gap search as the Modbus version over 1..maxAddress per line; 0 means the line
			// is full.
			using (var rs = Db.Forward("select distinct SDEV_IA from SMODE_DEVICE where LINE_ID = " + lineId + " and SDEV_IA > 0 order by SDEV_IA", false))
			{
				for (int ia = 1; ia <= maxAddress; ia++)
				{
					if (!rs.EOF)
					{
						if (ia == rs.Int("SDEV_IA", 0))
						{
							rs.MoveNext();
							continue;
						}
						result = ia;
						break;
					}
					else
					{
						result = (ia > maxAddress) ? 0 : ia;
						break;
					}
				}
			}
			return result;
		}

		public static void UpdateIA(this BusDevice dev, int ia)
		{
			SModeDevice sMode = (SModeDevice)dev.PhysicalDevice;
			UpdateIA(dev, sMode.LineId, sMode.Segment, ia);
		}

		public static void UpdateIA(this BusDevice dev, Line line, int segment, int ia)
		{
			UpdateIA(dev, line.Id, segment, ia);
		}

		private static void UpdateIA(this BusDevice dev, int lineId, int segment, int ia)
		{
			// Segment must be 1 to 4; checked before the transaction so nothing is written on
			// failure.
			if (segment < 1 || segment > 4)
			{
				throw new ArgumentException("The segment is invalid: " + segment, "segment");
			}
			Db.BeginTrans();
			try
			{
				SModeDevice ssmode = (SModeDevice)dev.PhysicalDevice;
				// Only line or address changes unconfigure the bus state; a segment change alone
				// does not.
				if (lineId != ssmode.LineId || ia != ssmode.Ia)
				{
					dev.SetBusState(BusDeviceBusState.Unconfigured, true);
				}
				ssmode.Ia = ia;
				ssmode.LineId = lineId;
				ssmode.Segment = segment;
				ssmode.Save();
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Gets the individual address of the device
		/// The way it is defined: the most significant byte is the address of the line concatenated with segment 0, 
		/// and the least significant is the index (address within the line).
		/// For example, if the device is defined in the subnet line 10, and data line 5, and it is the 4'th device, 
		/// so the full address is (10 &lt;&lt; 8) + 4 = 2564.
		/// </summary>
		internal static int? GetAddress(BusDevice device)
		{
			SModeDevice dev = (SModeDevice)device.PhysicalDevice;
			var ia = dev.Ia;
			if (ia.HasValue)
			{
				// Line address fills the high byte: line 0x15 with ia 4 gives 0x1504 = 5380; bits
				// above the byte are masked off.
				return (dev.Line.Address << 8 & 0xff00) + ia.Value;
			}
			return null;
		}

		public static void ApplyLineCoupler(this BusDevice dev)
		{
			// Line couplers always take device address 0.
			ApplyLineCouplerOrRepeater(dev, "line-coupler", 0);
		}

		public static void ApplyRepeater(this BusDevice dev, int ia)
		{
			ApplyLineCouplerOrRepeater(dev, "repeater", ia);
		}

		private static void ApplyLineCouplerOrRepeater(this BusDevice dev, string semantic, int ia)
		{
			ProductPreset preset = dev.Product.Presets.FirstOrDefault(p => p.Semantic == semantic);
			if (preset != null)
			{
				// Nothing happens when the product has no preset with this semantic, including the
				// address update.
				BusDeviceDesigner.ApplyPreset(dev, preset, null, true);
				UpdateIA(dev, ia);
			}
		}

	}
}
