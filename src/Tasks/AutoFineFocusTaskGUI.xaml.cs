using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoFineFocusTask: the stub or the next stub, the search magnification and grey-level band, and the images.
   /// </summary>
   public partial class AutoFineFocusTaskGUI : UserControl
   {
      public AutoFineFocusTaskGUI(AutoFineFocusTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
