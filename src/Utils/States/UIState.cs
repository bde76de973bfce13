/*
 * Application phases that StateConverter matches to show or hide elements.
 */
namespace Creative.MinecraftScan.Utils.States
{
  public enum UIState
  {
    Initial,
    Viewing,
    Scanning,
    SavingMesh,
    Voxelizing,
    Saving,
    Exporting,
    Loading,
    NoCamera
  }
}
