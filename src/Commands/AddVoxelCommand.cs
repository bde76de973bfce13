/*
 * Adds one voxel through an IVoxelHolder, either next to a face of an existing voxel or at a given
 * point, painted in the holder's current colour.
 */
using System;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Commands
{
  public class AddVoxelCommand : ICommand
  {
    private IVoxelHolder vm;
    private Voxel voxel;

    /// <summary>
    /// The new voxel sits one step along the face normal from the voxel behind the clicked model.
    /// For example, a source at (2,0,1) with normal (0,1,0) gives (2,1,1). The constructor throws
    /// if the model is not mapped to a voxel.
    /// </summary>
    public AddVoxelCommand(IVoxelHolder vm, Model3D source, Vector3D normal, bool extended)
    {
      this.vm = vm;

      if(!vm.GetModelVoxelMapping().ContainsKey(source))
        throw new InvalidOperationException("The source voxel does not exist or is not a voxel.");

      var sourceVoxel = vm.GetModelVoxelMapping()[source];

      voxel = new Voxel(sourceVoxel.Position + normal, vm.GetCurrentColor(), extended ? VoxelResolution.Extended : VoxelResolution.Standard);
    }

    public AddVoxelCommand(IVoxelHolder vm, Point3D p, bool extended)
    {
      this.vm = vm;

      voxel = new Voxel(p, vm.GetCurrentColor(), extended ? VoxelResolution.Extended : VoxelResolution.Standard);
    }

    public void Do()
    {
      // Keeps the voxel the holder returns, so a null result turns Redo and Undo into no-ops.
      voxel = vm.AddVoxel(voxel);
    }

    public void Redo()
    {
      if(voxel != null) vm.AddVoxel(voxel);
    }

    public void Undo()
    {
      if(voxel != null) vm.RemoveVoxel(voxel);
    }
  }
}
