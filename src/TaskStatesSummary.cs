using System.Collections.Generic;
using ThermoScientific.RAFA.Enums;

namespace RAFA
{
   /// <summary>
   /// The state of one task of a run as the engine announces it to the client.
   /// </summary>
   public class TaskStatusSummary
   {
      public string TaskName { get; set; }
      public int TaskId { get; set; }
      public string Stub { get; set; }
      public TaskStatus State { get; set; }
      public bool WasFailed { get; set; }
      public bool IsPaused { get; set; }
      public bool IsStopped { get; set; }
   }

   /// <summary>
   /// The states of every task of a run, sent as one message.
   /// </summary>
   public class TaskStatesSummary
   {
      public List<TaskStatusSummary> Summaries { get; set; } = new List<TaskStatusSummary>();
   }
}
