/*
 * Describes one voxel of a scan by position, colour, resolution and whether it is selected.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Model
{
    public class Voxel
    {
        public bool IsSelected { get; set; }
        public Point3D Position { get; set; }

        public Color Colour { get; set; }
        public VoxelResolution VoxelSize { get; set; }

        /// <summary>
        /// Leaves every property at its default, whereas the other constructor defaults the size to
        /// Standard.
        /// </summary>
        public Voxel()
        {
        }

        public Voxel(Point3D position, Color colour, VoxelResolution voxelSize = VoxelResolution.Standard)
        {
            Position = position;
            Colour = colour;
            VoxelSize = voxelSize;
        }
    }
}
