/*
 * Tests how the plugin runs, stops and fails tasks against the simulated instrument: pauses, power
 * switching and the wake schedule, a host stop during or before a task, and tasks that throw or
 * are refused. Tests drive a Host either directly with host.Run or through a recipe via
 * Analysis.Run or RunRecipe, then check task statuses, the announcements the host collected,
 * published messages and the JAFAR.txt record.
 */
using System;
using System.Diagnostics;
using System.IO;
using Aspex.Engine.SydaLia.WorkingHours;
using Aspex.Internal.SDK;
using ThermoScientific.AFA.Enums;
using System.Linq;
using System.Text;
using System.Threading;
using Aspex.Message;
using RAFA.Properties;
using ThermoScientific.RAFA;
using RAFA.Tasks;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class StartTests
    {
        [Fact]
        public void PauseSucceedsAfterItsSeconds()
        {
            var host = new Host();
            var pause = new PauseTask { SecondsToPause = 1 };
            var watch = Stopwatch.StartNew();
            Assert.True(host.Run(pause));
            // The 950 ms lower bound leaves slack for timer granularity under the one-second
            // pause; the upper bound catches a hang.
            Assert.InRange(watch.ElapsedMilliseconds, 950, 5000);
            Assert.Contains(host.Announcements, a => a.Summaries.Single().State == TaskStatus.Succeeded);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void PowerSwitchesTheInstrumentOrFindsItWhereAsked(bool beamOn, bool systemOn)
        {
            // Both rows switch the system on, once from a beam-off start and once with the beam
            // already on.
            var host = new Host(beamOn: beamOn);
            var power = new PowerTask { SystemOn = systemOn };
            Assert.True(host.Run(power));
            Assert.Equal(systemOn ? 1u : 0u, host.Instrument.VirtualSEM.MainOnOff.EnginePos);
            // Unloading and Unloaded announcements are skipped so that the task's own final state
            // is the one checked.
            Assert.Equal(TaskStatus.Succeeded, host.Announcements.Last(a => a.Summaries[0].State != TaskStatus.Unloading && a.Summaries[0].State != TaskStatus.Unloaded).Summaries[0].State);
        }

        [Fact]
        public void PowerOffIsSkippedRightAfterAScheduledWake()
        {
            // Enables a wake for the weekday of one hour ago at that time, reaching the per-day
            // settings fields by name through reflection.
            var woke = DateTime.Now.AddHours(-1);
            var day = typeof(WorkingHoursSettings).GetField(woke.DayOfWeek + "WakeEnabled");
            var wake = new WorkingHoursSettings();
            ((Setting<bool>)day.GetValue(wake)).Value = true;
            ((Setting<TimeSpan>)typeof(WorkingHoursSettings).GetField(woke.DayOfWeek + "WakeTime").GetValue(wake)).Value = woke.TimeOfDay;
            var host = new Host(SEMModelType.SydaLiaMicrogel);
            // The finally turns the wake flag off again even if the run throws.
            try { Assert.True(host.Run(new PowerTask { SystemOn = false })); }
            finally { ((Setting<bool>)day.GetValue(wake)).Value = false; }
            // The Phenom state stays On while the task still succeeds, so the power-off was
            // skipped rather than carried out.
            Assert.Equal((float)SEMState.On, host.Instrument.VirtualSEM.Phenom.State.Val);
        }

        [Fact]
        public void PowerThatTheSwitchDoesNotFollowFailsAndStopsTheRecipe()
        {
            var host = new Host(beamOn: false);
            // MainOnOff never follows the request, so the PowerTask fails; with StopOnFailure set,
            // the following PauseTask is never run.
            host.Instrument.VirtualSEM.MainOnOff.Stuck = true;
            Assert.False(Analysis.Run(host, "", startupTasks: "<PowerTask><SystemOn>True</SystemOn><StopOnFailure>True</StopOnFailure></PowerTask><PauseTask />"));
            // The failed power task ends Unloaded and the pause stays Uninitialized.
            Assert.Equal(new[] { TaskStatus.Unloaded, TaskStatus.Uninitialized }, host.Plugin.ExecutionTasks.Select(t => t.CurrentStatus));
            Assert.Contains(host.Announcements, a => a.Summaries[0].State == TaskStatus.Failed && a.Summaries[0].WasFailed);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HostStopEndsTheRunWithoutAProgressBarLeft(bool home)
        {
            var host = new Host();
            // Both choices of first task take about five seconds, a slow stage move or a long
            // pause, so the stop lands while the first task is running.
            host.Instrument.StageMoveMilliseconds = 5000;
            ITask first = home ? new HomeStageTask() : new PauseTask { SecondsToPause = 5 }, next = new PauseTask();
            var run = host.Plugin.Run(new[] { first, next });
            // Waits up to 5 s for the first task to start before stopping.
            SpinWait.SpinUntil(() => first.CurrentStatus == TaskStatus.Started, 5000);
            host.Plugin.Stop();
            // The run must end within 3 s of the stop, return false and leave the next task
            // Uninitialized.
            Assert.True(run.Wait(3000), "the run did not end");
            Assert.False(run.Result);
            Assert.Equal(TaskStatus.Uninitialized, next.CurrentStatus);
            Assert.Equal(Resources.RafaPlugin_RAFAFinished, Analysis.Messages(host).Last());
            // The last published progress-bar message, if there is one, must not ask to show the
            // bar; with none, an empty payload is searched.
            Assert.DoesNotContain("\"Show\":true", Encoding.UTF8.GetString(host.Published.LastOrDefault(m => m.mType == SEMMessage.SEMMessages.ProgressBar)?.data ?? new byte[0]));
            host.Instrument.VirtualSEM.SmallStage.StageBusy.SetEngine(0); // the stage comes to rest after the stop
            // The first task is checked for Unloaded only after the stage has been set at rest.
            Assert.Equal(TaskStatus.Unloaded, first.CurrentStatus);
        }

        [Theory]
        [InlineData(typeof(SaveStageOverviewTask), "DSEM")]
        [InlineData(typeof(QCAnalysisTask), "Phenom")]
        [InlineData(typeof(AutoFocusTask), "Phenom")]
        [InlineData(typeof(AutoStigmateTask), "Phenom")]
        [InlineData(typeof(AutoFineFocusTask), "Phenom")]
        [InlineData(typeof(EdsModeTask), "Phenom")]
        public void HostStopBeforeATaskStartsIsNoFault(Type type, string model)
        {
            // Each task type runs on the model given in its row.
            var host = new Host(Enum.Parse<SEMModelType>(model));
            var task = (Task)Activator.CreateInstance(type);
            // Stopping as soon as the task reports Loaded makes the stop arrive before the task
            // starts.
            task.OnTaskStatus += (sender, status, message) => { if (status == TaskStatus.Loaded) host.Plugin.Stop(); };
            Assert.False(host.Run((ITask)task));
            var record = File.ReadAllText(Path.Combine(host.Folder, "JAFAR.txt"));
            // The stop must not be recorded as an exception thrown by the task.
            Assert.DoesNotContain(Resources.Task_ExceptionThrownWhenRunningTheTask, record);
            Assert.DoesNotContain(TaskStatus.Starting.ToString(), record); // a task stopped while it loaded never starts
        }

        [Fact]
        public void TaskThatThrowsOnAStubTheStageFileLacksFailsAndTheRunGoesOn()
        {
            var host = new Host();
            // Every >A< in the analysis task becomes >Z<, a stub the stage file lacks; the run
            // still returns true even though both tasks fail.
            Assert.True(Analysis.Run(host, Analysis.Task("PhenomAfaTask").Replace(">A<", ">Z<"), startupTasks: "<DriveToStagePointTask><StubName>Z</StubName></DriveToStagePointTask>"));
            // Both summaries in the last announcement end Failed.
            Assert.Equal(new[] { TaskStatus.Failed, TaskStatus.Failed }, host.Announcements.Last().Summaries.Select(s => s.State));
            Assert.Contains(Resources.Task_ExceptionThrownWhenRunningTheTask, Analysis.Messages(host));
            Assert.Contains(Resources.Task_CouldntReachStubPosition, Analysis.Messages(host));
        }

        [Fact]
        public void RefusedImageRequestFailsTheTaskWithItsReason()
        {
            // The beam is off, so the stage image the drive is asked to save cannot be requested.
            var host = new Host(beamOn: false);
            var stage = Path.GetTempFileName();
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"1000\" Y=\"1000\" /></Stub></StageFile>");
            var recipe = Path.GetTempFileName();
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks><DriveToStagePointTask><StubName>A</StubName><SaveStageImage>True</SaveStageImage></DriveToStagePointTask></StartupTasks></RafaRecipe>");
            // The recipe run completes within 30 s even though its only task fails.
            Assert.True(host.Plugin.RunRecipe(recipe).Wait(30000));
            Assert.Equal(TaskStatus.Failed, host.Announcements.Last().Summaries[0].State);
            // The refusal's reason appears among the host's messages.
            Assert.Contains("Attempting to request image when beam is turned off!", Analysis.Messages(host));
        }
    }
}
