/*
 * Accepts a position inside a box of ±24 units per axis, or ±48 for extended resolution; X and Z
 * include the low bound and exclude the high one, while Y includes the high bound and excludes the
 * low one.
 */
using System.Windows.Media.Media3D;

namespace Creative.MinecraftScan.Utils {
	public class PositionValidator
	{
		public static bool ValidatePosition(Point3D p, bool isExtendedResolution)
		{
			var scale = isExtendedResolution ? 2 : 1;
			var valid = p.X < 24 * scale && p.X >= -24 * scale &&
							p.Y <= 24 * scale && p.Y > -24 * scale &&
							p.Z < 24 * scale && p.Z >= -24 * scale;
			return valid;
		}
	}
}
