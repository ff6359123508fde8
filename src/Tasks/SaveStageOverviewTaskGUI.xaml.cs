using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a SaveStageOverviewTask: how long to wait for the overview.
   /// </summary>
   public partial class SaveStageOverviewTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public SaveStageOverviewTask Task { get; }

      public SaveStageOverviewTaskGUI(SaveStageOverviewTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
