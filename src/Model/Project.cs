/*
 * Holds a scan project: its name, the transform applied to it, the list of voxels and the scan
 * settings it was made with. It can also produce a copy of itself.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Model
{
    public class Project : System.ICloneable
    {
        public string Name { get; set; }
        public Vector3D Translate { get; set; }
        public double Scale { get; set; }
        public Vector3D Rotation { get; set; }
        public List<Voxel> Voxels { get; set; }
        public bool CloseGaps { get; set; }
        public string ScanMode { get; set; }
        public VoxelResolution VoxelSize { get; set; }

        public object Clone()
        {
            // The copy is shallow: the Vector3D values are structs and are copied, but the new
            // project shares the same Voxels list, so adding or removing voxels in one shows in
            // both. The unqualified VoxelSize on the right reads this instance's value.
            Project returnVal = new Project()
                                {
                                    Name = this.Name,
                                    Rotation = this.Rotation,
                                    Translate = this.Translate,
                                    Scale = this.Scale,
                                    Voxels = this.Voxels,
                                    CloseGaps = this.CloseGaps,
                                    ScanMode = this.ScanMode,
                                    VoxelSize = VoxelSize,
                                };

            return returnVal;
        }
    }
}
