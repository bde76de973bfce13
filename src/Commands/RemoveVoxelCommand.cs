/*
 * Removes the voxel behind a clicked 3D model and adds it back on Undo.
 */
using System;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;
using Creative.MinecraftScan.ViewModel;

namespace Creative.MinecraftScan.Commands
{
  public class RemoveVoxelCommand : ICommand
  {
    private IVoxelHolder vm;
    private Voxel voxel;

    /// <summary>
    /// Resolves the model to its voxel up front and throws if the model is not in the holder's
    /// mapping, so no command is built for a missing voxel.
    /// </summary>
    public RemoveVoxelCommand(IVoxelHolder vm, Model3D model)
    {
      this.vm = vm;

      if(!vm.GetModelVoxelMapping().ContainsKey(model))
        throw new InvalidOperationException("The voxel cannot be removed because it does not exist.");

      voxel = vm.GetModelVoxelMapping()[model];
    }

    public void Do()
    {
      // Stores what RemoveVoxel returns. A null result makes later Redo and Undo skip their calls.
      voxel = vm.RemoveVoxel(voxel);
    }

    public void Redo()
    {
      if(voxel != null) vm.RemoveVoxel(voxel);
    }

    public void Undo()
    {
      if(voxel != null) vm.AddVoxel(voxel);
    }
  }
}
