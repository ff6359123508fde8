using System;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using Aspex.Internal.SDK.VirtualDevices;

namespace RAFA.Tasks {
    public partial class VariablePressureTaskGUI : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged, ThermoScientific.RAFA.IUnregisterEvents {
        private readonly ITaskGUIParent _parent;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void UnregisterEvents() {
        }

        public VirtualDevice MySEMModel
        {
            get { return this._parent.VDTree.SparkyConfiguration.Calibration.SEMModel; }
        }

        private VariablePressureTask task;
        public VariablePressureTask Task
        {
            get { return this.task; }
            set
            {
                this.task = value;
                this.OnPropertyChanged("Task");
            }
        }

        /// <summary>
        /// DataContext = this is what lets the XAML bind Task.MinuteDelayBeforeChecking and
        /// Task.MinuteTimeToSettle.
        /// </summary>
        public VariablePressureTaskGUI(VariablePressureTask pTask, ITaskGUIParent parent) {
            this.Task = pTask;
            _parent = parent;

            InitializeComponent();

            this.DataContext = this;
        }

        #region EVENT HANDLERS

        /// <summary>
        /// When the pressure is selected, set the pressure.
        /// Note: ComboBoxItems are disabled on varibale pressure systems if they are not selectable.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pressureChanged(object sender, SelectionChangedEventArgs e) {
            // Return if the GUI is not enabled.
            ComboBox cbx = (ComboBox)sender;
            if (cbx == null || !cbx.IsEnabled) return;
            //Return if the type of the task is not a scan because the IC task inherits from this class and the pressure should not be affected.
            if (this.Task.GetType() != typeof(VariablePressureTask)) return;
            // Set the desired pressure of the task.
            switch (cbx.SelectedIndex) {
                // Indices follow the XAML item order High vacuum, 150 Pa, 300 Pa, so 0.15 stands
                // for the 150 Pa item. Index -1 matches no case and leaves the pressure unchanged.
                case 0:
                    this.Task.DesiredPressure = 0;
                    break;
                case 1:
                    this.Task.DesiredPressure = 0.15f;
                    break;
                case 2:
                    this.Task.DesiredPressure = 0.3f; // - warning for customer: DO NOT move the stage during scanning. Only possible if the VP module is installed that allows up to 300Pa.
                    break;
            }
        }

        /// <summary>
        /// Sets the selected item based on the desired pressure.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            // Setting SelectedIndex here raises SelectionChanged, so pressureChanged writes the
            // preset back into the task when the box is enabled. A stored 0.2 selects index 1 and
            // becomes 0.15.
            if(this.cbxDesiredPressure != null)
            {
                float p = this.Task.DesiredPressure;
                // Exact float equality holds for values written by pressureChanged, since they
                // come from the same literals.
                if(p == 0)
                {
                    this.cbxDesiredPressure.SelectedIndex = 0;
                }
                else if (p == 0.15f)
                {
                    this.cbxDesiredPressure.SelectedIndex = 1;
                }
                else if (p == 0.30f)
                {
                    this.cbxDesiredPressure.SelectedIndex = 2;
                }
                else
                {
                    // Any other value snaps to the nearest preset, and ties go to the higher one:
                    // 0.075 gives 1 and 0.225 gives 2. NaN fails every comparison and falls to 0.
                    float d1 = Math.Abs(0f - p);
                    float d2 = Math.Abs(0.15f - p);
                    float d3 = Math.Abs(0.3f - p);
                    if (d1 < d2 && d1 < d3)
                    {
                        cbxDesiredPressure.SelectedIndex = 0;
                    }
                    else if (d2 < d1 && d2 < d3)
                    {
                        cbxDesiredPressure.SelectedIndex = 1;
                    }
                    else if (d3 < d1 && d3 < d2)
                    {
                        cbxDesiredPressure.SelectedIndex = 2;
                    }
                    else if (d1 == d2)
                    {
                        cbxDesiredPressure.SelectedIndex = 1;
                    }
                    else if (d2 == d3)
                    {
                        cbxDesiredPressure.SelectedIndex = 2;
                    }
                    else
                    {
                        cbxDesiredPressure.SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Validator for ensuring that proper time delay is set.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void focusLost1(object sender, System.Windows.RoutedEventArgs e) {
            // This runs only when the text box loses focus. Anything below 1, including 0 and
            // negatives, is raised to 1 minute.
            if(task.MinuteDelayBeforeChecking < 1) {
                task.MinuteDelayBeforeChecking = 1;
            }
        }

        /// <summary>
        /// Validator for ensuring that proper time delay is set.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void focusLost2(object sender, System.Windows.RoutedEventArgs e) {
            // This applies the same one-minute floor as focusLost1, for the settling time.
            if (task.MinuteTimeToSettle < 1) {
                task.MinuteTimeToSettle = 1;
            }
        }
        #endregion
    }
}
