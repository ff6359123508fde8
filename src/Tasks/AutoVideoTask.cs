/*
 * Runs the SEM's AutoVideo routine as an automated task, either at the current position or after
 * driving the stage to a chosen stub point. Start either calls performAV directly, or moves the
 * stage and lets StageStopped call it. performAV saves the current AutoVideo settings into the
 * previous* fields, requests the task's own values, attaches TaskControl_OnVDChanged and then sets
 * TaskControl to 1. When TaskControl reports position 0, the handler grabs an image, and
 * ProcessImage saves it and passes the routine's status to avFinished, which logs brightness and
 * contrast and reports success or a localized failure. Stop, Pause and Resume steer the same
 * TaskControl device through positions 0, 2 and 1.
 */
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Internal.VirtualTasks;
using Microsoft.Extensions.Logging;
using RAFA.Output;
using static RAFA.Output.RunProgressFile;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;

namespace RAFA.Tasks
{
  /// <summary>
  /// Task for the listed microscope models that sets element and video-level targets for AutoVideo,
  /// runs the routine and restores the earlier targets after a success; editable settings raise
  /// change notices from their setters.
  /// </summary>
  [SupportedMicroscope(SEMModelType.Versa)]
  [SupportedMicroscope(SEMModelType.FEICQuanta)]
  [SupportedMicroscope(SEMModelType.FEIFIB)]
  [SupportedMicroscope(SEMModelType.LeoFIB)]
  public class AutoVideoTask : Task2, ITask, ITaskStatus, ITaskControl
  {
    /// <summary>
    /// The previous* fields hold the element, level, magnification and mode positions that
    /// performAV reads just before requesting the task's values; restoreTree writes the element,
    /// level and mode ones back.
    /// </summary>
    private uint previousElement1;
    private uint previousElement1VideoLevel;
    private uint previousElement2;
    private uint previousElement2VideoLevel;
    private float previousMag;
    private const bool saveStageImage = true;
    private uint previousMode;
    private int id;
    private int progress;
    private bool stopOnFailure;
    private TaskStyle style;
    private string stubName;
    private uint stubIndex;
    /// <summary>
    /// Defaults for a new task put element 1 at level 16, below element 2 at level 120, which
    /// passes the ordering check in GetIssues.
    /// </summary>
    private int element1AtomicNumber = 6;
    private byte element1VideoLevel = 16;
    private int element2AtomicNumber = 29;
    private byte element2VideoLevel = 120;
    private float mag = 170f;
    private int timeOutValue = 5;
    private bool useStub = true;
    private bool useStubIndex = true;

    public static string Name = Resources.AutoVideoTask_Name;
    public static TaskCategory Category = TaskCategory.Automated;
    public static bool IsEnabled = true;
    public ThermoScientific.Localization.LocalizedString LocalizedName => Resources.ResourceManager.GetLocalizatedString("AutoVideoTask_Name");
    /// <summary>
    /// Reads the plugin's stage file on every access; Start indexes it by StubName to reach the
    /// stub's defined points.
    /// </summary>
    private ThermoScientific.File.Stage.StgFile RAFAStage
    {
      get
      {
        return Plugin.StageFile;
      }
    }
    [PropertyData]
    public int Element1AtomicNumber
    {
      get
      {
        return this.element1AtomicNumber;
      }
      set
      {
        this.element1AtomicNumber = value;
        this.OnPropertyChanged(nameof (Element1AtomicNumber));
      }
    }

    [PropertyData]
    public byte Element1VideoLevel
    {
      get
      {
        return this.element1VideoLevel;
      }
      set
      {
        this.element1VideoLevel = value;
        this.OnPropertyChanged(nameof (Element1VideoLevel));
        this.InvalidateIssues();
      }
    }

    [PropertyData]
    public int Element2AtomicNumber
    {
      get
      {
        return this.element2AtomicNumber;
      }
      set
      {
        this.element2AtomicNumber = value;
        this.OnPropertyChanged(nameof (Element2AtomicNumber));
      }
    }

