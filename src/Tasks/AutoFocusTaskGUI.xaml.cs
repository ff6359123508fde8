using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoStigmateTask: the stub and point or the next stub, the magnification and the stage image.
   /// </summary>
   public partial class AutoFocusTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public AutoStigmateTask Task { get; }

      public AutoFocusTaskGUI(AutoStigmateTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
