using System;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// Heading helpers. Headings are in degrees from 0 to 360, 0 along +Z and 90 along +X.
	/// </summary>
	public static class Geometry
	{
		/// <summary>
		/// Heading that points from one position to another on the ground (Y is ignored).
		/// </summary>
		public static float GetHeading(Vector from, Vector to)
		{
			double radians = Math.Atan2(to.X - from.X, to.Z - from.Z);
			return NormalizeHeading((float)(radians * 180.0 / Math.PI));
		}

		/// <summary>
		/// Brings any angle into 0 (inclusive) to 360 (exclusive); -90 becomes 270.
		/// </summary>
		public static float NormalizeHeading(float heading)
		{
			heading %= 360f;
			if (heading < 0)
			{
				heading += 360f;
			}
			return heading;
		}
	}
}
