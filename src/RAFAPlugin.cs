using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using Microsoft.Extensions.Logging;
using RAFA.Output;
using RAFA.Properties;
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
   /// audit record and passes on what the host's streams deliver.
   /// </summary>
   public class RAFAPlugin
   {
      public static VirtualDeviceTree VDTree { get; private set; }
      public static VirtualDeviceTree TaskVDTree { get; private set; }
      public static string CurrentAnalysisDirectory { get; private set; }
      public static string CurrentRecipeFileName { get; private set; }

      private readonly TasksStateHandler _stateHandler;
      /// <summary>The task the run loop is running; its images are named after it.</summary>
      private static ITask _runningTask;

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
      /// Saves an image of the running task as a TIF named by the task, its ID (counted per task type) and the image
      /// type in the Auto folder of the analysis.
      /// </summary>
      public static void SaveTaskBitmapImageAsTif(int id, ThermoScientific.Image.GrayscaleBitmap image, ThermoScientific.Utils.Utils.ImageTypes type = ThermoScientific.Utils.Utils.ImageTypes.None)
      {
         var directory = CurrentAnalysisDirectory + "\\Auto";
         Directory.CreateDirectory(directory);
         var tiff = new ThermoScientific.File.TIFF.TiffBuilder(Path.Combine(directory, $"{_runningTask?.GetType().Name}{id}_{type}.tif"));
         tiff.SetImage(image);
         tiff.Save();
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
      /// </summary>
      public static void ResetScanningSettings(VirtualDeviceTree vdTree, uint resolution = 512, double? level = null)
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
      public async Task<bool> RunRecipe(string recipeFileName)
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
         return await Run(recipe.ExpandToExecutionTasks().Cast<ITask>().ToList());
      }

      /// <summary>
      /// Runs the tasks one after another: each is loaded, started, awaited until it succeeds or fails, and unloaded.
      /// A failed task marked StopOnFailure ends the run. Returns whether every task ran.
      /// </summary>
      public async Task<bool> Run(IList<ITask> tasks)
      {
         PublishString(LogLevel.Information, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAStarted"));
         RafaDurationEstimate.SetExecutionTasks(tasks.ToList(), () => StageFile, FieldWidth, FieldWidth,
            () => VDTree.LocalDevices.DisplayWidth.EngineValue.Quantity, SendRemainingTime);
         RafaDurationEstimate.StartRafa();
         _stateHandler.SetTasks(tasks);

         bool completed = true;
         foreach (var task in tasks)
         {
            if (await RunTask(task, tasks) == TaskStatus.Failed && task.StopOnFailure)
            {
               PublishString(LogLevel.Error, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAFailedATaskFailedWhichWasMarkedStopOnFailure"));
               completed = false;
               break;
            }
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

      private async Task<TaskStatus> RunTask(ITask task, IList<ITask> tasks)
      {
         var finished = new TaskCompletionSource<TaskStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
         var rafaTask = (Task)task;
         TaskStatusHandler onStatus = (sender, status, message) =>
         {
            OutputRecord.LogMessage(task.GetType().Name + " " + task.ID, status + (message is LocalizedString why ? ": " + why : ""));
            _stateHandler.Update(tasks);
            if (message is LocalizedString text)
               PublishString(status == TaskStatus.Failed ? LogLevel.Error : LogLevel.Information, text);
            if (status == TaskStatus.Succeeded || status == TaskStatus.Failed)
               finished.TrySetResult(status);
         };
         TaskRequestRAFAStop onStop = (sender, control) => sender.Control(control, null);
         TaskRunStatusDataHandler onRunStatus = (type, runName, runNo, tile, particles) =>
            OutputRecord.LogMessage("RunStatus", $"{type} {runName} {runNo} {tile} {particles}");

         _runningTask = task;
         rafaTask.SetRafaPlugin(this);
         rafaTask.OnTaskStatus += onStatus;
         rafaTask.OnRequestRAFAStop += onStop;
         rafaTask.OnRunStatusDataEntry += onRunStatus;
         try
         {
            task.Control(TaskControl.Load, null);
            task.Control(TaskControl.Start, null);
            var outcome = await finished.Task;
            task.Control(TaskControl.Unload, null);
            return outcome;
         }
         finally
         {
            rafaTask.OnTaskStatus -= onStatus;
            rafaTask.OnRequestRAFAStop -= onStop;
            rafaTask.OnRunStatusDataEntry -= onRunStatus;
         }
      }
   }
}
