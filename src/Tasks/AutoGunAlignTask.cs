/*
 * Runs an automatic gun alignment at a chosen stage point as one step of a task run. Start sends
 * the stage to the point named by StubName and StubIndex. StageStopped then either fails the task
 * or calls performAGA, which saves the current magnification, applies Mag and starts the AutoGun
 * task control. agaTaskControlChanged waits for the run to end, turns imaging back on and, if
 * SaveStageImage is set, saves a stage image through ProcessImage. agaSuccess then restores the
 * magnification and reports success. Pause, Resume and Stop drive the same AutoGun control
 * positions, and previousMag carries the magnification from the start of the alignment to its end.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Aspex;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using ThermoScientific.File.Stage;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using RAFA;
using RAFA.Properties;
using ThermoScientific.Logging;
using Task = RAFA.Task;

namespace RAFA.Tasks
{
    /// <summary>
    /// The SupportedMicroscope attributes mark four model types for this task, Aquilos among them,
    /// which AutoSpotTask does not list.
    /// </summary>
    [SupportedMicroscope(SEMModelType.Quanta)]
    [SupportedMicroscope(SEMModelType.FIB)]
    [SupportedMicroscope(SEMModelType.Nova)]
    [SupportedMicroscope(SEMModelType.Aquilos)]
    public class AutoGunAlignTask : Task2, ITask, ITaskStatus, ITaskControl
    {
        public static string Name = Resources.AutoGunAlignTask_Name;

        public static TaskCategory Category = TaskCategory.Automated;

        public static bool IsEnabled = true;

        /// <summary>
        /// Built on each read from the same resource key that backs the static Name.
        /// </summary>
        public LocalizedString LocalizedName => ResourceManagerExtensions.GetLocalizatedString(Resources.ResourceManager, "AutoGunAlignTask_Name");

        /// <summary>
        /// Read from the plugin on each access, so Start uses whatever stage file is loaded at that
        /// moment.
        /// </summary>
        private StgFile RAFAStage => Plugin.StageFile;

        /// <summary>
        /// Holds the magnification that was in effect before performAGA changed it, and agaSuccess
        /// writes it back; it is only set once the stage move has succeeded.
        /// </summary>
        private float previousMag;

        /// <summary>
        /// When true, a stage image is requested and saved as TIF after the alignment, and success
        /// is reported only after that.
        /// </summary>
        private bool saveStageImage;

        /// <summary>
        /// Magnification requested for the alignment; 100 by default.
        /// </summary>
        private float mag = 100f;

        private bool useStub = true;

        private bool useStubIndex = true;

        [PropertyData]
        public float Mag
        {
            get
            {
                return this.mag;
            }
            set
            {
                this.mag = value;
                base.OnPropertyChanged("Mag");
            }
        }

        [PropertyData]
        public bool SaveStageImage
        {
            get
            {
                return this.saveStageImage;
            }
            set
            {
                this.saveStageImage = value;
                base.OnPropertyChanged("SaveStageImage");
            }
        }

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new AutoGunAlignTaskGUI(this);
        }

        private void performAGA()
        {
            // EngineValue is the value in effect now, and it must be read before RequestedValue is
            // changed on the next line.
            this.previousMag = RAFAPlugin.TaskVDTree.LocalDevices.Magnification.EngineValue.Quantity;
            RAFAPlugin.TaskVDTree.LocalDevices.Magnification.RequestedValue = this.Mag;
            RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.OnVDChanged += this.agaTaskControlChanged;
            // The handler is attached before position 1 is requested, so a change raised as soon
            // as the run starts still reaches it.
            RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.RequestedPos = 1u;
        }

        private void agaSuccess()
        {
            RAFAPlugin.TaskVDTree.LocalDevices.Magnification.RequestedValue = this.previousMag;
            base.OnTaskSucceeded(null);
        }

        /// <summary>
        /// Only Succeeded and Failed are acted on; any other StageMoveResult leaves the task
        /// waiting for a later call.
        /// </summary>
        private void StageStopped(StageMoveResult status)
        {
            switch (status)
            {
                case StageMoveResult.Succeeded:
                    this.performAGA();
                    break;
                case StageMoveResult.Failed:
                    base.OnTaskFailed(ResourceManagerExtensions.GetLocalizatedString(Resources.ResourceManager, "Task_FailedToReachStagePoint"));
                    break;
            }
        }

        private void agaTaskControlChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            // Position 1 means alignment is still running and 2 that it is paused; any other engine
            // position on an Action event is taken as the end of the run.
            if (eventType == VDEvents.Action && virtualDevice.EnginePos != 1u && virtualDevice.EnginePos != 2u)
            {
                // Detaching first keeps later Action events from this device from running the
                // finish path a second time.
                virtualDevice.OnVDChanged -= this.agaTaskControlChanged;
                // Imaging is turned back on whether or not a stage image will be saved.
                RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.AcquireImage.RequestedPos = 1u;
                if (this.SaveStageImage)
                {
                    // ProcessImage receives the bitmap later and finishes the task itself, so
                    // success is not reported on this branch.
                    base.RequestImage(new Action<GrayscaleBitmap>(this.ProcessImage));
                }
                else
                {
                    this.agaSuccess();
                }
            }
        }

        protected override void GetIssues(IssuesCollection issues)
        {
            // The literal string "null" counts as an unset name. Both checks always run, so a task
            // with neither a stub nor a point set shows two issues.
            if (this.StubName == null || this.StubName == "" || this.StubName == "null")
            {
                issues.Add(Resources.Task_IssueStubNotSelected);
            }
            if (this.StubIndex == Task2.INVALID_STUB_INDEX)
            {
                issues.Add(Resources.Task_IssueStagePointNotSelected);
            }
        }

        private int id;

        /// <summary>
        /// ID forms the AG prefix of the files that Resume clears, and it is passed along when the
        /// stage image is saved.
        /// </summary>
        public int ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
                base.OnPropertyChanged("ID");
            }
        }

        private int progress;

        public int Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.progress = value;
                base.OnPropertyChanged("Progress");
            }
        }

        private bool stopOnFailure;

        [PropertyData]
        public bool StopOnFailure
        {
            get
            {
                return this.stopOnFailure;
            }
            set
            {
                this.stopOnFailure = value;
                base.OnPropertyChanged("StopOnFailure");
            }
        }

        private int timeOutValue;

        [PropertyData]
        public int TimeOutValue
        {
            get
            {
                return this.timeOutValue;
            }
            set
            {
                this.timeOutValue = value;
                base.OnPropertyChanged("TimeOutValue");
            }
        }

        private TaskStyle style;

        public TaskStyle Style
        {
            get
            {
                return this.style;
            }
            set
            {
                this.style = value;
                base.OnPropertyChanged("Style");
            }
        }

        public bool UseStub
        {
            get
            {
                return this.useStub;
            }
            set
            {
                this.useStub = value;
                base.OnPropertyChanged("UseStub");
            }
        }

        private string stubName;

        [PropertyData]
        public string StubName
        {
            get
            {
                return this.stubName;
            }
            set
            {
                this.stubName = value;
                base.OnPropertyChanged("StubName");
                this.InvalidateIssues();
                // Choosing a stub selects its point 0; InvalidateIssues then runs a second time
                // inside the StubIndex setter.
                this.StubIndex = 0u;
            }
        }

        public bool UseStubIndex
        {
            get
            {
                return this.useStubIndex;
            }
            set
            {
                this.useStubIndex = value;
                base.OnPropertyChanged("UseStubIndex");
            }
        }

        private uint stubIndex;

        [PropertyData]
        public uint StubIndex
        {
            get
            {
                return this.stubIndex;
            }
            set
            {
                this.stubIndex = value;
                base.OnPropertyChanged("StubIndex");
                this.InvalidateIssues();
            }
        }

        /// <summary>
        /// Always false, and any value assigned is dropped; IsAnalyzeStagePointTaskBase below
        /// behaves the same way.
        /// </summary>
        public bool IsQC
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public bool IsAnalyzeStagePointTaskBase
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// A null bitmap skips the save but still finishes through agaSuccess, so a missing image
        /// does not fail the run.
        /// </summary>
        private void ProcessImage(GrayscaleBitmap pResponse)
        {
            if (pResponse != null)
            {
                RAFAPlugin.SaveTaskBitmapImageAsTif(this.ID, pResponse, ThermoScientific.Utils.Utils.ImageTypes.Stage);
            }
            this.agaSuccess();
        }

        /// <summary>
        /// Detaches the handler so that a task unloaded while an alignment is running is not called
        /// back later.
        /// </summary>
        protected override void Unload()
        {
            RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.OnVDChanged -= this.agaTaskControlChanged;
        }

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
            // Setting position 0 asks the gun alignment to stop, which is no end of the task's run;
            // imaging is then turned back on and any stage move in progress is cancelled.
            RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.OnVDChanged -= this.agaTaskControlChanged;
            RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.RequestedPos = 0u;
            RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.AcquireImage.RequestedPos = 1u;
            // Cancelling movement also covers a stop that arrives while the stage is still
            // travelling, before performAGA has run.
            Utils.CancelCurrentMovement();
        }

        protected override void Pause()
        {
            // Only a running alignment (position 1) is paused, and nothing is requested in any
            // other position. The handler stays attached and ignores position 2, so the run can go
            // on after Resume.
            if (RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.EnginePos == 1u)
            {
                RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.RequestedPos = 2u;
            }
            // Runs even when no alignment is active, so a pause during the stage move halts the
            // stage.
            Utils.CancelCurrentMovement();
        }

        protected override void Resume(object data = null)
        {
            // A paused alignment (position 2) goes on.
            if (RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.EnginePos == 2u)
            {
                RAFAPlugin.TaskVDTree.VirtualOperator.AutoGun.TaskControl.RequestedPos = 1u;
            }
            // Clears leftovers in the Auto folder before resuming: non-image files whose names
            // start with "AG" plus this task's ID, and the subfolders named the same way.
            string path = $"{RAFAPlugin.CurrentAnalysisDirectory}\\Auto";
            if (System.IO.Directory.Exists(path))
            {
                string[] files = System.IO.Directory.GetFiles(path);
                foreach (string file in files)
                {
                    // The checks are ordinal and case-sensitive. With ID 12, AG12_log.txt is
                    // deleted while AG12.tif and AG12.bmp stay, but AG12.TIF would not be kept.
                    if (System.IO.Path.GetExtension(file) != ".tif" && System.IO.Path.GetExtension(file) != ".bmp")
                    {
                        if (System.IO.Path.GetFileName(file).StartsWith(string.Format("AG{0}", ID)))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }
                string[] directories = System.IO.Directory.GetDirectories(path);
                foreach (string directory in directories)
                {
                    // Deletes this task's subfolders (named like its files) recursively; other
                    // tasks' output stays.
                    if (System.IO.Path.GetFileName(directory).StartsWith(string.Format("AG{0}", ID)))
                        System.IO.Directory.Delete(directory, recursive: true);
                }
            }
        }

        protected override bool Start()
        {
            // Throws if StubName is absent from the stage file or StubIndex is out of range;
            // GetIssues is expected to catch unset values before Start.
            Utils.SetStagePoint(base.Plugin, RAFAStage[StubName][(int)StubIndex], StageStopped);
            // Returning true only means the move was requested; the outcome arrives later through
            // StageStopped.
            return true;
        }

        protected override void Load()
        {
        }

        public void Wipe(object data = null)
        {
        }
    }
}
