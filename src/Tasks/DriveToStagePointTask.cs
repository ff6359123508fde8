/*
 * Moves the stage to a point taken from the plugin's stage file and can save an image once it
 * arrives. Start picks the point in one of two ways. With UseNextStub off, it takes the point at
 * StubIndex on the stub named StubName. With it on, it takes the center of the middle field
 * generated for that stub. The point goes to Utils.SetStagePoint with StageStopped as the
 * callback, which reports the outcome or first requests an image, handled by ProcessImage.
 * GetIssues checks the stub and point choice only when UseNextStub is off, and the setters of
 * those properties recheck issues. Resume removes leftover files and folders for this task's ID.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using System.Resources;
using RAFA.Properties;
using ThermoScientific.Localization;
using ThermoScientific.File.Stage;
using Aspex.Internal;
using System.Drawing.Imaging;
using System.IO;
using ThermoScientific.Image;
using ThermoScientific.Utils;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
	[SupportedMicroscopeAttribute(SEMModelType.Helios)]
    [SupportedMicroscopeAttribute(SEMModelType.Phenom)]
    [SupportedMicroscopeAttribute(SEMModelType.Hyperion)]
    [SupportedMicroscopeAttribute(SEMModelType.Quattro)]
    public class DriveToStagePointTask : Task2, ITask, ICanUseAnalysisStub
	{
        private int id;
        private int progress;
		private bool stopOnFailure;
		private ThermoScientific.RAFA.Enums.TaskStyle style;
	
        private bool saveStageImage;

        private bool useNextStub;
        private string stubName;
        private uint stubIndex;

		#region Properties
		public LocalizedString LocalizedName
        {
            get { return Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.DriveToStagePointTask_Name)); }
        }

        /// <summary>
        /// Read from the plugin on each access. It is indexed first by stub name, then by point
        /// index.
        /// </summary>
        private StgFile RAFAStage
        {
            get { return this.Plugin.StageFile; }
        }

        [PropertyData]
        public bool SaveStageImage
        {
            get { return this.saveStageImage; }
            set { saveStageImage = value; OnPropertyChanged(nameof(this.SaveStageImage)); }
        }

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new DriveToStagePointTaskGUI(this);
        }

        /// <summary>
        /// Only Succeeded and Failed are handled, and any other result value leaves the task
        /// without a report.
        /// </summary>
        private void StageStopped(StageMoveResult status)
        {
            switch (status)
            {
                case StageMoveResult.Succeeded:
                    if (SaveStageImage)
                    {
                        // The break skips the success call here. ProcessImage reports success once
                        // the image request answers.
                        this.RequestImage(this.ProcessImage);
                        break;
                    }
                    OnTaskSucceeded();
                    break;
                case StageMoveResult.Failed:
                    OnTaskFailed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.Task_CouldntReachStubPosition)));
                    break;
            }
        }

        protected override void GetIssues(IssuesCollection issues)
		{
            if (!UseNextStub)
            {
                // The literal text "null" counts as no stub selected, the same as a null or empty
                // name.
                if (string.IsNullOrEmpty(StubName) || StubName == "null")
                    issues.Add(Resources.Task_IssueStubNotSelected);

                // A StubIndex equal to INVALID_STUB_INDEX means no point was chosen on the stub.
                if (StubIndex == INVALID_STUB_INDEX)
                    issues.Add(Resources.Task_IssueStagePointNotSelected);
            }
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

        /// <summary>
        /// Fixed at 0. It is not a PropertyData setting, so it cannot be edited.
        /// </summary>
        public int TimeOutValue
        { get { return 0; } } 

		public ThermoScientific.RAFA.Enums.TaskStyle Style
		{
			get { return style; }
			set { style = value; OnPropertyChanged(nameof(this.Style)); }
		}

		#region ICanUseAnalysisStub Members
		[PropertyData()]
		public bool UseNextStub
		{
			get { return useNextStub; }
			set
			{
				useNextStub = value;
				OnPropertyChanged(nameof(this.UseNextStub));
				// UseStub and UseStubIndex are derived from UseNextStub, so their change notices
				// are raised here. Issues are rechecked because GetIssues depends on this flag.
				OnPropertyChanged(nameof(this.UseStub));
				OnPropertyChanged(nameof(this.UseStubIndex));
				InvalidateIssues();
			}
		}

		public bool UseStub
		{
			get { return !UseNextStub; }
		}

		public bool UseStubIndex
		{
			get { return !UseNextStub; }
		}

		[PropertyData]
		public string StubName
		{
			get { return stubName; }
			set
			{
				stubName = value;
				OnPropertyChanged(nameof(this.StubName));
				InvalidateIssues();

				// Picking a new stub resets the point to index 0. The StubIndex setter then raises
				// its own notice and rechecks issues again.
				StubIndex = 0;
			}
		}

		[PropertyData()]
		public uint StubIndex
		{
			get { return stubIndex; }
			set
			{
				stubIndex = value;
				OnPropertyChanged(nameof(this.StubIndex));
				InvalidateIssues();
			}
		}
		#endregion
	
        public static string Name = Resources.DriveToStagePointTask_Name;
        public static TaskCategory Category = TaskCategory.Stage;

        public static bool IsEnabled = true;
		#endregion
		#region IQTask Members
        public bool IsQC { get { return false; } set { } }
		#endregion

        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        private void ProcessImage(GrayscaleBitmap pResponse)
        {
            // A null image skips saving, but the task still succeeds.
            if (pResponse != null)
            {
                RAFAPlugin.SaveTaskBitmapImageAsTif(this.ID, pResponse, ThermoScientific.Utils.Utils.ImageTypes.TaskStageStubImage);
            }
           
            OnTaskSucceeded();
        }

		#region Task overrides
		protected override void Unload()
		{
		}

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
            // Stopping cancels whatever stage move is in progress.
            Utils.CancelCurrentMovement();
        }

        protected override void Pause()
        {
            
        }

        /// <summary>
        /// Clears leftover IMG{ID} files, except .tif and .bmp, and removes the IMG{ID} subfolders of the
        /// Auto directory.
        /// </summary>
        protected override void Resume(object data = null)
        {
            // The folder is the current analysis directory plus "Auto". The name test is a prefix
            // match on "IMG" followed by the ID, so for ID 3 the prefix is "IMG3".
            string sDirectory = RAFAPlugin.CurrentAnalysisDirectory + "\\" + "Auto";
            if(Directory.Exists(sDirectory))
            {
                foreach (var item in Directory.GetFiles(sDirectory))
                {
                    if (Path.GetExtension(item) != ".tif" && Path.GetExtension(item) != ".bmp") //don't delete these
                        if (Path.GetFileName(item).StartsWith(string.Format("IMG{0}", this.ID)))
                            File.Delete(item);
                }
               
                // Each matching subfolder is deleted recursively, with all its contents.
                foreach (var dir in Directory.GetDirectories(sDirectory))
                    if (Path.GetFileName(dir).StartsWith(string.Format("IMG{0}", this.ID)))
                        Directory.Delete(dir, true);
            }
        }

		protected override bool Start()
		{
			StagePoint stagePoint;
			if (!UseNextStub)
			{
				// StubIndex is cast to int to index the stub's points.
				stagePoint = RAFAStage[StubName][(int)StubIndex];
			}
			else
			{
				// This mode still looks up the stub by StubName. The generated fields are turned
				// into a list so the middle-field index can address them.
				var fields = RAFAPlugin.TaskVDTree.CreateRAFAStageFields(RAFAStage[StubName], true).ToList();
				stagePoint = fields[StageFieldHelper.GetMiddleFieldIndex(RAFAStage[StubName], fields)].StageFieldCenterPoint;
			}
			// Start returns true as soon as the move is requested, and the outcome arrives later
			// through StageStopped.
			Utils.SetStagePoint(this.Plugin, stagePoint, new Action<StageMoveResult>(this.StageStopped));

			return true;
		}

		protected override void Load()
		{
		}
		#endregion

        public void Wipe(object data = null)
        {
        }
    }
}
