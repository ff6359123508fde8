// Stand-in for the host SDK's feature-analysis output (Aspex.Engine.AFA.Stitching, Aspex.Internal.AFA,
// ThermoScientific.AFA.Particle): the fragments of particles cut by field edges, gathered per run and joined again
// into whole particles, classified by a rule file; the particle classes; the run's particle file (one tab-separated
// line per particle). Also the EDS quantification settings, vector file and chemical elements (Aspex.Engine.AFA.Eds,
// ThermoScientific.EDS.Quant, ThermoScientific.EDS.Vector, ThermoScientific.Chemistry, Aspex.Internal.EDS), the
// run status values (ThermoScientific.AFA.Enums), stage positions (ThermoScientific.Utils.Geometry) and byte and
// sequence helpers (ThermoScientific.Utils).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Aspex.RuleEngine;
using ThermoScientific.AFA.DataTypes;

namespace Aspex.Engine.AFA.Stitching
{
    using Aspex.Engine.AFA.Eds;
    using Aspex.Internal.AFA;
    using Aspex.Internal.EDS;
    using ThermoScientific.AFA.Enums;
    using ThermoScientific.EDS;
    using ThermoScientific.EDS.Quant;
    using ThermoScientific.EDS.Vector;

    /// <summary>A particle part that touches its field's edge, with the stage position (micrometres) of the field's first pixel.</summary>
    public class CFAFragmentRecord
    {
        public CFAFragmentRecord(TokenValueMap map, double originX, double originY) { Map = map; OriginX = originX; OriginY = originY; }
        public TokenValueMap Map { get; }
        public double OriginX { get; }
        public double OriginY { get; }
    }

    /// <summary>The fragments that make up one particle.</summary>
    public class StitchRecord<T>
    {
        public StitchRecord(IEnumerable<T> fragments) { Fragments = fragments.ToList(); }
        public IList<T> Fragments { get; }
    }

    /// <summary>The fragments of a run, kept in the run's stitching folder until the run is post-processed.</summary>
    public class StitchingDataSource
    {
        private readonly string _directory;
        private readonly double _pixelSize;
        private readonly List<CFAFragmentRecord> _fragments = new List<CFAFragmentRecord>();

        public StitchingDataSource(string directory, string analysisName, string runName, double pixelSize)
        {
            _directory = directory;
            AnalysisName = analysisName;
            RunName = runName;
            _pixelSize = pixelSize;
        }

        public string AnalysisName { get; }
        public string RunName { get; }

        public void AddFragment(CFAFragmentRecord fragment)
        {
            Directory.CreateDirectory(_directory);
            File.AppendAllText(Path.Combine(_directory, "fragments.txt"), string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}{3}",
                fragment.OriginX, fragment.OriginY, string.Join(" ", Box(fragment)), Environment.NewLine));
            _fragments.Add(fragment);
        }

        /// <summary>Fragments of different fields whose stage boxes meet (within a pixel) belong to one particle.</summary>
        public IList<StitchRecord<CFAFragmentRecord>> FindStitches()
        {
            var group = Enumerable.Range(0, _fragments.Count).ToArray();
            int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
            for (int i = 0; i < _fragments.Count; i++)
                for (int j = i + 1; j < _fragments.Count; j++)
                {
                    var a = Box(_fragments[i]);
                    var b = Box(_fragments[j]);
                    bool otherField = _fragments[i].OriginX != _fragments[j].OriginX || _fragments[i].OriginY != _fragments[j].OriginY;
                    if (otherField && a[0] <= b[2] + _pixelSize && b[0] <= a[2] + _pixelSize && a[1] <= b[3] + _pixelSize && b[1] <= a[3] + _pixelSize)
                        group[Root(i)] = Root(j);
                }
            return Enumerable.Range(0, _fragments.Count).GroupBy(Root).Select(g => new StitchRecord<CFAFragmentRecord>(g.Select(i => _fragments[i]))).ToList();
        }

        public void DeleteStitchingDirectory()
        {
            if (Directory.Exists(_directory))
                Directory.Delete(_directory, true);
        }

        /// <summary>Left, bottom, right, top on the stage (y grows upward, pixel rows downward).</summary>
        private double[] Box(CFAFragmentRecord f)
        {
            double left = f.OriginX + f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X] * _pixelSize;
            double top = f.OriginY - f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y] * _pixelSize;
            return new[] { left, top - f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height] * _pixelSize, left + f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width] * _pixelSize, top };
        }
    }

    public interface IStitchClassificationFactory
    {
        RuntimeStitchClassification CreateForStitch(TokenValueMap particleTvm);
    }

    /// <summary>Classifies a joined particle by the morphology rules, or by the EDS classification rules when EDS is set up.</summary>
    public class RuntimeStitchClassification
    {
        private readonly ZrrRuleEngine _morphology;
        private readonly TokenValueMap _particle;
        private ZrrRuleEngine _classification;

        public RuntimeStitchClassification(ZrrRuleEngine morphology, TokenValueMap particle)
        {
            _morphology = morphology;
            _particle = particle;
        }

        public void SetupEdsParameters(DetectorSurfaceArea surfaceArea, VectorFile vectorFile, ZrrRuleEngine classification, SpectrumQuantificationWrapper quantification,
            ulong minimumCounts, SpectrumQuantificationType quantificationType, LimitedCorrectionType correctionType, EDSResultFormatEnum format, double elementThreshold)
        {
            _classification = classification;
        }

        /// <summary>Sets the particle's rule match token to the first rule it meets; a particle meeting none keeps no match.</summary>
        public void Classify()
        {
            int match = (_classification ?? _morphology).Match(_particle);
            if (match >= 0)
                _particle[ApaTokens.ApaClassificationRuleMatch] = match;
        }
    }

    /// <summary>Joins the fragments of a particle: bound box in pixels from the first fragment's field, areas summed.</summary>
    public class CFAParticleStitcher
    {
        private readonly IStitchClassificationFactory _factory;
        private readonly double _pixelSize;

        public CFAParticleStitcher(IStitchClassificationFactory factory, StitchingDataSource source, double pixelSize, DPerpStyle dPerpStyle, CfaRasterMode rasterMode, bool enableFeretMax)
        {
            _factory = factory;
            _pixelSize = pixelSize;
        }

        public StitchedAfaParticle StitchParticle(StitchRecord<CFAFragmentRecord> stitch)
        {
            var first = stitch.Fragments[0];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, area = 0;
            foreach (var f in stitch.Fragments)
            {
                double x = f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X] + (f.OriginX - first.OriginX) / _pixelSize;
                double y = f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y] + (first.OriginY - f.OriginY) / _pixelSize;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x + f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width]);
                maxY = Math.Max(maxY, y + f.Map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height]);
                area += f.Map[ApaTokens.ApaParticleArea];
            }
            var map = new TokenValueMap();
            map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X] = (float)minX;
            map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y] = (float)minY;
            map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width] = (float)(maxX - minX);
            map[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height] = (float)(maxY - minY);
            map[ApaTokens.ApaParticleArea] = (float)area;
            _factory.CreateForStitch(map).Classify();
            return new StitchedAfaParticle(map);
        }
    }
}

