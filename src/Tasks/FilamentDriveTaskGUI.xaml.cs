using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a FilamentDriveTask: the drive, its ramp time and steps, its timeout and whether a failure stops
   /// the run.
   /// </summary>
   public partial class FilamentDriveTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public FilamentDriveTask Task { get; }

      public FilamentDriveTaskGUI(FilamentDriveTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
