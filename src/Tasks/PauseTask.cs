using System;
using System.Resources;
using System.Timers;
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Message;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using System.Windows.Controls;

namespace RAFA.Tasks
{
    /// <summary>
    /// Waits SecondsToPause seconds with a marquee progress bar shown, then reports success.
    /// </summary>
    [SupportedMicroscope(SEMModelType.Inspect)]
    [SupportedMicroscope(SEMModelType.FEI255)]
    [SupportedMicroscope(SEMModelType.Desktop)]
    [SupportedMicroscope(SEMModelType.Phenom)]
    public class PauseTask : Task2, ITask, ITaskStatus, ITaskControl
    {
        #region Public Members

        public static string Name = RAFA.Properties.Resources.PauseTask_Name;
        public static TaskCategory Category = TaskCategory.System;
        public static bool IsEnabled = true;

        public LocalizedString LocalizedName { get { return ResourceManagerExtensions.GetLocalizatedString(Properties.Resources.ResourceManager, "PauseTask_Name"); } }

        #endregion

        #region Private members

        /// <summary>
        /// Created in Load; Start, Stop, Pause and Unload all assume Load ran first.
        /// </summary>
        private SynchronizingTimer _timer;

        #endregion

        #region Custom Properties
        /// <summary>
        /// Defaults to 3 seconds; Start raises values of zero or less to 1.
        /// </summary>
        int secondsToPause = 3;
        [PropertyData]
        public int SecondsToPause
        {
            get { return this.secondsToPause; }
            set
            {
                this.secondsToPause = value;
                OnPropertyChanged("SecondsToPause");
            }
        }


        #endregion Custom Properties

        #region RAFAPlugin members required by compiler
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new PauseTaskGUI(this);
        }
        #endregion

        #region timer_Elapsed
        /// <summary>
        /// Delay complete, report on progress bar.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //
            // Protect the code from multiple executions if the timer is a multi shot (AutoReset = 'true') by stopping the timer,
            // therefore if it is in single shot mode (AutoReset = 'false' which is the default) there is no need to use this
            //
            _timer.Stop();

            //
            // Call 'OnTaskSucceeded' to let the RAFA know that the task has finished its job successfully and there is no need
            // to call 'Start' function on this task instance any more
            //
            Plugin.AnnounceProgressBar(false, string.Empty, SEMMessage.ProgressBarButonMode.NoButton, false, SEMMessage.ProgressBarMode.MarqueeMode);

            // The progress bar is hidden before success is reported.
            OnTaskSucceeded(null);
        }
        #endregion

        #region Implement RAFAPlugin

        #region GetIssues - Task Recipe Validations

        protected override void GetIssues(IssuesCollection issues) { }

        #endregion

        #region Task Base Properties

        public int ID
        {
            get { return this.id; }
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

        [PropertyData]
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
            get { return false; }
            set
            {
            }
        }

        public string StubName
        {
            get { return string.Empty; }
            set
            {
            }
        }


        public bool UseStubIndex
        {
            get { return false; }
            set
            {
            }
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

        #region Implement Task functions

        /// <summary>
        /// unload
        /// </summary>
        protected override void Unload()
        {
            // Detaching the handler means a pending elapse after unload does not report success.
            Plugin.AnnounceProgressBar(false, string.Empty, SEMMessage.ProgressBarButonMode.NoButton, false, SEMMessage.ProgressBarMode.MarqueeMode);
            _timer.Elapsed -= timer_Elapsed;
        }

        /// <summary>
        /// Status report
        /// </summary>
        protected override void StatusReport()
        {
        }

        /// <summary>
        /// Stop
        /// </summary>
        protected override void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Pause
        /// </summary>
        protected override void Pause()
        {
            // Stopping the timer discards the elapsed time; Resume does not restart it.
            _timer.Stop();
        }

        /// <summary>
        /// Resume  + Stop code duplication
        /// </summary>
        /// <param name="data">Dummy variable</param>
        protected override void Resume(object data = null)
        {
            // Resume clears old output from the Auto folder under the current analysis directory.
            // It does nothing if that folder is missing.
            string analysisDir = string.Format(@"{0}\Auto", RAFAPlugin.CurrentAnalysisDirectory);
            if (System.IO.Directory.Exists(analysisDir))
            {
                string[] files = System.IO.Directory.GetFiles(analysisDir);
                foreach (string f in files)
                {
                    // The extension test is exact and case-sensitive, so only lower-case .tif and
                    // .bmp files are kept.
                    if (System.IO.Path.GetExtension(f) != ".tif" && System.IO.Path.GetExtension(f) != ".bmp")
                    {
                        // This is a plain prefix test on the file name, using "AV" followed by
                        // this task's ID.
                        if (System.IO.Path.GetFileName(f).StartsWith(string.Format("AV{0}", ID)))//delete AVtaskNumber_*
                        {
                            System.IO.File.Delete(f);
                        }
                    }
                }
                string[] directories = System.IO.Directory.GetDirectories(analysisDir);
                foreach (string d in directories)
                {
                    // Only this task's subfolders (named like its files) are deleted, with their
                    // contents; other tasks' output stays.
                    if (System.IO.Path.GetFileName(d).StartsWith(string.Format("AV{0}", ID)))
                        System.IO.Directory.Delete(d, true);
                }
            }
        }

        /// <summary>
        /// Start
        /// </summary>
        /// <returns>Returns 'true' when the task was started successfuly and can begin running in the background,
        /// Returns false in case the task can not be started (EG. because on an error)
        /// </returns>
        protected override bool Start()
        {
            // Stopping first means a repeated Start begins a fresh full interval.
            _timer.Stop();
            Plugin.AnnounceProgressBar(true, RAFA.Properties.Resources.PauseTask_ProgressBarMessage, SEMMessage.ProgressBarButonMode.NoButton, true, SEMMessage.ProgressBarMode.MarqueeMode);
            // The corrected value is stored directly, so the property then reads 1 without a
            // change notification.
            if (this.secondsToPause <= 0)
                this.secondsToPause = 1;
            // For example, 3 seconds gives an interval of 3000 ms.
            _timer.Interval = (new TimeSpan(0, 0, this.secondsToPause)).TotalMilliseconds;
            _timer.Start();
            return true;
        }
        /// <summary>
        /// Load
        /// </summary>
        protected override void Load()
        {
            // Unload detaches this handler again; the timer itself is kept.
            _timer = new SynchronizingTimer();
            _timer.Elapsed += new EventHandler<ElapsedEventArgs>(timer_Elapsed);
        }

        #endregion

        #endregion Implement RAFAPlugin functions

        #region Implement ITaskWipe

        public void Wipe(object data = null)
        {
            //do nothing 
        }

        #endregion
    }
}
