using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoFocusTask: the stub and point or the next stub, the magnification, the working-distance check and the stage image.
   /// </summary>
   public partial class CoarseAutoFocusTaskGUI : UserControl
   {
      public CoarseAutoFocusTaskGUI(AutoFocusTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
