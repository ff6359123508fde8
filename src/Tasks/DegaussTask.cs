/*
 * Runs a degauss by driving the degauss virtual device and waiting for it to report back. Start
 * attaches TaskControl_OnVDChanged to the device's change event and requests the finished
 * position. The handler then judges each current-value event by the engine position: the ready
 * position means success, the finished position means keep waiting, and any other position means
 * failure. Stop and Unload detach the same handler, and Stop also requests the ready position. The
 * stub and QC members return fixed values and ignore writes.
 */
using System.Windows.Controls;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using System.Resources;
using RAFA.Properties;
using ThermoScientific.Localization;
using ThermoScientific.Utils;
using ThermoScientific.Image;
using System.Timers;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    [SupportedMicroscopeAttribute(SEMModelType.Helios)]
    [SupportedMicroscopeAttribute(SEMModelType.Phenom)]
    [SupportedMicroscopeAttribute(SEMModelType.Hyperion)]
    [SupportedMicroscopeAttribute(SEMModelType.Quattro)]
    public class DegaussTask : Task2, ITask
	{	
        private int id;
		private bool stopOnFailure;
		/// <summary>
		/// Starts at 2 and is only read and written through TimeOutValue.
		/// </summary>
		private int timeOutValue = 2;
		private ThermoScientific.RAFA.Enums.TaskStyle style;
		
		#region Properties
		public LocalizedString LocalizedName
        {
            get { return Resources.ResourceManager.GetLocalizatedString(nameof(Properties.Resources.DegaussTask_Name)); }
        }

        public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
        {
            return new BlankTaskGUI();
        }

		protected override void GetIssues(IssuesCollection issues)
		{
			
		}

		public int ID
		{
			get { return id; }
			set { id = value; OnPropertyChanged(nameof(this.ID)); }
		}

		[PropertyData()]
		public bool StopOnFailure
		{
			get { return stopOnFailure; }
			set { stopOnFailure = value; OnPropertyChanged(nameof(this.StopOnFailure)); }
		}

		[PropertyData]
		public int TimeOutValue
		{
			get { return timeOutValue; }
			set { timeOutValue = value; OnPropertyChanged(nameof(this.TimeOutValue)); }
		}

		public ThermoScientific.RAFA.Enums.TaskStyle Style
		{
			get { return style; }
			set { style = value; OnPropertyChanged(nameof(this.Style)); }
		}

        /// <summary>
        /// The stub properties always read false, empty or 0 and discard writes, because a degauss
        /// uses no stage point.
        /// </summary>
        public bool UseStub
		{
			get { return false; }
			set { }
		}

        public string StubName
		{
			get { return string.Empty; }
			set { }
		}

        public bool UseStubIndex
        {
			get { return false; }
			set { }
		}

        public uint StubIndex
		{
			get { return 0; }
			set { }
		}
#endregion
        public static string Name = Resources.DegaussTask_Name;
        public static TaskCategory Category = TaskCategory.Automated;

        public static bool IsEnabled = true;

        #region IQTask Members
        public bool IsQC { get { return false; } set { } }
        #endregion

        public bool IsAnalyzeStagePointTaskBase { get { return false; } set { } }

        public void Wipe(object data = null)
        {
        }

        #region Task overrides
        protected override bool Start()
        {          
            // The handler is attached before the position is requested, so a change event raised
            // by the request itself is not missed.
            RAFAPlugin.TaskVDTree.VirtualOperator.Degauss.TaskControl.OnVDChanged += new VirtualDevice.OnVDChangedType(TaskControl_OnVDChanged);
            RAFAPlugin.TaskVDTree.VirtualOperator.Degauss.TaskControl.RequestedPos = (uint)DegaussPos.Degauss_DegaussFinished; // 0 = Degauss_ReadyForDegauss, 1 = Degauss_DegaussFinished
            return true;
        }

		protected override void Unload()
		{
			// Detaching with a new delegate instance works because delegates compare equal by
			// target and method.
			RAFAPlugin.TaskVDTree.VirtualOperator.Degauss.TaskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(TaskControl_OnVDChanged);
		}

		protected override void Stop()
		{
			RAFAPlugin.TaskVDTree.VirtualOperator.Degauss.TaskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(TaskControl_OnVDChanged);
			// The handler is detached first, so this request cannot be reported as success.
			RAFAPlugin.TaskVDTree.VirtualOperator.Degauss.TaskControl.RequestedPos = (uint)DegaussPos.Degauss_ReadyForDegauss;
		}

		protected override void Load()
		{
			
		}

		protected override void Pause()
		{
		}

		protected override void Resume(object data = null)
		{   
		}

        protected override void StatusReport()
        {   
        }

		private void TaskControl_OnVDChanged(VirtualDevice taskControl, VDEvents eventType)
		{
			// Only current-value events are judged, and every other event type is ignored.
			if (eventType == VDEvents.Curr)
			{
				if (taskControl.EnginePos == (uint)DegaussPos.Degauss_ReadyForDegauss)
				{
					// The handler detaches before reporting, so later events cannot report the
					// outcome a second time.
					taskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(TaskControl_OnVDChanged);
					
					OnTaskSucceeded();
				}
				else if (taskControl.EnginePos != (uint)DegaussPos.Degauss_DegaussFinished)
				{
					taskControl.OnVDChanged -= new VirtualDevice.OnVDChangedType(TaskControl_OnVDChanged);
					// Any engine position other than ready or finished ends the task as failed.
					// While the position still reads finished, the handler returns and waits for
					// the next event.
					OnTaskFailed(Resources.ResourceManager.GetLocalizatedString(nameof(Resources.DegaussTask_DidntFinishSuccesfully)));
				}
			}
		}
		#endregion
    }
}
