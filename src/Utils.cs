/*
 * Starts stage moves through one static StageControl shared by all callers. A new request first
 * cancels the current move and builds the new control inside the cancellation callback.
 * MoveStageTo turns the callback-based path into a task, and both public entry points use a
 * ten-minute timeout. Each completion callback clears the shared control slot.
 */
using System;
using ThermoScientific.File.Stage;
using ThermoScientific.RAFA;
using ThermoScientific.AFA.Enums;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace RAFA
{
    public static class Utils
    {
        /// <summary>
        /// The only move being tracked. It is null when no move is running.
        /// </summary>
        static StageControl _control = null;

        [Obsolete("Use Task version instead.")]
        public static void SetStagePoint(RAFAPlugin plugin, StagePoint toSet, Action<StageMoveResult> continuation, bool pSetWorkingDistance = false)
        {
            Action<StageMoveResult> callback = (status) =>
            {
                _control = null;
                continuation(status);
            };

            // Wraps the caller's continuation so the shared slot is cleared before the caller is
            // told the result.
            SetStagePoint(plugin, toSet, new TimeSpan(0, 10, 0), callback, pSetWorkingDistance);
        }

        private static void SetStagePoint
            (RAFAPlugin plugin,
            StagePoint toSet,
            TimeSpan toWait,
            Action<StageMoveResult> continuation, 
            bool pSetWorkingDistance = false
            )
        {
            // The arguments are checked before any existing move is cancelled, so bad input leaves
            // the current move running.
            if (toSet == null)
            {
                throw new ArgumentNullException("toSet");
            }
            else if (continuation == null)
            {
                throw new ArgumentNullException("continuation");
            }
            //this needs to be cancelled if there is a new point to go to
            if (_control != null)
            {
                // The new control is built and started only from the callback passed to Cancel, so
                // it starts after the old move has been cancelled.
                CancelCurrentMovement(() =>
                {
                    _control = new StageControl(RAFAPlugin.TaskVDTree, plugin.OutputRecord, toSet, continuation, toWait, pSetWorkingDistance);
                    _control.Execute();
                });
            }
            else
            {
                _control = new StageControl(RAFAPlugin.TaskVDTree, plugin.OutputRecord, toSet, continuation, toWait, pSetWorkingDistance);
                _control.Execute();
            }
        }

        /// <summary>
        /// Cancels the move with a callback that does nothing and clears the slot straight away.
        /// </summary>
        public static void CancelCurrentMovement()
        {
            if (_control != null)
            {
                _control.Cancel(() => { return; });
                _control = null;
            }
        }

        private static void CancelCurrentMovement(Action callback)
        {
            if (_control != null)
            {
                _control.Cancel(callback);
                _control = null;
            }
        }

        public static Task<StageMoveResult> MoveStageTo(RAFAPlugin plugin, StagePoint toSet, bool pSetWorkingDistance = false)
        {
            TaskCompletionSource<StageMoveResult> tcs = new TaskCompletionSource<StageMoveResult>();

            // The completion callback clears the slot and then completes the task with the move's
            // result.
            SetStagePoint(plugin, toSet, new TimeSpan(0, 10, 0), (status) =>
                {
                    _control = null;
                    tcs.SetResult(status);
                }, pSetWorkingDistance);

            return tcs.Task;
        }
    }
}
