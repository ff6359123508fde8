// Stand-in for the host SDK's TIFF writer (ThermoScientific.File.TIFF): writes an 8-bit grayscale image as an
// uncompressed baseline TIFF.
using System.IO;
using ThermoScientific.Image;

namespace ThermoScientific.File.TIFF
{
    public class TiffBuilder
    {
        private readonly string _fileName;
        private GrayscaleBitmap _image;

        public TiffBuilder(string fileName) { _fileName = fileName; }

        public void SetImage(GrayscaleBitmap image) { _image = image; }

        /// <summary>Writes the header, one directory of the image tags and the pixels in one strip.</summary>
        public void Save()
        {
            using (var w = new BinaryWriter(System.IO.File.Create(_fileName)))
            {
                var tags = new (short Tag, short Kind, int Value)[] { (256, 4, _image.Width), (257, 4, _image.Height), (258, 3, 8), (259, 3, 1),
                    (262, 3, 1), (273, 4, 8 + 2 + 9 * 12 + 4), (277, 3, 1), (278, 4, _image.Height), (279, 4, _image.Pixels.Length) };
                w.Write(0x002A4949); // "II", 42
                w.Write(8);          // the directory follows the header
                w.Write((short)tags.Length);
                foreach (var t in tags) { w.Write(t.Tag); w.Write(t.Kind); w.Write(1); w.Write(t.Value); }
                w.Write(0);
                w.Write(_image.Pixels);
            }
        }
    }
}
