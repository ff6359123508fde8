/*
 * A plugin task that moves the stage to a chosen stub point and then runs the microscope's
 * automatic EDX calibration at a user-set magnification. Start hands Execute to RunTask. Execute
 * moves the stage and, only if the move succeeds, calls PerformAutoEdx. PerformAutoEdx checks for
 * an EDS detector, sets the magnification, awaits RunAutoEdxCalibration and restores the
 * magnification in a finally block. RunAutoEdxCalibration requests the calibration and waits for
 * its control device to leave position 1, then reports success from the calibration state. The
 * stub name and index properties drive both the stage target and GetIssues.
 */
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Extensions.Logging;

using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.File.Stage;
using ThermoScientific.AFA.Enums;

using RAFA.Properties;

using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Internal.EDS;

namespace RAFA.Tasks
{
  [SupportedMicroscope(SEMModelType.Apreo)]
  [SupportedMicroscope(SEMModelType.Apreo2)]
  [SupportedMicroscope(SEMModelType.Harmony)]
  [SupportedMicroscope(SEMModelType.Quattro)]
  public class AutoEdxCalibTask : Task2, ITask, ITaskStatus, ITaskControl
  {
    public static string Name = Resources.AutoEdxCalibTask_Name;
    public static TaskCategory Category = TaskCategory.Automated;
    public static bool IsEnabled = true;

    #region Private fields
    /// <summary>
    /// Saved by PerformAutoEdx and written back after calibration.
    /// </summary>
    private float previousMag;
    #endregion

    public ThermoScientific.Localization.LocalizedString LocalizedName
    {
      get { return Resources.ResourceManager.GetLocalizatedString("AutoEdxCalibTask_Name"); }
    }

    /// <summary>
    /// Indexed by stub name, then by stage-point index.
    /// </summary>
    private StgFile RAFAStage => Plugin.StageFile;

    #region ITask Interface Related
    public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
    {
      return new AutoEDXCalibTaskGUI(this);
    }
    #endregion

    #region User interface bound properties
    /// <summary>
    /// Defaults to 1000; PerformAutoEdx applies it before calibrating.
    /// </summary>
    private float mag = 1000.0f;
    [PropertyData]
    public float Mag
    {
      get { return mag; }
      set { mag = value; OnPropertyChanged("Mag"); }
    }
    #endregion

    #region AnalysisTaskGUI related

    /// <summary>
    /// A failed stage move returns Failed before the magnification is touched.
    /// </summary>
    private async Task<TaskFinished> Execute()
    {
      RecordMessage(LogLevel.Information, "Stage", Resources.ResourceManager.GetLocalizatedString("AutoEDXCalibTask_MoveToStagePoint"));
      var result = await Utils.MoveStageTo(Plugin, RAFAStage[StubName][(int)StubIndex], false);
      if (result != StageMoveResult.Succeeded)
      {
        return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString("Task_FailedToReachStagePoint"));
      }
      RecordMessage(LogLevel.Information, "Stage", Resources.ResourceManager.GetLocalizatedString("AutoEDXCalibTask_FinishedStageMove"));


      return await PerformAutoEdx();
    }

    /// <summary>
    /// The handler starts as null so the lambda can refer to itself when it unsubscribes. Only
    /// engine-position changes count; position 1 is skipped, and any other position ends the wait.
    /// Success means EDXCalibState on VDTree reads 0.
    /// </summary>
    private Task<bool> RunAutoEdxCalibration()
    {
      var vdTree = RAFAPlugin.TaskVDTree;
      var tcs = new TaskCompletionSource<bool>();

      VirtualDevice.OnVDChangedType handler = null;
      handler = (virtualDevice, eventType) =>
      {
        if (eventType != VDEvents.VD_ENGINE_POS_CHANGED_TO)
          return;

        if (virtualDevice.EnginePos == 1)
          return;

        // Unsubscribing before SetResult stops a later change from calling SetResult on an already
        // completed source, which would throw.
        vdTree.VirtualOperator.AutoEDXCalib.TaskControl.OnVDChanged -= handler;
        bool success = (RAFAPlugin.VDTree.VirtualOperator.AutoEDXCalib.EDXCalibState.EnginePos == 0);
        tcs.SetResult(success);
      };

      // The handler is attached before TaskControl is set to 1 so the finishing change is not
      // missed.
      vdTree.VirtualOperator.AutoEDXCalib.TaskControl.OnVDChanged += handler;
      vdTree.VirtualOperator.AutoEDXCalib.TaskControl.RequestedPos = 1;

      return tcs.Task;
    }

