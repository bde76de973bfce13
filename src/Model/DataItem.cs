namespace Creative.MinecraftScan.Model
{
    /// <summary>
    /// The data item model.
    /// </summary>
    public class DataItem
    {
        /// <summary>
        /// Gets the data item title.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataItem" /> class.
        /// </summary>
        /// <param name="title">The data item title.</param>
        public DataItem(string title)
        {
            // Title can only be set here.
            Title = title;
        }
    }
}
