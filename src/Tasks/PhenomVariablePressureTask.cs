/*
 * Sets a Phenom microscope's variable-pressure set point to one of three fixed levels and waits
 * for the vacuum device to report that the change is done. Start shows a blocking progress bar and
 * passes StartInternal to RunTask. StartInternal creates the cancellation source that Stop uses,
 * writes the set point chosen by DesiredPressure, pauses ten seconds, then waits on
 * VpSetPointProgress for up to ten minutes. The outcome comes back as a TaskFinished: success,
 * timeout failure or interruption failure, and Unload hides the progress bar.
 */
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using RAFA.Tasks.VariablePressure;
using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using Task = System.Threading.Tasks.Task;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.Phenom)]
    public class PhenomVariablePressureTask : Task2, ITask, ITaskStatus, ITaskControl
    {
        public static string Name = Properties.Resources.PhenomVariablePressureTask_Name;
        public static TaskCategory Category = TaskCategory.System;
        public static bool IsEnabled = true;

        /// <summary>
        /// StartInternal creates a new one for each run and disposes it when that run ends, and
        /// Stop cancels through it.
        /// </summary>
        private CancellationTokenSource _tokenSrc;

        /// <summary>
        /// Set point values sent for each PhenomVacuumLevel: Low sends the largest value and High
        /// the smallest.
        /// </summary>
        private const float LOW_VACUUM = 0.45f;
        private const float MEDIUM_VACUUM = 0.075f;
        private const float HIGH_VACUUM = 0.0075f;

        private PhenomVacuumLevel _desiredPressure;
        private bool _vpOnOff;

        public LocalizedString LocalizedName => Properties.Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.PhenomVariablePressureTask_Name));

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new PhenomVariablePressureTaskGUI(this, parent);
        }

        protected override void GetIssues(IssuesCollection issues)
        {
        }

        /// <summary>
        /// Chooses which constant StartInternal writes; a value other than High, Medium or Low
        /// makes the run throw InvalidEnumArgumentException.
        /// </summary>
        [PropertyData]
        public PhenomVacuumLevel DesiredPressure
        {
            get => _desiredPressure;
            set
            {
                _desiredPressure = value;
                OnPropertyChanged();
            }
        }

        [PropertyData]
        public bool VpOnOff
        {
            get => _vpOnOff;
            set
            {
                _vpOnOff = value;
                OnPropertyChanged();
            }
        }

        #region ITask interface

        public int ID { get; set; }

        [PropertyData]
        public bool StopOnFailure { get; set; }

        public int TimeOutValue { get; private set; }

        public TaskStyle Style { get; set; }

        /// <summary>
        /// The stub and QC members below satisfy ITask with fixed answers: their getters return
        /// false, empty or zero and their setters discard the value.
        /// </summary>
        public bool UseStub
        {
            get => false;

            set { }
        }

        public string StubName
        {
            get => string.Empty;

            set { }
        }

        public bool UseStubIndex
        {
            get => false;

            set { }
        }

        public uint StubIndex
        {
            get => 0;

            set { }
        }

        public bool IsQC
        {
            get => false;

            set { }
        }

        public bool IsAnalyzeStagePointTaskBase
        {
            get => false;

            set { }
        }

        #endregion

        #region ITaskStatus interface

        public void Wipe(object data = null)
        {
        }

        protected override void Unload()
        {
            // Hides the progress bar that Start announced.
            Plugin.AnnounceProgressBar(false, "", Aspex.Message.SEMMessage.ProgressBarButonMode.None, false, Aspex.Message.SEMMessage.ProgressBarMode.Blocking);
        }

        protected override void StatusReport()
        {
        }

        #endregion

        #region ITaskControl interface

        protected override void Stop()
        {
            // _tokenSrc exists only while StartInternal runs; a Stop before Start has no run to
            // cancel, and one after the run has ended meets a disposed source.
            _tokenSrc?.Cancel();
        }

        protected override void Pause()
        {
        }

        protected override void Resume(object data = null)
        {
        }

        protected override bool Start()
        {
            Plugin.AnnounceProgressBar(true, Properties.Resources.PhenomVariablePressureTask_ProgressMessage,
                    Aspex.Message.SEMMessage.ProgressBarButonMode.None, true, Aspex.Message.SEMMessage.ProgressBarMode.Blocking);
            // Start returns true without looking at the run's outcome; success or failure arrives
            // as the TaskFinished that StartInternal returns.
            RunTask(StartInternal);
            return true;
        }

        protected override void Load()
        {
        }

        #endregion

        #region Implementation

        private async Task<TaskFinished> StartInternal()
        {
            // The using block keeps the source alive for the whole awaited run, so Stop can cancel
            // it at any point, and disposes it once the run returns or throws.
            using (_tokenSrc = new CancellationTokenSource())
            {
                return await StartInternal(_tokenSrc.Token);
            }
        }

        private async Task<TaskFinished> StartInternal(CancellationToken token)
        {
            // Taken from the task VD tree; the set point and the progress device both come from
            // this one vacuum gauge node.
            var vacuum = RAFAPlugin.TaskVDTree.VirtualSEM.VacuumWGauge;

            switch (_desiredPressure)
            {
                case PhenomVacuumLevel.High:
                    await vacuum.VPSetPoint.SetValue(HIGH_VACUUM, _tokenSrc.Token);
                    break;

                case PhenomVacuumLevel.Medium:
                    await vacuum.VPSetPoint.SetValue(MEDIUM_VACUUM, _tokenSrc.Token);
                    break;

                case PhenomVacuumLevel.Low:
                    await vacuum.VPSetPoint.SetValue(LOW_VACUUM, _tokenSrc.Token);
                    break;

                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("This VP pressure level is not supported.");
            }

            // Fixed ten-second pause before progress is watched; a cancel during it throws
            // OperationCanceledException out of the method instead of returning a TaskFinished.
            await System.Threading.Tasks.Task.Delay(10000, _tokenSrc.Token);


            // Gives up after 10 minutes and returns a timeout failure instead of waiting without
            // limit; a cancel that ends the wait is reported as an interruption below.
            if (!await AwaitTaskWithDelay(vacuum.VpSetPointProgress, 0, System.TimeSpan.FromMinutes(10), _tokenSrc.Token) && !_tokenSrc.IsCancellationRequested)
            {
                return TaskFinished.Failed(Properties.Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.Task_TaskCouldntFinishWithinTimeout)));
            }

            // Checked after the wait, so a cancel that arrives as the wait completes still ends as
            // an interruption rather than a success.
            if (_tokenSrc.IsCancellationRequested)
            {
                return TaskFinished.Failed(Properties.Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.Task_TaskWasInterrupted)));
            }

            return TaskFinished.Success(Properties.Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.Task_succeeded)));
        }

        /// <summary>
        /// Returns true when the device reaches awaitedValue before the timeout, and false when the
        /// timeout elapses or the delay is cancelled first. The linked source lets this method
        /// cancel its own WaitForPosition and delay without cancelling the caller's token.
        /// </summary>
        private async Task<bool> AwaitTaskWithDelay(VirtualDevice device, uint awaitedValue, System.TimeSpan timeout, CancellationToken token)
        {
            using (var joinedTokensSrc = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var eventTask = device.WaitForPosition(awaitedValue, joinedTokensSrc.Token);
                var completedTask = await System.Threading.Tasks.Task.WhenAny(eventTask, System.Threading.Tasks.Task.Delay(timeout, joinedTokensSrc.Token)); // instead of device.WaitForPosition(...);

                if (completedTask == eventTask)
                {
                    // Awaiting the finished task rethrows any exception or cancellation it ended
                    // with, rather than reporting true for a faulted wait.
                    await eventTask;
                    return true;
                }

                // Reached only when the delay finished first; cancels the still-pending
                // WaitForPosition so it is not left running after the method returns.
                joinedTokensSrc.Cancel();
            }

            return false;
        }

        #endregion
    }
}
