using System;
using System.Threading.Tasks;

namespace RAFA
{
   /// <summary>
   /// Small helpers for chaining the plug-in's asynchronous steps. A fault or a cancellation of one step is passed
   /// on to the steps chained after it.
   /// </summary>
   public static class TaskHelper
   {
      public static System.Threading.Tasks.Task FinishedTask => System.Threading.Tasks.Task.CompletedTask;

      public static Task<T> Create<T>(T result) => System.Threading.Tasks.Task.FromResult(result);

      /// <summary>
      /// Completes with the given task, or is cancelled when it has not completed within the time.
      /// </summary>
      public static async System.Threading.Tasks.Task TimeoutAfter(System.Threading.Tasks.Task task, int milliseconds)
      {
         if (await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(milliseconds)) != task)
            throw new TaskCanceledException();
         await task;
      }

      public static async System.Threading.Tasks.Task Then<T>(this Task<T> task, Action<T> next) => next(await task);

      public static async Task<TResult> Then<T, TResult>(this Task<T> task, Func<T, TResult> next) => next(await task);

      public static async Task<TResult> Then<TResult>(this System.Threading.Tasks.Task task, Func<Task<TResult>> next)
      {
         await task;
         return await next();
      }

      /// <summary>
      /// Hands the finished task itself on, whatever its outcome.
      /// </summary>
      public static async Task<TResult> ThenWithTask<T, TResult>(this Task<T> task, Func<Task<T>, Task<TResult>> next)
      {
         try { await task; } catch { }
         return await next(task);
      }
   }
}
