using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using Microsoft.Extensions.Logging;
using RAFA.Output;
using RAFA.Properties;
using RAFA.Tasks;
using ThermoScientific.AFA.DataTypes;
using ThermoScientific.File.Stage;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using TaskStatus = ThermoScientific.RAFA.Enums.TaskStatus;
using TaskControl = ThermoScientific.RAFA.Enums.TaskControl;

namespace RAFA
{
   public delegate void ImageRowHandler(_MSAImageRow8 pNewRow);
   public delegate void StageOverviewHandler(_MSAImage pImage);
   public delegate void NewParticleHandler(TokenValueMap pParticle);

   /// <summary>
   /// The plug-in the host loads. The host hands it the instrument's device trees, its message streams and the
   /// analysis folder; the plug-in then runs lists of tasks on the instrument, announces their states, keeps the
   /// audit record and passes on what the host's streams deliver. A run keeps its files in the analysis folder: the
   /// progress file, the resume (P2) file and, when it analyses stubs, a run folder under AFAData with the analyses'
   /// template, the run status and a folder per analysis.
   /// </summary>
   public class RAFAPlugin
   {
      public static VirtualDeviceTree VDTree { get; private set; }
      public static VirtualDeviceTree TaskVDTree { get; private set; }
      public static string CurrentAnalysisDirectory { get; private set; }
      public static string CurrentRecipeFileName { get; private set; }
      /// <summary>The folder of the analysis that runs (or ran last).</summary>
      public static string CurrentRunDirectory { get; internal set; }

      private readonly TasksStateHandler _stateHandler;
      /// <summary>The task the run loop is running; its images are named after it.</summary>
      private static ITask _runningTask;
      /// <summary>Where the run stands, kept in the resume file as it goes.</summary>
      private SRAFAFile _resumeFile;
      private bool _stopRequested;

      public RAFAPlugin(VirtualDeviceTree vdTree, VirtualDeviceTree taskVdTree, PlugInMessageStream plugInMessageStream,
         MessageStream imageStream, MessageStream edsStream, string analysisDirectory)
      {
         VDTree = vdTree;
         TaskVDTree = taskVdTree;
         CurrentAnalysisDirectory = analysisDirectory;
         PlugInMessageStream = plugInMessageStream;
         ImageStream = imageStream;
         EDSStream = edsStream;

         // The context is made once per process; a later plug-in points it at its own tree.
         var contextGetter = new VdTreeTaskContextGetter(vdTree);
         try { TaskContext.Initialize(contextGetter); }
         catch (InvalidOperationException) { TaskContext.Instance.Values = contextGetter; }

         OutputRecord = new JuxtaposedAutomatedFeatureAnalysisRecord(Path.Combine(analysisDirectory, "JAFAR.txt"));
         ProgressTxt = new ProgressFileManager(Path.Combine(analysisDirectory, "progress.txt"));
         ProgressTxt.ProgressFileUpdated += (sender, text) =>
         {
            OutputRecord.LogFileEvent(JAFARFileTypes.Progress, JAFARFileActions.Saved, Path.Combine(analysisDirectory, "progress.txt"));
            var msg = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.PLUGIN, (uint)RAFAMessageTypes.rafaProgressTxtFile, 0);
            msg.data = Serialize.rawSerialize(text);
            PlugInMessageStream.PublishMessage(SubscriptionType.MULTIPLE, msg);
         };
         _stateHandler = new TasksStateHandler(plugInMessageStream);
         imageStream.AllMessagesEvent += (msg, type) =>
         {
            if (msg is _MSAImageRow8 row)
               OnImageRow?.Invoke(row);
            else if (msg is _MSAImage image)
               OnStageOverview?.Invoke(image);
            else if (msg is TokenValueMap particle)
               OnNewParticle?.Invoke(particle);
         };
      }

