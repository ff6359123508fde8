/*
 * Tests the stage side of the plugin against a simulated instrument held by Host: moving the
 * sample holder, driving the stage to a point with kicks and a timeout, the rotation and
 * kick-point rules, the field counter, and stage tasks read from a recipe. Most tests build a
 * fresh Host, set simulated axes stuck or slow, act, then read back the simulated axis values and
 * the JAFAR.txt audit log in the host's folder.
 */
using System;
using System.IO;
using System.Linq;
using Aspex.Internal.SDK;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using ThermoScientific.File.Stage;
using Xunit;

namespace RAFA.Tests
{
    public class StageTests
    {
        [Fact]
        public void SampleControlMovesTheHolderToTheTargetState()
        {
            // The holder starts unloaded; the task must leave DoorAndHolderStatus at Hovered and
            // the InTransition engine position back at 0.
            var host = new Host(SEMModelType.PhenomProSuite, holderLoaded: false);
            Assert.True(host.Run(new SampleControlTask { TargetState = PhenomState.Hovered }));
            Assert.Equal((float)PhenomState.Hovered, host.Instrument.VirtualSEM.Phenom.DoorAndHolderStatus.Val);
            Assert.Equal(0u, host.Instrument.VirtualSEM.Phenom.InTransition.EnginePos);
        }

        /// <summary>
        /// Shared target with X 12000, Y -8000, Z 1, rotation 90, T 0, B 0 and working distance 10;
        /// the tests below read Y back as -8, so the simulated axis reports in units a thousand
        /// times the point's.
        /// </summary>
        private static readonly StagePoint Point = new StagePoint(12000, -8000, 1, 90, 0, 0, 10);

        /// <summary>
        /// Reads the whole audit log the run wrote, so the tests can search it for logged phrases.
        /// </summary>
        private static string Audit(Host host) => File.ReadAllText(Path.Combine(host.Folder, "JAFAR.txt"));

        [Theory]
        [InlineData(false, false, StageMoveResult.Succeeded, 0)]
        [InlineData(true, false, StageMoveResult.Failed, 4)]
        [InlineData(false, true, StageMoveResult.Failed, 4)]
        public void StageMoveArrivesOrIsKickedUntilItFails(bool stuck, bool zStuck, StageMoveResult expected, int kicks)
        {
            // Rows: a free stage arrives with no kicks; a stuck Y axis, or a stuck Z when the Z
            // check is on, makes the move fail after exactly four logged kicks.
            var host = new Host();
            host.Instrument.VirtualSEM.SmallStage.YPosition.Stuck = stuck;
            // A stage reading 2 has its Z checked when the move sets the working distance.
            host.Instrument.VirtualSEM.SmallStage.StageConnected.SetEngine(2);
            host.Instrument.VirtualSEM.SmallStage.ZPosition.Stuck = zStuck;
            // The last argument turns the Z check on only in the zStuck row.
            Assert.Equal(expected, Utils.MoveStageTo(host.Plugin, Point, zStuck).Result);
            // A stuck Y never leaves 0, while rotation reaches 90 in every row, so a failing move
            // still turns the stage.
            Assert.Equal(stuck ? 0 : -8, host.Instrument.VirtualSEM.SmallStage.YPosition.Val);
            Assert.Equal(90, host.Instrument.VirtualSEM.SmallStage.Rotation.Val);
            // Splitting on the phrase yields one piece more than its occurrences, hence the minus
            // one.
            Assert.Equal(kicks, Audit(host).Split("Kicking to point").Length - 1);
        }

        [Fact]
        public void StageMoveThatTimesOutIsAbortedAndFails()
        {
            var host = new Host();
            // The simulated move lasts 5 s but the timeout passed below is 100 ms, so the control
            // must give up; Wait(3000) only bounds the test, and the result arrives through the
            // callback.
            host.Instrument.StageMoveMilliseconds = 5000;
            StageMoveResult? result = null;
            new StageControl(host.Instrument, host.Plugin.OutputRecord, Point, r => result = r, TimeSpan.FromMilliseconds(100), false).Execute().Wait(3000);
            Assert.Equal(StageMoveResult.Failed, result);
            // StageBusy back at 0 and the logged abort line show that the move was stopped, not
            // merely abandoned.
            Assert.Equal(0u, host.Instrument.VirtualSEM.SmallStage.StageBusy.EnginePos);
            Assert.Contains("Succesfully aborted: True", Audit(host));
        }

