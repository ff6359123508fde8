/*
 * Holds the results of an EDS quality-control run and turns them into one semicolon-separated log
 * record. QcEdsStats carries run-wide values plus a list of QcEdsLineStats, one per measured line.
 * Its ToLogMessage writes its own fields first, then appends each line's record in list order.
 * Every number is formatted with the invariant culture, so the record reads the same on any
 * machine locale.
 */
using ThermoScientific.Chemistry;
using ThermoScientific.Image;
using ThermoScientific.RAFA;
using System;
using System.Globalization;
using System.Linq;
using System.Timers;
using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using ThermoScientific.EDS;
using ThermoScientific.Logging;
using Microsoft.Extensions.Logging;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Collections.Generic;
using ThermoScientific.RAFA.Enums;
using RAFA;

namespace RAFA.Tasks
{
    /// <summary>
    /// Measured values for a single line, kept in the parent's Lines list.
    /// </summary>
    public class QcEdsLineStats
    {
        public double LinePosition { get; set; }
        public string LineName { get; set; }
        public int AtomicNumber { get; set; }
        public double Fwhm { get; set; }
        public double FwhmMn { get; set; }
        public int CountsPerSecond { get; set; }
        public int Centroid { get; set; }

        public string ToLogMessage()
        {
            // Fields are written in declaration order and this order is the record layout, so
            // moving one shifts every later column. A null LineName yields an empty field, and the
            // element symbol is looked up from AtomicNumber rather than stored.
            return string.Join(";",
                LinePosition.ToString(CultureInfo.InvariantCulture),
                LineName?.ToString(CultureInfo.InvariantCulture),
                ChemicalElements.GetElement(AtomicNumber).Symbol,
                Fwhm.ToString(CultureInfo.InvariantCulture),
                FwhmMn.ToString(CultureInfo.InvariantCulture),
                CountsPerSecond.ToString(CultureInfo.InvariantCulture),
                Centroid.ToString(CultureInfo.InvariantCulture));
        }
    }

    public class QcEdsStats
    {

        public double OverallRate { get; set; }
        public double DeadPercentTime { get; set; }
        public double VideoLevelAverage { get; set; }
        public double VideoLevelStandardDeviation { get; set; }
        public string FilamentLifeString { get; set; }
        public double FilamentLife { get; set; }
        public double CondenserCurrent { get; set; }
        public double FilamentDrive { get; set; }
        public double WorkingDistance { get; set; }
        public System.String CollectionTime { get; set; }
        public double EmissionCurrent { get; set; }
        public System.String QCRunComment { get; set; }
        public System.String CollectionDate { get; set; }
        public double EdsCalibrationSpectrumGain { get; set; }
        public double EdsCalibrationSpectrumOffset { get; set; }
        public int EdsGain { get; set; }
        public int EdsOffset { get; set; }
        public TimeSpan EdsAcquisitionTime { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// Starts as an empty list so the loop in ToLogMessage needs no null check. An empty list
        /// leaves only the 19 run-wide fields.
        /// </summary>
        public List<QcEdsLineStats> Lines { get; set; } = new List<QcEdsLineStats>();

        public string ToLogMessage()
        {
            // Null string properties become empty fields, so the column count stays fixed.
            // TimeSpan.ToString() uses the invariant constant format, for example 00:00:30 for
            // thirty seconds.
            var msg = string.Join(";",
                OverallRate.ToString(CultureInfo.InvariantCulture),
                DeadPercentTime.ToString(CultureInfo.InvariantCulture),
                VideoLevelAverage.ToString(CultureInfo.InvariantCulture),
                VideoLevelStandardDeviation.ToString(CultureInfo.InvariantCulture),
                FilamentLifeString?.ToString(CultureInfo.InvariantCulture),
                FilamentLife.ToString(CultureInfo.InvariantCulture),
                CondenserCurrent.ToString(CultureInfo.InvariantCulture),
                FilamentDrive.ToString(CultureInfo.InvariantCulture),
                WorkingDistance.ToString(CultureInfo.InvariantCulture),
                CollectionTime?.ToString(CultureInfo.InvariantCulture),
                EmissionCurrent.ToString(CultureInfo.InvariantCulture),
                QCRunComment?.ToString(CultureInfo.InvariantCulture),
                CollectionDate?.ToString(CultureInfo.InvariantCulture),
                EdsCalibrationSpectrumGain.ToString(CultureInfo.InvariantCulture),
                EdsCalibrationSpectrumOffset.ToString(CultureInfo.InvariantCulture),
                EdsGain.ToString(CultureInfo.InvariantCulture),
                EdsOffset.ToString(CultureInfo.InvariantCulture),
                EdsAcquisitionTime.ToString(),
                Success.ToString(CultureInfo.InvariantCulture)
                );

            // Each line adds its 7 fields after the run-wide ones, so two lines give 19 + 14 = 33
            // fields.
            foreach (var line in Lines)
            {
                msg += $";{line.ToLogMessage()}";
            }

            return msg;
        }
    }
}
