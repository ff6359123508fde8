using System;
using System.Threading;
using System.Threading.Tasks;
using ThermoScientific.File.Stage;

namespace RAFA
{
	/// <summary>
	///     Class that contains all stage manipulation methods and metohds that will be different between DarkField and
	///     BrightField
	///     report, because of different enviroment.
	/// </summary>
	public abstract class StageControlPolicy : IDisposable
	{
		#region Fields

		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		///     Action that will launch after movement is finished.
		/// </summary>
		private readonly Action<StageMoveResult> _onStageStopped;

		/// <summary>
		///     Variable that is passed from constructor to determine if validation for setting working distance needs to happen.
		/// </summary>
		protected readonly bool _pSetWorkingDistance;

		private Action _cancellCallback;

		private bool _disposed;
		/// <summary>
		///     How many attempts to "kick" stage before ending operation has been made. If higher that kickLimit, move is considered failed.
		/// </summary>
		private int _kickAttempts;

		#endregion

		protected StageControlPolicy(StagePoint toSet, Action<StageMoveResult> callback,
									bool pSetWorkingDistance = false)
		{
			Target = toSet;
			_pSetWorkingDistance = pSetWorkingDistance;
			// A no-op stands in for a null callback so Execute can always invoke it.
			if (callback == null)
				_onStageStopped = s => { };
			else
				_onStageStopped = callback;
		}

		/// <summary>
		/// This is static, so changing it affects every policy instance, including moves already
		/// running.
		/// </summary>
		public static int KickLimitCount { get; set; } = 5;

		protected StagePoint Target { get; private set; }

		#region Methods

