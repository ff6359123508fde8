using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a PauseTask: its seconds and whether a failure stops the run.
   /// </summary>
   public partial class PauseTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public PauseTask Task { get; }

      public PauseTaskGUI(PauseTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
