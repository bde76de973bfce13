/*
 * Removes a list of voxels from an IVoxelHolder and adds them back on Undo. A null list makes
 * every step do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Commands
{
  public class RemoveSelectedCommand : ICommand
  {
    private IVoxelHolder vm;
    private List<Voxel> voxels;

    public RemoveSelectedCommand(IVoxelHolder vm, List<Voxel> voxels)
    {
      this.vm = vm;
      this.voxels = voxels;
    }

    public void Do()
    {
      // Loops over a copy made by ToList, so changes to the passed list during removal cannot
      // break the loop.
      if(voxels != null) voxels.ToList().ForEach(v => vm.RemoveVoxel(v));
    }

    public void Redo()
    {
      if(voxels != null) voxels.ToList().ForEach(v => vm.RemoveVoxel(v));
    }

    public void Undo()
    {
      if(voxels != null) voxels.ToList().ForEach(v => vm.AddVoxel(v));
    }
  }
}
