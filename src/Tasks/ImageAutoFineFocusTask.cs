/*
 * Runs an image-based fine focus. It resets zoom, sets the search magnification, orders the stub's
 * fields from the middle outward, and at each field moves the stage and runs a phased focus search
 * around the starting working distance. The search calls back into SetResolution, SetAveraging and
 * SharpnessOfWorkingDistance; the last of these sets a working distance, takes and saves an image,
 * and scores it with CalculateSharpness. The first field that gives a working distance wins, and a
 * run where no field does fails. Control drives the lifecycle, creating the cancellation source on
 * Start, cancelling it on Stop and Unload, and deleting this task's non-image output on Report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Aspex.Algorithms.Focusing;
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using Microsoft.Extensions.Logging;
using ThermoScientific.AFA.DataTypes;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using RAFA.Properties;
using static ThermoScientific.Utils.Utils;
using TaskStatus = ThermoScientific.RAFA.Enums.TaskStatus;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.S_TEN_0)]
    [SupportedMicroscope(SEMModelType.S_TEN_1)]
    [SupportedMicroscope(SEMModelType.S_TEN_2)]
    public sealed class ImageAutoFineFocusTask
        : Task, ITask, ITaskStatus, ITaskControl, ICanUseAnalysisStub, IDisposable
    {

        /// <summary>
        /// Used both to set the microscope magnification and to lay out the stage fields, so fields
        /// match the imaged area.
        /// </summary>
        private float _searchMagnification = 100.0f;
        /// <summary>
        /// Passed with the starting working distance to RunFocus as the span of the search.
        /// </summary>
        private float _focusRange = 2.0f;
        private bool useNextStub;
        private bool _saveImages;
        private bool _disposed;

        public ImageAutoFineFocusTask()
        { }

        public static string Name = RAFA.Properties.Resources.ImageAutoFineFocusTask_Name;

        public static TaskCategory Category = TaskCategory.Automated;

        public static bool IsEnabled = true;

        [PropertyData()]
        public float SearchMagnification
        {
            get => _searchMagnification;
            set
            {
                _searchMagnification = value;
                OnPropertyChanged(nameof(SearchMagnification));
            }
        }

        [PropertyData()]
        public float FocusRange
        {
            get => _focusRange;
            set
            {
                _focusRange = value;
                OnPropertyChanged(nameof(FocusRange));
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
                OnPropertyChanged(nameof(UseStub));
                OnPropertyChanged(nameof(UseStubIndex));
                InvalidateIssues();
            }
        }

        public bool UseStub => !UseNextStub;

        /// <summary>
        /// Always false: this task never uses a point index and covers the whole stub through its
        /// fields.
        /// </summary>
        public bool UseStubIndex => false;

        [PropertyData()]
        public bool SaveImages
        {
            get => _saveImages;
            set
            {
                _saveImages = value;
                OnPropertyChanged(nameof(SaveImages));
            }
        }

        /// <summary>
        /// Releases only the cancellation source. SuppressFinalize is called only when disposing is
        /// true, and the _disposed guard makes repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;
            _cancellation?.Dispose();
            _disposed = true;
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new ImageAutoFineFocusTaskGUI(this);
        }

        public ThermoScientific.Localization.LocalizedString LocalizedName => RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("ImageAutoFineFocusTask_Name");

        /// <summary>
        /// Stops at the first field whose search gives a working distance. A failed stage move
        /// fails the whole task, while a field with no result is skipped.
        /// </summary>
        private async Task<TaskFinished> Execute()
        {
            var vdTree = RAFAPlugin.TaskVDTree;
            RecordMessage(LogLevel.Information, "AutoFocus", new LocalizedString(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoFineFocusTask_StartingAutoFocusAt"), vdTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity));
            // Zoom and magnification are set before PrepareStageFields, which is called afterward.
            await CancelZoom();
            await vdTree.LocalDevices.Magnification.SetValue(SearchMagnification, 1.0);

            IEnumerable<ThermoScientific.File.Stage.StageField> stageFields = PrepareStageFields();

            // Read once before the loop, so every field's search centres on the same starting
            // distance rather than on whatever an earlier field's search left behind.
            float initialWd = vdTree.VirtualSEM.Imaging.Optics.WorkingDistance.Value.Quantity;

            foreach (var stageField in stageFields)
            {
                // Index is shown plus one, so the first field is logged as number 1.
                RecordMessage(LogLevel.Information, "Image fine focus", new LocalizedString(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoFineFocusTask_MovingToStageFieldNo"), stageField.Index + 1));
                if (await Utils.MoveStageTo(Plugin, stageField.StageFieldCenterPoint) != StageMoveResult.Succeeded)
                {
                    return TaskFinished.Failed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FailedToReachStagePoint"));
                }
                RecordMessage(LogLevel.Information, "Image fine focus", RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FinishedMoving"));

                // The scan speed is set to position 8 for each field before its search;
                // SetAveraging may change it during the search.
                await vdTree.VirtualSEM.Imaging.Scanning.ScanSpeed.SetPosition(8u);

                // The initializer routes the search's messages into this task's log under the
                // "Image fine focus" source.
                var finalWd = await new PhasedImageAutoFocus(SetResolution, SetAveraging, SharpnessOfWorkingDistance)
                {
                    RecordMessage = s => RecordMessage(LogLevel.Information, "Image fine focus", s)
                }.RunFocus(initialWd, FocusRange, _cancellation.Token);
                // No result means this field had nothing to focus on; the loop moves on to the
                // next field instead of failing.
                if (!finalWd.HasValue)
                {
                    RecordMessage(LogLevel.Warning, "Image fine focus", RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FieldDidntContainAnythingToFocusOn"));
                    continue;
                }

                // The found distance is applied with a tolerance of 0.001 before the optional
                // image is taken, so the saved image shows the focused result.
                await vdTree.VirtualSEM.Imaging.Optics.WorkingDistance.SetValue(finalWd.Value, 0.001);

                if (SaveImages)
                {
                    GrayscaleBitmap image = await RequestImage();
                    RAFAPlugin.SaveTaskBitmapImageAsTif(ID, image, ImageTypes.Stage);
                }

                // Returning here means later fields are never visited once one field succeeds.
                return TaskFinished.Success(new LocalizedString(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_FinishedWithWorkingDistance"), finalWd));
            }
            return TaskFinished.Failed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("AutoFineFocusTask_ScannedAllStageFieldsInStubAndDidNotFindAnythingToFocusOn"));
        }


        /// <summary>
        /// Sets zoom back to 1 and centres both pixel offsets at half the horizontal pixel
        /// dimension; for example, a dimension of 512 gives offsets of 256.
        /// </summary>
        private static async System.Threading.Tasks.Task CancelZoom()
        {
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.Zoom.SetValue(1.0f);
            uint resolution = RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelDim.Position;
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelOffset.SetPosition(resolution / 2);
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.VPixelOffset.SetPosition(resolution / 2);
        }

        /// <summary>
        /// Each evaluation sets the working distance, takes a stage image, saves it and scores it,
        /// so one search writes one TIF per distance it tests.
        /// </summary>
        private async Task<float> SharpnessOfWorkingDistance(float wd, CancellationToken token)
        {
            await RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Optics.WorkingDistance.SetValue(wd, token);
            GrayscaleBitmap image = await new RafaStageImageRequest(Plugin, false, token).Execute();
            RAFAPlugin.SaveTaskBitmapImageAsTif(ID, image, ImageTypes.Stage);
            return (float)CalculateSharpness(image);
        }

        /// <summary>
        /// Calculating Sharpness according to https://wiki.openstreetmap.org/wiki/Image_sharpness_measure formula.
        /// 
        /// There are 2 main changes from the formula:
        /// 1. Instead of building a 25x25 matrix, we're building a 7x7 matrix - the formula is lacking documentation, and I didn't understand why 25x25 was needed.
        /// 2. Instead of using 0-255 values, we used the actual image values so that a chart in the image will not benefit from the formula (charts are already very sharp by nature, regardless of a focused image)
        /// 
        /// The matrix is a constant value and can be calculated once. We decided to leave it here for the simplicity of this module.
        /// </summary>
        private static double CalculateSharpness(GrayscaleBitmap bitmap)
        {
            // Weights form a symmetric 7×7 grid indexed by offset plus 3, so the offset range
            // -3..3 maps to rows and columns 0..6.
            double[,] matrix =
            {
                {  3.136,  11.750,  26.834,  34.574,  26.834,  11.750,   3.136},
                { 11.750,  43.615,  66.692,  60.581,  66.692,  43.615,  11.750},
                { 26.834,  66.692, -39.953,-191.480, -39.953,  66.692,  26.834},
                { 34.574,  60.581,-191.480,-484.101,-191.480,  60.581,  34.574},
                { 26.834,  66.692, -39.953,-191.480, -39.953,  66.692,  26.834},
                { 11.750,  43.615,  66.692,  60.581,  66.692,  43.615,  11.750},
                {  3.136,  11.750,  26.834,  34.574,  26.834,  11.750,   3.136},
            };

            double sharpness = 0;

            int size = bitmap.Height;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double sum = 0;
                    // These bounds clip the kernel at image edges. At x = 0, the x offsets run
                    // from 0 to 3, and at x = size - 1 they run from -3 to 0, so no pixel outside
                    // the image is read.
                    int matrixStartX = Math.Max(-3, -x);
                    int matrixStartY = Math.Max(-3, -y);
                    int matrixEndX = Math.Min(3, size - x - 1);
                    int matrixEndY = Math.Min(3, size - y - 1);
                    for (int j = matrixStartX; j <= matrixEndX; j++)
                    {
                        for (int i = matrixStartY; i <= matrixEndY; i++)
                        {
                            // j, the x offset, indexes the first dimension. The grid is symmetric,
                            // so swapping the two indices gives the same weight.
                            double weight = matrix[j + 3, i + 3];
                            byte bitmapValue = bitmap.GetColorAt(j + x, i + y);
                            sum += bitmapValue * weight;
                        }
                    }
                    // The absolute value is taken, so strong negative and positive responses both
                    // raise the score; a flat neighbourhood adds little.
                    sharpness += Math.Abs(sum);
                }
            }
            return sharpness;
        }

        /// <summary>
        /// Reorder uses the counter's enumeration, so iteration starts at the middle field and
        /// follows the counter's order.
        /// </summary>
        private IEnumerable<ThermoScientific.File.Stage.StageField> PrepareStageFields()
        {
            ThermoScientific.File.Stage.Stub stub = RAFAStage[StubName];
            List<ThermoScientific.File.Stage.StageField> stageFields = CreateStageFields(stub);
            StageFieldCounter stageFieldCounter = StageFieldHelper.CreateFieldCounterStartingInTheMiddle(stub, stageFields);
            return stageFields.Reorder(stageFieldCounter.AsEnumeration());
        }

        private ThermoScientific.File.Stage.StgFile RAFAStage => Plugin.StageFile;

        /// <summary>
        /// Both axes get the same value, so the search always scans a square image.
        /// </summary>
        private static async System.Threading.Tasks.Task SetResolution(uint resolution)
        {
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelDim.SetPosition(resolution);
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.VPixelDim.SetPosition(resolution);
        }

        /// <summary>
        /// The averaging count is passed straight through as the scan speed value.
        /// </summary>
        private static async System.Threading.Tasks.Task SetAveraging(uint averaging)
        {
            await RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.ScanSpeed.SetValue((float)averaging);
        }

        private List<ThermoScientific.File.Stage.StageField> CreateStageFields(ThermoScientific.File.Stage.Stub stub)
        {
            // Fields are laid out at the search magnification for the whole stub named by
            // StubName.
            return StageFields.CreateRAFAStageFields(RAFAPlugin.TaskVDTree, stub, saveImage: true, (double)SearchMagnification, 0, 256 /*workaround - in assertion from scan pix*/).ToList();
        }

        /// <summary>
        /// Only the stub name is checked, because this task never uses a stage point index.
        /// </summary>
        protected override void GetIssues(Task.IssuesCollection issues)
        {
            if (!UseNextStub)
            {
                if (String.IsNullOrEmpty(StubName) || StubName == "null")
                {
                    issues.Add(RAFA.Properties.Resources.Task_IssueStubNotSelected);
                }
            }
        }

        #region ITaskStatus implementation
        int id = 0;
        public int ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged("ID"); }
        }

        int progress = 0;
        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged("Progress"); }
        }
        #endregion ITaskStatus implementation

        #region Settings
        /// <summary>
        /// Defaults to true here, unlike the coarse task.
        /// </summary>
        bool stopOnFailure = true;
        [PropertyData()]
        public bool StopOnFailure
        {
            get { return stopOnFailure; }
            set { stopOnFailure = value; OnPropertyChanged("StopOnFailure"); }
        }

        int timeOutValue = 15;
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
        /// A new name resets StubIndex to the invalid sentinel, which in turn revalidates issues.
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

        #region ITaskControl implementation

        CancellationTokenSource _cancellation;

        /// <summary>
        /// Returns true for each known control and false for any other. Each branch sets the
        /// in-progress status, does its work, then sets the finished status.
        /// </summary>
        public bool Control(TaskControl control, object data)
        {
            switch (control)
            {
                case TaskControl.Load:

                    {
                        // Load does no work between the two status changes.
                        CurrentStatus = TaskStatus.Loading;

                        CurrentStatus = TaskStatus.Loaded;
                        return true;
                    }
                case TaskControl.Start:
                    {
                        CurrentStatus = TaskStatus.Starting;
                        // A new cancellation source is made on each start. RunTask is given
                        // Execute, which reads _cancellation.Token, so the source has to exist
                        // before RunTask is called. The previous run's source is released first.
                        _cancellation?.Dispose();
                        _cancellation = new CancellationTokenSource();
                        RunTask(Execute);
                        CurrentStatus = TaskStatus.Started;
                        return true;
                    }
                case TaskControl.Stop:
                    CurrentStatus = TaskStatus.Stopping;
                    // Stop cancels the focus search as well as stage movement; Pause only cancels
                    // stage movement, so a focus search that is already running goes on.
                    _cancellation?.Cancel();
                    Utils.CancelCurrentMovement();
                    CurrentStatus = TaskStatus.Stopped;
                    return true;
                case TaskControl.Report:
                    {
                        // The folder is the current analysis directory's Auto subfolder. Only
                        // entries whose names start with "AST" followed by this task's ID are
                        // touched.
                        string currentAutoDir = String.Format(@"{0}\Auto", RAFAPlugin.CurrentAnalysisDirectory);
                        if (Directory.Exists(currentAutoDir))
                        {
                            foreach (string autoFile in Directory.GetFiles(currentAutoDir))
                            {
                                // Images (.tif, .bmp) are kept.
                                if (Path.GetExtension(autoFile) != ".tif" && Path.GetExtension(autoFile) != ".bmp")
                                {
                                    if (Path.GetFileName(autoFile).StartsWith(String.Format("AST{0}", ID)))
                                    {
                                        File.Delete(autoFile);
                                    }
                                }
                            }
                            // Only this task's subdirectories (named like its files) are deleted
                            // recursively; other tasks' output stays.
                            foreach (string directory in Directory.GetDirectories(currentAutoDir))
                            {
                                if (Path.GetFileName(directory).StartsWith(String.Format("AST{0}", ID)))
                                    Directory.Delete(directory, true);
                            }
                        }
                        // After cleanup, Load runs again, so the task ends in the Loaded state.
                        Control(TaskControl.Load, null);
                        return true;
                    }
                case TaskControl.Pause:
                    CurrentStatus = TaskStatus.Pausing;
                    Utils.CancelCurrentMovement();
                    CurrentStatus = TaskStatus.Paused;
                    return true;
                // Resume does nothing, and the status is left as it was.
                case TaskControl.Resume:
                    return true;
                case TaskControl.Unload:
                    CurrentStatus = TaskStatus.Unloading;
                    // Unload cancels the source without disposing it; disposal happens on the next
                    // Start or in Dispose.
                    _cancellation?.Cancel();
                    CurrentStatus = TaskStatus.Unloaded;
                    return true;
                default:
                    return false;
            }
        }

        public void Wipe(object data = null)
        {
            ; // nothing to do
        }

        #endregion  ITaskControl implementation
    }

}