    private async Task<TaskFinished> PerformAutoEdx()
    {
      var vdTree = RAFAPlugin.TaskVDTree;
      // Saved before the detector check; that check returns before the try block, so its early
      // exit leaves the magnification unchanged.
      previousMag = vdTree.LocalDevices.Magnification.EngineValue.Quantity;
      RecordMessage(LogLevel.Information, "Calibration", Resources.ResourceManager.GetLocalizatedString("AutoEDXCalibTask_StartingCalibration"));

      // Detector type 0 is treated as no EDS detector being present.
      if (vdTree.VirtualSEM.EDS.DetectorType.EnginePos == 0)
      {
        return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString("Task_EDSDetectorIsNotAvailable"));
      }

      bool success;
      try
      {
        await vdTree.LocalDevices.Magnification.SetValue(Mag, 1.0);
        success = await RunAutoEdxCalibration();
      }
      finally
      {
        // Runs even if setting the magnification or the calibration throws; the restore is a
        // request and is not awaited.
        RAFAPlugin.TaskVDTree.LocalDevices.Magnification.RequestedValue = previousMag;
      }

      if (success)
      {
        return TaskFinished.Success(Resources.ResourceManager.GetLocalizatedString("Task_EDSCalibratedOnCopper"));
      }
      else
      {
        return TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString("Task_CheckCalibrationSettingsAndVerifySampleIsCopper"));
      }
    }

    /// <summary>
    /// Reports a missing stub when the name is null, empty or the literal text "null". Reports a
    /// missing point when the index equals INVALID_STUB_INDEX.
    /// </summary>
    protected override void GetIssues(Task.IssuesCollection issues)
    {
      if (string.IsNullOrEmpty(StubName) || StubName == "null")
      {
        issues.Add(Resources.Task_IssueStubNotSelected);
      }
      if (StubIndex == INVALID_STUB_INDEX)
      {
        issues.Add(Resources.Task_IssueStagePointNotSelected);
      }
    }
    #endregion

    #region ITaskStatus Interface
    private int id = default(int);
    public int ID
    {
      get { return id; }
      set { id = value; OnPropertyChanged("ID"); }
    }

    private int progress = default(int);
    public int Progress
    {
      get { return progress; }
      set { progress = value; OnPropertyChanged("Progress"); }
    }
    #endregion

    #region ITaskParameters Interface
    private bool stopOnFailure = default(bool);
    [PropertyData]
    public bool StopOnFailure
    {
      get { return stopOnFailure; }
      set { stopOnFailure = value; OnPropertyChanged("StopOnFailure"); }
    }

    private int timeOutValue = default(int);
    [PropertyData]
    public int TimeOutValue
    {
      get { return timeOutValue; }
      set { timeOutValue = value; OnPropertyChanged("TimeOutValue"); }
    }

    private TaskStyle style = default(TaskStyle);
    public TaskStyle Style
    {
      get { return style; }
      set { style = value; OnPropertyChanged("Style"); }
    }

    private bool useStub = true;
    public bool UseStub
    {
      get { return useStub; }
      set { useStub = value; OnPropertyChanged("UseStub"); }
    }

    private string stubName = default(string);
    [PropertyData]
    public string StubName
    {
      get { return stubName; }
      set
      {
        // Changing the stub resets the point to index 0, and that setter re-evaluates issues
        // again.
        stubName = value;
        OnPropertyChanged("StubName");
        InvalidateIssues();
        StubIndex = 0;
      }
    }

    private bool useStubIndex = true;
    public bool UseStubIndex
    {
      get { return useStubIndex; }
      set { useStubIndex = value; OnPropertyChanged("UseStubIndex"); }
    }

    private uint stubIndex = default(uint);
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
    /// Always false; values assigned are discarded.
    /// </summary>
    public bool IsQC { get { return false; } set { } }

    public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }
    #endregion

    #region ITaskControl Interface
    protected override void Unload()
    {
    }

    protected override void StatusReport()
    {
    }

    /// <summary>
    /// Stop and Pause both drive TaskControl to 0. Resume does nothing, so a paused calibration is
    /// not restarted.
    /// </summary>
    protected override void Stop()
    {
      RAFAPlugin.VDTree.VirtualOperator.AutoEDXCalib.TaskControl.RequestedPos = 0;
    }

    protected override void Pause()
    {
      RAFAPlugin.VDTree.VirtualOperator.AutoEDXCalib.TaskControl.RequestedPos = 0;
    }

    protected override void Resume(object data = null)
    {
    }

    /// <summary>
    /// Returns true at once; the work continues in Execute through RunTask.
    /// </summary>
    protected override bool Start()
    {
      RunTask(Execute);
      return true;
    }

    protected override void Load()
    {
    }

    public void Wipe(object data = null)
    {
      //Run-Time Wipe
    }
    #endregion

  }
}
