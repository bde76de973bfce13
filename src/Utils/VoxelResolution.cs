/*
 * A progress callback for exports, plus two voxel resolutions numbered 1 and 2.
 */
namespace Creative.MinecraftScan.Utils
{
  public delegate void ExportStatusChangedEvent(bool exporting, double progress);

  public enum VoxelResolution
  {
    Standard = 1,
    Extended = 2
  }
}
