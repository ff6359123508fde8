/*
 * Runs an automatic spot-current adjustment at a chosen stage point as one step of a task run.
 * Start moves the stage to the StubName and StubIndex point. On arrival, performAS records the
 * magnification, passes the capped desired current and the allowed variance to the AutoSpot device
 * and starts it. TaskStatus_OnVDChanged waits for status 3, taken as success, or 2, taken as
 * failure. It then detaches itself, writes the magnification back, and either reports success or
 * calls asFail, which logs the miss before failing the task. Stop and Pause both detach the
 * handler and set the control to 0, and Resume only clears this task's leftover files.
 */
using System;
using System.Windows.Controls;
using Aspex;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA.Enums;
using ThermoScientific.File.Stage;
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
    [SupportedMicroscope(SEMModelType.Quanta)]
    [SupportedMicroscope(SEMModelType.FIB)]
    [SupportedMicroscope(SEMModelType.Nova)]
    public class AutoSpotTask : Task2, ITask, ITaskStatus, ITaskControl
    {
        public static string Name = Resources.AutoSpotTask_Name;

        public static TaskCategory Category = TaskCategory.Automated;

        public static bool IsEnabled = true;

        /// <summary>
        /// Set when the final status arrives, and true only for status 3.
        /// </summary>
        private bool autoSpotSuccess;

        public LocalizedString LocalizedName => ResourceManagerExtensions.GetLocalizatedString(Resources.ResourceManager, "AutoSpotTask_Name");

        private StgFile RAFAStage => Plugin.StageFile;

        /// <summary>
        /// Reaches the device only through LimitedDesiredCurrent, never directly.
        /// </summary>
        private float desiredCurrent = 0.55f;

        [PropertyData]
        public float DesiredCurrent
        {
            get
            {
                return this.desiredCurrent;
            }
            set
            {
                this.desiredCurrent = value;
                base.OnPropertyChanged("DesiredCurrent");
            }
        }

        /// <summary>
        /// On any model but Nova, values above 20000 are capped. For example, 25000 gives 20000 on
        /// a Quanta but stays 25000 on a Nova, and the default 0.55 passes unchanged. Negative
        /// values are not capped either.
        /// </summary>
        public float LimitedDesiredCurrent
        {
            get
            {
                if (base.Plugin.SEMModel != SEMModelType.Nova && this.DesiredCurrent > 20000f)
                {
                    return 20000f;
                }
                return this.DesiredCurrent;
            }
        }

        /// <summary>
        /// Passed unchanged to the AutoSpot AllowedVariance device, and recorded by asFail on a
        /// miss.
        /// </summary>
        private float allowedVarience = 0.2f;

        [PropertyData]
        public float AllowedVarience
        {
            get
            {
                return this.allowedVarience;
            }
            set
            {
                this.allowedVarience = value;
                base.OnPropertyChanged("AllowedVarience");
            }
        }

        /// <summary>
        /// Stays at 100 until performAS reads the live magnification; the status handler writes
        /// this value back at the end.
        /// </summary>
        private float previousMag = 100f;

        private int timeOutValue = 5;

        private bool useStub = true;

        private bool useStubIndex = true;

        /// <summary>
        /// Starts at INVALID_STUB_INDEX, and setting StubName puts it back there, so a point has
        /// to be chosen after each stub change.
        /// </summary>
        private uint stubIndex = Task2.INVALID_STUB_INDEX;

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new AutoSpotTaskGUI(this);
        }

        private void performAS()
        {
            // performAS reads the magnification but does not change it; the value is only written
            // back once a final status arrives.
            this.previousMag = RAFAPlugin.TaskVDTree.LocalDevices.Magnification.EngineValue.Quantity;
            // The capped value is both what the device receives and what asFail records, so the
            // log matches the request.
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.DesiredCurrent.RequestedValue = this.LimitedDesiredCurrent;
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.AllowedVariance.RequestedValue = this.AllowedVarience;
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskStatus.OnVDChanged += this.TaskStatus_OnVDChanged;
            // The handler is attached before control goes to 1, so a status raised as soon as the
            // run starts is still seen.
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskControl.RequestedPos = 1u;
        }

        private void StageStopped(StageMoveResult status)
        {
            switch (status)
            {
                case StageMoveResult.Succeeded:
                    this.performAS();
                    break;
                case StageMoveResult.Failed:
                    // A failed stage move fails the task with no message, unlike the gun alignment
                    // task.
                    base.OnTaskFailed(null);
                    break;
            }
        }

        private void TaskStatus_OnVDChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            // Status positions other than 2 and 3 are treated as intermediate; the handler stays
            // attached for them.
            if (eventType == VDEvents.Action && (virtualDevice.EnginePos == 3 || virtualDevice.EnginePos == 2))
            {
                // Detaching first stops a repeated final status from reporting the outcome twice.
                virtualDevice.OnVDChanged -= this.TaskStatus_OnVDChanged;
                this.autoSpotSuccess = virtualDevice.EnginePos == 3;
                // Written before either outcome is reported.
                RAFAPlugin.VDTree.LocalDevices.Magnification.RequestedValue = this.previousMag;
                if (this.autoSpotSuccess)
                {
                    base.OnTaskSucceeded(null);
                }
                else
                {
                    this.asFail();
                }
            }
        }

        private void asFail()
        {
            // The progress file gets the message rendered in Task.USCulture next to the capped
            // current and the variance, while OnTaskFailed receives the localized form.
            LocalizedString localizedString = ResourceManagerExtensions.GetLocalizatedString(Resources.ResourceManager, "AutoSpotTask_FailedToAttainDesiredSC");
            base.Plugin.ProgressTxt.CurrentRunProgressFile.AddData(this.LimitedDesiredCurrent, this.AllowedVarience, localizedString.ToString(Task.USCulture));
            // Adds a RunFailure entry to the run status with no text and zero numbers, before the
            // task is marked failed.
            base.RunStatusDataEntry(RunStatusDataType.RunFailure, "", 0, 0, 0);
            base.OnTaskFailed(localizedString);
        }

        protected override void GetIssues(IssuesCollection issues)
        {
            // The literal string "null" counts as an unset name, and both checks always run, so up
            // to two issues are added.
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
        /// Forms the AF prefix of the leftover files and folders that Resume removes.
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
                // InvalidateIssues runs here and again in the StubIndex setter that the next line
                // calls.
                this.InvalidateIssues();
                this.StubIndex = Task2.INVALID_STUB_INDEX;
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

        protected override void Unload()
        {
            // Detaches the handler so that an unloaded task is not called back by a later status.
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskStatus.OnVDChanged -= this.TaskStatus_OnVDChanged;
        }

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskStatus.OnVDChanged -= this.TaskStatus_OnVDChanged;
            // Position 0 asks the AutoSpot run to stop. Because the handler was detached first,
            // the ending status is not taken as a result.
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskControl.RequestedPos = 0u;
        }

        protected override void Pause()
        {
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskStatus.OnVDChanged -= this.TaskStatus_OnVDChanged;
            // Pause does the same as Stop: the run is halted and no later status reaches this
            // task.
            RAFAPlugin.TaskVDTree.LocalDevices.AutoSpot.TaskControl.RequestedPos = 0u;
        }

        protected override void Resume(object data = null)
        {
            // The same clean-up as in AutoGunAlignTask.Resume, but with the AF prefix. With ID 4,
            // AF4.log is deleted while AF4.tif stays, and no AutoSpot run is requested here.
            string path = $"{RAFAPlugin.CurrentAnalysisDirectory}\\Auto";
            if (System.IO.Directory.Exists(path))
            {
                string[] files = System.IO.Directory.GetFiles(path);
                foreach (string file in files)
                {
                    if (System.IO.Path.GetExtension(file) != ".tif" && System.IO.Path.GetExtension(file) != ".bmp")
                    {
                        if (System.IO.Path.GetFileName(file).StartsWith(string.Format("AF{0}", ID)))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }
                string[] directories = System.IO.Directory.GetDirectories(path);
                foreach (string directory in directories)
                {
                    // Only this task's subfolders of Auto (named like its files) are removed.
                    if (System.IO.Path.GetFileName(directory).StartsWith(string.Format("AF{0}", ID)))
                        System.IO.Directory.Delete(directory, recursive: true);
                }
            }
        }

        protected override bool Start()
        {
            // Same lookup as in AutoGunAlignTask and it fails the same way on a bad name or index.
            Utils.SetStagePoint(base.Plugin, RAFAStage[StubName][(int)StubIndex], StageStopped);
            // Returning true only means the move was requested; the result arrives later through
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
