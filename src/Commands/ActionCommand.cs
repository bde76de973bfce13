/*
 * Wraps two delegates as an undoable command: Do and Redo both run the redo action, Undo runs the
 * undo action, and a null delegate is skipped.
 */
using System;

namespace Creative.MinecraftScan.Commands
{
  public class ActionCommand : ICommand
  {
    private Action redo;
    private Action undo;

    public ActionCommand(Action redo, Action undo)
    {
      this.redo = redo;
      this.undo = undo;
    }

    public void Do()
    {
      redo?.Invoke();
    }

    public void Undo()
    {
      undo?.Invoke();
    }

    public void Redo()
    {
      redo?.Invoke();
    }
  }
}
