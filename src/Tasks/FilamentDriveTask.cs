/*
 * Brings the tungsten filament drive to a target value, either in one step or as a timed ramp, and
 * then checks it landed within tolerance. The whole lifecycle runs through Control. Init creates a
 * repeating timer. Run succeeds at once if the drive already sits within half of wiggleRoom of the
 * target, and otherwise calls setFilamentDrive. A direct set is checked by rampTimer_CheckElapsed
 * after 3 s. A ramp is split into maxTicks equal steps, which rampTimer_Elapsed applies before
 * handing over to the check. The timer, initialDrive, amountPer and tick are shared by these
 * handlers, so Init must run before Run.
 */
using System;
using System.IO;
using System.Windows.Controls;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using System.Resources;
using RAFA.Properties;
using ThermoScientific.Localization;
using ThermoScientific.Utils;
using Aspex.Internal;
using System.Windows.Markup;
using System.Timers;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    [SupportedMicroscopeAttribute(SEMModelType.Helios)]
    [SupportedMicroscopeAttribute(SEMModelType.Hyperion)]
    [SupportedMicroscopeAttribute(SEMModelType.Quattro)]
    public class FilamentDriveTask:Task, ITask
    {

        private float filamentDriveToUse;
        private int rampMinutes;
        private int rampSeconds;
        /// <summary>
        /// Number of ramp steps. It also divides the ramp time into the step interval.
        /// </summary>
        private int maxTicks = 10;
        /// <summary>
        /// Total width of the accepted band. With 2, the drive must end strictly within target ±1.
        /// </summary>
        private int wiggleRoom = 2;
        /// <summary>
        /// Index of the next ramp step, reset to 1 each time a ramp starts.
        /// </summary>
        private int tick = 1;

        /// <summary>
        /// Step size, which is negative when ramping down.
        /// </summary>
        private float amountPer;
        private float initialDrive;
        /// <summary>
        /// Created in Init. Its Elapsed handlers are attached in setFilamentDrive and swapped in
        /// rampTimer_Elapsed.
        /// </summary>
        private SynchronizingTimer _rampTimer;
        private int id;
        private int progress;
        private bool stopOnFailure;
        private int timeOutValue;
        private ThermoScientific.RAFA.Enums.TaskStyle style;

        #region Properties
        public LocalizedString LocalizedName
        {
            get { return Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.FilamentDriveTask_Name)); }
        }
        [PropertyData]
        public float FilamentDriveToUse
        {
            get { return filamentDriveToUse; }
            set { filamentDriveToUse = value; OnPropertyChanged(nameof(this.FilamentDriveToUse)); }
        }
        [PropertyData]
        public int RampMinutes
        {
            get { return rampMinutes; }
            set { rampMinutes = value; OnPropertyChanged(nameof(this.RampMinutes)); }
        }
        [PropertyData]
        public int RampSeconds
        {
            get { return rampSeconds; }
            set { rampSeconds = value; OnPropertyChanged(nameof(this.RampSeconds)); }
        }
        [PropertyData]
        public int MaxTicks
        {
            get { return maxTicks; }
            set { maxTicks = value; OnPropertyChanged(nameof(this.MaxTicks)); }
        }
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new FilamentDriveTaskGUI(this);
        }

        private void setFilamentDrive()
        {
            // Zero ramp time sets the target directly and leaves 3000 ms before the tolerance
            // check.
            if (RampMinutes == 0 && RampSeconds == 0)
            {
                _rampTimer.Interval = 3000;
                _rampTimer.Elapsed += new EventHandler<ElapsedEventArgs>(rampTimer_CheckElapsed);
                _rampTimer.Start();
                RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.RequestedValue = FilamentDriveToUse;
            }
            else
            {
                initialDrive = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.EngineValue.Quantity;
                // For example, an initial drive of 10, a target of 20 and 10 ticks give a step of
                // 1.
                amountPer = (this.filamentDriveToUse - initialDrive) / maxTicks;
                tick = 1;
                // This is integer division, so MaxTicks must be positive, since 0 throws here. For
                // example, 1 min 30 s over 10 ticks gives 9000 ms.
                _rampTimer.Interval = (RampMinutes * 60 * 1000 + RampSeconds * 1000) / maxTicks;
                _rampTimer.Elapsed += new EventHandler<ElapsedEventArgs>(rampTimer_Elapsed);
                _rampTimer.Start();
                // The first step is applied at once, and the first timer event sends that same
                // value again.
                RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.RequestedValue = initialDrive + amountPer;
            }
        }

        /// <summary>
        /// tick starts at 1 on each ramp. After the last step, which reaches the target, the
        /// handler is swapped for the tolerance check at 800 ms.
        /// </summary>
        private void rampTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The post-increment uses the current tick and then advances it. Elapsed event k sets
            // initialDrive + k·amountPer, so event maxTicks lands exactly on the target.
            RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.RequestedValue = initialDrive+(tick++) * amountPer;
            // After maxTicks events, tick equals maxTicks + 1, which ends the ramp.
            if (tick > maxTicks)
            {
                // The timer is stopped while its interval and handler change, then restarted so
                // the check runs 800 ms after the last step.
                _rampTimer.Stop();
                _rampTimer.Interval = 800;
                _rampTimer.Elapsed -= new EventHandler<ElapsedEventArgs>(rampTimer_Elapsed);
                _rampTimer.Elapsed += new EventHandler<ElapsedEventArgs>(rampTimer_CheckElapsed);
                _rampTimer.Start();
            }
        }

        private void rampTimer_CheckElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer auto-resets, so it is stopped first to make the check run only once.
            this._rampTimer.Stop();
            VirtualDevice FilamentDriver = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive;
            //Set message if succeeded
            if (FilamentDriver.EngineValue.Quantity > filamentDriveToUse - 0.5 * wiggleRoom && FilamentDriver.EngineValue.Quantity < filamentDriveToUse + 0.5 * wiggleRoom)
            {
                OnTaskSucceeded();
            }
            else
            { //Set message if failed
                OnTaskFailed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.Task_DidntFitWillageRoomForFilamentDrive)));
            }

        }

        protected override void GetIssues(IssuesCollection issues)
        {

        }

        public int ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged(nameof(this.ID)); }
        }

        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged(nameof(this.Progress)); }
        }

        [PropertyData()]
        public bool StopOnFailure
        {
            get { return stopOnFailure; }
            set { stopOnFailure = value; OnPropertyChanged(nameof(this.StopOnFailure)); }
        }

        [PropertyData]
        public int TimeOutValue
        {
            get { return timeOutValue; }
            set { timeOutValue = value; OnPropertyChanged(nameof(this.TimeOutValue)); }
        }

        public ThermoScientific.RAFA.Enums.TaskStyle Style
        {
            get { return style; }
            set { style = value; OnPropertyChanged(nameof(this.Style)); }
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
        #endregion
        public static string Name = Resources.FilamentDriveTask_Name;
        public static TaskCategory Category = TaskCategory.System;

        public static bool IsEnabled = true;

        #region IQTask Members
        public bool IsQC { get { return false; } set { } }
        #endregion

        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        /// <summary>
        /// Returns true for each lifecycle code it handles, and false for any other.
        /// </summary>
        public bool Control(ThermoScientific.RAFA.Enums.TaskControl control, object data)
        {
            switch (control)
            {
                case ThermoScientific.RAFA.Enums.TaskControl.Init:
                    //Status Initializing
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Initializing;
                    //Set up a repeating timer: the ramp steps on each tick, each phase stops it
                    _rampTimer = new SynchronizingTimer { AutoReset = true };
                    //Status Initialized
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Initialized;
                    return true;

                case ThermoScientific.RAFA.Enums.TaskControl.Run:
                    // TaskStatus starting
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Starting;
                    //Start Code 
                    if (RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.EngineValue.Quantity > filamentDriveToUse - 0.5 * wiggleRoom)
                    {
                        // A drive strictly inside target ± wiggleRoom/2 succeeds without touching
                        // the filament. Values outside the band on either side start the set or
                        // ramp.
                        if (RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.TungstenFilament.FilamentDrive.EngineValue.Quantity < filamentDriveToUse + 0.5 * wiggleRoom)
                        {
                            this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Running;
                            OnTaskSucceeded();
                            return true;
                        }
                        else
                        {
                            setFilamentDrive();
                        }
                    }
                    else
                    {
                        setFilamentDrive();
                    }

                    // End
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Running;
                    // Run returns true right after starting the set or ramp. Success or failure
                    // comes later from rampTimer_CheckElapsed.
                    return true;
                
                // Stop leaves the status at Stopped, so a later Resume will not restart the timer.
                case ThermoScientific.RAFA.Enums.TaskControl.Stop:
                    // TaskStatus Stopping
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Stopping;
                    //End Task
                    _rampTimer.Stop();
                    // TaskStatus Stopped
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Stopped;
                    return true;

                case ThermoScientific.RAFA.Enums.TaskControl.Restart:
                    // Deletes files in the Auto folder whose names start with "FIL" followed by
                    // the ID, except .tif and .bmp files. Matching subfolders are deleted
                    // recursively.
                    string sDirectory = RAFAPlugin.CurrentAnalysisDirectory + "\\" + "Auto";
                    if (Directory.Exists(sDirectory))
                    {
                        foreach (var item in Directory.GetFiles(sDirectory))
                        {
                            if (Path.GetExtension(item) != ".tif" && Path.GetExtension(item) != ".bmp") //don't delete these
                                if (Path.GetFileName(item).StartsWith(string.Format("FIL{0}", this.ID)))
                                    File.Delete(item);
                        }

                        foreach (var dir in Directory.GetDirectories(sDirectory))
                        {
                            if (Path.GetFileName(dir).StartsWith(string.Format("FIL{0}", this.ID)))
                                Directory.Delete(dir, true);
                        }
                    }
                    // The old timer is stopped, and re-running Init replaces it, which drops the
                    // handlers attached to it.
                    _rampTimer?.Stop();
                    Control(ThermoScientific.RAFA.Enums.TaskControl.Init, null);

					return true;

                // Pausing only stops the timer. The attached handler, tick and amountPer remain,
                // so Resume continues the same phase.
                case ThermoScientific.RAFA.Enums.TaskControl.Pause:
                    // TaskStatus Pausing
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Pausing;
                    //pause CODE
                    _rampTimer.Stop();
                    // TaskStatus Paused
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Paused;
                    return true;

                case ThermoScientific.RAFA.Enums.TaskControl.Resume:
                    // A run resumed from its resume file starts here, before any Init; a paused
                    // ramp or check goes on.
                    if (_rampTimer == null)
                        Control(ThermoScientific.RAFA.Enums.TaskControl.Init, null);
                    else if (this.CurrentStatus == ThermoScientific.RAFA.Enums.TaskStatus.Paused)
                    {
                        _rampTimer.Start();
                        this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Running;
                    }
                    return true;

                // The null-conditional is needed because Terminate may arrive when Init never ran
                // and no timer exists.
                case ThermoScientific.RAFA.Enums.TaskControl.Terminate:
                    // TaskStatus: Unloading
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Unloading;
                    //End Task
                    _rampTimer?.Stop();
                    // TaskStatus Unloaded
                    this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Unloaded;
                    return true;

                default:
                    return false;
            }
        }

        public void Wipe(object data = null)
        {
        }
    }
}
