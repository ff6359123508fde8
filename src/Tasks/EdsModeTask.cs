/*
 * A system task, disabled by default, that switches the EDS detector to the chosen XIA mode by
 * running SetEdsXiaMode on the task device tree. Start creates a new cancellation source and hands
 * Execute to RunTask. Stop and Pause cancel that source, and Dispose releases it. GetIssues checks
 * for an XIA-compatible detector, with a different test depending on the microscope model. The
 * stub-related properties return fixed values and ignore assignments.
 */
using System;
using System.IO;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.AFA.Enums;

using RAFA.Properties;

using Aspex.Internal;
using Aspex.Internal.EDS;
using Aspex.Internal.SDK;

namespace RAFA.Tasks
{
  [SupportedMicroscope(SEMModelType.Apreo)]
  [SupportedMicroscope(SEMModelType.Apreo2)]
  [SupportedMicroscope(SEMModelType.Harmony)]
  [SupportedMicroscope(SEMModelType.Quattro)]
  public class EdsModeTask : Task2, ITask, ITaskStatus, ITaskControl, IDisposable
  {
    public static string Name = Resources.EdsModeTask_Name;
    public static TaskCategory Category = TaskCategory.System;
    public static bool IsEnabled = false;

    private XIAMode _desiredEdsMode = default(XIAMode);
    /// <summary>
    /// Null until Start runs. Stop tolerates that with ?., but Pause requires Start to have run
    /// first.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private bool _disposed;

    public ThermoScientific.Localization.LocalizedString LocalizedName
    {
      get { return Resources.ResourceManager.GetLocalizatedString("EdsModeTask_Name"); }
    }

    #region ITask Interface Related
    [PropertyData]
    public XIAMode DesiredEdsMode
    {
      get { return _desiredEdsMode; }
      set { _desiredEdsMode = value; OnPropertyChanged("DesiredEdsMode"); }
    }

    public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
    {
      return new EdsModeTaskGUI(this, parent);
    }

    /// <summary>
    /// The _disposed flag makes repeated calls do nothing; SuppressFinalize is called only when the
    /// argument is true.
    /// </summary>
    private void DoDispose(bool disposing)
    {
      if (!_disposed)
      {
        _cancellation?.Dispose();
        _disposed = true;
        if (disposing)
          GC.SuppressFinalize(this);
      }
    }

    public void Dispose()
    {
      DoDispose(true);
    }

    #endregion

    #region Issues

    /// <summary>
    /// Models are compared by enum value. Those up to Harmony count as lacking a detector when IA
    /// gain is 0; later models count as lacking one when the detector type is unknown. Both cases
    /// add the same issue.
    /// </summary>
    protected override void GetIssues(Task.IssuesCollection issues)
    {
      var model = TaskContext.Instance.Values.GetSemModel();

      if ((int)model <= (int)SEMModelType.Harmony)
      {
        if (TaskContext.Instance.Values.GetEdsIaGain() == 0)
        {
          issues.Add(Resources.EdsModeTask_IssueXIACompatibleDetectorOnly);
        }
      }
      else
      {
        if (TaskContext.Instance.Values.GetEdsDetectorType() == Aspex.Internal.EDS.EDSDetectorType.EDSDETECTOR_UNKNOWN)
        {
          issues.Add(Resources.EdsModeTask_IssueXIACompatibleDetectorOnly);
        }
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
    #endregion

    #region ITaskParameters Interface
    private bool stopOnFailure = default(bool);
    [PropertyData]
    public bool StopOnFailure
    {
      get { return stopOnFailure; }
      set { stopOnFailure = value; OnPropertyChanged("StopOnFailure"); }
    }
    /// <summary>
    /// Starts at 1, unlike the other parameters, which start at their defaults.
    /// </summary>
    private int timeOutValue = 1;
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
    /// <summary>
    /// Fixed values: this task uses no stub or stage point, and assignments are ignored.
    /// </summary>
    public bool UseStub { get { return false; } }

    public string StubName { get { return string.Empty; } set { } }

    public bool UseStubIndex { get { return false; } }

    public uint StubIndex { get { return 0; } set { } }

    public bool IsQC { get { return false; } set { } }

    public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }
    #endregion

    /// <summary>
    /// A cancellation or exception from SetEdsXiaMode leaves Execute before the success result is
    /// built. The success message takes DesiredEdsMode as its format argument.
    /// </summary>
    private async Task<TaskFinished> Execute()
    {
      await new SetEdsXiaMode(RAFAPlugin.TaskVDTree, DesiredEdsMode).Execute(_cancellation.Token);

      return TaskFinished.Success(new LocalizedString(Resources.ResourceManager.GetLocalizatedString("Task_SucceedSettingEDSMode"), new object[] { DesiredEdsMode }));
    }

    #region ITaskControl Interface
    protected override void Unload()
    {
    }

    protected override void StatusReport()
    {
    }

    protected override void Stop()
    {
      _cancellation?.Cancel();
    }

    protected override void Pause()
    {
      // Pause cancels the same source as Stop, so pausing ends the mode change rather than
      // suspending it.
      _cancellation.Cancel();
    }

    protected override void Resume(object data = null)
    {
      // Deletes files in the Auto folder whose names begin with "AV" and this task's ID, except
      // .tif and .bmp files, and deletes the subfolders named the same way with their contents.
      var folderPath = string.Format("{0}\\Auto", RAFAPlugin.CurrentAnalysisDirectory);
      if (Directory.Exists(folderPath))
      {
        // Only the top level of Auto is scanned. The extension test is case-sensitive, so ".TIF"
        // is not excluded. The prefix match means that with ID 1, "AV12…" names match as well.
        foreach (string file in Directory.GetFiles(folderPath))
        {
          //ignore tif and bmp
          if (!(Path.GetExtension(file) == ".tif" || Path.GetExtension(file) == ".bmp"))
            if (Path.GetFileName(file).StartsWith(string.Format("AV{0}", ID)))
              File.Delete(file);
        }

        // The recursive delete removes each matching folder with everything inside it.
        foreach (string folder in Directory.GetDirectories(folderPath))
        {
          if (Path.GetFileName(folder).StartsWith(string.Format("AV{0}", ID)))
            Directory.Delete(folder, true);
        }
      }
    }

    protected override bool Start()
    {
      // A new source for each run means a cancellation from an earlier run does not carry over.
      _cancellation = new CancellationTokenSource();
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
