namespace Creative.MinecraftScan.Design
{
    using System;
    using Creative.MinecraftScan.Model;

    /// <summary>
    /// This class creates a design time version of your data to consume in blend. At design
    /// time, you can have Visual Studio and Blend populate the sample data into your controls to help
    /// lay out your view. You can control the sample data used by modifying the information created
    /// by this class.
    ///
    /// This sample is for ViewModels whose constructors do not require any parameters.
    /// <seealso cref="http://www.galasoft.ch/mvvm"/>
    /// </summary>
    public class DesignDataService : IDataService
    {
        /// <summary>
        /// Fetch or create a model item.
        /// </summary>
        /// <param name="callback">
        /// This callback is executed after the model item has been retrieved
        /// or created. The first parameter is the model item that has been
        /// retrieved (or created). The second item is a <see cref="Exception"/> that is
        /// only applicable when you are updating the model information.
        /// </param>
        public void GetData(Action<DataItem, Exception> callback)
        {
            // The sample text is shown only at design time so the bound views have something to
            // lay out.
            var item = new DataItem("Welcome to MVVM Light [design]");
            // Passes null for the error because creating the design item cannot fail.
            callback(item, null);
        }
    }
}
