/*
 * Switches variable pressure on or off through the task VD tree, then decides success by watching
 * the sample pressure. One timer drives two phases: PerformVp writes the request and arms the
 * timer for MinuteDelayBeforeChecking minutes. When it fires, initalWaitTick succeeds at once if
 * the pressure is in band; otherwise it rearms the timer for MinuteTimeToSettle minutes and
 * subscribes samplePressureChange, which succeeds on an in-band reading, while settleWaitTick
 * fails the task when that time runs out. Load must run before Start because it creates the timer,
 * and Stop, Pause and Unload detach the handlers.
 */
using System.ComponentModel;
using System.Resources;
using System.Timers;
using Microsoft.Extensions.Logging;
using Aspex.Internal;
using Aspex.Internal.SDK;
using static Aspex.Message.SEMMessage;
using System.Windows.Controls;
using RAFA.Properties;
using ThermoScientific.Logging;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using Aspex.Internal.SDK.VirtualDevices;

#pragma warning disable 0618

namespace RAFA.Tasks
{
   [SupportedMicroscope(SEMModelType.CFESEM)]
   [SupportedMicroscope(SEMModelType.Versa)]
   [SupportedMicroscope(SEMModelType.Xltomo)]
   public class VariablePressureTask : Task2, ITask, ITaskStatus, ITaskControl
   {
      public static string Name = Properties.Resources.VariablePressureTask_Name;
      public static TaskCategory Category = TaskCategory.System;
      public static bool IsEnabled = true;

      private float desiredPressure;
      /// <summary>
      /// Only assigned in Load; PerformVp, the tick handlers, Stop, Pause and Unload all use it, so
      /// they need Load to have run.
      /// </summary>
      private SynchronizingTimer _tskTimer;
      private int id;
      private int progress;
      private bool stopOnFailure;
      private int timeOutValue;
      private TaskStyle style;
      /// <summary>
      /// Both delays are whole minutes, 1 by default; PerformVp and initalWaitTick convert them
      /// with TimeSpan, so a value of 1 gives a 60000 ms interval.
      /// </summary>
      private int minuteDelayBeforeChecking = 1;
      private int minuteTimeToSettle = 1;
      /// <summary>
      /// Full width of the accepted band; IsDesiredPressure allows half of it on each side of
      /// DesiredPressure.
      /// </summary>
      private float wiggleRoom = .1f;