namespace Aspex.Internal.AFA
{
    using Aspex.RuleEngine;

    public class StitchedAfaParticle
    {
        public StitchedAfaParticle(TokenValueMap map) { Map = map; }
        public TokenValueMap Map { get; }
        public ParticleSaveOption PAction { get; set; }
        public string Class { get; set; }
        public bool ShouldSaveImage { get; set; }
    }

    public static class Helper4et
    {
        /// <summary>The atomic numbers packed one per byte, lowest byte first, up to the first zero.</summary>
        public static int[] GetAtomicNumbers(int packed) => BitConverter.GetBytes(packed).TakeWhile(b => b != 0).Select(b => (int)b).ToArray();
    }
}

namespace ThermoScientific.AFA.Particle
{
    using Aspex.Internal.AFA;

    /// <summary>A class of the rule file with the number of particles classified into it.</summary>
    public class ParticleClass
    {
        public string ClassName { get; set; }
        public int Classified { get; set; }
    }

    /// <summary>The run's particle file: a heading line, then number, class, stitched (0/1), bound box (pixels) and area per particle.</summary>
    public class AnalysisParticleOutput
    {
        private readonly StreamWriter _writer;

        /// <summary>Starts the file with its heading line, or appends to the particles it holds.</summary>
        public AnalysisParticleOutput(string fileName, bool append)
        {
            _writer = new StreamWriter(fileName, append) { AutoFlush = true };
            if (!append)
                _writer.WriteLine("Number\tClass\tStitched\tMinX\tMinY\tWidth\tHeight\tArea");
        }

        public void SaveParticle(TokenValueMap particle, int number, string className) => Write(particle, number, className, 0);

        public void SaveStitchedParticle(StitchedAfaParticle particle, int number) => Write(particle.Map, number, particle.Class, 1);

        /// <summary>Closes the file.</summary>
        public void Ended() => _writer.Dispose();

        private void Write(TokenValueMap p, int number, string className, int stitched) => _writer.WriteLine(string.Join("\t", new object[]
        {
            number, className, stitched, p[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X], p[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y],
            p[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width], p[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height], p[ApaTokens.ApaParticleArea]
        }.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
    }
}

namespace Aspex.Engine.AFA.Eds
{
    public class SpectrumQuantificationWrapper { }
}

namespace Aspex.Internal.EDS
{
    /// <summary>The EDS detector's active area.</summary>
    public class DetectorSurfaceArea { }
}

namespace ThermoScientific.EDS.Quant
{
    public enum SpectrumQuantificationType { Standardless }
    public enum LimitedCorrectionType { ZAF }
}

namespace ThermoScientific.EDS.Vector
{
    using ThermoScientific.Chemistry;

    /// <summary>An EDS vector file here lists the element symbols it fits, one per line.</summary>
    public class VectorFile
    {
        public VectorFile(string fileName)
        {
            Elements = System.IO.File.ReadAllLines(fileName).Where(l => l.Trim().Length > 0).Select(l => ChemicalElements.GetElement(Array.IndexOf(ChemicalElements.Symbols, l.Trim()) + 1)).ToList();
        }

        public IList<ChemicalElement> Elements { get; }
    }
}

namespace ThermoScientific.AFA.Enums
{
    /// <summary>An analysis's state in the run status file; 0, not yet run, is what a new file holds.</summary>
    public enum RunStatus { NotRun, Active, RunComplete, RunAbort, Pause }
}

namespace ThermoScientific.Utils.Geometry
{
    public struct Position
    {
        public Position(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }
}

namespace ThermoScientific.Utils
{
    public static class NumberByteConverter
    {
        /// <summary>The float's bytes read as an int.</summary>
        public static int FloatBytesToInt(float value) => BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
    }

    public static class EnumerableIndexExtensions
    {
        public static IEnumerable<(T Value, int Index)> WithIndex<T>(this IEnumerable<T> items) => items.Select((value, index) => (value, index));
    }
}
