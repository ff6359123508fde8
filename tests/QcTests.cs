/*
 * Runs QC analysis tasks from recipes written into the host folder. Each test checks the outcome,
 * the .qc text, the chemistry file message published with it, saved images and the scan mode left
 * behind. RunQc sets EdsMillisecondsPerSecond to 10 and writes a one-point stage file and a recipe
 * that puts any earlier tasks before the QC task. It then runs the recipe and returns the last
 * task's final state with the .qc text, or null when no .qc file was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using Aspex.Version1_0;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class QcTests
    {
        /// <summary>Runs a QC task (after the tasks before it) from a recipe in the host's folder at stub A's point; returns its outcome and the .qc text.</summary>
        private static (TaskStatus, string) RunQc(Host host, string settings, string before = "")
        {
            host.Instrument.EdsMillisecondsPerSecond = 10;
            // The folder must exist before the stage file and the recipe are written into it.
            Directory.CreateDirectory(host.Folder);
            var stage = Path.Combine(host.Folder, "qc.stg");
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"1004\" Y=\"1000\" WD=\"10\" /></Stub></StageFile>");
            var recipe = Path.Combine(host.Folder, "qc.rafa");
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks>{before}<QCAnalysisTask><StubName>A</StubName><TimerInterval>10</TimerInterval>{settings}</QCAnalysisTask></StartupTasks></RafaRecipe>");
            Assert.True(host.Plugin.RunRecipe(recipe).Wait(60000));
            var qc = Path.Combine(host.Folder, "qc.qc");
            // The last summary is the QC task, because the tasks passed in before come ahead of it
            // in the recipe.
            return (host.Announcements.Last(a => a.Summaries.Last().State >= TaskStatus.Succeeded).Summaries.Last().State, File.Exists(qc) ? File.ReadAllText(qc) : null);
        }

        /// <summary>
        /// Each row gives the sample elements as atomic numbers, the gain drift, the beam energy,
        /// extra settings, the expected acquisition time, the calibration line, a spectrum line,
        /// the outcome and, optionally, the beam state. In the second row a drift of 0.05 shows as
        /// 10.500 eV/ch instead of 10.000, which is 5 % higher, and the QC fails.
        /// </summary>
        [Theory]
        [InlineData("29", 0f, 20000, "", "10 s", "Eds calibration: 10.000 eV/ch, 0.000 (gain: 10, offset: 0) PASS", "1) Cu  Ka (8047)       8047", "Succeeded")]
        [InlineData("29", 0.05f, 15000, "", "40 s", "Eds calibration: 10.500 eV/ch, 0.000 (gain: 10, offset: 0) FAIL", "3) Cu  La (929)        885", "Failed")]
        [InlineData("13", 0.05f, 20000, "<QcElement>Al</QcElement>", "10 s", "Eds calibration: FAIL", "1) Al  Ka (1486)       1417", "Failed")]
        [InlineData("26 29 30", 0f, 20000, "<QcElement>Custom</QcElement><QCElement1>26</QCElement1><QCElement2>29</QCElement2><QCLine2>0</QCLine2><QCElement3>30</QCElement3><QCLine3>0</QCLine3>",
            "10 s", "Eds calibration: 10.000 eV/ch, 0.000 (gain: 10, offset: 0) PASS", "3) Zn  Ka (8638)       8643", "Succeeded")]
        [InlineData("29", 0f, 20000, "", "10 s", "Eds calibration: One of the elements isn't copper.", "Overall Rate: 0 cps", "Failed", false)]
        public void QcOnAStandardPassesOnlyOnACalibratedDetectorAndWritesItsBlock(string elements, float drift, float beamEnergy, string settings, string time, string calibration, string line, string outcome, bool beamOn = true)
        {
            var host = new Host(beamOn: beamOn);
            host.Instrument.EdsSampleElements = elements.Split(' ').Select(int.Parse).ToArray();
            host.Instrument.EdsGainDrift = drift;
            host.Instrument.VirtualSEM.Imaging.Optics.TungstenFilament.BeamEnergy.SetEngine(beamEnergy);
            // The bool formats as True or False, so stage images are saved only on the rows with
            // drift; the last assertion looks for their QC\Mt1_ files.
            var (status, qc) = RunQc(host, "<SaveStageImage>" + (drift > 0) + "</SaveStageImage>" + settings);
            Assert.Equal(Enum.Parse<TaskStatus>(outcome), status);
            // With the beam off the expected text is "0 " with a space, so a rate that only begins
            // with 0 does not match.
            foreach (var text in new[] { "Acquisition time: " + time, "Overall Rate: " + (beamOn ? "197" : "0 "), calibration, line })
                Assert.Contains(text, qc);
            var sent = host.Published.Single(m => m.mType == SEMMessage.SEMMessages.ChemistryFileData);
            // The published chemistry file must carry exactly the .qc text, decoded from its bytes
            // as UTF-8.
            Assert.Equal(qc, Encoding.UTF8.GetString(Serialize.rawDeserialize<GeneralTxtFile>(sent.data).Data));
            Assert.Equal(drift > 0, Directory.GetFiles(Path.GetTempPath()).Any(f => f.StartsWith(host.Folder + "\\QC\\Mt1_")));
            // the spot scan of the acquisition is put back to the scan mode before it
            Assert.Equal(0f, host.Instrument.VirtualSEM.Imaging.Scanning.ScanMode.Coming);
        }

        [Fact]
        public void EdxCalibrationCorrectsTheDriftSoThatTheQcPasses()
        {
            var host = new Host(SEMModelType.Apreo);
            host.Instrument.EdsGainDrift = 0.05f;
            // AutoEdxCalibTask runs first at the same point, so the QC after it reads 10.000 eV/ch
            // even though the 0.05 drift alone gives 10.500.
            var (status, qc) = RunQc(host, "<SaveStageImage>False</SaveStageImage>", "<AutoEdxCalibTask><StubName>A</StubName></AutoEdxCalibTask>");
            Assert.Equal(TaskStatus.Succeeded, status);
            Assert.Contains("Eds calibration: 10.000 eV/ch", qc);
        }

        [Fact]
        public void TwoQcsAtOnePointBothAcquireTheirTime()
        {
            var host = new Host();
            // the instrument is busy a while as the first QC puts the desired time back, so that its answer is late
            host.Instrument.VirtualSEM.EDS.DesiredTime.OnVDChanged += (d, e) => { if (e == VDEvents.RequestedPosChange && d.RequestedValue == 0) Thread.Sleep(30); };
            var qc = RunQc(host, "<SaveStageImage>False</SaveStageImage>", "<QCAnalysisTask><StubName>A</StubName><TimerInterval>10</TimerInterval><SaveStageImage>False</SaveStageImage></QCAnalysisTask>").Item2;
            // Both QC blocks land in one .qc file and each reports 10 s, so splitting on the
            // phrase gives three pieces.
            Assert.Equal(2, qc.Split("Acquisition time: 10 s").Length - 1);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QcWithoutDetectorOrItsPointFailsWithoutAcquiring(bool detector)
        {
            var host = new Host();
            // With detector true the stage's Y axis jams, and otherwise the detector type is set
            // to 0; either way no .qc is written. X still reaches the point's 1004, read as 1.004,
            // when Y jams, but stays 0 when the detector check ends the task first.
            if (detector)
                host.Instrument.VirtualSEM.SmallStage.YPosition.Stuck = true;
            else
                host.Instrument.VirtualSEM.EDS.DetectorType.SetEngine(0);
            var (status, qc) = RunQc(host, "<SaveStageImage>False</SaveStageImage>");
            Assert.Equal((TaskStatus.Failed, null, detector ? 1.004f : 0f), (status, qc, host.Instrument.VirtualSEM.SmallStage.XPosition.Val));
        }
    }
}
