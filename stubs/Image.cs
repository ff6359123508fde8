// Stand-in for the host SDK's image types (ThermoScientific.Image): an 8-bit grayscale bitmap and a grey-level
// threshold band.
using System.Globalization;

namespace ThermoScientific.Image
{
    public class GrayscaleBitmap
    {
        public GrayscaleBitmap(byte[] pixels, int width, int height)
        {
            Pixels = pixels; Width = width; Height = height;
        }

        public byte[] Pixels { get; }
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>A grey-level band from X (lower) to Y (upper); its text form is "X,Y".</summary>
    public class Threshold
    {
        public Threshold(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
        public static Threshold Parse(string text)
        {
            var parts = text.Split(',');
            return new Threshold(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}
