using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoGunAlignTask: the stub and point, the magnification of the alignment and the stage image.
   /// </summary>
   public partial class AutoGunAlignTaskGUI : UserControl
   {
      public AutoGunAlignTaskGUI(AutoGunAlignTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
