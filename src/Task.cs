/*
 * Provides the shared base for tasks, built around a status, an issue list and a runner. Status
 * changes are reported through OnTaskStatus, and issues are rebuilt lazily from GetIssues plus a
 * hardware-support check. RunTask awaits a task body and turns its TaskFinished result into
 * success, failure or a pause request. Task2 adds Control, which maps each TaskControl command to
 * a pair of status changes around an abstract hook. SetRafaPlugin must come before RecordMessage
 * or RequestImage, and TaskContext must be initialized before Issues or the indexer are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ThermoScientific.Image;
using ThermoScientific.Localization;
using ThermoScientific.Logging;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using Task = System.Threading.Tasks.Task;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using Aspex.Internal.EDS;
using ThermoScientific.AFA.Enums;
using Aspex.Internal.SDK.VirtualDevices;
using System.Windows.Controls;
using RAFA.Tasks;

namespace RAFA
{
   /// <summary>
   /// Base class for all tasks.
   /// </summary>
   public abstract class Task : Notifies, ITaskStatus, IDataErrorInfo
   {
      protected const uint INVALID_STUB_INDEX = 10515;
      /// <summary>
      /// Static, so a derived type that does not redeclare it shares this one; RecordMessage reads
      /// a public field named Name from the concrete type through Type.GetField, which does not
      /// return a base class's static field.
      /// </summary>
      public static string Name;
      public static TaskCategory Category;
      public static bool IsEnabled;
      /// <summary>
      /// Built on the first IsTaskSupported call from the concrete type's
      /// SupportedMicroscopeAttribute instances, including inherited ones; with none, the task
      /// counts as unsupported.
      /// </summary>
      private readonly Lazy<List<SupportedMicroscopeAttribute>> _supportedMicroscopesAttributeList;

      protected Task()
      {
         // The logger is created for the concrete type, so log entries carry the derived class
         // name.
         Log = LoggerManager.Create(GetType());
         _supportedMicroscopesAttributeList =
            new Lazy<List<SupportedMicroscopeAttribute>>(() =>
                 (from attribute in GetType().GetCustomAttributes(typeof(SupportedMicroscopeAttribute), true)
                  select attribute as SupportedMicroscopeAttribute).ToList()
            );
      }

      private ThermoScientific.RAFA.Enums.TaskStatus currentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Uninitialized;
      public event TaskStatusHandler OnTaskStatus;
      public ThermoScientific.RAFA.Enums.TaskStatus CurrentStatus {
         get {
            return this.currentStatus;
         }
         // Going through the setter raises OnTaskStatus with 0 as its third argument and then a
         // CurrentStatus property change.
         set {
            this.currentStatus = value;
            if (this.OnTaskStatus != null) {
               this.OnTaskStatus(this, value, 0);
            }
            this.OnPropertyChanged("CurrentStatus");
         }
      }

      protected
        void OnTaskSucceeded(LocalizedString message = null)
      {
         // Writes the field rather than the property, so subscribers get the message through
         // OnTaskStatus but no CurrentStatus property-changed notification follows; Task2.Control
         // relies on this changed field to keep the status it reports.
         this.currentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Succeeded;
         if (this.OnTaskStatus != null) {
            this.OnTaskStatus(this, ThermoScientific.RAFA.Enums.TaskStatus.Succeeded, message);
         }
      }

      internal void OnTaskFailed(LocalizedString message)
      {
         // Like OnTaskSucceeded, it bypasses the setter, so there is no property-changed
         // notification.
         this.currentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Failed;
         if (this.OnTaskStatus != null) {
            this.OnTaskStatus(this, ThermoScientific.RAFA.Enums.TaskStatus.Failed, message);
         }
      }

      private RAFAPlugin _plugin;
      public RAFAPlugin Plugin {
         get { return _plugin; }
         private set {
            _plugin = value;
            OnPropertyChanged("Plugin");
         }
      }

      public virtual void SetRafaPlugin(RAFAPlugin pPlugin) {
         Plugin = pPlugin;
      }

      protected System.Threading.Tasks.Task<GrayscaleBitmap> RequestImage()
      {
         // The pixel dimension and scan speed are read only for the log line; the image itself
         // comes from the stage request.
         float hPixelDim = RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.HPixelDim.Value.Quantity;
         float fScanSpeed = RAFAPlugin.VDTree.VirtualSEM.Imaging.Scanning.ScanSpeed.Value.Quantity;

      	RecordMessage(LogLevel.Information, "ImageRequest", new LocalizedString("{0} {1} / {2}", RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_RequestingAnImageAt"), hPixelDim, fScanSpeed));

         using (var request = new RafaStageImageRequest(Plugin))
            return request.Execute();
      }

      [Obsolete("Use Task version instead.")]
      protected void RequestImage(Action<GrayscaleBitmap> continuation)
      {
         // A refused request, or a continuation that throws, fails the task with its reason.
         RequestImage().Then(continuation).ContinueWith(request =>
         {
            // A faulted task's Exception is an AggregateException, so the inner exception carries
            // the error that is saved and shown.
            FEI.Common.CrashHandling.UnhandledExceptionFactory.SaveToFile(request.Exception.InnerException);
            OnTaskFailed(new LocalizedString("{0}", request.Exception.InnerException.Message));
         }, TaskContinuationOptions.OnlyOnFaulted);
      }         

      public event TaskRequestRAFAStop OnRequestRAFAStop;
      /// <summary>
      /// Raised when RunTask receives a Pause result; the cast requires the concrete task to
      /// implement ITask, or an InvalidCastException follows.
      /// </summary>
      private void RequestTaskPause() {
         if (this.OnRequestRAFAStop != null) {
            this.OnRequestRAFAStop((ITask)this, TaskControl.Pause);
         }
      }

      public event TaskRunStatusDataHandler OnRunStatusDataEntry;
      protected void RunStatusDataEntry(RunStatusDataType pRunStatusDataType, string pCurrentRunFullName, int pRunNo, int pTileNumber, int pRunParticleCount)
      {
         if (OnRunStatusDataEntry != null)
            OnRunStatusDataEntry(pRunStatusDataType, pCurrentRunFullName, pRunNo, pTileNumber, pRunParticleCount);
      }

      /// <summary>
      /// Gathers recipe issues for one pass of GetIssues; the string overloads always create
      /// Error-kind issues.
      /// </summary>
      protected class IssuesCollection
      {
         private readonly List<RecipeIssue> _issues = new List<RecipeIssue>();

         public void Add(RecipeIssue issue) {
            _issues.Add(issue);
         }

         public void Add(string message) {
            _issues.Add(new RecipeIssue(message, RecipeIssue.IssueKind.Error));
         }

         public void Add(string property, string message) {
            _issues.Add(new RecipeIssue(property, message, RecipeIssue.IssueKind.Error));
         }

         public IEnumerable<RecipeIssue> Issues() {
            return _issues;
         }


         /// <summary>
         /// Joins every message for the property, so "too low" and "not set" give "too low, not
         /// set"; null means no error to IDataErrorInfo.
         /// </summary>
         public string ForProperty(string property) {
            var messages = (from x in _issues where x.Property == property select x.Message)
               .ToArray();
            if (messages.Any()) {
               return string.Join(", ", messages);
            }
            return null;
         }
      }


      /// <summary>
      /// Called when the task needs to know its list of issues, either with its current settings, or when the task is enabled or disabled.
      /// </summary>
      protected abstract void GetIssues(IssuesCollection issues);

      private IssuesCollection _issues;
      /// <summary>
      /// Starts false, so the first read of Issues builds the collection.
      /// </summary>
      private bool _issuesValid;
      /// <summary>
      /// Fixed culture so output-record text does not vary with the machine's culture.
      /// </summary>
      protected static CultureInfo USCulture = new CultureInfo("en-US");
      /// <summary>
      /// The set of issues found with the current task settings. Not watertight! may be ommitted or transient, such as when handling the result from a target selector.
      /// </summary>
      public IEnumerable<RecipeIssue> Issues {
         get {
            if (!_issuesValid) {
               // A corrupted-stage issue comes from AddStageIssue, not from GetIssues, so it is
               // carried across the rebuild; any other stage issue added that way is dropped.
               bool IsCorruptedStageIssue = _issues?.Issues().Any(x => x.Message.Equals(RAFA.Properties.Resources.Corrupted_Stage)) ?? false;
               _issues = new IssuesCollection();
               if (IsCorruptedStageIssue)
                  _issues.Add(new RecipeIssue(RAFA.Properties.Resources.Corrupted_Stage, RecipeIssue.IssueKind.Error));
               GetIssues(_issues);
               CheckHwSupportIssue(_issues);
               _issuesValid = true;
            }
            return _issues.Issues();
         }
      }

      /// <summary>
      /// The property change makes bound views read Issues again, and that read rebuilds the
      /// collection.
      /// </summary>
      public void InvalidateIssues() {
         _issuesValid = false;
         OnPropertyChanged("Issues");
      }

      protected void RecordMessage(LogLevel level, string entryName, LocalizedString message)
      {
         Plugin.OutputRecord.LogMessage(entryName, message.ToString(USCulture));
         // Throws if the concrete type has no public static field named Name, because GetValue is
         // then called on null.
         String TaskNameStr = this.GetType().GetField("Name").GetValue(null).ToString();
         Plugin.PublishString(level, new LocalizedString("{0} - {1}", TaskNameStr, message));
      }

      protected void RecordMessage(LogLevel level, string entryName, string message)
      {
         Plugin.OutputRecord.LogMessage(entryName, message);
         String TaskNameStr = this.GetType().GetField("Name").GetValue(null).ToString();
         Plugin.PublishString(level, new LocalizedString("{0} Output: {1}", TaskNameStr, message));
      }

      /// <summary>
      /// Builds a fresh collection on each call without using the cache, so issues added through
      /// AddStageIssue never appear per property here.
      /// </summary>
      public string this[string columnName] {
         get {
            var issues = new IssuesCollection();
            GetIssues(issues);
            CheckHwSupportIssue(issues);
            return issues.ForProperty(columnName);
         }
      }

      public string Error {
         // string.Join formats each RecipeIssue through its ToString.
         get { return string.Join(", ", Issues); }
      }

      /// <summary>
      /// Exceptions are caught inside because an async void method has no task to carry them. An
      /// OperationCanceledException ends the run without reporting any status, and a result status
      /// outside the three cases does the same.
      /// </summary>
      protected async void RunTask(Func<Task<TaskFinished>> taskExecution)
      {
         // Power, pause and sample-control tasks skip the holder check; for the others, a
         // stage-connected value of exactly zero fails the task without running the body.
         if (!(this is PowerTask) && !(this is PauseTask) && !(this is SampleControlTask) && (Math.Abs(RAFAPlugin.VDTree.VirtualSEM.SmallStage.StageConnected.EngineValue.Quantity) <= 0f)) {
            OnTaskFailed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_SampleHolderNotLoaded"));
            return;
         }
         // Counted only after the holder check, so a refused run never shows as working; the
         // finally block decrements even after an exception or a cancellation.
         System.Threading.Interlocked.Increment(ref _works);
         try {
            var result = await taskExecution();
            switch (result.Status) {
               case TaskFinished.StatusE.Success:
                  OnTaskSucceeded(result.Message);
                  break;
               case TaskFinished.StatusE.Failure:
                  OnTaskFailed(result.Message);
                  break;
               case TaskFinished.StatusE.Pause:
                  RequestTaskPause();
                  break;
            }
         }
         catch (OperationCanceledException) {
         }
         catch (Exception e) {
            FEI.Common.CrashHandling.UnhandledExceptionFactory.SaveToFile(e);
            Log.LogError(default(EventId), e, RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_ExceptionThrownWhenRunningTheTask"));
            OnTaskFailed(RAFA.Properties.Resources.ResourceManager.GetLocalizatedString("Task_ExceptionThrownWhenRunningTheTask"));
         }
         finally {
            System.Threading.Interlocked.Decrement(ref _works);
         }
      }

      private int _works;
      /// <summary>Whether work started through RunTask is still on its way to report the task's outcome.</summary>
      internal bool IsWorking => _works > 0;

      private bool IsTaskSupported()
      {
         // Throws InvalidOperationException if TaskContext has not been initialized.
         ThermoScientific.AFA.Enums.SEMModelType currentModel = TaskContext.Instance.Values.GetSemModel();
         foreach (var attribute in _supportedMicroscopesAttributeList.Value)
            if (attribute.Model == currentModel)
               return true;
         return false;
      }

      private void CheckHwSupportIssue(IssuesCollection issues)
      {
         if (!IsTaskSupported())
            issues.Add(RAFA.Properties.Resources.Task_HwSupportIssue);
      }

      /// <summary>
      /// Adds to the cached collection without invalidating it, so the issue shows at once but
      /// survives the next rebuild only as a corrupted-stage issue.
      /// </summary>
      public void AddStageIssue(RecipeIssue issue)
      {
         if (_issues == null)
            _issues = new IssuesCollection();

         _issues.Add(issue);
      }

      public void ClearAllIssues()
      {
         // Leaves _issuesValid as it is, so while the cache is valid Issues returns nothing until
         // InvalidateIssues is called.
         _issues = new IssuesCollection();
      }

      protected readonly ILogger Log;

      public abstract UserControl CreateSettingsGUI(ITaskGUIParent parent);

   }

   public abstract class Task2 : Task, ITaskControl
   {
      /// <summary>
      /// Every handled command except StatusReport sets a transitional status, calls its hook and
      /// then sets the settled status, each time through the setter so events fire. Load starts the
      /// duration estimate before loading, and Unload stops it after unloading.
      /// </summary>
      public bool Control(TaskControl pControl, object pData)
      {
         switch (pControl) {
            case TaskControl.Load:
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Loading;
               this.Plugin.RafaDurationEstimate.StartTask((ITask)this);
               this.Load();
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Loaded;
               return true;
            case TaskControl.Start:
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Starting;
               // A refused start leaves the status at Starting and returns false.
               if (!this.Start()) {
                  return false;
               }
               // If Start already reported an outcome through OnTaskSucceeded or OnTaskFailed,
               // that status is kept rather than overwritten with Started.
               if (this.CurrentStatus == ThermoScientific.RAFA.Enums.TaskStatus.Starting)
                  this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Started;
               return true;
            case TaskControl.Resume:
               this.Resume(pData);
               // Resuming reloads the task, so it passes through Loading and Loaded and starts the
               // duration estimate again.
               this.Control(TaskControl.Load, pData);
               return true;
            case TaskControl.Pause:
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Pausing;
               this.Pause();
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Paused;
               return true;
            case TaskControl.Abort:
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Aborting;
               this.Stop();
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Aborted;
               return true;
            case TaskControl.StatusReport:
               this.StatusReport();
               return true;
            case TaskControl.Unload:
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Unloading;
               this.Unload();
               this.Plugin.RafaDurationEstimate.StopTask((ITask)this);
               this.CurrentStatus = ThermoScientific.RAFA.Enums.TaskStatus.Unloaded;
               // Unload and unknown commands return false, unlike the other handled commands.
               return false;
            default:
               return false;
         }
      }

      protected abstract bool Start();
      protected abstract void Load();
      protected abstract void Resume(object data = null);
      protected abstract void Pause();
      protected abstract void Stop();
      protected abstract void StatusReport();
      protected abstract void Unload();

   }
}
