using Aspex.Internal.SDK;

using System;

using System.IO;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Controls;

using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;

namespace RAFA.Tasks
{
    /// <summary>
    /// Save an Image Task.
    /// </summary>
    [SupportedMicroscope(SEMModelType.VolumeScope)]
    [SupportedMicroscope(SEMModelType.F50)]
    [SupportedMicroscope(SEMModelType.PhenomPure)]
    [SupportedMicroscope(SEMModelType.PhenomProSuite)]
    public class SaveAnImageTask : Task2, ITask
    {
        #region " UI Bindable Properties "
        /// <summary>
        /// Task Name.
        /// </summary>
        public static string Name = RAFA.Properties.Resources.SaveAnImageTask_Name;

        /// <summary>
        /// Task Category.
        /// </summary>
        public static TaskCategory Category = TaskCategory.System;

        /// <summary>
        /// Task Availability.
        /// </summary>
        public static bool IsEnabled = true;

        /// <summary>
        /// task id.
        /// </summary>
        private int id = 0;
        /// <summary>
        /// task progress.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// task stopOnFailure status.
        /// </summary>
        private bool stopOnFailure = false;
        /// <summary>
        /// task style.
        /// </summary>
        private TaskStyle style;

        public ThermoScientific.Localization.LocalizedString LocalizedName => RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("SaveAnImageTask_Name");

        /// <summary>
        /// Save an Image file name.
        /// </summary>
        [PropertyData()]
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                // Raising the change event keeps the bound view and property storage in step with
                // the new name.
                OnPropertyChanged(nameof(FileName));
            }
        }

        #endregion

        #region " Methods "

        /// <summary>
        /// Create the tasks setting GUI.
        /// </summary>
        public override UserControl CreateSettingsGUI
            (ITaskGUIParent parent)
        {
            // The task has no editable settings panel, so FileName and TimeOutValue keep their
            // defaults unless set elsewhere.
            return new BlankTaskGUI();
        }


        /// <summary>
        /// Get the issues from the task to be displayed on the jobs table.
        /// </summary>
        /// <param name="issues">The issues collection containing issues to be displayed.</param>
        protected override void GetIssues(Task.IssuesCollection issues)
        {
        }

        /// <summary>
        /// Local task id number.
        /// </summary>
        public int ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged(nameof(ID)); }
        }

        /// <summary>
        /// Task progress.
        /// </summary>
        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        /// <summary>
        /// Task go/no-go stop on failure.
        /// </summary>
        [PropertyData()]
        public bool StopOnFailure
        {
            get { return stopOnFailure; }
            set { stopOnFailure = value; OnPropertyChanged(nameof(StopOnFailure)); }
        }

        /// <summary>
        /// Time out value.
        /// </summary>
        [PropertyData()]
        public int TimeOutValue
        {
            get { return timeOutValue; }
            set { timeOutValue = value; OnPropertyChanged(nameof(TimeOutValue)); }
        }

        /// <summary>
        /// Task style.
        /// </summary>
        public TaskStyle Style
        {
            get { return style; }
            set { style = value; OnPropertyChanged(nameof(Style)); }
        }

        /// <summary>
        /// Use stub instead of real task.
        /// </summary>
        public bool UseStub { get { return false; } set { } }

        /// <summary> 
        /// Get or set the stub name
        /// </summary>
        public string StubName { get { return string.Empty; } set { } }

        /// <summary>
        /// UseStubIndex is true if individual index to be used
        /// </summary>
        public bool UseStubIndex { get { return false; } set { } }

        /// <summary>
        /// Stub index 
        /// </summary>
        public uint StubIndex { get { return 0; } set { } }

        /// <summary>
        /// Enabling QC
        /// </summary>
        public bool IsQC { get { return false; } set { } }

        /// <summary>
        /// Identify if the task is an analyze stage point task type
        /// </summary>
        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        /// <summary>
        /// Process the responsed image
        /// </summary>
        private void ProcessImage(GrayscaleBitmap pResponse)
        {
            if (pResponse != null)
            {
                // A null image is skipped here, yet success is still reported, so a missing image
                // does not fail the task.
                RAFAPlugin.SaveTaskBitmapImageAsTif(ID, pResponse, ThermoScientific.Utils.Utils.ImageTypes.Live);
            }

            // Success is signalled whether or not an image was saved.
            OnTaskSucceeded(null);
        }

        /// <summary>
        /// Unload of all resources, cleanup and other preparations for the next task
        /// </summary>
        protected override void Unload()
        {
        }

        /// <summary>
        /// Report the current status of the task
        /// </summary>
        protected override void StatusReport()
        {
        }

        /// <summary>
        /// Stop the task safely
        /// </summary>
        protected override void Stop()
        {

        }

        /// <summary>
        /// Pause the task ( currently it's done by Job has PAUSE instruction) 
        /// </summary>
        protected override void Pause()
        {

        }

        /// <summary>
        /// Resume the task
        /// </summary>
        protected override void Resume(object data = null)
        {
            // Cleanup only looks in the Auto folder under the current analysis directory; if that
            // folder does not exist, nothing is removed.
            var localImagesDir = $@"{RAFAPlugin.CurrentAnalysisDirectory}\Auto";
            if (Directory.Exists(localImagesDir))
            {
                //delete all files starting with the specific task name
                var fileNames = Directory.GetFiles(localImagesDir);
                foreach (var fileName in fileNames)
                {
                    var fileExt = Path.GetExtension(fileName);
                    if (fileExt != ".tif" && fileExt != ".bmp")
                    {
                        // Files are matched by the IGS prefix followed by this task's ID, so with
                        // ID 3 a file named IGS3 matches, and so does IGS31.
                        var filePrefix = $"IGS{ID}";
                        if (Path.GetFileName(fileName).StartsWith(filePrefix))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
                // This task's subdirectories of the Auto folder (named like its files) are removed
                // recursively; other tasks' output stays.
                var dirNames = Directory.GetDirectories(localImagesDir);
                foreach (var dirName in dirNames)
                {
                    // Recursive delete also removes nested files, so the whole folder tree is gone
                    // after Resume.
                    if (Path.GetFileName(dirName).StartsWith($"IGS{ID}"))
                        Directory.Delete(dirName, true);
                }
            }
        }

        /// <summary>
        /// Run / Spawn the task
        /// </summary>
        protected override bool Start()
        {
            // Start returns true once Execute is queued; failures from the image request surface
            // through the task result, not through this return value.
            RunTask(Execute);

            return true;
        }

        private async Task<TaskFinished> Execute()
        {
            // The image is awaited before saving, so the save always follows the acquisition and
            // the task ends only after the TIFF write call returns.
            var image = await RequestImage();
            // The file is tied to this task's ID and stored as a live image type; the FileName
            // property is not used here.
            RAFAPlugin.SaveTaskBitmapImageAsTif(ID, image, ThermoScientific.Utils.Utils.ImageTypes.Live);
            return TaskFinished.Success(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("SaveAnImageTask_Name"));
        }

        /// <summary>
        /// Load all resources for task execution
        /// </summary>
        protected override void Load()
        {
        }

        /// <summary>
        /// <see cref="RAFA.ITask.Wipe" />
        /// </summary>
        public void Wipe(object data = null)
        {
        }
        #endregion

        /// <summary>
        /// The default file name comes from the resource file, so it follows the active
        /// localization.
        /// </summary>
        private string fileName = RAFA.Properties.Resources.SaveAnImageTask_FileNameDefault;
        /// <summary>
        /// Defaults to 2; nothing in this task reads it, so it does not bound the image request.
        /// </summary>
        private int timeOutValue = 2;
    }
}
