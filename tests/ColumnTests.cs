/*
 * Runs column tasks (degauss, filament drive, variable pressure, spot and EDS mode) against the
 * virtual SEM, sticking or limiting its devices to force each failure, stall, pause or stop.
 * Example recipes run whole through Host.RunExample. Single tasks go through host.Run or the
 * plugin's Run, whose returned task the tests wait on with time limits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Aspex.Internal;
using Aspex.Internal.EDS;
using Aspex.Message;
using RAFA.Properties;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class ColumnTests
    {
        [Theory]
        [InlineData("column.rafa", "Quattro", 3)]
        [InlineData("column-spot.rafa", "DSEM", 1)]
        [InlineData("column-vp.rafa", "Versa", 1)]
        [InlineData("column-phenom.rafa", "Phenom", 1)]
        public void ExampleRecipeRunsItsColumnTasksToSuccess(string recipe, string model, int tasks)
        {
            var host = Host.RunExample(recipe, model);
            Assert.Equal(tasks, host.SucceededTaskTypes);
            host.Plugin.Stop(); // the host's stop after the run has nothing to stop
        }

        [Theory]
        [InlineData(0, nameof(Resources.DegaussTask_DidntFinishSuccesfully))]
        [InlineData(1, nameof(Resources.Task_DidntFitWillageRoomForFilamentDrive))]
        [InlineData(2, nameof(Resources.VariablePressureTask_HardwareIsNotDetected))]
        [InlineData(3, nameof(Resources.VariablePressureTask_VacuumCouldntLevelOut))]
        public void ColumnTaskFailsOnTheFaultItChecks(int fault, string message)
        {
            var host = new Host();
            var sem = host.Instrument.VirtualSEM;
            // All four faults are set up at once, and the index picks which task meets one. Only
            // case 2 sets MaxPos to 0, so case 3 passes detection and fails when its stuck
            // pressure never levels out.
            host.Instrument.VirtualOperator.Degauss.EndPos = 2;
            sem.Imaging.Optics.TungstenFilament.FilamentDrive.Stuck = true;
            sem.VacuumWGauge.VPOnOff.MaxPos = fault == 2 ? 0u : 1u;
            sem.VacuumWGauge.SamplePressure.Stuck = true;
            // Zero delay and settle minutes make case 3 check the pressure straight away.
            var task = new ITask[] { new DegaussTask(), new FilamentDriveTask { FilamentDriveToUse = 60, RampSeconds = 1 },
                new VariablePressureTask(), new VariablePressureTask { DesiredPressure = 0.3f, MinuteDelayBeforeChecking = 0, MinuteTimeToSettle = 0 } }[fault];
            // With StopOnFailure, the failure ends the run with false.
            task.StopOnFailure = true;
            Assert.False(host.Run(task));
            Assert.Contains(host.Published, m => m.mType == SEMMessage.SEMMessages.LogMessage && Serialize.rawDeserialize<string>(m.data) == Resources.ResourceManager.GetString(message));
        }

        [Fact]
        public void SetSpotClampsAndWaitsUntilTheSpotLiesWithinOne()
        {
            var host = new Host();
            var spot = host.Instrument.VirtualSEM.Imaging.Optics.COSpot;
            spot.Stuck = true;
            // 200 is out of range: the task rewrites DesiredSpot itself to 149 and requests that
            // value.
            var task = new SetSpotTask { DesiredSpot = 200 };
            var run = host.Plugin.Run(new ITask[] { task });
            // The stuck spot never reaches the request, so the run is still Started after 300 ms.
            Assert.False(run.Wait(300));
            Assert.Equal((149f, 149f, TaskStatus.Started), (task.DesiredSpot, spot.RequestedValue, task.CurrentStatus));
            spot.Stuck = false;
            // 148.5 lies within one of 149, which lets the task finish.
            spot.SetEngine(148.5f);
            Assert.True(run.Wait(5000));
        }

        [Theory]
        [InlineData("Apreo", 0, "None", true)]
        [InlineData("Apreo", 1, "None", false)]
        [InlineData("Quattro", 0, "EDSDETECTOR_UNKNOWN", true)]
        [InlineData("Quattro", 0, "None", false)]
        public void EdsModeNeedsAnXiaDetector(string model, float gain, string detector, bool issue)
        {
            // Apreo raises the issue with gain 0 but not with gain 1; Quattro at gain 0 raises it
            // for an unknown detector type but not for None.
            var host = new Host(Enum.Parse<SEMModelType>(model));
            host.Instrument.VirtualSEM.EDS.IAGain.SetEngine(gain);
            host.Instrument.VirtualSEM.EDS.DetectorType.SetEngine((float)Enum.Parse<EDSDetectorType>(detector));
            Assert.Equal(issue, new EdsModeTask().Issues.Any(i => i.Message == Resources.EdsModeTask_IssueXIACompatibleDetectorOnly));
        }

        [Fact]
        public void FilamentDriveRampsAgainOnASecondRun()
        {
            var host = new Host();
            var task = new FilamentDriveTask { FilamentDriveToUse = 60, RampSeconds = 1, StopOnFailure = true };
            // The same task object runs twice, and the second run must ramp to the new target of
            // 40.
            Assert.True(host.Run(task));
            task.FilamentDriveToUse = 40;
            Assert.True(host.Run(task));
            Assert.Equal(40f, host.Instrument.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.Val);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FilamentDriveRampGoesOnWhenResumed(bool fromResumeFile)
        {
            var host = new Host(SEMModelType.Quattro);
            var drive = host.Instrument.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive;
            const string task = "<FilamentDriveTask><FilamentDriveToUse>60</FilamentDriveToUse><RampSeconds>1</RampSeconds><StopOnFailure>True</StopOnFailure></FilamentDriveTask>";
            if (fromResumeFile)
            {
                // A stuck drive makes the startup task fail; unsticking it and resuming the recipe
                // must then finish the ramp.
                drive.Stuck = true;
                Assert.False(Analysis.Run(host, "", startupTasks: task));
                drive.Stuck = false;
                Assert.True(Analysis.Run(host, "", startupTasks: task, resume: true));
            }
            else
            {
                var ramp = new FilamentDriveTask { FilamentDriveToUse = 60, RampSeconds = 1 };
                var run = host.Plugin.Run(new[] { ramp });
                // Pausing 300 ms into the one-second ramp and staying paused past its end means
                // the run can finish only through the resume, not by waiting.
                Thread.Sleep(300);
                ramp.Control(TaskControl.Pause, null);
                Thread.Sleep(1500);
                host.Plugin.Resume();
                Assert.True(run.Wait(5000) && run.Result, "the resumed ramp did not end");
            }
            Assert.Equal(60f, drive.Val);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoppedTaskDrivesNothingMoreAndEndsTheRun(bool vp)
        {
            var host = new Host();
            var sem = host.Instrument.VirtualSEM;
            // The stuck pressure keeps the pressure task from finishing before the stop.
            sem.VacuumWGauge.SamplePressure.Stuck = true;
            ITask task = vp ? new VariablePressureTask { DesiredPressure = 0.3f, MinuteDelayBeforeChecking = 0 } : new FilamentDriveTask { FilamentDriveToUse = 80, RampSeconds = 1 };
            var run = host.Plugin.Run(new[] { task });
            Thread.Sleep(300);
            host.Plugin.Stop();
            Thread.Sleep(100); // a request made before the stop still lands
            // The drive value read after the stop is the reference that the final assert compares
            // against.
            var drive = sem.Imaging.Optics.TungstenFilament.FilamentDrive.Val;
            sem.VacuumWGauge.SamplePressure.Stuck = false;
            // The target pressure is reached only now, to check that the stopped task no longer
            // reacts: the run must still end with false and the task Unloaded.
            sem.VacuumWGauge.SamplePressure.SetEngine(0.3f);
            Assert.True(run.Wait(1500));
            Assert.Equal((false, TaskStatus.Unloaded, drive), (run.Result, task.CurrentStatus, sem.Imaging.Optics.TungstenFilament.FilamentDrive.Val));
        }
    }
}
