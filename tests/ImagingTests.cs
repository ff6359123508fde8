/*
 * Exercises the plug-in's imaging paths against a VirtualDeviceTree. Covered are an image request
 * fed rows by hand, imaging and focus tasks run from one-task recipes, stops during an overview
 * and during fine focus, and the controls that clear a task's files. Recipe writes a temp stage
 * file and a recipe pointing at it. RunRecipe runs that recipe and takes the task's final state
 * from the last announcement whose first summary has reached Succeeded or beyond.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using RAFA.Properties;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class ImagingTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ImageRequestReturnsAFullFrameAfterTwoOrFailsWithTheBeamOff(bool beamOn)
        {
            var host = new Host(beamOn: beamOn);
            host.Instrument.VirtualSEM.Imaging.AcquireImage.Follow = null; // the test scans: rows 0, 1, 2 over and over, the first pass marked
            var request = new RafaStageImageRequest(host.Plugin).Execute();
            // Delivers eight rows numbered 0,1,2,0,1,2,0,1; row r holds 3r, 3r+1 and 3r+2, plus
            // 100 in the first pass. For example i=4 gives row 1 with 3,4,5, and i=1 gives row 1
            // with 103,104,105. A frame built from the second pass therefore reads 0 to 8.
            for (int i = 0; i < 8; i++)
                host.Instrument.ImageStream.Deliver(new _MSAImageRow8 { mRowNum = i % 3, mRowLen = 3, byteArray = new[] { 0, 1, 2 }.Select(c => (byte)(3 * (i % 3) + c + (i < 3 ? 100 : 0))).ToArray() });
            // With the beam off, the request must fault instead of returning a frame.
            Assert.Equal(!beamOn, request.IsFaulted);
            if (beamOn)
                Assert.Equal(Enumerable.Range(0, 9).Select(b => (byte)b), request.Result.Pixels);
        }

        /// <summary>A recipe of one task on a stub 800 µm across.</summary>
        private static string Recipe(string task)
        {
            var stage = Path.GetTempFileName();
            // DefPoints at X 1000 and 1800 span the 800 named in the summary, and the stub's Point
            // at X 1400 lies midway between them.
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"1400\" Y=\"1000\" /><DefPoint X=\"1000\" Y=\"1000\" /><DefPoint X=\"1800\" Y=\"1000\" /><DefPoint X=\"1400\" Y=\"1400\" /></Stub></StageFile>");
            var recipe = Path.GetTempFileName();
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks>{task}</StartupTasks></RafaRecipe>");
            return recipe;
        }

        /// <summary>Runs one task from a recipe on a stub 800 µm across; returns the task's outcome.</summary>
        private static TaskStatus RunRecipe(Host host, string task)
        {
            Assert.True(host.Plugin.RunRecipe(Recipe(task)).Wait(60000));
            // The >= comparison uses the enum's values, so it counts every state from Succeeded up
            // as finished; the last such announcement gives the one task's outcome.
            return host.Announcements.Last(a => a.Summaries[0].State >= TaskStatus.Succeeded).Summaries[0].State;
        }

        /// <summary>
        /// Each row gives the model, the task's XML, the particles per field, the expected file
        /// relative to the host folder (null when the task fails), the expected success and,
        /// optionally, the beam state. Fine focus fails with zero particles, the autofocus with
        /// UseWDAid fails, and stigmation fails with the beam off.
        /// </summary>
        [Theory]
        [InlineData("PhenomPure", "<SaveAnImageTask />", 3, "\\Auto/SaveAnImageTask1_Live_1.tif", true)]
        [InlineData("DSEM", "<SaveStageOverviewTask />", 3, "/StageOverview.png", true)]
        [InlineData("S_TEN_0", "<AutoFocusTask><StubName>A</StubName><StubIndex>0</StubIndex><SaveStageImage>True</SaveStageImage></AutoFocusTask>", 3, "\\Auto/AutoFocusTask1_Stage_1.tif", true)]
        [InlineData("S_TEN_0", "<AutoFocusTask><StubName>A</StubName><StubIndex>0</StubIndex><UseWDAid>True</UseWDAid></AutoFocusTask>", 3, null, false)]
        [InlineData("Phenom", "<AutoStigmateTask><UseNextStub>True</UseNextStub><StubName>A</StubName><SaveStageImage>True</SaveStageImage></AutoStigmateTask>", 3, "\\Auto/AutoStigmateTask1_Stage_1.tif", true)]
        [InlineData("Phenom", "<AutoStigmateTask><UseNextStub>True</UseNextStub><StubName>A</StubName></AutoStigmateTask>", 3, null, false, false)]
        [InlineData("Phenom", "<AutoFineFocusTask><UseNextStub>True</UseNextStub><StubName>A</StubName><SaveImages>True</SaveImages></AutoFineFocusTask>", 3, "\\Auto/AutoFineFocusTask1_None_2.tif", true)]
        [InlineData("Phenom", "<AutoFineFocusTask><UseNextStub>True</UseNextStub><StubName>A</StubName></AutoFineFocusTask>", 0, null, false)]
        [InlineData("S_TEN_0", "<ImageAutoFineFocusTask><UseNextStub>True</UseNextStub><StubName>A</StubName><SaveImages>True</SaveImages></ImageAutoFineFocusTask>", 3, "\\Auto/ImageAutoFineFocusTask1_Stage_2.tif", true)]
        [InlineData("S_TEN_0", "<ImageAutoFineFocusTask><UseNextStub>True</UseNextStub><StubName>A</StubName></ImageAutoFineFocusTask>", 0, null, false)]
        public void ImagingTaskRunsFromARecipe(string model, string task, int particles, string file, bool succeeds, bool beamOn = true)
        {
            var host = new Host(Enum.Parse<SEMModelType>(model), beamOn);
            host.Instrument.ParticlesPerField = particles;
            Assert.Equal(succeeds ? TaskStatus.Succeeded : TaskStatus.Failed, RunRecipe(host, task));
            if (succeeds)
                Assert.True(File.Exists(host.Folder + file), file);
        }

        [Fact]
        public void CoarseFocusOutsideTheWorkingDistanceWindowIsRetriedOnceInEachField()
        {
            var host = new Host(SEMModelType.S_TEN_2);
            int runs = 0;
            // Each change of the autofocus control's requested position to 1 counts as one run.
            host.Instrument.VirtualOperator.AutoFocus.TaskControl.OnVDChanged += (d, e) => runs += e == VDEvents.RequestedPosChange && d.RequestedPos == 1 ? 1 : 0;
            Assert.Equal(TaskStatus.Failed, RunRecipe(host, "<AutoFocusTask><UseNextStub>True</UseNextStub><StubName>A</StubName><UseWDAid>True</UseWDAid></AutoFocusTask>"));
            Assert.Equal(6, runs); // three fields, two runs each
        }

        [Fact]
        public void StopWhileWaitingForTheOverviewIsNoTimeout()
        {
            var host = new Host(SEMModelType.DSEM);
            // A 5 s stage move keeps the task waiting long enough for the Stop below to arrive
            // mid-wait.
            host.Instrument.StageMoveMilliseconds = 5000;
            var task = new SaveStageOverviewTask();
            var run = host.Plugin.Run(new[] { task });
            // Stop is sent once the task reports Started, or after 5 s at most.
            SpinWait.SpinUntil(() => task.CurrentStatus == TaskStatus.Started, 5000);
            host.Plugin.Stop();
            Assert.True(run.Wait(3000));
            // JAFAR.txt in the host folder is the log searched; a stop must not be logged as a
            // timeout.
            Assert.DoesNotContain("timeout", File.ReadAllText(Path.Combine(host.Folder, "JAFAR.txt")));
        }

        [Fact]
        public void StoppedImageFineFocusSetsNoFurtherWorkingDistance()
        {
            var host = new Host(SEMModelType.S_TEN_0);
            var run = host.Plugin.RunRecipe(Recipe("<ImageAutoFineFocusTask><UseNextStub>True</UseNextStub><StubName>A</StubName></ImageAutoFineFocusTask>"));
            var auto = host.Folder + "\\Auto";
            // Waits up to 30 s for at least two files in Auto, so that the stop comes while fine
            // focus is under way.
            Assert.True(SpinWait.SpinUntil(() => Directory.Exists(auto) && Directory.GetFiles(auto).Length > 1, 30000));
            host.Plugin.Stop();
            Thread.Sleep(100); // a request made before the stop still lands
            var workingDistance = host.Instrument.VirtualSEM.Imaging.Optics.WorkingDistance;
            // The snapshot is taken after the 100 ms settle. Equality after the run ends shows
            // that no working distance was requested after the stop.
            var requested = workingDistance.RequestedValue;
            Assert.True(run.Wait(5000));
            Assert.Equal(requested, workingDistance.RequestedValue);
            Assert.DoesNotContain(Resources.Task_ExceptionThrownWhenRunningTheTask, File.ReadAllText(Path.Combine(host.Folder, "JAFAR.txt"))); // the stop is no fault
        }

        /// <summary>
        /// Each row gives a task type, the file-name prefix it owns in Auto, and the control that
        /// clears those files, which is Resume unless given.
        /// </summary>
        [Theory]
        [InlineData(typeof(SaveAnImageTask), "IGS")]
        [InlineData(typeof(AutoFineFocusTask), "AST")]
        [InlineData(typeof(PauseTask), "AV")]
        [InlineData(typeof(AutoGunAlignTask), "AG")]
        [InlineData(typeof(AutoSpotTask), "AF")]
        [InlineData(typeof(AutoVideoTask), "AV")]
        [InlineData(typeof(DriveToStagePointTask), "IMG")]
        [InlineData(typeof(EdsModeTask), "AV")]
        [InlineData(typeof(PowerTask), "POW")]
        [InlineData(typeof(FilamentDriveTask), "FIL", "Restart")]
        [InlineData(typeof(ImageAutoFineFocusTask), "AST", "Report")]
        public void ResumeDeletesTheTasksFilesButKeepsImages(Type type, string prefix, string control = "Resume")
        {
            // Each task first runs once with the beam off. Only the later control call is checked
            // here, not that run's outcome.
            var host = new Host(beamOn: false);
            var task = (ThermoScientific.RAFA.ITask)Activator.CreateInstance(type);
            host.Run(task);
            var auto = host.Folder + "\\Auto";
            Directory.CreateDirectory(auto);
            File.WriteAllText(Path.Combine(auto, prefix + "0.txt"), "");
            File.WriteAllText(Path.Combine(auto, prefix + "0.tif"), "");
            // The subfolder checks that the clearing removes files only, never directories.
            Directory.CreateDirectory(Path.Combine(auto, "Other"));
            task.Control(Enum.Parse<TaskControl>(control), null);
            // Of the prefix's .txt and .tif files, only the .tif may remain.
            Assert.Equal(new[] { prefix + "0.tif" }, Directory.GetFiles(auto).Select(Path.GetFileName));
            Assert.True(Directory.Exists(Path.Combine(auto, "Other")));
        }
    }
}