      public PlugInMessageStream PlugInMessageStream { get; }
      public MessageStream ImageStream { get; }
      public MessageStream EDSStream { get; }
      public JuxtaposedAutomatedFeatureAnalysisRecord OutputRecord { get; }
      public ProgressFileManager ProgressTxt { get; }
      public RafaDurationEstimate RafaDurationEstimate { get; } = new RafaDurationEstimate();
      public StgFile StageFile { get; private set; }
      public ThermoScientific.AFA.Enums.SEMModelType SEMModel => TaskContext.Instance.Values.GetSemModel();
      /// <summary>The recipe the host handed over last.</summary>
      public RafaRecipe Recipe { get; private set; }
      /// <summary>The tasks of the run, in the order they run.</summary>
      public IList<ITask> ExecutionTasks { get; private set; } = new List<ITask>();
      /// <summary>The run's folder and its analyses' template; the run status file (RunStatus.xml) is written beside it.</summary>
      public string RunDirectory { get; private set; }
      public string RunFullName { get; private set; }
      private string ResumeFileName => Path.Combine(CurrentAnalysisDirectory, "RAFA.p2");

      public event ImageRowHandler OnImageRow;
      public event StageOverviewHandler OnStageOverview;
      public event NewParticleHandler OnNewParticle;

      public void PublishString(LogLevel level, LocalizedString message)
      {
         OutputRecord.LogMessage(level.ToString(), message.ToString());
         var msg = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.LogMessage, 0, (uint)level);
         msg.data = Serialize.rawSerialize(message.ToString());
         PlugInMessageStream.PublishMessage(SubscriptionType.MULTIPLE, msg);
      }

      public void AnnounceProgressBar(bool pShow, string pMessage, SEMMessage.ProgressBarButonMode pButtonMode, bool pModal, SEMMessage.ProgressBarMode pMode)
      {
         var msg = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.ProgressBar, 0, 0);
         msg.data = Serialize.rawSerialize(new { Show = pShow, Message = pMessage, ButtonMode = pButtonMode.ToString(), Modal = pModal, Mode = pMode.ToString() });
         PlugInMessageStream.PublishMessage(SubscriptionType.MULTIPLE, msg);
      }

      /// <summary>
      /// Saves an image of the running task as a TIF named by the task, its ID (counted per task type), the image
      /// type and a number that keeps each save its own file, in the Auto folder of the analysis.
      /// </summary>
      public static void SaveTaskBitmapImageAsTif(int id, ThermoScientific.Image.GrayscaleBitmap image, ThermoScientific.Utils.Utils.ImageTypes type = ThermoScientific.Utils.Utils.ImageTypes.None)
      {
         var directory = CurrentAnalysisDirectory + "\\Auto";
         Directory.CreateDirectory(directory);
         string fileName;
         int number = 0;
         do fileName = Path.Combine(directory, $"{_runningTask?.GetType().Name}{id}_{type}_{++number}.tif");
         while (File.Exists(fileName));
         var tiff = new ThermoScientific.File.TIFF.TiffBuilder(fileName);
         tiff.SetImage(image);
         tiff.Save();
         (_runningTask as Task)?.Plugin?.OutputRecord.LogFileEvent(JAFARFileTypes.TIFF, JAFARFileActions.Saved, fileName);
      }

      /// <summary>
      /// Saves the stage overview the host delivered as a PNG in the analysis folder.
      /// </summary>
      public static void SaveStageOverviewImage(System.Drawing.Image image)
      {
         image.Save(Path.Combine(CurrentAnalysisDirectory, "StageOverview.png"), System.Drawing.Imaging.ImageFormat.Png);
      }

      /// <summary>
      /// Puts the scan back to the whole field at the given square resolution, centred and unzoomed.
      /// The auto-video and QC tasks pass -50 as a third setting; what it sets can't be told from them or from the
      /// devices, so nothing is set from it.
      /// </summary>
      public static void ResetScanningSettings(VirtualDeviceTree vdTree, uint resolution = 512, double? unknownSetting = null)
      {
         var scanning = vdTree.VirtualSEM.Imaging.Scanning;
         scanning.Zoom.RequestedValue = 1;
         scanning.HPixelDim.RequestedPos = scanning.VPixelDim.RequestedPos = resolution;
         scanning.HPixelOffset.RequestedPos = scanning.VPixelOffset.RequestedPos = resolution / 2;
      }

      /// <summary>
      /// Hands the feature-analysis engine the morphology rule file it applies to the particles it finds.
      /// </summary>
      public void SetMorphologyFileToEngine(string morphologyFile)
      {
         var msg = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.SetMorphologyFile, 0, 0);
         msg.data = Serialize.rawSerialize(morphologyFile);
         PlugInMessageStream.PublishMessage(SubscriptionType.SEMPANDA, msg);
      }

      /// <summary>
      /// Loads the recipe file the host hands over with its stage file, checks it and runs its execution list.
      /// A recipe that can't be loaded or run is reported with its issues.
      /// </summary>
      public async Task<bool> RunRecipe(string recipeFileName) => await RunRecipe(recipeFileName, null);

      /// <summary>
      /// The host's resume: the recipe runs again from the task the resume file names, in the run folder it names, its
      /// analysis skipping the fields it visited. A missing resume file is reported and nothing runs.
      /// </summary>
      public async Task<bool> ResumeRecipe(string recipeFileName)
      {
         var resume = SRAFAFile.CreateFromP2File(ResumeFileName);
         if (resume == null)
         {
            PublishString(LogLevel.Error, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_CantFindSRAFAFile"));
            return false;
         }
         OutputRecord.LogFileEvent(JAFARFileTypes.RAFA, JAFARFileActions.Loaded, ResumeFileName);
         PublishString(LogLevel.Information, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAResuming"));
         return await RunRecipe(recipeFileName, resume);
      }

      private async Task<bool> RunRecipe(string recipeFileName, SRAFAFile resume)
      {
         RafaRecipe recipe;
         try
         {
            recipe = RAFAFile.LoadFromFile(RafaXmlFile.Open(recipeFileName));
         }
         catch (Exception e)
         {
            OutputRecord.LogMessage("RecipeLoad", e.Message);
            PublishString(LogLevel.Error, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_ThereWasAnErrorLoadingARAFAFilePleaseTryAgain"));
            return false;
         }
         CurrentRecipeFileName = recipeFileName;
         Recipe = recipe;
         OutputRecord.LogFileEvent(JAFARFileTypes.RAFA, JAFARFileActions.Loaded, recipeFileName);
         StageFile = null;
         if (File.Exists(recipe.StageFileName))
         {
            try
            {
               StageFile = StgFile.Load(recipe.StageFileName);
               OutputRecord.LogFileEvent(JAFARFileTypes.Stage, JAFARFileActions.Loaded, recipe.StageFileName);
            }
            catch (Exception)
            {
               foreach (var task in recipe.AllTasks)
                  task.AddStageIssue(new RecipeIssue(Resources.Corrupted_Stage, RecipeIssue.IssueKind.Error));
            }
         }
         foreach (var issue in recipe.GetIssues())
            PublishString(issue.Kind == RecipeIssue.IssueKind.Error ? LogLevel.Error : LogLevel.Warning, new LocalizedString("{0} {1}", issue.Property, issue.Message));
         if (!recipe.CanBeRun)
            return false;
         return await Run(recipe.ExpandToExecutionTasks().Cast<ITask>().ToList(), resume);
      }

      /// <summary>The host's resume of a paused run: the paused task goes on.</summary>
      public void Resume() => _runningTask?.Control(TaskControl.Resume, null);

      /// <summary>The host's stop: the running (or paused) task is stopped and no further task starts.</summary>
      public void Stop()
      {
         _stopRequested = true;
         _runningTask?.Control(TaskControl.Abort, null);
      }

      /// <summary>An analysis finished a field: the resume file keeps it.</summary>
      public void FieldVisited(int fieldIndex)
      {
         _resumeFile.VisitedFields.Add(fieldIndex);
         SaveResumeFile();
      }

      private void SaveResumeFile()
      {
         if (_resumeFile.CreateP2File(ResumeFileName))
            OutputRecord.LogFileEvent(JAFARFileTypes.RAFA, JAFARFileActions.Saved, ResumeFileName);
      }

      /// <summary>
      /// Makes the run's records: the progress record the run's tasks write to and, for a run with analyses, its folder,
      /// the template listing the analyses and the run status file made from it (kept as it is when the run resumes).
      /// </summary>
      private void StartRunFiles(IList<ITask> tasks, SRAFAFile resume)
      {
         ProgressTxt.GetOrCreateNextRunProgressFile(null);
         RunDirectory = resume?.CurrentDirectory ?? Path.Combine(CurrentAnalysisDirectory, "AFAData", Recipe?.AnalysisName ?? "RAFA");
         _resumeFile = new SRAFAFile { CurrentDirectory = RunDirectory, VisitedFields = new List<int>() };
         var analyses = tasks.OfType<AnalyzeStagePointTaskBase>().ToList();
         RunFullName = RunDirectory + "\\" + Path.GetFileName(RunDirectory) + ".afa";
         if (analyses.Count == 0 || resume != null)
            return;
         Directory.CreateDirectory(RunDirectory);
         new XDocument(new XElement("AFAConfiguration", new XElement("AnalysisList", analyses.Select(a => new XElement("Analysis", new XAttribute("Name", a.RunName))))))
            .Save(RunFullName);
         OutputRecord.LogFileEvent(JAFARFileTypes.AFA, JAFARFileActions.Created, RunFullName);
         RunStatusFile.OutputDataToRunStatus(RunFullName, RunStatusFile.RunStatusDataType.Initial, 0, 1, 0, 0);
         OutputRecord.LogFileEvent(JAFARFileTypes.RunStatus, JAFARFileActions.Created, RunDirectory + "\\RunStatus.xml");
      }

      /// <summary>
      /// Runs the tasks one after another: each is loaded, started, awaited until it succeeds, fails or is aborted, and unloaded.
      /// A failed task marked StopOnFailure, or the host's stop, ends the run. A resumed run starts at the resume file's
      /// task, which is resumed with it. The resume file names the task about to run. Returns whether every task ran.
      /// </summary>
      public async Task<bool> Run(IList<ITask> tasks, SRAFAFile resume = null)
      {
         PublishString(LogLevel.Information, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAStarted"));
         int first = Math.Min(Math.Max(resume?.CurrentTaskIndex ?? 0, 0), tasks.Count);
         ExecutionTasks = tasks;
         RafaDurationEstimate.SetExecutionTasks(tasks.Skip(first).ToList(), () => StageFile, FieldWidth, FieldWidth,
            () => VDTree.LocalDevices.DisplayWidth.EngineValue.Quantity, SendRemainingTime);
         RafaDurationEstimate.StartRafa();
         _stateHandler.SetTasks(tasks);
         StartRunFiles(tasks, resume);
         _stopRequested = false;

         bool completed = true;
         for (int i = first; i < tasks.Count; i++)
         {
            var task = tasks[i];
            _resumeFile.CurrentTaskIndex = i;
            _resumeFile.VisitedFields = i == first && resume?.VisitedFields != null ? resume.VisitedFields : new List<int>();
            SaveResumeFile();
            var outcome = await RunTask(task, tasks, i == first ? resume : null);
            if (_stopRequested || outcome == TaskStatus.Failed && task.StopOnFailure)
            {
               if (!_stopRequested)
                  PublishString(LogLevel.Error, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAFailedATaskFailedWhichWasMarkedStopOnFailure"));
               completed = false;
               break;
            }
         }
         if (completed)
         {
            _resumeFile.CurrentTaskIndex = tasks.Count;
            SaveResumeFile();
            int analyses = tasks.OfType<AnalyzeStagePointTaskBase>().Count();
            if (analyses > 0)
               RunStatusFile.OutputDataToRunStatus(RunFullName, RunStatusFile.RunStatusDataType.Overall, 0, analyses, 0, 0);
         }
         PublishString(LogLevel.Information, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAFinished"));
         return completed;
      }

      /// <summary>
      /// Tells the client how long the rest of the run is expected to take.
      /// </summary>
      private void SendRemainingTime(TimeSpan remaining)
      {
         var msg = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.PLUGIN, (uint)RAFAMessageTypes.rafaRunningSampleMessage, 0);
         msg.data = Serialize.rawSerialize(remaining);
         PlugInMessageStream.PublishMessage(SubscriptionType.MULTIPLE, msg);
      }

      private float FieldWidth() => VDTree.LocalDevices.DisplayWidth.EngineValue.Quantity / VDTree.LocalDevices.Magnification.EngineValue.Quantity;

      private const int StopGraceMilliseconds = 2000;

      private async Task<TaskStatus> RunTask(ITask task, IList<ITask> tasks, SRAFAFile resume)
      {
         var finished = new TaskCompletionSource<TaskStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
         var rafaTask = (Task)task;
         TaskStatusHandler onStatus = (sender, status, message) =>
         {
            OutputRecord.LogMessage(task.GetType().Name + " " + task.ID, status + (message is LocalizedString why ? ": " + why : ""));
            // The client keeps a task's outcome: its unloading after the outcome is not announced.
            if (status != TaskStatus.Unloading && status != TaskStatus.Unloaded)
               _stateHandler.Update(new[] { task });
            if (message is LocalizedString text)
               PublishString(status == TaskStatus.Failed ? LogLevel.Error : LogLevel.Information, text);
            if (status == TaskStatus.Succeeded || status == TaskStatus.Failed)
               finished.TrySetResult(status);
            else if (status == TaskStatus.Aborted)
               // Work still on its way gets a moment to wind down and report the outcome; a task without any has ended.
               System.Threading.Tasks.Task.Delay(rafaTask.IsWorking ? StopGraceMilliseconds : 0).ContinueWith(_ => finished.TrySetResult(status));
         };
         TaskRequestRAFAStop onStop = (sender, control) => sender.Control(control, null);
         // A stage field is one e-field (1x1) here, so the e-field count is the field count.
         TaskRunStatusDataHandler onRunStatus = (type, runName, runNo, tile, particles) =>
         {
            // A routine's run failure names no run, so there is no run status file to write it to.
            if (string.IsNullOrEmpty(runName))
               return;
            RunStatusFile.OutputDataToRunStatus(runName, (RunStatusFile.RunStatusDataType)type, tile, runNo, tile, particles);
            OutputRecord.LogFileEvent(JAFARFileTypes.RunStatus, JAFARFileActions.Edited, runName.Substring(0, runName.LastIndexOf('\\')) + "\\RunStatus.xml");
         };

         _runningTask = task;
         rafaTask.SetRafaPlugin(this);
         rafaTask.OnTaskStatus += onStatus;
         rafaTask.OnRequestRAFAStop += onStop;
         rafaTask.OnRunStatusDataEntry += onRunStatus;
         try
         {
            try
            {
               task.Control(resume != null ? TaskControl.Resume : TaskControl.Load, resume);
               // A stop that came while the task loaded ends it before it starts.
               task.Control(_stopRequested ? TaskControl.Abort : TaskControl.Start, null);
            }
            catch (Exception e)
            {
               // A task whose Load or Start throws fails as a task whose work throws does.
               FEI.Common.CrashHandling.UnhandledExceptionFactory.SaveToFile(e);
               rafaTask.OnTaskFailed(Resources.ResourceManager.GetLocalizatedString("Task_ExceptionThrownWhenRunningTheTask"));
            }
            var outcome = await finished.Task;
            task.Control(TaskControl.Unload, null);
            return outcome;
         }
         finally
         {
            _runningTask = null;
            rafaTask.OnTaskStatus -= onStatus;
            rafaTask.OnRequestRAFAStop -= onStop;
            rafaTask.OnRunStatusDataEntry -= onRunStatus;
         }
      }
   }
}
