using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a FilamentDriveTask: the drive, its ramp time and steps, its timeout and whether a failure stops
   /// the run.
   /// </summary>
   public partial class FilamentDriveTaskGUI : UserControl
   {
      public FilamentDriveTaskGUI(FilamentDriveTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
