/*
 * Lists what the voxel commands use from their owner: adding, removing and selecting voxels,
 * finding a voxel by its rendered model, and reading the paint colour.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Creative.MinecraftScan.Model
{
  public interface IVoxelHolder
  {
    Voxel RemoveVoxel(Voxel voxel);
    Voxel SelectVoxel(Voxel voxel);
    Voxel AddVoxel(Voxel voxel);
    Dictionary<Model3D, Voxel> GetModelVoxelMapping();
    Color GetCurrentColor();
  }
}
