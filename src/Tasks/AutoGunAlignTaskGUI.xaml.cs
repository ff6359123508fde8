using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoGunAlignTask: the stub and point, the magnification of the alignment and the stage image.
   /// </summary>
   public partial class AutoGunAlignTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public AutoGunAlignTask Task { get; }

      public AutoGunAlignTaskGUI(AutoGunAlignTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
