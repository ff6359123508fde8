using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a SaveStageOverviewTask: how long to wait for the overview.
   /// </summary>
   public partial class SaveStageOverviewTaskGUI : UserControl
   {
      public SaveStageOverviewTaskGUI(SaveStageOverviewTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
