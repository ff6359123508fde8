using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a PauseTask: its seconds and whether a failure stops the run.
   /// </summary>
   public partial class PauseTaskGUI : UserControl
   {
      public PauseTaskGUI(PauseTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
