/*
 * Answers a dialog can give, with Undefined as the zero default.
 */
namespace Creative.MinecraftScan.Dialog
{
  public enum DialogResult
  {
    Undefined = 0,
    Yes,
    No,
    Cancel
  }
}
