/*
 * Contract for undoable edits: Do performs an action, Undo reverses it and Redo reapplies it.
 */
namespace Creative.MinecraftScan.Commands
{
  public interface ICommand
  {
    void Do();
    void Undo();
    void Redo();
  }
}