		private void Dispose(bool disposing)
		{
			// Repeated Dispose calls do nothing. Cancel or TimeoutTimerRaised after disposal would
			// hit a disposed token source.
			if (_disposed) return;
			_cancellationTokenSource.Dispose();
			_disposed = true;
			if (disposing)
				GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		public System.Threading.Tasks.Task Execute()
		{
			// A cancel callback, when set, replaces the stage-stopped callback, so only one of the
			// two is ever raised.
			return ExecuteImpl().Then(result =>
			{
				if (_cancellCallback == null)
					_onStageStopped(result);
				else
					_cancellCallback();
			});
		}

		/// <summary>
		///     Executes all needed operations to get stage in wanted state at wanted position.
		/// </summary>
		/// <returns>Returns the result of the stage move, also after an abort has been executed.</returns>
		private Task<StageMoveResult> ExecuteImpl()
		{
			// The timer starts before the working distance is set, so that step counts toward the
			// timeout as well.
			StartTimeoutTimer();
			if (_pSetWorkingDistance)
				SetWorkingDistance();
			return GoToTarget().ThenWithTask(task =>
			{
				// A move cancelled by Cancel or by the timeout ends up here. The stage is stopped
				// and checked again, so the result can still be Succeeded.
				if (task.IsCanceled)
					return HandleAbort();
				// The fault is wrapped, so Execute's continuation gets the exception and neither
				// callback runs.
				if (task.IsFaulted)
				{
					StopTimeoutTimer();
					throw new Exception("Exception when moving stage", task.Exception);
				}
				return TaskHelper.Create(task.Result);
			});
		}

		private Task<StageMoveResult> HandleAbort()
		{
			return AbortMove().Then(abortedCleanly => HandleMoveAbort(!abortedCleanly));
		}

		#region GoToMethods

		/// <summary>
		///     Method tries to set the stage at its target and "kicks" it if that is not succesfull. Inner workings of method are
		///     defined by abstract methods that each Report implements.
		/// </summary>
		/// <returns></returns>
		private Task<StageMoveResult> GoToTarget()
		{
			string reason;
			if (!AtDestination(out reason))
			{
				DebugLog("Not at destination because : " + reason);
				LogAction($"Moving to point: {Target.X_Coordinate / 1000F}, {Target.Y_Coordinate / 1000F}, {Target.R_Value}");

				return
					MoveStage(_cancellationTokenSource.Token)
						.Then(() =>
						{
							if (AtDestination(out reason))
							{
								StopTimeoutTimer();
								LogAction("Successfully reached position.");
								return TaskHelper.Create(StageMoveResult.Succeeded);
							}
							LogAction("Couln't reach position; " + reason);
							// The counter is never reset, so KickLimitCount caps the total moves
							// of this instance, kicks included. With the default of 5 there are at
							// most 4 kicks.
							if (++_kickAttempts < KickLimitCount)
								return
									Kick(_cancellationTokenSource.Token)
										.Then(() =>
										{
											DebugLog("Kick finished");
											// Recurses through the whole check-move-check cycle,
											// so the timeout timer keeps running across every
											// kick.
											return GoToTarget();
										});
							StopTimeoutTimer();
							DebugLog("Reach position FAILED");
							return TaskHelper.Create(StageMoveResult.Failed); //couldn't reach position even with kicks? end.
						});
			}
			DebugLog("Already at possition. Continuing.");
			StopTimeoutTimer();
			return TaskHelper.Create(StageMoveResult.Succeeded);
		}

		#endregion

		#region Timeout Functions

		/// <summary>
		/// Only stops the timer and cancels the token. The result comes from the continuation in
		/// ExecuteImpl.
		/// </summary>
		protected void TimeoutTimerRaised()
		{
			DebugLog("Timeout raised");
			LogAction("Stage move timed out. Aborting move.");
			StopTimeoutTimer();
			_cancellationTokenSource.Cancel();
		}

		#endregion

		#region Test Functions

		private StageMoveResult HandleMoveAbort(bool timedOut)
		{
			DebugLog("Handling move abort - " + timedOut.ToString());
			LogAction("Abort move finished. Succesfully aborted: " + (!timedOut).ToString());

			string reason;
			// Success after an abort needs both a clean abort and the stage being found at the
			// target.
			return timedOut == false && AtDestination(out reason) ? StageMoveResult.Succeeded : StageMoveResult.Failed;
		}

		#endregion

		public void Cancel(Action callback)
		{
			// Stored before the cancel so that Execute's continuation sees it and calls it in
			// place of _onStageStopped.
			_cancellCallback = callback;
			LogAction("Movement canceled!");
			StopTimeoutTimer();
			_cancellationTokenSource.Cancel();
		}

		public static StagePoint CalculateKickPoint(StagePoint original)
		{
			var x = original.X_Coordinate;
			// Steps 3000 units away from zero on each axis, so a point at 0 goes to +3000.
			// Division by 1000 in the log suggests X and Y are in thousandths of the logged unit.
			x = x + (x > 0 ? -1 : 1)*3000;

			var y = original.Y_Coordinate;
			y = y + (y > 0 ? -1 : 1)*3000;

			var r = original.R_Value;
			// Turns the stage by +30, but goes -30 instead when +30 would cross 180 or 360. For
			// example, 170 kicks to 140 and 350 kicks to 320.
			r = r + 30;
			if (original.R_Value < 180 && r > 180)
				r = original.R_Value - 30;
			if (original.R_Value < 360 && r > 360)
				r = original.R_Value - 30;
			return new StagePoint(x, y, original.Z_Value, r, original.T_Value, original.B_Value,
				original.WorkingDistance);
		}

		/// <summary>
		/// Returns true when current lies outside target ± wiggleRoom on a 0–360 circle. A range
		/// that crosses 0 or 360 is split into two intervals.
		/// </summary>
		public static bool IsRotationOutOfRange(double target, double wiggleRoom, double current)
		{
			var lowerbound1 = target - wiggleRoom;
			var higherbound1 = target + wiggleRoom;
			// -1 marks "no second interval", and the return skips result2 while lowerbound2 stays at
			// -1.
			double lowerbound2 = -1;
			double higherbound2 = -1;
			if (lowerbound1 < 0)
			{
				// For example, target 5 with wiggle 10 gives the intervals [0,15] and [355,360].
				lowerbound2 = lowerbound1 + 360;
				higherbound2 = 360;
				lowerbound1 = 0;
			}
			if (higherbound1 > 360)
			{
				lowerbound2 = 0;
				higherbound2 = higherbound1 - 360;
				higherbound1 = 360;
			}

			var result1 = current >= lowerbound1 && current <= higherbound1;
			var result2 = lowerbound2 <= current && current <= higherbound2;
			return !(result1 || (lowerbound2 > -1 ? result2 : false));
		}

		#endregion

		#region AbstractMethods

		/// <summary>
		///     Method that moves the stage towards the target; executed by GoToTarget() when not at destination.
		/// </summary>
		protected abstract System.Threading.Tasks.Task MoveStage(CancellationToken cancelToken);

		/// <summary>
		///     Method that with simplest movement command available, tries to "kick" stage away from the position, so it can be
		///     placed in correct position.
		/// </summary>
		/// <param name="cancelToken">CancelToken to propagate canceling status to waiting both move calls.</param>
		/// <returns>Task that completes when the kick is finished.</returns>
		protected abstract System.Threading.Tasks.Task Kick(CancellationToken cancelToken);

		/// <summary>
		///     Method that starts coroutine that will force exit of moveStage in case report does not finish within required
		///     interval specified.
		/// </summary>
		protected abstract void StartTimeoutTimer();

		/// <summary>
		///     Method that stops timeout coroutine.
		/// </summary>
		protected abstract void StopTimeoutTimer();

		protected abstract Task<bool> AbortMove();

		/// <summary>
		///     Method that sets correct working distance for given report, which is valid since the report will be executing stage
		///     movement from the same environment.
		/// </summary>
		protected abstract void SetWorkingDistance();

		/// <summary>
		///     Method that validates that point given is the same as the current point of the stage.
		/// </summary>
		/// <returns></returns>
		protected abstract bool AtDestination(out string reason);

		/// <summary>
		///     Method that logs given message.
		/// </summary>
		/// <param name="message">Message to be logged.</param>
		protected abstract void LogAction(string message);

		protected abstract void DebugLog(string message);

		#endregion
	}
}
