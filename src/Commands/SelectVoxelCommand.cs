/*
 * Selects the voxel behind a clicked 3D model. Undo calls SelectVoxel again with the same voxel,
 * just as Redo does.
 */
using System;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Commands
{
  public class SelectVoxelCommand : ICommand
  {
    private IVoxelHolder vm;
    private Voxel voxel;

    /// <summary>
    /// Throws if the model has no voxel in the holder's mapping.
    /// </summary>
    public SelectVoxelCommand(IVoxelHolder vm, Model3D model)
    {
      this.vm = vm;

      if(!vm.GetModelVoxelMapping().ContainsKey(model))
        throw new InvalidOperationException("The voxel cannot be selected because it does not exist.");

      voxel = vm.GetModelVoxelMapping()[model];
    }

    public void Do()
    {
      // Keeps the returned voxel. If it is null, Redo and Undo skip the call.
      voxel = vm.SelectVoxel(voxel);
    }

    public void Redo()
    {
      if(voxel != null) vm.SelectVoxel(voxel);
    }

    public void Undo()
    {
      if(voxel != null) vm.SelectVoxel(voxel);
    }
  }
}
