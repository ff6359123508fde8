/*
 * A minimal task that registers a name, category and supported microscopes, shows a blank settings
 * panel and reports success as soon as it is started. Its settings properties store a value and
 * raise OnPropertyChanged. The stub and QC properties are fixed: their getters return constants
 * and their setters discard what they are given. Load, Pause, Resume, Stop, StatusReport and
 * Unload are empty and do nothing.
 */
using System.Windows.Controls;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

namespace RAFA.Tasks
{
    /// <summary>
    ///     A simple task with an empty GUI. Only need to set the Name, Category and Icons and implement the different events
    /// </summary>
    [SupportedMicroscope(SEMModelType.DSEM)]
    [SupportedMicroscope(SEMModelType.XFEG)]
    [SupportedMicroscope(SEMModelType.IFEG)]
    [SupportedMicroscope(SEMModelType.ThermalFieldEmitter)]
    public class ExampleTask : Task2, ITask
    {
        /// <summary>
        /// Name, category, and is enabled
        /// </summary>
        public static string Name = Resources.ExampleTask_Name;
        public static TaskCategory Category = TaskCategory.Analysis;
        /// <summary>
        /// IsEnabled is false here, while SaveStageOverviewTask and SetSpotTask set it to true.
        /// </summary>
        public static bool IsEnabled = false;

        private int id;
        private int progress;
        private bool stopOnFailure;
        /// <summary>
        /// The default timeout is 0, and Start does not read it.
        /// </summary>
        private int timeOutValue = 0;
        private TaskStyle style;

        /// <summary>
        /// Looks up ExampleTask_Name, the same resource key as Name, and returns it as a
        /// LocalizedString instead of a plain string.
        /// </summary>
        public LocalizedString LocalizedName => Resources.ResourceManager.GetLocalizatedString("ExampleTask_Name");

        /// <summary>
        ///     The settings GUI for the task.
        ///     If null, task cannot be edited.
        /// </summary>
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            // A new BlankTaskGUI is built on every call, and nothing from this task is passed to
            // it.
            return new BlankTaskGUI();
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

        /// <summary>
        /// UseStub, StubName, UseStubIndex and StubIndex are fixed at false, empty, false and 0;
        /// assignments are dropped and raise no property-changed event.
        /// </summary>
        public bool UseStub { get { return false; } set { } }

        public string StubName { get { return string.Empty; } set { } }

        public bool UseStubIndex { get { return false; } set { } }

        public uint StubIndex { get { return 0; } set { } }

        public bool IsQC { get { return false; } set { } }

        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        public void Wipe(object data = null)
        {
        }

        protected override void Load()
        {
        }

        protected override bool Start()
        {
            // Success is reported before Start returns, so the task finishes with no work done.
            OnTaskSucceeded();
            return true;
        }

        protected override void Pause()
        {
        }

        protected override void Resume(object data = null)
        {
        }

        protected override void Stop()
        {
        }

        protected override void StatusReport()
        {
        }

        protected override void Unload()
        {
        }
    }
}