    [PropertyData]
    public byte Element2VideoLevel
    {
      get
      {
        return this.element2VideoLevel;
      }
      set
      {
        this.element2VideoLevel = value;
        this.OnPropertyChanged(nameof (Element2VideoLevel));
        this.InvalidateIssues();
      }
    }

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
        this.OnPropertyChanged(nameof (Mag));
      }
    }

    /// <summary>
    /// Always reports true, and the setter only raises the change notice, so
    /// TaskControl_OnVDChanged always takes its image branch and any assigned value is dropped.
    /// </summary>
    [PropertyData]
    public bool SaveStageImage
    {
      get
      {
        return true;
      }
      set
      {
        this.OnPropertyChanged(nameof (SaveStageImage));
      }
    }

    public override System.Windows.Controls.UserControl CreateSettingsGUI(ITaskGUIParent parent)
    {
      return new AutoVideoTaskGUI(this, parent);
    }

    private void performAV()
    {
      // Scanning is reset and the "before" brightness and contrast are logged ahead of zeroing
      // BSContrast, so the log shows the values the routine started from.
      RAFAPlugin.ResetScanningSettings(RAFAPlugin.TaskVDTree, 256U, new double?(-50.0));
      this.RecordContrastBrightnessMessage(true);
      RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.RequestedValue = 0.0f;
      // Current engine positions are captured before any request below overwrites them;
      // restoreTree depends on these being read first.
      this.previousElement1 = RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element1.EnginePos;
      this.previousElement1VideoLevel = RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element1Level.EnginePos;
      this.previousElement2 = RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element2.EnginePos;
      this.previousElement2VideoLevel = RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element2Level.EnginePos;
      this.previousMag = RAFAPlugin.TaskVDTree.LocalDevices.Magnification.EngineValue.Quantity;
      this.previousMode = RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.AFAMode.EnginePos;
      // The int and byte settings are cast to uint device positions; AFAMode is requested as 1
      // here and later set back to previousMode by restoreTree.
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element1.RequestedPos = (uint) this.Element1AtomicNumber;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element1Level.RequestedPos = (uint) this.Element1VideoLevel;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element2.RequestedPos = (uint) this.Element2AtomicNumber;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element2Level.RequestedPos = (uint) this.Element2VideoLevel;
      RAFAPlugin.TaskVDTree.LocalDevices.Magnification.RequestedValue = this.Mag;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.AFAMode.RequestedPos = 1U;
      // The handler is attached before TaskControl is set to 1, so a completion reported right
      // after the start request is still seen.
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.OnVDChanged += new VirtualDevice.OnVDChangedType(this.TaskControl_OnVDChanged);
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.RequestedPos = 1U;
    }

    /// <summary>
    /// Reacts only to Progress events with the device at position 0, the position Stop also waits
    /// for; every other event, including progress at positions 1 or 2, is ignored.
    /// </summary>
    private void TaskControl_OnVDChanged(VirtualDevice virtualDevice, VDEvents eventType)
    {
      if (eventType != VDEvents.Progress || virtualDevice.EnginePos != 0U)
        return;

      // Detaching first keeps this completion path from running twice if the device reports
      // position 0 again.
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(this.TaskControl_OnVDChanged);
      if (this.SaveStageImage)
      {
        // Magnification is requested at Mag again before the image is taken; ProcessImage then
        // receives the image and finishes the task.
        RAFAPlugin.TaskVDTree.LocalDevices.Magnification.RequestedValue = this.Mag;
        this.RequestImage(new System.Action<GrayscaleBitmap>(this.ProcessImage));
      }
      else
        this.avFinished((AutoVideoStatus) (int) RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Status.EnginePos);
    }

    /// <summary>
    /// Logs the "after" brightness and contrast first; only the Succeeded path calls restoreTree
    /// before reporting success, while any other status is turned into localized text for
    /// OnTaskFailed.
    /// </summary>
    private void avFinished(AutoVideoStatus finishCode)
    {
      this.RecordContrastBrightnessMessage(false);
      if (finishCode == AutoVideoStatus.Succeeded)
      {
        this.restoreTree();
        this.OnTaskSucceeded(null);
      }
      else
      {
        LocalizedString errorDescription = AutoVideoTask.GetErrorDescription(finishCode);
        this.OnTaskFailed(errorDescription);
      }
    }

    /// <summary>
    /// Logs one information line of the form "label: Brightness b, Contrast c" from the quad
    /// backscatter engine values, where start picks the before or after label; e.g. start true with
    /// brightness 0.5 and contrast 0.3 gives the before label followed by those two numbers.
    /// </summary>
    private void RecordContrastBrightnessMessage(bool start)
    {
      float brightness = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EngineValue.Quantity;
      float contrast = RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EngineValue.Quantity;
      LocalizedString label = start ? Resources.ResourceManager.GetLocalizatedString("AutoVideoTask_ValuesBeforeAutoVideo") : Resources.ResourceManager.GetLocalizatedString("AutoVideoTask_ValuesAfterAutoVideo");
      this.RecordMessage(LogLevel.Information, "Auto video task", new LocalizedString("{0}: {1} {2}, {3} {4}", new object[5]
      {
        label,
        Resources.ResourceManager.GetLocalizatedString("AutoVideoTask_Brightness"),
        brightness,
        Resources.ResourceManager.GetLocalizatedString("AutoVideoTask_Contrast"),
        contrast
      }));
    }

    /// <summary>
    /// Maps a failing AutoVideo status to its localized text; Succeeded or any status not listed
    /// falls to default and yields null, which avFinished passes on unchanged.
    /// </summary>
    private static LocalizedString GetErrorDescription(AutoVideoStatus finishCode)
    {
      switch (finishCode)
      {
        case AutoVideoStatus.TerminatedUnexpectedly:
          return Resources.ResourceManager.GetLocalizatedString("Task_TerminatedUnexpectly");
        case AutoVideoStatus.OutOfRange:
          return Resources.ResourceManager.GetLocalizatedString("Task_ContrastOrBrightnessIsOutOfPossibleRangeCheckEmissionCurrent");
        case AutoVideoStatus.FailedToConverge:
          return Resources.ResourceManager.GetLocalizatedString("Task_FailedToConverge");
        case AutoVideoStatus.UserSetupError:
          return Resources.ResourceManager.GetLocalizatedString("Task_UserSetupError");
        case AutoVideoStatus.CalibrationError:
          return Resources.ResourceManager.GetLocalizatedString("Task_CalibrationError");
        case AutoVideoStatus.TooNoisy:
          return Resources.ResourceManager.GetLocalizatedString("Task_ImageIsTooNoisyToPerformAutoVideo");
        case AutoVideoStatus.NoBSED:
          return Resources.ResourceManager.GetLocalizatedString("Task_NoBSEDAvailableOnSystem");
        default:
          return null;
      }
    }

    /// <summary>
    /// Writes back the element, level and mode positions saved by performAV; magnification is not
    /// part of this restore.
    /// </summary>
    private void restoreTree()
    {
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element1.RequestedPos = this.previousElement1;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element1Level.RequestedPos = this.previousElement1VideoLevel;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element2.RequestedPos = this.previousElement2;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Element2Level.RequestedPos = this.previousElement2VideoLevel;
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.AFAMode.RequestedPos = this.previousMode;
    }

    /// <summary>
    /// Callback from Utils.SetStagePoint. Arrival starts the routine; failure records a
    /// FailedGoToStub entry in the run progress file and a run failure entry before failing the
    /// task; any other result is ignored here.
    /// </summary>
    private void StageStopped(StageMoveResult status)
    {
      switch (status)
      {
        case StageMoveResult.Succeeded:
          this.performAV();
          break;
        case StageMoveResult.Failed:
          Plugin.ProgressTxt.CurrentRunProgressFile.AddData(typeof (NonPageError), (int) NonPageError.FailedGoToStub, "Couldn't reach AutoVideo point", 0.0f, 0.0f, 0, 0, 0U);
          this.RunStatusDataEntry(RunStatusDataType.RunFailure, "", 0, 0, 0);
          this.OnTaskFailed(Resources.ResourceManager.GetLocalizatedString("Task_FailedToReachStagePoint"));
          break;
      }
    }

    /// <summary>
    /// A stub name of null or the literal text "null" counts as unselected; an empty one runs at the current position.
    /// </summary>
    protected override void GetIssues(IssuesCollection issues)
    {
      if (this.StubName == null || this.StubName == "null")
        issues.Add(Resources.Task_IssueStubNotSelected);
      if (this.StubIndex == INVALID_STUB_INDEX)
        issues.Add(Resources.Task_IssueStagePointNotSelected);
      // Video levels must not decrease from element 1 to element 2. With 16 and 120 no issue is
      // added, equal levels also pass, but 200 and 120 adds the incorrect-levels issue.
      if (this.Element2VideoLevel >= this.Element1VideoLevel)
        return;
      issues.Add(Resources.AutoVideoTask_IssueIncorrectVideoLevels);
    }

    public int ID
    {
      get
      {
        return this.id;
      }
      set
      {
        this.id = value;
        this.OnPropertyChanged(nameof (ID));
      }
    }

    public int Progress
    {
      get
      {
        return this.progress;
      }
      set
      {
        this.progress = value;
        this.OnPropertyChanged(nameof (Progress));
      }
    }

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
        this.OnPropertyChanged(nameof (StopOnFailure));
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
        this.OnPropertyChanged(nameof (TimeOutValue));
      }
    }

    public TaskStyle Style
    {
      get
      {
        return this.style;
      }
      set
      {
        this.style = value;
        this.OnPropertyChanged(nameof (Style));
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
        this.OnPropertyChanged(nameof (UseStub));
      }
    }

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
        this.OnPropertyChanged(nameof (StubName));
        this.InvalidateIssues();
        // Choosing another stub resets the point to index 0, which raises its own change notice
        // and invalidates issues a second time.
        this.StubIndex = 0U;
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
        this.OnPropertyChanged(nameof (UseStubIndex));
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
        this.OnPropertyChanged(nameof (StubIndex));
        this.InvalidateIssues();
      }
    }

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
    /// A null image skips saving, but the task still finishes with whatever status the AutoVideo
    /// device reports at that moment.
    /// </summary>
    private void ProcessImage(GrayscaleBitmap pResponse)
    {
      if (pResponse != null)
        RAFAPlugin.SaveTaskBitmapImageAsTif(this.ID, pResponse, ThermoScientific.Utils.Utils.ImageTypes.None);
      this.avFinished((AutoVideoStatus) (int) RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.Status.EnginePos);
    }

    /// <summary>
    /// Detaches the completion handler; removing a handler that is not attached has no effect, so
    /// this holds whether or not a routine was started.
    /// </summary>
    protected override void Unload()
    {
      RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(this.TaskControl_OnVDChanged);
    }

    protected override void StatusReport()
    {
    }

    /// <summary>
    /// Cancels stage movement. If the routine is running (position 1), it requests position 0,
    /// waits for it and restores the saved targets. It reports success whether or not a routine was
    /// running.
    /// </summary>
    private async System.Threading.Tasks.Task<TaskFinished> StopInternal()
    {
      Utils.CancelCurrentMovement();
      VirtualDevice taskControl = RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl;
      if (taskControl.EnginePos == 1U)
      {
        // The stopped routine's end is not the task's run ending, so its handler goes first.
        taskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(this.TaskControl_OnVDChanged);
        taskControl.RequestedPos = 0U;
        await RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.WaitForPosition(0U);
        this.restoreTree();
      }
      return TaskFinished.Success(Resources.ResourceManager.GetLocalizatedString("Task_succeeded"));
    }

    protected override void Stop()
    {
      this.RunTask(new System.Func<System.Threading.Tasks.Task<TaskFinished>>(this.StopInternal));
    }

    /// <summary>
    /// A running routine at position 1 is asked to pause at position 2; stage movement is cancelled
    /// in every case, even when no routine runs.
    /// </summary>
    protected override void Pause()
    {
      if (RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.EnginePos == 1U)
        RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.RequestedPos = 2U;
      Utils.CancelCurrentMovement();
    }

    /// <summary>
    /// Clears leftover files for this task under the analysis "Auto" folder and deletes its
    /// subfolders. Returns at once if the folder does not exist.
    /// </summary>
    protected override void Resume(object data = null)
    {
      // A paused routine (position 2) goes on.
      if (RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.EnginePos == 2U)
        RAFAPlugin.TaskVDTree.VirtualOperator.AutoVideo.TaskControl.RequestedPos = 1U;
      string path = string.Format("{0}\\Auto", RAFAPlugin.CurrentAnalysisDirectory);
      if (!System.IO.Directory.Exists(path))
        return;
      if (System.IO.Directory.Exists(path))
      {
        foreach (string file in System.IO.Directory.GetFiles(path))
        {
          // Only non-image files carrying the task's prefix are removed; e.g. with ID 3, AV3_x.log
          // is deleted while AV3_x.tif and AV3_x.bmp stay.
          if ((System.IO.Path.GetExtension(file) != ".tif" && System.IO.Path.GetExtension(file) != ".bmp") && System.IO.Path.GetFileName(file).StartsWith(string.Format("AV{0}", this.ID)))
            System.IO.File.Delete(file);
        }
      }
      else
        System.IO.Directory.CreateDirectory(path);
      // Subfolders starting with the prefix are deleted recursively with all their contents,
      // images included.
      foreach (string directory in System.IO.Directory.GetDirectories(path))
      {
        if (System.IO.Path.GetFileName(directory).StartsWith(string.Format("AV{0}", this.ID)))
          System.IO.Directory.Delete(directory, true);
      }
    }

    /// <summary>
    /// Any name other than an empty one indexes RAFAStage and its DefPoints with StubIndex, and
    /// StageStopped continues after the move; true is returned as soon as the request is made,
    /// before the routine finishes.
    /// </summary>
    protected override bool Start()
    {
      if (this.StubName == string.Empty)
        this.performAV();
      else
        Utils.SetStagePoint(this.Plugin, RAFAStage[this.StubName].DefPoints[(int) this.StubIndex], new System.Action<StageMoveResult>(this.StageStopped), true);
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
