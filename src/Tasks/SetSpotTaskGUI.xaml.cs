using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a SetSpotTask: the spot size it sets and whether a failure stops the run.
   /// </summary>
   public partial class SetSpotTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public SetSpotTask Task { get; }

      public SetSpotTaskGUI(SetSpotTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
