/*
 * Requests a stage overview image from the microscope and saves it, failing if no image arrives
 * within TimeOutValue minutes. Start creates a fresh CancellationTokenSource, shows a percentage
 * progress bar and hands StartInternal to RunTask. StartInternal races the overview request
 * against a delay, and both share the token that Stop cancels. The progress bar is hidden on
 * success and again in Unload, and Dispose releases the token source.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Aspex.Internal.SDK;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using System.Drawing;

namespace RAFA.Tasks
{
    [SupportedMicroscope(SEMModelType.DSEM)]
    public class SaveStageOverviewTask : Task2, ITask
    {
        private bool _disposed;

        private CancellationTokenSource _cancellation;
        private int id;
        private bool stopOnFailure;
        /// <summary>
        /// Timeout in minutes, used by Task.Delay in StartInternal; the default gives one minute.
        /// </summary>
        private int timeOutValue = 1;
        private TaskStyle style;

        public static string Name = Resources.SaveStageOverviewTask_Name;
        public static TaskCategory Category = TaskCategory.Stage;
        public static bool IsEnabled = true;


        public LocalizedString LocalizedName => Resources.ResourceManager.GetLocalizatedString("SaveStageOverviewTask_Name");

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new SaveStageOverviewTaskGUI(this);
        }

        /// <summary>
        /// The _disposed guard makes repeated calls release the token source only once;
        /// GC.SuppressFinalize runs only when called through the public Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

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

        protected override void GetIssues(IssuesCollection issues)
        {
        }

        public int ID
        {
            get { return id; }
            set { id = value; OnPropertyChanged(nameof(ID)); }
        }

        /// <summary>
        /// PropertyData is the attribute TaskClonner passes to ObjectSummary.Summarize, so it
        /// selects the settings copied when a task is cloned.
        /// </summary>
        [PropertyData]
        public bool StopOnFailure
        {
            get { return stopOnFailure; }
            set { stopOnFailure = value; OnPropertyChanged(nameof(StopOnFailure)); }
        }

        [PropertyData]
        public int TimeOutValue
        {
            get { return timeOutValue; }
            set { timeOutValue = value; OnPropertyChanged(nameof(TimeOutValue)); }
        }

        public TaskStyle Style
        {
            get { return style; }
            set { style = value; OnPropertyChanged(nameof(Style)); }
        }

        public bool UseStub { get { return false; } set { } }

        public string StubName { get { return string.Empty; } set { } }

        public bool UseStubIndex { get { return false; } set { } }

        public uint StubIndex { get { return 0; } set { } }

        public bool IsQC { get { return false; } set { } }

        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        public void Wipe(object data = null)
        {
            
        }

        protected override void Unload()
        {
            // Hides the progress bar that Start shows, with the same arguments as the success path
            // in StartInternal.
            Plugin.AnnounceProgressBar(false,
                string.Empty,
                Aspex.Message.SEMMessage.ProgressBarButonMode.None
                , false,
                Aspex.Message.SEMMessage.ProgressBarMode.Percentage);
        }

        protected override void StatusReport()
        {
        }

        protected override void Stop()
        {
            // Cancels both the overview request and the timeout delay; StartInternal then stops
            // waiting. Before Start there is nothing to cancel.
            _cancellation?.Cancel();
        }

        protected override void Pause()
        {
        }

        protected override void Resume(object data = null)
        {
        }

        protected override bool Start()
        {
            // A new source for each run, so a token cancelled by an earlier run or by Stop does
            // not end this one at once.
            _cancellation = new CancellationTokenSource();
            Plugin.AnnounceProgressBar(
                true,
                Resources.SaveStageOverviewTask_ProgressBarMessage,
                Aspex.Message.SEMMessage.ProgressBarButonMode.None,
                true,
                Aspex.Message.SEMMessage.ProgressBarMode.Percentage);
            RunTask(StartInternal);
            return true;
        }

        private async Task<TaskFinished> StartInternal()
        {

            // The request and the delay share one token, so a single Cancel stops both.
            var stageOverviewRequest = new RafaStageOverviewRequest(Plugin, _cancellation.Token);
            var stageOverviewTask = stageOverviewRequest.Execute();
            var timeOutTask = System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(TimeOutValue), _cancellation.Token);
            
            TaskFinished taskResult;
            // WhenAny returns whichever task completes first, and comparing it to
            // stageOverviewTask picks the branch. With TimeOutValue 1 the image must arrive within
            // 60 seconds.
            if (await System.Threading.Tasks.Task.WhenAny(stageOverviewTask, timeOutTask) == stageOverviewTask)
            {
                // The returned byteArray is decoded by System.Drawing, so it must hold a format
                // Image.FromStream can read, otherwise it throws.
                var image = System.Drawing.Image.FromStream(new MemoryStream((await stageOverviewTask).byteArray));
                RAFAPlugin.SaveStageOverviewImage(image);
                Plugin.AnnounceProgressBar(
                    false,
                    string.Empty,
                    Aspex.Message.SEMMessage.ProgressBarButonMode.None,
                    false,
                    Aspex.Message.SEMMessage.ProgressBarMode.Percentage);
                taskResult = TaskFinished.Success(Resources.ResourceManager.GetLocalizatedString("Task_succeeded"));
            }
            else
            {
                // A stop cancels the delay too: awaiting it then ends the task quietly instead of as a timeout.
                await timeOutTask;
                taskResult = TaskFinished.Failed(Resources.ResourceManager.GetLocalizatedString("Task_TaskFailedDueToTimeout"));
            }

            // Runs after either branch: after a success it ends the pending delay, after a timeout
            // it ends the pending overview request.
            _cancellation.Cancel();
            return taskResult;
        }

        protected override void Load()
        {
        }
    }
}
