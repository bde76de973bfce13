/*
 * Manipulation modes. The converter gives Rotate, Translate and Scale a move cursor and Select a
 * hand.
 */
namespace Creative.MinecraftScan.Utils.States
{
  public enum ManipulationState
  {
    Zoom,
    Select,
    Translate,
    Scale,
    Rotate,
    None
  }
}
