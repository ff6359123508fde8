using ThermoScientific.Localization;

namespace RAFA
{
   /// <summary>
   /// The outcome a task's asynchronous body hands back to Task.RunTask, which reports it as the task's status.
   /// </summary>
   public class TaskFinished
   {
      public enum StatusE
      {
         Success,
         Failure,
         Pause
      }

      private TaskFinished(StatusE status, LocalizedString message)
      {
         Status = status;
         Message = message;
      }

      public StatusE Status { get; }

      public LocalizedString Message { get; }

      public static TaskFinished Success(LocalizedString message) => new TaskFinished(StatusE.Success, message);

      public static TaskFinished Failed(LocalizedString message) => new TaskFinished(StatusE.Failure, message);

      /// <summary>Asks the plug-in to pause the run (Task.RunTask passes it on as a pause request).</summary>
      public static TaskFinished Pause(LocalizedString message) => new TaskFinished(StatusE.Pause, message);
   }
}
