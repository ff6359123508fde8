namespace RAFA.Tasks
{
    /// <summary>
    /// A search grid choice: its resolution in pixels and the pixel size it gives on the field, in micrometres.
    /// </summary>
    public class SearchGridDimensionItem
    {
        public SearchGridDimensionItem(int resolution)
        {
            Resolution = resolution;
        }

        public int Resolution { get; }
        public double PixelSize { get; set; }
    }
}
