/*
 * Code-behind for an editor of an AutoVideoTask. The control is its own data context and exposes
 * the task for binding. Its test button copies the task's two elements, their video levels and the
 * magnification to the device tree, then switches auto video on. It subscribes to MessagingManager
 * when it is built, so UnregisterEvents must be called to release that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FEI.Common.CrashHandling;
using RAFA.Properties;
using ThermoScientific.RAFA;
using UserControlMessaging;

namespace RAFA.Tasks
{
	public partial class AutoVideoTaskGUI : IMessagingSubscriber, INotifyPropertyChanged, IUnregisterEvents
	{
        private readonly ITaskGUIParent _parent;
		AutoVideoTask task;

        /// <summary>
        /// Maps element symbols to atomic numbers; for example, Fe maps to 26.
        /// </summary>
        public Dictionary<string, int> ElementsToSelect { get; } = new Dictionary<string, int>
        {
            {"C", 6},
            {"Al", 13},
            {"Fe", 26},
            {"Cu", 29},
        };

        public void UnregisterEvents()
        {
            MessagingManager.Instance.UnSubscribe(this);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public AutoVideoTask Task
		{
			get
			{
				return this.task;
			}
			set
			{
				this.task = value;
				this.OnPropertyChanged("Task");
			}
		}


        public AutoVideoTaskGUI(AutoVideoTask pTask, ITaskGUIParent parent)
		{
			this.Task = pTask;
            _parent = parent;
            // DataContext is set before InitializeComponent so XAML bindings to Task and
            // ElementsToSelect resolve against this control from the first load.
            base.DataContext = this;
			this.InitializeComponent();
            MessagingManager.Instance.Subscribe(this);
        }

        private void AvTestButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                _parent.VDTree.VirtualOperator.AutoVideo.Element1.RequestedPos = (uint) Task.Element1AtomicNumber;
                _parent.VDTree.VirtualOperator.AutoVideo.Element1Level.RequestedPos = (uint) Task.Element1VideoLevel;
                _parent.VDTree.VirtualOperator.AutoVideo.Element2.RequestedPos = (uint) Task.Element2AtomicNumber;
                _parent.VDTree.VirtualOperator.AutoVideo.Element2Level.RequestedPos = (uint) Task.Element2VideoLevel;
                _parent.VDTree.LocalDevices.Magnification.RequestedValue = Task.Mag;
                // Mode and task control are written last, so auto video starts only after the
                // elements, levels and magnification have been requested.
                _parent.VDTree.VirtualOperator.AutoVideo.AFAMode.RequestedPos = 1u;
                _parent.VDTree.VirtualOperator.AutoVideo.TaskControl.RequestedPos = 1u;
            }
            catch (Exception ex)
            {
                // Any failure while writing the settings shows a message and saves the exception
                // to a file instead of propagating.
                MessageBox.Show(Properties.Resources.AutoVideoTaskGUI_MessageTaskSettingsError_Text);
                UnhandledExceptionFactory.SaveToFile(ex);
            }
        }

		public void ReceiveMessage(object sender, MessagingEventArgs args)
		{
		}

        public event MessageSentEventHandler SendMessage;

        protected void Send(MessagingType messageType, object data)
        {
            var e = new MessagingEventArgs(messageType, data);
            // Copying the handler to a local keeps a subscriber that detaches after the null check
            // from causing a null invoke.
            var handler = SendMessage;
            handler?.Invoke(this, e);
        }

        private void OnVideoLevelInputChanged(object sender, EventArgs e)
        {
            // Text that does not parse is left as it is. Values outside 10..245 are replaced, so 7
            // becomes 10 and 300 becomes 245.
            if (int.TryParse(((TextBox)sender).Text, out var level))
            {
                if (level < 10) ((TextBox)sender).Text = "10";
                if (level > 245) ((TextBox)sender).Text = "245";
            }
        }
    }
}
