/*
 * Homes the stage as a recipe task. Start subscribes to the stage busy device and writes 1 to the
 * stage home device. StageBusy_OnVDChanged then waits for the busy value to reach zero, detaches
 * itself, sleeps one second and reports success. Stop detaches the same handler and cancels the
 * current movement, so only one run holds the subscription at a time. The other lifecycle
 * overrides are empty, and most properties just store a value and raise a change notification.
 */
using System;
using System.Resources;
using System.Windows;
using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.File.Stage;
using System.Windows.Controls;
using System.Threading;

namespace RAFA.Tasks
{
    /// <summary>
    /// The attributes name the four microscope models this task is marked as supporting.
    /// </summary>
    [SupportedMicroscope(SEMModelType.Inspect)]
    [SupportedMicroscope(SEMModelType.FEI255)]
    [SupportedMicroscope(SEMModelType.Desktop)]
    [SupportedMicroscope(SEMModelType.Phenom)]
    public class HomeStageTask : Task2, ITask, ITaskStatus, ITaskControl
    {
        #region Public Members

        /// <summary>
        /// Name, Category and IsEnabled are public static fields that can be reassigned and are
        /// shared by every instance; Name is read from the resources once, when the class is first
        /// initialized.
        /// </summary>
        public static string Name = RAFA.Properties.Resources.HomeStageTask_Name;
        public static TaskCategory Category = TaskCategory.Stage;
        public static bool IsEnabled = true;

        /// <summary>
        /// The getter calls the resource lookup with the key on every read instead of storing the
        /// result.
        /// </summary>
        public ThermoScientific.Localization.LocalizedString LocalizedName { get { return ResourceManagerExtensions.GetLocalizatedString(Properties.Resources.ResourceManager, "HomeStageTask_Name"); } }

        #endregion

        #region RAFAPlugin members required by compiler
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            // No task instance is passed to this panel, unlike PauseTask, whose panel receives the
            // task so it can edit its properties.
            return new BlankTaskGUI();
        }
        #endregion

        #region RAFAPlugin members required by compiler

        /// <summary>
        /// Adds nothing to the collection, so this task contributes no recipe issues.
        /// </summary>
        protected override void GetIssues(IssuesCollection issues) { }
        #endregion

        #region Properties

        public int ID
        {
            get { return this.id; }
            // Each setter stores the value and raises OnPropertyChanged with the property's name,
            // even when the value has not changed; Progress, StopOnFailure, Style and UseStub work
            // the same way.
            set
            {
                this.id = value;
                OnPropertyChanged("ID");
            }
        }

        private int id;

        public int Progress
        {
            get { return this.progress; }
            set
            {
                this.progress = value;
                OnPropertyChanged("Progress");
            }
        }

        private int progress;

        [Aspex.Internal.SDK.PropertyData]
        public bool StopOnFailure
        {
            get { return this.stopOnFailure; }
            set
            {
                this.stopOnFailure = value;
                OnPropertyChanged("StopOnFailure");
            }
        }

        private bool stopOnFailure;

        #region TimeOutValue
        /// <summary>
        /// Gets the time-out value
        /// </summary>
        public int TimeOutValue
        {
            get { return 0; }
        }
        #endregion

        #region Implement ITask

        public TaskStyle Style
        {
            get { return this.style; }
            set
            {
                this.style = value;
                OnPropertyChanged("Style");
            }
        }

        private TaskStyle style;

        public bool UseStub
        {
            get { return this.useStub; }
            set
            {
                this.useStub = value;
                OnPropertyChanged("UseStub");
            }
        }

        private bool useStub;

        public string StubName
        {
            // StubName, UseStubIndex and StubIndex return fixed values, and their setters discard
            // what they are given.
            get { return string.Empty; }
            set
            {
            }
        }


        public bool UseStubIndex
        {
            get { return false; }
        }

        public uint StubIndex
        {
            get { return 0; }
            set
            {
            }
        }

        #endregion

        #region Implement ITaskControl

        #region IsQC
        /// <summary>
        /// Is this an AFA QC Task
        /// </summary>
        public bool IsQC { get { return false; } set { } }
        #endregion
        #region IsAnalyzeStagePointTaskBase
        /// <summary>
        /// Is this an IStagePointTaskBase.
        /// </summary>
        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }
        #endregion

        #endregion

        #endregion

        #region Implement Task
        /// <summary>
        /// Unload
        /// </summary>
        protected override void Unload()
        {
        }

        /// <summary>
        /// Status report
        /// </summary>
        protected override void StatusReport()
        {
        }

        /// <summary>
        /// stop
        /// </summary>
        protected override void Stop()
        {
            // The busy handler is detached, so the stage going idle later reports nothing.
            RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.StageBusy.OnVDChanged -= StageBusy_OnVDChanged;
            Utils.CancelCurrentMovement();
        }

        /// <summary>
        /// pause
        /// </summary>
        protected override void Pause()
        {
        }

        /// <summary>
        /// resume
        /// </summary>
        /// <param name="data">Dummy variable</param>
        protected override void Resume(object data = null)
        {
        }

        /// <summary>
        /// Subscribing before the home request means the busy device's drop to zero at the end of
        /// homing cannot fire before the handler is attached. Returning true tells the framework
        /// the task has started and will finish later through OnTaskSucceeded.
        /// </summary>
        protected override bool Start()
        {
            RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.StageBusy.OnVDChanged += StageBusy_OnVDChanged;
            // Writing 1 requests the homing move; nothing waits here, and completion is seen only
            // through the busy handler.
            RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.StageHome.RequestedPos = 1;
            return true;
        }



        /// <summary>
        /// Load
        /// </summary>
        protected override void Load()
        {
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Stage busy handler; the task succeeds once the stage is no longer busy.
        /// </summary>
        private void StageBusy_OnVDChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            // Only engine value changes count, and only a busy quantity of exactly 0.0 ends the
            // task; any other value keeps it waiting.
            if (eventType == VDEvents.EngineValueChange)
                if (virtualDevice.EngineValue.Quantity == 0.0)
                {
                    // Detaching first means a later idle transition of the stage cannot report
                    // success a second time.
                    RAFAPlugin.TaskVDTree.VirtualSEM.SmallStage.StageBusy.OnVDChanged -= StageBusy_OnVDChanged;
                    // Blocks the thread that raised the event for one second before success is
                    // reported.
                    Thread.Sleep(1000);
                    OnTaskSucceeded(null);
                }

        }

        #endregion

        #region Implement ITaskWipe

        /// <summary>
        /// Wipe
        /// </summary>
        /// <param name="data">Dummy variable</param>
        public void Wipe(object data = null)
        {
        }

        #endregion
    }
}
