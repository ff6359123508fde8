using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Aspex.Internal.SDK;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Localization;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;

namespace RAFA.Tasks
{
    /// <summary>
    /// Test task: only recipe issues and the file list work. Every lifecycle method throws
    /// NotSupportedException, so the task cannot be loaded, started or stopped.
    /// </summary>
    [SupportedMicroscope(SEMModelType.Inspect)]
    [SupportedMicroscope(SEMModelType.FEI255)]
    [SupportedMicroscope(SEMModelType.Desktop)]
    [SupportedMicroscope(SEMModelType.Phenom)]
    public class MockTask : Task2, ITask, ITaskStatus, ITaskControl, ITaskWithFiles
    {
        /// <summary>
        /// Always null, unlike the other tasks, which read the name from resources.
        /// </summary>
        public LocalizedString LocalizedName { get { return null; } }

        #region RAFAPlugin members required by compiler

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            // There is no settings view; asking for one throws.
            throw new NotSupportedException();
        }

        #endregion

        #region RAFAPlugin members required by compiler

        [PropertyData]
        public bool HasWarning { get; set; }
        public RecipeIssue[] IssuesMock { get; set; }
        /// <summary>
        /// The optional warning is added first, then the mock issues in array order. A null
        /// IssuesMock adds nothing.
        /// </summary>
        protected override void GetIssues(IssuesCollection issues)
        {
            if (HasWarning)
                issues.Add(new RecipeIssue("Warning message!", RecipeIssue.IssueKind.Warning));
            if (IssuesMock != null)
                foreach (var item in IssuesMock)
                    issues.Add(item);
        }

        public int ID { get; set; }
        [PropertyData]
        public string FileName { get; set; }
        public IEnumerable<string> Files
        {
            // Always exactly one entry; when FileName is unset, that entry is null.
            get { return new[] { FileName }; }
        }

        public bool StopOnFailure { get; set; }
        #endregion

        #region TimeOutValue
        /// <summary>
        /// Gets the time-out value
        /// </summary>
        public int TimeOutValue
        {
            // Only this class can set it, and nothing here does, so it reads 0.
            get;
            private set;
        }
        #endregion

        #region Implement ITask

        /// <summary>
        /// These are plain auto-properties, so unlike the other tasks they raise no change
        /// notification.
        /// </summary>
        public TaskStyle Style { get; set; }

        public bool UseStub { get; set; }

        public string StubName { get; set; }

        public bool UseStubIndex{ get; set; }

        public uint StubIndex{ get; set; }

        #endregion

        #region Implement ITaskControl

        #region IsQC
        /// <summary>
        /// Is this an AFA QC Task
        /// </summary>
        public bool IsQC { get { return false; } set { } }
        #endregion
        #region IsAnalyzeStagePointTaskBase
        /// <summary>
        /// Is this an IStagePointTaskBase.
        /// </summary>
        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }
        #endregion

        #endregion

        #region Implement Task
        /// <summary>
        /// Unload
        /// </summary>
        protected override void Unload()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Status report
        /// </summary>
        protected override void StatusReport()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// stop
        /// </summary>
        protected override void Stop()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// pause
        /// </summary>
        protected override void Pause()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// resume
        /// </summary>
        /// <param name="data">Dummy variable</param>
        protected override void Resume(object data = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Start
        /// </summary>
        /// <returns>Returns 'true' when the task was started successfuly and can begin running in the background,
        /// Returns false in case the task can not be started (EG. because on an error)
        /// </returns>
        protected override bool Start()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Load
        /// </summary>
        protected override void Load()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Implement ITaskWipe

        /// <summary>
        /// Wipe
        /// </summary>
        /// <param name="data">Dummy variable</param>
        public void Wipe(object data = null)
        {
            	throw new NotSupportedException();
        }

        #endregion
    }
}
