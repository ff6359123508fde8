/*
 * Runs routine tasks (auto spot, gun alignment, EDX calibration and video) against the
 * VirtualOperator routines of several models. Example recipes must run their routines to success.
 * One-task recipes with an injected fault must fail with the expected message and progress text;
 * the faults are a stuck stage, no detector, a sample without copper or a routine outcome. A video
 * task's Resume must keep images, and a routine that never ends must hold its task until the run
 * is paused or stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Aspex.Internal.VirtualTasks;
using Aspex.Internal;
using Aspex.Message;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class RoutineTests
    {
        [Theory]
        [InlineData("routines-quanta.rafa", "Quanta", 2)]
        [InlineData("routines-versa.rafa", "Versa", 1)]
        [InlineData("routines-apreo.rafa", "Apreo", 1)]
        public void ExampleRecipeRunsItsRoutinesToSuccess(string recipe, string model, int tasks)
        {
            var host = Host.RunExample(recipe, model);
            // Counts distinct task names that reached Succeeded, so a task that succeeds more than
            // once counts once.
            Assert.Equal(tasks, host.SucceededTaskTypes);
        }

        /// <summary>
        /// Each row gives the model, the task element (with any extra settings after its name), the
        /// injected fault, the resource name of the expected message, and the expected progress
        /// text.
        /// </summary>
        [Theory]
        [InlineData("Quanta", "AutoSpotTask><DesiredCurrent>5</DesiredCurrent", "", nameof(Resources.AutoSpotTask_FailedToAttainDesiredSC), "Failed to set sample current to 5 ± 0.2")]
        [InlineData("Quanta", "AutoSpotTask", "stage", null, null)]
        [InlineData("Quanta", "AutoGunAlignTask", "stage", nameof(Resources.Task_FailedToReachStagePoint), null)]
        [InlineData("Apreo", "AutoEdxCalibTask", "no copper", nameof(Resources.Task_CheckCalibrationSettingsAndVerifySampleIsCopper), null)]
        [InlineData("Apreo", "AutoEdxCalibTask", "detector", nameof(Resources.Task_EDSDetectorIsNotAvailable), null)]
        [InlineData("Apreo", "AutoEdxCalibTask", "stage", nameof(Resources.Task_FailedToReachStagePoint), null)]
        [InlineData("Versa", "AutoVideoTask", "stage", nameof(Resources.Task_FailedToReachStagePoint), "Couldn't reach AutoVideo point")]
        [InlineData("Versa", "AutoVideoTask", "TerminatedUnexpectedly", nameof(Resources.Task_TerminatedUnexpectly), null)]
        public void RoutineFailsOnTheFaultItReports(string model, string task, string fault, string message, string progress)
        {
            var host = new Host(Enum.Parse<SEMModelType>(model));
            var instrument = host.Instrument;
            // This is set on every row, so only the stage rows jam the X axis.
            instrument.VirtualSEM.SmallStage.XPosition.Stuck = fault == "stage";
            if (fault == "detector")
                instrument.VirtualSEM.EDS.DetectorType.SetEngine(0);
            if (fault == "no copper")
                instrument.EdsSampleElements = new[] { 13 };
            // A fault that names an AutoVideoStatus member sets the video routine's outcome to
            // that member, and any other fault leaves the outcome at 0.
            instrument.VirtualOperator.AutoVideo.Outcome = Enum.TryParse<AutoVideoStatus>(fault, out var status) ? (float)status : 0;
            var stage = Path.GetTempFileName();
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"12000\" Y=\"8000\" /><DefPoint X=\"11000\" Y=\"8000\" /></Stub></StageFile>");
            var recipe = Path.GetTempFileName();
            // The closing tag uses the text before the first '>', so
            // "AutoSpotTask><DesiredCurrent>5</DesiredCurrent" opens with its setting inside and
            // closes as </AutoSpotTask>.
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks><{task}><StubName>A</StubName><StubIndex>0</StubIndex></{task.Split('>')[0]}></StartupTasks></RafaRecipe>");
            Assert.True(host.Plugin.RunRecipe(recipe).Wait(30000));
            Assert.Equal(TaskStatus.Failed, host.Announcements.Last(a => a.Summaries[0].State >= TaskStatus.Succeeded).Summaries[0].State);
            if (message != null)
                Assert.Contains(Resources.ResourceManager.GetString(message), Analysis.Messages(host));
            if (progress != null)
                Assert.Contains(progress, host.Plugin.ProgressTxt.CurrentRunProgressFile.GetProgressTxt());
        }

        [Fact]
        public void VideoAtTheCurrentPositionResumesDeletingItsFilesButKeepingImages()
        {
            var host = new Host(SEMModelType.Versa);
            // An empty StubName runs the video where the stage already stands.
            var task = new RAFA.Tasks.AutoVideoTask { StubName = "" };
            Assert.True(host.Run(task));
            var auto = host.Folder + "\\Auto";
            // No directory is created here, because the successful run has already written its
            // image into Auto.
            File.WriteAllText(Path.Combine(auto, "AV0.txt"), "");
            File.WriteAllText(Path.Combine(auto, "AV0.tif"), "");
            task.Control(TaskControl.Resume, null);
            // Ordinal order puts AV0 first, because 'V' sorts before 'u'.
            Assert.Equal(new[] { "AV0.tif", "AutoVideoTask0_None_1.tif" }, Directory.GetFiles(auto).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData("Quanta", "AutoGunAlignTask", "")]
        [InlineData("Quanta", "AutoGunAlignTask", "pause")]
        [InlineData("Versa", "AutoVideoTask", "pause")]
        [InlineData("Versa", "AutoVideoTask", "stop")]
        public void RoutineThatDoesNotEndKeepsTheTaskRunningTillStoppedOrPausedAndResumed(string model, string task, string control)
        {
            var host = new Host(Enum.Parse<SEMModelType>(model));
            var routine = task == "AutoVideoTask" ? host.Instrument.VirtualOperator.AutoVideo : host.Instrument.VirtualOperator.AutoGun;
            // EndPos 1 keeps the routine from ending on its own until the test sets it back to 0.
            routine.EndPos = 1;
            var stage = Path.GetTempFileName();
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"0\" Y=\"0\" /><DefPoint X=\"0\" Y=\"0\" /></Stub></StageFile>");
            var recipe = Path.GetTempFileName();
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks><{task}><StubName>A</StubName><StubIndex>0</StubIndex><SaveStageImage>True</SaveStageImage></{task}></StartupTasks></RafaRecipe>");
            var run = host.Plugin.RunRecipe(recipe);
            // Waits up to 10 s for the routine's control engine position to reach 1, so the
            // control below comes while the routine runs.
            Assert.True(SpinWait.SpinUntil(() => routine.TaskControl.EnginePos == 1, 10000));
            if (control == "pause")
                host.Plugin.ExecutionTasks[0].Control(TaskControl.Pause, null);
            if (control == "stop")
                host.Plugin.Stop();
            // a pause is no end of the routine, and a stopped routine's end is not the task's outcome: the task takes no image
            Assert.Equal(control == "stop", run.Wait(1000));
            Assert.DoesNotContain(Analysis.Messages(host), m => m.Contains("Requesting an image"));
            // A stopped run reports Succeeded, a paused one Paused, and one with no control is
            // still Started.
            Assert.Equal(control == "pause" ? TaskStatus.Paused : control == "stop" ? TaskStatus.Succeeded : TaskStatus.Started, host.Announcements.Last().Summaries[0].State);
            if (control != "pause")
                return;
            // resumed, the routine goes on to its end
            routine.EndPos = 0;
            host.Plugin.Resume();
            Assert.True(run.Wait(10000));
            Assert.Equal(TaskStatus.Succeeded, host.Announcements.Last().Summaries[0].State);
        }
    }
}
