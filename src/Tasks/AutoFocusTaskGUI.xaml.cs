using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoStigmateTask: the stub and point or the next stub, the magnification and the stage image.
   /// </summary>
   public partial class AutoFocusTaskGUI : UserControl
   {
      public AutoFocusTaskGUI(AutoStigmateTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
