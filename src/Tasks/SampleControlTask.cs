using System;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Controls;

using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;

using System.ComponentModel;

using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.Logging;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

using Microsoft.Extensions.Logging;

namespace RAFA.Tasks
{
    /// <summary>
    /// Sample Control Task.
    /// </summary>
    [SupportedMicroscope(SEMModelType.PhenomProSuite)]
    public class SampleControlTask : Task2, ITask
    {
        /// <summary>
        /// Task Name.
        /// </summary>
        public static string Name = RAFA.Properties.Resources.SampleControlTask_Name;
        /// <summary>
        /// Task Category.
        /// </summary>
        public static TaskCategory Category = TaskCategory.Stage;
        /// <summary>
        /// Task Availability.
        /// </summary>
        public static bool IsEnabled = true;

        /// <summary>
        /// <see cref="RAFA.ITask.Name" />
        /// </summary>
        public ThermoScientific.Localization.LocalizedString LocalizedName => RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("SampleControlTask_Name");

        /// <summary>
        /// <see cref="RAFA.Task.CreateSettingsGUI" />
        /// </summary>
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            // This is the only place the target state can be edited before the job runs.
            return new SampleControlTaskGUI(this, parent);
        }

        /// <summary>
        /// <see cref="RAFA.Task.GetIssues" />
        /// </summary>
        protected override void GetIssues(Task.IssuesCollection issues)
        {
        }

        /// <summary>
        /// The target state of the sample control task
        /// </summary>
        [PropertyData()]
        public Aspex.Internal.SDK.PhenomState TargetState
        {
            get { return _targetState; }
            set
            {
                _targetState = value;
                // The change notification lets the settings view and property persistence pick up
                // the new target state.
                OnPropertyChanged(nameof(TargetState));
            }
        }
        /// <summary>
        /// <see cref="RAFA.ITask.ID" />
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// <see cref="RAFA.ITask.StopOnFailure" />
        /// </summary>
        [PropertyData]
        public bool StopOnFailure { get; set; }
        /// <summary>
        /// <see cref="RAFA.ITask.TimeOutValue" />
        /// </summary>
        public int TimeOutValue { get; private set; }
        /// <summary>
        /// <see cref="RAFA.ITask.Style" />
        /// </summary>
        public TaskStyle Style { get; set; }
        /// <summary>
        /// <see cref="RAFA.ITask.UseStub" />
        /// </summary>
        public bool UseStub { get { return false; } set { } }
        /// <summary>
        /// <see cref="RAFA.ITask.StubName" />
        /// </summary>
        public string StubName { get { return string.Empty; } set { } }
        /// <summary>
        /// <see cref="RAFA.ITask.UseStubIndex" />
        /// </summary>
        public bool UseStubIndex { get { return false; } set { } }
        /// <summary>
        /// <see cref="RAFA.ITask.StubIndex" />
        /// </summary>
        public uint StubIndex { get { return 0; } set { } }
        /// <summary>
        /// <see cref="RAFA.ITask.IsQC" />
        /// </summary>
        public bool IsQC { get { return false; } set { } }
        /// <summary>
        /// <see cref="RAFA.ITask.IsAnalyzeStagePointTaskBase" />
        /// </summary>
        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        /// <summary>
        /// <see cref="RAFA.ITask.Wipe" />
        /// </summary>
        public void Wipe(object data = null)
        {
        }

        ///<summary>
        // Unload of all resources, cleanup and other preparations for the next task
        ///</summary>
        protected override void Unload()
        {
        }

        ///<summary>
        // Report the current status of the task
        ///</summary>
        protected override void StatusReport()
        {
        }
        ///<summary>
        // Stop the task safely
        ///</summary>
        protected override void Stop()
        {
            // Stop only logs; it does not cancel the pending state request or the waits in
            // StartInternal.
            RecordMessage(LogLevel.Information, "Output", new LocalizedString(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("SampleControlTask_SampleControlTaskStopped"), ID));
        }
        ///<summary>
        // Pause the task ( currently it's done by Job has PAUSE instruction) 
        ///</summary>
        protected override void Pause()
        {
        }
        ///<summary>
        // Resume the task
        ///</summary>
        protected override void Resume(object data = null)
        {
        }
        ///<summary>
        // Run / Spawn the task
        ///</summary>
        protected override bool Start()
        {
            RecordMessage(LogLevel.Information, "Output", new LocalizedString(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("SampleControlTask_SampleControlTaskStarted"), ID));
            // Start only queues StartInternal and reports true at once; the outcome of the move
            // arrives later through the TaskFinished result.
            RunTask(StartInternal);

            return true;
        }
        ///<summary>
        // Load all resources for task execution
        ///</summary>
        protected override void Load()
        {
        }

        private async Task<TaskFinished> StartInternal()
        {
            // The stage device is read from the plugin's shared device tree at run time, so the
            // task holds no device reference between runs.
            var phenom = RAFAPlugin.TaskVDTree.VirtualSEM.Phenom;
            // Open or close door
            switch (_targetState)
            {
                case PhenomState.SampleExchangePosition:
                    // Only SampleExchangePosition and Hovered are handled; any other TargetState
                    // makes the run throw before the stage is touched.
                    if (phenom.DoorAndHolderStatus.EngineValue.Quantity != (int)PhenomState.SampleExchangePosition)
                    { 
                        phenom.State.RequestedValue = (float)PhenomState.SampleExchangePosition;
                        // The state is compared as a float, so the 0.001 tolerance only absorbs
                        // rounding of the enum value cast to float, not a neighbouring state.
                        await phenom.State.WaitForValue((float)PhenomState.SampleExchangePosition, 0.001f);
                    }
                    break;
                case PhenomState.Hovered:
                    if (phenom.DoorAndHolderStatus.EngineValue.Quantity != (int)PhenomState.Hovered)
                    {
                        phenom.State.RequestedValue = (float)PhenomState.Hovered;
                        await phenom.State.WaitForValue((float)PhenomState.Hovered, 0.001f);
                    }
                    break;
                default:
                    // The exception surfaces through RunTask as a failed run, so a saved job
                    // holding an unsupported state fails at execution rather than at load.
                    throw new InvalidEnumArgumentException("This state is not supported by sample control task.");
            }

            //Wait for the instrument stops moving
            await phenom.InTransition.WaitForPosition(0);

            // Reaching the state and stopping the transition are awaited separately; the fixed
            // five seconds after both are an extra settle time before the next task starts, and
            // every run pays it, even when nothing moved.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5));

            // Success is returned only after both waits and the delay, so a following task never
            // begins while the holder is still in transition.
            return TaskFinished.Success(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_succeeded"));
        }

        /// <summary>
        /// A newly created task defaults to moving the sample to the exchange position.
        /// </summary>
        private PhenomState _targetState = PhenomState.SampleExchangePosition;
    }
}
