/*
 * Tests how task states become per-stub states and remaining-time estimates. It covers a client
 * handler fed with the host's messages during a recipe run, the published remaining-time messages,
 * and the policy that merges the tasks of one stub into a single stub state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspex.Internal;
using Aspex.Internal.SDK.Interfaces;
using RAFA.Tasks;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class StateTests
    {
        [Fact]
        public void ClientSeesTheStubStatesOfTheRunAndTheRemainingTimeFalls()
        {
            var host = new Host();
            // The client handler listens on the host's messages, and every stub state change it
            // raises is recorded.
            var client = new TaskClientStateHandler(new SEMClientNode(host.Messages));
            var seen = new List<(AQCStub Stub, AQCStubState State)>();
            client.OnEngineStateChanged += (stub, state) => seen.Add((stub, state));
            // Y is stuck, so stub A, whose point sets only X, can be reached, while stub B at Y
            // 5000 cannot.
            host.Instrument.VirtualSEM.SmallStage.YPosition.Stuck = true;
            var stage = Path.GetTempFileName();
            File.WriteAllText(stage, "<StageFile><Stub Name=\"A\"><Point X=\"1000\" /></Stub><Stub Name=\"B\"><Point X=\"1000\" Y=\"5000\" /></Stub></StageFile>");
            var recipe = Path.GetTempFileName();
            var pause = "<PauseTask><SecondsToPause>1</SecondsToPause></PauseTask>";
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><StartupTasks><DriveToStagePointTask><StubName>A</StubName></DriveToStagePointTask>" +
                $"<DriveToStagePointTask><StubName>B</StubName></DriveToStagePointTask></StartupTasks><ShutdownTasks>{pause}{pause}{pause}</ShutdownTasks></RafaRecipe>");

            Assert.True(host.Plugin.RunRecipe(recipe).Wait(30000));

            // Stub A ends Complete and B ends Error, and no stub after B ever changes to anything
            // but Empty.
            Assert.Equal((AQCStubState.Complete, AQCStubState.Error), (client.StubStates[AQCStub.A], client.StubStates[AQCStub.B]));
            Assert.DoesNotContain(seen, s => s.Stub > AQCStub.B && s.State != AQCStubState.Empty);
            // Remaining-time messages are those sent to the running-sample recipient, each
            // carrying a TimeSpan.
            var remaining = host.Published.Where(m => m.mHeader.mRecipient.VALUE == (uint)RAFAMessageTypes.rafaRunningSampleMessage)
                .Select(m => Serialize.rawDeserialize<TimeSpan>(m.data)).ToList();
            // The three pauses form one group: once one has finished, the others are estimated from it.
            Assert.Equal(5, remaining.Count);
            // The last three estimates fall strictly, and the final one is zero.
            Assert.True(remaining[2] > remaining[3] && remaining[3] > remaining[4] && remaining[4] == TimeSpan.Zero);
        }

        [Fact]
        public void AnalysesOfOneGroupAreEstimatedFromTheFinishedOne()
        {
            var host = new Host();
            // Two analysis tasks of the same type form one group.
            Assert.True(Analysis.Run(host, Analysis.Task("PhenomAfaTask") + Analysis.Task("PhenomAfaTask")));
            var remaining = host.Published.Where(m => m.mHeader.mRecipient.VALUE == (uint)RAFAMessageTypes.rafaRunningSampleMessage)
                .Select(m => Serialize.rawDeserialize<TimeSpan>(m.data)).ToList();
            // Three fields each and each analysis's end; after the first, the second takes about as long, not an hour.
            Assert.Equal(8, remaining.Count);
            // The fourth estimate, taken at the end of the first analysis, must be under a minute.
            Assert.True(remaining[3] < TimeSpan.FromMinutes(1), remaining[3].ToString());
        }

        [Theory]
        [InlineData("Paused", AQCStubState.Paused)]
        [InlineData("Started", AQCStubState.Active)]
        [InlineData("Failed", AQCStubState.Error)]
        public void StubStateFollowsItsTasks(string otherTask, AQCStubState expected)
        {
            var other = Enum.Parse<TaskStatus>(otherTask);
            var client = new TasksStateClientPolicy();
            // Two tasks share stub A: one has Succeeded and the other is in the row's state, which
            // decides the stub state: Paused gives Paused, Started gives Active and Failed gives
            // Error.
            client.TaskStatusUpdate(new TaskStatesSummary { Summaries = {
                new TaskStatusSummary { TaskName = "T", TaskId = 1, Stub = "A", State = TaskStatus.Succeeded },
                new TaskStatusSummary { TaskName = "T", TaskId = 2, Stub = "A", State = other } } });
            Assert.Equal(expected, client.StubStates[AQCStub.A]);
            // Stub J has no tasks, so it stays Empty.
            Assert.Equal(AQCStubState.Empty, client.StubStates[AQCStub.J]);
        }
    }
}
