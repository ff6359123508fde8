/*
 * Drives the COSpot optics value to DesiredSpot and succeeds once the device's engine value comes
 * within one unit of it. Start subscribes to COSpot changes, clamps the setting, writes the
 * requested value and checks the current value at once. COSpot_OnVDChanged unsubscribes and
 * reports success the first time the engine value is in range, and Stop only removes the handler.
 * The stub properties are stored and raise change notifications; StubName and StubIndex also
 * invalidate issues.
 */
using System;
using System.Windows.Controls;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.DSEM)]
    [SupportedMicroscope(SEMModelType.XFEG)]
    [SupportedMicroscope(SEMModelType.IFEG)]
    [SupportedMicroscope(SEMModelType.ThermalFieldEmitter)]
    public class SetSpotTask : Task2, ITask
    {
        /// <summary>
        /// Default spot of 30; Start clamps it to the range 0 to 149 before use.
        /// </summary>
        private float desiredSpot = 30;
        private int id;
        private int progress;
        private bool stopOnFailure;
        private int timeOutValue = 1;
        /// <summary>
        /// Starts at INVALID_STUB_INDEX and is set back to it whenever StubName changes.
        /// </summary>
        private uint stubIndex = INVALID_STUB_INDEX;
        private TaskStyle style;
        private bool useStub;
        private string stubName;
        private bool useStubIndex;

        /// <summary>
        /// Name, category, and is enabled
        /// </summary>
        public static string Name = Resources.SetSpotTask_Name;

        public static TaskCategory Category = TaskCategory.System;
        public static bool IsEnabled = true;

        protected override void Unload()
        {
        }

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
            // With the handler removed, a value reached after Stop no longer reports success.
            RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.COSpot.OnVDChanged -= COSpot_OnVDChanged;
        }

        protected override void Pause()
        {
        }

        protected override void Resume(object data = null)
        {
        }

        protected override bool Start()
        {
            // Subscribing before setting RequestedValue means a change that arrives right after
            // the request is not missed.
            RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.COSpot.OnVDChanged += COSpot_OnVDChanged;
            if (DesiredSpot < 0)
            {
                // Clamping goes through the property, so the stored setting itself changes and a
                // property-changed event is raised; for example, 200 becomes 149.
                DesiredSpot = 0;
            } else if (DesiredSpot > 149)
            {
                DesiredSpot = 149;
            }
            RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.COSpot.RequestedValue = DesiredSpot;
            // Checks the current engine value directly, so the task can finish without waiting for
            // a change event when COSpot is already in range.
            COSpot_OnVDChanged(RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.COSpot, VDEvents.EngineValue);
            return true;
        }

        private void COSpot_OnVDChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            if (eventType == VDEvents.EngineValue)
            {
                // Both bounds are exclusive: with DesiredSpot 30, values of 29.5 and 30.9 succeed,
                // while 29 and 31 do not.
                if (virtualDevice.EngineValue.Quantity > (DesiredSpot - 1) && virtualDevice.EngineValue.Quantity < (DesiredSpot + 1))
                {
                    // Unsubscribing before OnTaskSucceeded keeps success from being reported more
                    // than once.
                    RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.COSpot.OnVDChanged -= COSpot_OnVDChanged;
                    OnTaskSucceeded(null);
                }
            }
        }

        protected override void Load()
        {
        }

        public LocalizedString LocalizedName => Resources.ResourceManager.GetLocalizatedString("SetSpotTask_Name");

        [PropertyData]
        public float DesiredSpot
        {
            get { return desiredSpot; }
            set { desiredSpot = value; OnPropertyChanged(nameof(DesiredSpot)); }
        }

        /// <summary>
        ///     The settings GUI for the task.
        ///     If null, task cannot be edited.
        /// </summary>
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new SetSpotTaskGUI(this);
        }

        /// <summary>
        ///     Call the event to get task issues
        /// </summary>
        /// <param name="issues">Add issues to task</param>
        protected override void GetIssues(IssuesCollection issues)
        {
        }

        public int ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged(nameof(ID)); }
        }

        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        [PropertyData]
        public bool StopOnFailure
        {
            get { return stopOnFailure; }
            set { stopOnFailure = value; OnPropertyChanged(nameof(StopOnFailure)); }
        }

        public int TimeOutValue
        {
            get { return timeOutValue; }
            set { timeOutValue = value; OnPropertyChanged(nameof(TimeOutValue)); }
        }

        public TaskStyle Style
        {
            get { return style; }
            set { style = value; OnPropertyChanged(nameof(Style)); }
        }

        public bool UseStub
        {
            get { return useStub; }
            set { useStub = value; OnPropertyChanged(nameof(UseStub)); }
        }

        public string StubName
        {
            get { return stubName; }
            // A new stub name resets StubIndex to INVALID_STUB_INDEX, and that setter raises its
            // own change event and invalidates issues again.
            set { stubName = value; OnPropertyChanged(nameof(StubName)); InvalidateIssues(); StubIndex = INVALID_STUB_INDEX; }
        }

        public bool UseStubIndex
        {
            get { return useStubIndex; }
            set { useStubIndex = value; OnPropertyChanged(nameof(UseStubIndex)); }
        }

        public uint StubIndex
        {
            get { return stubIndex; }
            set { stubIndex = value; OnPropertyChanged(nameof(StubIndex)); InvalidateIssues(); }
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

        public void Wipe(object data = null)
        {
            
        }
    }
}
