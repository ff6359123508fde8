/*
 * Turns a TaskStatesSummary into per-stub and per-task client states. Each summary first updates
 * every known stub, keeping the result in StubStates and raising OnEngineStateChanged, then raises
 * TaskStatusChanged once per task. Stub state is the highest-ranked client state among the stub's
 * tasks. TaskClientStateHandler feeds this policy by registering TaskStatusUpdate for stub status
 * messages from the SEM client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspex.Internal.SDK.Interfaces;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

namespace RAFA
{
   public class TasksStateClientPolicy
   {
      public event PassStateChanged OnEngineStateChanged;

      public event Action<string, int, AQCStubState> TaskStatusChanged;

      public void TaskStatusUpdate(TaskStatesSummary summary)
      {
         UpdateStubsStatus(summary);
         UpdateTasksStatus(summary);
      }

      private void UpdateTasksStatus(TaskStatesSummary summary)
      {
         // Copied to a local so the null check and the calls use the same delegate.
         var taskStatusChanged = TaskStatusChanged;
         if (taskStatusChanged == null)
         {
            return;
         }
         foreach (var taskSummary in summary.Summaries)
         {
            taskStatusChanged.Invoke(taskSummary.TaskName, taskSummary.TaskId, ClientStatusForTask(taskSummary));
         }
      }

      private void UpdateStubsStatus(TaskStatesSummary summary)
      {
         var seen = new List<AQCStub>();
         // A stub name that does not parse as AQCStub is skipped, so that stub is then reset to
         // Empty by the loop below.
         foreach (var stubGroup in summary.Summaries.GroupBy(x => x.Stub))
         {
            var state = StateForTasksInStub(stubGroup.ToArray());
            AQCStub stub;
            if (Enum.TryParse(stubGroup.Key, out stub))
            {
               seen.Add(stub);
               UpdateRunningStubState(stub, state);
            }
         }
         // Every stub missing from the summary is set to Empty and announced, so stubs whose tasks
         // vanished are cleared.
         foreach (var stub in AQCStubEnum.Items.Where(x => !seen.Contains(x)))
         {
            UpdateRunningStubState(stub, AQCStubState.Empty);
         }
      }

      /// <summary>
      /// Precedence is Error, then Active, then Paused, then Complete only when every task is
      /// complete, otherwise Incomplete.
      /// </summary>
      private static AQCStubState StateForTasksInStub(TaskStatusSummary[] stubGroup)
      {
         AQCStubState result;
         // For example, Paused plus Complete gives Paused, while Complete plus Idle or Empty gives
         // Incomplete; groups from GroupBy are never empty.
         if (stubGroup.Any(x => ClientStatusForTask(x) == AQCStubState.Error))
            result = AQCStubState.Error;
         else if (stubGroup.Any(x => ClientStatusForTask(x) == AQCStubState.Active))
            result = AQCStubState.Active;
         else if (stubGroup.Any(x => ClientStatusForTask(x) == AQCStubState.Paused))
            result = AQCStubState.Paused;
         else if (stubGroup.All(x => ClientStatusForTask(x) == AQCStubState.Complete))
            result = AQCStubState.Complete;
         else
            result = AQCStubState.Incomplete;
         return result;
      }

      private static AQCStubState ClientStatusForTask(TaskStatusSummary taskSummary)
      {
         AQCStubState result;
         // Uninitialized and any status not listed fall through to Idle.
         switch (taskSummary.State)
         {
             case ThermoScientific.RAFA.Enums.TaskStatus.Failed:
                result = AQCStubState.Error;
                break;
             case ThermoScientific.RAFA.Enums.TaskStatus.Succeeded:
                result = AQCStubState.Complete;
                break;
             case ThermoScientific.RAFA.Enums.TaskStatus.Paused:
               result = AQCStubState.Paused;
               break;
             case ThermoScientific.RAFA.Enums.TaskStatus.Loading:
             case ThermoScientific.RAFA.Enums.TaskStatus.Loaded:
             case ThermoScientific.RAFA.Enums.TaskStatus.Starting:
             case ThermoScientific.RAFA.Enums.TaskStatus.Started:
             case ThermoScientific.RAFA.Enums.TaskStatus.Pausing:
                result = AQCStubState.Active;
               break;
            case ThermoScientific.RAFA.Enums.TaskStatus.Aborting:
               // An abort that is underway reads as Paused for a paused task, otherwise as Empty.
               if (taskSummary.IsPaused)
                  result = AQCStubState.Paused;
               else
                  result = AQCStubState.Empty;
               break;
             case ThermoScientific.RAFA.Enums.TaskStatus.Aborted:
             case ThermoScientific.RAFA.Enums.TaskStatus.Unloading:
             case ThermoScientific.RAFA.Enums.TaskStatus.Unloaded:
                // The flags come from the engine policy; a failure at any earlier point ranks
                // first, then pausing, then a stop.
                if (taskSummary.WasFailed)
                   result = AQCStubState.Aborted;
                else if (taskSummary.IsPaused)
                   result = AQCStubState.Paused;
                else if (taskSummary.IsStopped)
                   result = AQCStubState.Stopped;
                else
                   result = AQCStubState.Incomplete;
                break;
             default:
               result = AQCStubState.Idle;
               break;
         }
         return result;
      }

      /// <summary>
      /// Exposes the live dictionary, which each update changes in place.
      /// </summary>
      public Dictionary<AQCStub, AQCStubState> StubStates
      {
         get { return _stubStates; }
      }

      private void UpdateRunningStubState(AQCStub stub, AQCStubState state)
      {
         _stubStates[stub] = state;
         if (OnEngineStateChanged != null)
            OnEngineStateChanged(stub, state);
      }

      public void SetAllEmpty()
      {
         // Unlike an update, this raises no OnEngineStateChanged.
         foreach (var stub in AQCStubEnum.Items)
         {
            _stubStates[stub] = AQCStubState.Empty;
         }
      }

      private readonly Dictionary<AQCStub, AQCStubState> _stubStates = new Dictionary<AQCStub, AQCStubState>();
   }

   public class TaskClientStateHandler : TasksStateClientPolicy
   {
      public TaskClientStateHandler(ISEMClientNode semClient)
      {
         // Registered in the constructor, so summaries arrive as soon as the handler exists.
         semClient.RegisterPluginMessageHandler<TaskStatesSummary>((int)RAFAMessageTypes.rafaStubStatusUpdate, TaskStatusUpdate);
      }
   }
}
