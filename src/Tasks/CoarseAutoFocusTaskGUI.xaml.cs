using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoFocusTask: the stub and point or the next stub, the magnification, the working-distance check and the stage image.
   /// </summary>
   public partial class CoarseAutoFocusTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public AutoFocusTask Task { get; }

      public CoarseAutoFocusTaskGUI(AutoFocusTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
