using System;
using System.Linq;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
	public static class Strings
	{
		public static int StringToGa(string address)
		{
			// A non-numeric part throws from int.Parse before the format check.
			int[] slashes = address.Split('/').Select(s => int.Parse(s)).ToArray();
			switch (slashes.Length)
			{
				case 1:	// "123" --> 123
					// Single level
					return slashes[0];
				// Two-level form main/sub: 3/100 gives (3 << 11) + 100 = 6244.
				case 2:
					if ((slashes[0] <= 31) && (slashes[1] <= 2047))
					{
						return (slashes[0] << 11) + slashes[1];
					}
					break;
				case 3:
					// There is a check of the second part
					if ((slashes[0] <= 31) && (slashes[1] <= 7) && (slashes[2] <= 255))
					{
						return (slashes[0] << 11) + (slashes[1] << 8) + slashes[2];
					}
					break;
			}
			throw new FormatException("Invalid group address format: " + address);
		}

		/// <summary>
		/// Always formats three levels: 6666 gives "3/2/10"; bits above 15 are dropped.
		/// </summary>
		public static string GaToString(int address)
		{
			return 
				((address & 0xf800)>>11) + "/" + 
				((address & 0x700) >> 8) + 
				"/" + (address & 0xff);
		}

		public static string IaToString(SModeDevice dev)
		{
			if (dev.Ia.HasValue)
			{
				// The line address holds zone in the high nibble and line in the low: 0x15 with ia
				// 4 gives "1.5.4".
				return 
					(dev.Line.Address >> 4) + "." +
					(dev.Line.Address & 0xf) + "." +
					dev.Ia.Value;
			}
			return null;
		}

		// Converts the string representation of an Individual Address into a 2-byte integer composed of 4-bit zone address (bits 12-15), 4-bit line address (bits 8-11) and 8-bit device address (bits 0-7).
		// If the conversion cannot be accomplished, an exception is thrown
		public static int StringToIa(string ia)
		{
			string[] parts = ia.Split('.');
			if (parts.Length != 3)
			{
				throw new FormatException("Invalid address format: " + ia);
			}
			// Parts out of range are masked, not rejected: "1.5.4" gives 0x1504 = 5380, while
			// "17.5.4" also gives 5380.
			return (int.Parse(parts[0]) << 12 & 0xF000) + (int.Parse(parts[1]) << 8 & 0xF00) + (int.Parse(parts[2]) & 0xFF);
		}
	}
}
