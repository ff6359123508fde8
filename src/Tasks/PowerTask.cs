/*
 * Switches the microscope on or puts it into standby, depending on SystemOn. Start chooses the
 * path from the configured SEM model. For SydaLiaMicrogel, StartInternal runs asynchronously: it
 * drives the Phenom State value and waits for the transition to end. For any other model, Start
 * compares MainOnOff with SystemOn and either writes the requested position and judges the outcome
 * in a change handler, or succeeds at once. Switching off is skipped when a wake time fell within
 * the last eight hours. Most ITask members are fixed stubs, and Resume removes this task's working
 * files from the analysis folder.
 */
namespace RAFA.Tasks
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using Aspex.Engine.SydaLia.WorkingHours;
    using Aspex.Internal.SDK;
    using Aspex.Internal.SDK.VirtualDevices;
    using static Aspex.Internal.VirtualDeviceExtension;
    using static RAFA.Properties.Resources;
    using static ThermoScientific.Localization.LocalizedString;
    using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;

    [SupportedMicroscope(ThermoScientific.AFA.Enums.SEMModelType.SydaLiaMicrogel)]
    [SupportedMicroscope(ThermoScientific.AFA.Enums.SEMModelType.SydaLia)]
    [SupportedMicroscope(ThermoScientific.AFA.Enums.SEMModelType.Phenom)]
    [SupportedMicroscope(ThermoScientific.AFA.Enums.SEMModelType.PhomFP)]
    public class PowerTask : Task2, ThermoScientific.RAFA.ITask, ThermoScientific.RAFA.ITaskStatus, ThermoScientific.RAFA.ITaskControl
    {
        public static string Name = PowerTask_Name;
        public static TaskCategory Category = TaskCategory.System;
        public static bool IsEnabled = true;

        /// <summary>
        /// The working hours settings.
        /// </summary>
        private readonly WorkingHoursSettings workingHoursSettings = new();

        /// <summary>
        /// The wanted state; MainOnOff_OnVDChanged reads it when the change arrives, not when the
        /// request is sent.
        /// </summary>
        private bool _systemOn;

        /// <inheritdoc />
        public ThermoScientific.Localization.LocalizedString LocalizedName => ResourceManager.GetLocalizatedString("PowerTask_Name");

        [PropertyData]
        public bool SystemOn
        {
            get => _systemOn;
            set
            {
                _systemOn = value;
                OnPropertyChanged(nameof(SystemOn));
            }
        }

        /// <inheritdoc />
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent) =>
            new PowerTaskGUI(this);

        private void SetPowerTask()
        {
            // The handler is subscribed before the write so that the change caused by the write
            // cannot be missed.
            RAFAPlugin.TaskVDTree.VirtualSEM.MainOnOff.OnVDChanged += MainOnOff_OnVDChanged;
            RAFAPlugin.TaskVDTree.VirtualSEM.MainOnOff.RequestedPos = (uint)(SystemOn ? 1 : 0);
        }

        private void MainOnOff_OnVDChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            if (eventType != VDEvents.VDActualValueChanged)
            {
                return;
            }

            // Unsubscribes on the first actual-value change, so only that one change decides
            // whether the task succeeds or fails.
            virtualDevice.OnVDChanged -= MainOnOff_OnVDChanged;
            // Maps the wanted state to the position: on is 1, off is 0.
            uint mainOn = 0;
            if (_systemOn)
            {
                mainOn = 1;
            }

            if (virtualDevice.EnginePos == mainOn)
            {
                OnTaskSucceeded();
            }
            else
            {
                OnTaskFailed(ResourceManager.GetLocalizatedString("Task_TheVirtualDeviceValueWasNotSetProperly"));
            }
        }

        /// <inheritdoc />
        protected override void GetIssues(IssuesCollection issues)
        {
        }

        #region Task implementation

        /// <summary>
        /// Used by Resume as part of the file name prefix.
        /// </summary>
        private int id;

        public int ID
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(ID));
            }
        }

        private int progress;
        public int Progress
        {
            get => progress;
            set
            {
                progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }

        private bool stopOnFailure;

        [PropertyData]
        public bool StopOnFailure
        {
            get => stopOnFailure;
            set
            {
                stopOnFailure = value;
                OnPropertyChanged(nameof(StopOnFailure));
            }
        }

        /// <summary>
        /// Starts at 7. The setter keeps only values above 7, so setting 7 or 5 leaves the stored
        /// value unchanged and raises no change notification.
        /// </summary>
        private int timeOutValue = 7;

        [PropertyData]
        public int TimeOutValue
        {
            get => timeOutValue;
            set
            {
                if (value <= 7)
                {
                    return;
                }

                timeOutValue = value;
                OnPropertyChanged(nameof(TimeOutValue));
            }
        }

        private ThermoScientific.RAFA.Enums.TaskStyle style;

        public ThermoScientific.RAFA.Enums.TaskStyle Style
        {
            get => style;
            set
            {
                style = value;
                OnPropertyChanged(nameof(Style));
            }
        }

        /// <summary>
        /// These ITask members return fixed values, and their setters discard whatever is assigned.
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

        public void Wipe(object data = null)
        {
        }
        #endregion

        protected override void Unload()
        {
            // Removes the handler in case no actual-value change arrived before unloading.
            RAFAPlugin.TaskVDTree.VirtualSEM.MainOnOff.OnVDChanged -= MainOnOff_OnVDChanged;
        }

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
        }

        protected override void Pause()
        {
        }

        protected override void Resume(object data = null)
        {
            // Clears files starting with POW and the task ID, except images, and the subfolders named the same way,
            // from the Auto folder of the current analysis.
            var autoFolderPath = RAFAPlugin.CurrentAnalysisDirectory + "\\Auto";

            if (System.IO.Directory.Exists(autoFolderPath))
            {
                foreach (var file in System.IO.Directory.GetFiles(autoFolderPath))
                {
                    // Image files are kept; the extension comparison is exact, so only lower-case
                    // .tif and .bmp are matched.
                    if (System.IO.Path.GetExtension(file) != ".tif" && System.IO.Path.GetExtension(file) != ".bmp")
                    {
                        // With ID 12 the prefix is "POW12", which also matches names beginning
                        // "POW123".
                        if (System.IO.Path.GetFileName(file).StartsWith(string.Format("POW{0}", ID)))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }

                foreach (var subDir in System.IO.Directory.GetDirectories(autoFolderPath))
                {
                    if (System.IO.Path.GetFileName(subDir).StartsWith(string.Format("POW{0}", ID)))
                        System.IO.Directory.Delete(subDir, true);
                }
            }
        }

        protected override void Load()
        {
        }

        protected override bool Start()
        {
            // The engine value is a float quantity, so it is cast to uint before comparing it with
            // the enum value.
            if ((uint)RAFAPlugin.TaskVDTree.SparkyConfiguration.Calibration.SEMModel.EngineValue.Quantity == (uint)ThermoScientific.AFA.Enums.SEMModelType.SydaLiaMicrogel)
            {
                // Start returns true straight away; the TaskFinished value from StartInternal
                // reports the outcome.
                RunTask(StartInternal);
                return true;
            }

            // Position 1 means on and 0 means off; when the SEM is already in the wanted state,
            // nothing is written and the task succeeds at once.
            if (RAFAPlugin.TaskVDTree.VirtualSEM.MainOnOff.EnginePos != (SystemOn ? 1 : 0))
            {
                SetPowerTask();
            }
            else
            {
                this.OnTaskSucceeded();
            }

            return true;
        }

        private async Task<TaskFinished> StartInternal()
        {
            var sem = RAFAPlugin.TaskVDTree.VirtualSEM.Phenom;
            if (this._systemOn)
            {
                // Waits first for the state value and then for InTransition to return to position
                // 0, so the task does not finish while the change is still in progress.
                sem.State.RequestedValue = (float)SEMState.On;
                await sem.State.WaitForValue((float)SEMState.On);
                await sem.InTransition.WaitForPosition(0u);
            }
            else
            {
                // A recent wake time wins over a power-off request: only a warning is logged, and
                // the task still reports success.
                if (WasWakeScheduled())
                {
                    LoggerExtensions.LogWarning(this.Log, ResourceManager.GetLocalizatedString("PowerTask_Ignored"));
                }
                else
                {
                    sem.State.RequestedValue = (float)SEMState.Standby;
                    await sem.State.WaitForValue((float)SEMState.Standby);
                    await sem.InTransition.WaitForPosition(0u);
                }
            }

            // The five second delay applies on every path, including when power-off is skipped.
            await Task.Delay(TimeSpan.FromSeconds(5));

            return TaskFinished.Success(ResourceManager.GetLocalizatedString("Task_succeeded"));
        }

        /// <summary>
        /// True if an enabled wake time for today or yesterday lies between eight hours ago and now.
        /// For example, at 03:00 with horizon 19:00 the day before, a wake at 02:00 today counts.
        /// </summary>
        private bool WasWakeScheduled()
        {
            // Both ends are inclusive, so a wake exactly eight hours ago, or exactly now, counts.
            bool inRange(DateTime value, DateTime left, DateTime right) =>
                left <= value && value <= right;

            // Supplies an enabled flag and a time of day for each weekday.
            var wake = this.workingHoursSettings;

            // today is midnight at the start of the current day; now and horizon each read the
            // clock separately, and horizon lies eight hours before now.
            var today = DateTime.Today;
            var yesterday = today - TimeSpan.FromDays(1);
            var now = DateTime.Now;
            var horizon = DateTime.Now - TimeSpan.FromHours(8);

            // For each day, today's wake time is placed on today's date and the previous day's
            // wake time on yesterday's date. For example, on Tuesday at 05:00 the horizon is
            // Monday 21:00, so an enabled Monday wake at 23:00 counts, while a Tuesday wake at
            // 06:00 is still in the future and does not.
            switch (today.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    // Yesterday's wake time counts when the window reaches back beyond midnight.
                    return
                        wake.MondayWakeEnabled.GetValue() && inRange(today + wake.MondayWakeTime.GetValue(), horizon, now) ||
                        wake.SundayWakeEnabled.GetValue() && inRange(yesterday + wake.SundayWakeTime.GetValue(), horizon, now);
                case DayOfWeek.Tuesday:
                    return
                        wake.TuesdayWakeEnabled.GetValue() && inRange(today + wake.TuesdayWakeTime.GetValue(), horizon, now) ||
                        wake.MondayWakeEnabled.GetValue() && inRange(yesterday + wake.MondayWakeTime.GetValue(), horizon, now);
                case DayOfWeek.Wednesday:
                    return
                        wake.WednesdayWakeEnabled.GetValue() && inRange(today + wake.WednesdayWakeTime.GetValue(), horizon, now) ||
                        wake.TuesdayWakeEnabled.GetValue() && inRange(yesterday + wake.TuesdayWakeTime.GetValue(), horizon, now);
                case DayOfWeek.Thursday:
                    return
                        wake.ThursdayWakeEnabled.GetValue() && inRange(today + wake.ThursdayWakeTime.GetValue(), horizon, now) ||
                        wake.WednesdayWakeEnabled.GetValue() && inRange(yesterday + wake.WednesdayWakeTime.GetValue(), horizon, now);
                case DayOfWeek.Friday:
                    return
                        wake.FridayWakeEnabled.GetValue() && inRange(today + wake.FridayWakeTime.GetValue(), horizon, now) ||
                        wake.ThursdayWakeEnabled.GetValue() && inRange(yesterday + wake.ThursdayWakeTime.GetValue(), horizon, now);
                case DayOfWeek.Saturday:
                    return
                        wake.SaturdayWakeEnabled.GetValue() && inRange(today + wake.SaturdayWakeTime.GetValue(), horizon, now) ||
                        wake.FridayWakeEnabled.GetValue() && inRange(yesterday + wake.FridayWakeTime.GetValue(), horizon, now);
                case DayOfWeek.Sunday:
                    return
                        wake.SundayWakeEnabled.GetValue() && inRange(today + wake.SundayWakeTime.GetValue(), horizon, now) ||
                        wake.SaturdayWakeEnabled.GetValue() && inRange(yesterday + wake.SaturdayWakeTime.GetValue(), horizon, now);
            }

            // Reached only for a DayOfWeek value other than the seven named days.
            return false;
        }
    }
}
