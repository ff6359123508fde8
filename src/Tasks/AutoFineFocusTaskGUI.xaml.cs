using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoFineFocusTask: the stub or the next stub, the search magnification and grey-level band, and the images.
   /// </summary>
   public partial class AutoFineFocusTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public AutoFineFocusTask Task { get; }

      public AutoFineFocusTaskGUI(AutoFineFocusTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