        /// <summary>
        /// Distance is taken around the circle: target 5 and current 358 are 7 degrees apart,
        /// within wiggle 10; 5 and 16 are 11 apart, out; 355 and 3 are 8 apart across zero, in; 355
        /// and 340 are 15 apart, out; equal angles with wiggle 0.1 are in.
        /// </summary>
        [Theory]
        [InlineData(5, 10, 358, false)]
        [InlineData(5, 10, 16, true)]
        [InlineData(355, 10, 3, false)]
        [InlineData(355, 10, 340, true)]
        [InlineData(180, 0.1, 180, false)]
        public void RotationIsCheckedOnACircle(double target, double wiggle, double current, bool outOfRange)
            => Assert.Equal(outOfRange, StageControlPolicy.IsRotationOutOfRange(target, wiggle, current));

        /// <summary>
        /// Each row fixes X, Y and R of the kick point, e.g. (0, 5000, 0°) gives (0, 3000, 30°) and
        /// (1, 0, 350°) gives (-2999, 3000, 320°); R moves by 30 degrees in every row, and Z, T, B
        /// and working distance pass through as 1, 2, 3 and 4.
        /// </summary>
        [Theory]
        [InlineData(0, 5000, 0, 3000, 2000, 30)]
        [InlineData(-5000, -1, 170, -2000, 2999, 140)]
        [InlineData(1, 0, 350, -2999, 3000, 320)]
        public void KickStepsTowardsTheMiddleAndTurns(int x, int y, float r, int kx, int ky, float kr)
        {
            var kick = StageControlPolicy.CalculateKickPoint(new StagePoint(x, y, 1, r, 2, 3, 4));
            Assert.Equal((kx, ky, kr, 1f, 2f, 3f, 4f), (kick.X_Coordinate, kick.Y_Coordinate, kick.R_Value, kick.Z_Value, kick.T_Value, kick.B_Value, kick.WorkingDistance));
        }

        [Fact]
        public void FieldCounterStartingAtTheFirstFieldYieldsEachFieldOnce()
        {
            // Three fields starting at field 0 must enumerate 0, 1 and 2, each once.
            var counter = new StageFieldCounter();
            counter.Initialize(3, 0);
            Assert.Equal(new[] { 0, 1, 2 }, counter.AsEnumeration());
        }

        /// <summary>
        /// Rows: homing, driving to stub A by index, driving with UseNextStub, and the by-index
        /// drive with X stuck, which must fail.
        /// </summary>
        [Theory]
        [InlineData("<HomeStageTask />", false, true)]
        [InlineData("<DriveToStagePointTask><StubName>A</StubName><StubIndex>0</StubIndex></DriveToStagePointTask>", false, true)]
        [InlineData("<DriveToStagePointTask><UseNextStub>True</UseNextStub><StubName>A</StubName></DriveToStagePointTask>", false, true)]
        [InlineData("<DriveToStagePointTask><StubName>A</StubName><StubIndex>0</StubIndex></DriveToStagePointTask>", true, false)]
        public void StageTaskRunsFromARecipe(string task, bool stuck, bool succeeds)
        {
            var host = new Host();
            host.Instrument.VirtualSEM.SmallStage.XPosition.Stuck = stuck;
            host.Instrument.VirtualSEM.SmallStage.XPosition.RequestedValue = 3;
            var stage = Path.GetTempFileName();
            // Stub A has a point at X 12000, Y 8000 and R 10, and three definition points around
            // it.
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"12000\" Y=\"8000\" R=\"10\" /><DefPoint X=\"11000\" Y=\"8000\" /><DefPoint X=\"13000\" Y=\"8000\" /><DefPoint X=\"12000\" Y=\"9000\" /></Stub></StageFile>");
            var recipe = Path.GetTempFileName();
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks>{task}</StartupTasks></RafaRecipe>");
            Assert.True(host.Plugin.RunRecipe(recipe).Wait(30000));
            // Takes the last announcement whose first task reached Succeeded or a state ordered
            // after it in TaskStatus.
            var state = host.Announcements.Last(a => a.Summaries[0].State >= ThermoScientific.RAFA.Enums.TaskStatus.Succeeded).Summaries[0].State;
            Assert.Equal(succeeds ? ThermoScientific.RAFA.Enums.TaskStatus.Succeeded : ThermoScientific.RAFA.Enums.TaskStatus.Failed, state);
            // Expected X readings are 0 after homing, 11.5 with UseNextStub, 12 for stub A by
            // index, and 0 when the drive fails; the last argument compares to one decimal place.
            Assert.Equal(succeeds ? (task.Contains("Home") ? 0 : task.Contains("UseNextStub") ? 11.5 : 12) : 0, host.Instrument.VirtualSEM.SmallStage.XPosition.Val, 1);
        }
    }
}
