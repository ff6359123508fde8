/*
 * Runs a magnified fine autofocus with edge check on a stub. It works either at one selected stage
 * point or across the stub's fields, starting in the middle and stopping at the first success.
 * Execute picks the mode from UseNextStub, and both paths go through RunFocusOnField. That method
 * moves the stage, focuses, resets scan settings and optionally saves an image. It yields a result
 * only for a failed move or a successful focus, so the field loop carries on past focus failures.
 * Start creates a fresh cancellation source, Stop, Pause and Unload cancel it, and Dispose
 * releases it.
 */
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.VirtualTasks;
using Microsoft.Extensions.Logging;
using RAFA.Properties;
using System;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Controls;
using ThermoScientific.AFA.Enums;
using ThermoScientific.File.Stage;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using ThermoScientific.Utils.Option;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.Apreo)]
    [SupportedMicroscope(SEMModelType.Phenom)]
    [SupportedMicroscope(SEMModelType.Quattro)]
    [SupportedMicroscope(SEMModelType.Helios)]
    public class AutoStigmateTask : Task2, ITask, ICanUseAnalysisStub, IDisposable
    {
        /// <summary>
        /// Default magnification, inside the range set by MinMag and MaxMag.
        /// </summary>
        private float mag = 500;
        public const float MaxMag = 3000F;
        public const float MinMag = 250F;

        #region Task2 properties
        private bool stopOnFailure = true;
        private int timeOutValue = 15;
        private TaskStyle style = TaskStyle.TimedActive;
        private string stubName = "";
        private uint stubIndex = INVALID_STUB_INDEX;
        private bool useNextStub = false;
        private bool saveStageImage = false;
        #endregion

        public static string Name = Resources.AutoStigmateTask_Name;
        public static new TaskCategory Category = TaskCategory.Automated;
        public static new bool IsEnabled = true;
        public ThermoScientific.Localization.LocalizedString LocalizedName { get { return Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_Name)); } }
        private StgFile RAFAStage => Plugin.StageFile;

        #region Task Settings

        /// <summary>
        /// The setter clamps to the allowed range before notifying: 100 becomes 250, 5000 becomes
        /// 3000 and 1200 is kept, so RunFocusOnField always focuses within range.
        /// </summary>
        [PropertyData]
        public float Mag
        {
            get { return mag; }
            set
            {
                mag = value;
                if (mag < MinMag)
                    mag = MinMag;
                else if (mag > MaxMag)
                    mag = MaxMag;
                OnPropertyChanged("Mag");
            }
        }

        /// <summary>
        /// Notifies the two derived flags and re-runs GetIssues, whose checks apply only when this
        /// is false.
        /// </summary>
        [PropertyData]
        public bool UseNextStub
        {
            get { return useNextStub; }
            set
            {
                useNextStub = value;
                OnPropertyChanged($"{nameof(UseNextStub)}");
                OnPropertyChanged($"{nameof(UseStub)}");
                OnPropertyChanged($"{nameof(UseStubIndex)}");
                InvalidateIssues();
            }
        }

        public bool UseStub => !UseNextStub;
        /// <summary>
        /// The index is offered exactly when a single point is focused, because
        /// PerformPointAutoFocus reads StubIndex.
        /// </summary>
        public bool UseStubIndex => !UseNextStub;

        /// <summary>
        /// When set, RunFocusOnField saves an image tagged as a stage image after each focus
        /// attempt.
        /// </summary>
        [PropertyData]
        public bool SaveStageImage { get => saveStageImage; set { saveStageImage = value; OnPropertyChanged(nameof(SaveStageImage)); } }



        #endregion

        /// <summary>
        /// Returns the settings control bound to this task; the parent argument is not used.
        /// </summary>
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new AutoFocusTaskGUI(this);
        }

        private bool _disposed = false;
        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. The cancellation source is disposed on
        /// both paths, and finalization is suppressed only when called with true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _cancellation?.Dispose();
            _disposed = true;
            if (disposing)
                GC.SuppressFinalize(this);

        }
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Logs the starting working distance, looks up the stub by name and picks the mode: the
        /// selected point when UseNextStub is false, otherwise a field search.
        /// </summary>
        private async Task<TaskFinished> Execute()
        {
            RecordMessage(LogLevel.Information, "AutoFocus", new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_StartingAutoFocusAt)), RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
            var stub = RAFAStage[StubName];
            if (!UseNextStub)
            {
                // StubIndex is cast to int for indexing; GetIssues reports the invalid index in
                // this mode.
                var stagePoint = stub[(int)StubIndex];
                return await PerformPointAutoFocus(stagePoint);
            }
            else
            {
                return await PerformFieldAutoFocus(stub);
            }
        }

        /// <summary>
        /// The stub index itself is used as the logged number, without the +1 the field path adds.
        /// If RunFocusOnField yields no result, a generic could-not-focus failure is returned.
        /// </summary>
        private async Task<TaskFinished> PerformPointAutoFocus(StagePoint stagePoint)
        {
            var stagePointIndex = (int)StubIndex;
            var finished = await RunFocusOnField(stagePointIndex, stagePoint);
            if (finished.HasValue)
                return finished.Value;
            return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.Task_CouldNotFocusOnGivenPoint)));
        }

        /// <summary>
        /// Builds fields at Mag with a 512-pixel search dimension and starts from the counter's
        /// middle field. The loop repeats while CalculateNextField returns false, so a true return
        /// ends the search.
        /// </summary>
        private async Task<TaskFinished> PerformFieldAutoFocus(ThermoScientific.File.Stage.Stub stub)
        {
            var searchDimensions = 512;
            var stageFieldsEnumeration = StageFields.CreateRAFAStageFields(RAFAPlugin.TaskVDTree, stub, true, Mag, 0, searchDimensions);
            var stageFields = stageFieldsEnumeration.ToList();
            var fieldCounter = StageFieldHelper.CreateFieldCounterStartingInTheMiddle(stub, stageFields);
            Option<TaskFinished> result;
            do
            {
                var stagePoint = stageFields[fieldCounter.stageFieldIndex].StageFieldCenterPoint;
                // One-based number for log messages; the zero-based index above selects the field.
                var stagePointIndex = fieldCounter.stageFieldIndex + 1;
                result = await RunFocusOnField(stagePointIndex, stagePoint);
                if (result.HasValue)
                    return result.Value;
            } while (!fieldCounter.CalculateNextField());
            // Logged as well as returned, so the run log records why the search ended.
            var description = Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_ScannedAllStageFieldsInStubAndDidNotFindAnythingToFocusOn));
            RecordMessage(LogLevel.Information, "Fine auto focus", description);
            return TaskFinished.Failed(description);
        }

        /// <summary>
        /// A failed stage move returns a failure, ending both modes. A successful focus returns
        /// success with the field number and working distance. Any other focus result is logged as
        /// a warning and gives None, so the caller tries the next field.
        /// </summary>
        private async Task<Option<TaskFinished>> RunFocusOnField(int stagePointIndex, StagePoint stagePoint)
        {
            RecordMessage(LogLevel.Information, "Fine auto focus", new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_MovingToStageFieldNo)), stagePointIndex));
            if (await Utils.MoveStageTo(Plugin, stagePoint) != StageMoveResult.Succeeded)
                return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.Task_FailedToReachStagePoint)));
            // Uses the clamped magnification and the task's token, so Stop, Pause and Unload can
            // abort the focus.
            var focusResult = await new PerformMagnifiedAutoFocus(mag, AutoFocusType.SearchingFineWithEdgeCheck, RAFAPlugin.TaskVDTree).Execute(_cancellation.Token);
            // Scan settings are reset whatever the result, before the optional image, so the next
            // field starts from the reset settings.
            RAFAPlugin.ResetScanningSettings(RAFAPlugin.TaskVDTree);
            if (SaveStageImage)
                await RequestStageImage();
            if (focusResult == AutoFocusResult.Success)
            {
                RecordMessage(LogLevel.Information, "Fine auto focus", new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_SuccededInStageField)), stagePointIndex));
                return TaskFinished.Success(new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_SucceededInStageFieldAfterTakingAnImageAt)), stagePointIndex, RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
            }
            else if (focusResult == AutoFocusResult.NotEnoughSignal)
            {
                RecordMessage(LogLevel.Warning, "Fine auto focus", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_CouldNotObtainGoodEnoughSignal)));
            }
            else if (focusResult == AutoFocusResult.Failure)
            {
                RecordMessage(LogLevel.Warning, "Fine auto focus", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_DidNotDetectAnythingToFocusOn)));
            }
            else
            {
                RecordMessage(LogLevel.Warning, "Fine auto focus", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoStigmateTask_UnknownFailureInAutoStigmateAlgorithm)));
            }
            return Option<TaskFinished>.None;
        }

        /// <summary>
        /// Requests a fresh image and saves it under the task ID as a stage image.
        /// </summary>
        private async System.Threading.Tasks.Task RequestStageImage()
        {
            var gb = await RequestImage();
            RAFAPlugin.SaveTaskBitmapImageAsTif(ID, gb, ThermoScientific.Utils.Utils.ImageTypes.Stage);
        }

        /// <summary>
        /// In single-point mode both a stub name (not null, empty or "null") and a valid index are
        /// required; with UseNextStub nothing is checked.
        /// </summary>
        protected override void GetIssues(Task.IssuesCollection issues)
        {
            if (!UseNextStub)
            {
                if (StubName == null || StubName == "" || StubName == "null")
                {
                    issues.Add(Resources.Task_IssueStubNotSelected);
                }
                if (StubIndex == INVALID_STUB_INDEX)
                {
                    issues.Add(Resources.Task_IssueStagePointNotSelected);
                }
            }
        }


        public int ID { get { return id; } set { id = value; OnPropertyChanged("ID"); } }
        private int id;

        public int Progress { get { return progress; } set { progress = value; OnPropertyChanged("Progress"); } }
        private int progress;

        [PropertyData]
        public bool StopOnFailure { get { return stopOnFailure; } set { stopOnFailure = value; OnPropertyChanged("StopOnFailure"); } }

        [PropertyData]
        public int TimeOutValue { get { return timeOutValue; } set { timeOutValue = value; OnPropertyChanged("TimeOutValue"); } }

        public TaskStyle Style { get { return style; } set { style = value; OnPropertyChanged("Style"); } }

        [PropertyData]
        public string StubName
        {
            get { return stubName; }
            set
            {
                stubName = value;
                OnPropertyChanged("StubName");
                InvalidateIssues();
                // Resetting the index also raises its change and invalidates issues, so a new stub
                // needs a new point selection.
                StubIndex = INVALID_STUB_INDEX;
            }
        }

        [PropertyData]
        public uint StubIndex
        {
            get { return stubIndex; }
            set
            {
                stubIndex = value;
                OnPropertyChanged("StubIndex");
                InvalidateIssues();
            }
        }

        public bool IsQC { get { return false; } set { } }
        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        /// <summary>
        /// Null-conditional because the source exists only after Start.
        /// </summary>
        protected override void Unload()
        {
            _cancellation?.Cancel();
        }

        protected override void StatusReport()
        {

        }

        /// <summary>
        /// Cancels stage movement and the token, aborting the current move or focus.
        /// </summary>
        protected override void Stop()
        {
            Utils.CancelCurrentMovement();
            _cancellation?.Cancel();
        }

        /// <summary>
        /// Unlike Stop it is not null-conditional, so it assumes Start has run. It cancels the
        /// token as well as the movement, so a running focus is aborted.
        /// </summary>
        protected override void Pause()
        {
            Utils.CancelCurrentMovement();
            _cancellation.Cancel();
        }

        /// <summary>
        /// Does nothing; the token cancelled by Pause stays cancelled until the next Start creates
        /// a new one.
        /// </summary>
        protected override void Resume(object data = null)
        {

        }

        System.Threading.CancellationTokenSource _cancellation;
        /// <summary>
        /// The previous source is disposed before being replaced, so repeated starts do not leave
        /// old sources undisposed.
        /// </summary>
        protected override bool Start()
        {
            _cancellation?.Dispose();
            _cancellation = new System.Threading.CancellationTokenSource();
            RunTask(Execute);
            return true;
        }

        protected override void Load()
        {
        }

        /// <summary>
        /// Does nothing in this task.
        /// </summary>
        public void Wipe(object data = null)
        {
        }
    }
}
