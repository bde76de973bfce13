using System;
using System.Diagnostics.CodeAnalysis;
using log4net;

namespace Creative.MinecraftScan.Model
{
    /// <summary>
    /// The data service.
    /// </summary>
    public class DataService : IDataService
    {
        /// <summary>
        /// Gets the data item.
        /// </summary>
        /// <param name="callback">The callback action.</param>
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Returns a fixed item synchronously; the callback runs before GetData returns, with
            // no error.
            var item = new DataItem("Welcome to MVVM Light");
            callback(item, null);
        }
    }
}
