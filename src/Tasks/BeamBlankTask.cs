/*
 * Declares a system task, switched off through IsEnabled, whose only setting is a Blank or UnBlank
 * mode. Start, Stop, Pause, Load and Unload issue no device requests. The stub, timeout and QC
 * members return fixed values, and their setters drop any input. Resume only removes leftover
 * files and folders prefixed with "BB" plus the task ID from the analysis "Auto" folder.
 */
using Aspex.Internal.SDK;
using RAFA.Properties;
using System;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

namespace RAFA.Tasks
{
  /// <summary>
  /// Task for the listed microscope models; ID, Progress, StopOnFailure, Style and Mode keep their
  /// values and raise change notices, while the other ITask members are fixed.
  /// </summary>
  [SupportedMicroscope(SEMModelType.FEICQuanta)]
  [SupportedMicroscope(SEMModelType.FEIFIB)]
  [SupportedMicroscope(SEMModelType.LeoFIB)]
  public class BeamBlankTask : Task2, ITask, ITaskStatus, ITaskControl
  {
    private BeamBlankTask.BlankMode mode;
    private int id;
    private int progress;
    private bool stopOnFailure;
    private TaskStyle style;

    public static string Name = Resources.BeamBlankTask_Name;
    public static TaskCategory Category = TaskCategory.System;
    public static bool IsEnabled = false;
    public ThermoScientific.Localization.LocalizedString LocalizedName => Resources.ResourceManager.GetLocalizatedString("BeamBlankTask_Name");

    /// <summary>
    /// Setting the mode stores it and raises a change notice.
    /// </summary>
    public BlankMode Mode
    {
      get
      {
        return this.mode;
      }
      set
      {
        this.mode = value;
        this.OnPropertyChanged(nameof (Mode));
      }
    }

    /// <summary>
    /// The settings GUI is created without a reference to this task or to its parent.
    /// </summary>
    public override System.Windows.Controls.UserControl CreateSettingsGUI(ITaskGUIParent parent)
    {
      return new BlankTaskGUI();
    }

    /// <summary>
    /// No issues are ever added, whatever the mode or other settings.
    /// </summary>
    protected override void GetIssues(IssuesCollection issues)
    {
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

    /// <summary>
    /// Fixed at 0 and read-only, unlike the other fixed members, which accept a value and drop it.
    /// </summary>
    public int TimeOutValue
    {
      get
      {
        return 0;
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
        return false;
      }
      set
      {
      }
    }

    /// <summary>
    /// Always returns an empty string and drops any value assigned.
    /// </summary>
    public string StubName
    {
      get
      {
        return string.Empty;
      }
      set
      {
      }
    }

    public bool UseStubIndex
    {
      get
      {
        return false;
      }
      set
      {
      }
    }

    public uint StubIndex
    {
      get
      {
        return 0U;
      }
      set
      {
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

    public void Wipe(object data = null)
    {
    }

    protected override void Unload()
    {
    }

    protected override void StatusReport()
    {
    }

    protected override void Stop()
    {
    }

    protected override void Pause()
    {
    }

    /// <summary>
    /// Deletes this task's files under the analysis "Auto" folder and its subfolders.
    /// Returns at once if the folder does not exist.
    /// </summary>
    protected override void Resume(object data = null)
    {
      string path = string.Format("{0}\\Auto", RAFAPlugin.CurrentAnalysisDirectory);
      if (!System.IO.Directory.Exists(path))
        return;
      foreach (string file in System.IO.Directory.GetFiles(path))
      {
        // Only non-image files carrying the task's prefix go; e.g. with ID 4, BB4_x.log is deleted
        // while BB4_x.tif and BB4_x.bmp stay.
        if ((System.IO.Path.GetExtension(file) != ".tif" && System.IO.Path.GetExtension(file) != ".bmp") && System.IO.Path.GetFileName(file).StartsWith(string.Format("BB{0}", this.ID)))
          System.IO.File.Delete(file);
      }
      foreach (string directory in System.IO.Directory.GetDirectories(path))
      {
        // Matching subfolders are deleted recursively with all their contents, images included.
        if (System.IO.Path.GetFileName(directory).StartsWith(string.Format("BB{0}", this.ID)))
          System.IO.Directory.Delete(directory, true);
      }
    }

    /// <summary>
    /// Returns true at once without making any device request.
    /// </summary>
    protected override bool Start()
    {
      return true;
    }

    protected override void Load()
    {
    }

    /// <summary>
    /// The two modes the task can be set to.
    /// </summary>
    public enum BlankMode
    {
      Blank,
      UnBlank,
    }
  }
}
