// Stand-in for the host SDK's image types (ThermoScientific.Image): an 8-bit grayscale bitmap, its binarisation by a
// grey-level threshold band, and the band.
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

        public byte GetColorAt(int x, int y) => Pixels[y * Width + x];

        /// <summary>A binary image: 255 where the grey level lies in the band (ends included), 0 elsewhere.</summary>
        public GrayscaleBitmap ThresholdImage(Threshold threshold)
        {
            var binary = new byte[Pixels.Length];
            for (int i = 0; i < Pixels.Length; i++)
                binary[i] = (byte)(Pixels[i] >= threshold.X && Pixels[i] <= threshold.Y ? 255 : 0);
            return new GrayscaleBitmap(binary, Width, Height);
        }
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
