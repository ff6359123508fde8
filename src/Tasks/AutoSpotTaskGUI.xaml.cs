using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoSpotTask: the stub and point, the sample current to reach and its allowed variance.
   /// </summary>
   public partial class AutoSpotTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public AutoSpotTask Task { get; }

      public AutoSpotTaskGUI(AutoSpotTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
