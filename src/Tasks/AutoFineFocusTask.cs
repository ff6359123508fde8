/*
 * Moves the stage over the fields of the selected stub, starting near its middle. On each field it
 * thresholds the scan to search for a particle. At the first field where a particle fits a zoom
 * box, it runs a fine autofocus on that zoomed view and returns the result. Start creates the
 * cancellation source and passes Execute to RunTask, and Stop and Unload cancel that source to
 * abort the particle search and the focus. A failed stage move ends the task at once. The task
 * fails only after every field is searched with no particle found. Setting changes raise property
 * notifications, and stub-related changes re-run GetIssues.
 */
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.VirtualTasks;
using Microsoft.Extensions.Logging;
using RAFA.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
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
    [SupportedMicroscope(SEMModelType.Phenom)]
    [SupportedMicroscope(SEMModelType.Quattro)]
    [SupportedMicroscope(SEMModelType.Helios)]
    public sealed class AutoFineFocusTask : Task2, ITask, ICanUseAnalysisStub
    {
        /// <summary>
        /// Default magnification, applied to the microscope before the search and also used to size
        /// the stage fields in CreateStageFields.
        /// </summary>
        private float _searchMagnification = 100;
        /// <summary>
        /// Default threshold, passed as both threshold arguments of the particle search and used to
        /// binarise the saved images.
        /// </summary>
        private Threshold searchThreshold = new Threshold(128, 255);

        #region Task2 properties
        private bool stopOnFailure = true;
        private int timeOutValue = 15;
        private TaskStyle style = TaskStyle.TimedActive;
        private string stubName = "";
        /// <summary>
        /// Starts at the invalid index and is reset to it whenever StubName changes; UseStubIndex
        /// is always false here and GetIssues never checks it.
        /// </summary>
        private uint stubIndex = INVALID_STUB_INDEX;
        private bool useNextStub = false;
        private bool _saveImages = false;
        #endregion

        public static string Name = Resources.AutoFineFocusTask_Name;
        public static TaskCategory Category = TaskCategory.Automated;
        public static new Boolean IsEnabled = true;
        public ThermoScientific.Localization.LocalizedString LocalizedName { get { return Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_Name)); } }
        /// <summary>
        /// Read from the plugin on every access; PrepareStageFields indexes it by StubName.
        /// </summary>
        private StgFile RAFAStage => Plugin.StageFile;
        /// <summary>
        /// Used three ways: as the pixel width and height of the zoom box, as the scan resolution
        /// set while focusing, and as the search dimension when the stage fields are built.
        /// </summary>
        private const int ZOOMBOX_RESOLUTION = 256;

        #region Task Settings
        [PropertyData] public float SearchMagnification { get { return _searchMagnification; } set { _searchMagnification = value; OnPropertyChanged($"{nameof(SearchMagnification)}"); } }

        /// <summary>
        /// Besides its own change, notifies UseStub and UseStubIndex because they derive from it,
        /// and invalidates issues because GetIssues checks the stub name only when this is false.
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

        /// <summary>
        /// Derived values with no backing field; UseStubIndex is fixed false, so the index is never
        /// part of this task's settings.
        /// </summary>
        public bool UseStub => !UseNextStub;
        public bool UseStubIndex => false;


        [PropertyData] public bool SaveImages { get => _saveImages; set { _saveImages = value; OnPropertyChanged(nameof(SaveImages)); } }

        [PropertyData]
        public ThermoScientific.Image.Threshold SearchThreshold { get => searchThreshold; set { searchThreshold = value ?? throw new Exception("Null"); OnPropertyChanged($"{nameof(SearchThreshold)}"); } }
        #endregion

        public int ID { get { return id; } set { id = value; OnPropertyChanged("ID"); } }
        private int id;

        public int Progress { get { return progress; } set { progress = value; OnPropertyChanged("Progress"); } }
        private int progress;

        [PropertyData]
        public bool StopOnFailure { get { return stopOnFailure; } set { stopOnFailure = value; OnPropertyChanged("StopOnFailure"); } }

        [PropertyData]
        public int TimeOutValue { get { return timeOutValue; } set { timeOutValue = value; OnPropertyChanged("TimeOutValue"); } }

        public TaskStyle Style { get { return style; } set { style = value; OnPropertyChanged("Style"); } }

        /// <summary>
        /// Assigning a stub also resets StubIndex to the invalid value, which raises its own change
        /// and issue invalidation, so an index chosen for one stub never carries over to another.
        /// </summary>
        [PropertyData]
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

        /// <summary>
        /// Both flags are fixed false and their setters discard the value.
        /// </summary>
        public bool IsQC { get { return false; } set { } }
        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        /// <summary>
        /// Returns the settings control bound to this task; the parent argument is not used.
        /// </summary>
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new AutoFineFocusTaskGUI(this);
        }

        /// <summary>
        /// Visits fields in the middle-out order from PrepareStageFields. Only the first field
        /// yielding a particle box is focused, and its focus result is returned, success or not, so
        /// later fields are not tried after a failed focus.
        /// </summary>
        private async Task<TaskFinished> Execute()
        {
            // Logs the working distance before focusing so it can be compared with the distance
            // reported by RunFocus on success.
            RecordMessage(LogLevel.Information, "AutoFocus", new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_StartingAutoFocusAt)), RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
            // Set once before the loop; ZoomTo changes only the scan zoom and CancelZoom returns
            // it to 1, so every field is searched at this magnification.
            await RAFAPlugin.VDTree.LocalDevices.Magnification.SetValue(SearchMagnification);
            var fieldsToAutoFine = PrepareStageFields();
            foreach (var stageField in fieldsToAutoFine)
            {
                // Field indexes are zero-based, so one is added for the logged field number.
                RecordMessage(LogLevel.Information, "Fine auto focus", new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_MovingToStageFieldNo)), stageField.Index + 1));
                // A field that cannot be reached fails the whole task instead of skipping to the
                // next field.
                if (await Utils.MoveStageTo(Plugin, stageField.StageFieldCenterPoint) != StageMoveResult.Succeeded)
                    return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.Task_FailedToReachStagePoint)));
                // Records the unzoomed field before searching; does nothing unless SaveImages is
                // set.
                await SaveCurrentImage();
                RecordMessage(LogLevel.Information, "Fine auto focus", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_SearchingForParticle)));

                ZoomboxSetting? particleBox;
                // Centres a 256-pixel box on the particle, sized to twice its larger side. For a
                // particle at PositionX 300 with SizeX 40 and SizeY 20, the X start is 300 + 20 -
                // 128 = 192 and the size passed is 2 * 40 = 80. A null box is skipped, and if the
                // search ends without a non-null box the result is null.
                using (var particleSearch = new ParticleSearchAFA(this.Plugin, this.SearchThreshold, this.SearchThreshold))
                {
                    // The first particle found that a zoom box twice its size fits around is focused on.
                    particleBox = await particleSearch.Execute(_cancellation.Token)
                        .Select(p => ZoomboxSetting.CalculateZoombox(p.PositionX + p.SizeX / 2 - ZOOMBOX_RESOLUTION / 2, p.PositionY + p.SizeY / 2 - ZOOMBOX_RESOLUTION / 2, 2 * Math.Max(p.SizeX, p.SizeY), ZOOMBOX_RESOLUTION, ZOOMBOX_RESOLUTION))
                        .FirstOrDefaultAsync(box => box != null);
                    // Awaited inside the using block so the search has stopped before it is
                    // disposed and before the scan resolution and zoom are changed below.
                    await particleSearch.EnsureStopped();
                }
                // Null means no particle gave a usable box on this field, so the loop logs that
                // and moves to the next field.
                if (particleBox != null)
                {
                    // The scan is set to 256 by 256 first so the box offsets, computed for that
                    // size, match the scan; CancelZoom later reads this resolution to recentre.
                    await SetResolution(ZOOMBOX_RESOLUTION);
                    await ZoomTo(particleBox.Value);
                    RecordMessage(LogLevel.Information, "Fine auto focus", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_ParticleFoundFocusingOnIt)));
                    await SaveCurrentImage();
                    var autofocusResult = await RunFocus();
                    // Zoom is cancelled whatever the focus outcome, after RunFocus has already
                    // saved the zoomed image.
                    await CancelZoom();
                    await SaveCurrentImage();
                    return autofocusResult;
                }
                RecordMessage(LogLevel.Information, "Fine auto focus", Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_NoParticleFound)));
            }
            // Reached only after every field was reached and searched without a usable particle
            // box.
            return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_ScannedAllStageFieldsInStubAndDidNotFindAnythingToFocusOn)));
        }
        /// <summary>
        /// Builds the stub's fields, then reorders them with a counter that begins in the middle of
        /// the stub, so the search starts near the stub centre and works outward.
        /// </summary>
        private IEnumerable<StageField> PrepareStageFields()
        {
            var stub = RAFAStage[StubName];
            var stageFields = CreateStageFields(stub);
            var fieldCounter = StageFieldHelper.CreateFieldCounterStartingInTheMiddle(stub, stageFields);
            return stageFields.Reorder(fieldCounter.AsEnumeration());
        }

        /// <summary>
        /// Does nothing unless SaveImages is set. Otherwise it requests a fresh image and saves it
        /// twice under the task ID: once as acquired and once thresholded with SearchThreshold,
        /// showing what the particle search sees.
        /// </summary>
        private async System.Threading.Tasks.Task SaveCurrentImage()
        {
            if (!SaveImages)
                return;
            var gb = await RequestImage();
            RAFAPlugin.SaveTaskBitmapImageAsTif(ID, gb);
            var binarised = gb.ThresholdImage(SearchThreshold);
            RAFAPlugin.SaveTaskBitmapImageAsTif(ID, binarised);
        }

        /// <summary>
        /// Horizontal and vertical dimensions get the same value, so the scan is square; CancelZoom
        /// relies on this when it uses the horizontal dimension for both offsets.
        /// </summary>
        private async System.Threading.Tasks.Task SetResolution(uint resolution)
        {
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelDim.SetPosition(resolution);
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.VPixelDim.SetPosition(resolution);
        }

        /// <summary>
        /// Logs the zoom and offsets, then applies the zoom before the two pixel offsets.
        /// </summary>
        private async System.Threading.Tasks.Task ZoomTo(ZoomboxSetting setting)
        {
            RecordMessage(LogLevel.Information, "Zoombox", new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_SettingZoomboxToZoom)), setting.Zoom, setting.OffsetX, setting.OffsetY));
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.Zoom.SetValue(setting.Zoom);
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelOffset.SetPosition(setting.OffsetX);
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.VPixelOffset.SetPosition(setting.OffsetY);
        }

        /// <summary>
        /// Returns zoom to 1 and sets both offsets to half the current horizontal dimension; with
        /// the 256-pixel scan set earlier both become 128, which centres the scan.
        /// </summary>
        private async System.Threading.Tasks.Task CancelZoom()
        {
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.Zoom.SetValue(1);
            var resolution = RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelDim.Position;
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelOffset.SetPosition(resolution / 2);
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.VPixelOffset.SetPosition(resolution / 2);
        }

        /// <summary>
        /// Runs the fine autofocus with the task's cancellation token and maps its result to a task
        /// outcome. Success reports the new working distance; any value other than Success,
        /// NotEnoughSignal and Failure gets the unknown-failure message.
        /// </summary>
        private async Task<TaskFinished> RunFocus()
        {
            var focusResult = await new PerformAutoFocus(AutoFocusType.SearchingFine, RAFAPlugin.TaskVDTree).Execute(_cancellation.Token);
            // Saved before CancelZoom, so the image shows the focused, still-zoomed view.
            await SaveCurrentImage();
            if (focusResult == AutoFocusResult.Success)
                return TaskFinished.Success(new LocalizedString(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_AutofocusSucceededAt)), RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
            else if (focusResult == AutoFocusResult.NotEnoughSignal)
                return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_CouldNotObtainGoodEnoughSignal)));
            else if (focusResult == AutoFocusResult.Failure)
                return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_DidNotDetectAnythingToFocusOn)));
            return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.AutoFineFocusTask_UnknownFailureInAutoFocusAlgorithm)));
        }
        /// <summary>
        /// Fields are sized for the search magnification with a 256-pixel search dimension; the
        /// other arguments are passed as they stand.
        /// </summary>
        private List<StageField> CreateStageFields(Stub stub)
        {

            var searchDimensions = ZOOMBOX_RESOLUTION;
            return StageFields.CreateRAFAStageFields(RAFAPlugin.TaskVDTree, stub, true, SearchMagnification, 0, searchDimensions).ToList();
        }

        /// <summary>
        /// Only when UseNextStub is false does it report a missing stub, treating null, empty and
        /// the literal text "null" as no selection.
        /// </summary>
        protected override void GetIssues(Task.IssuesCollection issues)
        {
            if (!UseNextStub)
            {
                if (string.IsNullOrEmpty(StubName) || StubName == "null")
                {
                    issues.Add(Resources.Task_IssueStubNotSelected);
                }
            }

        }

        /// <summary>
        /// Null-conditional because the source exists only after Start has run.
        /// </summary>
        protected override void Unload()
        {
            _cancellation?.Cancel();
        }

        protected override void StatusReport()
        {

        }

        /// <summary>
        /// Cancels any stage movement and the token, aborting the running search or focus.
        /// </summary>
        protected override void Stop()
        {
            Utils.CancelCurrentMovement();
            _cancellation?.Cancel();
        }

        /// <summary>
        /// Only cancels stage movement; the token is left alone, so a search or focus already
        /// running is not cancelled by Pause.
        /// </summary>
        protected override void Pause()
        {
            Utils.CancelCurrentMovement();
        }

        /// <summary>
        /// Clears earlier output for this task from the Auto folder in the current analysis
        /// directory. Files whose names start with "AST" plus the ID are deleted unless they are
        /// .tif or .bmp, and subfolders with that prefix are deleted with their contents.
        /// </summary>
        protected override void Resume(object data = null)
        {


            var savePath = string.Format("{0}\\Auto", RAFAPlugin.CurrentAnalysisDirectory);
            if (System.IO.Directory.Exists(savePath))
            {
                var currentFiles = System.IO.Directory.GetFiles(savePath);
                foreach (var file in currentFiles)
                {
                    var ext = System.IO.Path.GetExtension(file);
                    if (ext != ".tif" && ext != ".bmp")
                    {
                        var filePrefix = string.Format("AST{0}", ID);
                        if (System.IO.Path.GetFileName(file).StartsWith(filePrefix))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }
                var directories = System.IO.Directory.GetDirectories(savePath);
                foreach (var directory in directories)
                {
                    if (System.IO.Path.GetFileName(directory).StartsWith(string.Format("AST{0}", ID)))
                        System.IO.Directory.Delete(directory, true);
                }
            }
        }
        /// <summary>
        /// Null until the first Start; replaced on every Start.
        /// </summary>
        CancellationTokenSource _cancellation;
        /// <summary>
        /// The source is created before RunTask so Execute and its callees read a live token; the
        /// method always reports that it started.
        /// </summary>
        protected override bool Start()
        {
            _cancellation = new CancellationTokenSource();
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
