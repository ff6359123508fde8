/*
 * Keeps one status summary per task, keyed by type name and ID, and sends the full list through
 * AnnounceChange. SetTasks starts the list over, while Update merges into it; both announce
 * afterward. The summaries carry flags that outlive single statuses, and the client policy uses
 * them to tell a paused, stopped or failed abort apart.
 */
using System.Collections.Generic;
using System.Linq;

namespace RAFA
{
   public abstract class TasksStateEnginePolicy
   {
      private readonly List<TaskStatusSummary> _tasksStatus = new List<TaskStatusSummary>();

      public void SetTasks(IEnumerable<ThermoScientific.RAFA.ITask> tasks)
      {
         _tasksStatus.Clear();
         foreach (var task in tasks) 
            UpdateTaskInSummary(task);
         Announce();
      }

      public void Update(IEnumerable<ThermoScientific.RAFA.ITask> tasks)
      {
         foreach (var task in tasks) 
            UpdateTaskInSummary(task);
         Announce();
      }

      /// <summary>
      /// WasFailed is never cleared once set, IsPaused is set on Pausing and cleared on Starting,
      /// and IsStopped is set on Aborting only when not paused. Pausing then Aborting therefore
      /// leaves IsStopped false, and the client shows Paused.
      /// </summary>
      private void UpdateTaskInSummary(ThermoScientific.RAFA.ITask task)
      {
         var stub = task.StubName;
         var name = task.GetType().Name;
         var id = task.ID;
         var taskSummary = EnsureTaskItemExists(name, id, stub);
         taskSummary.State = task.CurrentStatus;
         if (task.CurrentStatus == ThermoScientific.RAFA.Enums.TaskStatus.Failed)
            taskSummary.WasFailed = true;
         if (task.CurrentStatus == ThermoScientific.RAFA.Enums.TaskStatus.Pausing)
            taskSummary.IsPaused = true;

         if (taskSummary.IsPaused && (task.CurrentStatus == ThermoScientific.RAFA.Enums.TaskStatus.Starting))
            taskSummary.IsPaused = false;

         if ((!taskSummary.IsPaused) && (task.CurrentStatus == ThermoScientific.RAFA.Enums.TaskStatus.Aborting))
            taskSummary.IsStopped = true;
      }

      private TaskStatusSummary EnsureTaskItemExists(string name, int taskId, string stub)
      {
         // The stub is recorded only when the entry is created, and later changes to a task's stub
         // are not picked up.
         var result = _tasksStatus.FirstOrDefault(x => x.TaskName == name && x.TaskId == taskId);
         if (result == null)
         {
            result = new TaskStatusSummary {TaskName = name, TaskId = taskId, Stub = stub};
            _tasksStatus.Add(result);
         }
         return result;
      }

      public void Announce()
      {
         // The live list is passed rather than a copy.
         var summary = new TaskStatesSummary()
         {
            Summaries = _tasksStatus,
         };
         AnnounceChange(summary);
      }

      protected abstract void AnnounceChange(TaskStatesSummary summary);

   }
}
