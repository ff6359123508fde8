/*
 * Carries out one stage move on a virtual SEM device tree as a StageControlPolicy whose overridden
 * steps are called by the base policy. A move writes the requested bank, rotation, tilt, X and Y,
 * plus Z when working distance is being set, to the small stage, and finishes when StageBusy
 * reports an engine value of zero. IsAFAMovement is set to the RAFA value while the move runs and
 * reset to None when it finishes, is cancelled or is aborted. X and Y are stored in the target at
 * 1000 times the device value and divided by 1000 on every write and check. AtDestination compares
 * the engine readings with the target using per-axis tolerances, which the constructor picks from
 * a static flag list shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using ThermoScientific.Logging;

using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.File.Stage;
using ThermoScientific.RAFA;
using ThermoScientific.AFA.Enums;
using RAFA.Output;


namespace RAFA
{
    public class StageControl : StageControlPolicy
    {
        // In centimeters. 100 microns.
        const float ALLOWED_WIGGLE_IN_CM = 0.01f;
        /// <summary>
        /// This tolerance is used for rotation only. Every other enabled axis uses
        /// ALLOWED_WIGGLE_IN_CM.
        /// </summary>
        const float ALLOWED_ANGLE_WIGGLE_IN_CM = 0.1f;
        /// <summary>
        /// The order of the members gives the indices into stageWiggleThese and _wiggleValues.
        /// </summary>
        public enum PointValues { B, R, T, X, Y, Z };
        /// <summary>
        /// This is static, so it applies to every instance. By default rotation, X, Y and Z use the
        /// tight tolerances, while bank and tilt do not.
        /// </summary>
        static List<bool> stageWiggleThese = new List<bool>()
            { false, true, false, true, true, true };

        /// <summary>
        /// Only StageControl objects constructed after this call see the change, because the
        /// constructor copies the flags into _wiggleValues.
        /// </summary>
        public static void SetAllowedWiggle(PointValues Value, bool Allowance)
        {
            stageWiggleThese[(int)Value] = Allowance;
        }

        /// <summary>
        /// The timeout timer interval. Utils passes ten minutes.
        /// </summary>
        readonly TimeSpan _toWait;
        readonly VirtualDeviceTree._VirtualSEM._SmallStage _stage;
        readonly VirtualDeviceTree._VirtualSEM._Imaging _imaging;
        readonly RAFA.Output.JuxtaposedAutomatedFeatureAnalysisRecord _jafarOutput;
        /// <summary>
        /// The tolerance for each axis, indexed by PointValues and fixed once the object is
        /// constructed.
        /// </summary>
        private float[] _wiggleValues = new float[6];

        readonly SynchronizingTimer _timeoutTimer = new SynchronizingTimer();

        public StageControl(VirtualDeviceTree vdTree, JuxtaposedAutomatedFeatureAnalysisRecord record,
            StagePoint toSet, Action<StageMoveResult> callback,
            TimeSpan toWait, bool pSetWorkingDistance)
            : base(toSet, callback, pSetWorkingDistance)
        {
            _stage = vdTree.VirtualSEM.SmallStage;
            _imaging = vdTree.VirtualSEM.Imaging;
            _jafarOutput = record;
            _toWait = toWait;

            // Every axis starts at 100, so an axis whose flag is off accepts anything within 100
            // of the target. For example, bank with a target of 0 accepts any reading from -100 to
            // 100.
            _wiggleValues[(int)PointValues.B] = 100f;
            _wiggleValues[(int)PointValues.R] = 100f;
            _wiggleValues[(int)PointValues.T] = 100f;
            _wiggleValues[(int)PointValues.X] = 100f;
            _wiggleValues[(int)PointValues.Y] = 100f;
            _wiggleValues[(int)PointValues.Z] = 100f;
            if (stageWiggleThese[(int)PointValues.B])
            {
                _wiggleValues[(int)PointValues.B] = ALLOWED_WIGGLE_IN_CM;
            }
            if (stageWiggleThese[(int)PointValues.R])
            {
                _wiggleValues[(int)PointValues.R] = ALLOWED_ANGLE_WIGGLE_IN_CM;
            }
            if (stageWiggleThese[(int)PointValues.T])
            {
                _wiggleValues[(int)PointValues.T] = ALLOWED_WIGGLE_IN_CM;
            }
            if (stageWiggleThese[(int)PointValues.X])
            {
                _wiggleValues[(int)PointValues.X] = ALLOWED_WIGGLE_IN_CM;
            }
            if (stageWiggleThese[(int)PointValues.Y])
            {
                _wiggleValues[(int)PointValues.Y] = ALLOWED_WIGGLE_IN_CM;
            }
            if (stageWiggleThese[(int)PointValues.Z])
            {
                _wiggleValues[(int)PointValues.Z] = ALLOWED_WIGGLE_IN_CM;
            }
        }



        /// <summary>
        /// Moves to the point that the base CalculateKickPoint derives from Target. The log shows X
        /// and Y divided by 1000, which are the units written to the device.
        /// </summary>
        protected override System.Threading.Tasks.Task Kick(CancellationToken cancelToken)
        {
            StagePoint pointToMove = CalculateKickPoint(this.Target);
            LogAction(String.Format("Kicking to point: {0}, {1}, {2}",
                pointToMove.X_Coordinate/1000f, pointToMove.Y_Coordinate/1000f,
                pointToMove.R_Value));
            return MoveStage(pointToMove, cancelToken);
        }

        protected override System.Threading.Tasks.Task MoveStage(CancellationToken cancelToken)
        {
            return this.MoveStage(this.Target, cancelToken);
        }

        /// <summary>
        /// Returns a task that completes when StageBusy drops to zero or is cancelled through the
        /// token. Whichever of the two runs first settles the task, and the other's TrySet call
        /// does nothing.
        /// </summary>
        private System.Threading.Tasks.Task MoveStage(StagePoint stagePoint, CancellationToken cancelToken)
        {
            //Create the task being tracked until the move is completed.
            var tcs = new TaskCompletionSource<AsyncVoid>();

            //Completes the task once the stage is no longer busy.
            VirtualDevice.OnVDChangedType moveFinished = null;
            // The handler detaches itself and resets IsAFAMovement before completing, so later
            // StageBusy changes cannot touch this finished move.
            moveFinished = (VirtualDevice virtualDevice, VDEvents eventType) =>
            {
                if (eventType == VDEvents.VD_EVENT_ENGINEVAL_CHANGED && virtualDevice.Val == 0)
                {
                    this._stage.StageBusy.OnVDChanged -= moveFinished;
                    this._stage.IsAFAMovement.RequestedPos = (uint)AFAMovement.AFAMovement__None;

                    tcs.TrySetResult(new AsyncVoid());
                }
            };

            //Create the cancellation state for the callback to use.
            Action callback = () =>
            {
                this._stage.StageBusy.OnVDChanged -= moveFinished;
                this._stage.IsAFAMovement.RequestedPos = (uint)AFAMovement.AFAMovement__None;

                tcs.TrySetCanceled();
            };

            // Register calls the callback at once if the token is already cancelled, so the task
            // may already be cancelled when the check below runs.
            cancelToken.Register(callback);

            // Returning here means nothing is subscribed and no point is written for a move that
            // was cancelled before it started.
            if (cancelToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled();
                return tcs.Task;
            }

            //Install the callback
            _stage.StageBusy.OnVDChanged += moveFinished;
            // Subscribing and raising the flag before the point is written means the busy-to-idle
            // change of this move cannot be missed.
            _stage.IsAFAMovement.RequestedPos = (uint)AFAMovement.AFAMovement_RAFA_Stage;

            //Set the point to be moved to in the stage and start the move;
            SetPointToVirtualDevice(stagePoint);

            //Return the task.
            return tcs.Task;
        }
        
        /// <summary>
        /// X and Y are divided by 1000 on the way in, so an X_Coordinate of 12500 is written as
        /// 12.5. Z is written only when working distance is being set.
        /// </summary>
        private void SetPointToVirtualDevice(StagePoint moveTo)
        {
            _stage.Bank.RequestedValue = moveTo.B_Value;
            _stage.Rotation.RequestedValue = moveTo.R_Value;
            _stage.Tilt.RequestedValue = moveTo.T_Value;
            _stage.XPosition.RequestedValue = moveTo.X_Coordinate / 1000f;
            _stage.YPosition.RequestedValue = moveTo.Y_Coordinate / 1000f;
            if (_pSetWorkingDistance)
            {
                _stage.ZPosition.RequestedValue = moveTo.Z_Value;
            }
        }

        /// <summary>
        /// Writes the target's working distance to the imaging optics, separately from the stage
        /// axes.
        /// </summary>
        protected override void SetWorkingDistance()
        {
            _imaging.Optics.WorkingDistance.RequestedValue = Target.WorkingDistance;
        }

        protected override void StartTimeoutTimer()
        {
            // Utils passes ten minutes, which gives an interval of 600000 ms.
            _timeoutTimer.Interval = _toWait.TotalMilliseconds;
            // The handler is attached on each start and detached in StopTimeoutTimer, which keeps
            // it from being attached twice across repeated starts.
            _timeoutTimer.Elapsed += TimeoutTimerElapsed;
            _timeoutTimer.Start();
        }

        void TimeoutTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.TimeoutTimerRaised();
        }

        protected override void LogAction(string message)
        {
            _jafarOutput.LogMessage("StageControl", message);
        }

        /// <summary>
        /// Reads the registry level on every call, and only at Debug or higher does it read the
        /// stage and log. The thread id comes first, then the message and the current X, Y and
        /// rotation.
        /// </summary>
        protected override void DebugLog(string message)
        {
            if (EngineRegistry.GetLoggingLevel() >= LoggingLevel.Debug)
            {
                float x = _stage.XPosition.EngineValue.Quantity;
                float y = _stage.YPosition.EngineValue.Quantity;
                float r = _stage.Rotation.EngineValue.Quantity;
                string mesg = String.Format("{3} - " + message + " : {0}, {1}, {2}",
                    x, y, r,
                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                _jafarOutput.LogMessage("StageControl debug", mesg);
            }
        }

        protected override void StopTimeoutTimer()
        {
            _timeoutTimer.Elapsed -= TimeoutTimerElapsed;
            _timeoutTimer.Stop();
        }

        /// <summary>
        /// Wraps the abort in TaskHelper.TimeoutAfter with 10000 and returns false only when the
        /// resulting task ends cancelled, true otherwise.
        /// </summary>
        protected override Task<bool> AbortMove()
        {
            return
                TaskHelper.TimeoutAfter(AbortMoveImpl(), 10000)
                .ContinueWith(task =>
                {
                    if (task.IsCanceled)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                });
        }

        /// <summary>
        /// Completes when StageBusy's engine value reaches zero after a MotionAbort request. This
        /// task has no cancellation path of its own and relies on the wrapper in AbortMove.
        /// </summary>
        private System.Threading.Tasks.Task AbortMoveImpl()
        {
            TaskCompletionSource<AsyncVoid> tcs = new TaskCompletionSource<AsyncVoid>();
            VirtualDevice.OnVDChangedType handler = null;
            handler = (VirtualDevice virtualDevice, VDEvents eventType) =>
            {
                if (eventType == VDEvents.VD_EVENT_ENGINEVAL_CHANGED)
                {
                    if (virtualDevice.EngineValue.Quantity == 0)
                    {
                        _stage.StageBusy.OnVDChanged -= handler;
                        _stage.IsAFAMovement.RequestedPos = (uint)AFAMovement.AFAMovement__None;

                        tcs.TrySetResult(new AsyncVoid());
                    }
                }
            };

            DebugLog("Aborting stage move");

            // The handler is attached before the abort is requested so the idle transition is
            // seen.
            _stage.StageBusy.OnVDChanged += handler;
            _stage.MotionAbort.RequestedPos = (uint)Aspex.SemMessage.MOTION_ABORT__MOTION_ABORT;
            // Unlike a normal move, the movement flag is reset at once rather than when the stage
            // goes idle.
            _stage.IsAFAMovement.RequestedPos = (uint)AFAMovement.AFAMovement__None;

            return tcs.Task;
        }

        /// <summary>
        /// Checks the axes in the order bank, rotation, tilt, X, Y, Z and returns false with a
        /// reason at the first one outside its inclusive band.
        /// </summary>
        protected override bool AtDestination(out string reason)
        {
            StagePoint PointToCheck = this.Target;
            float bankWiggle = _wiggleValues[(int)PointValues.B];
            float angleWiggle = _wiggleValues[(int)PointValues.R];
            float tiltWiggle = _wiggleValues[(int)PointValues.T];
            float xWiggle = _wiggleValues[(int)PointValues.X];
            float yWiggle = _wiggleValues[(int)PointValues.Y];
            float zWiggle = _wiggleValues[(int)PointValues.Z];

            float bank = _stage.Bank.EngineValue.Quantity;
            float angle = _stage.Rotation.EngineValue.Quantity;
            float tilt = _stage.Tilt.EngineValue.Quantity;
            float x = _stage.XPosition.EngineValue.Quantity;
            float y = _stage.YPosition.EngineValue.Quantity;
            float z = _stage.ZPosition.EngineValue.Quantity;
            float engineConnected = _stage.StageConnected.EngineValue.Quantity;

            #region Checking out the bloody loop
            if (bank < PointToCheck.B_Value - bankWiggle ||
               bank > PointToCheck.B_Value + bankWiggle)
            {
                reason = String.Format("Bank was not within wiggle range. Actual value: {0}, Requested value: {1}, Wiggle: {2}", bank, PointToCheck.B_Value, bankWiggle);
                return false;
            }

            // Rotation is checked by the base IsRotationOutOfRange instead of a plain band.
            if (IsRotationOutOfRange(PointToCheck.R_Value, angleWiggle, angle))
            {
                reason = String.Format("Rotation was not within wiggle range. Actual value: {0}, Requested value: {1}, Wiggle: {2}", angle, PointToCheck.R_Value, angleWiggle);
                return false;
            }

            if (tilt < PointToCheck.T_Value - tiltWiggle ||
                 tilt > PointToCheck.T_Value + tiltWiggle)
            {
                reason = String.Format("Tilt was not within wiggle range. Actual value: {0}, Requested value: {1}, Wiggle: {2}", tilt, PointToCheck.T_Value, tiltWiggle);
                return false;
            }

            // The target is divided by 1000 before comparing. With X_Coordinate 12500 and a
            // tolerance of 0.01, readings from 12.49 to 12.51 pass.
            if (x < PointToCheck.X_Coordinate / 1000.0f - xWiggle ||
                x > PointToCheck.X_Coordinate / 1000.0f + xWiggle)
            {
                reason = String.Format("X position was not within wiggle range. Actual value: {0}, Requested value: {1}, Wiggle: {2}", x, ((float)PointToCheck.X_Coordinate) / 1000.0f, xWiggle);
                return false;
            }

            if (y < PointToCheck.Y_Coordinate / 1000.0f - yWiggle ||
                 y > PointToCheck.Y_Coordinate / 1000.0f + yWiggle)
            {
                reason = String.Format("Y position was not within wiggle range. Actual value: {0}, Requested value: {1}, Wiggle: {2}", y, ((float)PointToCheck.Y_Coordinate) / 1000.0f, yWiggle);
                return false;
            }

            // Z is checked only when working distance is being set and StageConnected reads 2.
            if (_pSetWorkingDistance && Math.Abs(engineConnected - 2.0f) <= 0.0f)
            {
                // The absolute-difference test holds only for an exact 2. Z is compared in device
                // units without scaling.
                if (z < PointToCheck.Z_Value - zWiggle ||
                    z > PointToCheck.Z_Value + zWiggle)
                {
                    reason = String.Format("Z position was not within wiggle range. Actual value: {0}, Requested value: {1}, Wiggle: {2}", z, PointToCheck.Z_Value, zWiggle);
                    return false;
                }
            }
            #endregion

            // A successful check always leaves the reason empty, never null.
            reason = String.Empty;
            return true;
        }
    }
}
