/*
 * Hands back either a DataItem or an Exception through a callback instead of a return value.
 */
using System;

namespace Creative.MinecraftScan.Model
{
  public interface IDataService
  {
    void GetData(Action<DataItem, Exception> callback);
  }
}
