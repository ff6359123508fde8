using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a DriveToStagePointTask: the stub and point to drive to, or the next stub, and the stage image.
   /// </summary>
   public partial class DriveToStagePointTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public DriveToStagePointTask Task { get; }

      public DriveToStagePointTaskGUI(DriveToStagePointTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
