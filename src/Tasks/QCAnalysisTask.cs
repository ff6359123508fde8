/*
 * Runs one quality-control pass for an EDS-equipped microscope: it moves the stage to a chosen
 * stub point, can capture a slow-scanned image, acquires an EDS spectrum, fits emission lines for
 * the selected standard element, and judges pass or fail. Start creates a cancellation source and
 * hands Execute to the base runner. Execute runs the stage move, the optional image and the
 * acquisition, then EDSCollectionComplete, which fills one QcEdsStats record from the spectrum,
 * video levels and optics readings. That record is appended as a text block to a .qc file beside
 * the recipe, the whole file is sent to the client, and a tagged TIFF can be saved. The scanned
 * image is kept in a field between the capture step and the later video-level and TIFF steps, and
 * the settings file is read once, in the constructor.
 */
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using Microsoft.Extensions.Logging;
using RAFA.Output;
using RAFA.Properties;
using RAFA.Tasks.GUI;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;
using Aspex.Message;
using Aspex.Version1_0;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Chemistry;
using ThermoScientific.EDS;
using ThermoScientific.EDS.QC;
using ThermoScientific.File.Stage;
using ThermoScientific.File.TIFF;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using ThermoScientific.Utils.Option;

using static System.Globalization.DateTimeFormatInfo;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.QUANTA)]
    [SupportedMicroscope(SEMModelType.PHENOM)]
    [SupportedMicroscope(SEMModelType.CLARIOS)]
    [SupportedMicroscope(SEMModelType.APREO)]
    public class QCAnalysisTask : Task2, ITask, ITaskStatus, ITaskControl, IDisposable
    {
        /// <summary>
        /// Lower bound in seconds on the acquisition time; falling below it only writes a debug log
        /// line in EDSCollectionComplete and does not change Success.
        /// </summary>
        const int MINIMUM_EDS_QC_LIVETIME = 10;

        /// <summary>
        /// Read once by the constructor; supplies the expected line positions and tolerances that
        /// decide pass or fail for the Al and C analyses.
        /// </summary>
        public QCAnalysisTaskSettings QcTaskSetting { get; }
        public static string Name = Resources.QCAnalysisTask_Name;

        public LocalizedString LocalizedName => Resources.ResourceManager.GetLocalizatedString("QCAnalysisTask_Name");
        public static TaskCategory Category = TaskCategory.Analysis;
        public static bool IsEnabled = true;

        /// <summary>
        /// Filled by Execute only when SaveStageImage is set, then read later in the same run by
        /// AnalyzeAcquiredVideoLevels and CreateQcTiff.
        /// </summary>
        private GrayscaleBitmap _scannedImage;

        private StgFile RAFAStage => Plugin.StageFile;

        /// <summary>
        /// Controls two steps: the slowed image capture in Execute and the TIFF written at the end
        /// of EDSCollectionComplete.
        /// </summary>
        [PropertyData]
        public bool SaveStageImage
        {
            get => _saveStageImage;
            set { _saveStageImage = value; OnPropertyChanged(nameof(SaveStageImage)); }
        }

        /// <summary>
        /// Choosing Cu, Al or C also points all three QCElement properties at that element's atomic
        /// number; the QCLine indices are left as they are.
        /// </summary>
        [PropertyData]
        public QCAnalysisTaskElement QcElement
        {
            get => _qcElement;
            set
            {
                _qcElement = value;
                // Custom matches none of these branches, so QCElement1 to QCElement3 keep whatever
                // values were set before.
                if (value == QCAnalysisTaskElement.Cu)
                {
                    QCElement1 = ChemicalElements.Cu.AtomicNumber;
                    QCElement2 = ChemicalElements.Cu.AtomicNumber;
                    QCElement3 = ChemicalElements.Cu.AtomicNumber;
                    
                }
                else if (value == QCAnalysisTaskElement.Al)
                {
                    QCElement1 = ChemicalElements.Al.AtomicNumber;
                    QCElement2 = ChemicalElements.Al.AtomicNumber;
                    QCElement3 = ChemicalElements.Al.AtomicNumber;

                }
                else if (value == QCAnalysisTaskElement.C)
                {
                    QCElement1 = ChemicalElements.C.AtomicNumber;
                    QCElement2 = ChemicalElements.C.AtomicNumber;
                    QCElement3 = ChemicalElements.C.AtomicNumber;
                }
                OnPropertyChanged(nameof(QcElement));
            }
        }

        /// <summary>
        /// Base acquisition length in seconds; AcquireEDS multiplies it by four for beam energies
        /// above 10000 and up to 17500.
        /// </summary>
        [PropertyData]
        public int TimerInterval
        {
            get => _timerInterval;
            set { _timerInterval = value; OnPropertyChanged(nameof(TimerInterval)); }
        }

        /// <summary>
        /// Atomic number of the first of three lines fitted by AnalyzeAcquiredSpectrumCu; the Al
        /// and C analyses do not read the QCElement or QCLine properties.
        /// </summary>
        [PropertyData]
        public int QCElement1
        {
            get => _qcElement1;
            set { _qcElement1 = value; OnPropertyChanged(nameof(QCElement1)); }
        }

        /// <summary>
        /// Index into the element's BasicEmissionLines list, read through GetLine; an index beyond
        /// that list's length makes the lookup throw.
        /// </summary>
        [PropertyData]
        public int QCLine1
        {
            get => _qcLine1;
            set { _qcLine1 = value; OnPropertyChanged(nameof(QCLine1)); }
        }

        [PropertyData]
        public int QCElement2
        {
            get => _qcElement2;
            set { _qcElement2 = value; OnPropertyChanged(nameof(QCElement2)); }
        }

        [PropertyData]
        public int QCLine2
        {
            get => _qcLine2;
            set { _qcLine2 = value; OnPropertyChanged(nameof(QCLine2)); }
        }

        [PropertyData]
        public int QCElement3
        {
            get => _qcElement3;
            set { _qcElement3 = value; OnPropertyChanged(nameof(QCElement3)); }
        }

        [PropertyData]
        public int QCLine3
        {
            get => _qcLine3;
            set { _qcLine3 = value; OnPropertyChanged(nameof(QCLine3)); }
        }

        #region private definitions

        private bool _saveStageImage = true;
        private QCAnalysisTaskElement _qcElement = QCAnalysisTaskElement.Cu;
        private int _timerInterval = 30;
        /// <summary>
        /// With the QCLine defaults of 0, 1 and 2, the Cu analysis fits the first three basic
        /// emission lines of copper.
        /// </summary>
        private int _qcElement1 = ChemicalElements.Cu.AtomicNumber;
        private int _qcElement2 = ChemicalElements.Cu.AtomicNumber;
        private int _qcLine2 = 1;
        private int _qcElement3 = ChemicalElements.Cu.AtomicNumber;
        private int _qcLine3 = 2;
        private int _qcLine1;

        #endregion

        #region IDisposable

        private bool _disposed = false;

        /// <summary>
        /// Disposes the cancellation source once; later calls return early because _disposed is
        /// already true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(_disposed)
            {
                return;
            }
            _stopCancellation?.Dispose();
            _disposed = true;
            if (disposing)
                GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// Reading the settings here means a bad or unreadable settings file makes construction
        /// itself throw.
        /// </summary>
        public QCAnalysisTask()
        {
            QcTaskSetting = LoadSettings();
        }

        private QCAnalysisTaskSettings LoadSettings()
        {
            string fname = FileFactory.GetConfigurationFilePath("Engine/Configuration/QcTaskSettings.xml");
            return GetQcTaskSettings(fname);
        }

        /// <summary>
        /// Three outcomes: if the file is missing but its folder exists, defaults are written to it
        /// and returned; if the folder is missing too, defaults are returned without writing;
        /// otherwise the file is deserialized and any reader or serializer exception leaves this
        /// method.
        /// </summary>
        private QCAnalysisTaskSettings GetQcTaskSettings(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(QCAnalysisTaskSettings));
            QCAnalysisTaskSettings settings;
            if (!File.Exists(filename))
            {
                // Defaults are written so that a later run finds a file to edit and load.
                if (Directory.Exists(Path.GetDirectoryName(filename)))
                {
                    Log.LogInformation($"Creating QC Task settings : {filename}");
                    settings = new QCAnalysisTaskSettings();
                    using (XmlWriter writer = XmlWriter.Create(filename))
                    {
                        serializer.Serialize(writer, settings);
                    }

                    return settings;

                }
                else
                {
                    Log.LogWarning($"Can't create QC Task settings : {filename}");
                }
            }

            // Reached with the file present, or with both file and folder missing after the
            // warning above, in which case the else branch returns fresh defaults.
            if (File.Exists(filename))
            {
                Log.LogInformation($"Loading QC Task settings : {filename}");
                using (XmlReader reader = XmlReader.Create(filename))
                {
                    settings = (QCAnalysisTaskSettings)serializer.Deserialize(reader);
                }
            }
            else
            {
                Log.LogWarning($"File {filename} doesn't exist ! Using default QC task settings.");
                return new QCAnalysisTaskSettings();
            }

            return settings;
        }

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new QCAnalysisTaskGUI(this);
        }

        /// <summary>
        /// Steps run in order: detector check, stage move, optional image capture, then AcquireEDS;
        /// the token cancels the one-second waits, which throw when it fires.
        /// </summary>
        private async Task<TaskFinished> Execute(CancellationToken token)
        {
            VirtualDeviceTree vdTree = RAFAPlugin.TaskVDTree;

            // A position of 0 on the detector type is taken as no detector, and the run fails
            // before the stage moves.
            if (vdTree.VirtualSEM.EDS.DetectorType.EnginePos == 0)
            {
                Log.LogError("EDS detector is not available.");
                return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString("Task_EDSDetectorIsNotAvailable"));
            }

            Log.LogDebug("Moving to stage point");
            RecordMessage(LogLevel.Information, "Output", Resources.ResourceManager.GetLocalizatedString("AutoEDXCalibTask_MoveToStagePoint"));
            // The stub is looked up by StubName and the point by StubIndex, the pair that
            // GetIssues checks for a selection.
            StagePoint pt = RAFAStage[StubName][(int) StubIndex];
            StageMoveResult result = await Utils.MoveStageTo(Plugin, pt, true);
            // A failed move records the error in the run progress file and a run-failure status
            // entry before the task returns failed.
            if (result == StageMoveResult.Failed)
            {
                var error = Resources.ResourceManager.GetLocalizatedString("QCAnalysisTask_CouldntReachQualityCheckPoint");
                Log.LogError(error.ToString());
                Plugin.ProgressTxt.CurrentRunProgressFile.AddData(RunProgressFile.NonPageError.FailedGoToStub, error.ToString(USCulture));
                RunStatusDataEntry(RunStatusDataType.RunFailure, "", 0, 0, 0);
                return TaskFinished.Failed(error);
            }

            // Scanning is reset and slowed before the image request so the captured frame is the
            // slow scan, not a frame from the previous settings.
            if (SaveStageImage)
            {
                RAFAPlugin.ResetScanningSettings(vdTree, 512, -50);

                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), token);
                // Slow-down the scan
                await vdTree.VirtualSEM.Imaging.Scanning.ScanSpeed.SetValue(16, 1e-3);

                // Polls once a second while the EDS start/stop position reads 1, so the image
                // request does not overlap a running acquisition; cancellation ends the wait with
                // an exception.
                while (vdTree.VirtualSEM.EDS.EDSStartStop.EnginePos == 1) // wait until EDS has finished acquiring
                {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), token);
                }

                Log.LogDebug("Request image");
                // Stored in a field rather than passed on, because EDSCollectionComplete reads it
                // after AcquireEDS returns.
                _scannedImage = await RequestImage();
                Log.LogDebug("Image completed");
                RecordMessage(LogLevel.Information, "Output", Resources.ResourceManager.GetLocalizatedString("AnalyzeStagePointTask_ReceivedAnImage"));
            }
            return await AcquireEDS(token);
        }

        /// <summary>
        /// Works out the acquisition length, runs the acquisition to completion under the same
        /// token, then hands the result to EDSCollectionComplete.
        /// </summary>
        private async Task<TaskFinished> AcquireEDS(CancellationToken token)
        {
            Log.LogDebug("Acquiring EDS");
            RecordMessage(LogLevel.Information, "Output", Resources.ResourceManager.GetLocalizatedString("QCAnalysisTask_AcquiringEDS"));
            var vdTree = RAFAPlugin.TaskVDTree;
            int seconds = TimerInterval;
            // Example: TimerInterval 30 at 15000 gives 120 seconds; at exactly 10000 the test is
            // false and 30 seconds are used, while 17500 still gives 120.
            if (vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.BeamEnergy.EngineValue.Quantity > 10000 && vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.BeamEnergy.EngineValue.Quantity <=17500)
            {
                seconds *= 4;
            }
            var acquireEds = new AcquireEds(Plugin, RAFAPlugin.TaskVDTree, TimeSpan.FromSeconds(seconds), true);
            await acquireEds.Execute(token);
            return EDSCollectionComplete(acquireEds);
        }

        /// <summary>
        /// Builds the QC record, writes the .qc file and optional TIFF, and maps Success to the
        /// task result; the order of the first steps matters because later analysis reads values
        /// set earlier.
        /// </summary>
        private TaskFinished EDSCollectionComplete(AcquireEds acquireEds)
        {
            Log.LogDebug("EDS acquiring complete");
            RecordMessage(LogLevel.Information, "Output", Resources.ResourceManager.GetLocalizatedString("QCAnalysisTask_EDSCollectionComplete"));
            QcEdsStats currentEDS = new QcEdsStats();

            // Must precede AnalyzeAcquiredSpectrum, which passes EdsGain to the line fitter; gain
            // and offset are read from RAFAPlugin.VDTree while the other readings come from
            // TaskVDTree.
            AppendEdsCalibration(RAFAPlugin.VDTree, currentEDS);
            // The acquisition time comes first: count rates are counts per second acquired.
            VirtualDeviceTree vdTree = RAFAPlugin.TaskVDTree;
            currentEDS.EdsAcquisitionTime = TimeSpan.FromSeconds(vdTree.VirtualSEM.EDS.AcquisitionTime.EngineValue.Quantity);
            AnalyzeAcquiredSpectrum(acquireEds.EDSSpectrum, currentEDS);
            AnalyzeAcquiredVideoLevels(acquireEds.VideoLevels, currentEDS, _scannedImage);
            currentEDS.DeadPercentTime = acquireEds.DeadPercentTime;
            currentEDS.CollectionDate = $"{DateTime.Today.Day}/{DateTime.Today.Month}/{DateTime.Today.Year}";
            // Twelve-hour clock text with the first letter of AM/PM: hour 13 gives "1:05P", noon
            // "12:05P" and midnight "12:05A".
            currentEDS.CollectionTime = DateTime.Now.ToString("h:mmt", InvariantInfo);
            currentEDS.WorkingDistance = vdTree.VirtualSEM.Imaging.Optics.WorkingDistance.EngineValue.Quantity;
            currentEDS.CondenserCurrent = vdTree.VirtualSEM.Imaging.Optics.Condenser.EngineValue.Quantity;
            currentEDS.EmissionCurrent = vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.Emission.EngineValue.Quantity;
            currentEDS.FilamentDrive = vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.EngineValue.Quantity;
            currentEDS.FilamentLife = vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentTime.EngineValue.Quantity;
            // Compares whole seconds against the constant; the acquisition time is the engine's
            // reported value, not the requested length.
            if (currentEDS.EdsAcquisitionTime.TotalSeconds < MINIMUM_EDS_QC_LIVETIME)
            {
                Log.LogDebug("Failing QC due to a very short acquisition time.");
            }

            Log.LogDebug(currentEDS.ToLogMessage());
            // The .qc file takes the recipe's name with its extension replaced and sits in the
            // recipe's folder; with no folder part, no file is written.
            string pFileNameWithExtension = RAFAPlugin.CurrentRecipeFileName;

            string pFilePath = Path.GetDirectoryName(RAFAPlugin.CurrentRecipeFileName);
            pFileNameWithExtension =
                Path.GetFileNameWithoutExtension(pFileNameWithExtension);
            if (pFilePath != null)
            {
                string filename = Path.Combine(pFilePath,
                    pFileNameWithExtension + ".qc");
                Log.LogDebug($"Saving Qc file : {filename}");
                // For Cu and Custom runs WriteQCData sets Success, so skipping this call leaves
                // that value as the analysis left it for the check below.
                AddToQCFile(currentEDS, filename);
                Log.LogDebug("Qc file saved");
            }

            // Uses the field set in Execute, which is only captured when this same flag is on.
            if (SaveStageImage)
            {
                Log.LogDebug("Saving Tiff file");
                CreateQcTiff(_scannedImage, acquireEds.EDSSpectrum);
                Log.LogDebug("Tiff file saved");
            }
            Log.LogDebug("EDS collection completed");

            // For Al and C, Success comes from the peak test in the analysis; for Cu and Custom it
            // is the calibration verdict set in WriteQCData.
            if (!currentEDS.Success)
            {
                return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString("Task_Failed_UnsuccessfulEdsResult"));
            }
            return TaskFinished.Success(Resources.ResourceManager.GetLocalizatedString("Task_succeeded"));
        }

        /// <summary>
        /// Both values are truncated from the engine positions to whole numbers before storing.
        /// </summary>
        private static void AppendEdsCalibration(VirtualDeviceTree vdTree, QcEdsStats edsStats)
        {
            edsStats.EdsGain = (int)vdTree.VirtualSEM.EDS.AmptekTotalGain.EnginePos;
            edsStats.EdsOffset = (int)vdTree.VirtualSEM.EDS.Offset.EnginePos;
        }

        /// <summary>
        /// Custom shares the Cu path, which fits the three configured QCElement and QCLine lines
        /// rather than one fixed line.
        /// </summary>
        private void AnalyzeAcquiredSpectrum(uint[] edsSpectrum, QcEdsStats currentEDS)
        {
            switch (QcElement)
            {
                case QCAnalysisTaskElement.Al:
                    AnalyzeAcquiredSpectrumAl(edsSpectrum, currentEDS);
                    break;
                case QCAnalysisTaskElement.Cu:
                case QCAnalysisTaskElement.Custom:
                    AnalyzeAcquiredSpectrumCu(edsSpectrum, currentEDS);
                    break;
                case QCAnalysisTaskElement.C:
                    AnalyzeAcquiredSpectrumC(edsSpectrum, currentEDS);
                    break;

            }
            // The total over every channel, independent of which element was analysed, divided by
            // the acquisition time to give counts per second.
            uint overall = (uint)edsSpectrum.Sum(item => item);
            // Rate uses the time acquired, which at 10–17.5 kV is four times TimerInterval.
            currentEDS.OverallRate = (double)overall / currentEDS.EdsAcquisitionTime.TotalSeconds;
            currentEDS.FilamentLife = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentTime.EngineValue.Quantity;


        }

        /// <summary>
        /// Fits only the first basic emission line of carbon; if the fitter returns no line,
        /// nothing is added to Lines and Success is not set here.
        /// </summary>
        private void AnalyzeAcquiredSpectrumC(uint[] edsSpectrum, QcEdsStats currentEDS)
        {
            Log.LogDebug("Start C spectrum analysis");
            QualityCheckFitter fitter1 = new QualityCheckFitter(
                             new[] {
                                 GetLine(ChemicalElements.C.AtomicNumber, 0)
                             },
                             edsSpectrum,
                             currentEDS.EdsGain);
            fitter1.Fit();
            Log.LogDebug($"{fitter1.FittedLines.Count()} fitted lines");

            if (fitter1.FittedLines.Any())
            {
                // Only the first fitted line is used; the fitter was given a single line.
                QualityCheckFit fit = fitter1.FittedLines.ToArray()[0];
                Log.LogDebug(fit.ToLogMessage());
                //check for peaks
                long sum = edsSpectrum.Sum(item => item);
                // Share of all counts that fall in the fitted peak, as a percentage; e.g. 40000
                // peak counts out of 100000 total gives 40.
                double fitsum = ((fit.Counts / (double)sum) * 100.0d);
                Log.LogDebug($"Counts {sum}; % {fitsum}" );
                // Below half of all counts, the run fails and a line of zeros with the expected
                // position is recorded so the report still shows the element.
                if (fitsum < 50.0d)
                {
                    Log.LogDebug("% in peak less then threshold (50)");
                    currentEDS.Success = false;
                    QcEdsLineStats qStats = new QcEdsLineStats
                    {
                        AtomicNumber = ChemicalElements.C.AtomicNumber,
                        Fwhm = 0.0d,
                        CountsPerSecond = 0,
                        FwhmMn = 0.0d,
                        LinePosition = QcTaskSetting.CKa1Position,
                        Centroid = 0,
                        LineName = ""
                    };
                    currentEDS.Lines.Add(qStats);
                }
                else
                {
                    // Passes only when the fitted centre lies strictly within the configured
                    // tolerance of the expected carbon position.
                    currentEDS.Success = (Math.Abs(fit.Center - QcTaskSetting.CKa1Position) < QcTaskSetting.CKa1Tolerance);
                    // Counts per second are fit counts over acquisition seconds, rounded: 6000
                    // counts over 30 seconds gives 200.
                    QcEdsLineStats qStats = new QcEdsLineStats
                    {
                        AtomicNumber = ChemicalElements.C.AtomicNumber,
                        Fwhm = fit.Fwhm,
                        CountsPerSecond = (int)Math.Round(fit.Counts / currentEDS.EdsAcquisitionTime.TotalSeconds),
                        FwhmMn = fit.FwhmMn,
                        LinePosition = QcTaskSetting.CKa1Position,
                        Centroid = (int)fit.Center,
                        LineName = fit.Line.Id.ToString()
                    };
                    // A NaN or negative width is stored as 0 so the report prints a number.
                    if (double.IsNaN(qStats.FwhmMn) || qStats.FwhmMn < 0)
                    {
                        qStats.FwhmMn = 0;
                    }

                    currentEDS.Lines.Add(qStats);
                }
            }
            Log.LogDebug("End C spectrum analysis");
        }

        /// <summary>
        /// Same steps as the carbon analysis, using aluminium's first basic emission line and the
        /// aluminium position and tolerance from the settings.
        /// </summary>
        private void AnalyzeAcquiredSpectrumAl(uint[] edsSpectrum, QcEdsStats currentEDS)
        {
            Log.LogDebug("Start Al spectrum analysis");
            QualityCheckFitter fitter1 = new QualityCheckFitter(
                             new[] {
                                 GetLine(ChemicalElements.Al.AtomicNumber, 0)
                             },
                             edsSpectrum,
                             currentEDS.EdsGain);
            fitter1.Fit();
            Log.LogDebug($"{fitter1.FittedLines.Count()} fitted lines");

            if (fitter1.FittedLines.Any())
            {
                QualityCheckFit fit = fitter1.FittedLines.ToArray()[0];
                Log.LogDebug(fit.ToLogMessage());
                //check for peaks
                long sum = edsSpectrum.Sum(item => item);
                double fitsum = ((fit.Counts / (double)sum) * 100.0d);
                Log.LogDebug($"Counts {sum}; % {fitsum}" );
                if (fitsum < 50.0d)
                {
                    Log.LogDebug("% in peak less then threshold (50)");
                    currentEDS.Success = false;
                    QcEdsLineStats qStats = new QcEdsLineStats
                    {
                        AtomicNumber = ChemicalElements.Al.AtomicNumber,
                        Fwhm = 0.0d,
                        CountsPerSecond = 0,
                        FwhmMn = 0.0d,
                        LinePosition = QcTaskSetting.AlKa1Position,
                        Centroid = 0,
                        LineName = ""
                    };
                    currentEDS.Lines.Add(qStats);
                }
                else
                {
                    // Strictly less than the tolerance; a centre exactly at the tolerance boundary
                    // fails.
                    currentEDS.Success = (Math.Abs(fit.Center - QcTaskSetting.AlKa1Position) < QcTaskSetting.AlKa1Tolerance);
                    QcEdsLineStats qStats = new QcEdsLineStats
                    {
                        AtomicNumber = ChemicalElements.Al.AtomicNumber,
                        Fwhm = fit.Fwhm,
                        CountsPerSecond = (int)Math.Round(fit.Counts / currentEDS.EdsAcquisitionTime.TotalSeconds),
                        FwhmMn = fit.FwhmMn,
                        LinePosition = QcTaskSetting.AlKa1Position,
                        Centroid = (int)fit.Center,
                        LineName = fit.Line.Id.ToString()
                    };
                    // NaN or negative widths are clamped to 0 before the line is stored.
                    if (double.IsNaN(qStats.FwhmMn) || qStats.FwhmMn < 0)
                    {
                        qStats.FwhmMn = 0;
                    }

                    currentEDS.Lines.Add(qStats);
                }
            }
            Log.LogDebug("End Al spectrum analysis");
        }

        /// <summary>
        /// Fits the three configured lines together and records up to three results; pass or fail
        /// is not set here but later in WriteQCData from the calibration values read below.
        /// </summary>
        private void AnalyzeAcquiredSpectrumCu(uint[] edsSpectrum, QcEdsStats currentEDS)
        {
            Log.LogDebug("Start Cu spectrum analysis");
            QualityCheckFitter fitter1 = new QualityCheckFitter(
                new[] {
                    GetLine(QCElement1, QCLine1),
                    GetLine(QCElement2, QCLine2),
                    GetLine(QCElement3, QCLine3)
                },
                edsSpectrum,
                currentEDS.EdsGain);
            fitter1.Fit();
            
            // Calibration gain and offset are rounded to three decimals, the precision printed in
            // the report and checked by the EdsHelper range tests.
            currentEDS.EdsCalibrationSpectrumGain = Math.Round((double)RAFAPlugin.TaskVDTree.LocalDevices.EDSCalibrationFit.Value.Quantity, 3);
            currentEDS.EdsCalibrationSpectrumOffset = Math.Round((double)RAFAPlugin.TaskVDTree.LocalDevices.EDSCalibrationSpectrumOffset.Value.Quantity, 3);

            Log.LogDebug($"Spectrum gain {currentEDS.EdsCalibrationSpectrumGain}, Spectrum offset {currentEDS.EdsCalibrationSpectrumOffset}");

            QualityCheckFit[] finalLines = fitter1.FittedLines.ToArray();
            // At most three lines are recorded; fewer fitted lines give fewer entries, and
            // WriteQCData pads the report with blank lines.
            for (int i = 0; i < Math.Min(3, finalLines.Length); i++)
            {
                QualityCheckFit fitItem = finalLines[i];
                Log.LogDebug(fitItem.ToLogMessage());
                QcEdsLineStats qStats = new QcEdsLineStats()
                {
                    Fwhm = fitItem.Fwhm,
                    CountsPerSecond = (int)Math.Round(fitItem.Counts / currentEDS.EdsAcquisitionTime.TotalSeconds),
                    FwhmMn = fitItem.FwhmMn,
                    Centroid = (int)fitItem.Center,
                    LineName = fitItem.Line.Id.ToString()
                };
                // The atomic number is taken from the position in the fitted list, so the i-th
                // fitted line is assumed to belong to the i-th configured element.
                switch (i)
                {
                    case 0:
                        qStats.AtomicNumber = QCElement1;
                        break;
                    case 1:
                        qStats.AtomicNumber = QCElement2;
                        break;
                    case 2:
                        qStats.AtomicNumber = QCElement3;
                        break;
                }
                // The expected position comes from a peak lookup by element and line rather than
                // from the settings, unlike the Al and C paths.
                qStats.LinePosition = SpectrumFitter.FindPeakNearest(qStats.AtomicNumber, fitItem.Line.Id, 135);

                if (double.IsNaN(qStats.FwhmMn) || qStats.FwhmMn < 0)
                {
                    qStats.FwhmMn = 0;
                }

                currentEDS.Lines.Add(qStats);
            }
            Log.LogDebug("End Cu spectrum analysis");
        }

        /// <summary>
        /// Index lineNo selects from the element's basic emission lines; the element lookup and
        /// indexing are not guarded here.
        /// </summary>
        private static EmissionLine GetLine(int atomicNo, int lineNo)
        {
            return ChemicalElements.GetElement(atomicNo).BasicEmissionLines[lineNo];
        }

        private void AddToQCFile(QcEdsStats currentEDS, string pFilePath)
        {
            // Opens in append mode, so each run adds one block to the end and a missing file is
            // created.
            using (TextWriter file = new StreamWriter(pFilePath, true))
            {
                WriteQCData(currentEDS, file);
            }
            // Sends the whole accumulated file content, including every earlier run, not just the
            // block just written.
            SendTextToClient(File.ReadAllText(pFilePath));
        }

        /// <summary>
        /// Mean and population standard deviation, dividing by the count: 10, 20, 30 give 20 and
        /// the square root of 200/3, about 8.16; an empty list makes Average throw.
        /// </summary>
        private static (double avg, double sigmaX) CalculateAverageMetric(System.Collections.Generic.List<double> values)
        {
            double avg = values.Average();
            double sigmaX = Math.Sqrt(values.Select(val => (val - avg) * (val - avg)).Sum() / values.Count);
            return (avg, sigmaX);
        }

        /// <summary>
        /// For each self acquisition, the video averages are directly calculated during acquisition. For the SS case, we compute them from the image center
        /// </summary>
        /// <param name="acquisitionVideoLevels">self-acquisition</param>
        private static void AnalyzeAcquiredVideoLevels(System.Collections.Generic.List<double> acquisitionVideoLevels, QcEdsStats currentEDS, Option<GrayscaleBitmap> imageOpt)
        {
            double avg, sigmaX;
            // The acquisition's own video levels win; the image is used only when that list is
            // empty, and with neither both values are 0.
            if (acquisitionVideoLevels.Count > 0)
            {
                (avg, sigmaX) = CalculateAverageMetric(acquisitionVideoLevels);
            }
            else if (imageOpt.HasValue)
            {
                GrayscaleBitmap image = imageOpt.Value;
                (avg, sigmaX) = CalculateAverageMetric(TakePixelsFromCenterOfImage(image));
            }
            else
            {
                avg = 0.0;
                sigmaX = 0.0;
            }

            currentEDS.VideoLevelAverage = avg;
            currentEDS.VideoLevelStandardDeviation = sigmaX;
        }

        /// <summary>
        /// Produces one value per image row, the mean of every pixel in that row across the full
        /// width; CalculateAverageMetric then works on those row means.
        /// </summary>
        private static System.Collections.Generic.List<double> TakePixelsFromCenterOfImage(GrayscaleBitmap image)
        {
            System.Collections.Generic.List<double> averages = new System.Collections.Generic.List<double>();
            for (int y = 0; y < image.Height; y++)
            {
                double avg = 0;
                for (int x = 0; x < image.Width; x++)
                {
                    avg += image.GetColorAt(x, y);
                }
                // Divides by the width in floating point; a zero-width image yields NaN or
                // infinity per row.
                averages.Add(avg / image.Width);
            }
            return averages;
        }

        /// <summary>
        /// Formats one report block into a StringWriter and writes it to the target in a single
        /// call; for Cu and Custom it also sets currentEDS.Success, so it must run before that flag
        /// is read.
        /// </summary>
        private void WriteQCData(QcEdsStats currentEDS, TextWriter writeFile)
        {
            using (TextWriter file = new StringWriter())
            {
                string succ;
                // Al and C keep the verdict from their peak test; every other element choice is
                // judged by calibration values instead.
                if (QcElement == QCAnalysisTaskElement.Al || QcElement == QCAnalysisTaskElement.C)
                {
                    succ = currentEDS.Success ? "PASS" : "FAIL";
                }
                else
                {
                    // All three checks must hold: gain in range, spectrum offset in range, and
                    // acquisition time above the helper's minimum.
                    bool isCuPass = EdsHelper.IsInCalibrationRange(currentEDS.EdsCalibrationSpectrumGain)
                        && EdsHelper.IsSpectrumOffsetInCalibrationRange(currentEDS.EdsCalibrationSpectrumOffset)
                        && EdsHelper.IsAcquisitionTimeMoreThanMin(currentEDS.EdsAcquisitionTime.TotalSeconds);
                    currentEDS.Success = isCuPass;
                    // A gain of 0 or less prints a fixed message instead of the calibration
                    // figures, though Success still holds the value computed above.
                    succ = currentEDS.EdsCalibrationSpectrumGain > 0 ? $"{currentEDS.EdsCalibrationSpectrumGain:F3} eV/ch, {currentEDS.EdsCalibrationSpectrumOffset:F3} (gain: {currentEDS.EdsGain}, offset: {currentEDS.EdsOffset}) {(isCuPass ? "PASS" : "FAIL")}" : "One of the elements isn't copper.";
                }
                // Splits seconds of filament life into h:m:s by truncation: 7384.9 gives 2, 3 and
                // 4, printed as 2:3:4 with no zero padding.
                int hours = (int)Math.Truncate(currentEDS.FilamentLife / 3600);
                int minutes = (int)Math.Truncate((currentEDS.FilamentLife - hours * 3600) / 60);
                int seconds = (int)Math.Truncate(currentEDS.FilamentLife - hours * 3600 - minutes * 60);
                file.WriteLine("*************************************************************");
                file.WriteLine("Standard Material Quality Control Run   {0}   {1}   {2}", currentEDS.CollectionDate, currentEDS.CollectionTime, currentEDS.QCRunComment);
                file.WriteLine("        Analysis WD: {0} mm", Math.Round(currentEDS.WorkingDistance, 2));
                file.WriteLine("   Emission Current: {0} μA", Math.Round(currentEDS.EmissionCurrent, 2));
                file.WriteLine("     Filament Drive: {0} %", Math.Round(currentEDS.FilamentDrive, 2));
                file.WriteLine("      Filament Life: " + hours + ":" + minutes + ":" + seconds);
                file.WriteLine("Average Video Level: {0}({1})", Math.Round(currentEDS.VideoLevelAverage, 2), Math.Round(currentEDS.VideoLevelStandardDeviation, 2));
                file.WriteLine("-------------------------------------------------------------");
                file.WriteLine("");
                file.WriteLine("  Dead Time Percent: {0} %", Math.Round(currentEDS.DeadPercentTime, 2));
                file.WriteLine("   Acquisition time: {0} s", currentEDS.EdsAcquisitionTime.TotalSeconds);
                file.WriteLine("    Eds calibration: {0}", succ);
                file.WriteLine("       Overall Rate: {0} cps", Math.Truncate(currentEDS.OverallRate));
                file.WriteLine("                           Centroid    FWHM        CPS         FWHM(MN)");
                // One row per recorded line, padded into fixed-width columns under the header
                // above; FwhmMn is truncated and not padded as the last column.
                for (int i = 0; i < currentEDS.Lines.Count; i++)
                {
                    file.WriteLine("    {0}) {1}{2}{3}{4}{5}{6}{7}", i + 1,
                        ChemicalElements.GetElement(currentEDS.Lines[i].AtomicNumber).Symbol.PadRight(4),
                        currentEDS.Lines[i].LineName.PadRight(3),
                        ("(" + (int)currentEDS.Lines[i].LinePosition + ")").PadRight(13),
                        currentEDS.Lines[i].Centroid.ToString().PadRight(12),
                        ((int)Math.Truncate(currentEDS.Lines[i].Fwhm)).ToString().PadRight(12),
                        currentEDS.Lines[i].CountsPerSecond.ToString().PadRight(12),
                        Math.Truncate(currentEDS.Lines[i].FwhmMn));
                }
                // Keeps each block at least three line rows tall when fewer lines were fitted.
                for (var i = currentEDS.Lines.Count; i < 3; i++)
                {
                    file.WriteLine();
                }
                writeFile.Write(file.ToString());
            }
        }

        /// <summary>
        /// Wraps the text as UTF-8 bytes in a text-file object, serializes it into the message body
        /// and publishes it on the plugin's message stream.
        /// </summary>
        private void SendTextToClient(string text)
        {
            // An empty report is replaced by a timestamped notice so the client always receives
            // some text.
            if (string.IsNullOrEmpty(text))
                text = $"{DateTime.Now:G} - No quality control was run.";

            byte[] textBytes = Encoding.UTF8.GetBytes(text);
            SEMMessage msg = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.ChemistryFileData, 0, 0);
            GeneralTxtFile textFile = new GeneralTxtFile(textBytes);
            msg.data = Serialize.rawSerialize(textFile);
            // set the recipient to the ADM so that it forwards it on to the client
            msg.mHeader.mRecipient.VALUE = (uint)SubscriberType.BECKHOFF;
            // Chemistry file data
            msg.mHeader.mPacketType = (uint)SEMMessage.SEMMessages.ChemistryFileData;
            Plugin.PlugInMessageStream.PublishMessage(SubscriptionType.SerializedMessage, msg);
        }

        private void CreateQcTiff(GrayscaleBitmap pImage, uint[] edsSpectrum)
        {
            DateTime dt = DateTime.Now;
            // The file name uses ddMMMyy_hhmmss plus the first letter of AM/PM; a QC run takes at
            // least its acquisition time, so no two runs share a name.
            var filename = $@"{RAFAPlugin.CurrentAnalysisDirectory}\QC\Mt{ID}_{dt.ToString("ddMMMyy_hhmmsst", InvariantInfo)}.tif";
            var dir = Path.GetDirectoryName(filename);
            if(!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            TiffBuilder tiff = new TiffBuilder(filename);
            tiff.SetImage(pImage);
            TiffTagGen tags = new TiffTagGen();
            // Computed from pixel size times pixel count; e.g. 0.5 and 512 give 88900/256, about
            // 347.27, and with zoom 2 DisplayMag becomes round(173.6) = 174.
            double totalMag = 88900 / (RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.HPixelSize.EngineValue.Quantity *
                                 RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Scanning.HPixelDim.Value.Quantity);
            tags.Mag = RAFAPlugin.TaskVDTree.LocalDevices.Magnification.EngineValue.Quantity.ToString(USCulture);
            tags.DisplayMag = (int)Math.Round(totalMag / RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Scanning.Zoom.EngineValue.Quantity);
            // Stored as the reciprocal of the zoom, so zoom 2 is written as 0.5.
            tags.Zoom = (1 / RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Scanning.Zoom.EngineValue.Quantity).ToString(USCulture);
            tags.PixelSizeH = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.HPixelSize.EngineValue.Quantity.ToString(USCulture);
            tags.PixelSizeV = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.VPixelSize.EngineValue.Quantity.ToString(USCulture);
            tags.Instrument = "";
            tags.Operator = "";
            tags.Caption = "";

            tags.WorkingDistance = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.EngineValue.Quantity.ToString(USCulture);
            tags.SpotSize = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.COSpot.EngineValue.Quantity.ToString(USCulture);
            tags.ProbeCurrent = "0.0"; //don't have probe current on quanta yet
            // Beam energy divided by 1000 before formatting.
            tags.AcceleratingVoltage = (RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.BeamEnergy.EngineValue.Quantity / 1000f).ToString(USCulture);

            // Date and time use the current culture's patterns, while the numeric tags use
            // USCulture.
            tags.AnalysisDate = DateTime.Today.ToString("d");
            tags.AnalysisTime = DateTime.Now.ToString("hh:mm:ss tt");

            tags.TakeOffAngle = RAFAPlugin.TaskVDTree.VirtualSEM.EDS.DetectorTilt.EngineValue.Quantity.ToString(USCulture);
            tags.LiveTime = RAFAPlugin.TaskVDTree.VirtualSEM.EDS.LiveTime.EngineValue.Quantity.ToString(USCulture);
            tags.AcquisitionTime = RAFAPlugin.TaskVDTree.VirtualSEM.EDS.AcquisitionTime.EngineValue.Quantity.ToString(USCulture);
            tags.DeadPercent = RAFAPlugin.TaskVDTree.VirtualSEM.EDS.DeadPercent.EngineValue.Quantity.ToString(USCulture);
            // Half the scan dimension minus one; a 512-pixel dimension gives 255.
            tags.BeamX = ((RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Scanning.HPixelDim.EnginePos / 2) - 1).ToString(USCulture);
            tags.BeamY = ((RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Scanning.VPixelDim.EnginePos / 2) - 1).ToString(USCulture);
            tags.StageX = RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.XPosition.EngineValue.Quantity.ToString(USCulture);
            tags.StageY = RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.YPosition.EngineValue.Quantity.ToString(USCulture);
            tags.StageZ = RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.ZPosition.EngineValue.Quantity.ToString(USCulture);
            tags.StageR = RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.Rotation.EngineValue.Quantity.ToString(USCulture);
            tags.StageT = RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.Tilt.EngineValue.Quantity.ToString(USCulture);
            tags.StageB = RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.Bank.EngineValue.Quantity.ToString(USCulture);
            //project number remains empty
            //sample number remains empty
            //client number can be empty
            tags.ClientName = "";
            tags.ProjectName = "";
            tags.ProjectNumber = "";
            tags.SampleNumber = "";
            tags.ClientNumber = "";
            tags.SampleGroup = "";
            tags.SampleDescription = "";
            // Tags must be set before Save; the spectrum is stored in the same file alongside the
            // image.
            tiff.SetTags(tags);
            tiff.SetSpectrum(edsSpectrum);
            tiff.Save();
        }

        /// <summary>
        /// Reports a missing stub, where the text "null" counts as none, and a stub index equal to
        /// the invalid marker.
        /// </summary>
        protected override void GetIssues(IssuesCollection issues)
        {
            if (string.IsNullOrEmpty(_stubName) || _stubName == "null")
            {
                issues.Add(Resources.Task_IssueStubNotSelected);
            }

            if (StubIndex == INVALID_STUB_INDEX)
            {
                issues.Add(Resources.Task_IssueStagePointNotSelected);
            }
        }

        #region private definitions

        private int _id;
        private int _progress;

        #endregion

        #region ITask properties

        /// <summary>
        /// Also used in the QC TIFF file name, so it ties each image to its task.
        /// </summary>
        public int ID
        {
            get => _id;
            set { _id = value; OnPropertyChanged(nameof(ID)); }
        }

        public int Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        [PropertyData]
        public bool StopOnFailure
        {
            get => _stopOnFailure;
            set { _stopOnFailure = value; OnPropertyChanged(nameof(StopOnFailure)); }
        }

        #endregion

        #region private definitions

        private bool _stopOnFailure;

        #endregion
        #region ITask properties

        /// <summary>
        /// A value of 0 is returned for every instance.
        /// </summary>
        public int TimeOutValue => 0;

        public TaskStyle Style
        {
            get => _style;
            set { _style = value; OnPropertyChanged(nameof(Style)); }
        }

        #endregion

        #region private definitions

        private TaskStyle _style;

        #endregion
        #region IAnalyzeStagePointTaskBase properties

        private string _stubName;
        private uint _stubIndex;
        private bool _useStub = true;
        private bool _useStubIndex = true;

        public bool UseStub
        {
            get => _useStub;
            set { _useStub = value; OnPropertyChanged(nameof(UseStub)); }
        }

        /// <summary>
        /// Changing the stub resets StubIndex to 0, so the point index always refers to the newly
        /// chosen stub.
        /// </summary>
        [PropertyData]
        public string StubName
        {
            get => _stubName;
            set
            {
                _stubName = value;
                OnPropertyChanged(nameof(StubName));
                InvalidateIssues();
                StubIndex = 0;
            }
        }

        public bool UseStubIndex
        {
            get => _useStubIndex;
            set { _useStubIndex = value; OnPropertyChanged(nameof(UseStubIndex)); }
        }

        [PropertyData]
        public uint StubIndex
        {
            get => _stubIndex;
            set { _stubIndex = value; OnPropertyChanged(nameof(StubIndex)); InvalidateIssues(); }
        }

        /// <summary>
        /// Always reports true; assignments are ignored.
        /// </summary>
        public bool IsQC
        {
            get => true;
            set { }
        }

        /// <summary>
        /// Always reports false; assignments are ignored.
        /// </summary>
        public bool IsAnalyzeStagePointTaskBase
        {
            get => false;
            set { }
        }

        protected override void Unload()
        {
        }

        protected override void StatusReport()
        {
        }

        #endregion

        private CancellationTokenSource _stopCancellation;

        protected override void Stop()
        {
            // Stop and Pause both cancel; Resume does nothing, so a paused run cannot continue.
            // Before Start the source is still null: Stop has nothing to cancel, Pause throws.
            _stopCancellation?.Cancel();
        }

        protected override void Pause()
        {
            _stopCancellation.Cancel();
        }

        protected override void Resume(object data = null)
        {
        }

        /// <summary>
        /// A new source is made for every start, so Stop and Pause act on the latest run's token;
        /// the previous source is replaced without being disposed here.
        /// </summary>
        protected override bool Start()
        {
            _stopCancellation = new CancellationTokenSource();
            RunTask(() => Execute(_stopCancellation.Token));
            return true;
        }

        protected override void Load()
        {
        }

        public void Wipe(object data = null)
        {
        }
    }
}
