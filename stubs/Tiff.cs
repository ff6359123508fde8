// Stand-in for the host SDK's TIFF writer (ThermoScientific.File.TIFF): writes an 8-bit grayscale image as an
// uncompressed baseline TIFF; the analysis tags go into its description as "Name=Value" lines and a spectrum into a
// private tag (65000) of 32-bit counts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ThermoScientific.Image;

namespace ThermoScientific.File.TIFF
{
    /// <summary>The analysis values a saved image carries.</summary>
    public class TiffTagGen
    {
        public string Mag { get; set; }
        public int DisplayMag { get; set; }
        public string Zoom { get; set; }
        public string PixelSizeH { get; set; }
        public string PixelSizeV { get; set; }
        public string Instrument { get; set; }
        public string Operator { get; set; }
        public string Caption { get; set; }
        public string WorkingDistance { get; set; }
        public string SpotSize { get; set; }
        public string ProbeCurrent { get; set; }
        public string AcceleratingVoltage { get; set; }
        public string AnalysisDate { get; set; }
        public string AnalysisTime { get; set; }
        public string TakeOffAngle { get; set; }
        public string LiveTime { get; set; }
        public string AcquisitionTime { get; set; }
        public string DeadPercent { get; set; }
        public string BeamX { get; set; }
        public string BeamY { get; set; }
        public string StageX { get; set; }
        public string StageY { get; set; }
        public string StageZ { get; set; }
        public string StageR { get; set; }
        public string StageT { get; set; }
        public string StageB { get; set; }
        public string ClientName { get; set; }
        public string ProjectName { get; set; }
        public string ProjectNumber { get; set; }
        public string SampleNumber { get; set; }
        public string ClientNumber { get; set; }
        public string SampleGroup { get; set; }
        public string SampleDescription { get; set; }

        public override string ToString() => string.Concat(GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(this) + "\n"));
    }

    public class TiffBuilder
    {
        private readonly string _fileName;
        private GrayscaleBitmap _image;
        private TiffTagGen _tags;
        private uint[] _spectrum;

        public TiffBuilder(string fileName) { _fileName = fileName; }

        public void SetImage(GrayscaleBitmap image) { _image = image; }
        public void SetTags(TiffTagGen tags) { _tags = tags; }
        public void SetSpectrum(uint[] spectrum) { _spectrum = spectrum; }

        /// <summary>Writes the header, one directory of the tags (values over four bytes after it) and the pixels in one strip.</summary>
        public void Save()
        {
            var tags = new List<(short Tag, short Kind, int Count, byte[] Data)> { (256, 4, 1, Long(_image.Width)), (257, 4, 1, Long(_image.Height)),
                (258, 3, 1, Long(8)), (259, 3, 1, Long(1)), (262, 3, 1, Long(1)) };
            if (_tags != null)
                tags.Add((270, 2, Encoding.ASCII.GetBytes(_tags + "\0").Length, Encoding.ASCII.GetBytes(_tags + "\0")));
            tags.AddRange(new (short, short, int, byte[])[] { (273, 4, 1, null), (277, 3, 1, Long(1)), (278, 4, 1, Long(_image.Height)), (279, 4, 1, Long(_image.Pixels.Length)) });
            if (_spectrum != null)
                tags.Add((-536, 4, _spectrum.Length, _spectrum.SelectMany(v => Long(v)).ToArray())); // tag 65000
            int next = 8 + 2 + tags.Count * 12 + 4;
            var extra = new List<byte>();
            using (var w = new BinaryWriter(System.IO.File.Create(_fileName)))
            {
                w.Write(0x002A4949); // "II", 42
                w.Write(8);          // the directory follows the header
                w.Write((short)tags.Count);
                int pixels = next + tags.Where(t => t.Data?.Length > 4).Sum(t => t.Data.Length);
                foreach (var t in tags)
                {
                    w.Write(t.Tag); w.Write(t.Kind); w.Write(t.Count);
                    var data = t.Data ?? Long(pixels);
                    if (data.Length > 4) { w.Write(next + extra.Count); extra.AddRange(data); }
                    else w.Write(data.Concat(new byte[4 - data.Length]).ToArray());
                }
                w.Write(0);
                w.Write(extra.ToArray());
                w.Write(_image.Pixels);
            }
        }

        private static byte[] Long(int value) => System.BitConverter.GetBytes(value);
        private static byte[] Long(uint value) => System.BitConverter.GetBytes(value);
    }
}
