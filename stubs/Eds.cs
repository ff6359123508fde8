// Stand-in for the host SDK's EDS (Aspex.Internal.EDS, Aspex.Message, ThermoScientific.EDS, ThermoScientific.EDS.QC):
// the acquisition modes, the spectrum and spot video-level messages, the apparent position of an element's line, the
// calibration ranges and the quality-check fitter that measures the lines of a spectrum. Spectra have channels of
// `gain` eV from 0 eV; resolutions follow FWHM(E)^2 = FWHM(Mn Ka)^2 + 2.5 (E - E(Mn Ka)) in eV.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ThermoScientific.Chemistry;

namespace Aspex.Internal.EDS
{
    public enum EdsAcquisitionMode { LiveTime }
}

namespace Aspex.Message
{
    /// <summary>A spectrum the EDS detector acquired, counts per channel.</summary>
    public class _EDSSpectrumDataMessage
    {
        public uint[] Spectrum;
    }

    /// <summary>The video level at the beam's spot while the scan holds it on one pixel.</summary>
    public class _MSAImagePixel8
    {
        public byte mPixel;
    }
}

namespace ThermoScientific.EDS
{
    public static class SpectrumFitter
    {
        public const double MnKa = 5898.8;

        /// <summary>The FWHM (eV) at an energy for a detector of the given FWHM at Mn Ka.</summary>
        public static double Fwhm(double energy, double resolutionAtMn) => Math.Sqrt(Math.Max(0, resolutionAtMn * resolutionAtMn + 2.5 * (energy - MnKa)));

        /// <summary>
        /// Where the line shows its peak: the weighted energy of the element's lines that lie within the resolution (FWHM
        /// at Mn Ka, eV) of it and so merge with it into one peak.
        /// </summary>
        public static double FindPeakNearest(int atomicNumber, EmissionLineId lineId, double resolution)
        {
            var lines = ChemicalElements.GetElement(atomicNumber).BasicEmissionLines;
            var line = lines.First(l => l.Id == lineId);
            var merged = lines.Where(l => Math.Abs(l.Energy - line.Energy) < Fwhm(line.Energy, resolution)).ToArray();
            return merged.Sum(l => l.Energy * l.Weight) / merged.Sum(l => l.Weight);
        }
    }

    /// <summary>The ranges a calibrated detector keeps: 10 eV per channel within 0.05, zero offset within 20 eV, at least 10 s acquired.</summary>
    public static class EdsHelper
    {
        public static bool IsInCalibrationRange(double gain) => Math.Abs(gain - 10) <= 0.05;
        public static bool IsSpectrumOffsetInCalibrationRange(double offset) => Math.Abs(offset) <= 20;
        public static bool IsAcquisitionTimeMoreThanMin(double seconds) => seconds >= 10;
    }
}

namespace ThermoScientific.EDS.QC
{
    /// <summary>A measured line: its centroid and FWHM (eV), the FWHM referred to Mn Ka and its net counts.</summary>
    public class QualityCheckFit
    {
        public EmissionLine Line { get; set; }
        public double Center { get; set; }
        public double Fwhm { get; set; }
        public double FwhmMn => Fwhm > 0 ? Math.Sqrt(Fwhm * Fwhm - 2.5 * (Center - SpectrumFitter.MnKa)) : 0;
        public double Counts { get; set; }

        public string ToLogMessage() => string.Format(CultureInfo.InvariantCulture, "{0} {1}: centre {2:F1} eV, FWHM {3:F1} eV, counts {4:F0}",
            ChemicalElements.GetElement(Line.AtomicNumber).Symbol, Line.Id, Center, Fwhm, Counts);
    }

    /// <summary>
    /// Measures each line in a window of two FWHM (of a 135 eV detector) around its energy: the counts above the straight
    /// background between the window's ends give the centroid, the FWHM (from their spread) and the net counts, all 0
    /// for a line without counts above it. The fit gives every line, in order, or none when no line has counts.
    /// </summary>
    public class QualityCheckFitter
    {
        private readonly EmissionLine[] _lines;
        private readonly uint[] _spectrum;
        private readonly double _gain;

        public QualityCheckFitter(EmissionLine[] lines, uint[] spectrum, int gain)
        {
            _lines = lines; _spectrum = spectrum; _gain = gain;
        }

        public IEnumerable<QualityCheckFit> FittedLines { get; private set; } = new QualityCheckFit[0];

        public void Fit()
        {
            var fits = new List<QualityCheckFit>();
            foreach (var line in _lines)
            {
                double window = 2 * SpectrumFitter.Fwhm(line.Energy, 135);
                int lo = Math.Max(0, (int)((line.Energy - window) / _gain)), hi = Math.Min(_spectrum.Length - 1, (int)Math.Ceiling((line.Energy + window) / _gain));
                double counts = 0, sum = 0, sumSquares = 0;
                for (int c = lo; c <= hi; c++)
                {
                    double net = Math.Max(0, _spectrum[c] - (_spectrum[lo] + (_spectrum[hi] - (double)_spectrum[lo]) * (c - lo) / Math.Max(1, hi - lo)));
                    counts += net; sum += net * c * _gain; sumSquares += net * c * _gain * c * _gain;
                }
                double center = counts > 0 ? sum / counts : 0;
                fits.Add(new QualityCheckFit { Line = line, Center = center, Fwhm = counts > 0 ? 2.3548 * Math.Sqrt(Math.Max(0, sumSquares / counts - center * center)) : 0, Counts = counts });
            }
            FittedLines = fits.Any(f => f.Counts > 0) ? fits : new List<QualityCheckFit>();
        }
    }
}
