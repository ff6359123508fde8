/*
 * Runs a coarse autofocus at a clamped magnification, either on one chosen stage point of a stub
 * or by searching the stub's fields from the middle outward until one of them focuses. Start
 * creates a fresh cancellation source and hands Execute to RunTask. Execute records the starting
 * working-distance position, then takes the point path or the field path depending on UseNextStub.
 * Both paths end in RunAutoFocus, which makes at most two focus passes when the working-distance
 * aid is on and restores the starting position on failure. Stop, Pause and Unload cancel the
 * shared source, so a focus pass that is running ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Internal.VirtualTasks;
using Microsoft.Extensions.Logging;


using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

using RAFA.Properties;
using ThermoScientific.Image;
using ThermoScientific.Utils;
using ThermoScientific.EDS;
using TaskStatus = ThermoScientific.RAFA.Enums.TaskStatus;
using ThermoScientific.AFA.Enums;
using ThermoScientific.AFA;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.S_PHENOM_Pro)]
    [SupportedMicroscope(SEMModelType.S_TEN_0)]
    [SupportedMicroscope(SEMModelType.S_TEN_1)]
    [SupportedMicroscope(SEMModelType.S_TEN_2)]
    public class AutoFocusTask : Task2, ITask, ITaskStatus, ITaskControl, ICanUseAnalysisStub, IDisposable
    {
        /// <summary>
        /// Bounds for the Mag setter, which clamps into [MinMag, MaxMag]. For example, 2000 becomes
        /// 1000 and 100 becomes 150.
        /// </summary>
        public const float MaxMag = 1000;
        public const float MinMag = 150;
        private float mag = 200;
        /// <summary>
        /// Working-distance engine position captured at the start of Execute. RunAutoFocus writes
        /// it back as the requested position on each failure, so a failed focus returns the optics
        /// to where the run began.
        /// </summary>
        private uint startingWDPos;
        /// <summary>
        /// Bounds for the WDAidValue setter; for example, 30 is stored as 25 and 5 as 10.
        /// RunAutoFocus accepts a focused working distance within ±3 of the clamped value.
        /// </summary>
        public const float MaxWDAid = 25;
        public const float MinWDAid = 10;
        private float wDAidValue = 22;
        private bool useWDAid;
        private bool useNextStub;
        private bool saveStageImage;
        private bool _disposed;
        /// <summary>
        /// Set after one out-of-window retry of the focus on a point or field.
        /// </summary>
        private bool bFailedOnceFlag;

        public AutoFocusTask()
        { }

        public static string Name = RAFA.Properties.Resources.AutoFocusTask_Name;

        public static TaskCategory Category = TaskCategory.Automated;

        public static bool IsEnabled = true;

        public ThermoScientific.Localization.LocalizedString LocalizedName => RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoFocusTask_Name");

        private ThermoScientific.File.Stage.StgFile RAFAStage => Plugin.StageFile;

        [PropertyData()]
        public float Mag
        {
            get { return mag; }
            set
            {
                // The value is stored first, then clamped, and only then announced, so listeners
                // never see an out-of-range magnification.
                mag = value;
                if (mag < MinMag)
                    mag = MinMag;
                else if (mag > MaxMag)
                    mag = MaxMag;
                OnPropertyChanged("Mag");
            }
        }

        [PropertyData()]
        public bool UseWDAid
        {
            get { return useWDAid; }
            set
            {
                useWDAid = value;
                OnPropertyChanged("UseWDAid");
            }
        }

        [PropertyData()]
        public float WDAidValue
        {
            get { return wDAidValue; }
            set
            {
                wDAidValue = value;
                if (wDAidValue < MinWDAid)
                    wDAidValue = MinWDAid;
                else if (wDAidValue > MaxWDAid)
                    wDAidValue = MaxWDAid;
                OnPropertyChanged("WDAidValue");
            }
        }

        [PropertyData()]
        public bool UseNextStub
        {
            get => useNextStub;
            set
            {
                useNextStub = value;
                OnPropertyChanged(nameof(UseNextStub));
                // UseStub and UseStubIndex are derived from UseNextStub and have no setters, so
                // their change notices must be raised here. InvalidateIssues is needed because
                // GetIssues checks the stub only when UseNextStub is false.
                OnPropertyChanged(nameof(UseStub));
                OnPropertyChanged(nameof(UseStubIndex));
                InvalidateIssues();
            }
        }

        public bool UseStub => !UseNextStub;

        public bool UseStubIndex => !UseNextStub;

        [PropertyData()]
        public bool SaveStageImage
        {
            get => saveStageImage;
            set
            {
                saveStageImage = value;
                OnPropertyChanged(nameof(SaveStageImage));
            }
        }

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new CoarseAutoFocusTaskGUI(this);
        }

        /// <summary>
        /// Only the cancellation source is released. The _disposed guard makes a second call a
        /// no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            _cancellation?.Dispose();
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private async Task<TaskFinished> Execute()
        {
            RecordMessage(LogLevel.Information, "AutoFocus", new LocalizedString("{0} : {1}", RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoFocusTask_StartingAutoFocusAt"), RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
            // Read before any focusing, so both failure paths in RunAutoFocus can restore it.
            startingWDPos = RAFAPlugin.VDTree.VirtualSEM.Imaging.Optics.WorkingDistance.EnginePos;
            // The stub is looked up by name. When UseNextStub is false, StubIndex picks one point
            // of that stub; a null point is handled by PerformPointAutoFocus.
            var stub = RAFAStage[StubName];

            if (!UseNextStub)
            {
                return await PerformPointAutoFocus(stub[(int)StubIndex]);
            }
            else
            {
                return await PerformFieldAutoFocus(stub);
            }

        }

        /// <summary>
        /// Perform auto focus on this StagePoint.
        /// </summary>
        private async Task<TaskFinished> PerformPointAutoFocus(ThermoScientific.File.Stage.StagePoint stagePoint)
        {
            // With no stage point, the focus runs wherever the stage already is instead of failing
            // the task.
            if (stagePoint == null)
            {
                RecordMessage(LogLevel.Information, "AutoFocus", RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoFocusTask_NoStagePointDefinedRunningOnCurrentImage"));
                return await RunAutoFocus();
            }

            // Only a Succeeded move goes on to focusing; any other result fails the task without a
            // focus pass.
            if (await Utils.MoveStageTo(Plugin, stagePoint) == StageMoveResult.Succeeded)
            {
                return await RunAutoFocus();
            }

            return TaskFinished.Failed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FailedToReachStagePoint"));
        }

        /// <summary>
        /// Fields are built at the task's magnification and visited in the counter's order,
        /// starting in the middle of the stub. The first field that focuses ends the search with
        /// success, and a failed stage move aborts it. Otherwise the loop stops when
        /// CalculateNextField reports no more fields, or after ten attempts at most.
        /// </summary>
        private async Task<TaskFinished> PerformFieldAutoFocus(ThermoScientific.File.Stage.Stub stub)
        {
            const int tenMoveAttempts = 10;
            IEnumerable<ThermoScientific.File.Stage.StageField> stageFieldCollection = StageFields.CreateRAFAStageFields(RAFAPlugin.TaskVDTree, stub, saveImage: true, (double)Mag, 0, 512 /*workaround - for assertion from scan pix*/);
            // Copied to a list so the counter's stageFieldIndex can index it directly.
            List<ThermoScientific.File.Stage.StageField> stageFields = stageFieldCollection.ToList();
            StageFieldCounter fieldCounter = StageFieldHelper.CreateFieldCounterStartingInTheMiddle(stub, stageFields);
            for (int attempt = 1; attempt <= tenMoveAttempts; ++attempt)
            {
                ThermoScientific.File.Stage.StagePoint point = stageFields[fieldCounter.stageFieldIndex].StageFieldCenterPoint;
                if (await Utils.MoveStageTo(Plugin, point) != StageMoveResult.Succeeded)
                {
                    return TaskFinished.Failed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FailedToReachStagePoint"));
                }

                var autoFocusResult = await RunAutoFocus();
                if (autoFocusResult.Status == TaskFinished.StatusE.Success)
                {
                    return autoFocusResult;
                }
                var noMoreFields = fieldCounter.CalculateNextField();
                if (noMoreFields)
                {
                    break;
                }
            }

            // Reached both when the fields run out and when ten attempts fail, so the same message
            // covers both cases.
            var failReason = RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoStigmateTask_ScannedAllStageFieldsInStubAndDidNotFindAnythingToFocusOn");
            RecordMessage(LogLevel.Information, "Coarse auto focus", failReason);
            return TaskFinished.Failed(failReason);
        }

        private async Task<TaskFinished> RunAutoFocus()
        {
            // The retry flag is reset for each call, so every point or field gets its own retry.
            bFailedOnceFlag = false;
            while (true)
            {
                // A new focus run is made for each pass. It uses the task's cancellation token, so
                // Stop, Pause or Unload can end it.
                AutoFocusResult afResult = await new PerformMagnifiedAutoFocus(Mag, AutoFocusType.Coarse, RAFAPlugin.TaskVDTree).Execute(_cancellation.Token);
                // The scanning settings are reset after every pass, before the optional stage
                // image, so a saved image is taken with these reset settings.
                RAFAPlugin.ResetScanningSettings(RAFAPlugin.TaskVDTree, 256U);
                if (SaveStageImage)
                {
                    await RequestStageImage();
                }
                // Any result other than the default value counts as failure. The working distance
                // is restored and the task fails without a retry.
                if (afResult != default(AutoFocusResult))
                {
                    RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.RequestedPos = startingWDPos;
                    return TaskFinished.Failed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_CouldNotObtainRequiredSignalOnSample"));
                }
                // Without the aid, the first pass that gives the default result is accepted.
                if (!UseWDAid)
                    break;
                float quantity = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.EngineValue.Quantity;
                // Accepts a working distance inside WDAidValue ±3, bounds included. With
                // WDAidValue 22, 19.0 through 25.0 pass, while 25.5 triggers one more focus pass.
                if (!(quantity < WDAidValue - 3f) && !(quantity > WDAidValue + 3f))
                    break;
                // A second out-of-window result restores the starting position and fails with no
                // reason text.
                if (bFailedOnceFlag)
                {
                    RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.RequestedPos = startingWDPos;
                    return TaskFinished.Failed(null);
                }
                bFailedOnceFlag = true;
            }
            return TaskFinished.Success(new LocalizedString(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FinishedProperlyAt"), RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
        }

        /// <summary>
        /// Saved as a TIF image of the stage type, keyed by this task's ID.
        /// </summary>
        private async System.Threading.Tasks.Task RequestStageImage()
        {
            var image = await RequestImage();
            RAFAPlugin.SaveTaskBitmapImageAsTif(ID, image, ThermoScientific.Utils.Utils.ImageTypes.Stage);
        }

        /// <summary>
        /// Checked only for a fixed stub. The literal string "null" counts as no selection, just as
        /// an empty name does, and the INVALID_STUB_INDEX sentinel means no point has been chosen.
        /// </summary>
        protected override void GetIssues(Task.IssuesCollection issues)
        {
            if (!UseNextStub)
            {
                if (String.IsNullOrEmpty(StubName) || StubName == "null")
                {
                    issues.Add(RAFA.Properties.Resources.Task_IssueStubNotSelected);
                }
                if (StubIndex == INVALID_STUB_INDEX)
                {
                    issues.Add(RAFA.Properties.Resources.Task_IssueStagePointNotSelected);
                }
            }
        }

        #region ITaskStatus implementation
        int id = 0;
        /// <summary>
        /// Hides the base ID, and is the ID used when naming saved images.
        /// </summary>
        public new int ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged("ID"); }
        }

        int progress = 0;
        public new int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged("Progress"); }
        }
        #endregion ITaskStatus implementation

        #region Settings
        bool stopOnFailure;
        [PropertyData()]
        public bool StopOnFailure
        {
            get { return stopOnFailure; }
            set { stopOnFailure = value; OnPropertyChanged("StopOnFailure"); }
        }

        int timeOutValue = 5;
        [PropertyData()]
        public int TimeOutValue
        {
            get { return timeOutValue; }
            set { timeOutValue = value; OnPropertyChanged("TimeOutValue"); }
        }
        #endregion Settings

        #region ICanRunByOrder implementation
        private TaskStyle style = TaskStyle.Spot;
        public TaskStyle Style
        {
            get { return style; }
            set { style = value; OnPropertyChanged("Style"); }
        }
        #endregion ICanRunByOrder implementation

        #region ICanUseStub implementation
        /// <summary>
        /// Setting a name resets StubIndex to the invalid sentinel, so a point index from the
        /// previous stub is never carried over. The StubIndex setter also revalidates issues.
        /// </summary>
        string stubName = "";
        [PropertyData()]
        public string StubName
        {
            get { return stubName; }
            set
            {
                stubName = value;
                OnPropertyChanged("StubName");
                InvalidateIssues();
                StubIndex = INVALID_STUB_INDEX;
            }
        }

        uint stubIndex = INVALID_STUB_INDEX;
        [PropertyData()]
        public uint StubIndex
        {
            get { return stubIndex; }
            set { stubIndex = value; OnPropertyChanged("StubIndex"); InvalidateIssues(); }
        }

        /// <summary>
        /// Always false; the setter ignores its value.
        /// </summary>
        public bool IsQC
        {
            get { return false; }
            set { ; }
        }

        public bool IsAnalyzeStagePointTaskBase
        {
            get { return false; }
            set { ; }
        }
        #endregion ICanUseStub implementation

        /// <summary>
        /// Created in Start, disposed before being replaced there and in Dispose, and cancelled by
        /// Stop, Pause and Unload.
        /// </summary>
        CancellationTokenSource _cancellation;

        #region ITaskControl implementation

        protected override void Unload()
        {
            _cancellation?.Cancel();
        }

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
            // Stage movement is cancelled before the token, so a stage move in progress stops as
            // well as the focus pass.
            Utils.CancelCurrentMovement();
            _cancellation?.Cancel();
        }

        protected override void Pause()
        {
            Utils.CancelCurrentMovement();
            _cancellation.Cancel();
        }

        protected override void Resume(object data = null)
        {
        }

        /// <summary>
        /// The old source is disposed before a new one is made. The source must exist before
        /// RunTask, because Execute reads its Token.
        /// </summary>
        protected override bool Start()
        {
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            RunTask(Execute);
            return true;
        }

        protected override void Load()
        {
        }

        public void Wipe(object data = null)
        {
            ; // nothing to do
        }

        #endregion  ITaskControl implementation
    }

    /// <summary>
    /// RunAutoFocus passes Coarse to PerformMagnifiedAutoFocus.
    /// </summary>
    public enum AutoFocusType
    {
        Coarse,
        SearchingFine,
        SearchingFineWithEdgeCheck,
        CoarseWithZAdjustment
    }
    /// <summary>
    /// Stub selection shared by both focus tasks. UseNextStub switches between a named stub with a
    /// point index and a search across the stub's fields.
    /// </summary>
    public interface ICanUseAnalysisStub
    {
        bool UseNextStub { get; set; }
        string StubName { get; set; }
        uint StubIndex { get; set; }
    }
}
