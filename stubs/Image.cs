// Stand-in for the host SDK's image type (ThermoScientific.Image): an 8-bit grayscale bitmap.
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
}