      //Implementation of Task2
      public ThermoScientific.Localization.LocalizedString LocalizedName
      {
         get { return Properties.Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.VariablePressureTask_Name)); }
      }

      /// <summary>
      /// True for any DesiredPressure above zero; zero or a negative value makes PerformVp turn
      /// variable pressure off without writing a set point.
      /// </summary>
      public bool TurnVPOn
      {
         get { return (DesiredPressure > 0); }
      }

      [PropertyData]
      public float DesiredPressure
      {
         get { return desiredPressure; }
         set
         {
            desiredPressure = value;
            OnPropertyChanged("DesiredPressure");
         }
      }

      [PropertyData]
      public int MinuteDelayBeforeChecking
      {
         get { return minuteDelayBeforeChecking; }
         set
         {
            minuteDelayBeforeChecking = value;
            OnPropertyChanged("MinuteDelayBeforeChecking");
         }
      }

      [PropertyData]
      public int MinuteTimeToSettle
      {
         get { return minuteTimeToSettle; }
         set
         {
            minuteTimeToSettle = value;
            OnPropertyChanged("MinuteTimeToSettle");
         }
      }

      public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
      {
         return new VariablePressureTaskGUI(this, parent);
      }

      private void PerformVp()
      {
         // A VPOnOff MaxPos of zero or less fails the task before any request is written or the
         // timer is armed.
         if (RAFAPlugin.VDTree.VirtualSEM.VacuumWGauge.VPOnOff.MaxPos <= 0)
         {
            OnTaskFailed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_HardwareIsNotDetected)));
            return;
         }

         //start vp task
         _tskTimer.Interval = new System.TimeSpan(0, minuteDelayBeforeChecking, 0).TotalMilliseconds;

         if (TurnVPOn)
         {
            // The set point is written before VPOnOff is requested on.
            RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.VPSetPoint.RequestedValue = DesiredPressure;
            RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.VPOnOff.RequestedPos = 1;
         }
         else
         {
            RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.VPOnOff.RequestedPos = 0;
         }

         RecordMessage(LogLevel.Information, "Output", new ThermoScientific.Localization.LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_WaitingDelayBeforeCheckingForMinutes)), minuteDelayBeforeChecking));
         // The handler is attached before Start, so the first elapsed event cannot fire
         // unobserved.
         _tskTimer.Elapsed += new System.EventHandler<System.Timers.ElapsedEventArgs>(initalWaitTick);
         _tskTimer.Start();
      }//end performVP

      private void vpSuccess()
      {
         // Logs the sample pressure as read at the moment of success.
         RecordMessage(LogLevel.Information, "Output", new ThermoScientific.Localization.LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_VariablePressureStabilizedAt)), RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.EngineValue.Quantity));
         Plugin.AnnounceProgressBar(false, "", ProgressBarButonMode.None, false, Aspex.Message.SEMMessage.ProgressBarMode.Blocking);
         OnTaskSucceeded(null);
      }//end vpSuccess

      private void vpFail()
      {
         Plugin.AnnounceProgressBar(false, "", ProgressBarButonMode.None, false, Aspex.Message.SEMMessage.ProgressBarMode.Blocking);
         OnTaskFailed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_VacuumCouldntLevelOut)));
      }//end vpFail

      #region timer events
      private void initalWaitTick(object sender, ElapsedEventArgs e)
      {
         //kill minute delay timer
         _tskTimer.Stop();
         // A new delegate for the same method and instance compares equal to the one added in
         // PerformVp, so this removal works and the initial tick runs once per run.
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(initalWaitTick);

         RecordMessage(LogLevel.Information, "Output", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_WaitingDelayFinished)));

         // If the pressure is already in band after the first delay, the settle phase is skipped
         // entirely.
         if (IsDesiredPressure)
         {
            vpSuccess();
            return;
         }

         RecordMessage(LogLevel.Information, "Output", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_WaitingForVariablePressureToStabilize)));
         _tskTimer.Interval = new System.TimeSpan(0, minuteTimeToSettle, 0).TotalMilliseconds;
         _tskTimer.Elapsed += new System.EventHandler<System.Timers.ElapsedEventArgs>(settleWaitTick);
         // Subscribed before the timer restarts, so any in-band reading during the settle period
         // ends the run early through samplePressureChange.
         RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.OnVDChanged += samplePressureChange;
         _tskTimer.Start();
      }//end initalWait

      private bool IsDesiredPressure
      {
         get
         {
            // Strict band of DesiredPressure plus or minus wiggleRoom/2: with DesiredPressure 0.5
            // and wiggleRoom 0.1, readings strictly between 0.45 and 0.55 pass, and 0.45 itself
            // fails.
            return (RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.EngineValue.Quantity > DesiredPressure - (wiggleRoom * 0.5f) &&
                  RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.EngineValue.Quantity < DesiredPressure + (wiggleRoom * 0.5f));
         }
      }

      private void samplePressureChange(VirtualDevice virtualDevice, VDEvents eventType)
      {
         if (eventType == VDEvents.RealTimeDataChange)
         {
            // With variable pressure requested off there is no target to reach, so the first
            // real-time reading counts as success.
            if (IsDesiredPressure || !TurnVPOn)
            {
               // Detaches itself and stops the settle timer before reporting success, so the timer
               // does not go on to elapse for this run.
               RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.OnVDChanged -= samplePressureChange;
               _tskTimer.Stop();
               vpSuccess();
            }
         }
      }

      private void settleWaitTick(object sender, ElapsedEventArgs e)
      {
         // Detaches the pressure handler first, so readings no longer reach samplePressureChange
         // once the timeout is being reported.
         RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.OnVDChanged -= samplePressureChange;
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(settleWaitTick);
         _tskTimer.Stop();

         RecordMessage(LogLevel.Warning, "Output", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.VariablePressureTask_TaskTimedOutBeforePressureStabilized)));

         vpFail();
      }//end settleWait

      #endregion //end timer events

      protected override void GetIssues(IssuesCollection issues)
      {
      }

      #region ITask Membership

      public int ID
      {
         get { return id; }
         set
         {
            id = value;
            OnPropertyChanged("ID");
         }
      }

      public int Progress
      {
         get { return progress; }
         set
         {
            progress = value;
            OnPropertyChanged("Progress");
         }
      }

      [PropertyData]
      public bool StopOnFailure
      {
         get { return stopOnFailure; }
         set
         {
            stopOnFailure = value;
            OnPropertyChanged("StopOnFailure");
         }
      }

      [PropertyData]
      public int TimeOutValue
      {
         get { return timeOutValue; }
         set
         {
            timeOutValue = value;
            OnPropertyChanged("TimeOutValue");
         }
      }

      public TaskStyle Style
      {
         get { return style; }
         set
         {
            style = value;
            OnPropertyChanged("Style");
         }
      }

      public bool UseStub
      {
         get { return false; }
         set { }
      }

      public string StubName
      {
         get { return string.Empty; }
         set { }
      }

      public bool UseStubIndex
      {
         get { return false; }
         set { }
      }

      public uint StubIndex
      {
         get { return 0; }
         set { }
      }

      public bool IsQC
      {
         get { return false; }
         set { }
      }

      public bool IsAnalyzeStagePointTaskBase
      {
         get { return false; }
         set { }
      }

      #endregion

      #region ITaskStatus Members

      protected override void Unload()
      {
         // Hides the progress bar and detaches the pressure handler and both tick handlers,
         // whichever phase the run was in; removing a handler that is not attached has no effect.
         Plugin.AnnounceProgressBar(false, "", ProgressBarButonMode.None, false, Aspex.Message.SEMMessage.ProgressBarMode.Blocking);
         RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.OnVDChanged -= samplePressureChange;
         _tskTimer.Stop();
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(initalWaitTick);
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(settleWaitTick);
      }

      protected override void StatusReport()
      {
      }

      #endregion

      #region ITaskControl Members

      protected override void Stop()
      {
         // Pause leaves the pressure subscription attached, so an in-band reading can still
         // report success while paused; Stop detaches it.
         RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge.SamplePressure.OnVDChanged -= samplePressureChange;
         _tskTimer.Stop();
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(initalWaitTick);
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(settleWaitTick);
      }

      protected override void Pause()
      {
         // Stops the timer and detaches both tick handlers; Resume is empty and attaches nothing,
         // so no timed phase restarts after a pause.
         _tskTimer.Stop();
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(initalWaitTick);
         _tskTimer.Elapsed -= new System.EventHandler<System.Timers.ElapsedEventArgs>(settleWaitTick);
      }

      protected override void Resume(object data = null)
      {
      }

      protected override bool Start()
      {
         // Shows a blocking progress bar, which vpSuccess, vpFail and Unload hide again.
         Plugin.AnnounceProgressBar(true, Resources.PhenomVariablePressureTask_ProgressMessage, ProgressBarButonMode.None, true, Aspex.Message.SEMMessage.ProgressBarMode.Blocking);
         PerformVp();
         return true;
      }

      protected override void Load()
      {
         // Each Load creates a new timer; its elapsed handlers are attached per run by PerformVp
         // and initalWaitTick.
         _tskTimer = new SynchronizingTimer();
      }


      #endregion

      #region ITaskStatus Members


      public void Wipe(object data = null)
      {
      }

      #endregion
   }
}
