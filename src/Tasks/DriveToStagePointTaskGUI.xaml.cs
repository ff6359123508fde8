using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a DriveToStagePointTask: the stub and point to drive to, or the next stub, and the stage image.
   /// </summary>
   public partial class DriveToStagePointTaskGUI : UserControl
   {
      public DriveToStagePointTaskGUI(DriveToStagePointTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
