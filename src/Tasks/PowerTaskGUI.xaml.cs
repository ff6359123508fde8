/*
 * Hosts a PowerTask in a WPF control, exposing it as the bindable Task property, and on
 * construction checks either chkOn or chkOff to match the task's SystemOn value.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
   /// <summary>
   /// Interaction logic for PowerTaskGUI.xaml
   /// </summary>
   public partial class PowerTaskGUI : UserControl, INotifyPropertyChanged, IUnregisterEvents
   {
      private PowerTask task;

      public event PropertyChangedEventHandler PropertyChanged;
      protected void OnPropertyChanged(string propertyName)
      {
         if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }

      public void UnregisterEvents()
      {

      }

      public PowerTask Task
      {
         get { return task; }
         set { task = value; OnPropertyChanged("Task"); }
      }

      public PowerTaskGUI(PowerTask pTask)
      {
         // The control is its own data context, so XAML bindings resolve against it and its Task
         // property.
         this.DataContext = this;
         this.Task = pTask;

         this.InitializeComponent();
         
         // Runs after InitializeComponent, because the named controls exist only once the XAML is
         // loaded. Any value other than true checks chkOff.
         if (this.Task.SystemOn == true)
            this.chkOn.IsChecked = true;
         else
            this.chkOff.IsChecked = true;
		}
	}
}
